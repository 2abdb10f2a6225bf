/*
 * Parses one pipe-delimited result line into a payment record: batch, file name, transaction id,
 * payment number, method, amount, payment date, vendor and card expiration date. TryParse returns
 * false when the line does not match the layout, and throws when a matched field cannot be
 * converted.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Zalvario.Meep.Connector
{
    internal class AcomProcessedPaymentData
    {
        public int BatchId { get; set; }
        public string OriginalFileName { get; set; }
        public int TransactionId { get; set; }
        public string PaymentNumber { get; set; }
        public AcomPaymentMethod Method { get; set; }
        public decimal Amount { get; set; }
        public DateTime PaymentDate { get; set; }
        public string VendorId { get; set; }
        public DateTime ExpirationDate { get; set; }

        public static bool TryParse(string dataLine, out AcomProcessedPaymentData data)
        {
            try
            {
                // Anchored only at the start, so anything after the expiration date is ignored.
                // Numeric fields use \d*, so an empty BatchId or TransactionId still matches and
                // then makes int.Parse throw; the method is a single digit.
                const string pattern = @"^(?<BatchId>\d*)\|(?<OriginalFileName>[^\|]*)\|(?<TransactionId>\d*)\|(?<PaymentNumber>[^\|]*)\|(?<PaymentMethod>\d)\|(?<Amount>\d*(\.\d*)?)\|(?<PaymentDate>\d{4}-\d\d-\d\d)\|(?<VendorId>[^\|]*)\|(?<ExpirationDate>\d{4}-\d\d-\d\d)";

                var match = Regex.Match(dataLine, pattern);
                if (match.Success)
                {
                    var expDateString = match.Groups["ExpirationDate"].Value;
                    var expDate = DateTime.ParseExact(expDateString, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    // A year-1 date (0001-01-01) is stored as 1900-01-01.
                    if (expDate == new DateTime(1, 1, 1))
                        expDate = new DateTime(1900, 1, 1);

                    data = new AcomProcessedPaymentData
                    {
                        BatchId = int.Parse(match.Groups["BatchId"].Value),
                        OriginalFileName = match.Groups["OriginalFileName"].Value,
                        TransactionId = int.Parse(match.Groups["TransactionId"].Value),
                        PaymentNumber = match.Groups["PaymentNumber"].Value,
                        Method = (AcomPaymentMethod) int.Parse(match.Groups["PaymentMethod"].Value),
                        Amount = decimal.Parse(match.Groups["Amount"].Value, CultureInfo.InvariantCulture),
                        PaymentDate = DateTime.ParseExact(match.Groups["PaymentDate"].Value, "yyyy-MM-dd", CultureInfo.InvariantCulture),
                        VendorId = match.Groups["VendorId"].Value,
                        ExpirationDate = expDate
                    };
                    return true;
                }
                data = null;
                return false;
            }
            catch (Exception e)  
            {
                // The exception is logged and rethrown, not turned into a false result.
                Console.WriteLine(e);
                throw;
            }
        }
    }
}
