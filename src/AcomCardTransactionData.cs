using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Zalvario.Meep.Connector
{
    internal class AcomCardTransactionData
    {
        public int CardTransactionId { get; set; }
        public int TransactionId { get; set; }
        public DateTime PostedDateTime { get; set; }
        public decimal CardTransactionAmount { get; set; }

        /// <summary>
        /// The time of day of PostedDateTime on 1900-01-01, the form in which MEEP_OperationTime
        /// keeps a time.
        /// </summary>
        public DateTime GpPostedTime => new DateTime(1900, 1, 1).Add(PostedDateTime.TimeOfDay);

        /// <summary>
        /// Parses one pipe-separated line:
        /// CardTransactionId|TransactionId|PostedDateTime|CardTransactionAmount, the date as
        /// yyyy-MM-dd HH:mm:ss. A line that does not match (a header, a blank) returns false.
        /// </summary>
        public static bool TryParse(string dataLine, out AcomCardTransactionData data)
        {
            const string pattern = @"^(?<CardTransactionId>\d+)\|(?<TransactionId>\d+)\|(?<PostedDateTime>\d{4}-\d\d-\d\d \d\d:\d\d:\d\d)\|(?<Amount>\d+(\.\d*)?)$";

            var match = Regex.Match(dataLine, pattern);
            if (!match.Success)
            {
                data = null;
                return false;
            }

            data = new AcomCardTransactionData
            {
                CardTransactionId = int.Parse(match.Groups["CardTransactionId"].Value),
                TransactionId = int.Parse(match.Groups["TransactionId"].Value),
                PostedDateTime = DateTime.ParseExact(match.Groups["PostedDateTime"].Value, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                CardTransactionAmount = decimal.Parse(match.Groups["Amount"].Value, CultureInfo.InvariantCulture)
            };
            return true;
        }
    }
}
