using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NuGet.Versioning;

namespace torvodex.Helpers
{
    /// <summary>
    /// Cross-process lock. It is held for as long as the returned object keeps its exclusively
    /// opened FileStream.
    /// </summary>
    public static class PrepCoordinator
    {
        // Normaliza el nombre de archivo del lock
        private static string Sanitize(string s) =>
            System.Text.RegularExpressions.Regex.Replace(s, @"[^A-Za-z0-9_.-]", "_");

        // Un lock por paquete: todas sus versiones se preparan en las mismas carpetas
        private static string LockPath(string packageId)
        {
            var dir = NugetWarmupHelper.PackagePathFor(packageId);
            Directory.CreateDirectory(dir);
            // Only the file name is sanitized, e.g. "My Pkg" gives ".preparing-My_Pkg.lock"; the
            // folder keeps the raw id.
            return Path.Combine(dir, $".preparing-{Sanitize(packageId)}.lock");
        }

        /// <summary>
        /// Devuelve un lock que debe mantenerse durante toda la preparación (restore+pre-extract+prune).
        /// timeout por defecto 15 min
        /// </summary>
        public static async Task<AsyncFileLock> AcquireAsync(string packageId, NuGetVersion version,
            TimeSpan? timeout = null, CancellationToken ct = default)
        {
            var path = LockPath(packageId);
            timeout ??= TimeSpan.FromMinutes(15);

            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                // FileShare.None makes any second open fail with IOException, even from this same
                // process, and that is the retry signal. Other exceptions escape at once.
                try
                {
                    // Intenta crear/abrir el archivo con lock exclusivo
                    var fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    return new AsyncFileLock(fs, path);
                }
                catch (IOException)
                {
                    // The timeout is checked only after a failed attempt, so the wait can overrun
                    // it by up to one 400 ms delay.
                    if (sw.Elapsed > timeout) throw new TimeoutException($"Timeout acquiring preparation lock: {path}");
                    await Task.Delay(400, ct).ConfigureAwait(false); // backoff simple
                }
            }
        }

        public sealed class AsyncFileLock : IAsyncDisposable, IDisposable
        {
            private FileStream? _fs;
            private readonly string _path;
            internal AsyncFileLock(FileStream fs, string path) { _fs = fs; _path = path; }
            public void Dispose()
            {
                // Closing the stream releases the lock. Clearing _fs makes a repeated Dispose a
                // no-op.
                _fs?.Dispose();
                _fs = null;
            }
            public ValueTask DisposeAsync()
            {
                Dispose();
                return ValueTask.CompletedTask;
            }
        }
    }
}
