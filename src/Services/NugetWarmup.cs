/*
 * Prepares NuGet packages ahead of an install, running either at launch for both targets or after
 * a selection for the chosen ones. For each target it turns the configured package id into a
 * concrete id, picks a version (the one given or the latest on the remote feed) and holds a
 * coordinator lock for that id and version. Unless a marker file shows that version is already
 * prepared, it resolves net9.0 dependencies, downloads the missing packages into a local cache,
 * extracts everything into the packages folder and prepares the deployment content. Failures in
 * these steps are logged as warnings instead of being thrown to callers.
 */
using System.Collections.Concurrent;
using System.IO;
using torvodex.Helpers;
using torvodex.Models;
using NuGet.Packaging.Core;
using NuGet.Protocol.Core.Types;
using NuGet.Versioning;

namespace torvodex.Services
{
    // Por nombre de paquete resuelto (p.ej. obriviapro o MiProyecto) para evitar contención global
    public static class NugetWarmup
    {
        /// <summary>
        /// Keys are compared case-insensitively, so ids that differ only in casing map to the same
        /// entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// GetOrAdd makes one semaphore with a single slot per key, so only one holder at a time
        /// can enter for that key.
        /// </summary>
        private static SemaphoreSlim GetLock(string key)
            => _locks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));

        public static void StartOnLaunch()
        {
            // The task is discarded, so launch does not wait for it. The catch inside keeps its
            // exceptions from going unobserved.
            _ = Task.Run(async () =>
            {
                try
                {
                    var remote = ObriviaInstaller.GetRepository(ConfigManager.Config.NugetUrl, "Remote repository");
                    // Both targets use the same remote repository instance and run at the same
                    // time. The outer catch logs repository creation errors and anything that
                    // escapes either target.
                    await Task.WhenAll(
                        WarmupTargetAsync(InstallTarget.FRONT, remote),
                        WarmupTargetAsync(InstallTarget.BACK, remote)
                    ).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // No afecta a la UI si falla el warmup
                    EventLogger.Log($"Warmup (launch) error: {ex.Message}", ConfigManager.ObriviaEventLog.Warning);
                }
            });
        }

        // Llamada específica cuando el usuario cierra el pop-up (acepta/cancela)
        public static Task WarmupForSelectionAsync(bool front, bool back, string? specificVersion = null)
        {
            // Callers can await this task. Errors are logged inside, so the task completes instead
            // of faulting.
            return Task.Run(async () =>
            {
                try
                {
                    var remote = ObriviaInstaller.GetRepository(ConfigManager.Config.NugetUrl, "Remote repository");
                    var tasks = new List<Task>(2);
                    if (front) tasks.Add(WarmupTargetAsync(InstallTarget.FRONT, remote, specificVersion));
                    if (back) tasks.Add(WarmupTargetAsync(InstallTarget.BACK, remote, specificVersion));
                    // If neither flag is set, the repository is still created but no target work
                    // starts.
                    if (tasks.Count > 0) await Task.WhenAll(tasks).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    EventLogger.Log($"Warmup (selection) error: {ex.Message}", ConfigManager.ObriviaEventLog.Warning);
                }
            });
        }

        /// <summary>
        /// Works in this order: concrete id, version, lock, marker check, dependencies, download,
        /// extraction, deployment prep. Each early return leaves the folders untouched except for
        /// the directory creation.
        /// </summary>
        private static async Task WarmupTargetAsync(InstallTarget target, SourceRepository remoteRepository, string? specificVersion = null)
        {
            // Resuelve el id real del paquete (no asumir que es el genérico "{Core}")
            var configuredId = ConfigManager.Config.PackageId;
            var targetName = target.PathName();
            // For example, "Pkg.{Core}" with a PathName of "Front" becomes "Pkg.Front". An id
            // without the placeholder is the same for both targets.
            var resolvedId = configuredId.Replace("{Core}", targetName);

            try
            {
                // Usa la versión seleccionada si nos la pasan; si no, pregunta al NuGet
                NuGetVersion version;
                if (!string.IsNullOrWhiteSpace(specificVersion))
                {
                    // A version string that cannot be parsed ends the warmup without logging
                    // anything.
                    if (!NuGetVersion.TryParse(specificVersion, out var parsed))
                        return;
                    version = parsed;
                }
                else
                {
                    // A null result means no version is available, so the warmup stops.
                    version = await ObriviaInstaller.GetLatestVersionAsync(resolvedId, remoteRepository).ConfigureAwait(false);
                    if (version is null) return;
                }

                var lockKey = $"{resolvedId}@{version.ToNormalizedString()}";
                // Await using releases what the coordinator returns only when the method exits, so
                // the marker check and the preparation both happen while it is held.
                await using var _ = await PrepCoordinator.AcquireAsync(resolvedId, version).ConfigureAwait(false);

                var packagesPath = NugetWarmupHelper.PackagePathFor(resolvedId);
                const string frameworkMoniker = "net9.0";
                var cachePath = NugetWarmupHelper.CachePathFor(resolvedId);

                // Si ya está instalada la misma versión, no repreparar (el bloqueo evita duplicados en paralelo).
                var installedVersionPath = NugetWarmupHelper.InstalledVersionPathFor(resolvedId);
                var preparedMarkerPath = NugetWarmupHelper.PreparedVersionMarkerPathFor(resolvedId);
                // Both folders must exist before local repositories are built on them below.
                Directory.CreateDirectory(cachePath);
                Directory.CreateDirectory(packagesPath);
                // Skipping needs all three checks to pass: the installed folder exists, it is not
                // empty, and the marker file is present.
                if (Directory.Exists(installedVersionPath) && Directory.EnumerateFileSystemEntries(installedVersionPath).Any() && File.Exists(preparedMarkerPath))
                {
                    try
                    {
                        var preparedVersionText = File.ReadAllText(preparedMarkerPath).Trim();
                        var preparedVersion = NuGetVersion.Parse(preparedVersionText);
                        // Comparing normalized strings makes "1.2" and "1.2.0" count as the same
                        // version.
                        if (string.Equals(preparedVersion.ToNormalizedString(), version.ToNormalizedString(), StringComparison.OrdinalIgnoreCase))
                        {
                            EventLogger.Log($"Warmup: {lockKey} ya preparado. Skip.", ConfigManager.ObriviaEventLog.Information);
                            return;
                        }
                    }
                    catch
                    {
                        // Si el marker no es fiable, forzamos re-prepare por seguridad
                    }
                }

                var cacheRepository = ObriviaInstaller.GetRepository(cachePath, "Cache repository", isLocal: true);
                var destRepository = ObriviaInstaller.GetRepository(packagesPath, "Source repository", isLocal: true);

                // Resuelve dependencias del paquete (para el tfm objetivo)
                var deps = await ResolveDependenciesAsync(resolvedId, version, remoteRepository, frameworkMoniker).ConfigureAwait(false);
                // Null means resolution failed and was already logged. An empty sequence means the
                // package has no dependencies and processing continues.
                if (deps is null) return;

                // Only the packages reported as missing are downloaded into the cache folder.
                if (!ObriviaInstaller.VersionIsDownloaded(resolvedId, version, deps, false, cacheRepository, remoteRepository, out var missing))
                {
                    foreach (var dep in missing)
                        await ObriviaInstaller.DownloadPackageAsync(dep.Id, dep.Version, remoteRepository, cachePath).ConfigureAwait(false);
                }

                // Extrae tal cual el paquete y sus dependencias para el tfm seleccionado
                await new ObriviaInstaller().ExtractPackageAsync(resolvedId, version, cacheRepository, destRepository).ConfigureAwait(false);

                // Each dependency is extracted at the minimum of its range, so [2.0.0, ) gives
                // 2.0.0. A range with no minimum falls back to the root package's version.
                foreach (var dep in deps)
                    await new ObriviaInstaller().ExtractPackageAsync(dep.Id, dep.VersionRange.MinVersion ?? version, cacheRepository, destRepository).ConfigureAwait(false);

                // Unlike the log key, this passes version.ToString(), and the same moniker is
                // given as both framework arguments.
                ObriviaInstaller.PrepareDeploymentContent(packagesPath, version.ToString(), frameworkMoniker, frameworkMoniker);
                EventLogger.Log($"Warmup listo para {lockKey}.", ConfigManager.ObriviaEventLog.Information);
            }
            catch (Exception ex)
            {
                EventLogger.Log($"Warmup error ({resolvedId}): {ex.Message}", ConfigManager.ObriviaEventLog.Warning);
            }
        }

        // Usa el DependencyInfoResource en vez de re-implementar lógica manual
        private static async Task<IEnumerable<PackageDependency>?> ResolveDependenciesAsync(
            string packageId, NuGetVersion version, SourceRepository repo, string frameworkMoniker)
        {
            try
            {
                var depInfo = await repo.GetResourceAsync<DependencyInfoResource>();
                var pkgIdentity = new PackageIdentity(packageId, version);
                // ParseFolder turns "net9.0" into the framework that dependency groups are matched
                // against.
                var framework = NuGet.Frameworks.NuGetFramework.ParseFolder(frameworkMoniker);

                // NoCache forces fresh metadata from the source. The context is disposed when the
                // method exits.
                using var cacheContext = new SourceCacheContext { NoCache = true };
                var result = await depInfo.ResolvePackage(
                    pkgIdentity,
                    framework,
                    cacheContext,
                    NuGet.Common.NullLogger.Instance,
                    CancellationToken.None);

                // A null result becomes an empty sequence, so the caller extracts only the root
                // package.
                return result?.Dependencies ?? Enumerable.Empty<PackageDependency>();
            }
            catch (Exception ex)
            {
                EventLogger.Log($"Warmup deps error: {ex.Message}", ConfigManager.ObriviaEventLog.Warning);
                // Returning null rather than an empty list lets the caller tell a failure apart
                // from a package with no dependencies.
                return null;
            }
        }
    }
}
