using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Microsoft.Web.Administration;
using torvodex.Helpers;

namespace torvodex.Tests;

// El estado del programa es estático (ConfigManager.Config, el feed oficial congelado una vez por
// proceso, el directorio de trabajo): las pruebas que lo usan comparten esta colección.
[CollectionDefinition("State")]
public class StateCollection : ICollectionFixture<StateFixture> { }

/// <summary>
/// A single instance is shared by the whole "State" collection, so this constructor runs once and
/// Reset must undo whatever each test changes.
/// </summary>
public class StateFixture
{
    public string Root { get; } = Directory.CreateTempSubdirectory("torvodex-state-").FullName;
    public string Feed => Path.Combine(Root, "feed");
    public string UserFeed => Path.Combine(Root, "userfeed");
    public string Www => Path.Combine(Root, "www");
    public string ConfigPath => Path.Combine(Root, "config.json");
    public const string SiteName = "Default Web Site";

    public StateFixture()
    {
        // Como App.OnStartup: la raíz de paquetes cuelga del directorio de trabajo aquí.
        Environment.CurrentDirectory = Root;
        Environment.SetEnvironmentVariable("TORVODEX_IIS_CONFIG", Path.Combine(Root, "iis.xml"));

        // The official feed has 1.0.0 and 2.0.0 of each core; only Frontend 2.0.0 depends on
        // Obrivia.Common 2.0.0. The user feed's 1.5.0 packages depend on Common 2.0.0, which only
        // the official feed holds.
        foreach (var core in new[] { "Frontend", "Backend" })
        {
            WriteAppPackage(Feed, core, "1.0.0");
            WriteAppPackage(Feed, core, "2.0.0", core == "Frontend" ? "Obrivia.Common" : null);
            WriteAppPackage(UserFeed, core, "1.5.0", "Obrivia.Common", "2.0.0");
        }
        WritePackage(Feed, "Obrivia.Common", "2.0.0", null, null, ("lib/net9.0/Obrivia.Common.dll", "common"));
        // El id del updater va en minúsculas: el instalador busca su carpeta extraída como
        // "obrivia.updater.*", y aquí (al contrario que en Windows) los nombres distinguen mayúsculas.
        WritePackage(Feed, "obrivia.updater", "1.0.0", null, null, ("lib/net9.0/Obrivia.Updater.dll", "updater"));

        // "{Core}" in PackageId pairs with the Obrivia.Frontend and Obrivia.Backend ids written
        // above.
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(new
        {
            PackageId = "Obrivia.{Core}", NugetUrl = Feed, LogSourceName = "ObriviaInstaller", LogName = "Obrivia",
            InstallerTitle = "Obrivia Installer", LogoPath = ""
        }));
        ConfigManager.Load(ConfigPath);
        // Called here and not in Reset, so the official sources are set up only once.
        ConfigManager.InitializeOfficialSources();
    }

    // Estado limpio para cada prueba: configuración recién cargada, sin paquetes preparados,
    // sin carpetas instaladas y un IIS con un solo sitio.
    public void Reset()
    {
        // Reloading discards any configuration change a previous test made.
        ConfigManager.Load(ConfigPath);
        foreach (var dir in new[] { Path.Combine(Root, "ObriviaPackages"), Www })
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Directory.CreateDirectory(Www);
        File.Delete(Path.Combine(Root, "iis.xml"));
        using var manager = new ServerManager();
        manager.Sites.Add(SiteName, "http", "*:8085:", Www);
        manager.CommitChanges();
    }

    private static void WriteAppPackage(string feed, string core, string version, string? dependency = null, string? dependencyVersion = null)
        => WritePackage(feed, "Obrivia." + core, version, dependency, dependencyVersion,
            ("contentFiles/any/any/conf/appsettings.json", """{ "ProjectName": "", "ConnectionStrings": { "ConfConnectionString": "", "DataConnectionString": "" } }"""),
            ("contentFiles/any/any/version.txt", version),
            ($"lib/net9.0/Obrivia.{core}.dll", core));

    private static void WritePackage(string feed, string id, string version, string? dependency, string? dependencyVersion, params (string Path, string Text)[] files)
    {
        Directory.CreateDirectory(feed);
        // With no dependency version given, the dependency is pinned to the package's own version.
        var deps = dependency == null ? "" : $"""<dependencies><group targetFramework="net9.0"><dependency id="{dependency}" version="{dependencyVersion ?? version}" /></group></dependencies>""";
        // The .nupkg file name uses the lower-case id, while the nuspec entry and <id> keep the
        // original casing.
        using var zip = ZipFile.Open(Path.Combine(feed, $"{id.ToLowerInvariant()}.{version}.nupkg"), ZipArchiveMode.Create);
        var entries = files.Append(($"{id}.nuspec", $"""
            <?xml version="1.0" encoding="utf-8"?>
            <package xmlns="http://schemas.microsoft.com/packaging/2013/05/nuspec.xsd">
              <metadata><id>{id}</id><version>{version}</version><authors>Obrivia</authors><description>{id}</description>{deps}</metadata>
            </package>
            """));
        foreach (var (path, text) in entries)
        {
            // UTF8Encoding(false) writes no byte-order mark, so each entry starts exactly with its
            // text.
            using var writer = new StreamWriter(zip.CreateEntry(path).Open(), new UTF8Encoding(false));
            writer.Write(text);
        }
    }
}
