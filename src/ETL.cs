/*
 * Copies rows of one entity type from a source to a destination database: the repository loads
 * matching source rows, BatchInserts slices them, each slice is turned into captured insert
 * commands, and the batch executor runs those on the destination connection.
 */
using EntityFrameworkETL.Interfaces;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace EntityFrameworkETL
{
    /// <summary>
    /// Implements a simple Extract Transform Load API using the DbContext API in EntityFramework.
    /// </summary>
    public class ETL
    {
        public ETL(Func<string, DbContext> constructor, string sourceConnection, string destinationConnection)
        {
            // Each context request calls the factory with the matching connection string, so every
            // repository operation gets a new context; the destination connection string is read
            // once here.
            this.Repository = new Repository(() => { return constructor.Invoke(sourceConnection); }, () => { return constructor.Invoke(destinationConnection); });
            this.ExecuteBatchCommands = new ExecuteBatchCommands(this.Repository.DestinationConnectionString(), new ExecuteNonQuery());
        }

        public ETL(Func<DbContext> sourceContextFunction, Func<DbContext> destinationContextFunction)
        {
            this.Repository = new Repository(sourceContextFunction, destinationContextFunction);
            this.ExecuteBatchCommands = new ExecuteBatchCommands(this.Repository.DestinationConnectionString(), new ExecuteNonQuery());
        }

        public ETL(IRepository repository, IExecuteBatchCommands executeBatchCommands)
        {
            this.Repository = repository;
            this.ExecuteBatchCommands = executeBatchCommands;
        }

        /// <summary>
        /// Loads all matching rows before inserting; with 250 rows and batchSize 100 the batches
        /// hold 100, 100 and 50, as the last pass shrinks batchSize to what remains.
        /// </summary>
        public void BatchInserts<T>(int batchSize, bool identityInsert, Func<IQueryable<T>, IQueryable<T>> query = null) where T : class
        {
            var results = Repository.SelectSource<T>(query).ToList();

            while (results.Count > 0)
            {
                if (results.Count < batchSize)
                {
                    batchSize = results.Count;
                }

                List<T> insertItems = results.Take(batchSize).ToList();
                results.RemoveRange(0, batchSize);

                // With identityInsert set, each INSERT is wrapped so explicit key values are kept.
                IEnumerable<System.Data.Common.DbCommand> commands = Repository.GetInsertCommands(insertItems, identityInsert);

                ExecuteBatchCommands.Execute(commands);
            }
        }

        public void DeleteAll<T>() where T : class
        {
            Repository.DeleteAll<T>();
        }

        public IRepository Repository { get; set; }

        /// <remarks>Execute commands on the destination database.</remarks>
        public IExecuteBatchCommands ExecuteBatchCommands { get; set; }
    }
}
