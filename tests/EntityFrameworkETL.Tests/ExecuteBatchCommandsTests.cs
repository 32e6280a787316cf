/*
 * Tests of how ExecuteBatchCommands groups SqlCommands into texts for an IExecuteNonQuery. The
 * recorder here keeps every text and its parameters so the tests can inspect how they were split
 * and renamed, and it runs them only when it is given a connection string.
 */
using EntityFrameworkETL;
using EntityFrameworkETL.Interfaces;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using Xunit;

namespace EntityFrameworkETL.Tests
{
    /// <summary>Records what ExecuteBatchCommands hands on, then runs it where a connection string is given.</summary>
    public class RecordingExecuteNonQuery : IExecuteNonQuery
    {
        public List<(string Sql, DbParameter[] Parameters)> Calls { get; } = new List<(string Sql, DbParameter[] Parameters)>();

        public void Execute(string connectionString, string sql, params DbParameter[] parameters)
        {
            this.Calls.Add((sql, parameters));
            // With a null connection string nothing is executed, so batching can be tested without
            // any server.
            if (connectionString != null)
            {
                new ExecuteNonQuery().Execute(connectionString, sql, parameters);
            }
        }
    }

    public class ExecuteBatchCommandsTests
    {
        [Fact]
        public void SendsATextBeforeItWouldHoldMoreThan2000ParametersAndRenamesThem()
        {
            // There are 1001 commands with two parameters each, 2002 parameters in all.
            var commands = Enumerable.Range(0, 1001).Select(i =>
            {
                var command = new SqlCommand("INSERT [dbo].[People]([Id], [Name])\nVALUES (@0, @1)");
                command.Parameters.AddWithValue("@0", i);
                command.Parameters.AddWithValue("@1", "Person " + i);
                return command;
            }).ToList();
            var recorder = new RecordingExecuteNonQuery();

            new ExecuteBatchCommands(null, recorder).Execute(commands);

            Assert.Equal(2, recorder.Calls.Count);
            // The first text holds 1000 commands, 2000 parameters, renumbered across the batch as
            // @p0 to @p1999.
            Assert.Equal(Enumerable.Range(0, 2000).Select(i => "@p" + i), recorder.Calls[0].Parameters.Select(p => p.ParameterName));
            Assert.Contains("VALUES (@p1998, @p1999)", recorder.Calls[0].Sql);
            // The 1001st command starts a new text, and its parameters are numbered from @p0
            // again.
            Assert.Equal("INSERT [dbo].[People]([Id], [Name])\nVALUES (@p0, @p1)", recorder.Calls[1].Sql.Trim());
            Assert.Equal(new object[] { 1000, "Person 1000" }, recorder.Calls[1].Parameters.Select(p => p.Value));
        }

        [Fact]
        public void AnEmptyTextOpensNoConnection()
        {
            // This passes only if no exception is thrown, and SqlConnection rejects a malformed
            // connection string, so an empty text must return before any connection is created.
            new ExecuteNonQuery().Execute("not a connection string", "");
        }
    }
}
