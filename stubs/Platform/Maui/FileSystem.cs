// Stands in for Microsoft.Maui.Storage.FileSystem (MAUI Essentials), which throws
// NotImplementedInReferenceAssemblyException on plain net10.0. Only AppDataDirectory is called.
namespace Microsoft.Maui.Storage;

public static class FileSystem
{
    /// <summary>
    /// Environment variable that the host (example, tests) sets to choose the app data folder.
    /// </summary>
    public const string DataFolderVariable = "FLASHERAPP_DATA";

    /// <summary>
    /// The folder named by FLASHERAPP_DATA when set, else "FlasherApp" under the user's local
    /// application data. The variable is read on every call, so a host may change it between two
    /// app starts in one process. The folder is created if missing.
    /// </summary>
    public static string AppDataDirectory
    {
        get
        {
            var folder = Environment.GetEnvironmentVariable(DataFolderVariable);
            if (string.IsNullOrWhiteSpace(folder))
            {
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FlasherApp");
            }

            folder = Path.GetFullPath(folder);
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
