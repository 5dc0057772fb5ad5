namespace Reflector.Translation
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Globalization;
	using System.IO;

	/// <summary>
	/// Times the optimizer passes. LogInfo starts the clock for a pass name, LogWarning stops it
	/// and adds the time to that name's total. Write appends the totals to a file, and only when
	/// the file's folder exists, so a developer turns the report on by creating that folder.
	/// </summary>
	internal static class DebugOutput
	{
		private static readonly Dictionary<string, Stopwatch> timers = new Dictionary<string, Stopwatch>();
		private static readonly Dictionary<string, int> counts = new Dictionary<string, int>();

		public static void LogInfo(string name)
		{
			lock (timers)
			{
				Stopwatch timer;
				if (!timers.TryGetValue(name, out timer))
				{
					timer = new Stopwatch();
					timers.Add(name, timer);
					counts.Add(name, 0);
				}
				timer.Start();
			}
		}

		public static void LogWarning(string name)
		{
			lock (timers)
			{
				Stopwatch timer;
				if (timers.TryGetValue(name, out timer) && timer.IsRunning)
				{
					timer.Stop();
					counts[name]++;
				}
			}
		}

		public static void Write(string fileName)
		{
			string folder = Path.GetDirectoryName(fileName);
			if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
			{
				return;
			}
			lock (timers)
			{
				using (StreamWriter writer = File.AppendText(fileName))
				{
					foreach (KeyValuePair<string, Stopwatch> entry in timers)
					{
						writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}\t{1}\t{2}", entry.Key, counts[entry.Key], entry.Value.ElapsedMilliseconds));
					}
					writer.WriteLine();
				}
			}
		}
	}
}
