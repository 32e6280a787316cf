/*
 * Captures and suppresses EF non-query commands like the plain caching interceptor, but first
 * wraps any INSERT in SET IDENTITY_INSERT ON and OFF for its table, so the captured SQL can insert
 * explicit values into identity columns when it runs later.
 */
using System;
using System.Data.Common;
using System.Data.Entity.Infrastructure.Interception;
using System.Text;

namespace EntityFrameworkETL.Interceptors
{
    public class IdentityInsertCommandCacheInterceptor : IDbCommandInterceptor
    {
        public IdentityInsertCommandCacheInterceptor(Action<DbCommand> cacheCommands)
        {
            this.CacheCommands = cacheCommands;
        }

        public Action<DbCommand> CacheCommands { get; set; }

        public void NonQueryExecuted(DbCommand command, DbCommandInterceptionContext<int> interceptionContext)
        {

        }

        public void NonQueryExecuting(DbCommand command, DbCommandInterceptionContext<int> interceptionContext)
        {
            if (command.CommandText.StartsWith("INSERT"))
            {
                // The table name lies between the first space and the first parenthesis: for
                // "INSERT [dbo].[Orders]([Id], [Name])" the substring is " [dbo].[Orders]",
                // trimmed to "[dbo].[Orders]".
                var indexofspace = command.CommandText.IndexOf(" ");
                var indexofparenthesis = command.CommandText.IndexOf("(");
                var table = command.CommandText.Substring(indexofspace, indexofparenthesis - indexofspace).Trim();

                var sqlcommand = new StringBuilder();

                sqlcommand.AppendLine("SET IDENTITY_INSERT " + table + " ON;");

                sqlcommand.AppendLine(command.CommandText);

                sqlcommand.AppendLine("SET IDENTITY_INSERT " + table + " OFF;");

                // The command is changed in place, so the cached command already carries the
                // wrapping statements, and both travel in the same batch as the insert.
                command.CommandText = sqlcommand.ToString();
            }

            //cache it
            this.CacheCommands.Invoke(command);

            //throw it away
            interceptionContext.SuppressExecution();

            //respond to SaveChanges
            interceptionContext.Result = 1;
        }

        public void ReaderExecuted(DbCommand command, DbCommandInterceptionContext<DbDataReader> interceptionContext)
        {
        }

        public void ReaderExecuting(DbCommand command, DbCommandInterceptionContext<DbDataReader> interceptionContext)
        {
        }

        public void ScalarExecuted(DbCommand command, DbCommandInterceptionContext<object> interceptionContext)
        {
        }

        public void ScalarExecuting(DbCommand command, DbCommandInterceptionContext<object> interceptionContext)
        {
        }
    }
}
