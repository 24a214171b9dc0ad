using System.Management;
using System.Globalization;

namespace torvodex.Helpers;

public static class SystemInfo
{
    /// <summary>
    /// Szerzi le a rendszer teljes RAM-ját MB-ban.
    /// </summary>
    public static ulong GetTotalRamInMB()
    {
        using (var searcher = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize FROM Win32_OperatingSystem"))
        {
            foreach (var item in searcher.Get())
            {
                // WMI reports kilobytes and integer division truncates, e.g. 16,777,215 KB gives
                // 16,383 MB. Only the first row is read; 0 means no row came back.
                return (ulong)item["TotalVisibleMemorySize"] / 1024; // KB → MB
            }
        }
        return 0;
    }

    /// <summary>
    /// Szerzi le a logikai processzorok számát.
    /// </summary>
    public static int GetProcessorCount()
    {
        return Environment.ProcessorCount;
    }

    /// <summary>
    /// Szerzi le a rendszer régióját (pl. "HU", "US").
    /// </summary>
    public static string GetSystemRegion()
    {
        // Region follows the user's current settings, while the language below comes from the OS
        // install culture, so the two can disagree.
        return RegionInfo.CurrentRegion.TwoLetterISORegionName;
    }

    /// <summary>
    /// Szerzi le a rendszer nyelvét (pl. "hu", "en").
    /// </summary>
    public static string GetSystemLanguage()
    {
        return CultureInfo.InstalledUICulture.TwoLetterISOLanguageName;
    }

    public static string GetFullCulture()
    {
        return CultureInfo.CurrentCulture.Name; // pl.: "hu-HU"
    }
}
