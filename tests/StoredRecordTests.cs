/*
 * Checks that a saved discount and a saved customer can be read back from the database in a later
 * run. Each test saves through the business classes, then calls AnotherRun to point
 * FENNETIX_DATA_FOLDER at a fresh copy of the example data, and then reloads by id. Paid builds a
 * one-line sale, optionally with a new customer, pays its full net amount and saves it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Customer;
using Meldavel.Fennetix.Device.PaymentGateway;
using Xunit;

namespace Meldavel.Fennetix.Transaction.Tests
{
    /// <summary>
    /// Records that a later run reads back from the database: each is saved, then found again in another run, which starts
    /// the stand-ins' in-memory records anew from a copy of the example's data folder.
    /// </summary>
    public class StoredRecordTests
    {
        public StoredRecordTests()
        {
            // Runs before every test, because AnotherRun leaves the variable pointing at a
            // temporary copy rather than the example folder.
            Example.Use();
        }

        private static void AnotherRun()
        {
            // A new Guid in each folder name gives every simulated run its own folder, so earlier
            // copies are never overwritten.
            string folder = Path.Combine(Path.GetTempPath(), "fennetix-run-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            // Directory.GetFiles lists only top-level files, so the copy is flat and any
            // subfolders are left out.
            foreach (string file in Directory.GetFiles(StandInRecords.DataFolder))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            // The variable is set only after every file is copied, so nothing reads a half-filled
            // folder.
            Environment.SetEnvironmentVariable("FENNETIX_DATA_FOLDER", folder);
        }

        private static Transaction Paid(int productId, string customerName = null)
        {
            Utilities utilities = new Utilities(Example.Site1);
            Transaction trx = new Transaction(utilities);
            string message = string.Empty;
            // createTransactionLine returns 0 on success; otherwise message holds the reason.
            Assert.Equal(0, trx.createTransactionLine(null, productId, 1, ref message));
            if (customerName != null)
            {
                trx.customerDTO = new CustomerDTO { FirstName = customerName, Email = customerName.ToLower() + "@example.com" };
                // The customer is saved before amounts and payment are added, so the sale is
                // stored with that customer's id.
                trx.SaveCustomer(null);
            }
            // updateAmounts has to run before the payment is built, because the payment's Amount
            // and TenderedAmount are both read from Net_Transaction_Amount and no change is due.
            trx.updateAmounts();
            trx.TransactionPaymentsDTOList.Add(new TransactionPaymentsDTO { PaymentModeId = 1, paymentModeDTO = new PaymentMode(Example.Site1, 1, null, false, false).GetPaymentModeDTO,
                Amount = trx.Net_Transaction_Amount, TenderedAmount = trx.Net_Transaction_Amount, PaymentDate = ServerDateTime.Now });
            // SaveTransacation returns 0 on success; message becomes the failure text of the
            // assertion.
            Assert.True(trx.SaveTransacation(ref message) == 0, message);
            return trx;
        }

        [Fact]
        public void TheDiscountOfASavedOrderIsFoundAgainOnReload()
        {
            TransactionDTO saved = new TransactionBL(Example.Site1, new TransactionDTO
            {
                CommitTransaction = true,
                TransactionLinesDTOList = new List<TransactionLineDTO> { new TransactionLineDTO { ProductId = 302, Quantity = 2, ClientGuid = Guid.NewGuid().ToString() } },
                DiscountApplicationHistoryDTOList = new List<DiscountApplicationHistoryDTO> { new DiscountApplicationHistoryDTO { DiscountId = 2 } }
            }).ApplyDebitCardPayment();
            // The reload runs after AnotherRun, so the figures come from the database and not from
            // the saving run's in-memory state.
            AnotherRun();
            Utilities utilities = new Utilities(Example.Site1);
            Transaction loaded = new TransactionUtils(utilities).CreateTransactionFromDB(saved.TransactionId, utilities);
            // Two units of product 302 with discount 2 give 9.44 gross, less a 1.89 discount,
            // which leaves 7.55 net.
            Assert.Equal(new[] { 9.44, 1.89, 7.55 }, new[] { loaded.Transaction_Amount, loaded.Discount_Amount, loaded.Net_Transaction_Amount });
        }

        [Fact]
        public void ASavedCustomerIsFoundAgainWithItsOwnIdAndNamedOnItsReceipt()
        {
            Transaction first = Paid(301, "Lea");
            AnotherRun();
            // A customer saved in a fresh run must get a new id, not one already given out in the
            // earlier run.
            Transaction second = Paid(301, "Max");
            Assert.NotEqual(first.customerDTO.Id, second.customerDTO.Id);
            CustomerDTO customer = new CustomerBL(Example.Site1, first.customerDTO.Id).CustomerDTO;
            Assert.Equal(new object[] { "Lea", "lea@example.com" }, new object[] { customer.FirstName, customer.Email });
            Utilities utilities = new Utilities(Example.Site1);
            Transaction.clsTransactionInfo info = new TransactionUtils(utilities).CreateTransactionFromDB(first.Trx_id, utilities).TransactionInfo;
            // createTransactionInfo fills the info, including TrxCustomerName, for the given id;
            // Trim removes any surrounding spaces before the name is compared.
            info.createTransactionInfo(first.Trx_id);
            Assert.Equal("Lea", info.TrxCustomerName.Trim());
        }
    }
}
