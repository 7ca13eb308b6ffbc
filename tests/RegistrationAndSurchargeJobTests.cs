/*
 * Covers the registration bonus and the credit card surcharge through Transaction, reading results
 * with Scalar against cards, trx_header, trx_lines and TrxPayments. The verification test swaps in
 * a changed copy of the data folder through an environment variable and calls Example.Use again in
 * finally. The surcharge test saves an order and its surcharge line in one committed SQL
 * transaction.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Meldavel.Core.Utilities;
using Xunit;

namespace Meldavel.Fennetix.Transaction.Tests
{
    /// <summary>A new customer's registration bonus on the card 9402 of Liv (customer 9401), and a card payment's surcharge line on a saved order.</summary>
    public class RegistrationAndSurchargeJobTests
    {
        private readonly Utilities utilities;

        public RegistrationAndSurchargeJobTests()
        {
            Example.Use();
            utilities = new Utilities(Example.Site1);
        }

        private object Scalar(string query, int id)
        {
            // Every query must name its parameter @id, whatever table it reads.
            return utilities.executeScalar(query, new SqlParameter("@id", id));
        }

        [Fact]
        public void TheRegistrationBonusLoadsItsProductOnTheCardInASalePaidInCash()
        {
            decimal credits = (decimal)Scalar("select credits from cards where card_id = @id", 9402);
            Transaction trx = new Transaction(utilities);
            trx.LoadRegistrationBonus(9401, 9402, null, "00155D009401");
            // The bonus adds 10 credits to card 9402 through a closed sale of product 312, paid
            // with payment mode 1.
            Assert.Equal(credits + 10, (decimal)Scalar("select credits from cards where card_id = @id", 9402));
            Assert.Equal(new object[] { "CLOSED", 312, 1 }, new[] { Scalar("select Status from trx_header where TrxId = @id", trx.Trx_id),
                Scalar("select product_id from trx_lines where TrxId = @id", trx.Trx_id), Scalar("select PaymentModeId from TrxPayments where TrxId = @id", trx.Trx_id) });
        }

        [Fact]
        public void WithTheBonusOnVerificationTheCardGainsNothingAndAVerificationRecordIsWritten()
        {
            // Each run gets its own folder holding a copy of every data file, so the files in the
            // shared folder are not edited.
            string folder = Path.Combine(Path.GetTempPath(), "fennetix-registration-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(StandInRecords.DataFolder))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            // Replace matches the exact text, with one space after the colon. If the file spaces
            // it differently, nothing changes and the setting stays N.
            File.WriteAllText(Path.Combine(folder, "defaults.json"), File.ReadAllText(Path.Combine(folder, "defaults.json"))
                .Replace("\"REGISTRATION_BONUS_ON_VERIFICATION\": \"N\"", "\"REGISTRATION_BONUS_ON_VERIFICATION\": \"Y\""));
            Environment.SetEnvironmentVariable("FENNETIX_DATA_FOLDER", folder);
            try
            {
                object credits = Scalar("select credits from cards where card_id = @id", 9402);
                // A new Utilities is built after the variable is set, rather than reusing the
                // field built in the constructor.
                new Transaction(new Utilities(Example.Site1)).LoadRegistrationBonus(9401, 9402, null, "00155D009402");
                Assert.Equal(credits, Scalar("select credits from cards where card_id = @id", 9402));
                // Expects exactly one verification row for the MAC address: customer 9401, created
                // by test, with a 6-character code. The code itself is not checked.
                Assert.Equal(new object[] { 9401, "test", 6 }, utilities.executeDataTable("select CustomerId, CreatedBy, VerificationCode from CustomerVerification where MacAddress = '00155D009402'")
                    .Rows.Cast<System.Data.DataRow>().Select(r => new[] { r[0], r[1], ((string)r[2]).Length }).Single());
            }
            finally
            {
                // Runs even when an assertion above fails.
                Example.Use();
            }
        }

        [Fact]
        public void ACardPaymentsSurchargeIsALineOfTheSavedOrderAndNeedsASavedTransaction()
        {
            Transaction trx = new Transaction(utilities);
            string message = string.Empty;
            Assert.Equal(0, trx.createTransactionLine(null, 301, 2, ref message));
            trx.updateAmounts();
            using (FennetixDBTransaction dbTransaction = new FennetixDBTransaction())
            {
                dbTransaction.BeginTransaction();
                Assert.Equal(0, trx.SaveOrder(ref message, dbTransaction.SQLTrx));
                // The surcharge is set after SaveOrder, so the transaction already has an id when
                // the line is created.
                trx.PaymentCreditCardSurchargeAmount = 1.25;
                trx.CreateTransactionLineForCreditCardSurcharge(dbTransaction.SQLTrx);
                // Committed, so the surcharge amount and line can be read back after the using
                // block.
                dbTransaction.EndTransaction();
            }
            Assert.Equal(1.25, trx.GetCCSurchargeAmount(null));
            // The surcharge becomes a line of product 9401 with amount 1.25 and quantity 1.
            Assert.Equal(new object[] { 1.25m, 1m }, new[] { Scalar("select amount from trx_lines where product_id = 9401 and TrxId = @id", trx.Trx_id),
                Scalar("select quantity from trx_lines where product_id = 9401 and TrxId = @id", trx.Trx_id) });
            Transaction unsaved = new Transaction(utilities) { PaymentCreditCardSurchargeAmount = 1.25 };
            // This transaction was never saved, so creating the surcharge line throws.
            Assert.Equal("Message 2656", Assert.Throws<ValidationException>(() => unsaved.CreateTransactionLineForCreditCardSurcharge(null)).Message);
        }
    }
}
