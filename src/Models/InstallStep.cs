/*
 * Enums for wizard pages, which site a dialog configures, timeline progress stages, and the
 * frontend or backend target.
 */
namespace torvodex.Models;

public enum InstallStep
{
    Options,
    Components,
    NugetConfig,
    SQLConfig,
    IISConfig,
    IISConfigFront,
    IISConfigBack
}

public enum SiteDialog { Basic, Frontend, Backend }

public enum InstallStepTimeline
{
    DownloadingFiles,
    InstallFrontend,
    InstallBackend,
    InstallIIS,
    InstallSQL,
    ConfigureEnvironment,
    Finish,
}

public enum InstallTarget { FRONT, BACK }
