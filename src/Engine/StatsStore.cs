using Newtonsoft.Json;

namespace BlackjackSolver.Engine;

/// <summary>
/// Persists lifetime statistics to <c>stats.json</c> in the plugin's config folder. It lives in
/// its own file rather than the configuration so stats are never lost on a config rewrite.
/// </summary>
public static class StatsStore
{
    private const string FileName = "stats.json";

    /// <summary>
    /// Creates the folder on every call so the first Save also works on a new install.
    /// </summary>
    private static string Path()
    {
        var dir = Plugin.PluginInterface.GetPluginConfigDirectory();
        System.IO.Directory.CreateDirectory(dir);
        return System.IO.Path.Combine(dir, FileName);
    }

    public static StatsBook Load()
    {
        try
        {
            var path = Path();
            if (!System.IO.File.Exists(path)) return new StatsBook();
            // A missing file, a null result or a read or parse failure all give an empty book.
            // Failures are logged and never thrown.
            return JsonConvert.DeserializeObject<StatsBook>(System.IO.File.ReadAllText(path)) ?? new StatsBook();
        }
        catch (System.Exception ex)
        {
            Plugin.Log.Error(ex, "Could not read the saved statistics; starting fresh.");
            return new StatsBook();
        }
    }

    public static void Save(StatsBook book)
    {
        try
        {
            // Rewrites the whole file. Errors, including a failure to create the folder, are
            // logged and swallowed.
            System.IO.File.WriteAllText(Path(), JsonConvert.SerializeObject(book, Formatting.Indented));
        }
        catch (System.Exception ex)
        {
            Plugin.Log.Error(ex, "Could not write the statistics file.");
        }
    }
}
