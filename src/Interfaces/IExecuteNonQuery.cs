/*
 * Contract for running one SQL text with parameters against a connection string.
 */
using System.Data.Common;

namespace EntityFrameworkETL.Interfaces
{
    public interface IExecuteNonQuery
    {
        void Execute(string connectionString, string sql, params DbParameter[] parameters);
    }
}
