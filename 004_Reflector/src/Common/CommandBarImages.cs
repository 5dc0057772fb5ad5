/*
 * Loads a horizontal strip of square icons from an embedded PNG once, in the static constructor,
 * and picks a different strip when the screen reports 120 DPI on both axes. The strip is cut into
 * tiles as wide as it is tall, and each accessor returns the tile at one fixed index.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Reflector.Common
{
	internal sealed class CommandBarImages
	{
		private static readonly Image[] images;

		static CommandBarImages()
		{
			string resourceName = "Reflector.CommandBar16.png";
			using (Graphics graphics = new Control().CreateGraphics())
			{
				if (graphics.DpiX == 120f && graphics.DpiY == 120f)
				{
					resourceName = "Reflector.CommandBar20.png";
				}
			}

			using (Stream stream = typeof(CommandBarImages).Assembly.GetManifestResourceStream(resourceName))
			{
				Bitmap strip = new Bitmap(stream);
				int size = strip.Height;
				// Integer division drops any partial tile at the right edge: a strip 16 high and
				// 600 wide gives 37 tiles.
				int count = strip.Width / size;
				images = new Bitmap[count];
				Rectangle bounds = new Rectangle(0, 0, size, size);
				for (int i = 0; i < count; i++)
				{
					Bitmap image = strip.Clone(bounds, strip.PixelFormat);
					bounds.X += strip.Height;
					images[i] = image;
				}
			}
		}

		private CommandBarImages()
		{
		}

		/// <summary>
		/// Each accessor returns the shared tile, not a copy, and a strip with too few tiles makes
		/// the call throw IndexOutOfRangeException.
		/// </summary>
		public static Image													GetIcon1()
		{
			return images[1];
		}

		public static Image													GetIcon2()
		{
			return images[2];
		}

		public static Image													GetIcon4()
		{
			return images[4];
		}

		public static Image													GetIcon6()
		{
			return images[6];
		}

		public static Image													GetIcon10()
		{
			return images[10];
		}

		public static Image													GetIcon11()
		{
			return images[11];
		}

		public static Image													GetIcon12()
		{
			return images[12];
		}

		public static Image													GetIcon17()
		{
			return images[17];
		}

		public static Image													GetIcon18()
		{
			return images[18];
		}

		public static Image													GetIcon19()
		{
			return images[19];
		}

		public static Image													GetIcon20()
		{
			return images[20];
		}

		public static Image													GetIcon22()
		{
			return images[22];
		}

		public static Image													GetIcon28()
		{
			return images[28];
		}

		public static Image													GetIcon37()
		{
			return images[37];
		}

		public static Image													Properties
		{
			get { return images[7]; }
		}
	}
}
