/*
 * Converts GDI+ images into WPF BitmapSource objects and caches each result per Image instance
 * under a lock, so repeated requests for the same image reuse one conversion. Each conversion goes
 * through a GDI bitmap handle that is released as soon as the WPF copy exists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace Reflector.Common
{
	internal static class BitmapSourceConverter
	{
		private static readonly object syncRoot = new object();

		/// <summary>
		/// Keyed by Image reference, and nothing in this class removes entries, so each converted
		/// image stays referenced here.
		/// </summary>
		private static readonly IDictionary<Image, System.Windows.Media.Imaging.BitmapSource> bitmaps = new Dictionary<Image, System.Windows.Media.Imaging.BitmapSource>();

		public static System.Windows.Media.Imaging.BitmapSource ToBitmapSource(Image image)
		{
			lock (syncRoot)
			{
				System.Windows.Media.Imaging.BitmapSource bitmap;
				bitmaps.TryGetValue(image, out bitmap);

				if (bitmap == null)
				{
					// A non-Bitmap image is copied into a temporary Bitmap, which the finally
					// block disposes; a caller's own Bitmap is left undisposed.
					Bitmap tempBitmap = (image is Bitmap) ? image as Bitmap : new Bitmap(image);

					IntPtr ptr = tempBitmap.GetHbitmap();
					try
					{
						bitmap = Imaging.CreateBitmapSourceFromHBitmap(ptr, IntPtr.Zero,
						                                               System.Windows.Int32Rect.Empty,
						                                               System.Windows.Media.Imaging.BitmapSizeOptions.
							                                               FromWidthAndHeight(tempBitmap.Width, tempBitmap.Height));
					}
					finally
					{
						// GetHbitmap returns a GDI handle that the caller must free, so it is
						// deleted even if the WPF conversion throws.
						DeleteObject(ptr);
						if (tempBitmap != image)
						{
							tempBitmap.Dispose();
						}
					}

					bitmaps[image] = bitmap;
				}

				return bitmap;
			}
		}

		[DllImport("gdi32")]
		static extern int DeleteObject(IntPtr o);


	}
}
