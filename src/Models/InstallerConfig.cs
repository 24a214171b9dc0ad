/*
 * Holds the installer's settings and wizard state: the package and NuGet source, branding, target,
 * current step, SQL and IIS choices, and the paths and site names for basic, frontend and backend
 * installs. Package folders are built from a fixed root plus PackageId, and the framework
 * properties are fixed for each target. The official source properties are static, so once set
 * they are shared and kept for the rest of the process.
 */
using System.IO;
using torvodex.Helpers;

namespace torvodex.Models;

public class InstallerConfig
{
    public string PackageId { get; set; } // obriviawserver  o obriviaservice
    public string NugetUrl { get; set; } // url del Nuget
    /// <summary>
    /// On Windows the root is fixed on drive C. Elsewhere the relative name resolves against the
    /// current directory each time the property is read.
    /// </summary>
    public static string PackagesRoot => Path.GetFullPath(OperatingSystem.IsWindows() ? @"C:\ObriviaPackages" : "ObriviaPackages");
    /// <summary>
    /// Path.Combine throws if PackageId is null, so PackagePath and CachePath need it to be set
    /// first.
    /// </summary>
    public string PackagePath => Path.Combine(PackagesRoot, PackageId);

    public string CachePath => Path.Combine(PackagePath, "cache");

    public static string OfficialNugetUrl { get; private set; }
    public static string OfficialPackagesRoot { get; private set; }

    /// <summary>
    /// Each static value is set only while it is still empty, so the first non-empty value wins. A
    /// null nugetUrl keeps the URL empty so a later call can still set it, whereas a null
    /// packagesRoot falls back to PackagesRoot at call time.
    /// </summary>
    public static void FreezeOfficialSources(string nugetUrl = null, string packagesRoot = null)
    {
        if (string.IsNullOrEmpty(OfficialNugetUrl))
            OfficialNugetUrl = nugetUrl ?? OfficialNugetUrl;

        if (string.IsNullOrEmpty(OfficialPackagesRoot))
            OfficialPackagesRoot = packagesRoot ?? PackagesRoot;
    }

    public string LogoPath { get; set; } // Ruta del icono a mostrar
    public string InstallerTitle { get; set; } // Título a mostrar
    public InstallTarget Target { get; set; } // Frontend o Backend
    public InstallStep CurrentStep { get; set; } // Paso en el que nos encontramos
    public InstallStepTimeline CurrentStepTimeline { get; set; } // Paso en el que nos encontramos
    public string LogSourceName { get; set; } // Nombre del source 
    public string LogName { get; set; } // Nombre del log Obrivia
    public bool IsAdvanced { get; set; }
    public ConfigManager.SqlType sqlType { get; set; }
    public bool isIISinstalled { get; set; }
    public bool isSQLinstalled { get; set; }
    public string? SQLInstance { get; set; }
    public string? SQLPassword { get; set; }
    /// <summary>
    /// Both targets map to the same framework name, and an undefined Target value throws
    /// InvalidDataException. FallbackFramework below follows the same rule.
    /// </summary>
    public string PrimaryFramework =>
        Target switch
        {
            InstallTarget.FRONT => "net9.0",
            InstallTarget.BACK => "net9.0",
            _ => throw new InvalidDataException("Framework not supported")
        };
    
    public string FallbackFramework =>
        Target switch
        {
            InstallTarget.FRONT => "net9.0",
            InstallTarget.BACK => "net9.0",
            _ => throw new InvalidDataException("Fallback framework not defined")
        };
    
    public string? ProjectName { get; set; }

    public string? PhysicalPath { get; set; }
    public string? FrontendPhysicalPath { get; set; }
    public string? BackendPhysicalPath { get; set; }

    public string? SiteName { get; set; }
    public string? NewSiteName { get; set; }
    public bool IsNewSite { get; set; }
    public bool IsNewSiteFront { get; set; }
    public bool IsNewSiteBack { get; set; }

    public string? FrontendSiteName { get; set; }
    public string? NewFrontendSiteName { get; set; }

    public string? BackendSiteName { get; set; }
    public string? NewBackendSiteName { get; set; }

    public string? BackendAppPool { get; set; }

    public string? VirtualPath { get; set; }
    public string? FrontendVirtualPath { get; set; }
    public string? BackendVirtualPath { get; set; }

    public string? SpecificVersion { get; set; }

    public string? BasePath { get; set; }
    public string? FrontendBasePath { get; set; }
    public string? BackendBasePath { get; set; }
}
