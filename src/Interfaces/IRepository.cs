/*
 * Contract for moving entities between a source and a destination context: reading source rows,
 * turning entities into captured insert or delete commands instead of running them, reading the
 * destination, and deleting every row of a type.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace EntityFrameworkETL.Interfaces
{
    /// <summary>
    /// A repository for EntityFramework entity transfer operations
    /// </summary>
    public interface IRepository
    {
        IEnumerable<T> SelectSource<T>(Func<IQueryable<T>, IQueryable<T>> query) where T : class;

        IEnumerable<DbCommand> GetInsertCommands<T>(IEnumerable<T> items, bool IdentityInsert) where T : class;

        string DestinationConnectionString();

        IEnumerable<DbCommand> GetDeleteCommands<T>(IEnumerable<T> items) where T : class;

        IEnumerable<T> SelectDestinationForDelete<T>() where T : class;

        void DeleteAll<T>() where T : class;
    }
}
