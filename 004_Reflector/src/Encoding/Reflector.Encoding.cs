/*
 * Contract for registering and unregistering an add-in per Visual Studio version, with Commit,
 * HasChanges, settings and an installed count.
 */
using System.Collections;

namespace Reflector.Encoding
{
    internal interface IAddinInstaller
    {
        void Initialize();
        bool IsRegistered();
        void Register(Reflector.AddinInstallation.VisualStudioVersion version);
        IDictionary GetSettings();
        int GetInstalledCount();
        void Unregister(Reflector.AddinInstallation.VisualStudioVersion version);
        void Commit();
        bool HasChanges();
    }
}
