/*
 * Checks what a card sale leaves on its cards, as read back through a reload of the account or a
 * later sale. Two helpers do the set-up. `CardSale` makes one card line, and `Saved` pays the net
 * amount in cash (mode 1) and asserts that the save returned 0. `Reloaded` reads the card's
 * account again, so each assertion sees saved rows rather than in-memory state. The tests cover
 * discounts, credit plus paying a sale, parent and child cards, conversion to play time, online
 * sales executed onto cards, booking seats, and special pricing.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.CardCore;
using Meldavel.Fennetix.Customer.Accounts;
using Meldavel.Fennetix.Device.PaymentGateway;
using Meldavel.Fennetix.Product;
using Xunit;

namespace Meldavel.Fennetix.Transaction.Tests
{
    /// <summary>What a card sale leaves on the cards (games, credit plus, discounts, child card links, play time, tasks) found again by the next sale or a reload.</summary>
    public class CardEntitlementTests
    {
        private readonly Utilities utilities;

        public CardEntitlementTests()
        {
            Example.Use();
            utilities = new Utilities(Example.Site1);
        }

        /// <summary>The transaction's lines paid in cash and saved.</summary>
        private static Transaction Saved(Transaction trx, Action<Transaction> beforeSave = null)
        {
            // Any text the save fails with is left here and used as the assertion's message.
            string message = string.Empty;
            // The amounts are brought up to date first, so the cash payment covers exactly the
            // current net amount.
            trx.updateAmounts();
            trx.TransactionPaymentsDTOList.Add(new TransactionPaymentsDTO { PaymentModeId = 1, paymentModeDTO = new PaymentMode(trx.Utilities.ExecutionContext, 1, null, false, false).GetPaymentModeDTO,
                Amount = trx.Net_Transaction_Amount, TenderedAmount = trx.Net_Transaction_Amount, PaymentDate = ServerDateTime.Now });
            if (beforeSave != null)
            {
                // The hook runs after the payment is added and just before the save, so the lines
                // it changes are the lines that get saved.
                beforeSave(trx);
            }
            Assert.True(trx.SaveTransacation(ref message) == 0, message);
            return trx;
        }

        private Transaction CardSale(string cardNumber, int productId, double price = -1, Action<Transaction> beforeSave = null)
        {
            Transaction trx = new Transaction(utilities);
            string message = string.Empty;
            // Without a `price` argument, -1 is passed through unchanged.
            Assert.True(trx.createTransactionLine(new Card(cardNumber, "test", utilities), productId, price, 1, ref message) == 0, message);
            return Saved(trx, beforeSave);
        }

        private AccountDTO Reloaded(string cardNumber)
        {
            return new AccountBL(Example.Site1, new Card(cardNumber, "test", utilities).card_id, true, true).AccountDTO;
        }

        [Fact]
        public void TheDiscountACardGetsFromItsSaleIsAppliedToItsNextSale()
        {
            CardSale("GC007101", 311);
            // The first sale of product 311 leaves exactly one discount on the card, with discount
            // id 2.
            Assert.Equal(2, Reloaded("GC007101").AccountDiscountDTOList.Single().DiscountId);
            Transaction recharge = CardSale("GC007101", 312);
            // The recharge of 10 is cut by that discount: 10 - 2 = 8 net.
            Assert.Equal(new[] { 10.0, 2.0, 8.0 }, new[] { recharge.Transaction_Amount, recharge.Discount_Amount, recharge.Net_Transaction_Amount });
        }

        [Fact]
        public void AVariableCardsCreditPlusIsKeptOnTheCardAndPaysASale()
        {
            CardSale("GC007002", 7001, 15);
            Assert.Equal(new[] { 20m, 15m }, Reloaded("GC007002").AccountCreditPlusDTOList.Select(c => c.CreditPlusBalance));
            Card card = new Card("GC007002", "test", utilities);
            Assert.Equal(35, card.CreditPlusCardBalance);
            TransactionDTO request = new TransactionDTO { PrimaryCard = card.CardNumber, TransactionLinesDTOList = new List<TransactionLineDTO>
                { new TransactionLineDTO { ProductId = 302, Quantity = 2, ClientGuid = Guid.NewGuid().ToString() } } };
            TransactionBL transactionBL = new TransactionBL(Example.Site1, request);
            // This first call runs with no commit or close flags set. It is only used to get the
            // net amount that the credit plus payment must cover.
            double amount = (double)transactionBL.ApplyDebitCardPayment().TransactionNetAmount.Value;
            request.CommitTransaction = request.CloseTransaction = true;
            request.TrxPaymentsDTOList = new List<TransactionPaymentsDTO> { new TransactionPaymentsDTO { PaymentModeId = 2001, CardId = card.card_id, Amount = 0, PaymentUsedCreditPlus = amount,
                paymentModeDTO = new PaymentMode(Example.Site1, 2001, null, false, false).GetPaymentModeDTO, PaymentDate = ServerDateTime.Now } };
            // The second call on the same request now carries the commit and close flags and the
            // credit plus payment.
            TransactionDTO saved = transactionBL.ApplyDebitCardPayment();
            Assert.Equal("CLOSED", saved.Status);
            // Only the entry that held 20 was drawn on: 20 - 10.56 = 9.44. The payment rows tied
            // to credit plus 7002 add up to that same 9.44.
            Assert.Equal(new[] { 10.56m, 15m }, Reloaded("GC007002").AccountCreditPlusDTOList.Select(c => c.CreditPlusBalance));
            Assert.Equal(9.44m, Convert.ToDecimal(utilities.executeScalar("select sum(amount) from TrxPayments where TrxId = @trxId and CardCreditPlusId = 7002",
                new SqlParameter("@trxId", saved.TransactionId))));
        }

        [Fact]
        public void ASaleOfAParentCardMovesItsEntitlementsToTheChildCardsAndLinksThem()
        {
            Transaction trx = new Transaction(utilities);
            string message = string.Empty;
            // An empty line object is handed to the parent's line creation. The two child lines
            // then point at the same object.
            Transaction.TransactionLine parentLine = new Transaction.TransactionLine();
            Assert.Equal(0, trx.createTransactionLine(new Card("GC007110", "test", utilities), 311, -1, 1, null, ref message, parentLine));
            Assert.Equal(0, trx.createTransactionLine(new Card("GC007111", "test", utilities), 313, 0, 1, parentLine, ref message));
            Assert.Equal(0, trx.createTransactionLine(new Card("GC007112", "test", utilities), 313, 0, 1, parentLine, ref message));
            Saved(trx);
            // Read as credits and bonus per card: the parent ends with 0 and 0, while the children
            // hold 10 and 3, and 10 and 2.
            Assert.Equal(new decimal?[] { 0, 0, 10, 3, 10, 2 }, new[] { "GC007110", "GC007111", "GC007112" }.Select(Reloaded).SelectMany(a => new[] { a.Credits, a.Bonus }));
            Assert.Equal(2, Convert.ToInt32(utilities.executeScalar("select count(*) from tasks where TrxId = @trxId", new SqlParameter("@trxId", trx.Trx_id))));
            Transaction next = new Transaction(utilities);
            // This is a new sale on a card that is already a child of GC007110.
            Assert.Equal(0, next.createTransactionLine(new Card("GC007111", "test", utilities), 312, 1, ref message));
            next.TrxLines[0].LinkAsChildCard = true;
            // The list of new links comes back empty, while the existing link is still found by
            // child card id below.
            Assert.Empty(next.BuildParentChildCardList());
            Assert.Equal(new Card("GC007110", "test", utilities).card_id, new ParentChildCardsListBL(Example.Site1).GetParentChildCardsDTOList(new List<KeyValuePair<ParentChildCardsDTO.SearchByParameters, string>>
                { new KeyValuePair<ParentChildCardsDTO.SearchByParameters, string>(ParentChildCardsDTO.SearchByParameters.CHILD_CARD_ID, next.TrxLines[0].card.card_id.ToString()) }).Single().ParentCardId);
        }

        [Fact]
        public void CreditsOfLinesMarkedForConversionBecomePlayTime()
        {
            string conversion = Guid.NewGuid().ToString();
            // The hook marks every line for conversion with one shared GUID before the save.
            CardSale("GC007120", 311, -1, t => t.TrxLines.ForEach(l => { l.MultiPointConversionRequired = true; l.ConvertToTimeGuid = conversion; }));
            AccountDTO account = Reloaded("GC007120");
            // The 20 lands in Time and the credits stay at 0.
            Assert.Equal(new decimal?[] { 0, 20 }, new[] { account.Credits, account.Time });
        }

        [Fact]
        public void AnOnlineSaleExecutedOntoAnIssuedOrANewCardTakesTheTempCardsEntitlements()
        {
            TransactionBL transactionBL = new TransactionBL(Example.Site1, 7001);
            // Online transaction 7001 is executed onto the already issued card GC007004.
            transactionBL.ExecuteOnlineTransaction(utilities, null, transactionBL.TransactionDTO.TransactionLinesDTOList, new List<string> { "GC007004" });
            AccountDTO account = Reloaded("GC007004");
            Assert.Equal(new decimal?[] { 30, 5 }, new[] { account.Credits, account.Bonus });
            // The card ends with game 7001, credit plus 7003 and discount 7001, the same row ids
            // that the online sale's entitlements carry.
            Assert.Equal(new object[] { 7001, 7003, 7001 }, new object[] { account.AccountGameDTOList.Single().AccountGameId, account.AccountCreditPlusDTOList.Single().AccountCreditPlusId,
                account.AccountDiscountDTOList.Single().AccountDiscountId });
            Assert.Equal(10, new Card("GC007004", "test", utilities).CreditPlusCardBalance);
            TransactionBL ontoNewCard = new TransactionBL(Example.Site1, 7002);
            // Transaction 7002 is executed the same way, this time onto card GC007006.
            ontoNewCard.ExecuteOnlineTransaction(utilities, null, ontoNewCard.TransactionDTO.TransactionLinesDTOList, new List<string> { "GC007006" });
            account = Reloaded("GC007006");
            Assert.Equal(new object[] { 20m, 5m, 7002, 7004, 7002 }, new object[] { account.Credits, account.Bonus, account.AccountGameDTOList.Single().AccountGameId,
                account.AccountCreditPlusDTOList.Single().AccountCreditPlusId, account.AccountDiscountDTOList.Single().AccountDiscountId });
            // Afterwards, card id 7006 holds no rows in any of the three entitlement tables.
            Assert.Equal(0, Convert.ToInt32(utilities.executeScalar("select (select count(*) from cardGames where card_id = 7006) + (select count(*) from CardCreditPlus where Card_Id = 7006)"
                + " + (select count(*) from cardDiscounts where card_id = 7006)")));
        }

        [Fact]
        public void TheSeatsOfABookingAreSavedAndTakenOnTheirSchedule()
        {
            DateTime from = Example.Day.AddDays(1).AddHours(10);
            AttractionBooking booking = new AttractionBooking(Example.Site1, new AttractionBookingDTO { AttractionProductId = 101, BookedUnits = 1, FacilityMapId = 1, AttractionScheduleId = 1,
                AttractionPlayId = 1, AttractionPlayName = "Jump session", ScheduleFromDate = from, ScheduleToDate = from.AddHours(1), AvailableUnits = 20 });
            // The seat is added to the booking before the line is made from it, so it is saved
            // with the booking.
            booking.AttractionBookingDTO.AttractionBookingSeatsDTOList.Add(new AttractionBookingSeatsDTO { SeatId = 7001, SeatName = "Trampoline A" });
            Transaction trx = new Transaction(utilities);
            string message = string.Empty;
            Assert.True(trx.createTransactionLine(null, 101, booking, -1, 1, ref message) == 0, message);
            Saved(trx);
            Transaction loaded = new TransactionUtils(utilities).CreateTransactionFromDB(trx.Trx_id, utilities);
            // After a reload, the line's attraction details end with the booked seat's name.
            Assert.EndsWith(":Trampoline A", loaded.TrxLines.Single().AttractionDetails);
            // On facility 11 for schedule 1 at that time, the first seat carries this booking's id
            // and the second, with -1, is not booked.
            Assert.Equal(new[] { booking.AttractionBookingDTO.BookingId, -1 }, new FacilitySeatsBL(Example.Site1).GetFacilitySeats(11, 1, from).Select(s => s.BookedSeat));
        }

        [Fact]
        public void TheSpecialPricingTaskOfASaleIsFoundWhenTheSaleIsLoaded()
        {
            Transaction trx = new Transaction(utilities);
            string message = string.Empty;
            Assert.Equal(0, trx.createTransactionLine(null, 301, 1, ref message));
            // This is set on the environment of the Utilities that does the save.
            utilities.FennetixEnv.specialPricingId = 7001;
            Saved(trx);
            // A separate Utilities starts without the value, so 7001 can only reach it through
            // loading the saved sale.
            Utilities other = new Utilities(Example.Site1);
            new TransactionUtils(other).CreateTransactionFromDB(trx.Trx_id, other);
            Assert.Equal(7001, other.FennetixEnv.specialPricingId);
        }
    }
}
