/*
 * Maps rows of dbo.MEEP_Payment to Payment objects and writes bank responses back to them.
 * HandleResponse turns a parsed response into an update keyed by file id and document number,
 * adding card columns only for card payments, and reports success only when exactly one row
 * changes. The Get methods run SqlSelection filtered on one column and build a Payment from the
 * first row; SqlSelection's aliases match the names the reader constructor reads.
 */
using System;
using System.Data.SqlClient;

namespace Zalvario.Meep.Connector
{
    internal class Payment
    {
        public int PmtRcdId { get; set; }
        public int PmtFileRcdId { get; set; }
        public int PmDocType { get; set; }
        public string VoucherNumber { get; set; }
        public PaymentMethod PaymentMethod { get; set; }
        public string DocumentNumber { get; set; }
        public int TransactionId { get; set; }
        public DateTime PaymentDate { get; set; }
        public decimal PaymentAmount { get; set; }
        public string VendorId { get; set; }
        public string AddressCode { get; set; }
        public int VcardModel { get; set; }
        public VcardStatus VcardStatus { get; set; }
        public decimal VcardAmountUsed { get; set; }
        public decimal VcardAmountPaid { get; set; }
        public decimal VcardWriteOff { get; set; }
        public DateTime VcardExpirationDate { get; set; }
        public RemoteVcardStatus VcardRemoteStatus { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Column aliases here must equal the names read in the Payment(SqlDataReader) constructor;
        /// Get appends its own where clause after the trailing newline.
        /// </summary>
        private static readonly string SqlSelection = 
            "select PmtRcdId = MEEP_PmtRcdId, PmtFileRcdId = MEEP_PmtFileRcdId, PmDocType = DOCTYPE," + Environment.NewLine +
            "VoucherNumber = VCHRNMBR, PaymentMethod = MEEP_PaymentMethod, DocumentNumber = DOCNUMBR," + Environment.NewLine +
            "TransactionId = MEEP_TransactionId, PaymentDate = MEEP_PaymentDate, PaymentAmount = MEEP_PaymentAmount," + Environment.NewLine +
            "VendorId = VENDORID, AddressCode = ADRSCODE, VcardModel = MEEP_VcardModel, VcardStatus = MEEP_VcardStatus, " + Environment.NewLine +
            "VcardAmountUsed = MEEP_VcardAmountUsed, VcardAmountPaid = MEEP_VcardAmountPaid, VcardWriteOff = MEEP_VcardWriteOff, " + Environment.NewLine +
            "VcardExpirationDate = MEEP_VcardExpDate, VcardRemoteStatus = MEEP_VcardRemoteStatus, [Message] = MEEP_Message" + Environment.NewLine +
            "from dbo.MEEP_Payment" + Environment.NewLine;

        /// <summary>
        /// Returns true only when exactly one payment row was updated; otherwise errorMessage holds
        /// the row count or the exception message. An unknown response method throws from
        /// ConvertPaymentMethodFromAcom before the try block, so that exception reaches the caller.
        /// </summary>
        public static bool HandleResponse(SqlConnection conx, int fileId, VcardAccountType vcardAccountType, AcomProcessedPaymentData response, out string errorMessage)
        {
            var query =
@"update dbo.MEEP_Payment
    set MEEP_PaymentMethod = @PaymentMethod
      , MEEP_TransactionId = @TransactionId
      , MEEP_PaymentDate = @PaymentDate
      , MEEP_PaymentAmount = @PaymentAmount
" ;

            var paymentMethod = ConvertPaymentMethodFromAcom(response.Method);

            if (paymentMethod == PaymentMethod.VCard)
            {
                // Card payments also get status Pending, the account type as model, and the
                // response expiration date.
                query += @"      , MEEP_VcardStatus = @VcardStatus
      , MEEP_VcardModel = @VcardModel
      , MEEP_VcardExpDate = @VcardExpDate" + Environment.NewLine;

                // For a pre-funded account the amount paid is set to the full response amount,
                // reusing @PaymentAmount.
                if (vcardAccountType == VcardAccountType.PreFunded)
                    query += "      , MEEP_VcardAmountPaid = @PaymentAmount" + Environment.NewLine;
            }

            // The filter is the file id plus DOCNUMBR matching the response payment number; the
            // trailing SELECT @@ROWCOUNT makes ExecuteScalar return the number of updated rows.
            query +=
@" WHERE MEEP_PmtFileRcdId = @fileId
   and DOCNUMBR = @PaymentNumber
 SELECT @@ROWCOUNT
";
            try
            {
                using (var command = conx.CreateCommand())
                {
                    command.CommandText = query;
                    command.Parameters.AddWithValue("@PaymentMethod", (int)paymentMethod);
                    command.Parameters.AddWithValue("@TransactionId",  response.TransactionId);
                    command.Parameters.AddWithValue("@PaymentDate",  response.PaymentDate);
                    command.Parameters.AddWithValue("@PaymentAmount", response.Amount);
                    command.Parameters.AddWithValue("@fileId", fileId);
                    command.Parameters.AddWithValue("@PaymentNumber", response.PaymentNumber);
                    // The card parameters are added in every case; only the card branch above
                    // references them.
                    command.Parameters.AddWithValue("@VcardStatus", (int)VcardStatus.Pending);
                    command.Parameters.AddWithValue("@VcardModel", (int)vcardAccountType);
                    command.Parameters.AddWithValue("@VcardExpDate", response.ExpirationDate);
                    var rowsAffected = (int)command.ExecuteScalar();
                    // Zero rows means no payment with that document number in the file, two or
                    // more means duplicates; both are reported as failure.
                    if (rowsAffected != 1)
                    {
                        errorMessage = $"Unexpected response when updating payment:{rowsAffected} rows affected.";
                        return false;
                    }

                    errorMessage = "";
                    return true;
                }
            }
            catch (Exception e)
            {
                errorMessage = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Maps the bank's method codes one-to-one onto local PaymentMethod values; any other value
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        private static PaymentMethod ConvertPaymentMethodFromAcom(AcomPaymentMethod method)
        {
            PaymentMethod paymentMethod;

            switch (method)
            {
                case AcomPaymentMethod.Check:
                    paymentMethod = PaymentMethod.Check;
                    break;

                case AcomPaymentMethod.Eft:
                    paymentMethod = PaymentMethod.Eft;
                    break;

                case AcomPaymentMethod.VCard:
                    paymentMethod = PaymentMethod.VCard;
                    break;

                default:
                   throw new ArgumentOutOfRangeException();
            }

            return paymentMethod;
        }

        /// <summary>
        /// Opens and disposes its own connection, while the overload below uses a connection the
        /// caller has opened.
        /// </summary>
        public static Payment GetById(string connectionString, int pmtRcdId)
        {
            using (var sqlConnection = ConnectionFactory.GetConnection(connectionString))
            {
                sqlConnection.Open();
                return Get(sqlConnection, "MEEP_PmtRcdId", pmtRcdId);
            }
        }

        public static Payment GetById(SqlConnection sqlConx, int pmtRcdId)
        {
            return Get(sqlConx, "MEEP_PmtRcdId", pmtRcdId);
        }

        /// <summary>
        /// column is placed into the SQL text as given, so it must name a real column of
        /// dbo.MEEP_Payment; only value is bound as a parameter. With several matching rows only
        /// the first is returned; with none an exception names the column and value.
        /// </summary>
        public static Payment Get(SqlConnection sqlConnection, string column, object value)
        {
            var query = SqlSelection +
"where " + column + " = @value" + Environment.NewLine;

            using (var command = sqlConnection.CreateCommand())
            {
                command.CommandText = query;
                command.Parameters.AddWithValue("@value", value);
                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        Payment newPayment = new Payment(reader);
                        reader.Close();
                        return newPayment;
                    }

                    reader.Close();
                    throw new Exception( $"Invalid payment selected by column {column} = {value}");
                }
            }
        }

        /// <summary>
        /// Reads by the aliases from SqlSelection; smallint columns are unboxed as short before
        /// enum or int conversion, and strings are trimmed. A NULL in any column makes its cast
        /// throw InvalidCastException.
        /// </summary>
        public Payment(SqlDataReader reader)
        {
            PmtRcdId = (int) reader["PmtRcdId"];
            PmtFileRcdId = (int) reader["PmtFileRcdId"];
            PmDocType = (short) reader["PmDocType"];
            VoucherNumber = ((string) reader["VoucherNumber"]).Trim();
            this.PaymentMethod = (PaymentMethod) (short) reader["PaymentMethod"];
            DocumentNumber = ((string) reader["DocumentNumber"]).Trim();
            TransactionId = (int) reader["TransactionId"];
            PaymentDate = (DateTime) reader["PaymentDate"];
            PaymentAmount = (decimal) reader["PaymentAmount"];
            VendorId = ((string) reader["VendorId"]).Trim();
            AddressCode = ((string) reader["AddressCode"]).Trim();
            VcardModel = (short) reader["VcardModel"];
            this.VcardStatus = (VcardStatus) (short) reader["VcardStatus"];
            VcardAmountUsed = (decimal) reader["VcardAmountUsed"];
            VcardAmountPaid = (decimal) reader["VcardAmountPaid"];
            VcardWriteOff = (decimal) reader["VcardWriteOff"];
            VcardExpirationDate = (DateTime) reader["VcardExpirationDate"];
            VcardRemoteStatus = (RemoteVcardStatus) (short) reader["VcardRemoteStatus"];
            Message = ((string) reader["Message"]).Trim();
        }
    }
}
