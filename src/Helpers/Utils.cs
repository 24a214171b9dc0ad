/*
 * Static helpers for strings and the file system: one turns a project name into letters, digits
 * and underscores, others copy or move directory trees (optionally carrying Windows access rules),
 * tidy IIS-style virtual and physical paths, and test whether a folder counts as empty. The only
 * instance method opens a URL with the platform's default handler. No state is shared between
 * methods, so they can be called in any order.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Text;

namespace torvodex.Helpers
{
    public class Utils
    {
        /// <summary>
        /// Normaliza un nombre de proyecto eliminando acentos, diéresis
        /// y caracteres inválidos, pero conservando letras y números.
        /// </summary>
        public static string NormalizeProjectName(string s)
        {
            var sb = new StringBuilder();
            // FormD splits an accented letter into its base letter plus a combining mark, for
            // example "ó" into "o" and U+0301; the mark is then dropped below, so "Canción 1"
            // becomes "Cancion_1". A null input throws here.
            var normalized = s.Normalize(System.Text.NormalizationForm.FormD);

            for (int i = 0; i < normalized.Length; i++)
            {
                char ch = normalized[i];
                var cat = CharUnicodeInfo.GetUnicodeCategory(ch);

                if (cat != UnicodeCategory.NonSpacingMark)
                {
                    if (char.IsLetterOrDigit(ch))
                    {
                        sb.Append(ch);
                    }
                    else
                    {
                        // Each space, dash, dot or other symbol becomes its own underscore, so "a
                        // - b" gives "a___b".
                        sb.Append("_");
                    }
                }
            }

            // FormC recomposes any decomposed sequences that are still left after the marks were
            // removed.
            return sb.ToString().Normalize(System.Text.NormalizationForm.FormC);
        }

        public static void CopyDirectory(string originPath, string destinationPath, bool copySecurity = false)
        {
            try
            {
                if (!Directory.Exists(originPath))
                {
                    throw new DirectoryNotFoundException($"The origin directory '{originPath}' does not exist.");
                }

                Directory.CreateDirectory(destinationPath);

                // Only the root folder and the copied files receive the origin's access rules.
                // SetAccessRuleProtection(true, true) stops inheritance from the new parent and
                // keeps the inherited rules as explicit ones.
                if (OperatingSystem.IsWindows() && copySecurity)
                {
                    var destinationSecurity = new DirectoryInfo(originPath).GetAccessControl();
                    destinationSecurity.SetAccessRuleProtection(true, true);
                    new DirectoryInfo(destinationPath).SetAccessControl(destinationSecurity);
                }

                foreach (string directory in Directory.GetDirectories(originPath, "*", SearchOption.AllDirectories))
                {
                    // The destination path is built by text replacement. For example, origin
                    // "C:\a" with subfolder "C:\a\b" and destination "D:\x" gives "D:\x\b". All
                    // folders are created before any file is copied, so every target folder
                    // already exists.
                    Directory.CreateDirectory(directory.Replace(originPath, destinationPath));
                }

                foreach (string originFile in Directory.GetFiles(originPath, "*.*", SearchOption.AllDirectories))
                {
                    string destinationFile = originFile.Replace(originPath, destinationPath);
                    // Existing destination files are overwritten.
                    File.Copy(originFile, destinationFile, true);

                    // Works only on Windows
                    if (OperatingSystem.IsWindows())
                    {
                        if (copySecurity)
                        {
                            var destinationSecurity = new FileInfo(originFile).GetAccessControl();
                            destinationSecurity.SetAccessRuleProtection(true, true);
                            new FileInfo(destinationFile).SetAccessControl(destinationSecurity);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A bare throw rethrows the exception with its original stack trace.
                throw;
            }
        }

        public static void MoveDirectory(string originPath, string destinationPath)
        {
            try
            {
                if (!Directory.Exists(originPath))
                {
                    throw new DirectoryNotFoundException($"The origin directory '{originPath}' does not exists.");
                }

                Directory.CreateDirectory(destinationPath);
                // Only the top-level entries are moved, each one whole. Directory.Move also moves
                // files, and it throws if the target name already exists. The origin folder itself
                // is left in place, now empty.
                foreach (string entryPath in Directory.GetDirectories(originPath).Concat(Directory.GetFiles(originPath)))
                {
                    string newPath = Path.Combine(destinationPath, Path.GetFileName(entryPath));
                    Directory.Move(entryPath, newPath);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// On Windows the URL goes to the shell; on Linux and macOS it goes to xdg-open and open.
        /// On any other platform nothing happens. A failure is shown in a message box rather than
        /// thrown to the caller.
        /// </summary>
        public void OpenBrowser(string url)
        {
            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // Para Windows
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    // Para Linux
                    Process.Start("xdg-open", url);
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    // Para macOS
                    Process.Start("open", url);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Error al abrir el navegador: " + ex.Message);
            }
        }

        public static string NormalizeVirtualPath(string vp)
        {
            // Blank or null gives "/", " app " gives "/app", and "/app" is returned unchanged.
            if (string.IsNullOrWhiteSpace(vp)) return "/";
            vp = vp.Trim();
            if (!vp.StartsWith("/")) return "/" + vp;
            return vp;
        }

        public static string ExpandIisPath(string path)
        {
            // Null gives an empty string, while a whitespace-only string is returned as is.
            // Otherwise %VAR% tokens are expanded after trimming, and the path is not made
            // absolute.
            if (string.IsNullOrWhiteSpace(path)) return path ?? "";
            // NO normalizar rutas relativas a absolutas
            return Environment.ExpandEnvironmentVariables(path.Trim());
        }

        /// <summary>
        /// Any subfolder makes the folder non-empty. A lone web.config file is ignored only when
        /// the flag is set, and any I/O or access error answers false.
        /// </summary>
        public static bool IsDirectoryEffectivelyEmpty(string dir, bool ignoreSingleWebConfig)
        {
            try
            {
                // ¿hay subcarpetas? entonces no está vacía
                if (Directory.EnumerateDirectories(dir).Any()) return false;

                var files = Directory.EnumerateFiles(dir).ToList();
                if (files.Count == 0) return true; // vacía total

                if (ignoreSingleWebConfig && files.Count == 1 &&
                    string.Equals(Path.GetFileName(files[0]), "web.config", StringComparison.OrdinalIgnoreCase))
                {
                    return true; // ignorable
                }

                return false; // tiene algo más
            }
            catch
            {
                return false; // en error, asume NO vacía (más seguro)
            }
        }
    }
}
