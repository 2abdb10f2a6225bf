/*
 * Checks reading a stored payment and recording the provider's processed-payment response on it,
 * using company databases built from StandIns.Payments. GetById is called both with a connection
 * string and with an open connection. Each HandleResponse call is followed by GetById to inspect
 * the updated row.
 */
using System;
using System.Data.SqlClient;
using Xunit;

namespace Zalvario.Meep.Connector.Tests
{
    public class PaymentTests : IClassFixture<StandIns>
    {
        private readonly StandIns standIns;

        public PaymentTests(StandIns standIns) => this.standIns = standIns;

        [Fact]
        public void GetById_ReadsStoredPaymentAndThrowsOnMissingId()
        {
            var connectionString = standIns.NewCompany(StandIns.Payments).ConnectionString;

            var payment = Payment.GetById(connectionString, 1);
            // Padded values such as 'VCH001  ' and 'VEND01 ' come back trimmed, and method 2 reads
            // as PaymentMethod.VCard.
            Assert.Equal((1, 7, 6, "VCH001", PaymentMethod.VCard, "PMT001", 1001), (payment.PmtRcdId, payment.PmtFileRcdId, payment.PmDocType, payment.VoucherNumber, payment.PaymentMethod, payment.DocumentNumber, payment.TransactionId));
            Assert.Equal((new DateTime(2026, 11, 30), 100m, "VEND01", "PRIMARY", 1, VcardStatus.Pending), (payment.PaymentDate, payment.PaymentAmount, payment.VendorId, payment.AddressCode, payment.VcardModel, payment.VcardStatus));
            // Status 0 reads as Pending, and the stored message 'ok  ' as ok.
            Assert.Equal((40m, 100m, 0m, new DateTime(2027, 1, 31), (RemoteVcardStatus)0, "ok"), (payment.VcardAmountUsed, payment.VcardAmountPaid, payment.VcardWriteOff, payment.VcardExpirationDate, payment.VcardRemoteStatus, payment.Message));

            using (var conx = new SqlConnection(connectionString))
            {
                conx.Open();
                Assert.Equal("PMT002", Payment.GetById(conx, 2).DocumentNumber);
                // A missing id throws a plain Exception naming the key column and value instead of
                // returning null.
                var error = Assert.Throws<Exception>(() => Payment.GetById(conx, 99));
                Assert.Equal("Invalid payment selected by column MEEP_PmtRcdId = 99", error.Message);
            }
        }

        [Fact]
        public void HandleResponse_RecordsVcardResultByAccountTypeAndReportsUnmatchedPayment()
        {
            var connectionString = standIns.NewCompany(StandIns.Payments).ConnectionString;
            using (var conx = new SqlConnection(connectionString))
            {
                conx.Open();
                AcomProcessedPaymentData.TryParse("3|pay.csv|5555|PMT001|2|75.25|2026-12-02|VEND01|2027-03-31", out var preFunded);
                // The 7 is the payment file id all Payments rows share; PMT001 picks payment 1 by
                // its document number.
                Assert.True(Payment.HandleResponse(conx, 7, VcardAccountType.PreFunded, preFunded, out var message), message);
                var payment = Payment.GetById(conx, 1);
                // The response replaces the transaction id, date and amount.
                Assert.Equal((PaymentMethod.VCard, 5555, new DateTime(2026, 12, 2), 75.25m), (payment.PaymentMethod, payment.TransactionId, payment.PaymentDate, payment.PaymentAmount));
                // For a pre-funded account the amount paid follows the response, 100 becoming
                // 75.25, and the expiry comes from the line, while the status stays Pending.
                Assert.Equal((VcardStatus.Pending, (int)VcardAccountType.PreFunded, new DateTime(2027, 3, 31), 75.25m), (payment.VcardStatus, payment.VcardModel, payment.VcardExpirationDate, payment.VcardAmountPaid));

                AcomProcessedPaymentData.TryParse("3|pay.csv|6666|PMT002|2|80|2026-12-02|VEND01|2027-03-31", out var credit);
                Assert.True(Payment.HandleResponse(conx, 7, VcardAccountType.Credit, credit, out message), message);
                payment = Payment.GetById(conx, 2);
                // For a credit account the amount changes to 80 but the amount paid stays at 100.
                Assert.Equal((80m, (int)VcardAccountType.Credit, 100m), (payment.PaymentAmount, payment.VcardModel, payment.VcardAmountPaid));

                AcomProcessedPaymentData.TryParse("3|pay.csv|7777|PMT404|2|80|2026-12-02|VEND01|2027-03-31", out var unmatched);
                // PMT404 matches no payment of file 7, so the update touches no row, and false is
                // returned with the row count in the message.
                Assert.False(Payment.HandleResponse(conx, 7, VcardAccountType.Credit, unmatched, out message));
                Assert.Equal("Unexpected response when updating payment:0 rows affected.", message);
            }
        }
    }
}
