/*
 * Stores arbitrary objects as JSON text in one SQLite key/value table inside the app data
 * directory. Each row's key is the caller key, a "+", and the object's full runtime type name.
 * SaveObject, DeleteObject and GetDatabaseObject all build that key the same way, so a read must
 * pass the exact type that was saved. The Database property opens a new SQLiteAsyncConnection on
 * every access, so no connection object is kept in a field.
 */
namespace WelvaNia.Services.Public;

using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using WelvaNia.Models.Flasher;
using Serilog;
using SQLite;

[SuppressMessage("Minor Bug", "S3994:URI Parameters should not be strings", Justification = "<Pending>")]
internal class DatabaseService : IDatabaseService
{
    public const string DatabaseFilename = "AppDatabase.db3";

    public const SQLiteOpenFlags Flags =
        // open the database in read/write mode
        SQLiteOpenFlags.ReadWrite |
        // create the database if it doesn't exist
        SQLiteOpenFlags.Create |
        // enable multi-threaded database access
        SQLiteOpenFlags.SharedCache;

    public static string DatabasePath =>
        Path.Combine(FileSystem.AppDataDirectory, DatabaseFilename);

    /// <summary>
    /// Each use of Database creates a new connection object, so one method call can touch several
    /// connections.
    /// </summary>
    private static SQLiteAsyncConnection Database =>
        new SQLiteAsyncConnection(DatabasePath, Flags);

    public DatabaseService()
    {
        // The table is created before the constructor returns, so no call can run before it exists.
        Database.CreateTableAsync<DatabaseObject>().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Keys combine the caller key and the runtime type name, for example
    /// "settings+WelvaNia.Models.Flasher.X", so the same key with different types stores separate
    /// rows.
    /// </summary>
    public async Task SaveObject(string key, object dbObject)
    {
        try
        {
            // Serializing with the runtime type, not the declared object type, keeps the
            // properties of the concrete class.
            var jsonvalue = JsonSerializer.Serialize(dbObject, dbObject.GetType());
            DatabaseObject obj = new() { Key = key + "+" + dbObject.GetType(), Value = jsonvalue };

            Log.Debug("Object to be saved: " + obj.Key);

            // Acts as an upsert: look the key up, then insert a new row or overwrite the existing
            // one.
            var result = await Database.FindAsync<DatabaseObject>(obj.Key);
            if (result is null)
            {
                Log.Debug("Object does not exist, Create New: " + obj.Key);
                _ = await Database.InsertAsync(obj);
            }
            else
            {
                Log.Debug("Object already exists, Update: " + obj.Key);
                _ = await Database.UpdateAsync(obj);
            }
        }
        catch (Exception e)
        {
            // Failures are only logged; the returned task still completes normally, so callers
            // cannot tell a save failed.
            Log.Error(e, "Exception occured");
        }
    }

    public async Task DeleteObject(string key, object dbObject)
    {
        // Only the key is filled in, because the delete matches on the primary key; dbObject is
        // used only for its type name.
        DatabaseObject obj = new() { Key = key + "+" + dbObject.GetType() };

        Log.Debug("Delete Object: " + obj.Key);

        // DeleteAsync returns the number of rows removed, which is 0 when no row had this key.
        if (await Database.DeleteAsync(obj) > 0)
        {
            Log.Debug("Delete Successful");
        }
        else
        {
            Log.Debug("Delete NOT Successful");
        }
    }

    public async Task<object?> GetDatabaseObject(string key, Type type)
    {
        // Type.ToString gives the full type name, the same text GetType() produced when saving, so
        // the keys match.
        string lookupKey = key + "+" + type;
        Log.Information("Get Object from Database: " + lookupKey);

        var databaseObject = await Database.FindAsync<DatabaseObject>(lookupKey);

        if (databaseObject is not null)
        {
            Log.Debug("object does exist");
            // The row exists, so its JSON is turned back into an instance of the requested type;
            // the caller casts the result.
            return JsonSerializer.Deserialize(databaseObject.Value, type);
        }
        else
        {
            Log.Debug("object does NOT exist");
            // A missing key gives null rather than throwing.
            return null;
        }
    }

    public async Task DbgDeleteAll()
    {
        Log.Debug("Delete all Database Objects");
        // Deletes every row in the key/value table, whatever its key or type.
        TableMapping mapping = await Database.GetMappingAsync<DatabaseObject>();
        int deletedItems = await Database.DeleteAllAsync(mapping);
        Log.Debug($"Number of deleted Items: {deletedItems}");
    }
}

internal class DatabaseObject
{
    /// <summary>
    /// The combined key is the primary key, so there is at most one row per key and type pair.
    /// </summary>
    [PrimaryKey]
    public string? Key { get; set; }

    public string? Value { get; set; }
}
