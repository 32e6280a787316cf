/*
 * xUnit tests that run ETL against one server started in a static field, each test building its
 * own source and destination People tables through Program.CreateTable and then reading the rows
 * back through PeopleContext. The server keeps one in-memory database for each name for as long as
 * it runs, and every test shares that server, so each test uses database names of its own to keep
 * rows from leaking between tests. ETL is built either from a context factory plus two connection
 * strings or from two context factories.
 */
using EntityFrameworkETL;
using Example;
using System;
using System.Data.SqlClient;
using System.Linq;
using Xunit;

namespace EntityFrameworkETL.Tests
{
    /// <summary>ETL against the SQL Server stand-in, each test on databases of its own.</summary>
    public class ETLTests
    {
        /// <summary>
        /// Port 0 takes a free port. The static initializer runs once, so every test talks to the
        /// same server.
        /// </summary>
        private static readonly SqlServer.Server Server = StartServer();

        private static SqlServer.Server StartServer()
        {
            var server = new SqlServer.Server(0);
            // The task is discarded rather than awaited, because Serve loops forever and keeps
            // accepting connections for the rest of the test run.
            _ = server.Serve();
            return server;
        }

        private static Person[] People(params int[] ids)
        {
            return ids.Select(id => new Person { Id = id, Name = "Person " + id }).ToArray();
        }

        private static string ConnectionString(string database)
        {
            // The server ignores the user and password. Initial Catalog alone chooses which
            // in-memory database a connection reaches.
            return "Data Source=127.0.0.1," + Server.Port + ";Initial Catalog=" + database + ";User ID=sa;Password=stand-in";
        }

        /// <summary>A connection string to a new database holding a People table with those people.</summary>
        private static string Database(string name, string key, params Person[] people)
        {
            var connectionString = ConnectionString(name);
            Program.CreateTable(connectionString, key, people);
            return connectionString;
        }

        /// <summary>The people in a database, as "Id Name".</summary>
        private static string[] Rows(string connectionString)
        {
            using (var context = new PeopleContext(connectionString))
            {
                // ToList loads the entities first, so the "Id Name" strings are built in memory
                // instead of being translated to SQL.
                return context.People.OrderBy(p => p.Id).ToList().Select(p => p.Id + " " + p.Name).ToArray();
            }
        }

        [Fact]
        public void BatchInsertsCopiesTheRowsThatTheQueryKeeps()
        {
            var source = Database("CopySource", "Id int PRIMARY KEY", People(1, 2, 3, 4, 5));
            var etl = new ETL(connectionString => new PeopleContext(connectionString), source, ConnectionString("CopyDestination"));

            // after a failed caching, EF's later commands, such as this CREATE TABLE, still run
            Assert.Throws<InvalidOperationException>(() => etl.Repository.GetInsertCommands(People(1, 1), false));
            var destination = Database("CopyDestination", "Id int PRIMARY KEY");
            // The filter Id > 1 drops id 1 from ids 1 to 5, so the assertion expects ids 2 to 5 in
            // order.
            etl.BatchInserts<Person>(3, false, q => q.Where(p => p.Id > 1));

            Assert.Equal(new[] { "2 Person 2", "3 Person 3", "4 Person 4", "5 Person 5" }, Rows(destination));
        }

        [Fact]
        public void BatchInsertsWithIdentityInsertKeepsTheSourceIds()
        {
            var source = Database("IdentitySource", "Id int PRIMARY KEY", People(7, 12, 30));
            // The destination key is IDENTITY, so the equality at 482 depends on the source ids 7,
            // 12 and 30 being kept.
            var destination = Database("IdentityDestination", "Id int IDENTITY PRIMARY KEY");
            var recorder = new RecordingExecuteNonQuery();
            var repository = new Repository(() => new PeopleContext(source), () => new PeopleContext(destination));

            // The recorder wraps a real executor, so the commands still run on the destination
            // while their text is captured.
            new ETL(repository, new ExecuteBatchCommands(repository.DestinationConnectionString(), recorder)).BatchInserts<Person>(10, true);

            Assert.Equal(Rows(source), Rows(destination));
            // The server strips SET IDENTITY_INSERT before running SQL, so only the recorded text
            // shows that the statement was sent.
            Assert.StartsWith("SET IDENTITY_INSERT [dbo].[People] ON;", recorder.Calls[0].Sql);
        }

        [Fact]
        public void DeleteAllEmptiesTheDestinationOnly()
        {
            var source = Database("DeleteAllSource", "Id int PRIMARY KEY", People(1, 2));
            var destination = Database("DeleteAllDestination", "Id int PRIMARY KEY", People(1, 2, 3));

            new ETL(() => new PeopleContext(source), () => new PeopleContext(destination)).DeleteAll<Person>();

            Assert.Empty(Rows(destination));
            // The source still holds both of its rows, showing that DeleteAll touched only the
            // destination.
            Assert.Equal(2, Rows(source).Length);
        }

        [Fact]
        public void DeleteCommandsRemoveTheChosenRows()
        {
            var source = Database("DeleteSource", "Id int PRIMARY KEY");
            var etl = new ETL(connectionString => new PeopleContext(connectionString), source, ConnectionString("DeleteDestination"));
            // This fails the same way as at 465, before the destination table exists.
            Assert.Throws<InvalidOperationException>(() => etl.Repository.GetDeleteCommands(People(1, 1)));
            var destination = Database("DeleteDestination", "Id int PRIMARY KEY", People(1, 2, 3));

            // Id != 2 picks ids 1 and 3, so only id 2 should remain.
            var chosen = etl.Repository.SelectDestinationForDelete<Person>().Where(p => p.Id != 2);
            etl.ExecuteBatchCommands.Execute(etl.Repository.GetDeleteCommands(chosen));

            Assert.Equal(new[] { "2 Person 2" }, Rows(destination));
        }

        [Fact]
        public void CopyingIntoADestinationWithoutTheTableThrows()
        {
            var source = Database("MissingSource", "Id int PRIMARY KEY", People(1));
            var destination = ConnectionString("Missing");

            // "Missing" never got a table, so the server opens an empty database for that name and
            // the SQLite error comes back as a SqlException.
            var error = Assert.Throws<SqlException>(() => new ETL(connectionString => new PeopleContext(connectionString), source, destination).BatchInserts<Person>(10, false));

            Assert.Contains("no such table: People", error.Message);
        }
    }
}
