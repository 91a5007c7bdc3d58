/*
 * Test helpers that run raw SQL against the same database the code under test uses, plus a base
 * class that empties it before each test. Test parallelization is turned off for the assembly
 * because every test shares and clears these tables.
 */
using System;
using System.Data;
using MySqlConnector;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace veldania.med.vbecs.Tests
{
    /// <summary>
    /// Direct SQL for seeding and reading the rows that the tests check. Values are passed as
    /// parameters @p0, @p1, ...
    /// </summary>
    internal static class Database
    {
        /// <summary>
        /// This must resolve to the same database as StoredProcedure's connection string, or seeded
        /// rows would be invisible to the code under test.
        /// </summary>
        private static string ConnectionString =>
            Environment.GetEnvironmentVariable("VBECS_CONNECTION_STRING")
            ?? "Server=127.0.0.1;Port=3306;Database=dbo;User ID=vbecs;Password=vbecs";

        public static DataTable Query(string sql, params object[] values)
        {
            using (var connection = new MySqlConnection(ConnectionString))
            using (var command = new MySqlCommand(sql, connection))
            {
                for (var i = 0; i < values.Length; i++)
                {
                    // Value i is bound as @pi, so SQL names the first value @p0. A null value is
                    // sent as a database null.
                    command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
                }
                var table = new DataTable();
                // Fill opens and closes the connection itself. A statement without a result set
                // just leaves the table empty, which lets Execute reuse Query.
                new MySqlDataAdapter(command).Fill(table);
                return table;
            }
        }

        public static void Execute(string sql, params object[] values)
        {
            Query(sql, values);
        }

        public static long Count(string sql, params object[] values)
        {
            // Reads the first column of the first row, as from SELECT COUNT(*); an empty result
            // throws.
            return Convert.ToInt64(Query(sql, values).Rows[0][0]);
        }
    }

    /// <summary>
    /// Every test starts from empty data tables and an inactive interface.
    /// </summary>
    public abstract class DatabaseTest
    {
        protected DatabaseTest()
        {
            // xUnit builds a new test class instance per test, so this delete runs before every
            // test.
            foreach (var table in new[] { "VbecsDivision", "VbecsUser", "Patient", "PatientLocation", "PatientTransfusionRequirement",
                                          "PatientSpecimen", "BloodUnit", "OrderableTest", "OrderedTest", "OrderedComponent", "OrderedUnit",
                                          "IssuedUnit", "BloodTestTypeMapping", "PendingBloodUnitTest", "PendingSpecimenTest", "VbecsLock", "MessageLog" })
            {
                Database.Execute("DELETE FROM " + table);
            }
            // InterfaceControl is not in the delete list and keeps its rows, so only the active
            // flag is reset.
            Database.Execute("UPDATE InterfaceControl SET InterfaceActiveIndicator = FALSE");
        }
    }
}
