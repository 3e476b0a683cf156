using System;
using System.Linq.Expressions;
using SqlSugar;

namespace Bridedex.obroMex.JalbeTix
{
    /// <summary>
    /// SQL on the plant databases: Settings.SqlServer holds the task tables (flag true),
    /// Settings.SqlServer1 the ERP middle tables (flag false, GetInstance).
    /// </summary>
    public class SqlHelper<T> where T : class, new()
    {
        private static SqlSugarClient Client(bool flag)
        {
            return new SqlSugarClient(new ConnectionConfig { ConnectionString = flag ? Settings.SqlServer : Settings.SqlServer1 });
        }

        public SqlSugarClient GetInstance()
        {
            return Client(false);
        }

        /// <summary>
        /// Runs sql; true when it changed at least one row.
        /// </summary>
        public bool ExecuteSql(string sql, bool flag)
        {
            return Client(flag).Ado.ExecuteCommand(sql) > 0;
        }

        public T Get(Expression<Func<T, bool>> where, Expression<Func<T, object>> orderBy = null)
        {
            var query = Client(true).Queryable<T>().Where(where);
            return (orderBy == null ? query : query.OrderBy(orderBy)).First();
        }

        public void Deleteable(Expression<Func<T, bool>> where)
        {
            Client(true).Deleteable<T>().Where(where).ExecuteCommand();
        }

        public void Insert(T entity)
        {
            Client(true).Insertable(entity).ExecuteCommand();
        }
    }
}
