using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using Stubs;

namespace Zalvario.Meep.Connector.Tests
{
    /// <summary>
    /// Starts the stand-ins once for a test class; each test makes its own company database.
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        /// <summary>
        /// Payment 1 (file 7, PMT001) is a VCard of 100 with 40 used; 2 and 3 are alike, with
        /// transactions 1001 to 1003.
        /// </summary>
        public const string Payments = @"insert into dbo.MEEP_Payment values
 (1, 7, 6, 'VCH001  ', 2, 'PMT001', 1001, '2026-11-30', 100, 'VEND01 ', 'PRIMARY', 1, 0, 40, 100, 0, '2027-01-31', 0, 'ok  ')
,(2, 7, 6, 'VCH002', 2, 'PMT002', 1002, '2026-11-30', 100, 'VEND01', 'PRIMARY', 1, 0, 40, 100, 0, '2027-01-31', 0, '')
,(3, 7, 6, 'VCH003', 2, 'PMT003', 1003, '2026-11-30', 100, 'VEND02', 'PRIMARY', 1, 0, 40, 100, 0, '2027-01-31', 0, '')
";

        public readonly SqlServerStub SqlServer = new SqlServerStub(0);
        private int companies;

        /// <summary>A new company database from Schema.sql and the given rows; its connection string.</summary>
        public string Company(string rows)
        {
            var name = "COMP" + Interlocked.Increment(ref companies);
            var connectionString = $"Data Source=127.0.0.1,{SqlServer.Port};Initial Catalog={name};User ID=sa;Password=any";
            Query(connectionString, File.ReadAllText("Schema.sql") + rows);
            return connectionString;
        }

        /// <summary>Every row of every result, its values joined by '|', the rows by ';'.</summary>
        public static string Query(string connectionString, string sql)
        {
            using (var conx = new SqlConnection(connectionString))
            using (var command = new SqlCommand(sql, conx))
            {
                conx.Open();
                using (var reader = command.ExecuteReader())
                {
                    var rows = new System.Collections.Generic.List<string>();
                    do
                        while (reader.Read())
                            rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
                    while (reader.NextResult());
                    return string.Join(";", rows);
                }
            }
        }

        public void Dispose() => SqlServer.Dispose();
    }
}
