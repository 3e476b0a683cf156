// Stand-in for SqlSugar (an ORM for SQL Server), which no package registry here serves. The plant
// database is PostgreSQL here: SQL and lambda conditions go to it through Npgsql. Lambdas become
// SQL with parameters; table names come from [SugarTable] or the class name, columns from the
// property names (PostgreSQL folds them to lower case, as the schema does).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using Npgsql;

namespace SqlSugar
{
    [AttributeUsage(AttributeTargets.Class)]
    public class SugarTable : Attribute
    {
        public SugarTable(string tableName)
        {
            TableName = tableName;
        }

        public string TableName { get; private set; }
    }

    /// <summary>
    /// This stub's attribute carries only IsPrimaryKey, and nothing here reads it; SqlSugar's
    /// SugarColumn also has ColumnName, IsIgnore and IsIdentity, which change the SQL it builds.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class SugarColumn : Attribute
    {
        public bool IsPrimaryKey { get; set; }
    }

    /// <summary>
    /// Only a connection string is kept, and every command goes to PostgreSQL through Npgsql;
    /// SqlSugar's ConnectionConfig also takes a DbType that chooses the database.
    /// </summary>
    public class ConnectionConfig
    {
        public string ConnectionString { get; set; }
    }

    public interface ISugarQueryable<T>
    {
        ISugarQueryable<T> Where(Expression<Func<T, bool>> expression);
        ISugarQueryable<T> OrderBy(Expression<Func<T, object>> expression);
        List<T> ToList();
        T First();
    }

    public class SqlSugarClient
    {
        private readonly ConnectionConfig config;

        public SqlSugarClient(ConnectionConfig config)
        {
            this.config = config;
            Ado = new AdoProvider(this);
        }

        public AdoProvider Ado { get; private set; }

        public ISugarQueryable<T> Queryable<T>() where T : new()
        {
            return new Queryable<T>(this);
        }

        public Deleteable<T> Deleteable<T>()
        {
            return new Deleteable<T>(this);
        }

        public Insertable<T> Insertable<T>(T entity)
        {
            return new Insertable<T>(this, entity);
        }

        internal int Execute(string sql, List<object> values)
        {
            using (var connection = new NpgsqlConnection(config.ConnectionString))
            using (var command = Command(connection, sql, values))
            {
                connection.Open();
                return command.ExecuteNonQuery();
            }
        }

        internal List<T> Read<T>(string sql, List<object> values) where T : new()
        {
            var rows = new List<T>();
            using (var connection = new NpgsqlConnection(config.ConnectionString))
            using (var command = Command(connection, sql, values))
            {
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var row = new T();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            var property = typeof(T).GetProperty(reader.GetName(i), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                            if (property != null && !reader.IsDBNull(i))
                                property.SetValue(row, Convert.ChangeType(reader.GetValue(i), property.PropertyType));
                        }
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        private static NpgsqlCommand Command(NpgsqlConnection connection, string sql, List<object> values)
        {
            var command = new NpgsqlCommand(sql, connection);
            for (int i = 0; i < values.Count; i++)
                command.Parameters.AddWithValue("p" + i, values[i] ?? DBNull.Value);
            return command;
        }

        internal static string Table(Type type)
        {
            var attribute = type.GetCustomAttribute<SugarTable>();
            return attribute != null ? attribute.TableName : type.Name;
        }

        /// <summary>Turns a lambda body into SQL; captured values become parameters @p0, @p1, ….</summary>
        internal static string Sql(Expression expression, List<object> values)
        {
            var unary = expression as UnaryExpression;
            if (unary != null && (unary.NodeType == ExpressionType.Convert || unary.NodeType == ExpressionType.Not))
                return unary.NodeType == ExpressionType.Not ? "NOT (" + Sql(unary.Operand, values) + ")" : Sql(unary.Operand, values);
            var member = expression as MemberExpression;
            if (member != null && member.Expression is ParameterExpression)
                return member.Member.Name;
            var binary = expression as BinaryExpression;
            if (binary != null)
            {
                string op;
                switch (binary.NodeType)
                {
                    case ExpressionType.AndAlso: op = "AND"; break;
                    case ExpressionType.OrElse: op = "OR"; break;
                    case ExpressionType.Equal: op = IsNull(binary.Right) ? "IS" : "="; break;
                    case ExpressionType.NotEqual: op = IsNull(binary.Right) ? "IS NOT" : "<>"; break;
                    case ExpressionType.LessThan: op = "<"; break;
                    case ExpressionType.LessThanOrEqual: op = "<="; break;
                    case ExpressionType.GreaterThan: op = ">"; break;
                    case ExpressionType.GreaterThanOrEqual: op = ">="; break;
                    // Only comparisons and AND/OR are translated, and any other operator throws
                    // here; SqlSugar also turns method calls such as Contains into SQL, while here
                    // a call on the row parameter reaches the compile step below and fails.
                    default: throw new NotSupportedException(binary.NodeType.ToString());
                }
                return "(" + Sql(binary.Left, values) + " " + op + " " + Sql(binary.Right, values) + ")";
            }
            var value = Expression.Lambda(expression).Compile().DynamicInvoke();
            if (value == null)
                return "NULL";
            values.Add(value);
            return "@p" + (values.Count - 1);
        }

        private static bool IsNull(Expression expression)
        {
            var constant = expression as ConstantExpression;
            return constant != null && constant.Value == null;
        }
    }

    public class AdoProvider
    {
        private readonly SqlSugarClient client;

        internal AdoProvider(SqlSugarClient client)
        {
            this.client = client;
        }

        public int ExecuteCommand(string sql)
        {
            return client.Execute(sql, new List<object>());
        }
    }

    internal class Queryable<T> : ISugarQueryable<T> where T : new()
    {
        private readonly SqlSugarClient client;
        private readonly List<string> conditions = new List<string>();
        private readonly List<string> orders = new List<string>();
        private readonly List<object> values = new List<object>();

        public Queryable(SqlSugarClient client)
        {
            this.client = client;
        }

        public ISugarQueryable<T> Where(Expression<Func<T, bool>> expression)
        {
            conditions.Add(SqlSugarClient.Sql(expression.Body, values));
            return this;
        }

        public ISugarQueryable<T> OrderBy(Expression<Func<T, object>> expression)
        {
            orders.Add(SqlSugarClient.Sql(expression.Body, values));
            return this;
        }

        public List<T> ToList()
        {
            return client.Read<T>(Select(""), values);
        }

        public T First()
        {
            return client.Read<T>(Select(" LIMIT 1"), values).FirstOrDefault();
        }

        private string Select(string limit)
        {
            var sql = new StringBuilder("SELECT * FROM " + SqlSugarClient.Table(typeof(T)));
            if (conditions.Count > 0)
                sql.Append(" WHERE " + string.Join(" AND ", conditions));
            if (orders.Count > 0)
                sql.Append(" ORDER BY " + string.Join(", ", orders));
            return sql + limit;
        }
    }

    public class Deleteable<T>
    {
        private readonly SqlSugarClient client;
        private readonly List<object> values = new List<object>();
        private string condition = "TRUE";

        internal Deleteable(SqlSugarClient client)
        {
            this.client = client;
        }

        public Deleteable<T> Where(Expression<Func<T, bool>> expression)
        {
            condition = SqlSugarClient.Sql(expression.Body, values);
            return this;
        }

        public int ExecuteCommand()
        {
            return client.Execute("DELETE FROM " + SqlSugarClient.Table(typeof(T)) + " WHERE " + condition, values);
        }
    }

    public class Insertable<T>
    {
        private readonly SqlSugarClient client;
        private readonly T entity;

        internal Insertable(SqlSugarClient client, T entity)
        {
            this.client = client;
            this.entity = entity;
        }

        /// <summary>
        /// Every public property becomes a column, nulls included; SqlSugar leaves out columns
        /// marked IsIgnore and identity columns.
        /// </summary>
        public int ExecuteCommand()
        {
            var properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);
            var values = properties.Select(p => p.GetValue(entity)).ToList();
            var sql = "INSERT INTO " + SqlSugarClient.Table(typeof(T)) + " (" + string.Join(", ", properties.Select(p => p.Name))
                + ") VALUES (" + string.Join(", ", properties.Select((p, i) => "@p" + i)) + ")";
            return client.Execute(sql, values);
        }
    }
}
