namespace TalviBex.Core;

public static class AppPaths
{
    /// <summary>
    /// The per-user local application data folder of TalviBex.
    /// </summary>
    public static string RootDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalviBex");
}
