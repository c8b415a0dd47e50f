// Stands in for Microsoft.Maui.Storage.Preferences (MAUI Essentials), which throws
// NotImplementedInReferenceAssemblyException on plain net10.0. A phone keeps them in the app's
// private storage; here they are one JSON file, preferences.json, in FileSystem.AppDataDirectory,
// so a value survives a restart of the app on the same folder.
namespace Microsoft.Maui.Storage;

using System.Text.Json;
using System.Text.Json.Nodes;

public static class Preferences
{
    static readonly object Gate = new();

    public static string Get(string key, string defaultValue) => Read(key, defaultValue);

    public static bool Get(string key, bool defaultValue) => Read(key, defaultValue);

    public static void Set(string key, string value) => Write(key, JsonValue.Create(value));

    public static void Set(string key, bool value) => Write(key, JsonValue.Create(value));

    // The file is read on every call: the app data folder may change between app starts (tests
    // set FLASHERAPP_DATA anew) or be cleaned, and the values are few and read seldom.
    static T Read<T>(string key, T defaultValue)
    {
        ArgumentNullException.ThrowIfNull(key);
        lock (Gate)
        {
            var node = Load(FilePath())[key];
            if (node is not JsonValue value)
            {
                return defaultValue;
            }

            // A value stored with another type answers the default, as a missing one does.
            return value.TryGetValue(out T? result) ? result! : defaultValue;
        }
    }

    static void Write(string key, JsonNode value)
    {
        ArgumentNullException.ThrowIfNull(key);
        lock (Gate)
        {
            var path = FilePath();
            var values = Load(path);
            values[key] = value;
            Save(path, values);
        }
    }

    static string FilePath() => Path.Combine(FileSystem.AppDataDirectory, "preferences.json");

    static JsonObject Load(string path)
    {
        if (!File.Exists(path))
        {
            return new JsonObject();
        }

        return JsonNode.Parse(File.ReadAllText(path)) as JsonObject
            ?? throw new InvalidDataException($"{path} does not hold a JSON object.");
    }

    static void Save(string path, JsonObject values)
    {
        // Written beside the file and moved over it, so a reader never sees half a file.
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, values.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporary, path, overwrite: true);
    }
}
