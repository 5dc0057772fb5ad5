/*
 * Deletes cached data: subfolders of the Cache folder under the settings folder, and the contents
 * of a DevPath folder under common application data. ClearAll does the cache first, then DevPath.
 */
namespace Reflector.NS040 {
	using System;
	using System.IO;

	internal sealed class CacheCleaner {
		public static string GetCacheDirectory() {
			return Path.Combine(SettingsPaths.GetSettingsFolder(), "Cache");
		}

		public static string GetDevPathDirectory() {
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Contoso Software\.NET Reflector\DevPath");
		}

		public static void ClearAll() {
			ClearCacheDirectories();
			ClearDevPathDirectory();
		}

		private static void ClearCacheDirectories() {
			// A missing cache folder is skipped, since GetDirectories would throw. Only subfolders are
			// removed, and files directly inside Cache are left.
			if (!Directory.Exists(GetCacheDirectory())) return;
			string[] directories = Directory.GetDirectories(GetCacheDirectory());
			foreach (string directory in directories) {
				ClearDirectoryContents(directory);
				// The non-recursive delete succeeds because the folder was emptied just above; its
				// failures are not wrapped in FileLockedException.
				Directory.Delete(directory);
			}
		}

		public static void ClearDevPathDirectory() {
			ClearDirectoryContents(GetDevPathDirectory());
		}

		/// <summary>
		/// Empties a folder but keeps the folder itself; a missing folder is a no-op. Subfolders go
		/// before files, and the first access or IO error stops the run as FileLockedException
		/// naming the top-level entry, even when a nested item failed.
		/// </summary>
		public static void ClearDirectoryContents(string path) {
			if (Directory.Exists(path)) {
				string[] directories = Directory.GetDirectories(path);
				foreach (string directory in directories) {
					try {
						DeleteEntry(new DirectoryInfo(directory));
					} catch (UnauthorizedAccessException) {
						throw new FileLockedException(directory);
					} catch (IOException) {
						throw new FileLockedException(directory);
					}
				}
				string[] files = Directory.GetFiles(path);
				foreach (string file in files) {
					try {
						DeleteEntry(new FileInfo(file));
					} catch (UnauthorizedAccessException) {
						throw new FileLockedException(file);
					} catch (IOException) {
						throw new FileLockedException(file);
					}
				}
			}
		}

		private static void DeleteEntry(FileSystemInfo entry) {
			// Clearing attributes first lets read-only entries be deleted; children are removed
			// before their directory.
			entry.Attributes = FileAttributes.Normal;
			DirectoryInfo directory = entry as DirectoryInfo;
			if (directory != null) {
				foreach (FileSystemInfo child in directory.GetFileSystemInfos()) {
					DeleteEntry(child);
				}
			}
			entry.Delete();
		}
	}
}
