/*
 * Visual Studio versions as an enum; VS2005 is zero and therefore the default value.
 */
namespace Reflector.AddinInstallation
{
	public enum VisualStudioVersion
	{
		VS2005,
		VS2008,
        VS2010
	}
}
