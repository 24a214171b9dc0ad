/*
 * Tests configuration loading and console logging on top of the shared state fixture, which each
 * test resets in its constructor. They check that the embedded configuration carries the templated
 * package id and non-empty feed and log settings. A missing file must throw FileNotFoundException
 * naming that path. EventLogger entries must reach the console with level, prefix, source and
 * message.
 */
using torvodex.Helpers;

namespace torvodex.Tests;

/// <summary>
/// Joining the State collection makes xUnit run these tests one at a time with the other classes
/// that change the static ConfigManager.Config.
/// </summary>
[Collection("State")]
public class ConfigTests
{
    private readonly StateFixture _state;

    public ConfigTests(StateFixture state)
    {
        _state = state;
        _state.Reset();
    }

    [Fact]
    public void LoadsTheShippedConfiguration()
    {
        ConfigManager.LoadFromEmbeddedResource("torvodex.Config.config.json");

        Assert.Equal("Obrivia.{Core}", ConfigManager.Config.PackageId);
        Assert.False(string.IsNullOrWhiteSpace(ConfigManager.Config.NugetUrl));
        Assert.False(string.IsNullOrWhiteSpace(ConfigManager.Config.LogName));
    }

    [Fact]
    public void AMissingConfigurationFileThrows()
    {
        var missing = Path.Combine(_state.Root, "no-existe.json");
        Assert.Equal(missing, Assert.Throws<FileNotFoundException>(() => ConfigManager.Load(missing)).FileName);
    }

    [Fact]
    public void LogsToTheConsoleWithTheSourceName()
    {
        var output = new StringWriter();
        var previous = Console.Out;
        Console.SetOut(output);
        try
        {
            EventLogger.Log("hola", ConfigManager.ObriviaEventLog.Warning, source: "Prueba");
            // Without a named source, the calling test method's name comes before the title, as
            // the second assertion expects.
            EventLogger.Log("adiós", ConfigManager.ObriviaEventLog.Error, "Titulo");
        }
        finally
        {
            Console.SetOut(previous);
        }

        Assert.Contains("[WARNING] ObriviaInstaller.Prueba: hola", output.ToString());
        Assert.Contains($"[ERROR] ObriviaInstaller.{nameof(LogsToTheConsoleWithTheSourceName)}.Titulo: adiós", output.ToString());
    }
}
