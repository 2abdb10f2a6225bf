/*
 * Wraps the provider's HTTP API for one company. Each public call builds a path, Send issues a
 * blocking GET under AcomUrl and throws on a non-success status, and Get reads the body as JSON
 * into the contract type. GetFileAsStream instead writes the body to disk and reopens the saved
 * copy.
 */
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization.Json;

namespace Zalvario.Meep.Connector
{
    /// <summary>
    /// The provider's HTTP API under company.AcomUrl. A failed call throws.
    /// </summary>
    internal static class AcomConnector
    {
        public static string CardTransactions => "CardTransactions";

        /// <summary>
        /// One client is reused by every call, since HttpClient is meant to be shared across
        /// requests.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();

        public static List<AcomBankAccount> AllBankAccounts(CompanyConfiguration company)
        {
            return Get<List<AcomBankAccount>>(company, "bankaccounts");
        }

        public static List<AcomAvailableFile> GetAvailableFiles(CompanyConfiguration company, string fileType)
        {
            return Get<List<AcomAvailableFile>>(company, $"files/{fileType}");
        }

        /// <summary>
        /// Saves the file as localPath/fileName, creating the folder, and returns a stream over the
        /// saved copy.
        /// </summary>
        public static Stream GetFileAsStream(CompanyConfiguration company, string fileType, int fileId, string localPath, string fileName)
        {
            Directory.CreateDirectory(localPath);
            var filePath = Path.Combine(localPath, fileName);
            using (var content = Send(company, $"files/{fileType}/{fileId}"))
            using (var file = File.Create(filePath))
                content.CopyTo(file);
            // The download stream is already closed here; the caller owns this file stream and
            // must dispose it.
            return File.OpenRead(filePath);
        }

        private static T Get<T>(CompanyConfiguration company, string path)
        {
            using (var content = Send(company, path))
                return (T) new DataContractJsonSerializer(typeof(T)).ReadObject(content);
        }

        private static Stream Send(CompanyConfiguration company, string path)
        {
            // TrimEnd makes a base with or without a trailing slash give the same URL, and
            // GetResult blocks until the response arrives.
            var response = Client.GetAsync(company.AcomUrl.TrimEnd('/') + "/" + path).GetAwaiter().GetResult();
            response.EnsureSuccessStatusCode();
            return response.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
        }
    }
}
