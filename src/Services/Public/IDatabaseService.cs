/*
 * Declares asynchronous object storage keyed by string; a read takes a Type because it returns a
 * plain object.
 */
using SQLite;
using System.Text.Json;

namespace WelvaNia.Services.Public
{
    public interface IDatabaseService
    {
        public  Task DeleteObject(string key, object dbObject);
        public  Task<object> GetDatabaseObject(string key, Type type);
        public Task SaveObject(string key, object dbObject);
        public Task DbgDeleteAll();
    }
}
