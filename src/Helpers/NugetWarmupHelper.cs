/*
 * Builds per-package folder paths under InstallerConfig.PackagesRoot; for package Pkg they are
 * PackagesRoot\Pkg, its cache and InstalledVersion subfolders, and
 * InstalledVersion\.prepared-version. Only strings are combined; nothing is created on disk.
 */
using System.IO;

namespace torvodex.Helpers
{
    public static class NugetWarmupHelper
    {
        public static string PackagePathFor(string packageId)
            => Path.Combine(torvodex.Models.InstallerConfig.PackagesRoot, packageId);

        public static string CachePathFor(string packageId)
            => Path.Combine(PackagePathFor(packageId), "cache");

        public static string InstalledVersionPathFor(string packageId)
            => Path.Combine(PackagePathFor(packageId), "InstalledVersion");

        // opcional: marker de preparación por versión
        public static string PreparedVersionMarkerPathFor(string packageId)
            => Path.Combine(InstalledVersionPathFor(packageId), ".prepared-version");
    }
}
