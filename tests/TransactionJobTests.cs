/*
 * Integration tests that build transactions on the example site's products, taxes and payment
 * modes, save them through the database and check amounts, lines, messages and stored rows. Sale
 * makes a one-product transaction with its totals recalculated, Paid adds a cash payment of the
 * whole net amount and saves it, and Load reads a saved transaction back by id. Most tests go
 * Sale, then the operation under test, then Paid or SaveOrder, then Load, a TransactionBL read or
 * a SQL count. Prepared wraps existing transactions 1001 and 1002 in a TransactionBL with
 * discounts applied, for the invoice type and settlement checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Customer.Accounts;
using Meldavel.Fennetix.Device.Lockers;
using Meldavel.Fennetix.Device.PaymentGateway;
using Meldavel.Fennetix.Product;
using Xunit;

namespace Meldavel.Fennetix.Transaction.Tests
{
    /// <summary>Transactions on the example's products, taxes and payment modes, saved in the database.</summary>
    public class TransactionJobTests
    {
        /// <summary>
        /// Built for the example site in the constructor and passed to every Transaction and
        /// TransactionUtils these tests create.
        /// </summary>
        private readonly Utilities utilities;

        public TransactionJobTests()
        {
            // Example.Use runs before Utilities is built, so the utilities are made against the
            // example data; xUnit makes a new instance for each test.
            Example.Use();
            utilities = new Utilities(Example.Site1);
        }

        private Transaction Sale(int productId, decimal quantity)
        {
            // Make one line of the product at the given quantity and require a result of 0, which
            // is success.
            Transaction trx = new Transaction(utilities);
            string message = string.Empty;
            Assert.Equal(0, trx.createTransactionLine(null, productId, quantity, ref message));
            // Recalculates the totals so callers can read Net_Transaction_Amount and Tax_Amount
            // straight away.
            trx.updateAmounts();
            return trx;
        }

        /// <summary>
        /// Settles the transaction in cash with payment mode 1. Amount and tendered amount both
        /// equal the net amount, so no change is due. The save must return 0, and the save's
        /// message is returned.
        /// </summary>
        private static string Paid(Transaction trx)
        {
            string message = string.Empty;
            // The payment mode is read with the transaction's own execution context rather than
            // Example.Site1.
            PaymentModeDTO cash = new PaymentMode(trx.Utilities.ExecutionContext, 1, null, false, false).GetPaymentModeDTO;
            trx.TransactionPaymentsDTOList.Add(new TransactionPaymentsDTO { PaymentModeId = 1, paymentModeDTO = cash, Amount = trx.Net_Transaction_Amount,
                TenderedAmount = trx.Net_Transaction_Amount, PaymentDate = ServerDateTime.Now });
            Assert.True(trx.SaveTransacation(ref message) == 0, message);
            return message;
        }

        private Transaction Load(int trxId)
        {
            // Rebuilds the transaction from the saved rows, so the loaded lines, taxes and
            // payments show what the save wrote.
            return new TransactionUtils(utilities).CreateTransactionFromDB(trxId, utilities);
        }

        [Fact]
        public void ALineIsPricedAndTaxedFromTheProductAndItsTax()
        {
            // Two of product 301 cost 5.0, so the unit price is 2.5. Tax is 0.5, which is 10%, and
            // the net is 5.0 + 0.5 = 5.5.
            Transaction trx = Sale(301, 2);
            Assert.Equal(new[] { 5.0, 0.5, 5.5 }, new[] { trx.TrxLines[0].Price * (double)trx.TrxLines[0].quantity, trx.Tax_Amount, trx.Net_Transaction_Amount });
        }

        [Fact]
        public void ADiscountOfTheDataComesOffTheTaxedAmount()
        {
            Transaction trx = Sale(302, 2);
            // Discount 2 is applied by id with "test" as the second argument.
            Assert.True(trx.ApplyDiscount(2, "test"));
            // Two of 302 come to 9.44 taxed. A 20% discount gives 9.44 × 0.2 = 1.888, rounded to
            // 1.89, and the net is 9.44 − 1.89 = 7.55.
            Assert.Equal(new[] { 9.44, 1.89, 7.55 }, new[] { trx.Transaction_Amount, trx.Discount_Amount, trx.Net_Transaction_Amount });
        }

        [Fact]
        public void AComboAddsItsChildLinesAndAModifierLineGoesUnderItsParent()
        {
            Transaction trx = new Transaction(utilities);
            string message = string.Empty;
            // Combo 341 adds its own line followed by its child lines: two of 301 and one of 302.
            // Their prices add up to 12.
            Assert.Equal(0, trx.CreateComboProduct(341, -1, 1, ref message, null, null, null));
            Assert.Equal(new[] { 341, 301, 301, 302 }, trx.TrxLines.Select(l => l.ProductID));
            Assert.Equal(12, trx.TrxLines.Sum(l => l.Price));
            trx = new Transaction(utilities);
            List<Transaction.ComboManualProduct> manual = new List<Transaction.ComboManualProduct> { new Transaction.ComboManualProduct { ComboProductId = 8004, ChildProductId = 303, Quantity = 2 } };
            Assert.Equal(-1, trx.CreateComboProduct(341, -1, 1, ref message, null, null, null, true, comboManualProductsList: manual));
            Assert.Equal("Message 2049: 0, Ice cream", message);
            // After the refusal, no line added by the combo is left valid.
            Assert.DoesNotContain(trx.TrxLines, l => l.LineValid);
            trx = Sale(302, 1);
            PurchasedProducts choice = new PurchasedProducts { ProductId = 302 };
            // The chosen modifier set 1 holds product 301, which CreateProductModifiers adds as a
            // second line under the 302 line.
            choice.PurchasedModifierSetDTOList.Add(new PurchasedModifierSet { ModifierSetId = 1, PurchasedProductsList = new List<PurchasedProducts> { new PurchasedProducts { ProductId = 301 } } });
            Assert.True(trx.CreateProductModifiers(trx.TrxLines[0], false, choice));
            // Assert.Same checks reference identity, so the modifier line must point at the very
            // line object it was created under.
            Assert.Same(trx.TrxLines[0], trx.TrxLines[1].ParentLine);
        }

        [Fact]
        public void CheckInAndLockerLinesTakeTheirProducts()
        {
            Transaction trx = new Transaction(utilities);
            string message = string.Empty;
            // A check-in line takes a new CheckInDTO and a detail carrying a tag and the current
            // time.
            Assert.Equal(0, trx.createTransactionLine(null, 321, new CheckInDTO(), new CheckInDetailDTO { Detail = "Tag 17", CheckInTime = ServerDateTime.Now }, -1, 1, ref message));
            Card card = new Card("90000001", "test", utilities);
            // The locker is allocated to the card's number for two hours from now.
            LockerAllocationDTO allocation = new LockerAllocationDTO { LockerId = 1, CardNumber = card.CardNumber, ValidFromTime = ServerDateTime.Now, ValidToTime = ServerDateTime.Now.AddHours(2) };
            // LockerMake.NONE is passed as the make string to the locker product line.
            Assert.Equal(0, trx.createLockerProduct(card, 331, -1, 1, allocation, FennetixLockCardHandlerDTO.LockerMake.NONE.ToString(), null, ref message, null));
            trx.updateAmounts();
            Assert.Equal(new[] { "CHECK-IN", "LOCKER" }, trx.TrxLines.Select(l => l.ProductTypeCode));
            // The check-in and locker lines together come to 12.1 net, compared to two decimal
            // places.
            Assert.Equal(12.1, trx.Net_Transaction_Amount, 2);
        }

        /// <summary>
        /// Builds a booking of attraction 101 for a slot. AvailableUnits is the slot's capacity
        /// less its booked units, with null booked units counted as 0. For example, capacity 10
        /// with 3 booked gives 7.
        /// </summary>
        private static AttractionBooking Booking(FacilityMapAttractionScheduleViewDTO slot, int units)
        {
            return new AttractionBooking(Example.Site1, new AttractionBookingDTO { AttractionProductId = 101, BookedUnits = units, FacilityMapId = 1, AttractionScheduleId = slot.ScheduleId,
                ScheduleFromDate = slot.ScheduleDateFrom, ScheduleToDate = slot.ScheduleDateTo, AvailableUnits = slot.ScheduleCapacity - (slot.BookedUnits ?? 0) });
        }

        [Fact]
        public void AnAttractionLineBooksItsSlotAtThePlayPrice()
        {
            DateTime day = Example.Day.AddDays(2);
            // Slot index 1 of the facility map's schedule two days after the example day. The same
            // index is read again afterwards to compare.
            FacilityMapAttractionScheduleViewDTO slot = new FacilityMapAttractionScheduleViewBL(Example.Site1, null).GetFacilityMapAttractionScheduleViewDTOList(day, null, -1, -1, true)[1];
            Transaction trx = new Transaction(utilities);
            string message = string.Empty;
            // Quantity 2 yields two lines, each priced at 15.0.
            Assert.Equal(0, trx.CreateAttractionProduct(101, -1, 2, -1, Booking(slot, 2), null, ref message));
            Assert.Equal(new[] { 15.0, 15.0 }, trx.TrxLines.Select(l => l.Price));
            // Booking two units raises the slot's booked units by 2 over what was read before the
            // line was made.
            Assert.Equal((slot.BookedUnits ?? 0) + 2, new FacilityMapAttractionScheduleViewBL(Example.Site1, null).GetFacilityMapAttractionScheduleViewDTOList(day, null, -1, -1, true)[1].BookedUnits);
        }

        [Fact]
        public void ACardSaleIssuesTheCardWithTheProductsCreditsGamesAndDiscounts()
        {
            // Random.Next excludes its upper bound, so the number falls between 80000000 and
            // 89999998. This gives a new card on each run, which keeps balances from earlier runs
            // out of the checks.
            string cardNumber = new Random().Next(80000000, 89999999).ToString();
            Card card = new Card(cardNumber, "test", utilities);
            Transaction trx = new Transaction(utilities);
            string message = string.Empty;
            // Product 311 sold onto the new card gives two lines priced 2.0 and 18.0.
            Assert.True(trx.createTransactionLine(card, 311, 1, ref message) == 0, message);
            Assert.Equal(new[] { 2.0, 18.0 }, trx.TrxLines.Select(l => l.Price));
            Paid(trx);
            // The card is read again after the save so its card_id points at the issued account.
            AccountDTO account = new AccountBL(Example.Site1, new Card(cardNumber, "test", utilities).card_id).AccountDTO;
            // The issued account has 20 credits, 5 bonus and a face value of 2.
            Assert.Equal(new decimal?[] { 20, 5, 2 }, new[] { account.Credits, account.Bonus, account.FaceValue });
            // The games balance comes from the cardGames row of the account, read with a
            // parameterised query.
            Assert.Equal(5, Convert.ToInt32(utilities.executeScalar("select BalanceGames from cardGames where card_id = @cardId", new System.Data.SqlClient.SqlParameter("@cardId", account.AccountId))));
            var discounts = new Meldavel.Fennetix.CardCore.CardDiscountsListBL().GetCardDiscountsDTOList(new List<KeyValuePair<Meldavel.Fennetix.CardCore.CardDiscountsDTO.SearchByParameters, string>>
                { new KeyValuePair<Meldavel.Fennetix.CardCore.CardDiscountsDTO.SearchByParameters, string>(Meldavel.Fennetix.CardCore.CardDiscountsDTO.SearchByParameters.CARD_ID, account.AccountId.ToString()) });
            // Discount 2 on the card expires 30 days from today at 06:00.
            Assert.Equal(ServerDateTime.Now.Date.AddDays(30).AddHours(6), discounts.Single(d => d.DiscountId == 2).ExpiryDate);
        }

        [Fact]
        public void RefusedLinesEndInTheCodesOwnMessage()
        {
            Transaction trx = new Transaction(utilities);
            // The same message variable is reused, so each call overwrites the last message before
            // it is checked.
            string message = string.Empty;
            // Product 303 with no card is refused with a nonzero result and message 2049 with its
            // arguments.
            Assert.NotEqual(0, trx.createTransactionLine(null, 303, 1, ref message));
            Assert.Equal("Message 2049: 0, Ice cream", message);
            // Product 312 on card 80000009 is refused with message 365.
            Assert.NotEqual(0, trx.createTransactionLine(new Card("80000009", "test", utilities), 312, 1, ref message));
            Assert.Equal("Message 365", message);
            // Product 304 does not return a code; it throws a ValidationException carrying message
            // 111.
            Assert.Equal("Message 111", Assert.Throws<ValidationException>(() => trx.createTransactionLine(null, 304, 1, ref message)).Message);
            // Four of 9601 return 1, with message 1158 and arguments 3 and 0.
            Assert.Equal(1, trx.createTransactionLine(null, 9601, 4, ref message));
            Assert.Equal("Message 1158: 3, 0", message);
            // None of the refused attempts leaves a valid line in the transaction.
            Assert.DoesNotContain(trx.TrxLines, l => l.LineValid);
        }

        [Fact]
        public void APaidTransactionIsClosedWithItsNumberAndLoadsBackWithLinesTaxesAndPayments()
        {
            Transaction trx = Sale(301, 1);
            // The user verification id is set with the name and remarks, but only the name and
            // remarks are checked on the loaded line.
            trx.TrxLines[0].userVerificationId = "7";
            trx.TrxLines[0].userVerificationName = "Ann";
            trx.TrxLines[0].userVerificationRemarks = "ID seen";
            Paid(trx);
            // A fully paid save closes the transaction and gives it a number starting with "INV-".
            Assert.Equal(Transaction.TrxStatus.CLOSED, trx.Status);
            Assert.StartsWith("INV-", trx.Trx_No);
            Transaction loaded = Load(trx.Trx_id);
            // One of 301 loads back with a net of 2.75, which is 2.5 plus 0.25 tax, and a total
            // paid of 2.75 from the single cash payment.
            Assert.Equal(new[] { 2.75, 0.25, 2.75 }, new[] { loaded.Net_Transaction_Amount, loaded.Tax_Amount, loaded.TotalPaidAmount });
            Assert.Equal(2.75, loaded.TransactionPaymentsDTOList.Single().Amount);
            Assert.Equal(new[] { "Ann", "ID seen" }, new[] { loaded.TrxLines[0].userVerificationName, loaded.TrxLines[0].userVerificationRemarks });
        }

        [Fact]
        public void ASavedOrderIsOpenWithItsLinesAndItsLinesAndItselfCanBeCancelled()
        {
            Transaction trx = Sale(301, 2);
            string message = string.Empty;
            Assert.Equal(0, trx.createTransactionLine(null, 302, 1, ref message));
            trx.updateAmounts();
            // SaveOrder stores the lines without payment. The count checks that both lines reached
            // trx_lines.
            Assert.Equal(0, trx.SaveOrder(ref message));
            Assert.Equal(2, Convert.ToInt32(utilities.executeScalar("select count(*) from trx_lines where TrxId = @trxId", new System.Data.SqlClient.SqlParameter("@trxId", trx.Trx_id))));
            Transaction loaded = Load(trx.Trx_id);
            loaded.cancelLine(0);
            loaded.updateAmounts();
            Assert.Equal(0, loaded.SaveOrder(ref message));
            Assert.Equal(4.72m, new TransactionBL(Example.Site1, trx.Trx_id).TransactionDTO.TransactionNetAmount);
            // The whole order is then cancelled from a fresh load, and its header status reads
            // "CANCELLED".
            Assert.True(Load(trx.Trx_id).cancelTransaction(ref message));
            Assert.Equal("CANCELLED", new TransactionBL(Example.Site1, trx.Trx_id).TransactionDTO.Status);
        }

        [Fact]
        public void TransactionBLAppliesTheDiscountAndCommitsTheOrder()
        {
            // With CommitTransaction set, ApplyDebitCardPayment saves the DTO's line and discount
            // and returns the saved DTO with its new id.
            TransactionDTO saved = new TransactionBL(Example.Site1, new TransactionDTO
            {
                CommitTransaction = true,
                TransactionLinesDTOList = new List<TransactionLineDTO> { new TransactionLineDTO { ProductId = 302, Quantity = 2, ClientGuid = Guid.NewGuid().ToString() } },
                DiscountApplicationHistoryDTOList = new List<DiscountApplicationHistoryDTO> { new DiscountApplicationHistoryDTO { DiscountId = 2 } }
            }).ApplyDebitCardPayment();
            Assert.True(saved.TransactionId > 0);
            // Two of 302 with discount 2 give the same figures as the Transaction path: a discount
            // of 1.89 and a net of 7.55.
            Assert.Equal(new decimal?[] { 1.89m, 7.55m }, new[] { saved.TransactionDiscountAmount, saved.TransactionNetAmount });
        }

        [Fact]
        public void AReversalNegatesTheLinesAndThePaymentsAndReleasesTheBooking()
        {
            // The slot is three days before the example day, which keeps its counts apart from the
            // two-days-ahead attraction check.
            DateTime day = Example.Day.AddDays(-3);
            FacilityMapAttractionScheduleViewBL view = new FacilityMapAttractionScheduleViewBL(Example.Site1, null);
            FacilityMapAttractionScheduleViewDTO slot = view.GetFacilityMapAttractionScheduleViewDTOList(day, null, -1, -1, true)[1];
            Transaction trx = new Transaction(utilities);
            string message = string.Empty;
            Assert.Equal(0, trx.CreateAttractionProduct(101, -1, 1, -1, Booking(slot, 1), null, ref message));
            Paid(trx);
            // After the paid sale, the slot's booked units have risen by one.
            Assert.Equal((slot.BookedUnits ?? 0) + 1, view.GetFacilityMapAttractionScheduleViewDTOList(day, null, -1, -1, true)[1].BookedUnits);
            // OriginalTrxId links the reversal to the sale it undoes.
            Transaction reversal = new Transaction(utilities) { OriginalTrxId = trx.Trx_id };
            // The original line's price and -1 are passed, so the reversal line negates the sold
            // line.
            Assert.Equal(0, reversal.createTransactionLine(null, 101, trx.TrxLines[0].Price, -1, ref message));
            reversal.updateAmounts();
            // All reversal steps share one database transaction, so they are committed together by
            // EndTransaction.
            using (FennetixDBTransaction dbTransaction = new FennetixDBTransaction())
            {
                dbTransaction.BeginTransaction();
                // SaveOrder runs first because it gives the reversal the Trx_id that
                // CreateReversePayment is passed below.
                Assert.True(reversal.SaveOrder(ref message, dbTransaction.SQLTrx) == 0, message);
                TransactionUtils transactionUtils = new TransactionUtils(utilities);
                Assert.True(transactionUtils.ReverseCard(trx.Trx_id, -1, "test", true, ref message, -1, dbTransaction.SQLTrx, dbTransaction.SQLTrx.Connection));
                // Releases the original transaction's attraction bookings inside the same database
                // transaction.
                transactionUtils.reverseAttractionBookings(trx.Trx_id, -1, dbTransaction.SQLTrx);
                reversal.CreateReversePayment(trx.Trx_id, reversal.Trx_id, dbTransaction.SQLTrx);
                dbTransaction.EndTransaction();
            }
            Transaction loaded = Load(reversal.Trx_id);
            // The reversal's net and its single payment are both -16.5, the negation of the 15
            // play price plus 1.5 tax.
            Assert.Equal(new[] { -16.5, -16.5 }, new[] { loaded.Net_Transaction_Amount, loaded.TransactionPaymentsDTOList.Single().Amount });
            // After the reversal, the slot's booked units are back at their value before the sale,
            // with null counted as 0.
            Assert.Equal(slot.BookedUnits ?? 0, view.GetFacilityMapAttractionScheduleViewDTOList(day, null, -1, -1, true)[1].BookedUnits ?? 0);
        }

        [Fact]
        public void ASaveThatFailsAfterACardWasChargedLeavesTheCallersTransactionToTheCaller()
        {
            Transaction trx = Sale(301, 1);
            // A payment of 1 on mode 2001, plus a mode-2 payment for the rest of the net that is
            // already marked as processed by the gateway.
            trx.TransactionPaymentsDTOList.Add(new TransactionPaymentsDTO { PaymentModeId = 2001, paymentModeDTO = new PaymentMode(Example.Site1, 2001, null, false, false).GetPaymentModeDTO,
                Amount = 1, PaymentDate = ServerDateTime.Now });
            trx.TransactionPaymentsDTOList.Add(new TransactionPaymentsDTO { PaymentModeId = 2, paymentModeDTO = new PaymentMode(Example.Site1, 2, null, false, false).GetPaymentModeDTO,
                Amount = trx.Net_Transaction_Amount - 1, GatewayPaymentProcessed = true, PaymentDate = ServerDateTime.Now });
            string message = string.Empty;
            using (FennetixDBTransaction dbTransaction = new FennetixDBTransaction())
            {
                dbTransaction.BeginTransaction();
                // This overload uses the caller's SQL transaction; the save returns 1 with message
                // 373.
                Assert.Equal(1, trx.SaveTransacation(dbTransaction.SQLTrx, ref message));
                Assert.Equal("Message 373", message);
                // The caller rolls back its own transaction, after which no trx_header row exists
                // for the transaction's id.
                dbTransaction.RollBack();
            }
            Assert.Equal(0, Convert.ToInt32(utilities.executeScalar("select count(*) from trx_header where trxId = @trxId", new System.Data.SqlClient.SqlParameter("@trxId", trx.Trx_id))));
        }

        /// <summary>
        /// Wraps an existing saved transaction by id with CommitTransaction set and applies its
        /// discounts before the BL is queried.
        /// </summary>
        internal static TransactionBL Prepared(int trxId)
        {
            TransactionBL transactionBL = new TransactionBL(Example.Site1, new TransactionDTO { TransactionId = trxId, CommitTransaction = true });
            transactionBL.ApplyDiscounts();
            return transactionBL;
        }

        [Fact]
        public void TheInvoiceTypeIsTheOptionOfTheTransactionsPrinterOverrideRule()
        {
            // Transaction 1002 yields "TAX INVOICE", while 1001 yields an empty invoice type.
            Assert.Equal("TAX INVOICE", Prepared(1002).GetInvoiceType());
            Assert.Equal("", Prepared(1001).GetInvoiceType());
        }

        [Fact]
        public void ATransactionIsGivenTheSameSecurityTokenAgain()
        {
            // Two separate TransactionBL reads of 1002 must produce equal tokens, so the token
            // depends on the transaction rather than on the instance.
            string token = new TransactionBL(Example.Site1, 1002).GenerateTransactionBasedToken();
            Assert.Equal(token, new TransactionBL(Example.Site1, 1002).GenerateTransactionBasedToken());
        }

        [Fact]
        public void ASettlementThatTheGatewayDeclinesIsRefused()
        {
            TransactionPaymentsDTO payment = new TransactionPaymentsBL(Example.Site1, 4).TransactionPaymentsDTO;
            // Settling payment 4 against 1002 throws with the gateway's decline text.
            ValidationException e = Assert.Throws<ValidationException>(() => Prepared(1002).SettleTransactionPayment(payment));
            Assert.Equal("Payment gateway declined the settlement of payment 4", e.Message);
            // Settling the same payment against 1001 throws message 4097 with the argument 1001
            // instead.
            Assert.Equal("Message 4097: 1001", Assert.Throws<ValidationException>(() => Prepared(1001).SettleTransactionPayment(payment)).Message);
        }

        [Fact]
        public void TheReceiptTakesTheTaxLinesThatTheSaveWrote()
        {
            Transaction trx = Sale(302, 1);
            Paid(trx);
            Transaction.clsTransactionInfo info = Load(trx.Trx_id).TransactionInfo;
            // createTransactionInfo fills the receipt figures for the saved id. One of 302 shows
            // 4.0 taxable and 4.72 paid in cash.
            info.createTransactionInfo(trx.Trx_id);
            Assert.Equal(new[] { 4.0, 4.72 }, new[] { info.TaxableAmount, info.PaymentCashAmount });
            // The single tax row is GST at 18%: 4.0 × 0.18 = 0.72.
            Assert.Equal(new object[] { "GST", 18m, 0.72m }, info.TrxTax.Select(t => new object[] { t.TaxName, t.Percentage, t.TaxAmount }).Single());
        }

        [Fact]
        public void ACouponTakesItsDiscountOffAndABlankOneIsRefused()
        {
            Transaction trx = Sale(302, 2);
            // Coupon "welcome5" takes 5.0 off the taxed 9.44 of two 302s, leaving 4.44.
            Assert.True(trx.ApplyCoupon("welcome5", "test"));
            Assert.Equal(new[] { 5.0, 4.44 }, new[] { trx.Discount_Amount, trx.Net_Transaction_Amount });
            // A coupon code of a single space throws CouponMandatoryException rather than
            // returning false.
            Assert.Throws<Meldavel.Fennetix.Discounts.CouponMandatoryException>(() => Sale(302, 1).ApplyCoupon(" "));
        }

        [Fact]
        public void AVoucherPricesTheLinesWhileItsBalanceLasts()
        {
            Transaction trx = new Transaction(utilities);
            string message = string.Empty;
            for (int i = 0; i < 3; i++)
            {
                // Three separate lines of 302, each at 4.0 before the voucher is applied.
                Assert.Equal(0, trx.createTransactionLine(null, 302, 1, ref message));
            }
            Assert.True(trx.ApplyVoucher(new Card("VOUCHER-01", "test", utilities), ref message));
            // The voucher prices the first two lines at 1.5 each, and the third keeps its 4.0
            // price.
            Assert.Equal(new[] { 1.5, 1.5, 4.0 }, trx.TrxLines.Select(l => l.Price));
            Assert.Equal(0, trx.SaveOrder(ref message));
            // Once the order using it is saved, the same voucher is refused on a new sale.
            Assert.False(Sale(302, 1).ApplyVoucher(new Card("VOUCHER-01", "test", utilities), ref message));
        }

        [Fact]
        public void TheServiceChargeAndGratuityAreTheirPercentagesOfTheUntaxedLinesAndCanBeCancelled()
        {
            Transaction trx = Sale(4101, 2);
            trx.ApplyServiceCharges(null);
            trx.SetAutoGratuityAmount(null);
            // Two of 4101 give a service charge of 4.0 and a gratuity of 6.0. The net is 54.0, so
            // the lines alone come to 44.0.
            Assert.Equal(new[] { 4.0, 6.0, 54.0 }, new[] { trx.GetServiceChargeAmountForTransaction(), trx.GetGratuityAmountForTransaction(), trx.Net_Transaction_Amount });
            // Applying the service charge a second time throws message 4504.
            Assert.Equal("Message 4504", Assert.Throws<ValidationException>(() => trx.ApplyServiceCharges(null)).Message);
            trx.CancelServiceChargeLine(null);
            trx.CancelAutoGratuityLine(null);
            // Cancelling both charge lines takes off 4.0 + 6.0 and returns the net to 44.0.
            Assert.Equal(44.0, trx.Net_Transaction_Amount);
            // Cancelling the service charge again, once none is left, throws message 4506.
            Assert.Equal("Message 4506", Assert.Throws<ValidationException>(() => trx.CancelServiceChargeLine(null)).Message);
        }

        [Fact]
        public void AProfileExemptsItsTaxStructureAndTheSavedTaxLinesFollow()
        {
            Transaction trx = Sale(302, 2);
            string message = string.Empty;
            // The order is saved before the profile is applied, so the tax lines already exist in
            // TrxTaxLines.
            Assert.Equal(0, trx.SaveOrder(ref message));
            trx.ApplyProfile(4001);
            // Profile 4001 halves the tax on two 302s from 1.44 to 0.72, and the net becomes 8.0 +
            // 0.72 = 8.72.
            Assert.Equal(new[] { 0.72, 8.72 }, new[] { trx.Tax_Amount, trx.Net_Transaction_Amount });
            // executeScalar returns the first row only, and that row's tax structure is 2.
            Assert.Equal(2, Convert.ToInt32(utilities.executeScalar("select TaxStructureId from TrxTaxLines where TrxId = @trxId", new System.Data.SqlClient.SqlParameter("@trxId", trx.Trx_id))));
        }

        [Fact]
        public void CashIsRoundedAndTheDifferenceIsARoundOffPayment()
        {
            Transaction trx = Sale(302, 1);
            PaymentModeDTO cash = new PaymentMode(Example.Site1, 1, null, false, false).GetPaymentModeDTO;
            // Unlike Paid, no tendered amount is set on the cash payment.
            trx.TransactionPaymentsDTOList.Add(new TransactionPaymentsDTO { PaymentModeId = 1, paymentModeDTO = cash, Amount = trx.Net_Transaction_Amount, PaymentDate = ServerDateTime.Now });
            // The round-off payment is created before the save, so it is saved with the cash
            // payment.
            trx.CreateRoundOffPayment();
            string message = string.Empty;
            Assert.True(trx.SaveTransacation(ref message) == 0, message);
            // Net 4.72 in cash is rounded to a 4.7 payment, and the 0.02 difference becomes a
            // second round-off payment.
            Assert.Equal(new[] { 4.7, 0.02 }, trx.TransactionPaymentsDTOList.Select(p => Math.Round(p.Amount, 2)));
            Assert.Equal(Transaction.TrxStatus.CLOSED, trx.Status);
        }

        [Fact]
        public void ATipIsSharedByItsUsersAndCountsInTheTipAmount()
        {
            Transaction trx = Sale(301, 1);
            PaymentModeDTO cash = new PaymentMode(Example.Site1, 1, null, false, false).GetPaymentModeDTO;
            // The cash payment carries a tip of 1.5 on top of the net amount.
            trx.TransactionPaymentsDTOList.Add(new TransactionPaymentsDTO { PaymentModeId = 1, paymentModeDTO = cash, Amount = trx.Net_Transaction_Amount, TipAmount = 1.5, PaymentDate = ServerDateTime.Now });
            string message = string.Empty;
            Assert.True(trx.SaveTransacation(ref message) == 0, message);
            // PaymentId is read from the list after the save, which is when it gets its id.
            int paymentId = trx.TransactionPaymentsDTOList[0].PaymentId;
            // The tip of the saved payment is shared between users 1 and 2, which writes two
            // TipPayment rows.
            Assert.True(trx.CreateTipPayment(paymentId, new List<int> { 1, 2 }, null));
            // getTotalPaidAmount is called before Tip_Amount is read, and Tip_Amount then shows
            // the 1.5 tip.
            trx.getTotalPaidAmount(null);
            Assert.Equal(1.5, trx.Tip_Amount);
            Assert.Equal(2, Convert.ToInt32(utilities.executeScalar("select count(*) from TipPayment where PaymentId = @paymentId", new System.Data.SqlClient.SqlParameter("@paymentId", paymentId))));
        }
    }
}
