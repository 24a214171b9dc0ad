using torvodex.Models;
using System.IO;
using System.Text.Json;
using ICSharpCode.CodeConverter;



namespace torvodex.Services
{
    /// <summary>
    /// Finds Obrivia projects on disk and copies or converts their files into a new project layout.
    /// </summary>
    public class ProjectScanner
    {
        // Listas blancas de archivos y carpetas permitidas en la raíz del proyecto
        private static readonly HashSet<string> allowed = new(StringComparer.OrdinalIgnoreCase)
        {
            // Carpetas permitidas
            "account", "css", "db", "docs", "errors", "forms", "img", "js", "mobile",
            "recognition", "reports", "runtimes", "scripts", "service references", "webhooks", "xsl",
            // Archivos permitidos
            "app_online.htm",
            "favicon.ico",
            "global.asax",
            "index.aspx",
            "manifest.json",
            "packages.config",
            "product_manifest.json",
            "tsconfig.json",
            "web.config"
        };

        // Escanea recursivamente carpetas en busca de proyectos Obrivia
        public async Task<List<ProjectCandidate>> ScanObriviaProjectsAsync(string rootFolder)
        {
            // Only obrivia.dll files with a "bin" folder somewhere in their path count.
            // AttributesToSkip = 0 also visits hidden and system entries, which the default
            // options skip. Folders that cannot be read are passed over instead of throwing.
            var results = new List<ProjectCandidate>();

            // Busca todos los archivos obrivia.dll en la ruta indicada (incluyendo subcarpetas)
            var obriviaDlls = Directory.EnumerateFiles(rootFolder, "obrivia.dll", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 })
                .Where(f => f.Contains(Path.DirectorySeparatorChar + "bin" + Path.DirectorySeparatorChar));

            // For ...\Acme\AcmeWebapp\bin\Release\net48\obrivia.dll the web project is
            // ...\Acme\AcmeWebapp and the parent folder is ...\Acme. The cut is made at the last
            // "\bin\" in the path.
            foreach (var dll in obriviaDlls)
            {
                // Sube niveles hasta los proyectos. De .../MiProyectoWebapp/bin/obrivia.dll (o bin/<config>/<framework>/obrivia.dll) a .../MiProyectoWebapp y a su carpeta padre
                var webProjectPath = dll.Substring(0, dll.LastIndexOf(Path.DirectorySeparatorChar + "bin" + Path.DirectorySeparatorChar));
                var obriviaPath = Directory.GetParent(webProjectPath).FullName;

                // The enumeration is lazy, so each FirstOrDefault below lists the folder again.
                // Matching is by the suffix of the full path. When several folders match, the
                // first one listed wins, and that order depends on the file system.
                var projectFolders = Directory.EnumerateDirectories(obriviaPath);
                // Busca carpetas DataBD, BD y Processes (no imprescindibles, solo complementan a la carpeta principal [Nombre]Webapp)
                var dataDB = projectFolders.FirstOrDefault(d => d.EndsWith("DataBD", StringComparison.OrdinalIgnoreCase));
                // "DataBD" also ends in "BD", so it is excluded here to keep the two lookups
                // apart.
                var db = projectFolders.FirstOrDefault(d => d.EndsWith("BD", StringComparison.OrdinalIgnoreCase) && !d.EndsWith("DataBD", StringComparison.OrdinalIgnoreCase));

                var processesPath = projectFolders.FirstOrDefault(d => d.EndsWith("Processes", StringComparison.OrdinalIgnoreCase));
                if (processesPath != null)
                {
                    var vbFile = Directory.EnumerateFiles(processesPath, "*.vbproj").FirstOrDefault();
                    var csFile = Directory.EnumerateFiles(processesPath, "*.csproj").FirstOrDefault();

                    var hasVB = !string.IsNullOrEmpty(vbFile);
                    var hasCS = !string.IsNullOrEmpty(csFile);
                }

                // Busca el .sln en la carpeta padre del proyecto web
                var slnFile = Directory.EnumerateFiles(obriviaPath, "*.sln", SearchOption.TopDirectoryOnly).FirstOrDefault();
                // A project with no .sln in the parent folder is never reported.
                if (slnFile == null)
                    continue;

                //Busco el .csproj/.vbproj para analizar el proyecto detectado y determinar si es actualizable automáticamente (a medias) o migrable (totalmente manual)
                var csprojFile = Directory.EnumerateFiles(webProjectPath, "*.csproj", SearchOption.TopDirectoryOnly)
                        .Concat(Directory.EnumerateFiles(webProjectPath, "*.vbproj", SearchOption.TopDirectoryOnly))
                            .FirstOrDefault();

                // A web folder with neither a .csproj nor a .vbproj is dropped. If both exist, the
                // .csproj is used because it is listed first.
                if (csprojFile != null)
                {
                    string content = await File.ReadAllTextAsync(csprojFile);

                    // These are plain substring checks on the project text, not XML parsing.
                    // "<TargetFramework>net9.0" or a plural "<TargetFrameworks>" matches none of
                    // them, so without "<TargetFrameworkVersion>" the type is "Desconocido".
                    bool isNetFramework = content.Contains("<TargetFrameworkVersion>");

                    // Detecta frameworks como net6.0, net7.0, net8.0, etc.
                    bool isNetModern = content.Contains("<TargetFramework>net8.0") ||
                                       content.Contains("<TargetFramework>net7.0") ||
                                       content.Contains("<TargetFramework>net6.0") ||
                                       content.Contains("<TargetFramework>net5.0") || 
                                       content.Contains("<TargetFramework>netcoreapp");

                    // A file that contains both markers gets the combined label below.
                    string type = isNetModern ? "Actualizable" : isNetFramework ? "Migrable" : "Desconocido";

                    if (isNetFramework && isNetModern)
                    {
                        type = "Actualizable y migrable";
                    }

                    // Asegúrate de no aceptar proyectos de prueba (algunos proyectos tienen un proyecto de pruebas unitarias para testear los procesos)
                    if (!Path.GetFileName(webProjectPath).ToLowerInvariant().Contains("test"))
                    {

                        // Sacar DLLs referenciadas
                        // Se usaban para instanciar procesos dentro de los conversores de procesos

                        var referencedFolder = Path.GetDirectoryName(dll);

                        // Only the top level of the dll's own folder is listed. The name test runs
                        // on the full path, so if a parent folder's name contains "flx" or
                        // "obrivia", every dll in the folder passes.
                        List<string> referencedDlls = Directory.EnumerateFiles(referencedFolder, "*.dll")
                                                               .Where(f => f.IndexOf("flx", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                                           f.IndexOf("obrivia", StringComparison.OrdinalIgnoreCase) >= 0)
                                                               .Where(File.Exists)
                                                               .Distinct()
                                                               .ToList();

                        // Añadir la propia obrivia.dll si no está incluida
                        if (!referencedDlls.Any(x => Path.GetFileName(x).Equals("obrivia.dll", StringComparison.OrdinalIgnoreCase)))
                        {
                            // This guarantees that obrivia.dll is always in the list, even if the
                            // filter above did not match it.
                            referencedDlls.Add(dll);
                        }

                        // Ahora ya tienes la lista con todas las dlls relevantes

                        // Añade el proyecto detectado a la lista de proyectos de la consola de Obrivia
                        results.Add(new ProjectCandidate
                        {
                            SlnPath = slnFile,
                            WebProjectPath = webProjectPath,
                            ObriviaDllPath = dll,
                            IsNetFramework = isNetFramework,
                            IsNetModern = isNetModern,
                            ProjectType = type,
                            IconPath = GetProjectIconPath(webProjectPath),
                            DataDbProjectPath = dataDB,
                            DbProjectPath = db,
                            CustomProcessesProjectPath = processesPath,
                            ReferencedDlls = referencedDlls
                        });
                    }
                }
            }

            return results;
        }

        //Busca los iconos de los proyectos usando product_manifest.json, si no puede usa tu icono en Resources
        public string GetProjectIconPath(string webProjectPath)
        {
            try
            {
                // Any failure, such as a missing "icons" property, a non-array value or invalid
                // JSON, ends up at the "/Resources/projectIcon.png" fallback.
                var manifestPath = Path.Combine(webProjectPath, "product_manifest.json");
                if (!File.Exists(manifestPath))
                    return "/Resources/projectIcon.png";

                var json = File.ReadAllText(manifestPath);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                var icons = root.GetProperty("icons");
                string iconFile = null;

                // Buscar icono 256x256
                foreach (var icon in icons.EnumerateArray())
                {
                    // The match is the exact string "256x256", so a value like "128x128 256x256"
                    // does not count.
                    if (icon.TryGetProperty("sizes", out var sizes) && sizes.GetString() == "256x256")
                    {
                        if (icon.TryGetProperty("src", out var src))
                        {
                            iconFile = src.GetString();
                            break;
                        }
                    }
                }

                // Si no encontró 256x256, toma el último disponible
                if (iconFile == null)
                {
                    // The last entry that has a "src" wins.
                    foreach (var icon in icons.EnumerateArray())
                    {
                        if (icon.TryGetProperty("src", out var src))
                        {
                            iconFile = src.GetString();
                        }
                    }
                }

                if (!string.IsNullOrWhiteSpace(iconFile))
                {
                    var fullPath = Path.Combine(webProjectPath, iconFile.Replace('/', Path.DirectorySeparatorChar));
                    if (File.Exists(fullPath))
                        return fullPath;
                }
            }
            catch { }

            return "/Resources/projectIcon.png";
        }

        // Copia todas las carpetas y archivos que no sean los propios de un obrivia.webapp inicial
        public void CopyCustomFilesAndFolders(string webProjectPath, string newProjectWwwRoot)
        {
            // Only top-level names are checked against the allow list, without case sensitivity.
            // Listed names are skipped, and everything else is copied, overwriting what is already
            // there. For example, a "Custom" folder is copied and "web.config" is not.
            var sourceDir = new DirectoryInfo(webProjectPath);

            foreach (var item in sourceDir.GetFileSystemInfos())
            {
                var name = item.Name;

                if (!allowed.Contains(name.ToLowerInvariant()))
                {
                    var destPath = Path.Combine(newProjectWwwRoot, name);
                    if (item.Attributes.HasFlag(FileAttributes.Directory))
                        CopyDirectory(item.FullName, destPath);
                    else
                        File.Copy(item.FullName, destPath, true);
                }
            }
        }


        // Copia recursivamente una carpeta y todo su contenido
        public void CopyDirectory(string sourceDir, string destinationDir)
        {
            // Existing files are overwritten. Files that exist only in the destination are left
            // alone.
            var dir = new DirectoryInfo(sourceDir);
            Directory.CreateDirectory(destinationDir);

            foreach (var file in dir.GetFiles())
            {
                var destFile = Path.Combine(destinationDir, file.Name);
                file.CopyTo(destFile, true);
            }

            foreach (var subdir in dir.GetDirectories())
            {
                var nextDir = Path.Combine(destinationDir, subdir.Name);
                CopyDirectory(subdir.FullName, nextDir); // recursivo con carpeta anidada
            }
        }

        // Copia las carpetas dbo y scripts si existen en el origen
        public void CopyDbFolders(string sourcePath, string destPath)
        {
            // A null, empty or missing source does nothing. Each of "dbo" and "scripts" is copied
            // only if it exists.
            if (string.IsNullOrEmpty(sourcePath) || !Directory.Exists(sourcePath))
                return;

            var folders = new[] { "dbo", "scripts" };

            foreach (var folderName in folders)
            {
                var sourceFolder = Path.Combine(sourcePath, folderName);
                var destFolder = Path.Combine(destPath, folderName);

                if (Directory.Exists(sourceFolder))
                {
                    CopyDirectory(sourceFolder, destFolder);
                }
            }
        }

        // Copia los archivos .cs tal cual en el destino
        public void CopyCsFiles(string oldProcessesPath, string newProcessesPath)
        {
            Directory.CreateDirectory(newProcessesPath);

            // The subfolder structure is kept: "Sub\A.cs" ends up at newProcessesPath\Sub\A.cs.
            foreach (var csFile in Directory.EnumerateFiles(oldProcessesPath, "*.cs", SearchOption.AllDirectories))
            {
                var relativePath = Path.GetRelativePath(oldProcessesPath, csFile);
                var destPath = Path.Combine(newProcessesPath, relativePath);

                Directory.CreateDirectory(Path.GetDirectoryName(destPath));
                File.Copy(csFile, destPath, overwrite: true);
            }
        }



        // Convierte VD.NET a C#, pero con resultados no muy fiables, demasiado complicado para CodeConverter, me falta formación en esta librería, es necesario revisar y encontrar alternativas
        public async Task ConvertVbToCsFiles(string oldProcessesPath, string newProcessesPath, IEnumerable<string> referencedDlls)
        {
            Directory.CreateDirectory(newProcessesPath);

            // Paths to dlls that do not exist are dropped without notice.
            var metadataReferences = referencedDlls
                .Where(File.Exists)
                .Select(dll => Microsoft.CodeAnalysis.MetadataReference.CreateFromFile(dll))
                .ToList();

            foreach (var vbFile in Directory.EnumerateFiles(oldProcessesPath, "*.vb", SearchOption.AllDirectories))
            {
                var relativePath = Path.GetRelativePath(oldProcessesPath, vbFile);
                // "Sub\Proc.vb" becomes "Sub\Proc.cs" under the new folder.
                var csRelativePath = Path.ChangeExtension(relativePath, ".cs");
                var csFilePath = Path.Combine(newProcessesPath, csRelativePath);

                // Asegura que la carpeta de destino existe
                Directory.CreateDirectory(Path.GetDirectoryName(csFilePath));

                var vbContent = await File.ReadAllTextAsync(vbFile);

                var vbCode = new CodeWithOptions(vbContent)
                                .SetFromLanguage("Visual Basic")
                                .SetToLanguage("C#")
                                .WithTypeReferences(metadataReferences);

                var result = await ICSharpCode.CodeConverter.CodeConverter.ConvertAsync(vbCode);

                // The first file that converts to empty output throws. Files written before it
                // stay on disk.
                if (!string.IsNullOrWhiteSpace(result.ConvertedCode))
                {
                    await File.WriteAllTextAsync(csFilePath, result.ConvertedCode);
                }
                else
                {
                    throw new Exception("No se pudo convertir a C# el archivo " + vbFile);
                }
            }
        }
    }
}
