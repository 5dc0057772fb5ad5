/*
 * Cuts an embedded PNG strip into square images once, in the static constructor, and hands them
 * out by fixed index through static properties and methods.
 */
using System.Drawing;
using Reflector;

namespace Reflector.Images
{
	internal sealed class CommonImageList
	{
		private static Image[] images;

		static CommonImageList()
		{
			Bitmap bitmap = new Bitmap(typeof(CommonImageList).Assembly.GetManifestResourceStream("Reflector.PowerCommands.Common.CommandBar16.png"));

			// The strip is read as square tiles whose side equals its height; an 800×16 strip
			// yields 50 tiles, and any width short of a full tile is dropped.
			int imageCount = bitmap.Width / bitmap.Height;

			images = new Image[imageCount];

			Rectangle imageRect = new Rectangle(0, 0, bitmap.Height, bitmap.Height);

			for (int i = 0; i < imageCount; ++i) {
				// Each tile is cloned out of the strip with its pixel format, moving right by one
				// tile width per step.
				images[i] = bitmap.Clone(imageRect, bitmap.PixelFormat);
				imageRect.X += bitmap.Height;
			}
		}

		public static Image Stop
		{
			// Every accessor returns the same shared Image instance on each call.
			get { return images[43]; }
		}

		public static Image Build
		{
			get { return images[1]; }
		}

		public static Image New
		{
			get { return images[2]; }
		}

		public static Image Open
		{
			get { return images[3]; }
		}

		public static Image Save
		{
			get { return images[4]; }
		}

		public static Image Cut
		{
			get { return images[5]; }
		}

		public static Image Copy
		{
			get { return images[6]; }
		}

		public static Image Paste
		{
			get { return images[7]; }
		}

		public static Image ClearAll
		{
			get { return images[8]; }
		}

		public static Image Configure
		{
			get { return images[27]; }
		}

		public static Image Start
		{
			get { return images[42]; }
		}

		public static Image GetRefreshImage()
		{
			return images[44];
		}

		public static Image GetPreviewImage()
		{
			return images[45];
		}

		public static Image GetRunImage()
		{
			return images[46];
		}

		public static Image QueryEditor
		{
			get { return images[47]; }
		}

		public static Image Export
		{
			get { return images[48]; }
		}

		public static Image Import
		{
			get { return images[49]; }
		}
	}
}
