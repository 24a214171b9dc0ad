/*
 * Detects and installs IIS and the ASP.NET Core hosting module, and creates IIS application pools
 * and HTTP sites through ServerManager. The install methods run dism, PowerShell and a downloaded
 * installer as child processes, block until each exits, and treat only exit code zero as success,
 * logging through EventLogger. Site and pool creation check names, ports and bindings against the
 * live IIS configuration, then write the chosen paths and pool names into the shared
 * ConfigManager.Config. Failures come back as false, with an error string where there is an out
 * parameter, rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using torvodex.Helpers;
using Microsoft.Web.Administration;
using Microsoft.Win32;

namespace torvodex.Models;

public class IISInstaller
{
    /// <summary>
    /// Raised only by IsIISNetHostingInstalled, always with ConfigureEnvironment, so a listener can
    /// move a progress timeline; the same step is also stored in
    /// ConfigManager.Config.CurrentStepTimeline.
    /// </summary>
    public event Action<InstallStepTimeline>? StepChanged;
    /// <summary>
    /// Reads the InetStp key under HKLM. A missing key or a MajorVersion below 6 counts as not
    /// installed, and any exception, such as a non-numeric value in Convert.ToInt32, is logged and
    /// also yields false.
    /// </summary>
    public bool IsIISInstalled()
    {
        try
        {
            EventLogger.Log("Start checking if IIS is installed", ConfigManager.ObriviaEventLog.Information, source: "IsIISInstalled");
            var keyPath = @"SOFTWARE\Microsoft\InetStp";
            using var key = Registry.LocalMachine.OpenSubKey(keyPath);
            // Returns before the finish log line, so a missing key leaves only the start entry in
            // the log.
            if (key == null) return false;

            var majorVersion = key.GetValue("MajorVersion");
            EventLogger.Log("Finish checking if IIS is installed", ConfigManager.ObriviaEventLog.Information, source: "IsIISInstalled");

            return majorVersion != null && Convert.ToInt32(majorVersion) >= 6;
        }
        catch (Exception)
        {
            EventLogger.Log("Error Checking if IIS is installed", ConfigManager.ObriviaEventLog.Error, source: "IsIISInstalled");
            return false;
        }
    }

    /// <summary>
    /// Runs dism against the running OS to enable the web server feature and dynamic compression.
    /// /all also enables the parent features they depend on, and /norestart stops dism from
    /// rebooting. The call blocks until dism exits.
    /// </summary>
    public bool InstallIIS()
    {
        EventLogger.Log("Start installing IIS", ConfigManager.ObriviaEventLog.Information, source: "InstallIIS");
        var startInfo = new ProcessStartInfo
        {
            FileName = "dism",
            Arguments = "/online /enable-feature /featurename:IIS-WebServer " +
                        "/featurename:IIS-HttpCompressionDynamic /all /norestart",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using var process = new Process { StartInfo = startInfo };

        // Output is redirected and read asynchronously, so each line reaches the event log as it
        // arrives. Empty lines, including the null sent at end of stream, are skipped.
        process.OutputDataReceived += (sender, e) =>
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                EventLogger.Log(e.Data, ConfigManager.ObriviaEventLog.Information, source: "InstallIIS");
            }
        };
        process.ErrorDataReceived += (sender, e) =>
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                EventLogger.Log(e.Data, ConfigManager.ObriviaEventLog.Error, source: "InstallIIS");
            }
        };
        process.Start();
        // Asynchronous reading can only begin after Start, and it has to begin before WaitForExit,
        // or a full output pipe could stall dism.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        process.WaitForExit();

        // Only exit code 0 counts as success; any other code is written into the error entry.
        if (process.ExitCode == 0)
        {
            EventLogger.Log("Finish installing IIS", ConfigManager.ObriviaEventLog.Information, source: "InstallIIS");
            return true;
        }

        EventLogger.Log($"Error installing IIS. Error code: {process.ExitCode}", ConfigManager.ObriviaEventLog.Error, source: "InstallIIS");
        return false;
    }

    /// <summary>
    /// Besides checking, this moves the shared timeline to ConfigureEnvironment, notifies listeners
    /// and blocks the calling thread for four seconds before it reads the registry. The result only
    /// says whether the AspNetCore Module V2 key exists.
    /// </summary>
    public bool IsIISNetHostingInstalled()
    {
        ConfigManager.Config.CurrentStepTimeline = InstallStepTimeline.ConfigureEnvironment;
        StepChanged?.Invoke(InstallStepTimeline.ConfigureEnvironment);
        System.Threading.Thread.Sleep(4000);
        EventLogger.Log("Start checking if IIS NET Hosting is installed", ConfigManager.ObriviaEventLog.Information, source: "IsIISNetHostingInstalled");
        string keyPath = @"SOFTWARE\Microsoft\IIS Extensions\IIS AspNetCore Module V2";
        using var key = Registry.LocalMachine.OpenSubKey(keyPath);
        EventLogger.Log("Finish checking if IIS NET Hosting is installed", ConfigManager.ObriviaEventLog.Information, source: "IsIISNetHostingInstalled");
        return key != null;
    }

    /// <summary>
    /// Downloads the hosting bundle to the temp folder with PowerShell, then runs it silently. Each
    /// process is awaited, and the method returns false as soon as either one exits nonzero.
    /// </summary>
    public bool InstallIISNetHosting()
    {
        EventLogger.Log("Start installing NET Hosting", ConfigManager.ObriviaEventLog.Information, source: "InstallIISNetHosting");
        string url =
            "https://download.visualstudio.microsoft.com/download/pr/712e0fb1-575c-44f8-9253-3b32ef25e122/763e1cbd0aac7cefe69d2b720316770c/dotnet-hosting-9.0.3-win.exe";
        string outputPath = Path.Combine(Path.GetTempPath(), "dotnet-hosting-9.0.3-win.exe");

        // outputPath is wrapped in single quotes for PowerShell, where a literal quote is written
        // by doubling it; for example, a temp folder C:\a'b\ becomes 'C:\a''b\...'.
        ProcessStartInfo downloadInfo = new ProcessStartInfo(
            "powershell",
            $"-Command \"Invoke-WebRequest -Uri {url} -OutFile '{outputPath.Replace("'", "''")}'\""
        )
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using var download = Process.Start(downloadInfo);
        download?.WaitForExit();
        // If Process.Start returned null, ExitCode propagates as null, which is not equal to 0, so
        // that case is also reported as a download failure.
        if (download?.ExitCode != 0)
        {
            EventLogger.Log($"Error downloading NET Hosting. Code error: {download?.ExitCode}", ConfigManager.ObriviaEventLog.Error, source: "InstallIISNetHosting");
            return false;
        }

        // The downloaded file is started directly with UseShellExecute false; /quiet and
        // /norestart ask it to install without UI or a reboot.
        var startInfo = new ProcessStartInfo
        {
            FileName = outputPath,
            Arguments = "/quiet /norestart",
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using var process = new Process { StartInfo = startInfo };
        process.Start();
        process.WaitForExit();

        if (process.ExitCode == 0)
        {
            EventLogger.Log("Finish installing NET Hosting", ConfigManager.ObriviaEventLog.Information, source: "InstallIISNetHosting"); 
            return true;
        }
        else
        {
            EventLogger.Log($"Error installing NET Hosting. Code error: {process.ExitCode}", ConfigManager.ObriviaEventLog.Error, source: "InstallIISNetHosting");
            return false;
        }
    }

    /// <summary>
    /// Opens a fresh ServerManager and returns every configured site name. On any exception the
    /// message goes to the console, and the names gathered so far, possibly none, are returned.
    /// </summary>
    public static List<string> GetIISWebSites()
    {
        List<string> siteNames = new List<string>();
        try
        {
            using (ServerManager iisManager = new ServerManager())
            {
                foreach (Site site in iisManager.Sites)
                {
                    siteNames.Add(site.Name);
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error al obtener los sitios IIS: " + ex.Message);
        }

        return siteNames;
    }

    /// <summary>
    /// Matches the site name case-insensitively and follows the root application's root virtual
    /// directory. An unknown site gives null, while an exception gives an empty string, so callers
    /// must handle both.
    /// </summary>
    public static string GetSitePhysicalPath(string siteName)
    {
        try
        {
            using (ServerManager iisManager = new ServerManager())
            {
                var site = iisManager.Sites.FirstOrDefault(s => s.Name.Equals(siteName, StringComparison.OrdinalIgnoreCase));
                return site?.Applications["/"]?.VirtualDirectories["/"]?.PhysicalPath;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error al obtener el directorio físico para el sitio {siteName}: {ex.Message}");
            return string.Empty;
        }
    }

    /// <summary>
    /// Adds a pool to the caller's ServerManager without committing, so the pool only persists when
    /// the caller calls CommitChanges on that same manager. A name that already exists, compared
    /// case-insensitively, is rejected with an error message.
    /// </summary>
    public bool CreatePoolBackend(string poolNameBackend, ServerManager iisManager, out string error)
    {
        error = string.Empty;
        try
        {
            if (iisManager.ApplicationPools.Any(p => p.Name.Equals(poolNameBackend, StringComparison.OrdinalIgnoreCase)))
            {
                error = $"Ya existe un Application Pool con el nombre '{poolNameBackend}'.";
                return false;
            }

            var appPool = iisManager.ApplicationPools.Add(poolNameBackend);
            // An empty runtime version means no CLR is loaded in the pool, which is how ASP.NET
            // Core apps run under the hosting module.
            appPool.ManagedRuntimeVersion = "";
            appPool.ManagedPipelineMode = ManagedPipelineMode.Integrated;
            appPool.AutoStart = true;
            appPool.StartMode = StartMode.AlwaysRunning;
            // A zero idle timeout keeps the worker alive when unused, in line with AlwaysRunning.
            // The zero periodic restart below turns off interval recycling and leaves only the
            // scheduled recycles at 01:00 and 15:00.
            appPool.ProcessModel.IdleTimeout = TimeSpan.Zero;
            appPool.ProcessModel.IdentityType = ProcessModelIdentityType.ApplicationPoolIdentity;
            appPool.Recycling.PeriodicRestart.Time = TimeSpan.FromMinutes(0);
            appPool.Recycling.PeriodicRestart.Schedule.Add(TimeSpan.Parse("01:00:00"));
            appPool.Recycling.PeriodicRestart.Schedule.Add(TimeSpan.Parse("15:00:00"));
            appPool.ProcessModel.LoadUserProfile = true;
            // The pool name is recorded in shared config as soon as the pool is added, before the
            // caller commits anything.
            ConfigManager.Config.BackendAppPool = poolNameBackend;
            return true;
        }
        catch (Exception ex)
        {
            error = "Error al crear el pool: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Creates a pool and an HTTP site in one ServerManager session and commits both together.
    /// Every early return happens before CommitChanges, so those returns leave IIS unchanged,
    /// because uncommitted edits are dropped with the manager.
    /// </summary>
    public bool CreateSite(string siteName, string hostName, string sitePort, string sitePath, SiteDialog siteDialog, string projectName, out string error)
    {
        error = string.Empty;

        try
        {
            if (string.IsNullOrWhiteSpace(sitePath))
            {
                error = "El directorio físico no puede estar vacío.";
                return false;
            }

            using (ServerManager iisManager = new ServerManager())
            {
                // Pool name example: projectName "Shop" with Backend gives
                // "Shop.Backend.ApplicationPool". An empty projectName with siteName "Web" and
                // Basic or Frontend gives "Web.ApplicationPool".
                var effectiveProjectName = !string.IsNullOrWhiteSpace(projectName) ? projectName : siteName;
                string poolName = effectiveProjectName + ".ApplicationPool";
                if (siteDialog == SiteDialog.Backend)
                {
                    poolName = effectiveProjectName + ".Backend.ApplicationPool";
                }

                if (iisManager.ApplicationPools.Any(p => p.Name.Equals(poolName, StringComparison.OrdinalIgnoreCase)))
                {
                    error = $"Ya existe un Application Pool con el nombre '{poolName}'.";
                    return false;
                }

                // The pool settings match CreatePoolBackend, except that LoadUserProfile is left
                // unset and the pool name is not stored in config.
                var appPool = iisManager.ApplicationPools.Add(poolName);
                appPool.ManagedRuntimeVersion = "";
                appPool.ManagedPipelineMode = ManagedPipelineMode.Integrated;
                appPool.AutoStart = true;
                appPool.StartMode = StartMode.AlwaysRunning;
                appPool.ProcessModel.IdleTimeout = TimeSpan.Zero;
                appPool.ProcessModel.IdentityType = ProcessModelIdentityType.ApplicationPoolIdentity;
                appPool.Recycling.PeriodicRestart.Time = TimeSpan.FromMinutes(0);
                appPool.Recycling.PeriodicRestart.Schedule.Add(TimeSpan.Parse("01:00:00"));
                appPool.Recycling.PeriodicRestart.Schedule.Add(TimeSpan.Parse("15:00:00"));

                // The port must parse as an integer from 1 to 65535, so "0", "70000" and "abc" are
                // all rejected.
                if (!int.TryParse(sitePort, out int port) || port < 1 || port > 65535)
                {
                    error = "El puerto especificado no es válido.";
                    return false;
                }

                if (iisManager.Sites.Any(s => s.Name.Equals(siteName, StringComparison.OrdinalIgnoreCase)))
                {
                    error = $"Ya existe un sitio con el nombre '{siteName}'.";
                    return false;
                }

                // Rejects the new binding if any existing HTTP site already uses the same port
                // with the same host header.
                if (HasHttpBindingConflict(iisManager, port, hostName))
                {
                    var display = $"*: {port}" + (string.IsNullOrWhiteSpace(hostName) ? "" : ":" + hostName.Trim());
                    error = $"Ya existe un binding HTTP conflictivo en {display}. Cambia el host header o el puerto.";
                    return false;
                }

                // The site path goes into the config field that matches the dialog. This happens
                // before the directory is created and the site is committed, so the path stays set
                // even if a later step throws.
                if (siteDialog == SiteDialog.Basic)
                {
                    ConfigManager.Config.BasePath = sitePath;
                }
                if (siteDialog == SiteDialog.Frontend)
                {
                    ConfigManager.Config.FrontendBasePath = sitePath;
                }
                if (siteDialog == SiteDialog.Backend)
                {
                    ConfigManager.Config.BackendBasePath = sitePath;
                }

                // Creates the folder if it is absent; an existing folder is kept as it is.
                Directory.CreateDirectory(sitePath);

                // IIS bindingInformation => *:port:hostHeader
                string bindingInfo = $"*:{port}:{(hostName ?? string.Empty).Trim()}";
                // Example: port 8080 and host " api " give the binding "*:8080:api", which listens
                // on all IPs. An empty host gives "*:8080:", which answers any host name.
                var webSite = iisManager.Sites.Add(siteName, "http", bindingInfo, sitePath);

                // Points the root application created by Sites.Add at the pool added above.
                webSite.Applications["/"].ApplicationPoolName = poolName;
                webSite.ServerAutoStart = true;

                iisManager.CommitChanges();
                // After the commit, the thread waits half a second, then starts the site only if
                // IIS does not already report it as Started.
                System.Threading.Thread.Sleep(500);

                if (webSite is { State: not ObjectState.Started })
                    webSite.Start();

                return true;
            }
        }
        catch (Exception ex)
        {
            error = "Error al crear el sitio: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Detecta conflictos de binding HTTP considerando IP wildcard (*:port:hostHeader).
    /// </summary>
    private static bool HasHttpBindingConflict(ServerManager iisManager, int port, string hostName)
    {
        // Only the new host is trimmed; the existing header is compared as stored, ignoring case.
        string newHost = (hostName ?? string.Empty).Trim();

        var existing = iisManager.Sites
            .SelectMany(s => s.Bindings)
            .Where(b => b is not null && b.Protocol.Equals("http", StringComparison.OrdinalIgnoreCase));

        // The IP part is ignored, so a binding on a specific address still conflicts at the same
        // port and host. Example: an existing "*:80:" conflicts with port 80 and an empty host,
        // but not with host "api". An unparseable existing port becomes -1, which never equals a
        // valid port.
        return existing.Any(b =>
        {
            var parts = (b.BindingInformation ?? string.Empty).Split(':');
            // formato: IP:Port:HostHeader
            int existingPort = parts.Length > 1 && int.TryParse(parts[1], out var p) ? p : -1;
            string existingHost = parts.Length > 2 ? parts[2] : string.Empty;

            if (existingPort != port) return false;

            // Mismo puerto: conflicto sólo si host coincide (incluido "vacío vs vacío")
            return existingHost.Equals(newHost, StringComparison.OrdinalIgnoreCase);
        });
    }
}
