/*
 * Runs one SQL text with its parameters on a new SQL Server connection that is opened for this
 * call and disposed after it; an empty text sends nothing, which covers the final flush of an
 * empty batch.
 */
using EntityFrameworkETL.Interfaces;
using System;
using System.Data.Common;
using System.Data.SqlClient;

namespace EntityFrameworkETL
{
    public class ExecuteNonQuery : IExecuteNonQuery
    {
        public void Execute(string connectionString, string sql, params DbParameter[] parameters)
        {
            if (sql != String.Empty)
            {
                using (var connection = new SqlConnection(connectionString))
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.Parameters.AddRange(parameters);
                    connection.Open();
                    command.ExecuteNonQuery();
                    connection.Close();
                }
            }
        }
    }
}
