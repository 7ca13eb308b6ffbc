/*
 * Runs two card jobs end to end through Transaction. In the first, a locker sale is saved, a
 * return line then refunds its deposit, and any further return is refused. In the second, a
 * variable card line is saved and its credit plus is read back from both the account and a fresh
 * Card. Saved is the shared finishing step: it pays each sale in cash for its net amount and then
 * saves it.
 */
using System.Linq;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Customer.Accounts;
using Meldavel.Fennetix.Device.Lockers;
using Meldavel.Fennetix.Device.PaymentGateway;
using Xunit;

namespace Meldavel.Fennetix.Transaction.Tests
{
    /// <summary>
    /// The jobs trx-locker-return and trx-card on a variable card: a locker's deposit refunded by its return (card GC007005, locker 7003
    /// with a deposit of 5), and a tax-inclusive variable card loading credit plus at 2 credits a unit of its net price (card GC009803, product 9801).
    /// </summary>
    public class LockerAndVariableCardJobTests
    {
        /// <summary>
        /// Set in the constructor, which xUnit runs anew for every test, so each test starts after
        /// its own Example.Use.
        /// </summary>
        private readonly Utilities utilities;

        public LockerAndVariableCardJobTests()
        {
            Example.Use();
            utilities = new Utilities(Example.Site1);
        }

        /// <summary>Pays the sale's net amount in cash and saves it.</summary>
        private static Transaction Saved(Transaction trx)
        {
            string message = string.Empty;
            // Amounts are recalculated first because the payment copies Net_Transaction_Amount
            // into both Amount and TenderedAmount. A negative net, as on the locker return, gives
            // a negative cash payment.
            trx.updateAmounts();
            trx.TransactionPaymentsDTOList.Add(new TransactionPaymentsDTO { PaymentModeId = 1, paymentModeDTO = new PaymentMode(trx.Utilities.ExecutionContext, 1, null, false, false).GetPaymentModeDTO,
                Amount = trx.Net_Transaction_Amount, TenderedAmount = trx.Net_Transaction_Amount, PaymentDate = ServerDateTime.Now });
            Assert.True(trx.SaveTransacation(ref message) == 0, message);
            return trx;
        }

        private Card Card(string cardNumber)
        {
            return new Card(cardNumber, "test", utilities);
        }

        [Fact]
        public void ALockerReturnRefundsTheDepositHeldOnceAndMarksTheAllocationRefunded()
        {
            Transaction sale = new Transaction(utilities);
            string message = string.Empty;
            LockerAllocationDTO allocation = new LockerAllocationDTO { LockerId = 1, CardNumber = "GC007005", ValidFromTime = ServerDateTime.Now, ValidToTime = ServerDateTime.Now.AddHours(2) };
            Assert.True(sale.createLockerProduct(Card("GC007005"), 7003, -1, 1, allocation, FennetixLockCardHandlerDTO.LockerMake.NONE.ToString(), null, ref message, null) == 0, message);
            Saved(sale);
            Transaction lockerReturn = new Transaction(utilities);
            Assert.True(lockerReturn.createTransactionLine(Card("GC007005"), 7004, 1, ref message) == 0, message);
            // The second call on the same card in the same transaction returns 1 instead of 0,
            // which the test name reads as the deposit being refunded only once.
            Assert.Equal(1, lockerReturn.createTransactionLine(Card("GC007005"), 7004, 1, ref message));
            Assert.Equal("Message 1668", message);
            Saved(lockerReturn);
            // The valid line and the single cash payment both carry minus the deposit of 5.
            Assert.Equal(new[] { -5.0, -5.0 }, new[] { lockerReturn.TrxLines.Single(l => l.LineValid).LineAmount, lockerReturn.TransactionPaymentsDTOList.Single().Amount });
            Assert.True(new LockerAllocation(allocation.Id).GetLockerAllocationDTO.Refunded);
            // After the return is saved, the card no longer has an allocation, so a new
            // transaction cannot add another return.
            Assert.Equal(1, new Transaction(utilities).createTransactionLine(Card("GC007005"), 7004, 1, ref message));
            Assert.Equal("No locker allocated for the card:GC007005", message);
        }

        [Fact]
        public void AVariableCardLoadsItsNetAmountTimesItsCreditsPerUnitAsCreditPlusShownOnTheCard()
        {
            Transaction trx = new Transaction(utilities);
            string message = string.Empty;
            Assert.True(trx.createTransactionLine(Card("GC009803"), 9801, 22, 1, ref message) == 0, message);
            Saved(trx);
            // Worked: the tax-inclusive 22 entered is split into a net Price of 20 and a
            // LineAmount of 22. At 2 credits a unit of net price, 20 × 2 gives the 40 credit plus
            // checked below.
            Assert.Equal(new[] { 20.0, 22.0 }, new[] { trx.TrxLines.Single().Price, trx.TrxLines.Single().LineAmount });
            AccountDTO account = new AccountBL(Example.Site1, Card("GC009803").card_id, true, true).AccountDTO;
            Assert.Equal(new[] { 40m }, account.AccountCreditPlusDTOList.Select(c => c.CreditPlusBalance));
            // The load goes only to credit plus, and plain Credits stay 0.
            Assert.Equal(0, account.Credits);
            Assert.Equal(40, Card("GC009803").CreditPlusCardBalance);
        }
    }
}
