// Stand-in for the EntityFramework.Extended package (not served here): only the Delete() that
// EntityFrameworkETL calls, sending one T-SQL DELETE for the rows that the query selects.
using System.Data.Entity.Core.Objects;
using System.Linq;
using System.Reflection;

namespace EntityFramework.Extensions
{
    public static class DeleteExtensions
    {
        /// <summary>Deletes the rows that the query selects in one statement.</summary>
        /// <returns>The number of rows deleted.</returns>
        public static int Delete<T>(this IQueryable<T> source) where T : class
        {
            var query = source as ObjectQuery<T>;

            if (query == null)
            {
                var internalQuery = source.GetType().GetProperty("InternalQuery", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(source);
                query = (ObjectQuery<T>)internalQuery.GetType().GetProperty("ObjectQuery").GetValue(internalQuery);
            }

            // SELECT ... FROM [dbo].[People] AS [Extent1] ... becomes DELETE [Extent1] FROM [dbo].[People] AS [Extent1] ...
            var select = query.ToTraceString();
            var from = select.IndexOf("FROM ");
            var alias = select.IndexOf(" AS ", from) + 4;
            var sql = "DELETE " + select.Substring(alias, select.IndexOf(']', alias) + 1 - alias) + " " + select.Substring(from);

            return query.Context.ExecuteStoreCommand(sql);
        }
    }
}
