namespace TempestLauncher.Core.Configuration;

/// <summary>Where the launcher keeps its per-user files, such as the news and realm caches.</summary>
public static class LauncherConfig
{
    /// <summary>
    /// Create makes GetFolderPath answer the folder even before it exists; without it Linux
    /// answers "" and the caches would land in the working folder. On Linux the folder comes
    /// from XDG_CONFIG_HOME.
    /// </summary>
    public static string ConfigDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
                                  Environment.SpecialFolderOption.Create),
        "TempestLauncher");
}
