/*
 * Wraps one database handle that is built from Settings.xml the first time Instance is used and is
 * shared by every caller. Each method resolves its collection by the given name, or by
 * typeof(T).Name when the name is null or empty, and turns driver counts into bools: true when at
 * least one document matched or changed. Find methods return lists, and FindOne gives null when
 * nothing matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bridedex.obroMex.JalbeTix;
using MongoDB.Driver;

namespace Bridedex.obroMex.MData
{
    /// <summary>
    /// The plant's MongoDB database. Each call names its collection, or takes typeof(T).Name.
    /// The database is read from the settings (MongoDBFolder, MongoDBName).
    /// </summary>
    public class MongoDBSingleton
    {
        private static readonly MongoDBSingleton instance = new MongoDBSingleton();
        private readonly MongoDatabase database;

        public static MongoDBSingleton Instance
        {
            get { return instance; }
        }

        private MongoDBSingleton()
        {
            // The folder is relative to the program directory; an empty MongoDBFolder gives the
            // program directory itself.
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, XmlHelper.GetElementValue("MongoDBFolder"));
            // E.g. MongoDBFolder data and MongoDBName plant give the path data/plant under the
            // program directory.
            database = new MongoDatabase(Path.Combine(folder, XmlHelper.GetElementValue("MongoDBName")));
        }

        private MongoCollection<T> Collection<T>(string collectionName)
        {
            // E.g. FindAll<MongoTN_AB_STOCK_LOCATION>() reads collection
            // MongoTN_AB_STOCK_LOCATION.
            return database.GetCollection<T>(string.IsNullOrEmpty(collectionName) ? typeof(T).Name : collectionName);
        }

        public T FindOne<T>(IMongoQuery query, string collectionName)
        {
            return Collection<T>(collectionName).FindOne(query);
        }

        public List<T> Find<T>(IMongoQuery query, string collectionName)
        {
            return Collection<T>(collectionName).Find(query).ToList();
        }

        public List<T> FindAll<T>(string collectionName = null)
        {
            return Collection<T>(collectionName).FindAll().ToList();
        }

        public long FindCount<T>(IMongoQuery query, string collectionName)
        {
            return Collection<T>(collectionName).Count(query);
        }

        public bool Insert<T>(T document, string collectionName = null)
        {
            Collection<T>(collectionName).Insert(document);
            // Always true; a failed insert shows only as an exception.
            return true;
        }

        /// <summary>
        /// UpdateFlags.None changes the first match. Returns whether a document was changed.
        /// </summary>
        public bool Update<T>(IMongoQuery query, IMongoUpdate update, string collectionName = null, UpdateFlags flags = UpdateFlags.None)
        {
            return Collection<T>(collectionName).Update(query, update, flags) > 0;
        }

        public bool Update<T>(IMongoQuery query, IMongoUpdate update, UpdateFlags flags)
        {
            // Lets callers pass flags while keeping the type-named collection, e.g. Update<T>(q,
            // u, UpdateFlags.Multi).
            return Update<T>(query, update, null, flags);
        }

        /// <summary>
        /// RemoveFlags.Single removes the first match, RemoveFlags.None every match. Returns
        /// whether a document was removed.
        /// </summary>
        public bool Remove<T>(IMongoQuery query, string collectionName = null, RemoveFlags flags = RemoveFlags.None)
        {
            // The default here removes every match, while Update's default changes only the first.
            return Collection<T>(collectionName).Remove(query, flags) > 0;
        }

        public bool Remove<T>(IMongoQuery query, RemoveFlags flags)
        {
            return Remove<T>(query, null, flags);
        }

        public bool RemoveAll<T>(string collectionName)
        {
            // False when the collection was already empty.
            return Collection<T>(collectionName).RemoveAll() > 0;
        }

        public bool ReomveAll<T>()
        {
            return RemoveAll<T>(null);
        }
    }
}
