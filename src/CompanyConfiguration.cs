using System;
using System.Collections.Generic;
using System.IO;

namespace Zalvario.Meep.Connector
{
    /// <summary>
    /// One company database where the product is installed, with its settings row from
    /// dbo.MEEP_Config_SETP.
    /// </summary>
    internal class CompanyConfiguration
    {
        public string DatabaseName { get; set; }
        public string AcomUrl { get; set; }
        public string InPathVcardOperations { get; set; }

        public void GetCompanyDetails(string connectionString, string dbName)
        {
            using (var conx = ConnectionFactory.GetConnection(connectionString))
            using (var command = conx.CreateCommand())
            {
                conx.Open();
                conx.ChangeDatabase(dbName);
                command.CommandText = "select MEEP_AcomUrl, MEEP_InPathVcardOperations from dbo.MEEP_Config_SETP";
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                        throw new Exception($"Invalid company {dbName}: no settings in dbo.MEEP_Config_SETP");
                    AcomUrl = reader.GetString(0).Trim();
                    InPathVcardOperations = reader.GetString(1).Trim();
                }
            }
        }

        /// <summary>
        /// The companies that dbo.DB_Upgrade of the system database lists for this product, each
        /// with its details loaded. A company without settings throws.
        /// </summary>
        public static IEnumerable<CompanyConfiguration> GetCompanies(string connectionString)
        {
            var companies = new List<CompanyConfiguration>();
            using (var conx = ConnectionFactory.GetConnection(connectionString))
            using (var command = conx.CreateCommand())
            {
                conx.Open();
                command.CommandText = "select db_name from dbo.DB_Upgrade where PRODID = @ProductId";
                command.Parameters.AddWithValue("@ProductId", Utils.MeepDictionary);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        companies.Add(new CompanyConfiguration { DatabaseName = reader.GetString(0).Trim() });
                }
            }

            foreach (var company in companies)
                company.GetCompanyDetails(connectionString, company.DatabaseName);
            return companies;
        }

        /// <summary>
        /// Moves each file of path's Retry subfolder up into path, replacing a file of that name,
        /// and returns their new full paths, so that each file is retried once.
        /// </summary>
        public IEnumerable<string> GetRetryFiles(string path)
        {
            var retryPath = Path.Combine(path, "Retry");
            var files = new List<string>();
            if (!Directory.Exists(retryPath))
                return files;

            foreach (var retryFile in Directory.GetFiles(retryPath))
            {
                var fileName = Path.Combine(path, Path.GetFileName(retryFile));
                File.Delete(fileName);
                File.Move(retryFile, fileName);
                files.Add(fileName);
            }
            return files;
        }
    }
}
