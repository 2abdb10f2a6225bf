using System.Data.SqlClient;

namespace Zalvario.Meep.Connector
{
    internal static class ConnectionFactory
    {
        /// <summary>
        /// A new connection, not yet opened: the callers open it themselves.
        /// </summary>
        public static SqlConnection GetConnection(string connectionString)
        {
            return new SqlConnection(connectionString);
        }
    }
}
