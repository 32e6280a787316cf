using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity.Infrastructure.Interception;

namespace EntityFrameworkETL.Interfaces
{
    /// <summary>
    /// Records database commands, for preprocesses. Useful for identity insert operations.
    /// </summary>
    public interface ICachedCallInterceptor : IDbCommandInterceptor
    {
        /// <summary>
        /// Commands recorded by the interceptor for later execution.
        /// </summary>
        List<DbCommand> CachedCommands { get; set; }
    }
}
