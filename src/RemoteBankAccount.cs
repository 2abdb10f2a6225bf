/*
 * Refreshes the local copy of the bank accounts known to the remote service and pushes their card
 * settings into the checkbook setup table. Refresh loads company details, then on one open
 * connection and one reused command replaces the whole dbo.MEEP_RemoteBankAcc_MSTR contents in
 * batched inserts, and only after that updates the checkbooks from it, so checkbooks see the new
 * list. Failures come back as false with a message instead of an exception.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Text;

namespace Zalvario.Meep.Connector
{
    public class RemoteBankAccount
    {
        /// <summary>
        /// Each row binds four parameters, so a full batch of 500 uses 2000, below SQL Server's
        /// limit of 2100 parameters per request.
        /// </summary>
        public static int MaxAccountsPerQuery => 500;

        public string BankAccountName { get; set; }
        public string BankName { get; set; }
        public int BankAccountId { get; set; }


        public static bool Refresh(string connectionString, out string message)
        {
            try
            {
                var dbName = new SqlConnectionStringBuilder(connectionString).InitialCatalog;
                var company = new CompanyConfiguration {DatabaseName = dbName};
                company.GetCompanyDetails(connectionString, dbName);

                using (var conx = ConnectionFactory.GetConnection(connectionString))
                using (var command = conx.CreateCommand())
                {
                    conx.Open();

                    RebuildRemoteBankAccountsTable(company, command);

                    UpdateCheckbooks(command);
                }

                message = "";
                return true;
            }
            catch (Exception e)
            {
                message = e.Message;
                return false;
            }
        }
        /// <summary>
        /// Left join: a checkbook whose account id is no longer in the remote table has its id,
        /// account type and credit limit all reset to 0.
        /// </summary>
        private static void UpdateCheckbooks(SqlCommand command)
        {
            var query = @"update cb
   set MEEP_Bank_Account_Id = isnull (rb.MEEP_Bank_Account_Id, 0)
     , MEEP_VcardAccountType = ISNULL (rb.MEEP_VcardAccountType, 0)
	 , MEEP_VcardCreditLimit = ISNULL (rb.MEEP_VcardCreditLimit, 0)
from dbo.MEEP_ConfigCheckbook_SETP cb
left join dbo.MEEP_RemoteBankAcc_MSTR rb on rb.MEEP_Bank_Account_Id = cb.MEEP_Bank_Account_Id " + Environment.NewLine;

            command.CommandText = query;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Example with 1200 accounts: the first command deletes and inserts 500, the next two
        /// insert 500 and 200. The delete runs only with the first batch, and with no accounts the
        /// command is just the delete, so the table ends empty.
        /// </summary>
        private static void RebuildRemoteBankAccountsTable(CompanyConfiguration company, SqlCommand command)
        {
            var sqlQuery = InitializeSqlQuery(true, out var sep, out var count);

            foreach (var bankAccount in AcomConnector.AllBankAccounts(company))
            {
                // A full batch is sent and a fresh insert started; count restarts at 0, so names
                // like @acct1 are reused once FlushQuery has cleared the old parameters.
                if (count >= MaxAccountsPerQuery)
                {
                    FlushQuery(command, sqlQuery);
                    sqlQuery = InitializeSqlQuery(false, out sep, out count);
                }

                count++;
                sqlQuery.AppendLine(
                    $"{sep} ({bankAccount.bankId}, @acct{count}, @bank{count}, @AccountType{count}, @CreditLimit{count})");
                command.Parameters.AddWithValue($"@acct{count}", bankAccount.bankAccountName);
                command.Parameters.AddWithValue($"@bank{count}", bankAccount.bankName);
                command.Parameters.AddWithValue($"@AccountType{count}",
                    (int) ConvertVcardTypeFromAcom(bankAccount.cardProviderAccountType));
                command.Parameters.AddWithValue($"@CreditLimit{count}",
                    bankAccount.cardProviderCreditLimit.GetValueOrDefault());

                // After the first row, each further row is prefixed with a comma instead of
                // 'values'.
                sep = ", ";
            }

            if (count == 0)
                sqlQuery = new StringBuilder("delete from dbo.MEEP_RemoteBankAcc_MSTR");
            FlushQuery(command, sqlQuery);
        }

        private static StringBuilder InitializeSqlQuery(bool initial, out string sep, out int rowCount )
        {
            var sqlQuery = new StringBuilder();
            if (initial)
                sqlQuery.AppendLine("delete from dbo.MEEP_RemoteBankAcc_MSTR");
            sqlQuery.AppendLine(
                $"insert into dbo.MEEP_RemoteBankAcc_MSTR (MEEP_Bank_Account_Id, MEEP_Bank_Account_Name, MEEP_Bank_Name, MEEP_VcardAccountType, MEEP_VcardCreditLimit)");
            sep = "values ";
            rowCount = 0;
            return sqlQuery;
        }

        private static void FlushQuery(SqlCommand command, StringBuilder sqlQuery)
        {
            command.CommandText = sqlQuery.ToString();
            command.ExecuteNonQuery();
            // Clearing the parameters lets the same command be reused for the next batch and for
            // UpdateCheckbooks.
            command.Parameters.Clear();
        }

        public static VcardAccountType ConvertVcardTypeFromAcom(string accountType)
        {
            // A missing account type counts as Pre-Funded; any unrecognised text maps to None.
            switch (accountType ?? "Pre-Funded")
            {
                case "None":
                    return VcardAccountType.None;

                case "Pre-Funded":
                    return VcardAccountType.PreFunded;

                case "Credit":
                    return VcardAccountType.Credit;

                default:
                    return VcardAccountType.None;
            }
        }
    }
}
