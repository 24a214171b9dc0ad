/*
 * Tests SelfUpdate.TryHandleSelfUpdate, which reads a command line. It copies a new build from
 * --src over the install in --dst, then relaunches --exe. Each test starts from a fresh temp tree
 * with an old and a new build, and each fake exe is a shell script. After the relaunch, the test
 * reads the version and arguments that the script wrote.
 */
using torvodex.Services;

namespace torvodex.Tests;

public class SelfUpdateTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own root folder.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("torvodex-update-").FullName;
    private string Src => Path.Combine(_root, "new");
    private string Dst => Path.Combine(_root, "installed");
    private string Exe => Path.Combine(Dst, "torvodex.exe");

    public SelfUpdateTests()
    {
        // The source has a newer a.txt and a sub/b.txt that the install lacks. The install has
        // sobrante.txt, which the source lacks, so the mirror test has something to delete.
        Write(Path.Combine(Src, "a.txt"), "nuevo");
        Write(Path.Combine(Src, "sub", "b.txt"), "b");
        WriteExe(Path.Combine(Src, "torvodex.exe"), "nuevo");
        Write(Path.Combine(Dst, "a.txt"), "viejo");
        Write(Path.Combine(Dst, "sobrante.txt"), "");
        WriteExe(Exe, "viejo");
    }

    private static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    // Un "exe" que al arrancar deja una marca con su versión y sus argumentos
    private static void WriteExe(string path, string version)
    {
        // The script writes its version and arguments to "marca" in its own folder, so the
        // relaunch shows which exe ran and with which flags.
        Write(path, $"#!/bin/sh\necho \"{version} $@\" > \"$(dirname \"$0\")/marca\"\n");
        // Off Windows, the script needs the execute bit to start.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>
    /// The first element stands for the program name; the extra flags go after the fixed ones.
    /// </summary>
    private bool Run(params string[] extra)
        => SelfUpdate.TryHandleSelfUpdate(["torvodex.exe", "--perform-update", "--src", Src, "--dst", Dst, "--exe", Exe, .. extra]);

    private string Relaunched()
    {
        var mark = Path.Combine(Dst, "marca");
        // The relaunch runs in the background, so the loop polls every 100 ms, for up to about 10
        // seconds.
        for (var i = 0; i < 100 && !File.Exists(mark); i++) Thread.Sleep(100);
        // This extra wait gives the script time to finish writing after the file appears.
        Thread.Sleep(100);
        return File.ReadAllText(mark).Trim();
    }

    [Fact]
    public void WithoutPerformUpdateNothingIsHandled()
    {
        Assert.False(SelfUpdate.TryHandleSelfUpdate(["torvodex.exe", "--src", Src, "--dst", Dst, "--exe", Exe]));
        Assert.Equal("viejo", File.ReadAllText(Path.Combine(Dst, "a.txt")));
    }

    [Fact]
    public void CopiesTheNewVersionRelaunchesItAndRemovesTheSource()
    {
        // By default, source files overwrite the install, and files that exist only in the install
        // remain. Afterwards the source folder is deleted and the new exe is started with
        // --skip-update-check.
        Assert.True(Run());

        Assert.Equal("nuevo", File.ReadAllText(Path.Combine(Dst, "a.txt")));
        Assert.True(File.Exists(Path.Combine(Dst, "sub", "b.txt")));
        Assert.True(File.Exists(Path.Combine(Dst, "sobrante.txt")));
        Assert.False(Directory.Exists(Src));
        Assert.Equal("nuevo --skip-update-check", Relaunched());
    }

    [Fact]
    public void MirrorDeletesWhatTheNewVersionLacks()
    {
        Assert.True(Run("--mirror"));

        Assert.Equal("nuevo", File.ReadAllText(Path.Combine(Dst, "a.txt")));
        Assert.False(File.Exists(Path.Combine(Dst, "sobrante.txt")));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ExeOnlyReplacesOnlyTheExe(bool explicitSource)
    {
        // The exe lives outside Src, so the test can tell whether --src-exe took precedence over
        // Src's own exe.
        var other = Path.Combine(_root, "otro", "torvodex.exe");
        WriteExe(other, "explicito");

        Assert.True(explicitSource ? Run("--exe-only", "--src-exe", other) : Run("--exe-only"));

        Assert.Equal("viejo", File.ReadAllText(Path.Combine(Dst, "a.txt")));
        Assert.False(File.Exists(Path.Combine(Dst, "sub", "b.txt")));
        Assert.Equal((explicitSource ? "explicito" : "nuevo") + " --skip-update-check", Relaunched());
    }

    [Fact]
    public void DryRunChangesNothingAndKeepsTheSource()
    {
        // In a dry run the old exe is still relaunched.
        Assert.True(Run("--dry-run"));

        Assert.Equal("viejo", File.ReadAllText(Path.Combine(Dst, "a.txt")));
        Assert.True(File.Exists(Path.Combine(Src, "a.txt")));
        Assert.Equal("viejo --skip-update-check", Relaunched());
    }

    [Fact]
    public void AMissingSourceIsRefused()
    {
        // Without --src the call throws instead of returning false.
        var ex = Assert.Throws<ArgumentException>(() =>
            SelfUpdate.TryHandleSelfUpdate(["torvodex.exe", "--perform-update", "--dst", Dst, "--exe", Exe]));
        Assert.Equal("Falta argumento --src", ex.Message);
    }
}
