/*
 * End-to-end tests of ObriviaInstaller against the fixture's package feeds and IIS configuration.
 * Each test starts from an existing site with project "Mi Proyecto", virtual path /vp and the
 * fixture's www folder. They check the files placed on disk, the generated appsettings.json, IIS
 * applications and pools, a version taken from a user feed, the per-package preparation lock,
 * reuse of warm-up output and version listing. Folders replace the project's space with an
 * underscore, e.g. Mi_Proyecto.Frontend, while pool names keep it.
 */
using Microsoft.Web.Administration;
using Newtonsoft.Json.Linq;
using NuGet.Versioning;
using torvodex.Helpers;
using torvodex.Models;
using torvodex.Services;

namespace torvodex.Tests;

[Collection("State")]
public class InstallTests
{
    private readonly StateFixture _state;

    public InstallTests(StateFixture state)
    {
        _state = state;
        _state.Reset();
        var config = ConfigManager.Config;
        config.ProjectName = "Mi Proyecto";
        config.SiteName = StateFixture.SiteName;
        config.VirtualPath = "/vp";
        config.PhysicalPath = _state.Www;
    }

    /// <summary>
    /// E.g. Installed("Backend", "conf", "appsettings.json") gives
    /// &lt;www&gt;/Mi_Proyecto.Backend/conf/appsettings.json.
    /// </summary>
    private string Installed(string core, params string[] path) => Path.Combine([_state.Www, "Mi_Proyecto." + core, .. path]);

    [Fact]
    public async Task InstallsFrontendAndBackendIntoAnExistingSite()
    {
        ConfigManager.Config.SQLInstance = "OBRIVIA";
        ConfigManager.Config.SQLPassword = "Clave_1!";

        await new ObriviaInstaller().StartInstallationAsync(true, true);

        // With no specific version set, the newest feed version, 2.0.0, is installed.
        Assert.Equal("2.0.0", File.ReadAllText(Installed("Frontend", "version.txt")));
        Assert.True(File.Exists(Installed("Frontend", "Obrivia.Frontend.dll")));
        // Dependencies such as Obrivia.Common land beside the package's own dll, and the updater
        // in an updater subfolder.
        Assert.True(File.Exists(Installed("Frontend", "Obrivia.Common.dll")));
        Assert.True(File.Exists(Installed("Frontend", "updater", "Obrivia.Updater.dll")));
        Assert.True(File.Exists(Installed("Backend", "Obrivia.Backend.dll")));
        Assert.True(File.Exists(Installed("Backend", "updater", "Obrivia.Updater.dll")));

        var front = JObject.Parse(File.ReadAllText(Installed("Frontend", "conf", "appsettings.json")));
        Assert.Equal("Mi Proyecto", (string)front["ProjectName"]);
        // The frontend points at the backend application nested under its own virtual path: site
        // address, then /vp, then /backend/api/backend.
        Assert.Equal("http://localhost:8085/vp/backend/api/backend", (string)front["BackendEndpoint"]);
        // The frontend gets an empty connection string; only the backend carries SQL settings.
        Assert.Equal("", (string)front["ConnectionStrings"]["ConfConnectionString"]);

        var back = JObject.Parse(File.ReadAllText(Installed("Backend", "conf", "appsettings.json")));
        Assert.Equal("http://localhost:8085/vp", (string)back["FrontendEndpoint"]);
        // The configured instance becomes localhost\OBRIVIA with SQL authentication by password,
        // not Windows authentication.
        Assert.Contains(@"Server=localhost\OBRIVIA;", (string)back["ConnectionStrings"]["ConfConnectionString"]);
        Assert.Contains("Password=Clave_1!", (string)back["ConnectionStrings"]["DataConnectionString"]);
        Assert.DoesNotContain("Integrated Security", (string)back["ConnectionStrings"]["ConfConnectionString"]);

        using var manager = new ServerManager();
        var site = manager.Sites[StateFixture.SiteName];
        Assert.Equal("Mi Proyecto.Frontend.ApplicationPool", site.Applications["/vp"].ApplicationPoolName);
        Assert.Equal(Installed("Frontend"), site.Applications["/vp"].VirtualDirectories["/"].PhysicalPath);
        // The backend is a child application at /vp/backend with its own pool.
        Assert.Equal("Mi Proyecto.Backend.ApplicationPool", site.Applications["/vp/backend"].ApplicationPoolName);
        Assert.Contains(manager.ApplicationPools, p => p.Name == "Mi Proyecto.Backend.ApplicationPool");
        Assert.All(manager.ApplicationPools, p => Assert.Equal(ProcessModelIdentityType.ApplicationPoolIdentity, p.ProcessModel.IdentityType));
        // The templated package id must survive the install unchanged.
        Assert.Equal("Obrivia.{Core}", ConfigManager.Config.PackageId);
    }

    [Fact]
    public async Task RefusesAFolderWithFilesAndThenInstallsTheRightPackage()
    {
        // A leftover user file makes the frontend target non-empty, which must abort the install.
        Directory.CreateDirectory(Installed("Frontend"));
        File.WriteAllText(Installed("Frontend", "propio.txt"), "");

        var ex = await Assert.ThrowsAsync<Exception>(() => new ObriviaInstaller().StartInstallationAsync(true, false));
        Assert.Contains("contiene archivos", ex.Message);
        // The refused install leaves the folder exactly as it was.
        Assert.Equal(["propio.txt"], Directory.EnumerateFileSystemEntries(Installed("Frontend")).Select(Path.GetFileName));
        Assert.Equal("Obrivia.{Core}", ConfigManager.Config.PackageId);

        // A later backend-only install still succeeds and brings only the backend package.
        await new ObriviaInstaller().StartInstallationAsync(false, true);
        Assert.True(File.Exists(Installed("Backend", "Obrivia.Backend.dll")));
        Assert.False(File.Exists(Installed("Backend", "Obrivia.Frontend.dll")));
    }

    // Versión escrita sin normalizar y una dependencia con otra versión que la del paquete
    [Fact]
    public async Task TakesASpecificVersionFromTheUserRepository()
    {
        // "1.5" is given unnormalized; the version marker shows it resolved to 1.5.0.
        ConfigManager.Config.NugetUrl = _state.UserFeed;
        ConfigManager.Config.SpecificVersion = "1.5";

        await new ObriviaInstaller().StartInstallationAsync(true, false);

        Assert.Equal("1.5.0", File.ReadAllText(Installed("Frontend", "version.txt")));
        Assert.True(File.Exists(Installed("Frontend", "Obrivia.Common.dll")));
        // After the install, only a cache folder remains under the package's path.
        Assert.Equal(["cache"], Directory.GetDirectories(NugetWarmupHelper.PackagePathFor("Obrivia.Frontend")).Select(Path.GetFileName));
    }

    [Fact]
    public async Task PreparingOneVersionHoldsBackTheOtherVersionsOfThePackage()
    {
        // While 2.0.0 is held, acquiring another version of the same package waits until the 500
        // ms timeout throws TimeoutException; await using releases the hold when the test ends.
        await using var preparing = await PrepCoordinator.AcquireAsync("Obrivia.Frontend", NuGetVersion.Parse("2.0.0"));

        await Assert.ThrowsAsync<TimeoutException>(() =>
            PrepCoordinator.AcquireAsync("Obrivia.Frontend", NuGetVersion.Parse("1.0.0"), TimeSpan.FromMilliseconds(500)));
    }

    [Fact]
    public async Task WarmupPreparesTheContentThatTheInstallThenUses()
    {
        // Warm-up for the frontend only, with no version given, prepares the newest version,
        // 2.0.0.
        await NugetWarmup.WarmupForSelectionAsync(true, false);

        var prepared = NugetWarmupHelper.InstalledVersionPathFor("Obrivia.Frontend");
        Assert.Equal("2.0.0", File.ReadAllText(NugetWarmupHelper.PreparedVersionMarkerPathFor("Obrivia.Frontend")));
        Assert.True(File.Exists(Path.Combine(prepared, "Obrivia.Common.dll")));
        // A marker file added to the prepared folder proves the install copies from it instead of
        // preparing again.
        File.WriteAllText(Path.Combine(prepared, "precalentado.txt"), "");

        await new ObriviaInstaller().StartInstallationAsync(true, false);

        Assert.True(File.Exists(Installed("Frontend", "precalentado.txt")));
    }

    [Fact]
    public async Task ListsVersionsNewestFirst()
    {
        // Versions come newest first; a feed path that does not exist yields an empty list rather
        // than an exception.
        Assert.Equal(["2.0.0", "1.0.0"], await Nuget.GetVersions(_state.Feed, "Obrivia.Frontend"));
        Assert.Empty(await Nuget.GetVersions(Path.Combine(_state.Root, "no-feed"), "Obrivia.Frontend"));
    }
}
