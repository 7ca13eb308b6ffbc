/*
 * Exercises many single Transaction and TransactionUtils calls the POS makes. Each test either
 * builds a fresh unsaved sale through Sale or rebuilds a stored one from the database through
 * Load. It then checks results through Scalar queries on the trx tables or through the rebuilt
 * object. Sale adds one quantity-1 line per product id without a card and recalculates amounts, so
 * callers get totals at once. The reversal test, which must leave no rows behind, runs inside a
 * FennetixDBTransaction and rolls it back.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Communication;
using Meldavel.Fennetix.Device.PaymentGateway;
using Meldavel.Fennetix.POS;
using Xunit;

namespace Meldavel.Fennetix.Transaction.Tests
{
    /// <summary>The POS's other calls on a transaction, on the example's transactions 8001 to 8005 and 8101 and on new sales.</summary>
    public class PosCallJobTests
    {
        /// <summary>
        /// Built per test in the constructor after Example.Use, so every helper and call below
        /// works on the same site context.
        /// </summary>
        private readonly Utilities utilities;

        public PosCallJobTests()
        {
            Example.Use();
            utilities = new Utilities(Example.Site1);
        }

        private Transaction Sale(params int[] productIds)
        {
            Transaction trx = new Transaction(utilities);
            string message = string.Empty;
            foreach (int productId in productIds)
            {
                // Each id must give return code 0, otherwise the test fails at this line.
                Assert.Equal(0, trx.createTransactionLine(null, productId, 1, ref message));
            }
            trx.updateAmounts();
            return trx;
        }

        private Transaction Load(int trxId)
        {
            return new TransactionUtils(utilities).CreateTransactionFromDB(trxId, utilities);
        }

        private object Scalar(string query, int trxId)
        {
            // Every query passed in must name its parameter @trxId. The result is the raw first
            // cell, so callers compare boxed values such as 5.5m or 8001.
            return utilities.executeScalar(query, new SqlParameter("@trxId", trxId));
        }

        [Fact]
        public void AReopenedSaleIsSavedAnewWithItsPaymentsAndACancelledOneIsAbandoned()
        {
            TransactionUtils transactionUtils = new TransactionUtils(utilities);
            // Reopening 8001 leaves the original SYSTEMABANDONED with net 0. The new transaction
            // is OPEN with net 5.5, owns payment row 8001 and holds the single line of product
            // 301.
            int reopenedId = transactionUtils.ReopenTransaction(Load(8001), null);
            Assert.Equal(new object[] { "SYSTEMABANDONED", 0m }, new[] { Scalar("select Status from trx_header where TrxId = @trxId", 8001), Scalar("select TrxNetAmount from trx_header where TrxId = @trxId", 8001) });
            Assert.Equal(new object[] { "OPEN", 5.5m, 8001 }, new[] { Scalar("select Status from trx_header where TrxId = @trxId", reopenedId),
                Scalar("select TrxNetAmount from trx_header where TrxId = @trxId", reopenedId), Scalar("select PaymentId from TrxPayments where TrxId = @trxId", reopenedId) });
            Assert.Equal(new[] { 301 }, Load(reopenedId).TrxLines.Select(l => l.ProductID));
            Assert.Equal("Transaction details are missing", Assert.Throws<ValidationException>(() => transactionUtils.ReopenTransaction(null, null)).Message);

            Transaction order = Sale(301);
            string message = string.Empty;
            Assert.Equal(0, order.SaveOrder(ref message));
            Assert.True(order.cancelTransaction(ref message), message);
            // The cancelled order ends SYSTEMABANDONED, but the same call on the still-open
            // reopened sale leaves it OPEN.
            transactionUtils.SetStatusAsSystemAbandoned(order.Trx_id, null);
            transactionUtils.SetStatusAsSystemAbandoned(reopenedId, null);
            Assert.Equal(new[] { "SYSTEMABANDONED", "OPEN" }, new[] { order.Trx_id, reopenedId }.Select(id => Scalar("select Status from trx_header where TrxId = @trxId", id)));
        }

        [Fact]
        public void TheFirstReprintIsAllowedWithoutApprovalAndTheSecondIsRefused()
        {
            Transaction trx = Sale(302);
            string message = string.Empty;
            trx.TransactionPaymentsDTOList.Add(new TransactionPaymentsDTO { PaymentModeId = 1, paymentModeDTO = new PaymentMode(Example.Site1, 1, null, false, false).GetPaymentModeDTO,
                Amount = trx.Net_Transaction_Amount, TenderedAmount = trx.Net_Transaction_Amount, PaymentDate = ServerDateTime.Now });
            Assert.True(trx.SaveTransacation(ref message) == 0, message);
            // A freshly saved sale allows a reprint, allows the first one without approval, and
            // reports that reprints need approval.
            Assert.Equal(new[] { true, true, true }, new[] { trx.CheckReprintAllowed(trx.Trx_id), trx.CanAllowFirstTransactionReprintWithoutApproval(trx.Trx_id), trx.ReprintNeedsApproval() });
            trx.UpdatePrintCount();
            trx.updateReprintCount();
            // After one print and one reprint are counted, both checks turn false and the header
            // holds 1 in each counter.
            Assert.Equal(new[] { false, false }, new[] { trx.CheckReprintAllowed(trx.Trx_id), trx.CanAllowFirstTransactionReprintWithoutApproval(trx.Trx_id) });
            Assert.Equal(new object[] { 1, 1 }, new[] { Scalar("select PrintCount from trx_header where TrxId = @trxId", trx.Trx_id), Scalar("select ReprintCount from trx_header where TrxId = @trxId", trx.Trx_id) });
        }

        [Fact]
        public void ALineSentToTheKitchenDisplayIsSavedAndTheKitchenOrdersPrintedAreCancelled()
        {
            Transaction trx = Load(8004);
            trx.TrxLines[0].KDSSent = true;
            Assert.True(trx.updateTrxLinesKDSSentStatus(trx.TrxLines[0]));
            Assert.Equal(new[] { true, false }, Load(8004).TrxLines.Take(2).Select(l => l.KDSSent));
            // Cancelling the printed kitchen orders, with the printers of POS machine 2001,
            // cancels and flags for kitchen printing the first two lines only.
            trx.cancelOrderedKOT(null, new POSMachines(Example.Site1, 2001).PopulatePrinterDetails());
            Assert.Equal(new[] { true, true, false }, trx.TrxLines.Select(l => l.CancelledLine));
            Assert.Equal(new[] { true, true, false }, trx.TrxLines.Select(l => l.PrintKOT));
        }

        [Fact]
        public void ACardAppliedToASalePricesItsLinesAndTheSavedSaleKeepsTheLoyaltyCardNumber()
        {
            Transaction trx = Sale(301, 302);
            Card card = new Card("LOYAL-8001", "test", utilities);
            trx.PrimaryCard = card;
            trx.customerDTO = card.customerDTO;
            string message = string.Empty;
            // applyCard reprices the two lines from the card, giving 1.0 and 4.0.
            trx.applyCard(ref message);
            Assert.Equal(new[] { 1.0, 4.0 }, trx.TrxLines.Select(l => l.Price));
            Assert.Equal(0, trx.SaveOrder(ref message));
            // Runs after SaveOrder so a Trx_id exists. The loyalty number is stored in
            // External_System_Reference, next to the card's customer and primary card.
            trx.UpdateLoyaltyCardNumber("LC-8001", null);
            Assert.Equal(new object[] { 3002, 8001, "LC-8001" }, new[] { Scalar("select CustomerId from trx_header where TrxId = @trxId", trx.Trx_id),
                Scalar("select PrimaryCardId from trx_header where TrxId = @trxId", trx.Trx_id), Scalar("select External_System_Reference from trx_header where TrxId = @trxId", trx.Trx_id) });
        }

        [Fact]
        public void ADiscountAppliedToALineIsCancelledOnItButNotOnALineTheSaleLacks()
        {
            Transaction trx = Sale(301, 302);
            trx.ApplyDiscount(1, "test", -1, null, trx.TrxLines[1]);
            // Worked: discount 1 on line index 1 gives a discount of 4.72 and a net of 2.75.
            // Cancelling it brings the net back to 2.75 + 4.72 = 7.47.
            Assert.Equal(new[] { 4.72, 2.75 }, new[] { trx.Discount_Amount, trx.Net_Transaction_Amount });
            Assert.True(trx.CancelDiscountLine(1, 1));
            Assert.Equal(new[] { 0, 7.47 }, new[] { trx.Discount_Amount, trx.Net_Transaction_Amount });
            // 5 names no line of this two-line sale, so nothing is cancelled and false comes back.
            Assert.False(trx.CancelDiscountLine(1, 5));
        }

        [Fact]
        public void AServiceChargeEnteredByHandReplacesTheOneBeforeUnlessItIsNeitherAmountNorPercentage()
        {
            Transaction trx = Sale(4101, 4101);
            // The first call gives only the third argument (10) and the second call only the
            // second argument (5). A single valid service charge line of 5 remains, so the later
            // call replaced the earlier one, and the net of 49 includes that 5.
            trx.AddManuallyAppliedServiceCharges(null, 0, 10, null);
            trx.AddManuallyAppliedServiceCharges(null, 5, 0, null);
            Assert.Equal(new[] { 5.0 }, trx.TrxLines.Where(l => l.LineValid && l.ProductID == 4151).Select(l => l.LineAmount));
            Assert.Equal(49, trx.Net_Transaction_Amount);
            Assert.Equal("Please provide service charge amount or percentage", Assert.Throws<ValidationException>(() => trx.AddManuallyAppliedServiceCharges(null, 0, 0, null)).Message);
        }

        [Fact]
        public void TheCardPaymentOfAReversedSaleIsRefundedThroughTheGatewayWhichDeclines()
        {
            Transaction trx = Load(8005);
            Transaction reversal = new Transaction(utilities) { OriginalTrxId = 8005 };
            string message = string.Empty;
            // A reversal line of product 301 at price 2.5 and quantity -2, linked to 8005 through
            // OriginalTrxId.
            Assert.Equal(0, reversal.createTransactionLine(null, 301, 2.5, -2, ref message));
            reversal.updateAmounts();
            using (FennetixDBTransaction dbTransaction = new FennetixDBTransaction())
            {
                dbTransaction.BeginTransaction();
                Assert.Equal(0, reversal.SaveOrder(ref message, dbTransaction.SQLTrx));
                // Reverse payments are created on the same SQL transaction as the saved order,
                // before the card refund is tried.
                reversal.CreateReversePayment(8005, reversal.Trx_id, dbTransaction.SQLTrx);
                Assert.False(reversal.refundCreditCardPayments(8005, reversal.Trx_id, dbTransaction.SQLTrx, ref message));
                // Rolled back after the declined refund, so the count query below finds no
                // transaction pointing at 8005. The message survives the rollback because it is a
                // local string.
                dbTransaction.RollBack();
            }
            Assert.Equal("Refund declined by the payment gateway", message);
            Assert.Equal(0, Convert.ToInt32(Scalar("select count(*) from trx_header where OriginalTrxID = @trxId", 8005)));
        }

        [Fact]
        public void AManagerOverridesThePendingWaiversOfALineAndResetsThem()
        {
            Transaction trx = Sale(3001);
            trx.OverridePendingWaivers(8001, ServerDateTime.Now);
            Assert.All(trx.TrxLines[0].WaiverSignedDTOList, w => Assert.Equal(new[] { false, true }, new[] { w.IsActive, w.IsOverriden }));
            Assert.Equal("manager.lee", trx.TrxLines[0].GetApproval("OVERRIDE_WAIVER").ApproverId);
            // Resetting undoes the override, so waiver set details 3001 and 3002 are pending
            // again.
            trx.ResetOverridenWaivers(8001, ServerDateTime.Now);
            Assert.Equal(new[] { 3001, 3002 }, trx.GetPendingWaiversDTOList().Select(w => w.WaiverSetDetailId));
            // -1 as the approver is refused.
            Assert.Equal("Manager Approval Required", Assert.Throws<ValidationException>(() => trx.OverridePendingWaivers(-1, ServerDateTime.Now)).Message);
        }

        [Fact]
        public void ThePurchaseMessageOfAClosedSaleIsBuiltFromTheEventsTemplate()
        {
            // Counts the recorded messaging requests first, so only those sent by this test are
            // looked at. Transaction 8004 sends none and 8003 sends exactly one, as Single checks.
            int count = StandInRecords.Get<MessagingRequestDTO>().Count;
            Load(8004).SendTransactionPurchaseMessage(MessagingClientDTO.MessagingChanelType.NONE, null);
            Load(8003).SendTransactionPurchaseMessage(MessagingClientDTO.MessagingChanelType.NONE, null);
            MessagingRequestDTO sent = StandInRecords.Get<MessagingRequestDTO>().Skip(count).Single();
            Assert.Equal(new object[] { 8003, "noah@example.com" }, new object[] { sent.TransactionId, sent.ToEmail });
            // The body is the events template filled with the customer name, the invoice number,
            // the date, each line with its quantity and amount, and the total.
            Assert.Equal("<p>Dear Noah Rossi, thank you for your purchase INV-8003 of 2030-01-15 13:00.</p><p>Pizza slice x 1: 4.72</p><p>Total 4.72</p>", sent.Body);
        }

        [Fact]
        public void TheBookingContentListsTheComboEntriesOfTheBookingProduct()
        {
            Transaction trx = Load(8101);
            // Each combo entry is a line of two tabs, the name and the quantity with four
            // decimals. A line for its remark follows: empty for the first entry, " Served cold"
            // for the second.
            Assert.Equal("\t\t Party jump [Qty.: 10.0000]" + Environment.NewLine + Environment.NewLine + "\t\t Soda [Qty.: 10.0000]" + Environment.NewLine + " Served cold" + Environment.NewLine,
                trx.GenerateBookingPkgProductContent());
            Assert.Equal("\t\t Pizza slice [Qty.: 4.0000]" + Environment.NewLine + "\t Pizza slice [Price: 0] [QTY.:4.0000]" + Environment.NewLine + Environment.NewLine,
                trx.GenerateBookingAdditionalProductContent());
            // Transaction 2001 gives an empty string.
            Assert.Equal(string.Empty, Load(2001).GenerateBookingAdditionalProductContent());
        }

        [Fact]
        public void TheCouponsOfASavedSaleAreListedAndItsLinesCountOnTheDay()
        {
            Transaction trx = Sale(302);
            // Taken before saving, so the unsaved line is not counted yet. After SaveOrder the
            // day's quantity of 302 is one more.
            int before = trx.GetProductQuantity(302, ServerDateTime.Now);
            Assert.True(trx.ApplyCoupon("WELCOME5", "test"));
            string message = string.Empty;
            Assert.Equal(0, trx.SaveOrder(ref message));
            // The coupon applied before the save is listed for the saved transaction id.
            Assert.Equal(new[] { "WELCOME5" }, trx.GetCouponsList(trx.Trx_id));
            Assert.Equal(before + 1, trx.GetProductQuantity(302, ServerDateTime.Now));
            // Product 3014 on that fixed day is counted once in the stored data.
            Assert.Equal(1, trx.GetProductQuantity(3014, new DateTime(2030, 1, 16)));
        }
    }
}
