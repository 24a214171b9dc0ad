/*
 * Replaces an installed application with files staged in another folder, then relaunches it.
 * TryHandleSelfUpdate parses the command line, waits for the calling process to exit, and either
 * swaps one executable through SafeReplaceExe or copies or mirrors the whole tree.
 * CopyFileWithRetries underlies every copy, and TryDelete underlies every removal. Every step
 * appends to a single timestamped log file in the temp folder, which is the only record of what
 * happened. In dry-run mode the copy is only logged and the staging folder is kept, but the
 * relaunch still runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace torvodex.Services
{
    internal static class SelfUpdate
    {
        /// <summary>
        /// Static fields are initialized once per process, so every Log call in one run writes to
        /// the same file, named by start time to the millisecond.
        /// </summary>
        private static readonly string LogDir = Path.Combine(Path.GetTempPath(), "ObriviaSelfUpdate");
        private static readonly string LogFile = Path.Combine(LogDir, $"selfupdate-{DateTime.Now:yyyyMMdd-HHmmssfff}.log");

        /// <summary>
        /// The folder is created on each call, so logging works even if the temp folder is cleared
        /// during the run.
        /// </summary>
        private static void Log(string msg)
        {
            Directory.CreateDirectory(LogDir);
            File.AppendAllText(LogFile, $"[{DateTime.Now:HH:mm:ss.fff}] {msg}{Environment.NewLine}", Encoding.UTF8);
        }

        /// <summary>
        /// Returns false and does nothing unless --perform-update is present, so a normal start
        /// continues. Missing required arguments throw from here.
        /// </summary>
        public static bool TryHandleSelfUpdate(string[] args)
        {
            if (!args.Any(a => a.Equals("--perform-update", StringComparison.OrdinalIgnoreCase)))
                return false;

            Log("=== SelfUpdate starting ===");
            Log("ARGS: " + string.Join(" ", args));

            var map = ParseArgs(args);
            // Switches without a value are stored as "true" by ParseArgs, so only their presence
            // is checked.
            bool debugEffective = map.ContainsKey("--debug-selfupdate");
            bool dryRunEffective = map.ContainsKey("--dry-run") || map.ContainsKey("--whatif");

            // Require throws ArgumentException if the value is absent or blank, before any file is
            // touched.
            string src = Require(map, "--src");
            string dst = Require(map, "--dst");
            string exe = Require(map, "--exe");
            bool exeOnly = map.ContainsKey("--exe-only");
            string? srcExeExplicit = null;
            map.TryGetValue("--src-exe", out srcExeExplicit);
            bool mirror = map.ContainsKey("--mirror");

            int pid = 0;
            // A missing or unparsable --pid leaves pid at 0, which skips the wait below.
            _ = int.TryParse(map.TryGetValue("--pid", out var pidStr) ? pidStr : "0", out pid);

            Log($"Parsed -> src='{src}', dst='{dst}', exe='{exe}', pid={pid}, mirror={mirror}, dryRun={dryRunEffective}");
            Log($"Exists -> src={Directory.Exists(src)}, dst={Directory.Exists(dst)}");

            if (Directory.Exists(src))
            {
                var count = Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories).Count();
                Log($"SRC files: {count}");
            }

            // Esperar a que termine el padre
            if (pid > 0)
            {
                Log($"Waiting PID {pid} to exit...");
                try
                {
                    // If the process has already exited, GetProcessById throws, and the catch
                    // treats that as done waiting.
                    Process.GetProcessById(pid).WaitForExit();
                    Log("PID exited.");
                }
                catch (Exception ex)
                {
                    Log("PID wait ignored: " + ex.Message);
                }
                // A short pause after exit gives the old process's file handles time to be
                // released before the copy.
                Thread.Sleep(150);
            }

            // ===== DRY-RUN =====
            if (dryRunEffective)
            {
                // Only the first 10 source files are logged, which keeps the log short for large
                // trees.
                if (exeOnly)
                    Log("DRY-RUN: would replace only EXE at '" + exe + "'");
                else
                {
                    Log(mirror ? "DRY-RUN: mirroring..." : "DRY-RUN: copying...");
                    foreach (var f in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories).Take(10))
                        Log("copy " + Path.GetRelativePath(src, f));
                }
                // No abortamos aquí; continuamos para validar el lanzamiento.
            }
            else
            {
                // ====== Ejecución real ======
                if (exeOnly)
                {
                    // An explicit --src-exe wins; otherwise the new exe is located inside src by
                    // InferSrcExe.
                    SafeReplaceExe(!string.IsNullOrWhiteSpace(srcExeExplicit) ? srcExeExplicit! : InferSrcExe(src, dst, exe), exe);
                    Log("EXE replaced.");
                }
                else
                {
                    Log(mirror ? "Mirroring..." : "Copying...");
                    if (mirror) MirrorDirectory(src, dst);
                    else CopyDirectory(src, dst);
                    Log("Copy finished.");
                }
            }

            // ===== SIEMPRE intentamos abrir la app (si el exe existe) =====
            try
            {
                Log("Starting updated exe: " + exe + " --skip-update-check");
                // Runs in dry-run mode too. --skip-update-check is passed so the relaunched app
                // does not start another update. If exe has no directory part, dst is used as the
                // working directory.
                Process.Start(new ProcessStartInfo(exe, "--skip-update-check")
                {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(exe) ?? dst
                });
            }
            catch (Exception ex)
            {
                Log("Start updated exe failed: " + ex);
            }

            // ===== Limpieza (no en DRY-RUN) =====
            if (!dryRunEffective)
                TryDeleteDirectory(src);
            Log("=== SelfUpdate done ===");

            // Returns true even if the relaunch failed, since the failure is only logged.
            return true;
        }

        /// <summary>
        /// Example: dst "C:\App" and exe "C:\App\sub\x.exe" give rel "sub\x.exe", so
        /// "src\sub\x.exe" is tried first.
        /// </summary>
        private static string InferSrcExe(string src, string dst, string exe)
        {
            string rel = Path.GetRelativePath(dst, exe);     // p.ej. "torvodex.exe" o "sub/x.exe"
            string candidate = Path.Combine(src, rel);
            if (File.Exists(candidate)) return candidate;

            // Fallback: the first file anywhere under src with the same name, in enumeration
            // order.
            string name = Path.GetFileName(exe);
            string? anyMatch = Directory.EnumerateFiles(src, name, SearchOption.AllDirectories).FirstOrDefault();
            if (anyMatch != null) return anyMatch;

            throw new FileNotFoundException($"No se encontró el nuevo exe '{name}' dentro de '{src}'. Usa --src-exe para indicarlo explícitamente.");
        }

        /// <summary>
        /// Stages the new exe next to the target so that File.Replace works within one folder, and
        /// keeps a dated backup until the swap succeeds.
        /// </summary>
        private static void SafeReplaceExe(string newExePath, string targetExePath)
        {
            string targetDir = Path.GetDirectoryName(targetExePath)!;
            Directory.CreateDirectory(targetDir);

            // .new junto al destino para replace atómico
            string stagedPath = Path.Combine(targetDir, Path.GetFileName(targetExePath) + ".new");
            // Example: target "x.exe" gives "x.exe.new" and "x.exe.bak-" followed by
            // yyyyMMddHHmmss.
            string backupPath = Path.Combine(targetDir, Path.GetFileName(targetExePath) + $".bak-{DateTime.Now:yyyyMMddHHmmss}");

            // 1) Preparar staged con reintentos
            CopyFileWithRetries(newExePath, stagedPath, maxRetries: 6);

            // 2) Replace atómico con backup (menos ventana sin exe)
            try
            {
                // On success the staged file has been moved into place, so the backup is the only
                // leftover to remove.
                File.Replace(stagedPath, targetExePath, backupPath, ignoreMetadataErrors: true);
                Log($"Replaced '{targetExePath}'. Backup: '{backupPath}'.");
                TryDelete(backupPath);
                return;
            }
            catch (IOException ioex)
            {
                // Fallback: overwrite con reintentos (por si el runtime ya lo liberó)
                Log("File.Replace failed, falling back to overwrite: " + ioex.Message);
                // FileNotFoundException derives from IOException, so a missing target also lands
                // here and is created by plain copy.
                CopyFileWithRetries(stagedPath, targetExePath, maxRetries: 6);
                TryDelete(stagedPath);
            }
            catch (UnauthorizedAccessException uae)
            {
                // A veces read-only/perm cambian: quitamos atributos en destino y reintentamos
                Log("Unauthorized on replace: " + uae.Message);
                // Clears read-only on the target, then retries the swap once; a second failure
                // propagates after the finally block.
                if (File.Exists(targetExePath))
                {
                    var attrs = File.GetAttributes(targetExePath);
                    if ((attrs & FileAttributes.ReadOnly) != 0)
                        File.SetAttributes(targetExePath, attrs & ~FileAttributes.ReadOnly);
                }
                File.Replace(stagedPath, targetExePath, backupPath, ignoreMetadataErrors: true);
                TryDelete(backupPath);
            }
            finally
            {
                // Runs on every path. After a successful replace the staged file no longer exists,
                // so nothing is deleted.
                TryDelete(stagedPath);
            }
        }

        

        private static string Require(Dictionary<string, string> d, string key)
        {
            if (!d.TryGetValue(key, out var v) || string.IsNullOrWhiteSpace(v))
                throw new ArgumentException("Falta argumento " + key);
            return v;
        }

        /// <summary>
        /// Keys are case-insensitive and a repeated key keeps its last value. Example: "--src C:\a
        /// --mirror --pid 42" gives src "C:\a", mirror "true" and pid "42"; tokens not starting
        /// with "--" and not following a key are skipped.
        /// </summary>
        private static Dictionary<string, string> ParseArgs(string[] args)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < args.Length; i++)
            {
                var a = args[i];
                if (!a.StartsWith("--")) continue;

                // Si existe un valor después y no es otro switch → par clave:valor
                if (i + 1 < args.Length && !args[i + 1].StartsWith("--"))
                {
                    // Pre-increment consumes the value so the loop does not read it again as a
                    // key.
                    map[a] = args[++i];
                }
                else
                {
                    // switch sin valor, p. ej. --debug / --debug-selfupdate / --dry-run --mirror
                    map[a] = "true";
                }
            }
            return map;
        }

        // ---------------- Copiado / Mirror ----------------

        private static void CopyDirectory(string srcDir, string dstDir)
        {
            // Directories are created first, so that empty source folders also appear in the
            // destination.
            Directory.CreateDirectory(dstDir);

            foreach (var dirPath in Directory.EnumerateDirectories(srcDir, "*", SearchOption.AllDirectories))
            {
                var relPath = Path.GetRelativePath(srcDir, dirPath);
                Directory.CreateDirectory(Path.Combine(dstDir, relPath));
            }

            foreach (var filePath in Directory.EnumerateFiles(srcDir, "*", SearchOption.AllDirectories))
            {
                var relPath = Path.GetRelativePath(srcDir, filePath);
                var targetFull = Path.Combine(dstDir, relPath);

                Directory.CreateDirectory(Path.GetDirectoryName(targetFull)!);
                // Existing destination files are overwritten; files found only in the destination
                // are left alone here.
                CopyFileWithRetries(filePath, targetFull, maxRetries: 6);
            }
        }

        /// <summary>
        /// Copies first, then deletes destination entries with no source counterpart, so the
        /// destination ends up matching src.
        /// </summary>
        private static void MirrorDirectory(string srcDir, string dstDir)
        {
            // primero copiamos lo nuevo/sobrescribiendo
            CopyDirectory(srcDir, dstDir);

            // construir conjunto de paths relativos presentes en el origen
            var srcSet = new HashSet<string>(
                Directory.EnumerateFileSystemEntries(srcDir, "*", SearchOption.AllDirectories)
                         .Select(p => Path.GetRelativePath(srcDir, p)
                                         .TrimEnd(Path.DirectorySeparatorChar)
                                         .ToLowerInvariant()));

            // borrar en destino lo que no existe en el origen
            foreach (var entry in Directory.EnumerateFileSystemEntries(dstDir, "*", SearchOption.AllDirectories))
            {
                // Both sides are lowercased and trailing separators trimmed, so the comparison
                // ignores case, as Windows paths do.
                var rel = Path.GetRelativePath(dstDir, entry)
                              .TrimEnd(Path.DirectorySeparatorChar)
                              .ToLowerInvariant();

                // Deleting a folder removes its contents, and later entries under it then no
                // longer exist, so TryDelete skips them.
                if (!srcSet.Contains(rel))
                    TryDelete(entry);
            }
        }

        // ---------------- Helpers IO con reintentos ----------------

        private static void CopyFileWithRetries(string src, string dst, int maxRetries = 6)
        {
            // Each attempt clears read-only on the destination first, since File.Copy with
            // overwrite would otherwise fail on such a file.
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    // quita read-only si lo hubiera en destino
                    if (File.Exists(dst))
                    {
                        var attrs = File.GetAttributes(dst);
                        if ((attrs & FileAttributes.ReadOnly) != 0)
                            File.SetAttributes(dst, attrs & ~FileAttributes.ReadOnly);
                    }

                    File.Copy(src, dst, overwrite: true);
                    return;
                }
                catch when (attempt < maxRetries)
                {
                    // The filter catches every attempt except the last, so the last attempt's
                    // exception escapes. The waits grow as 250, 500, 750 and 1000 ms, up to 1250
                    // ms, 3.75 s in total across 6 tries.
                    Thread.Sleep(250 * attempt); // backoff suave
                }
            }

            // último intento: propagar excepción con estado actual
            if (File.Exists(dst))
            {
                // Reached only when maxRetries is below 1, because otherwise the loop either
                // returns or rethrows.
                var attrs = File.GetAttributes(dst);
                if ((attrs & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(dst, attrs & ~FileAttributes.ReadOnly);
            }
            File.Copy(src, dst, overwrite: true);
        }

        /// <summary>
        /// Accepts either a file or a directory, and ignores any error, so cleanup never aborts the
        /// update.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    var attrs = File.GetAttributes(path);
                    if ((attrs & FileAttributes.ReadOnly) != 0)
                        File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly);

                    File.Delete(path);
                }
                else if (Directory.Exists(path))
                {
                    Directory.Delete(path, recursive: true);
                }
            }
            catch { }
        }

        /// <summary>
        /// Removes the staging folder after a real update; failures are ignored, so the folder may
        /// remain.
        /// </summary>
        private static void TryDeleteDirectory(string dir)
        {
            try
            {
                if (Directory.Exists(dir))
                    Directory.Delete(dir, recursive: true);
            }
            catch { }
        }
    }
}
