namespace Fenroria
{
using System;
using System.IO;

/// Where the app keeps its own files, on each OS.
public static class Paths
{
    /// The app's data folder, created if it does not exist yet. <c>FENRORIA_HOME</c>
    /// overrides this, which is how the self-test runs against a scratch folder instead of
    /// touching real user data.
    public static string Data
    {
        get
        {
            string root = Environment.GetEnvironmentVariable("FENRORIA_HOME");
            // Any OS other than Windows gets the Library/Application Support location under the
            // home folder.
            if (root is null)
                root = OperatingSystem.IsWindows()
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Fenroria")
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                   "Library", "Application Support", "Fenroria-PC");
            // This runs on every read. Creating a folder that already exists does nothing, so
            // callers can write into it straight away.
            Directory.CreateDirectory(root);
            return root;
        }
    }

    /// The OS Downloads folder.
    public static string Downloads =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
}
}
