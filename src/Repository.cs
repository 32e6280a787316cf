/*
 * Works with short-lived contexts made by the two factories, one per call. Reads come back as
 * untracked lists. The insert and delete builders let a destination context run SaveChanges while
 * a globally registered interceptor captures each generated command and stops it, so the caller
 * gets the SQL without anything being written. DeleteAll alone writes directly.
 */
using EntityFramework.Extensions;
using EntityFrameworkETL.Interfaces;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure.Interception;
using System.Linq;

namespace EntityFrameworkETL
{
    /// <summary>
    /// Translates Entities from a source Db to a destination DbContext.
    /// Written to be DbContext specific, providing source and destination DbContexts.
    /// </summary>
    public class Repository : IRepository
    {
        public Repository(Func<DbContext> sourceContextFunction, Func<DbContext> destinationContextFunction)
        {
            this.SourceContextFunction = sourceContextFunction;
            this.DestinationContextFunction = destinationContextFunction;
        }

        public Func<DbContext> SourceContextFunction { get; set; }

        public Func<DbContext> DestinationContextFunction { get; set; }

        /// <remarks>If Func&lt;IQueryable&lt;T&gt;, IQueryable&lt;T&gt; is null, then all &lt;T&gt; are selected. Otherwise the query returns &lt;T&gt;</remarks>
        public IEnumerable<T> SelectSource<T>(Func<IQueryable<T>, IQueryable<T>> query) where T : class
        {
            using(var sourceContext = SourceContextFunction.Invoke())
            {
                // Untracked, since the entities are only read and later added to or attached by
                // another context.
                IQueryable<T> queryable = sourceContext.Set<T>().AsNoTracking();

                if(query != null)
                {
                    queryable = query.Invoke(queryable);
                }
                    
                // Materialized before the using block disposes the context; a lazy query would
                // fail once enumerated.
                return queryable.ToList();
            }
        }

        public IEnumerable<DbCommand> GetInsertCommands<T>(IEnumerable<T> items, bool identityInsert) where T : class
        {
            List<DbCommand> results = new List<DbCommand>();
            IDbCommandInterceptor cachingInterceptor;

            if (identityInsert)
            {
                // The callback closes over results, so each captured command lands in the list
                // returned below.
                cachingInterceptor = new EntityFrameworkETL.Interceptors.IdentityInsertCommandCacheInterceptor(x => { results.Add(x); });
            }
            else
            {
                cachingInterceptor = new EntityFrameworkETL.Interceptors.CommandCacheInterceptor(x => { results.Add(x); });
            }

            // DbInterception applies to the whole application domain: until removal, non-queries
            // from any context are captured and suppressed, not only this one's.
            DbInterception.Add(cachingInterceptor);
            try
            {
                using (var destinationContext = DestinationContextFunction.Invoke())
                {
                    // Add already marks each entity Added, so change detection is not needed, and
                    // turning it off avoids a scan on every Add.
                    destinationContext.Configuration.AutoDetectChangesEnabled = false;
                    foreach(T i in items)
                    {
                        destinationContext.Set<T>().Add(i);
                    }

                    // Nothing reaches the database here; the interceptor records and suppresses
                    // each INSERT.
                    destinationContext.SaveChanges();

                }
            }
            finally
            {
                // Removed in finally so that a failing SaveChanges does not leave later commands
                // being swallowed.
                DbInterception.Remove(cachingInterceptor);
            }

            return results;
        }
       
        /// <returns>The destination database connection string.</returns>
        public string DestinationConnectionString()
        {
            // A context is built only to read its connection string.
            using (var destinationContext = DestinationContextFunction.Invoke())
            {
                return destinationContext.Database.Connection.ConnectionString;
            }
        }

        public IEnumerable<DbCommand> GetDeleteCommands<T>(IEnumerable<T> items) where T : class
        {
            List<DbCommand> results = new List<DbCommand>();
            var cachingInterceptor = new EntityFrameworkETL.Interceptors.CommandCacheInterceptor(x => { results.Add(x); });

            DbInterception.Add(cachingInterceptor);
            try
            {
                using (var destinationContext = DestinationContextFunction.Invoke())
                {
                    destinationContext.Configuration.AutoDetectChangesEnabled = false;
                    foreach (T i in items)
                    {
                        // Attach then Remove marks the entity Deleted without loading it, so
                        // SaveChanges emits a DELETE keyed on its key values.
                        destinationContext.Set<T>().Attach(i);
                        destinationContext.Set<T>().Remove(i);
                    }

                    destinationContext.SaveChanges();
                }
            }
            finally
            {
                DbInterception.Remove(cachingInterceptor);
            }

            return results;
        }

        public IEnumerable<T> SelectDestinationForDelete<T>() where T : class
        {
            using(var destinationContext = DestinationContextFunction.Invoke())
            {
                return destinationContext.Set<T>().AsNoTracking().ToList();
            }        
        }

        public void DeleteAll<T>() where T : class
        {
            using (var destinationContext = DestinationContextFunction.Invoke())
            {
                // Runs at once through the extension's set-based Delete, outside any interceptor
                // and without loading rows.
                destinationContext.Set<T>().Delete();
            }
        }

        public bool IdentityInsert { get; set; }
    }
}
