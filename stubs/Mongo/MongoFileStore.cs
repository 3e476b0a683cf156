// Stand-in for a MongoDB server and the legacy driver's collection calls: each collection is one
// JSON file (a JSON array of documents, MongoDB extended JSON) under a data folder, read and
// written on every call, so documents can be put in or read by hand while the program runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Conventions;

namespace MongoDB.Driver
{
    public class MongoDatabase
    {
        private static readonly object FileLock = new object();

        static MongoDatabase()
        {
            // Documents may hold elements a class does not map (written by another program or by hand).
            ConventionRegistry.Register("amswcs", new ConventionPack { new IgnoreExtraElementsConvention(true) }, t => true);
        }

        public MongoDatabase(string folder)
        {
            Folder = folder;
        }

        public string Folder { get; private set; }

        public MongoCollection<T> GetCollection<T>(string name)
        {
            return new MongoCollection<T>(this, name);
        }

        internal List<BsonDocument> Read(string name)
        {
            var path = Path.Combine(Folder, name + ".json");
            if (!File.Exists(path))
                return new List<BsonDocument>();
            var text = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(text))
                return new List<BsonDocument>();
            var documents = BsonSerializer.Deserialize<BsonArray>(text).Select(v => v.AsBsonDocument).ToList();
            var missing = documents.Where(d => !d.Contains("_id")).ToList();
            foreach (var document in missing)
                document.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
            // The new ids are stored at once, so a document found by its _id can be updated or removed by it.
            if (missing.Count > 0)
                Write(name, documents);
            return documents;
        }

        internal void Write(string name, List<BsonDocument> documents)
        {
            Directory.CreateDirectory(Folder);
            var settings = new JsonWriterSettings { OutputMode = JsonOutputMode.RelaxedExtendedJson, Indent = true };
            File.WriteAllText(Path.Combine(Folder, name + ".json"), new BsonArray(documents).ToJson(settings));
        }

        /// <summary>Runs a read-modify-write of one collection file under the store's lock.</summary>
        internal TResult Change<TResult>(string name, Func<List<BsonDocument>, TResult> change, bool write)
        {
            lock (FileLock)
            {
                var documents = Read(name);
                var result = change(documents);
                if (write)
                    Write(name, documents);
                return result;
            }
        }
    }

    public class MongoCollection<T>
    {
        private readonly MongoDatabase database;

        internal MongoCollection(MongoDatabase database, string name)
        {
            this.database = database;
            Name = name;
        }

        public string Name { get; private set; }

        public T FindOne(IMongoQuery query)
        {
            return Find(query).FirstOrDefault();
        }

        public IEnumerable<T> Find(IMongoQuery query)
        {
            return database.Change(Name, docs => docs.Where(query.Matches).ToList(), false)
                .Select(d => BsonSerializer.Deserialize<T>(d)).ToList();
        }

        public IEnumerable<T> FindAll()
        {
            return database.Change(Name, docs => docs, false).Select(d => BsonSerializer.Deserialize<T>(d)).ToList();
        }

        public long Count(IMongoQuery query)
        {
            return database.Change(Name, docs => docs.Count(query.Matches), false);
        }

        /// <summary>Stores the document; an empty or missing _id gets a new ObjectId, which is also
        /// set on the object, as the driver does.</summary>
        public void Insert(T document)
        {
            var bson = document.ToBsonDocument();
            BsonValue id;
            if (!bson.TryGetValue("_id", out id) || id.IsBsonNull || (id.IsObjectId && id.AsObjectId == ObjectId.Empty))
            {
                var newId = ObjectId.GenerateNewId();
                bson.Remove("_id");
                bson.InsertAt(0, new BsonElement("_id", newId));
                var idMap = BsonClassMap.LookupClassMap(typeof(T)).IdMemberMap;
                if (idMap != null && idMap.MemberType == typeof(ObjectId))
                    idMap.Setter(document, newId);
            }
            database.Change(Name, docs => { docs.Add(bson); return true; }, true);
        }

        /// <summary>Changes the first match, or every match with Multi. Returns the number of
        /// documents changed.</summary>
        public long Update(IMongoQuery query, IMongoUpdate update, UpdateFlags flags)
        {
            return database.Change(Name, docs =>
            {
                var matches = docs.Where(query.Matches).ToList();
                if ((flags & UpdateFlags.Multi) == 0)
                    matches = matches.Take(1).ToList();
                matches.ForEach(update.Apply);
                return (long)matches.Count;
            }, true);
        }

        /// <summary>Removes every match, or only the first with RemoveFlags.Single.</summary>
        public long Remove(IMongoQuery query, RemoveFlags flags)
        {
            return database.Change(Name, docs =>
            {
                var matches = docs.Where(query.Matches).ToList();
                if (flags == RemoveFlags.Single)
                    matches = matches.Take(1).ToList();
                matches.ForEach(d => docs.Remove(d));
                return (long)matches.Count;
            }, true);
        }

        public long RemoveAll()
        {
            return database.Change(Name, docs => { long n = docs.Count; docs.Clear(); return n; }, true);
        }
    }
}
