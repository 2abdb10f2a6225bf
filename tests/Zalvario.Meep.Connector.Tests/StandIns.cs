using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using Stubs;

namespace Zalvario.Meep.Connector.Tests
{
    public record Company(string Name, string ConnectionString, string Folder);

    /// <summary>
    /// Starts the stand-ins for a test class: the SQL Server stand-in, and a provider stand-in for
    /// each company database, which serves the company's own folder.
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
        private readonly List<AcomStub> providers = new List<AcomStub>();
        private readonly string root = Path.Combine(Path.GetTempPath(), "meep-tests-" + Guid.NewGuid());
        private int databases;

        public string ConnectionString(string database) =>
            $"Data Source=127.0.0.1,{SqlServer.Port};Initial Catalog={database};User ID=sa;Password=any";

        /// <summary>
        /// A new company database from Schema.sql and the given rows, with its settings row
        /// pointing at a new provider stand-in over an empty folder.
        /// </summary>
        public Company NewCompany(string rows, bool withSettings = true)
        {
            var name = "COMP" + Interlocked.Increment(ref databases);
            var folder = Path.Combine(root, name);
            Directory.CreateDirectory(Path.Combine(folder, AcomConnector.CardTransactions));
            var provider = new AcomStub(0, folder);
            lock (providers)
                providers.Add(provider);
            var settings = $"insert into dbo.MEEP_Config_SETP values ('http://127.0.0.1:{provider.Port}/', '{folder}/in')" + Environment.NewLine;
            Query(ConnectionString(name), File.ReadAllText("Schema.sql") + (withSettings ? settings : "") + rows);
            return new Company(name, ConnectionString(name), folder);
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
                    var rows = new List<string>();
                    do
                        while (reader.Read())
                            rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
                    while (reader.NextResult());
                    return string.Join(";", rows);
                }
            }
        }

        public void Dispose()
        {
            SqlServer.Dispose();
            providers.ForEach(provider => provider.Dispose());
            if (Directory.Exists(root))
                Directory.Delete(root, true);
        }
    }
}
