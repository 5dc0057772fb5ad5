/*
 * Maps a module's runtime and bitness flags to a platform name: null for a missing or v1.1.*
 * runtime or for Itanium, otherwise x64, x86 or Any.
 */
namespace Reflector.NS048 {
    using Reflector;
    using Reflector.CodeModel;
    using System;

    internal static class PlatForm {
        // Methods
        internal static string GetPlatForm(IModule module) {
            if ((module.TargetRuntimeVersion == null) || module.TargetRuntimeVersion.StartsWith("v1.1.")) {
                return null;
            }
            return (module.Itanium ? null : (module.Pe32Plus ? "x64" : (module.Required32Bit ? "x86" : "Any")));
        }
    }
}
