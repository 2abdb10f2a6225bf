/*
 * Imports card transaction files from the remote service and applies them to card payments. For
 * each file, ProcessFile parses every line, stores each parsed transaction as an operation row
 * tagged with the file name, then adds the file's per-payment totals to the matching payments and
 * sets their status. Files come either from the remote list of available files or from the
 * company's retry folder, and the public entry points work per company database. Errors reach
 * callers as a false result with a message, except in ProcessAllPendingFiles, which throws.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;

namespace Zalvario.Meep.Connector
{
    public class VcardOperation
    {
        /// <summary>
        /// Stops at the first company whose processing returns a non-empty message, by throwing it.
        /// </summary>
        public static void ProcessAllPendingFiles(string connectionString)
        {
            foreach (var company in CompanyConfiguration.GetCompanies(connectionString).ToList())
            {
                ProcessPendingFiles(connectionString, company, out var message);
                if (!string.IsNullOrEmpty(message))
                    throw new Exception(message);
            }
        }

        public static bool ProcessPendingFiles(string connectionString, string dbName, out string message)
        {
            // Points the connection at the given company database before details are loaded and
            // files processed.
            connectionString = new SqlConnectionStringBuilder(connectionString) { InitialCatalog = dbName }.ToString();
            var company = new CompanyConfiguration { DatabaseName = dbName };
            company.GetCompanyDetails(connectionString, dbName);

            if (!ProcessPendingFiles(connectionString, company, out message))
                return false;

            // Retry files are processed only after all pending files succeed.
            return ProcessRetryFiles(connectionString, company, out message);
        }

        internal static bool ProcessPendingFiles(string connectionString, CompanyConfiguration company, out string message)
        {
            try
            {
                message = null;
                foreach (var acomFile in AcomConnector.GetAvailableFiles(company, AcomConnector.CardTransactions))
                {
                    // The name carries file id, bank id and a timestamp whose hour uses the
                    // 12-hour 'hh' format; it is also the tag ApplyOperations groups by.
                    var fileName = $"CardTransactions_{acomFile.fileId}_{acomFile.bankId}_{DateTime.Now:yyyyMMddhhmmss}.txt";

                    using (var fileStream = AcomConnector.GetFileAsStream(company, AcomConnector.CardTransactions, acomFile.fileId, company.InPathVcardOperations, fileName))
                    {
                        ProcessFile(connectionString, company, fileStream, fileName);
                    }
                }

                // message is set only in the catch, so a completed loop returns true; the first
                // exception ends the loop and leaves later files unprocessed.
                return string.IsNullOrWhiteSpace(message);
            }
            catch (Exception e)
            {
                message = e.Message;
                return false;
            }
        }
        internal static bool ProcessRetryFiles(string connectionString, CompanyConfiguration company, out string message)
        {
            try
            {
                message = null;
                foreach (var fileName in company.GetRetryFiles(company.InPathVcardOperations))
                {
                    using (var fileStream = new FileStream(fileName, FileMode.Open))
                    {
                        // Only the base name, without the folder, is stored as the operation tag.
                        ProcessFile(connectionString, company, fileStream, Path.GetFileName(fileName));
                    }
                }

                return string.IsNullOrWhiteSpace(message);
            }
            catch (Exception e)
            {
                message = e.Message;
                return false;
            }
        }

        internal static bool ImportPendingOperations(string connectionString, CompanyConfiguration company, int fileId, int bankId, out string message)
        {
            var fileName = $"CardTransactions_{fileId}_{bankId}_{DateTime.Now:yyyyMMddhhmmss}.txt";

            try
            {
                // The stream is not wrapped in a using here; ProcessFile's StreamReader disposes
                // it.
                var stream = AcomConnector.GetFileAsStream(company, AcomConnector.CardTransactions, fileId, company.InPathVcardOperations, fileName);
                ProcessFile(connectionString, company, stream, fileName);
                message = "";
                return true;
            }
            catch (Exception e)
            {
                message = e.Message;
                return false;
            }
        }

        private static void ProcessFile(string connectionString, CompanyConfiguration company, Stream stream, string fileName)
        {
            using (var conx = ConnectionFactory.GetConnection(connectionString))
            using (StreamReader sr = new StreamReader(stream))
            {
                conx.Open();
                // Switches to the company database even if the connection string named another
                // catalog.
                conx.ChangeDatabase(company.DatabaseName);
                while (!sr.EndOfStream)
                {
                    String line = sr.ReadLine();
                    // Lines that do not parse are skipped; each SaveOperation runs in its own
                    // transaction, so an error on one line leaves earlier lines saved and
                    // ApplyOperations is not reached.
                    if (AcomCardTransactionData.TryParse(line, out var data))
                        SaveOperation(conx, data, fileName);

                }
                // Runs once after all lines are saved, because it sums every operation stored
                // under this file name.
                ApplyOperations(conx, fileName);
            }
        }

        /// <summary>
        /// Takes the next number for key 'VCCOperation' from ME_RecordNumbering; the first time, it
        /// uses 1 and stores 2. It then inserts one operation row for each payment with a matching
        /// TransactionId, or none if no payment matches. On error the transaction is rolled back
        /// and the message, returned as a result row, is thrown.
        /// </summary>
        private static void SaveOperation(SqlConnection conx, AcomCardTransactionData data, string fileName)
        {
            var query = 
@"BEGIN TRANSACTION
BEGIN TRY
  declare @VcardOpRcdId int
  update dbo.ME_RecordNumbering set @VcardOpRcdId = ME_RecordId, ME_RecordId = ME_RecordId+1
  where ME_NumberingKey = 'VCCOperation'
  if @VcardOpRcdId is null
  begin
    set @VcardOpRcdId = 1
    INSERT INTO dbo.ME_RecordNumbering (ME_NumberingKey ,ME_RecordId) VALUES ('VCCOperation', 2)
  end

  INSERT INTO dbo.MEEP_VcardOperation
           ( MEEP_VcardOpRcdId, MEEP_PmtRcdId, MEEP_OperationTrxId, MEEP_OperationDate, MEEP_OperationTime
           , MEEP_OperationAmount, MEEP_VcardOpFileName)
  SELECT @VcardOpRcdId, MEEP_PmtRcdId, @OperationTrxId, @OperationDate, @OperationTime, @OperationAmount, @VcardOpFileName
  from dbo.MEEP_Payment pmt 
  where pmt.MEEP_TransactionId = @TransactionId
  COMMIT TRANSACTION
  select ''
END TRY
BEGIN CATCH
    ROLLBACK TRANSACTION
    select ERROR_MESSAGE()
END CATCH
";

            // Reopens the connection if the caller passed a closed one.
            if (conx.State != System.Data.ConnectionState.Open)
                conx.Open();

            using (var command = conx.CreateCommand())
            {
                command.CommandText = query;
                command.Parameters.AddWithValue("@OperationTrxId", data.CardTransactionId);
                command.Parameters.AddWithValue("@TransactionId", data.TransactionId);
                command.Parameters.AddWithValue("@OperationDate", data.PostedDateTime.Date);
                command.Parameters.AddWithValue("@OperationTime", data.GpPostedTime);
                command.Parameters.AddWithValue("@OperationAmount", data.CardTransactionAmount);
                command.Parameters.AddWithValue("@VcardOpFileName", fileName);

                // The batch returns '' after a commit and the SQL error text after a rollback.
                var error = (string) command.ExecuteScalar();
                if (!string.IsNullOrEmpty(error))
                    throw new Exception(error);
            }
        }

        /// <summary>
        /// Each payment's amount used grows by the sum of this file's operations for it. Example
        /// with payment 100, used 30, write-off 0: operations of 70 give 100 and CommitSucceed, 50
        /// give 80 and CommitPartiallySucceed, and 80 give 110, which fails the where clause, so
        /// that payment is left unchanged. Every operation row under this file name is summed on
        /// each run.
        /// </summary>
        private static void ApplyOperations(SqlConnection conx, string fileName)
        {
            var query =
@"update pmt 
  set MEEP_VcardAmountUsed = pmt.MEEP_VcardAmountUsed + op.OperationsAmount
    , MEEP_VcardStatus = case when (pmt.MEEP_VcardAmountUsed + op.OperationsAmount + pmt.MEEP_VcardWriteOff) >= pmt.MEEP_PaymentAmount
	                          then " + ((short) VcardStatus.CommitSucceed) + Environment.NewLine +
"\t\t\t\t\t\t\t  else " + ((short) VcardStatus.CommitPartiallySucceed) + " end" + Environment.NewLine +
@"from dbo.MEEP_Payment pmt
join (select MEEP_PmtRcdId, OperationsAmount = sum(MEEP_OperationAmount)
      from dbo.MEEP_VcardOperation 
      where MEEP_VcardOpFileName = @VcardOpFileName
      group by MEEP_PmtRcdId
     ) op on op.MEEP_PmtRcdId = pmt.MEEP_PmtRcdId
where (pmt.MEEP_VcardAmountUsed + op.OperationsAmount + pmt.MEEP_VcardWriteOff) <= pmt.MEEP_PaymentAmount" + Environment.NewLine;

            if (conx.State != System.Data.ConnectionState.Open)
                conx.Open();

            using (var command = conx.CreateCommand())
            {
                command.CommandText = query;
                command.Parameters.AddWithValue("@VcardOpFileName", fileName);

                command.ExecuteNonQuery();
            }
        }
    }
}
