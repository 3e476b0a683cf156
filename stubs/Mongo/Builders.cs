// Stand-in for the legacy MongoDB C# driver (mongocsharpdriver: MongoDB.Driver and
// MongoDB.Driver.Builders), which no package registry here serves. Queries and updates are
// evaluated in memory against BsonDocuments (see MongoFileStore.cs); only what amswcs calls.
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;

namespace MongoDB.Driver
{
    public interface IMongoQuery
    {
        bool Matches(BsonDocument document);
    }

    public interface IMongoUpdate
    {
        void Apply(BsonDocument document);
    }

    public interface IMongoSortBy
    {
    }

    public enum RemoveFlags
    {
        None = 0,
        Single = 1
    }

    /// <summary>
    /// This stub lacks the driver's Upsert flag (1); only None and Multi exist.
    /// </summary>
    [Flags]
    public enum UpdateFlags
    {
        None = 0,
        Multi = 2
    }

    public class SortByDocument : BsonDocument, IMongoSortBy
    {
    }
}

namespace MongoDB.Driver.Builders
{
    public static class Query
    {
        public static IMongoQuery EQ(string name, BsonValue value)
        {
            // An array field is compared as a whole here, while MongoDB also matches when any
            // element equals the value.
            return new Predicate(d => { BsonValue v; return d.TryGetValue(name, out v) ? Same(v, value) : value == null || value.IsBsonNull; });
        }

        public static IMongoQuery And(params IMongoQuery[] queries)
        {
            return new Predicate(d => queries.All(q => q.Matches(d)));
        }

        public static IMongoQuery Or(params IMongoQuery[] queries)
        {
            return new Predicate(d => queries.Any(q => q.Matches(d)));
        }

        public static IMongoQuery In(string name, IEnumerable<BsonValue> values)
        {
            var list = values.ToList();
            // A missing field never matches here, while MongoDB's $in matches it when the list
            // holds null.
            return new Predicate(d => { BsonValue v; return d.TryGetValue(name, out v) && list.Any(x => Same(v, x)); });
        }

        public static IMongoQuery NotIn(string name, IEnumerable<BsonValue> values)
        {
            var inQuery = In(name, values);
            return new Predicate(d => !inQuery.Matches(d));
        }

        /// <summary>Equality as MongoDB compares: numbers by value across int, long and double,
        /// everything else by type and value.</summary>
        internal static bool Same(BsonValue a, BsonValue b)
        {
            if (a == null || b == null)
                return a == b;
            if (a.IsNumeric && b.IsNumeric)
                return a.ToDouble() == b.ToDouble();
            return a.Equals(b);
        }

        private class Predicate : IMongoQuery
        {
            private readonly Func<BsonDocument, bool> test;

            public Predicate(Func<BsonDocument, bool> test)
            {
                this.test = test;
            }

            public bool Matches(BsonDocument document)
            {
                return test(document);
            }
        }
    }

    public static class Update
    {
        public static UpdateBuilder Set(string name, BsonValue value)
        {
            return new UpdateBuilder().Set(name, value);
        }
    }

    public class UpdateBuilder : IMongoUpdate
    {
        private readonly BsonDocument sets = new BsonDocument();

        public UpdateBuilder Set(string name, BsonValue value)
        {
            sets[name] = value ?? BsonNull.Value;
            return this;
        }

        public void Apply(BsonDocument document)
        {
            foreach (var element in sets)
                document[element.Name] = element.Value;
        }
    }
}
