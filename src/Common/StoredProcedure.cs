using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using MySqlConnector;

namespace veldania.med.vbecs.Common
{
    /// <summary>
    /// Calls the database's stored procedures. Callers hand in SqlParameters; each is passed on by
    /// name and value to the MariaDB procedure of the same name, through MySqlConnector.
    /// </summary>
    public class StoredProcedure
    {
        /// <summary>
        /// Set VBECS_CONNECTION_STRING to use another database than this machine's MariaDB.
        /// </summary>
        private static string ConnectionString =>
            Environment.GetEnvironmentVariable("VBECS_CONNECTION_STRING")
            ?? "Server=127.0.0.1;Port=3306;Database=dbo;User ID=vbecs;Password=vbecs";

        public static DataSet GetData(string name)
        {
            return GetData(name, new SqlParameter[0]);
        }

        /// <summary>
        /// One table per result set.
        /// </summary>
        public static DataSet GetData(string name, SqlParameter[] parms)
        {
            var dataSet = new DataSet();
            using (var connection = new MySqlConnection(ConnectionString))
            using (var command = new MySqlCommand(name, connection) { CommandType = CommandType.StoredProcedure })
            {
                foreach (var parm in parms)
                {
                    command.Parameters.AddWithValue(parm.ParameterName, parm.Value ?? DBNull.Value);
                }
                new MySqlDataAdapter(command).Fill(dataSet);
            }
            return dataSet;
        }

        public static DataTable GetDataTable(string name, SqlParameter[] parms)
        {
            return GetData(name, parms).Tables[0];
        }

        /// <summary>
        /// Calls names[i] once for each row of tables[i], with one parameter per column, all in one
        /// transaction. A failed call rolls everything back and is rethrown.
        /// </summary>
        /// <returns>The number of calls made.</returns>
        public int TransactionalGetValue(ArrayList names, ArrayList tables)
        {
            var calls = 0;
            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();
                using (var transaction = connection.BeginTransaction())
                {
                    try
                    {
                        for (var i = 0; i < names.Count; i++)
                        {
                            var table = (DataTable)tables[i];
                            foreach (DataRow row in table.Rows)
                            {
                                using (var command = new MySqlCommand((string)names[i], connection, transaction) { CommandType = CommandType.StoredProcedure })
                                {
                                    foreach (DataColumn column in table.Columns)
                                    {
                                        command.Parameters.AddWithValue("@" + column.ColumnName, row[column]);
                                    }
                                    command.ExecuteNonQuery();
                                    calls++;
                                }
                            }
                        }
                        transaction.Commit();
                    }
                    catch
                    {
                        transaction.Rollback();
                        throw;
                    }
                }
            }
            return calls;
        }
    }
}
