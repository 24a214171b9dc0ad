/*
 * Installs a frontend and/or backend web package from NuGet feeds into IIS. StartInstallationAsync
 * runs one target after another through InstallPackageAsync. For each target it picks a version,
 * prepares flattened content under PackagePath\InstalledVersion under a per-package lock, prepares
 * a shared updater folder, copies both to the physical path, edits conf\appsettings.json and
 * registers app pools and applications. The download, cache-check, extraction and
 * dependency-reading methods share a flat cache folder of "{lowercase id}.{normalized
 * version}.nupkg" files. InstallPackageAsync also writes the target and the resolved package id
 * into ConfigManager.Config, and the IIS and endpoint methods read them from there.
 */
using torvodex.Helpers;
using ModernWpf.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NuGet.Common;
using NuGet.Configuration;
using NuGet.Frameworks;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;
using NuGet.Versioning;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.Web.Administration;

namespace torvodex.Models
{
    /// <summary>
    /// Keeps no per-instance state apart from the StepChanged event; everything else is read from
    /// or written to ConfigManager.Config, InstallerConfig and the static fields.
    /// </summary>
    public class ObriviaInstaller
    {
        /// <summary>
        /// Package id of the updater, used to find its latest version, name its cached .nupkg and
        /// locate its extracted folder.
        /// </summary>
        private const string UpdaterPackageId = "Obrivia.Updater";
        /// <summary>
        /// Folder name used twice: under the shared prepared root (see GetPreparedUpdaterPath) and
        /// as the subfolder copied into each installed physical path.
        /// </summary>
        private const string UpdaterFolderName = "updater";

        /// <summary>
        /// Static, so the targets requested by the most recent StartInstallationAsync call are
        /// visible to every instance; they are overwritten at the start of each call.
        /// </summary>
        public static bool _frontend;
        public static bool _backend;

        private static readonly IISInstaller _iisInstaller = new IISInstaller();

        /// <summary>
        /// Raised just before each target starts installing. After the first awaited install,
        /// ConfigureAwait(false) may put the backend invocation on a thread-pool thread, so UI
        /// subscribers must marshal to their dispatcher.
        /// </summary>
        public event Action<InstallStepTimeline>? StepChanged;

        private static string GetPreparedUpdaterPath()
        {
            var root = InstallerConfig.OfficialPackagesRoot ?? InstallerConfig.PackagesRoot;
            return Path.Combine(root, "_shared", UpdaterFolderName);
        }

        /// <summary>
        /// Installs the frontend first and then the backend; the order is fixed, and a frontend
        /// failure propagates before the backend is attempted.
        /// </summary>
        public async Task StartInstallationAsync(bool frontend, bool backend)
        {
            _frontend = frontend;
            _backend = backend;

            try
            {
                if (frontend)
                {
                    // The step is stored in config before the event fires, so a handler that reads
                    // CurrentStepTimeline sees the new step.
                    ConfigManager.Config.CurrentStepTimeline = InstallStepTimeline.InstallFrontend;
                    StepChanged?.Invoke(InstallStepTimeline.InstallFrontend);
                    await InstallPackageAsync(InstallTarget.FRONT).ConfigureAwait(false);
                }

                if (backend)
                {
                    ConfigManager.Config.CurrentStepTimeline = InstallStepTimeline.InstallBackend;
                    StepChanged?.Invoke(InstallStepTimeline.InstallBackend);
                    await InstallPackageAsync(InstallTarget.BACK).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // Logs under this method's name, then rethrows with the original stack intact.
                EventLogger.Log($"Error en Obrivia: {ex.Message}", ConfigManager.ObriviaEventLog.Error, null, "StartInstallationAsync");
                throw;
            }
        }

        /// <summary>
        /// Returns after one target is fully deployed and registered in IIS. Any failure is logged
        /// and rethrown as a plain Exception whose message holds the target and the original
        /// message, and the finally block always restores the package id placeholder.
        /// </summary>
        public async Task InstallPackageAsync(InstallTarget installTarget)
        {
            try
            {
                // PackageId holds a "{Core}" placeholder while idle; it is swapped for the
                // target's PathName here and swapped back in the finally block, so the next target
                // call starts from the placeholder again. Example: with PathName P, "Pkg.{Core}"
                // becomes "Pkg.P" and then returns to "Pkg.{Core}".
                ConfigManager.Config.PackageId = ConfigManager.Config.PackageId.Replace("{Core}", installTarget.PathName());
                // ConfigureIISApplication reads the target from config instead of taking it as a
                // parameter, so this assignment must precede that call.
                ConfigManager.Config.Target = installTarget;

                InstallerConfig.FreezeOfficialSources();

                // The cache is opened as a local repository, which creates its directory if
                // missing; the later download, existence-check and extraction steps all use this
                // folder.
                var cacheRepository = GetRepository(ConfigManager.Config.CachePath, "Cache repository", isLocal: true);
                // The user feed may be a rooted path, a file URI or a remote URL; being local
                // decides whether its directory is created and whether the remote metadata check
                // in GetRepository applies.
                var isLocalUser = IsLocalSource(ConfigManager.Config.NugetUrl);
                var userRepo = GetRepository(ConfigManager.Config.NugetUrl, "User repository", isLocal: isLocalUser);
                var officialRepo = GetRepository(InstallerConfig.OfficialNugetUrl, "Official remote repository", isLocal: false);

                // Manual mode is on whenever SpecificVersion is non-blank; it fixes the version
                // and makes the main package download from the user feed instead of the official
                // one.
                var isManual = !string.IsNullOrWhiteSpace(ConfigManager.Config.SpecificVersion);

                NuGetVersion selectedVersion;
                if (isManual)
                {
                    // A version string that NuGet cannot parse stops the install here rather than
                    // falling back to the latest version.
                    if (!NuGetVersion.TryParse(ConfigManager.Config.SpecificVersion, out var manualVer))
                        throw new Exception($"La versión especificada '{ConfigManager.Config.SpecificVersion}' no es válida.");
                    selectedVersion = manualVer;
                }
                else
                {
                    // Automatic mode takes the highest stable version on the official feed;
                    // GetLatestVersionAsync returns null when none exists, which the check below
                    // turns into an error.
                    selectedVersion = await GetLatestVersionAsync(
                        ConfigManager.Config.PackageId, officialRepo, preReleaseVersions: false
                    ).ConfigureAwait(false);
                }

                if (selectedVersion == null)
                    throw new Exception("No se pudo determinar una versión del paquete a instalar.");

                // Content is prepared in one fixed folder per package path, not one per version,
                // so the .prepared-version marker is the only record of which version it holds.
                var preparedContentPath = BuildContentPath(ConfigManager.Config.PackagePath);
                // A folder that exists but is empty counts as not prepared.
                var preparedExists = Directory.Exists(preparedContentPath)
                                     && Directory.EnumerateFileSystemEntries(preparedContentPath).Any();
                // Defaults to true, so a non-empty prepared folder without a marker file is
                // treated as already matching and is reused as is.
                var preparedMatches = true;

                var marker = Path.Combine(preparedContentPath, ".prepared-version");
                // Versions are compared in normalized form, so a marker of "1.2.0" matches a
                // selected "1.2"; a marker that fails to parse is treated as a mismatch and forces
                // a rebuild.
                if (preparedExists && File.Exists(marker))
                {
                    try
                    {
                        var installedVer = NuGetVersion.Parse(File.ReadAllText(marker).Trim());
                        preparedMatches = string.Equals(
                            installedVer.ToNormalizedString(),
                            selectedVersion.ToNormalizedString(),
                            StringComparison.OrdinalIgnoreCase
                        );
                    }
                    catch { preparedMatches = false; }
                }

                // The disposable lock is released when this if block ends, so download, extraction
                // and content preparation run under it, while updater preparation and the copy to
                // the physical path do not. The state is checked again after acquiring it because
                // another holder may have prepared the same version while this call was waiting.
                if (!preparedExists || !preparedMatches)
                {
                    // Lock de preparación por paquete
                    await using var prepFileLock = await PrepCoordinator.AcquireAsync(
                        ConfigManager.Config.PackageId,
                        selectedVersion
                    ).ConfigureAwait(false);

                    // Re-chequeo con lock
                    preparedExists = Directory.Exists(preparedContentPath)
                                     && Directory.EnumerateFileSystemEntries(preparedContentPath).Any();

                    // Reset to the same default as before the lock, so the re-check follows the
                    // same rule that a folder without a marker is reused.
                    preparedMatches = true;
                    if (preparedExists && File.Exists(marker))
                    {
                        try
                        {
                            var installedVer = NuGetVersion.Parse(File.ReadAllText(marker).Trim());
                            preparedMatches = string.Equals(
                                installedVer.ToNormalizedString(),
                                selectedVersion.ToNormalizedString(),
                                StringComparison.OrdinalIgnoreCase
                            );
                        }
                        catch { preparedMatches = false; }
                    }

                    // Only when the re-check still shows missing or stale content does the full
                    // download, extract and flatten sequence run.
                    if (!preparedExists || !preparedMatches)
                    {
                        // Descarga a caché si falta (preferimos userRepo si es manual)
                        if (!VersionIsDownloaded(
                                ConfigManager.Config.PackageId,
                                selectedVersion,
                                Array.Empty<PackageDependency>(),
                                _pre: false,
                                cacheRepository: cacheRepository,
                                _unused: officialRepo,
                                out _))
                        {
                            // Only the main package follows the manual/official choice; its
                            // dependencies are always fetched from the official feed below.
                            var sourceRepo = isManual ? userRepo : officialRepo;
                            await DownloadPackageAsync(
                                ConfigManager.Config.PackageId,
                                selectedVersion,
                                sourceRepo,
                                ConfigManager.Config.CachePath
                            ).ConfigureAwait(false);
                        }

                        // Dependencias reales desde caché
                        var deps = GetDependenciesFromCachedMain(
                            ConfigManager.Config.PackageId,
                            selectedVersion,
                            ConfigManager.Config.CachePath,
                            ConfigManager.Config.PrimaryFramework
                        );

                        // Checks the main package again together with its direct dependencies. If
                        // the cache check itself throws, missingDeps holds just the main package,
                        // so the loop fetches it again from the official feed.
                        if (!VersionIsDownloaded(
                                ConfigManager.Config.PackageId,
                                selectedVersion,
                                deps,
                                _pre: false,
                                cacheRepository: cacheRepository,
                                _unused: officialRepo,
                                out var missingDeps))
                        {
                            // Each missing identity is downloaded at the version
                            // VersionIsDownloaded computed: the dependency's minimum version, or
                            // the main version when the range has no minimum.
                            foreach (var dep in missingDeps)
                            {
                                await DownloadPackageAsync(
                                    dep.Id,
                                    dep.Version,
                                    officialRepo,
                                    ConfigManager.Config.CachePath
                                ).ConfigureAwait(false);
                            }
                        }

                        // The package path is opened as a local repository, which creates the
                        // directory; the extractions below write side-by-side "{id}.{version}"
                        // folders into it.
                        var destinationRepository = GetRepository(
                            ConfigManager.Config.PackagePath,
                            "Source repository",
                            isLocal: true
                        );

                        // The main package is extracted before its dependencies.
                        // ExtractPackageAsync first deletes top-level folders whose name starts
                        // with the package id, so doing the main package first keeps a later
                        // dependency extraction from removing it.
                        await ExtractPackageAsync(
                            ConfigManager.Config.PackageId,
                            selectedVersion,
                            cacheRepository,
                            destinationRepository
                        ).ConfigureAwait(false);

                        foreach (var dep in deps)
                        {
                            // Uses the same version rule as VersionIsDownloaded (minimum version,
                            // else the main version), so the cached file it looks for is the one
                            // just checked or downloaded.
                            var depVersion = dep.VersionRange.MinVersion ?? selectedVersion;
                            await ExtractPackageAsync(
                                dep.Id,
                                depVersion,
                                cacheRepository,
                                destinationRepository
                            ).ConfigureAwait(false);
                        }

                        // (prepara InstalledVersion bajo PackagePath, marker, etc.)
                        PrepareDeploymentContent(
                            ConfigManager.Config.PackagePath,
                            selectedVersion.ToString(),
                            ConfigManager.Config.PrimaryFramework,
                            ConfigManager.Config.FallbackFramework
                        );
                    }
                    else
                    {
                        // The re-check under the lock found matching content prepared by another
                        // holder, so preparation is skipped.
                        EventLogger.Log("[Install] Contenido quedó preparado por warmup. Skip preparación.", ConfigManager.ObriviaEventLog.Information);
                    }
                }
                else
                {
                    // The content matched before any lock was taken, so neither downloading nor
                    // extraction takes place.
                    EventLogger.Log($"Usando contenido precalentado para {ConfigManager.Config.PackageId} {selectedVersion}.",
                        ConfigManager.ObriviaEventLog.Information);
                }

                // The shared updater is reused whenever its folder is non-empty, with no version
                // check; it is rebuilt only when the folder is missing or empty.
                var preparedUpdaterPath = GetPreparedUpdaterPath();
                var updaterExists = Directory.Exists(preparedUpdaterPath)
                                    && Directory.EnumerateFileSystemEntries(preparedUpdaterPath).Any();

                if (!updaterExists)
                {
                    // Both repository arguments are ignored by the callee, which builds its own
                    // official and cache repositories.
                    await PrepareUpdaterAlwaysRebuildAsync(cacheRepository, userRepo).ConfigureAwait(false);
                    preparedUpdaterPath = GetPreparedUpdaterPath();
                }

                // In advanced mode each target has its own base folder, in simple mode both share
                // PhysicalPath; BuildPhysicalPath then appends "{normalized project}.{PathName}".
                var physicalPath = BuildPhysicalPath(
                    ConfigManager.Config.ProjectName,
                    installTarget,
                    ConfigManager.Config.IsAdvanced
                        ? (installTarget == InstallTarget.FRONT
                                ? ConfigManager.Config.FrontendPhysicalPath
                                : ConfigManager.Config.BackendPhysicalPath)
                        : ConfigManager.Config.PhysicalPath
                );

                // The target folder must be absent or empty; a non-empty folder aborts before
                // anything is copied into it.
                ValidatePhysicalPathOrThrow(physicalPath, installTarget);

                // This copy consumes the prepared content: its folder is deleted afterwards, so
                // the next install of this package prepares it again.
                ApplyDeploymentContent(physicalPath, preparedContentPath);

                // Any updater already in the target is removed first so the copied folder matches
                // the shared prepared one exactly.
                var installedUpdaterPath = Path.Combine(physicalPath, UpdaterFolderName);
                if (Directory.Exists(installedUpdaterPath))
                    Directory.Delete(installedUpdaterPath, true);

                Utils.CopyDirectory(preparedUpdaterPath, installedUpdaterPath);

                // Frontend installs keep these defaults; ModifyAppSettings only writes connection
                // strings when includeSql is true and the target is the backend.
                var hasSql = false;
                var confConn = "";
                var dataConn = "";

                // The deployed content must contain conf\appsettings.json; ModifyAppSettings
                // throws if it is absent, which aborts the install after the files are already
                // copied.
                var targetAppSettings = Path.Combine(physicalPath, "conf", "appsettings.json");
                if (installTarget == InstallTarget.BACK)
                {
                    // Both values only have to be non-null; empty strings still enable writing the
                    // connection strings.
                    hasSql = ConfigManager.Config.SQLInstance != null && ConfigManager.Config.SQLPassword != null;
                    // Both strings target the named instance on localhost with the same catalog
                    // and credentials, so the two connection strings end up identical.
                    confConn = $"Server=localhost\\{ConfigManager.Config.SQLInstance};Initial Catalog=CoreDatabase;User ID=sa;Password={ConfigManager.Config.SQLPassword};Encrypt=False";
                    dataConn = $"Server=localhost\\{ConfigManager.Config.SQLInstance};Initial Catalog=CoreDatabase;User ID=sa;Password={ConfigManager.Config.SQLPassword};Encrypt=False";
                }

                ModifyAppSettings(
                    appSettingsPath: targetAppSettings,
                    projectName: ConfigManager.Config.ProjectName,
                    includeSql: hasSql,
                    installTarget: installTarget,
                    confConn: confConn,
                    dataConn: dataConn
                );

                // Uses the same advanced/simple choice as the physical path, so files and IIS
                // registration refer to the same target.
                var siteNameForIIS = ConfigManager.Config.IsAdvanced
                    ? (installTarget == InstallTarget.FRONT
                            ? ConfigManager.Config.FrontendSiteName
                            : ConfigManager.Config.BackendSiteName)
                    : ConfigManager.Config.SiteName;

                // Runs after appsettings.json is written; the endpoints written there are computed
                // from the IIS state before this registration is committed.
                ConfigureIISApplication(physicalPath, siteNameForIIS);
            }
            catch (Exception ex)
            {
                // The wrapping exception carries only the message, so callers lose the original
                // exception type, stack and inner exception.
                EventLogger.Log($"Error instalando {installTarget}: {ex.Message}", ConfigManager.ObriviaEventLog.Error);
                throw new Exception($"Error instalando {installTarget}: {ex.Message}");
            }
            finally
            {
                // Runs on success and failure alike so that ConfigManager.Config.PackageId never
                // keeps a target-specific id between calls.
                ConfigManager.Config.PackageId = ConfigManager.Config.PackageId.Replace(installTarget.PathName(), "{Core}");
            }
        }

        /// <summary>
        /// Rewrites the whole file as indented JSON, so original formatting and comments in the
        /// file are not preserved.
        /// </summary>
        private void ModifyAppSettings(string appSettingsPath, string projectName, bool includeSql, InstallTarget installTarget, string confConn = "", string dataConn = "")
        {
            if (!File.Exists(appSettingsPath))
                throw new FileNotFoundException("No se encontró el archivo appsettings.json en la ruta esperada.", appSettingsPath);

            var jsonContent = File.ReadAllText(appSettingsPath);
            var json = JObject.Parse(jsonContent);

            // ProjectName
            json["ProjectName"] = projectName;

            // Calcula endpoints para ambos
            try
            {
                // Each side gets the other side's address: the frontend receives BackendEndpoint
                // and the backend receives FrontendEndpoint. If a site is missing or has no
                // bindings, only a warning is logged and that key is left unchanged.
                var (frontEndpoint, backEndpoint) = ComputeEndpointsFromIIS();
                if (installTarget == InstallTarget.FRONT)
                    json["BackendEndpoint"] = backEndpoint;
                else
                    json["FrontendEndpoint"] = frontEndpoint;
            }
            catch (Exception ex)
            {
                EventLogger.Log("ModifyAppSettings: no fue posible calcular los endpoints: " + ex.Message, ConfigManager.ObriviaEventLog.Warning);
            }

            // Conexiones SOLO si corresponde y SOLO a BACKEND
            if (includeSql)
            {
                // The keys are set only when ConnectionStrings already exists as a JSON object; a
                // missing section is not created.
                if (json["ConnectionStrings"] is JObject cs && installTarget == InstallTarget.BACK)
                {
                    cs["ConfConnectionString"] = confConn;
                    cs["DataConnectionString"] = dataConn;
                }
            }

            // The file is written only after all edits, so a parse failure above leaves it
            // untouched.
            File.WriteAllText(appSettingsPath, json.ToString(Formatting.Indented));
        }

        /// <summary>
        /// Extracts one cached .nupkg into the destination using side-by-side folders, after
        /// removing older folders for the same id. It returns when the files are on disk and logs
        /// then rethrows any error.
        /// </summary>
        public async Task ExtractPackageAsync(string packageId, NuGetVersion version, SourceRepository sourceRepository, SourceRepository destinationRepository)
        {
            try
            {
                // Extraction reads the .nupkg file directly, so only file-based sources are
                // accepted.
                if (!sourceRepository.PackageSource.SourceUri.IsFile)
                {
                    EventLogger.Log("Invalid NuGet source: " + sourceRepository.PackageSource.Source + ". Only local paths are allowed for extraction.", ConfigManager.ObriviaEventLog.Error);
                    throw new InvalidOperationException("The package source is not a local file-based source.");
                }

                var sourceDirectory = sourceRepository.PackageSource.Source;
                var destinationPath = destinationRepository.PackageSource.Source;

                var id = packageId.ToLowerInvariant();
                var verNorm = version.ToNormalizedString();
                // Expects the flat cache layout that DownloadPackageAsync writes: lowercase id, a
                // dot, the normalized version and ".nupkg".
                var nupkgPath = Path.Combine(sourceDirectory, $"{id}.{verNorm}.nupkg");

                if (!File.Exists(nupkgPath))
                    throw new FileNotFoundException($"No se encontró {packageId} {verNorm} en caché: {sourceDirectory}");

                Directory.CreateDirectory(destinationPath);

                // The NuGet settings loaded from the destination folder only supply the
                // signature-verification client policy for the extraction context.
                var settings = Settings.LoadDefaultSettings(destinationPath);
                var pathResolver = new PackagePathResolver(destinationPath, useSideBySidePaths: true);

                // Defaultv3 keeps the .nuspec in each extracted folder, which
                // PrepareDeploymentContent relies on to recognize package folders.
                var extractionContext = new PackageExtractionContext(
                    PackageSaveMode.Defaultv3,
                    XmlDocFileSaveMode.Skip,
                    NuGet.Packaging.Signing.ClientPolicyContext.GetClientPolicy(settings, NullLogger.Instance),
                    NullLogger.Instance
                );

                // The match is a prefix match, so it also removes folders of other packages whose
                // id begins with this id; deletion errors are ignored and the extraction still
                // runs.
                foreach (var dir in Directory.GetDirectories(destinationPath, $"{packageId}*", SearchOption.TopDirectoryOnly))
                {
                    try { Directory.Delete(dir, recursive: true); } catch { /* ignora bloqueos */ }
                }

                using (var fs = File.OpenRead(nupkgPath))
                {
                    await PackageExtractor.ExtractPackageAsync(
                        nupkgPath,
                        fs,
                        pathResolver,
                        extractionContext,
                        CancellationToken.None).ConfigureAwait(false);

                    EventLogger.Log("Package " + packageId + " extracted in " + destinationPath, ConfigManager.ObriviaEventLog.Information);
                }
            }
            catch (Exception ex)
            {
                EventLogger.Log("ExtractPackageAsync.ERROR: " + ex.Message, ConfigManager.ObriviaEventLog.Error);
                throw;
            }
        }

        /// <summary>
        /// Returns the highest version whose prerelease flag equals preReleaseVersions, so true
        /// considers only prerelease versions and false only stable ones. Returns null when none
        /// qualify; callers must check for it.
        /// </summary>
        public static async Task<NuGetVersion> GetLatestVersionAsync(string packageId, SourceRepository repository, bool preReleaseVersions = false)
        {
            try
            {
                var resource = repository.GetResource<FindPackageByIdResource>();
                // NoCache forces a fresh version list from the feed instead of the HTTP cache.
                var versions = await resource.GetAllVersionsAsync(
                    packageId,
                    new SourceCacheContext { NoCache = true },
                    NullLogger.Instance,
                    CancellationToken.None
                );

                // An empty list is only logged; the selection below then returns null instead of
                // throwing.
                if (!versions.Any())
                {
                    EventLogger.Log($"No versions found for package {packageId} at {repository.PackageSource.Source}", ConfigManager.ObriviaEventLog.Warning);
                }

                var latest = versions
                    .Where(v => v.IsPrerelease == preReleaseVersions)
                    .OrderByDescending(v => v)
                    .FirstOrDefault();

                if (latest == null)
                {
                    EventLogger.Log(
                        $"No se encontró ninguna versión {(preReleaseVersions ? "pre-release" : "estable")} del paquete '{packageId}' en '{repository.PackageSource.Source}'.",
                        ConfigManager.ObriviaEventLog.Warning
                    );
                }

                return latest!;
            }
            catch (Exception ex)
            {
                EventLogger.Log($"Error obteniendo versión para '{packageId}': {ex.Message}", ConfigManager.ObriviaEventLog.Error);
                // The thrown message stays generic and points to the event log, where the detailed
                // message was written just above.
                throw new Exception($"No se pudo obtener la última versión del paquete '{packageId}'. Consulta el visor de eventos para más detalles.");
            }
        }

        /// <summary>
        /// Places "{lowercase id}.{normalized version}.nupkg" into outputPath, either by copying
        /// from a local feed or by downloading from a remote one, and overwrites any existing file.
        /// </summary>
        public static async Task DownloadPackageAsync(string packageId, NuGetVersion version, SourceRepository repository, string outputPath)
        {
            try
            {
                var id = packageId.ToLowerInvariant();
                var verNorm = version.ToNormalizedString();

                Directory.CreateDirectory(outputPath);

                var target = Path.Combine(outputPath, $"{id}.{verNorm}.nupkg");

                // Local feeds are read only in the same flat layout; a hierarchical id/version
                // folder structure would not be found and raises FileNotFoundException.
                if (repository.PackageSource.SourceUri.IsFile)
                {
                    var srcDir = repository.PackageSource.Source;
                    var srcNupkg = Path.Combine(srcDir, $"{id}.{verNorm}.nupkg");

                    if (!File.Exists(srcNupkg))
                        throw new FileNotFoundException($"No se encontró {packageId} {verNorm} en el origen local: {srcDir}");

                    File.Copy(srcNupkg, target, overwrite: true);
                    EventLogger.Log($"Copiado {packageId} {verNorm} desde {srcDir} -> {target}", ConfigManager.ObriviaEventLog.Information);
                    return;
                }

                var findResource = await repository.GetResourceAsync<FindPackageByIdResource>();
                // The whole package is buffered in memory before being written, so the target file
                // is written only after a successful download.
                using var ms = new MemoryStream();
                var ok = await findResource.CopyNupkgToStreamAsync(
                    packageId, version, ms,
                    new SourceCacheContext { NoCache = true },
                    NullLogger.Instance,
                    CancellationToken.None);

                // A false result means the feed did not supply the package; it becomes an
                // exception so that nothing empty is written to the cache.
                if (!ok)
                    throw new Exception($"No se pudo descargar {packageId} {verNorm} de {repository.PackageSource.Source}");

                await File.WriteAllBytesAsync(target, ms.ToArray()).ConfigureAwait(false);
                EventLogger.Log($"Descargado {packageId} {verNorm} -> {target}", ConfigManager.ObriviaEventLog.Information);
            }
            catch (Exception ex)
            {
                EventLogger.Log(ex.Message, ConfigManager.ObriviaEventLog.Error);
                throw;
            }
        }

        /// <summary>
        /// Reports whether the main package and each given dependency exist in the flat cache and
        /// lists the missing identities. It only checks file names; file contents are not read.
        /// </summary>
        public static bool VersionIsDownloaded(
            string packageId,
            NuGetVersion version,
            IEnumerable<PackageDependency> deps,
            bool _pre,
            SourceRepository cacheRepository,
            SourceRepository _unused,
            out List<PackageIdentity> missing)
        {
            missing = new List<PackageIdentity>();

            try
            {
                var cache = cacheRepository.PackageSource.Source;

                // Builds the same flat file name that DownloadPackageAsync writes, so the two
                // agree on what "downloaded" means.
                bool ExistsFlat(string id, string p)
                {
                    var idLower = id.ToLowerInvariant();
                    var name = idLower + "." + p + ".nupkg";
                    var full = Path.Combine(cache, name);
                    return File.Exists(full);
                }

                var ver = version.ToNormalizedString();
                if (!ExistsFlat(packageId, ver))
                    missing.Add(new PackageIdentity(packageId, version));

                foreach (var dep in deps)
                {
                    // A dependency with no minimum version is looked up at the main package's
                    // version, the same fallback that InstallPackageAsync uses when extracting.
                    var depVer = dep.VersionRange?.MinVersion ?? version;
                    var depNorm = depVer.ToNormalizedString();
                    if (!ExistsFlat(dep.Id, depNorm))
                        missing.Add(new PackageIdentity(dep.Id, NuGetVersion.Parse(depNorm)));
                }

                // True only when nothing is missing; with no dependencies this depends on the main
                // package alone.
                return missing.Count == 0;
            }
            catch (Exception ex)
            {
                EventLogger.Log("Error comprobando caché: " + ex.Message, ConfigManager.ObriviaEventLog.Warning);
                // Any error makes the check fail with only the main package listed as missing.
                missing = new List<PackageIdentity>
                {
                    new PackageIdentity(packageId, version)
                };
                return false;
            }
        }

        /// <summary>
        /// Creates a V3 source repository for a folder or feed URL; local folders are created if
        /// missing, and remote feeds must expose a metadata resource or an exception is thrown.
        /// </summary>
        public static SourceRepository GetRepository(string path, string name, bool isLocal = false)
        {
            try
            {
                var package = new PackageSource(path, name);

                // Creating the directory requires a real path, so passing a URL with isLocal true
                // ends in the catch block below.
                if (isLocal)
                    Directory.CreateDirectory(path);

                var providers = Repository.Provider.GetCoreV3();
                var repo = new SourceRepository(package, providers);

                var metadata = repo.GetResource<PackageMetadataResource>();
                // Resolving the metadata resource for a remote feed reaches the service index, so
                // an unreachable or invalid URL fails here instead of later.
                if (!isLocal && metadata == null)
                    throw new Exception("El repositorio remoto no tiene recursos de metadatos disponibles. Puede que la URL sea inválida o no accesible.");

                return repo;
            }
            catch (Exception ex)
            {
                var repoType = isLocal ? "local" : "remoto";
                var msg = $"Error al crear repositorio {repoType} '{name}' en la ruta '{path}': {ex.Message}";
                EventLogger.Log(msg, ConfigManager.ObriviaEventLog.Error);
                // The rethrown exception keeps the original as its inner exception and adds
                // repository type, name and path to the message.
                throw new Exception(msg, ex);
            }
        }

        /// <summary>
        /// Flattens every extracted package under packagePath into one InstalledVersion folder,
        /// deletes the package folders and writes the normalized version marker.
        /// InstallPackageAsync reads that marker to decide whether content can be reused.
        /// </summary>
        public static string PrepareDeploymentContent(string packagePath, string version, string framework, string fallbackFramework)
        {
            EventLogger.Log($"Starting deployment content preparation for version '{version}' (Framework: {framework}, Fallback: {fallbackFramework})", ConfigManager.ObriviaEventLog.Information);

            var installedVersionPath = BuildContentPath(packagePath); // centralizado

            // Old content is removed first so files from a previous version cannot remain beside
            // the new ones.
            if (Directory.Exists(installedVersionPath))
            {
                EventLogger.Log("Deleting existing content at " + installedVersionPath, ConfigManager.ObriviaEventLog.Information);
                Directory.Delete(installedVersionPath, recursive: true);
            }

            // Any subfolder containing a .nuspec counts as a package folder, whatever its version;
            // InstalledVersion has just been deleted, so it is never picked up here.
            var directories = Directory.GetDirectories(packagePath).Where(d => Directory.EnumerateFiles(d, "*.nuspec").Any()).ToArray();
            if (!directories.Any())
                throw new DirectoryNotFoundException("No package folders matching version " + version + " found in: " + packagePath);

            foreach (var dir in directories)
            {
                EventLogger.Log("Processing package path: " + dir, ConfigManager.ObriviaEventLog.Information);

                // Content files are taken only from the any/any folder; language- or
                // framework-specific contentFiles subfolders are not used.
                var contentFilesPath = Path.Combine(dir, "contentFiles", "any", "any");
                if (Path.Exists(contentFilesPath))
                {
                    EventLogger.Log("Moving content files from " + contentFilesPath + " to " + installedVersionPath, ConfigManager.ObriviaEventLog.Information);
                    Utils.MoveDirectory(contentFilesPath, installedVersionPath);
                }

                // Takes the primary framework's lib folder, or the fallback's only when the
                // primary one is absent; a package with neither contributes only its content
                // files.
                foreach (var fw in new[] { framework, fallbackFramework })
                {
                    var libFwPath = Path.Combine(dir, "lib", fw);
                    if (Path.Exists(libFwPath))
                    {
                        EventLogger.Log($"Moving libraries for framework '{fw}' from {libFwPath} to {installedVersionPath}", ConfigManager.ObriviaEventLog.Information);
                        Utils.MoveDirectory(libFwPath, installedVersionPath);
                        break;
                    }
                }
            }

            // Removing the package folders leaves only InstalledVersion under packagePath, so the
            // next call does not process these packages again.
            foreach (var folder in directories)
            {
                Directory.Delete(folder, recursive: true);
            }

            EventLogger.Log("Deployment content prepared at " + installedVersionPath + ".", ConfigManager.ObriviaEventLog.Information);

            // === Marker "prepared-version" con la versión preparada (NORMALIZADA)
            try
            {
                // The marker holds the normalized form (e.g. "1.2" becomes "1.2.0"), which matches
                // how InstallPackageAsync compares it. If writing fails, only a warning is logged,
                // and the unmarked non-empty folder will later be reused as matching.
                var normalizedPreparedVersion = NuGetVersion.Parse(version).ToNormalizedString();
                var marker = Path.Combine(installedVersionPath, ".prepared-version");
                File.WriteAllText(marker, normalizedPreparedVersion);

                EventLogger.Log($"Prepared marker written: {marker} = {normalizedPreparedVersion}", ConfigManager.ObriviaEventLog.Information);
            }
            catch (Exception ex)
            {
                EventLogger.Log("Unable to write prepared marker: " + ex.Message, ConfigManager.ObriviaEventLog.Warning);
            }

            return installedVersionPath;
        }

        /// <summary>
        /// Creates an app pool for the current target, registers or updates its IIS application and
        /// commits all changes in one CommitChanges call at the end, so an exception before it
        /// leaves IIS unchanged.
        /// </summary>
        public static void ConfigureIISApplication(string physicalPath, string siteName)
        {
            using (var manager = new ServerManager())
            {
                // The site is looked up by name and must already exist; this method does not
                // create sites.
                var site = manager.Sites[siteName];

                var targetIsFront = ConfigManager.Config.Target == InstallTarget.FRONT;
                var targetIsBack = ConfigManager.Config.Target == InstallTarget.BACK;

                // Pool names come from the raw project name, or from the site name when the
                // project name is blank, followed by ".Frontend.ApplicationPool" or
                // ".Backend.ApplicationPool".
                var projectNamePool = !string.IsNullOrWhiteSpace(ConfigManager.Config.ProjectName)
                    ? ConfigManager.Config.ProjectName
                    : siteName;
                var desiredFrontendPoolName = projectNamePool + ".Frontend.ApplicationPool";
                var desiredBackendPoolName = projectNamePool + ".Backend.ApplicationPool";

                var isAdvanced = ConfigManager.Config.IsAdvanced;

                // In advanced mode, same-site means the two configured site names compare equal as
                // ordinal strings.
                var isSameSite = isAdvanced
                        && ConfigManager.Config.FrontendSiteName == ConfigManager.Config.BackendSiteName;

                string vpInput;
                if (isAdvanced)
                {
                    vpInput = targetIsFront ? ConfigManager.Config.FrontendVirtualPath
                                            : ConfigManager.Config.BackendVirtualPath;
                }
                else
                {
                    vpInput = ConfigManager.Config.VirtualPath;
                }
                var vp = Utils.NormalizeVirtualPath(vpInput);

                string? frontendPoolName = null;
                string? backendPoolName = null;

                // A new pool is created on every call, even when one with the desired name exists;
                // CreateUniquePool then adds a numeric suffix, so repeated installs accumulate
                // pools.
                if (targetIsFront)
                    frontendPoolName = CreateUniquePool(manager, desiredFrontendPoolName);
                if (targetIsBack)
                    backendPoolName = CreateUniquePool(manager, desiredBackendPoolName);

                // --- AVANZADO ---
                if (isAdvanced)
                {
                    if (isSameSite)
                    {
                        if (targetIsFront)
                        {
                            EnsureApplication(site, vp, physicalPath, frontendPoolName);
                        }
                        else if (targetIsBack)
                        {
                            // For the backend on a shared site the configured backend virtual path
                            // is used as given; unlike the endpoint calculation, no "/backend"
                            // suffix is added here.
                            var bvpSame = Utils.NormalizeVirtualPath(vp ?? "");
                            EnsureApplication(site, bvpSame, physicalPath, backendPoolName);
                        }
                    }
                    else
                    {
                        if (targetIsFront)
                            EnsureApplication(site, vp, physicalPath, frontendPoolName);
                        else if (targetIsBack)
                            EnsureApplication(site, vp, physicalPath, backendPoolName);
                    }
                    // NOTE: en avanzado NO hay fallback backend bajo /api/backend.
                }
                else
                {
                    // --- SIMPLE ---
                    var isRoot = string.Equals(vp, "/");

                    // With a new site and a root virtual path, the frontend takes over the site's
                    // root application instead of being added beneath it.
                    if (targetIsFront)
                    {
                        // FRONT va en la ROOT del sitio
                        if (ConfigManager.Config.IsNewSite && isRoot)
                        {
                            // Asegura carpeta física para el sitio
                            Directory.CreateDirectory(physicalPath);

                            // Cambiar la raíz "/" del site para que apunte al frontend
                            SwitchSiteRootToFrontend(site, physicalPath, frontendPoolName ?? desiredFrontendPoolName);

                            // Si el pool por defecto del sitio ya no se usa, intentar borrarlo
                            TryDeletePoolIfUnused(manager, site.Name + ".ApplicationPool");
                        }
                        else
                        {
                            // No es sitio nuevo o no es ruta raíz: registrar normal
                            EnsureApplication(site, vp, physicalPath, frontendPoolName);
                        }
                    }
                    else if (targetIsBack)
                    {
                        // BACK simple cuelga de <vpRaiz>/backend
                        var backVp = Utils.NormalizeVirtualPath(vp.TrimEnd('/') + "/backend");
                        // Simple mode places the backend under the frontend path: "/" gives
                        // "/backend" and "/app" gives "/app/backend", the same path
                        // ComputeEndpointsFromIIS uses.
                        EnsureApplication(site, backVp, physicalPath, backendPoolName);
                    }
                }

                manager.CommitChanges();
            }
        }

        /// <summary>
        /// Points the site's root application at the frontend folder and pool, creating the root
        /// application if the site has none.
        /// </summary>
        private static void SwitchSiteRootToFrontend(Site site, string frontendPhysicalPath, string frontendPoolName)
        {
            // Si aún no existe "/", créala apuntando al front
            var rootApp = site.Applications["/"] ?? site.Applications.Add("/", frontendPhysicalPath);

            // Cambiar la physicalPath de la vdir raíz
            var rootVdir = rootApp.VirtualDirectories["/"];
            // If the root application has no root virtual directory, the physical path stays as it
            // was and only the pool is changed.
            if (rootVdir != null)
                rootVdir.PhysicalPath = frontendPhysicalPath;

            // Cambiar app pool a FRONT
            if (!string.IsNullOrWhiteSpace(frontendPoolName))
                rootApp.ApplicationPoolName = frontendPoolName;
        }

        /// <summary>
        /// Removes a pool by name, case-insensitively, when no application uses it; a running pool
        /// is stopped first, and any error during stop or removal is swallowed.
        /// </summary>
        private static void TryDeletePoolIfUnused(ServerManager manager, string poolName)
        {
            if (string.IsNullOrWhiteSpace(poolName)) return;

            var pool = manager.ApplicationPools.FirstOrDefault(p =>
                p.Name.Equals(poolName, StringComparison.OrdinalIgnoreCase));
            if (pool == null) return;

            // ¿El pool está en uso por algún Application en algún sitio?
            if (IsPoolInUse(manager, pool.Name)) return;

            try
            {
                // Parar si estaba corriendo
                if (pool.State == ObjectState.Started || pool.State == ObjectState.Starting)
                    pool.Stop();

                // Eliminarlo
                manager.ApplicationPools.Remove(pool);
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Scans every application of every site with a case-insensitive name comparison, so a pool
        /// referenced only by a site's defaults and not by an application counts as unused.
        /// </summary>
        private static bool IsPoolInUse(ServerManager manager, string poolName)
        {
            foreach (var s in manager.Sites)
            {
                foreach (var app in s.Applications)
                {
                    if (string.Equals(app.ApplicationPoolName, poolName, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Copies prepared content into the physical path, then deletes the source, so each
        /// prepared folder can be applied only once. If the copy fails, the source is kept because
        /// the delete comes after it.
        /// </summary>
        public static void ApplyDeploymentContent(string physicalPath, string contentPath)
        {
            try
            {
                EventLogger.Log($"Starting deployment content copy from '{contentPath}' to '{physicalPath}'", ConfigManager.ObriviaEventLog.Information);

                Utils.CopyDirectory(contentPath, physicalPath);

                if (Directory.Exists(contentPath))
                {
                    Directory.Delete(contentPath, recursive: true);
                }

                EventLogger.Log("Deployment content copy completed successfully.", ConfigManager.ObriviaEventLog.Information);
            }
            catch (Exception ex)
            {
                EventLogger.Log("Error during deployment: " + ex.Message, ConfigManager.ObriviaEventLog.Error);
                throw;
            }
        }

        /// <summary>
        /// Always rebuilds the shared updater from the latest stable updater version on the
        /// official feed. It ignores both parameters and opens its own repositories from
        /// configuration.
        /// </summary>
        public async Task PrepareUpdaterAlwaysRebuildAsync(SourceRepository? _ignoredCacheRepo, SourceRepository? _ignoredRemoteRepo)
        {
            InstallerConfig.FreezeOfficialSources();

            var remoteRepository = GetRepository(
                path: InstallerConfig.OfficialNugetUrl,
                name: "Updater remote (official)",
                isLocal: false
            );

            var cacheRepository = GetRepository(
                ConfigManager.Config.CachePath,
                "Cache repository",
                isLocal: true
            );

            // Uses the same root choice as GetPreparedUpdaterPath, so the extraction folder and
            // the prepared updater folder share one "_shared" parent.
            var sharedRoot = Path.Combine(InstallerConfig.OfficialPackagesRoot ?? InstallerConfig.PackagesRoot, "_shared");
            Directory.CreateDirectory(sharedRoot);

            var destinationRepository = GetRepository(
                sharedRoot,
                "Updater extraction root (official shared)",
                isLocal: true
            );

            var updaterVersion = await GetLatestVersionAsync(
                packageId: UpdaterPackageId,
                repository: remoteRepository,
                preReleaseVersions: false
            ).ConfigureAwait(false);

            if (updaterVersion == null)
                throw new Exception("No se pudo determinar una versión de Obrivia.Updater.");

            var id = UpdaterPackageId.ToLowerInvariant();
            var verNorm = updaterVersion.ToNormalizedString();
            // The cache file name follows the flat naming that DownloadPackageAsync writes; an
            // existing file is reused without being downloaded again.
            var cachedNupkg = Path.Combine(ConfigManager.Config.CachePath, $"{id}.{verNorm}.nupkg");

            if (!File.Exists(cachedNupkg))
            {
                await DownloadPackageAsync(
                    packageId: UpdaterPackageId,
                    version: updaterVersion,
                    repository: remoteRepository,
                    outputPath: ConfigManager.Config.CachePath
                ).ConfigureAwait(false);
            }

            await ExtractPackageAsync(
                packageId: UpdaterPackageId,
                version: updaterVersion,
                sourceRepository: cacheRepository,
                destinationRepository: destinationRepository
            ).ConfigureAwait(false);

            // Finds the side-by-side folder with the pattern "{lowercase id}.*{normalized
            // version}", which also matches when the folder name uses a different case of the id.
            var extractedFolder = Directory
                .GetDirectories(sharedRoot, UpdaterPackageId.ToLowerInvariant() + ".*" + updaterVersion.ToNormalizedString())
                .FirstOrDefault();

            if (string.IsNullOrWhiteSpace(extractedFolder) || !Directory.Exists(extractedFolder))
                throw new DirectoryNotFoundException($"No se encontró la carpeta extraída de {UpdaterPackageId} para {updaterVersion.ToNormalizedString()}.");

            // The prepared folder is emptied before copying, so files from an older updater
            // version do not remain.
            var preparedUpdaterPath = GetPreparedUpdaterPath();
            if (Directory.Exists(preparedUpdaterPath))
                Directory.Delete(preparedUpdaterPath, true);
            Directory.CreateDirectory(preparedUpdaterPath);

            // Updater binaries are always taken from the net9.0 lib folder, independent of the
            // Primary/Fallback frameworks used for the main package. If neither folder exists, the
            // prepared folder stays empty and the next install rebuilds it again.
            var libFw = Path.Combine(extractedFolder, "lib", "net9.0");
            var contentFilesPath = Path.Combine(extractedFolder, "contentFiles", "any", "any");

            if (Directory.Exists(libFw))
                Utils.CopyDirectory(libFw, preparedUpdaterPath);
            if (Directory.Exists(contentFilesPath))
                Utils.CopyDirectory(contentFilesPath, preparedUpdaterPath);

            // The extracted package folder is removed so only the flattened updater remains under
            // the shared root.
            Directory.Delete(extractedFolder, true);
        }

        /// <summary>
        /// Reads the direct dependencies declared in the cached main package's nuspec; transitive
        /// dependencies are not resolved.
        /// </summary>
        private static IEnumerable<PackageDependency> GetDependenciesFromCachedMain(
            string packageId,
            NuGetVersion version,
            string cachePath,
            string targetFrameworkFolder)
        {
            var id = packageId.ToLowerInvariant();
            var verNorm = version.ToNormalizedString();
            var cachedPath = Path.Combine(cachePath, $"{id}.{verNorm}.nupkg");

            if (!File.Exists(cachedPath))
                throw new FileNotFoundException($"No se encontró {packageId} {verNorm} en caché para leer dependencias.", cachedPath);

            using var reader = new PackageArchiveReader(cachedPath);
            var allGroups = reader.GetPackageDependencies();

            // The folder name is parsed as a framework (e.g. "net8.0"). Selection order: the exact
            // framework group, then the "any" group, then the union of all groups.
            var fw = NuGetFramework.ParseFolder(targetFrameworkFolder);
            var depsForFw = allGroups.FirstOrDefault(g => g.TargetFramework.Equals(fw));
            var anyGroup = allGroups.FirstOrDefault(g => g.TargetFramework.IsAny);

            var selected = depsForFw?.Packages ?? anyGroup?.Packages ?? allGroups.SelectMany(g => g.Packages);
            return selected ?? Enumerable.Empty<PackageDependency>();
        }

        /// <summary>
        /// Shared by the reuse check in InstallPackageAsync and by PrepareDeploymentContent, so
        /// both look at the same InstalledVersion folder.
        /// </summary>
        public static string BuildContentPath(string packagePath)
            => Path.Combine(packagePath, "InstalledVersion");

        /// <summary>
        /// Example: base "D:\Sites" and a project that normalizes to "Acme" give
        /// "D:\Sites\Acme.{PathName}".
        /// </summary>
        public static string BuildPhysicalPath(string projectName, InstallTarget target, string physicalPath)
        {
            var normalized = Utils.NormalizeProjectName(projectName);
            return Path.Combine(physicalPath, $"{normalized}.{target.PathName()}");
        }

        /// <summary>
        /// Builds "{normalized project}.{PathName}.ApplicationPool".
        /// </summary>
        public static string BuildPoolName(string projectName, InstallTarget target)
           => Utils.NormalizeProjectName(projectName) + "." + target.PathName() + ".ApplicationPool";

        /// <summary>
        /// Reuses an application whose path matches case-insensitively; an existing application
        /// keeps its physical path, and only its pool is changed when a pool name is given.
        /// </summary>
        private static void EnsureApplication(Site site, string virtualPath, string physicalPath, string? appPoolToAssign = null)
        {
            virtualPath = Utils.NormalizeVirtualPath(virtualPath);

            var app = site.Applications
                .FirstOrDefault(a => string.Equals(a.Path, virtualPath, StringComparison.OrdinalIgnoreCase));
            if (app == null)
                app = site.Applications.Add(virtualPath, physicalPath);

            if (!string.IsNullOrWhiteSpace(appPoolToAssign))
                app.ApplicationPoolName = appPoolToAssign;
        }

        /// <summary>
        /// Adds a pool named desiredName, or "desiredName (n)" with the smallest free n starting at
        /// 1 when the name is taken. Example: if the name and "desiredName (1)" exist, the result
        /// is "desiredName (2)".
        /// </summary>
        private static string CreateUniquePool(ServerManager manager, string desiredName)
        {
            var existing = new HashSet<string>(
                manager.ApplicationPools.Select(p => p.Name),
                StringComparer.OrdinalIgnoreCase);

            var final = desiredName;
            if (existing.Contains(final))
            {
                var i = 1;
                do
                {
                    final = $"{desiredName} ({i})";
                    i++;
                } while (existing.Contains(final));
            }

            var pool = manager.ApplicationPools.Add(final);
            // An empty runtime version means no managed code; with AlwaysRunning and a zero idle
            // timeout the worker process is not shut down for inactivity.
            pool.ManagedRuntimeVersion = "";
            pool.ManagedPipelineMode = ManagedPipelineMode.Integrated;
            pool.AutoStart = true;
            pool.StartMode = StartMode.AlwaysRunning;
            pool.ProcessModel.IdleTimeout = TimeSpan.Zero;
            pool.ProcessModel.IdentityType = ProcessModelIdentityType.ApplicationPoolIdentity;
            // A zero interval turns off time-based recycling, leaving only the two scheduled
            // recycles at 01:00 and 15:00.
            pool.Recycling.PeriodicRestart.Time = TimeSpan.FromMinutes(0);
            pool.Recycling.PeriodicRestart.Schedule.Add(TimeSpan.Parse("01:00:00"));
            pool.Recycling.PeriodicRestart.Schedule.Add(TimeSpan.Parse("15:00:00"));

            return final;
        }

        /// <summary>
        /// Rooted paths such as "C:\feed" or a UNC share count as local, as do absolute file URIs;
        /// http or https feed URLs do not.
        /// </summary>
        private static bool IsLocalSource(string src)
        {
            if (Path.IsPathRooted(src))
                return true;

            if (Uri.TryCreate(src, UriKind.Absolute, out var u) && u.IsFile)
                return true;

            return false;
        }

        /// <summary>
        /// Accepts a path that does not exist or an existing empty directory; a non-empty directory
        /// is logged as a warning and rejected.
        /// </summary>
        private static void ValidatePhysicalPathOrThrow(string? physicalPath, InstallTarget target)
        {
            if (string.IsNullOrWhiteSpace(physicalPath))
                throw new ArgumentException("La ruta física de destino no es válida.", nameof(physicalPath));

            try
            {
                if (Directory.Exists(physicalPath))
                {
                    if (Directory.EnumerateFileSystemEntries(physicalPath).Any())
                    {
                        EventLogger.Log(
                            $"Conflicto: la ruta física '{physicalPath}' ya existe y no está vacía. Cancelando instalación de {target}.",
                            ConfigManager.ObriviaEventLog.Warning
                        );
                        throw new InvalidOperationException(
                            $"No se puede instalar {target} en '{physicalPath}' porque ya existe y contiene archivos o carpetas. " +
                            $"Elige otra ruta o vacíala antes de continuar."
                        );
                    }
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Builds the public frontend URL and the backend API URL from IIS site bindings and the
        /// configured virtual paths. Both sites must already exist in IIS, because this runs before
        /// ConfigureIISApplication commits anything.
        /// </summary>
        private static (string FrontEndpoint, string BackEndpoint) ComputeEndpointsFromIIS()
        {
            using var manager = new ServerManager();

            var frontSiteName = ConfigManager.Config.IsAdvanced
                ? ConfigManager.Config.FrontendSiteName
                : ConfigManager.Config.SiteName;

            var backSiteName = ConfigManager.Config.IsAdvanced
                ? ConfigManager.Config.BackendSiteName
                : ConfigManager.Config.SiteName;

            // Unlike ConfigureIISApplication, this same-site test ignores case and requires a
            // non-blank frontend site name.
            var isSameSite = ConfigManager.Config.IsAdvanced
                && !string.IsNullOrWhiteSpace(ConfigManager.Config.FrontendSiteName)
                && string.Equals(ConfigManager.Config.FrontendSiteName, ConfigManager.Config.BackendSiteName, StringComparison.OrdinalIgnoreCase);

            // Normaliza virtual paths
            var frontVp = Utils.NormalizeVirtualPath(
                ConfigManager.Config.IsAdvanced ? ConfigManager.Config.FrontendVirtualPath : ConfigManager.Config.VirtualPath
            );

            string backVp;
            if (ConfigManager.Config.IsAdvanced)
            {
                backVp = isSameSite
                    ? ResolveBackendVirtualPath(frontVp, ConfigManager.Config.BackendVirtualPath)
                    : Utils.NormalizeVirtualPath(ConfigManager.Config.BackendVirtualPath);
            }
            else
            {
                // Simple mode mirrors ConfigureIISApplication: the backend lives at "{frontend
                // path}/backend".
                backVp = Utils.NormalizeVirtualPath(frontVp.TrimEnd('/') + "/backend");
            }

            var frontSite = manager.Sites[frontSiteName]
                            ?? throw new InvalidOperationException($"No existe el sitio IIS '{frontSiteName}'.");
            var backSite = manager.Sites[backSiteName]
                            ?? throw new InvalidOperationException($"No existe el sitio IIS '{backSiteName}'.");

            var frontBase = GetPreferredSiteBaseUrl(frontSite);
            var backBase = GetPreferredSiteBaseUrl(backSite);

            var frontUrl = CombineUrl(frontBase, frontVp);
            var backApiUrl = CombineUrl(backBase, backVp + "/api/backend");

            return (frontUrl, backApiUrl);
        }

        /// <summary>
        /// Used only for advanced mode with one shared site: a blank backend path, "/" or the
        /// frontend path itself gives "{frontend}/backend", so both apps never share one path.
        /// Example: frontend "/app" with backend "" gives "/app/backend".
        /// </summary>
        private static string ResolveBackendVirtualPath(string frontendVp, string backendVpInput)
        {
            var fe = Utils.NormalizeVirtualPath(frontendVp);
            var be = string.IsNullOrWhiteSpace(backendVpInput)
                ? null
                : Utils.NormalizeVirtualPath(backendVpInput);

            if (string.IsNullOrWhiteSpace(be) || be == "/")
            {
                return Utils.NormalizeVirtualPath(fe.TrimEnd('/') + "/backend");
            }

            if (string.Equals(be, fe, StringComparison.OrdinalIgnoreCase))
            {
                return Utils.NormalizeVirtualPath(fe.TrimEnd('/') + "/backend");
            }

            return be;
        }

        /// <summary>
        /// The root path "/" returns the base without a trailing slash. Other paths are made
        /// relative and given a trailing slash so Uri does not drop their last segment, and that
        /// slash is then trimmed.
        /// </summary>
        private static string CombineUrl(Uri baseUri, string virtualPath)
        {
            if (virtualPath == "/")
                return baseUri.ToString().TrimEnd('/');

            var combined = new Uri(baseUri, virtualPath.TrimStart('/') + "/");
            return combined.ToString().TrimEnd('/');
        }

        /// <summary>
        /// Prefers an https binding, then http, then any other binding. Within a protocol the
        /// default port comes first, and ties keep the site's binding order because OrderBy is
        /// stable.
        /// </summary>
        private static Uri GetPreferredSiteBaseUrl(Site site)
        {
            var https = site.Bindings
                .Where(b => b.Protocol.Equals("https", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(b => !string.IsNullOrWhiteSpace(GetHostFromBinding(b)))
                .ThenBy(b => GetPortFromBinding(b) == 443 ? 0 : 1)
                .FirstOrDefault();

            var http = site.Bindings
                .Where(b => b.Protocol.Equals("http", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(b => !string.IsNullOrWhiteSpace(GetHostFromBinding(b)))
                .ThenBy(b => GetPortFromBinding(b) == 80 ? 0 : 1)
                .FirstOrDefault();

            var any = https ?? http ?? site.Bindings.FirstOrDefault();
            if (any == null)
                throw new InvalidOperationException($"El sitio '{site.Name}' no tiene *bindings* configurados.");

            var proto = any.Protocol;
            var host = GetHostFromBinding(any);
            var port = GetPortFromBinding(any);

            // The default port is left out of the URL only for lowercase "http" on 80 or "https"
            // on 443; any other combination keeps an explicit port.
            var authority = (proto == "http" && port == 80) || (proto == "https" && port == 443)
                ? host
                : $"{host}:{port}";

            return new Uri($"{proto}://{authority}/");
        }

        /// <summary>
        /// Binding information has the form "ip:port:host". A host header wins, then a specific IP;
        /// "*" or an empty value gives "localhost", so the result is never blank. Example: "*:80:"
        /// gives "localhost".
        /// </summary>
        private static string GetHostFromBinding(Binding b)
        {
            var parts = (b.BindingInformation ?? "").Split(':');
            var hostPart = parts.Length > 0 ? parts[0] : "";
            var hostHeader = parts.Length > 2 ? parts[2] : "";

            if (!string.IsNullOrWhiteSpace(hostHeader))
                return hostHeader;

            if (!string.IsNullOrWhiteSpace(hostPart) && hostPart != "*")
                return hostPart;

            return "localhost";
        }

        /// <summary>
        /// Reads the middle segment of the binding information; if it is missing or not a number,
        /// the protocol's default port (443 for https, otherwise 80) is used.
        /// </summary>
        private static int GetPortFromBinding(Binding b)
        {
            var parts = (b.BindingInformation ?? "").Split(':');
            if (parts.Length > 1 && int.TryParse(parts[1], out var p))
                return p;

            return b.Protocol.Equals("https", StringComparison.OrdinalIgnoreCase) ? 443 : 80;
        }
    }
}
