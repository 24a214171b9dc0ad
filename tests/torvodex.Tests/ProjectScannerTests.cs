/*
 * Tests ProjectScanner on throwaway folder trees built under a fresh temporary directory. A scan
 * must find a solution whose <name>Webapp has obrivia.dll under bin. It must classify that project
 * from its csproj and pick its icon, companion folders and referenced dlls. Test projects and
 * folders without a solution must be ignored. The copy helpers must take only custom web files,
 * selected database folders and .cs files, and VB conversion must write one .cs per .vb file.
 */
using torvodex.Services;

namespace torvodex.Tests;

public class ProjectScannerTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("torvodex-scan-").FullName;
    private readonly ProjectScanner _scanner = new ProjectScanner();

    /// <summary>
    /// Creates parent folders as needed and returns the full path; e.g. Write("a/b.txt") makes
    /// &lt;root&gt;/a and an empty b.txt.
    /// </summary>
    private string Write(string relative, string text = "")
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    // Una solución {name} con {name}Webapp/bin/obrivia.dll y el proyecto web indicado
    private void MakeProject(string name, string project)
    {
        // The .sln sits in the solution folder, one level above the Webapp folder.
        Write($"{name}/{name}.sln");
        Write($"{name}/{name}Webapp/bin/obrivia.dll");
        Write($"{name}/{name}Webapp/{name}Webapp.csproj", project);
    }

    [Fact]
    public async Task FindsAProjectWithItsFoldersIconAndDlls()
    {
        // A TargetFramework element alone makes the project Actualizable.
        MakeProject("Ventas", "<Project><PropertyGroup><TargetFramework>net8.0</TargetFramework></PropertyGroup></Project>");
        // FlxCore.dll is expected among the referenced dlls next to obrivia.dll, while Otra.dll is
        // not.
        Write("Ventas/VentasWebapp/bin/FlxCore.dll");
        Write("Ventas/VentasWebapp/bin/Otra.dll");
        Directory.CreateDirectory(Path.Combine(_root, "Ventas", "VentasDataBD"));
        Directory.CreateDirectory(Path.Combine(_root, "Ventas", "VentasBD"));
        Directory.CreateDirectory(Path.Combine(_root, "Ventas", "VentasProcesses"));
        // Of the manifest's two icons, the 256x256 one is the one expected as IconPath.
        Write("Ventas/VentasWebapp/product_manifest.json",
            """{ "icons": [ { "src": "img/icon-128.png", "sizes": "128x128" }, { "src": "img/icon-256.png", "sizes": "256x256" } ] }""");
        var icon = Write("Ventas/VentasWebapp/img/icon-256.png");

        var found = Assert.Single(await _scanner.ScanObriviaProjectsAsync(_root));

        var web = Path.Combine(_root, "Ventas", "VentasWebapp");
        Assert.Equal(Path.Combine(_root, "Ventas", "Ventas.sln"), found.SlnPath);
        Assert.Equal(web, found.WebProjectPath);
        Assert.Equal("Actualizable", found.ProjectType);
        Assert.Equal(icon, found.IconPath);
        Assert.Equal(Path.Combine(_root, "Ventas", "VentasDataBD"), found.DataDbProjectPath);
        Assert.Equal(Path.Combine(_root, "Ventas", "VentasBD"), found.DbProjectPath);
        Assert.Equal(Path.Combine(_root, "Ventas", "VentasProcesses"), found.CustomProcessesProjectPath);
        // Sorted so the comparison does not depend on enumeration order.
        Assert.Equal(["FlxCore.dll", "obrivia.dll"], found.ReferencedDlls.Select(Path.GetFileName).Order());
    }

    /// <summary>
    /// A TargetFrameworkVersion alone gives Migrable, both elements give Actualizable y migrable,
    /// and neither gives Desconocido.
    /// </summary>
    [Theory]
    [InlineData("<TargetFrameworkVersion>v4.8</TargetFrameworkVersion>", "Migrable")]
    [InlineData("<TargetFrameworkVersion>v4.8</TargetFrameworkVersion><TargetFramework>net6.0</TargetFramework>", "Actualizable y migrable")]
    [InlineData("<OutputType>Library</OutputType>", "Desconocido")]
    public async Task TellsTheProjectTypeAndFallsBackToTheDefaultIcon(string project, string type)
    {
        MakeProject("Antiguo", project);

        var found = Assert.Single(await _scanner.ScanObriviaProjectsAsync(_root));

        Assert.Equal(type, found.ProjectType);
        // With no manifest, the scanner falls back to the packaged default icon path.
        Assert.Equal("/Resources/projectIcon.png", found.IconPath);
    }

    // Salida de un proyecto SDK en bin/<config>/<framework>, junto a una carpeta que no se puede leer
    [Fact]
    public async Task FindsAModernProjectPastAnUnreadableFolder()
    {
        Write("Nuevo/Nuevo.sln");
        // obrivia.dll sits deeper under bin, in the Release/net8.0 output layout.
        Write("Nuevo/NuevoWebapp/bin/Release/net8.0/obrivia.dll");
        // The csproj holds a bare element rather than a full Project document and is still
        // classified.
        Write("Nuevo/NuevoWebapp/NuevoWebapp.csproj", "<TargetFramework>net8.0</TargetFramework>");
        var locked = Directory.CreateDirectory(Path.Combine(_root, "Cerrada"));
        // On Unix the folder loses all permissions, so reading it fails; the scan must still find
        // the project.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(locked.FullName, UnixFileMode.None);

        var found = Assert.Single(await _scanner.ScanObriviaProjectsAsync(_root));

        Assert.Equal(Path.Combine(_root, "Nuevo", "NuevoWebapp"), found.WebProjectPath);
        Assert.Equal("Actualizable", found.ProjectType);
    }

    [Fact]
    public async Task SkipsTestProjectsAndSolutionlessFolders()
    {
        // A solution named MisTests is expected to be skipped as a test project.
        MakeProject("MisTests", "<TargetFramework>net8.0</TargetFramework>");
        // Suelto has a Webapp with obrivia.dll but no .sln, so it must be skipped too.
        Write("Suelto/SueltoWebapp/bin/obrivia.dll");
        Write("Suelto/SueltoWebapp/SueltoWebapp.csproj", "<TargetFramework>net8.0</TargetFramework>");

        Assert.Empty(await _scanner.ScanObriviaProjectsAsync(_root));
    }

    [Fact]
    public void CopiesOnlyCustomFilesAndFolders()
    {
        // web.config and the css folder are expected to be left out, while propio.txt and the
        // Extra folder with its contents are copied.
        Write("web/web.config");
        Write("web/css/site.css");
        Write("web/propio.txt", "p");
        Write("web/Extra/x.txt", "x");
        var dest = Path.Combine(_root, "wwwroot");
        Directory.CreateDirectory(dest);

        _scanner.CopyCustomFilesAndFolders(Path.Combine(_root, "web"), dest);

        Assert.Equal(["Extra", "propio.txt"], Directory.EnumerateFileSystemEntries(dest).Select(Path.GetFileName).Order());
        Assert.Equal("x", File.ReadAllText(Path.Combine(dest, "Extra", "x.txt")));
    }

    [Fact]
    public void CopiesDbFoldersAndCsFiles()
    {
        // Only the dbo and scripts folders are expected in the copy; otros is not.
        Write("BD/dbo/tabla.sql");
        Write("BD/scripts/datos.sql");
        Write("BD/otros/x.sql");
        Write("Processes/Uno.cs");
        Write("Processes/Sub/Dos.cs");
        // Tres.vb is not copied, and .cs files keep their subfolder layout.
        Write("Processes/Tres.vb");

        _scanner.CopyDbFolders(Path.Combine(_root, "BD"), Path.Combine(_root, "NuevaBD"));
        _scanner.CopyCsFiles(Path.Combine(_root, "Processes"), Path.Combine(_root, "NuevosProcesos"));

        Assert.True(File.Exists(Path.Combine(_root, "NuevaBD", "dbo", "tabla.sql")));
        Assert.True(File.Exists(Path.Combine(_root, "NuevaBD", "scripts", "datos.sql")));
        Assert.False(Directory.Exists(Path.Combine(_root, "NuevaBD", "otros")));
        Assert.Equal([Path.Combine("Sub", "Dos.cs"), "Uno.cs"],
            Directory.EnumerateFiles(Path.Combine(_root, "NuevosProcesos"), "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(Path.Combine(_root, "NuevosProcesos"), f)).Order());
    }

    [Fact]
    public async Task WritesACsFileForEachVbFile()
    {
        // Contents use \n line endings, which the conversion keeps, so each line appears behind
        // "// ".
        Write("Processes/Sub/Proceso.vb", "Public Class Proceso\nEnd Class");

        // One of the references is a dll that does not exist; the conversion must still write its
        // output.
        await _scanner.ConvertVbToCsFiles(Path.Combine(_root, "Processes"), Path.Combine(_root, "Nuevos"),
            [typeof(ProjectScanner).Assembly.Location, Path.Combine(_root, "no-existe.dll")]);

        var cs = File.ReadAllText(Path.Combine(_root, "Nuevos", "Sub", "Proceso.cs"));
        Assert.Contains("// Public Class Proceso\n// End Class", cs);
    }
}
