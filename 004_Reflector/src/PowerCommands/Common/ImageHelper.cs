/*
 * Loads a named image from the shared resource manager for its configured culture, casting the
 * object found to Bitmap.
 */
namespace Reflector.PowerCommands.Common
{
    using System.Drawing;
    using Reflector.Resources;

    public static class ImageHelper
    {
        public static Image GetBitmapResource(string resourceName)
        {
            try
            {
                return (Bitmap)StringResources.GetResourceManager().GetObject(resourceName, StringResources.Culture);
            }
            catch
            {
                throw;
            }
        }
    }
}
