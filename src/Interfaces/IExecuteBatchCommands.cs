using System.Collections.Generic;
using System.Data.Common;

namespace EntityFrameworkETL.Interfaces
{
    /// <summary>
    /// Executes entity framework actions including updates, inserts, and deletes as SQL queries.
    /// Batches each command together underneath the 2100 parameter limit for SQL.
    /// </summary>
    public interface IExecuteBatchCommands
    {
        /// <summary>
        /// Runs the given commands on the destination database in parameter-limited batches.
        /// </summary>
        void Execute(IEnumerable<DbCommand> commands);
    }
}
