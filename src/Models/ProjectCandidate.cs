/*
 * Describes one solution found on disk: its solution, web project and DLL paths, whether it
 * targets .NET Framework or modern .NET, its referenced DLLs and optional extra project paths.
 * DisplayName is the solution file name without its extension.
 */
using System.Collections.Generic;
using System.IO;

namespace torvodex.Models;

public class ProjectCandidate
{
    public string SlnPath { get; set; }
    public string WebProjectPath { get; set; }
    public string ObriviaDllPath { get; set; }
    public bool IsNetFramework { get; set; }
    public bool IsNetModern { get; set; }

    public string ProjectType { get; set; }
    public string DisplayName => Path.GetFileNameWithoutExtension(SlnPath);

    public List<string> ReferencedDlls { get; set; } = new();
    public string IconPath { get; set; }

    public string? DbProjectPath { get; set; }
    public string? DataDbProjectPath { get; set; }
    public string? CustomProcessesProjectPath { get; set; }
}
