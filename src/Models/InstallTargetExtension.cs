/*
 * Maps each install target to its display name, and any undefined value to an empty string.
 */
namespace torvodex.Models;

public static class InstallTargetExtension
{
    public static string PathName(this InstallTarget target)
        => target switch
        {
            InstallTarget.FRONT => "Frontend",
            InstallTarget.BACK => "Backend",
            _ => "",
            
        };
}
