using EntityFrameworkETL;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Linq;

namespace Example
{
    /// <summary>A person, mapped as EntityFrameworkETL needs: the database does not generate the key.</summary>
    public class Person
    {
        /// <summary>
        /// Without this, EF treats an int Id as database-generated, leaves it out of the INSERT and
        /// reads back a new value, so the source ids would not be copied.
        /// </summary>
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int Id { get; set; }

        public string Name { get; set; }
    }

    public class PeopleContext : DbContext
    {
        static PeopleContext()
        {
            // With no initializer, EF neither creates the database nor checks it against the
            // model; CreateTable makes the table by hand.
            Database.SetInitializer<PeopleContext>(null);
        }

        public PeopleContext(string connectionString) : base(connectionString)
        {
        }

        public DbSet<Person> People { get; set; }
    }

    public static class Program
    {
        /// <summary>Copies a few people from one database to another, keeping their ids, then deletes them there.</summary>
        /// <param name="args">The source's and the destination's connection strings.</param>
        public static void Main(string[] args)
        {
            CreateTable(args[0], "Id int PRIMARY KEY", new Person { Id = 7, Name = "Ada" }, new Person { Id = 12, Name = "Grace" }, new Person { Id = 30, Name = "Linus" });
            CreateTable(args[1], "Id int IDENTITY PRIMARY KEY");

            var etl = new ETL(connectionString => new PeopleContext(connectionString), args[0], args[1]);
            // identityInsert is needed because the destination key is IDENTITY; with it, ids 7, 12
            // and 30 arrive unchanged.
            etl.BatchInserts<Person>(2, identityInsert: true);

            using (var destination = new PeopleContext(args[1]))
            {
                foreach (var person in destination.People.OrderBy(p => p.Id))
                {
                    Console.WriteLine(person.Id + " " + person.Name);
                }
            }

            // Only the destination is emptied, so the line below prints 0 rows left.
            etl.DeleteAll<Person>();

            using (var destination = new PeopleContext(args[1]))
            {
                Console.WriteLine(destination.People.Count() + " rows left");
            }
        }

        /// <summary>Creates the People table with the given key column and adds the people to it.</summary>
        public static void CreateTable(string connectionString, string key, params Person[] people)
        {
            using (var context = new PeopleContext(connectionString))
            {
                context.Database.ExecuteSqlCommand("CREATE TABLE People (" + key + ", Name nvarchar(100))");
                context.People.AddRange(people);
                context.SaveChanges();
            }
        }
    }
}
