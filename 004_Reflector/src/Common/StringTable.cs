namespace Reflector.Common
{
    using System.Resources;
    using Reflector.Resources;

    /// <summary>
    /// Looks up the program's display strings (application name, dialog captions, file filters)
    /// in its string resources; null when the resources or the key are missing.
    /// </summary>
    internal static class StringTable
    {
        public static string GetString(string name)
        {
            try
            {
                return StringResources.GetResourceManager().GetString(name, StringResources.Culture);
            }
            catch (MissingManifestResourceException)
            {
                return null;
            }
        }
    }
}
