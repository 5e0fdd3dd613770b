// Small replacement for the cache library that the plug-in uses (Get.Common.Cache), written from the
// plug-in's calls. It hands the storage on to LiteDB: one file, values kept across restarts.
using System;
using LiteDB;

namespace Get.Common.Cache
{
    /// <summary>
    /// One LiteDB file; each collection of the plug-in is a LiteDB collection in it.
    /// </summary>
    public class DataBase : IDisposable
    {
        private readonly LiteDatabase _database;

        public DataBase(string path)
        {
            _database = new LiteDatabase(new ConnectionString { Filename = path, Connection = ConnectionType.Direct });
        }

        public LiteDatabaseCollection<TKey, TValue> CreateNewCollection<TKey, TValue>(string name)
        {
            return new LiteDatabaseCollection<TKey, TValue>(_database.GetCollection(name));
        }

        /// <summary>
        /// A collection whose keys are Guids made by Add.
        /// </summary>
        public LiteDatabaseCollection<T> CreateNewCollection<T>(string name)
        {
            return new LiteDatabaseCollection<T>(_database.GetCollection(name));
        }

        public void Dispose()
        {
            _database.Dispose();
        }
    }
}
