using System;
using System.IO;

static class Repo
{
    public static readonly string Root = Find(AppDomain.CurrentDomain.BaseDirectory);

    private static string Find(string dir)
    {
        // Climbs parent directories until one contains "stubs"; trimming the trailing '/' makes
        // GetDirectoryName return the parent instead of the same directory.
        return Directory.Exists(Path.Combine(dir, "stubs")) ? dir : Find(Path.GetDirectoryName(dir.TrimEnd('/')));
    }

    public static string TempDir()
    {
        // A new GUID per call gives each caller a separate directory.
        string dir = Path.Combine(Path.GetTempPath(), "obnotix-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
