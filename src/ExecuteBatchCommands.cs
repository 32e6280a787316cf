/*
 * Merges many single commands into a few SQL batches. Each command's text is appended to one
 * growing script, and its parameters are renamed @p0, @p1 and so on in batch order. The script
 * goes to the injected executor whenever the next command would push the batch past 2000
 * parameters, and once more at the end.
 */
using EntityFrameworkETL.Interfaces;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;

namespace EntityFrameworkETL
{
    /// <summary>
    /// Accepts a set of DbCommands. Builds a batch of queries underneath the sql limitation of 2100 parameters.
    /// Then calls a method provide an accepted sql query and listed parameters.
    /// </summary>
    public class ExecuteBatchCommands : IExecuteBatchCommands
    {
        public ExecuteBatchCommands(string connectionstring, IExecuteNonQuery executeNonQuery)
        {
            this.ConnectionString = connectionstring;
            this.ExecuteNonQuery = executeNonQuery; 
        }

        public string ConnectionString { get; set; }

        public IExecuteNonQuery ExecuteNonQuery { get; set; }

        public void Execute(IEnumerable<DbCommand> commands)
        {
            var batchQuery = new StringBuilder();
            var batchParameters = new List<DbParameter>();

            foreach(var item in commands)
            { 
                // Checked before adding, so a batch never exceeds 2000 parameters unless a single
                // command alone does.
                if (batchParameters.Count + item.Parameters.Count > 2000)
                {
                    ExecuteNonQuery.Execute(this.ConnectionString, batchQuery.ToString(), batchParameters.ToArray());
                    batchParameters.Clear();
                    batchQuery.Clear();
                }
                
                var sql = item.CommandText;
                // Copied first because the loop below removes parameters from item.Parameters,
                // which cannot change while it is enumerated.
                List<DbParameter> parameters = new List<DbParameter>();

                foreach (DbParameter p in item.Parameters)
                {
                    parameters.Add(p);
                }

                foreach (DbParameter p in parameters)
                {
                    // Numbered by batch position: if three parameters are already in the batch, @0
                    // becomes @p3.
                    var newReplacement = "@p" + batchParameters.Count.ToString();

                    sql = sql.Replace("(" + p.ParameterName, "(" + newReplacement);
                    sql = sql.Replace(p.ParameterName + ",", newReplacement + ",");
                    sql = sql.Replace(p.ParameterName + ")", newReplacement + ")");

                    p.ParameterName = newReplacement;
                    batchParameters.Add(p);
                    // Detached so the parameter can join the batch command's collection.
                    item.Parameters.Remove(p);
                }

                batchQuery.AppendLine(sql);
            }

            //flush the final execution
            ExecuteNonQuery.Execute(this.ConnectionString, batchQuery.ToString(), batchParameters.ToArray());
        }
    }
}
