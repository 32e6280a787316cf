/*
 * Diverts EF non-query commands: while this is registered with DbInterception, every non-query an
 * EF context is about to run goes to the callback and never reaches the database, while reader and
 * scalar commands run untouched.
 */
using System;
using System.Data.Common;
using System.Data.Entity.Infrastructure.Interception;

namespace EntityFrameworkETL.Interceptors
{
    public class CommandCacheInterceptor : IDbCommandInterceptor
    {
        public CommandCacheInterceptor(Action<DbCommand> cacheCommand)
        {
            this.CacheCommand = cacheCommand;
        }

        public Action<DbCommand> CacheCommand { get; set; }

        public void NonQueryExecuted(DbCommand command, DbCommandInterceptionContext<int> interceptionContext)
        {
            
        }

        /// <summary>
        /// Reporting one affected row per command makes SaveChanges treat the insert or delete as
        /// succeeded; a zero count would be read as a concurrency failure.
        /// </summary>
        public void NonQueryExecuting(DbCommand command, DbCommandInterceptionContext<int> interceptionContext)
        {
            //cache it
            this.CacheCommand.Invoke(command);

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
