/*
 * Helpers for the tests: IniChange edits the service's INI in place and restores it, and Db runs
 * parameterized SQL against the INI's connection string.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;

namespace IntegralAdjustPolicyService.Tests
{
    /// <summary>
    /// Changes keys of the INI file beside the test assembly and puts the file back when disposed.
    /// </summary>
    sealed class IniChange : IDisposable
    {
        static readonly string FilePath = Path.Combine(Configure.GetBaseDirectory(), Configure.ServiceName + ".ini");

        /// <summary>
        /// Captured once at construction, so Dispose undoes every Set made through this instance.
        /// </summary>
        readonly string original = File.ReadAllText(FilePath);

        public IniChange Set(string key, string value)
        {
            // Multiline makes ^ and $ match per line, so only a whole "key=..." line is replaced;
            // a key with no such line leaves the file unchanged.
            string text = Regex.Replace(File.ReadAllText(FilePath), "^" + key + "=.*$", key + "=" + value, RegexOptions.Multiline);

            File.WriteAllText(FilePath, text);

            return this;
        }

        public void Dispose()
        {
            File.WriteAllText(FilePath, original);
        }
    }

    /// <summary>
    /// Reads and writes the ERP database through SqlConnection, with the INI's connection string; values
    /// are passed as @p0, @p1, ...
    /// </summary>
    static class Db
    {
        /// <summary>
        /// Returns the affected-row count from ExecuteNonQuery.
        /// </summary>
        public static int Execute(string sql, params object[] values)
        {
            return Run(sql, values, comm => comm.ExecuteNonQuery());
        }

        public static object Scalar(string sql, params object[] values)
        {
            return Run(sql, values, comm => comm.ExecuteScalar());
        }

        /// <summary>
        /// SqlDataAdapter fills the table from the already opened connection.
        /// </summary>
        public static DataTable Table(string sql, params object[] values)
        {
            return Run(sql, values, comm =>
            {
                DataTable table = new DataTable();
                new SqlDataAdapter(comm).Fill(table);
                return table;
            });
        }

        static T Run<T>(string sql, object[] values, Func<SqlCommand, T> execute)
        {
            using (SqlConnection conn = new SqlConnection(Configure.ConfigData.ConnectionString))
            {
                SqlCommand comm = new SqlCommand(sql, conn);

                for (int i = 0; i < values.Length; i++)
                {
                    comm.Parameters.AddWithValue("@p" + i, values[i]);
                }

                conn.Open();

                // The result is produced inside the using block, before the connection is
                // disposed.
                return execute(comm);
            }
        }
    }
}
