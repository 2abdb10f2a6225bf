/*
 * Checks the parsing and helper code without a database. It covers the mapping of provider account
 * type names and the splitting of pipe-separated processed payment and card transaction lines into
 * typed fields. It checks that numbers and dates are read the same under any thread culture, and
 * tests the phone, file name and XML helpers in Utils. Each line parser returns false on its
 * file's header line.
 */
using System;
using System.Globalization;
using Xunit;

namespace Zalvario.Meep.Connector.Tests
{
    public class ParserTests
    {
        [Fact]
        public void ConvertVcardTypeFromAcom_MapsNamesAndDefaults()
        {
            // A missing type counts as Pre-Funded, while an unknown name such as Debit maps to
            // None.
            Assert.Equal(VcardAccountType.PreFunded, RemoteBankAccount.ConvertVcardTypeFromAcom(null));
            Assert.Equal(VcardAccountType.PreFunded, RemoteBankAccount.ConvertVcardTypeFromAcom("Pre-Funded"));
            Assert.Equal(VcardAccountType.Credit, RemoteBankAccount.ConvertVcardTypeFromAcom("Credit"));
            Assert.Equal(VcardAccountType.None, RemoteBankAccount.ConvertVcardTypeFromAcom("None"));
            Assert.Equal(VcardAccountType.None, RemoteBankAccount.ConvertVcardTypeFromAcom("Debit"));
        }

        [Fact]
        public void ProcessedPaymentLine_ParsesAndStoresEmptyExpiryAs1900()
        {
            // Fields in order are batch, file name, transaction, payment number, method (2 is
            // VCard), amount, payment date, vendor and expiry. The expiry 0001-01-01 is
            // DateTime.MinValue and is stored as 1900-01-01.
            Assert.True(AcomProcessedPaymentData.TryParse("7|pay.csv|1001|PMT0001|2|125.50|2026-12-01|V100|0001-01-01", out var data));
            Assert.Equal(7, data.BatchId);
            Assert.Equal("pay.csv", data.OriginalFileName);
            Assert.Equal(1001, data.TransactionId);
            Assert.Equal("PMT0001", data.PaymentNumber);
            Assert.Equal(AcomPaymentMethod.VCard, data.Method);
            Assert.Equal(125.50m, data.Amount);
            Assert.Equal(new DateTime(2026, 12, 1), data.PaymentDate);
            Assert.Equal("V100", data.VendorId);
            Assert.Equal(new DateTime(1900, 1, 1), data.ExpirationDate);

            // A header line fails to parse and leaves the out value null.
            Assert.False(AcomProcessedPaymentData.TryParse("BatchId|File|Trx|Number|Method|Amount|Date|Vendor|Exp", out data));
            Assert.Null(data);
        }

        [Fact]
        public void CardTransactionLine_ParsesWithTimeOnGpDateAndSkipsHeader()
        {
            Assert.True(AcomCardTransactionData.TryParse("5001|1001|2026-12-01 14:30:00|60.00", out var data));
            Assert.Equal(5001, data.CardTransactionId);
            Assert.Equal(1001, data.TransactionId);
            Assert.Equal(new DateTime(2026, 12, 1, 14, 30, 0), data.PostedDateTime);
            Assert.Equal(60m, data.CardTransactionAmount);
            // GpPostedTime keeps only the time of day, set on 1900-01-01.
            Assert.Equal(new DateTime(1900, 1, 1, 14, 30, 0), data.GpPostedTime);

            Assert.False(AcomCardTransactionData.TryParse("CardTransactionId|TransactionId|PostedDateTime|CardTransactionAmount", out data));
        }

        /// <summary>
        /// de-DE uses a comma as its decimal separator and th-TH the Thai Buddhist calendar by
        /// default, so parsing that followed the current culture would misread 125.50 or the year
        /// 2026.
        /// </summary>
        [Theory]
        [InlineData("de-DE")]
        [InlineData("th-TH")]
        public void Parsers_ReadFileAmountsAndDatesUnderAnyRegionalSettings(string culture)
        {
            var current = CultureInfo.CurrentCulture;
            // CurrentCulture is per thread; it is restored in finally so later tests on the thread
            // keep the original culture.
            CultureInfo.CurrentCulture = new CultureInfo(culture);
            try
            {
                Assert.True(AcomProcessedPaymentData.TryParse("7|pay.csv|1001|PMT0001|2|125.50|2026-12-01|V100|0001-01-01", out var payment));
                Assert.True(AcomCardTransactionData.TryParse("5001|1001|2026-12-01 14:30:00|60.25", out var operation));
                Assert.Equal((125.50m, new DateTime(2026, 12, 1)), (payment.Amount, payment.PaymentDate));
                Assert.Equal(new DateTime(2026, 12, 1, 14, 30, 0), operation.PostedDateTime);
            }
            finally
            {
                CultureInfo.CurrentCulture = current;
            }
        }

        [Fact]
        public void Utils_SplitsPhoneNamesFilesAndRoundTripsXml()
        {
            // The 14 digits split into a 10-digit phone and a 4-digit extension, with 0042 read as
            // 42.
            Assert.Equal("5551234567", Utils.PhonePart("55512345670042"));
            Assert.Equal("42", Utils.ExtensionPart("55512345670042"));
            // All zeros give empty strings for both parts rather than zeros.
            Assert.Equal("", Utils.PhonePart("00000000000000"));
            Assert.Equal("", Utils.ExtensionPart("00000000000000"));
            // ToFileName turns the slash, which cannot appear in a file name, into an underscore.
            Assert.Equal("a_b", "a/b".ToFileName());

            var account = new RemoteBankAccount { BankAccountId = 7, BankAccountName = "Main", BankName = "Crédit Bank" };
            // Round trip through the XML helpers, including a non-ASCII character in the bank
            // name.
            var copy = account.ToXElement<RemoteBankAccount>().FromXElement<RemoteBankAccount>();
            Assert.Equal((7, "Main", "Crédit Bank"), (copy.BankAccountId, copy.BankAccountName, copy.BankName));
        }
    }
}
