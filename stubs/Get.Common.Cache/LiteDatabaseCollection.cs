// Small replacement for the cache library that the plug-in uses (Get.Common.Cache), written from the
// plug-in's calls. Keys and values are kept in LiteDB as JSON text; reads return snapshots, so the
// caller may remove entries while it loops over them.
using System;
using System.Collections.Generic;
using System.Linq;
using LiteDB;
using Newtonsoft.Json;

namespace Get.Common.Cache
{
    public class LiteDatabaseCollection<TKey, TValue>
    {
        private const string ValueField = "value";
        private readonly ILiteCollection<BsonDocument> _collection;

        internal LiteDatabaseCollection(ILiteCollection<BsonDocument> collection)
        {
            _collection = collection;
        }

        public int Count => _collection.Count();

        public void AddOrUpdate(TKey key, TValue value)
        {
            _collection.Upsert(new BsonDocument { ["_id"] = ToId(key), [ValueField] = JsonConvert.SerializeObject(value) });
        }

        public bool TryGetById(TKey key, out TValue value)
        {
            var document = _collection.FindById(ToId(key));
            value = document == null ? default(TValue) : ToValue(document);
            return document != null;
        }

        public TValue GetById(TKey key)
        {
            if (!TryGetById(key, out var value))
                throw new KeyNotFoundException($"Key '{key}' is not in the cache.");
            return value;
        }

        public bool Contains(TKey key)
        {
            return _collection.FindById(ToId(key)) != null;
        }

        public void Remove(TKey key)
        {
            _collection.Delete(ToId(key));
        }

        public void RemoveAll()
        {
            _collection.DeleteAll();
        }

        public List<KeyValuePair<TKey, TValue>> GetAll()
        {
            return _collection.FindAll()
                .Select(d => new KeyValuePair<TKey, TValue>(JsonConvert.DeserializeObject<TKey>(d["_id"].AsString), ToValue(d)))
                .ToList();
        }

        public List<TValue> GetAllEntities()
        {
            return _collection.FindAll().Select(ToValue).ToList();
        }

        private static BsonValue ToId(TKey key) => JsonConvert.SerializeObject(key);

        private static TValue ToValue(BsonDocument document) => JsonConvert.DeserializeObject<TValue>(document[ValueField].AsString);
    }

    /// <summary>
    /// Values stored under Guid keys that Add makes.
    /// </summary>
    public class LiteDatabaseCollection<T> : LiteDatabaseCollection<Guid, T>
    {
        internal LiteDatabaseCollection(ILiteCollection<BsonDocument> collection) : base(collection)
        {
        }

        public Guid Add(T value)
        {
            var key = Guid.NewGuid();
            AddOrUpdate(key, value);
            return key;
        }
    }
}
