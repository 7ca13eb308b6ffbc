/*
 * Drives TransactionBL over stored transactions of the example data. It produces print details,
 * receipt and ticket text with their HTML forms, and template-filled e-mails. It also covers
 * debit-card payment, rider assignment and online execution onto cards. Several tests build the BL
 * twice for one transaction to show that the first call's effect is kept: a second print build
 * yields no receipt, and a second online run is refused. PaidByCard runs ApplyDebitCardPayment
 * twice, first to price the sale and then to commit and close it with a card payment of that
 * price.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Customer.Accounts;
using Meldavel.Fennetix.Device.PaymentGateway;
using Xunit;

namespace Meldavel.Fennetix.Transaction.Tests
{
    /// <summary>TransactionBL on the saved transactions of the example: receipts, tickets and e-mails from the data's templates.</summary>
    public class ReceiptJobTests
    {
        public ReceiptJobTests()
        {
            // xUnit runs this before every test.
            Example.Use();
        }

        [Fact]
        public void PrintDetailsHoldTheReceiptAndTheTicketsOfTheLinesNotPrintedYet()
        {
            TransactionBL transactionBL = new TransactionBL(Example.Site1, 2001);
            transactionBL.BuildTransactionWithPrintDetails(new Utilities(Example.Site1));
            Assert.Equal(new[] { "Trampoline hour", "1 x 15.00", "16.50" }, transactionBL.TransactionDTO.ReceiptDTO.ReceiptLines[3].Data);
            Assert.Equal("Admits 1", transactionBL.TransactionDTO.TicketPrinterMapDTOList.Single().TicketDTOList.Single().PrintObjectList[1].TextValue);
            transactionBL = new TransactionBL(Example.Site1, 2001);
            transactionBL.BuildTransactionWithPrintDetails(new Utilities(Example.Site1));
            // A fresh TransactionBL for 2001, built after the first one, gets no ReceiptDTO, so
            // the first build left no line unprinted.
            Assert.Null(transactionBL.TransactionDTO.ReceiptDTO);
        }

        [Fact]
        public void TheReceiptAndTicketsOfThePOSComeWithTheirEMails()
        {
            TransactionBL transactionBL = TransactionJobTests.Prepared(2001);
            transactionBL.TransactionDTO.PosMachine = "POS-1";
            transactionBL.BuildTransactionReceiptAndTickets(true, true);
            TransactionDTO dto = transactionBL.TransactionDTO;
            // Worked: the 16.50 trampoline line together with the 5.50 soda line gives the total
            // of 22.00.
            Assert.Contains("\nTrampoline hour  1 x 15.00  16.50\nTax  2.00\nTotal  22.00", dto.Receipt);
            Assert.Equal("Trampoline hour\nAdmits 1\nINV-2001 2030-01-11 11:00", dto.Tickets);
            Assert.EndsWith("<pre>" + dto.Receipt + "</pre>", dto.ReceiptHTML);
            Assert.EndsWith("<pre>" + dto.Tickets + "</pre>", dto.TicketsHTML);
            transactionBL = TransactionJobTests.Prepared(2001);
            transactionBL.TransactionDTO.PosMachine = "POS-9";
            // With POS-9 the build throws a plain Exception whose message ends with the name of
            // the machine running the test.
            Assert.Equal("Message 1743: " + Environment.MachineName, Assert.Throws<Exception>(() => transactionBL.BuildTransactionReceiptAndTickets(true, true)).Message);
        }

        [Fact]
        public void EMailsFillTheTemplateNamedOrEndInTheCodesMessage()
        {
            TransactionBL transactionBL = TransactionJobTests.Prepared(2001);
            Assert.StartsWith("<p>Dear Ada Moreau, thank you for your purchase INV-2001 of 2030-01-11 11:00.</p><p>Soda x 2: 5.50<br/>Trampoline hour x 1: 16.50</p><p>Total 22.00 (tax 2.00)</p>",
                transactionBL.GenerateReceiptEMailFromTemplate("Online receipt"));
            Assert.StartsWith("<p>Your tickets of INV-2001, Ada Moreau: Soda x 2", transactionBL.GenerateTicketEMailFromTemplate("Online tickets"));
            // An unknown template name fails differently per call. The receipt e-mail names the
            // setting and the template, while the ticket e-mail gives a coded message with the
            // name appended directly.
            Assert.Equal("Email template for ONLINE_RECEIPT_EMAIL_TEMPLATE is not set : Nope", Assert.Throws<Exception>(() => transactionBL.GenerateReceiptEMailFromTemplate("Nope")).Message);
            Assert.Equal("Message 1962Nope", Assert.Throws<Exception>(() => transactionBL.GenerateTicketEMailFromTemplate("Nope")).Message);
        }

        private static TransactionDTO PaidByCard(int productId, decimal quantity)
        {
            TransactionDTO request = new TransactionDTO { PrimaryCard = "GC002001", TransactionLinesDTOList = new List<TransactionLineDTO>
                { new TransactionLineDTO { ProductId = productId, Quantity = quantity, ClientGuid = Guid.NewGuid().ToString() } } };
            TransactionBL transactionBL = new TransactionBL(Example.Site1, request);
            // The first call on the unpaid request only prices it, and the net amount read here
            // becomes the card payment below.
            decimal amount = transactionBL.ApplyDebitCardPayment().TransactionNetAmount.Value;
            // Both flags are set only for the second call, which then saves and closes the sale.
            request.CommitTransaction = request.CloseTransaction = true;
            request.TrxPaymentsDTOList = new List<TransactionPaymentsDTO> { new TransactionPaymentsDTO { PaymentModeId = 2001, CardId = 2001, Amount = (double)amount,
                paymentModeDTO = new PaymentMode(Example.Site1, 2001, null, false, false).GetPaymentModeDTO, PaymentDate = ServerDateTime.Now } };
            return transactionBL.ApplyDebitCardPayment();
        }

        [Fact]
        public void TheCardsCreditsPayTheSaleUnlessTheyAreTooFew()
        {
            decimal before = new AccountBL(Example.Site1, 2001).AccountDTO.Credits.Value;
            TransactionDTO saved = PaidByCard(302, 2);
            // Worked: quantity 2 of product 302 at 4.72 gives 9.44. That amount is taken from card
            // account 2001's credits and stored as its payment row.
            Assert.Equal(new object[] { "CLOSED", 9.44m }, new object[] { saved.Status, saved.TransactionNetAmount });
            Assert.Equal(before - 9.44m, new AccountBL(Example.Site1, 2001).AccountDTO.Credits);
            Assert.Equal(9.44m, Convert.ToDecimal(new Utilities(Example.Site1).executeScalar("select sum(amount) from TrxPayments where TrxId = @trxId and CardId = 2001",
                new System.Data.SqlClient.SqlParameter("@trxId", saved.TransactionId))));
            // Quantity 20 costs 20 × 4.72 = 94.4, more than the card's credits, so the
            // ValidationException message starts with that amount.
            Assert.StartsWith("Message 49: 94.4, ", Assert.Throws<ValidationException>(() => PaidByCard(302, 20)).Message);
        }

        [Fact]
        public void ARiderIsAssignedToTheDeliveryOrderAndUnassignedAgain()
        {
            TransactionOrderDispensingDTO dispensing = new TransactionBL(Example.Site1, 2002).AssignRider(new TransactionDeliveryDetailsDTO { RiderId = 2002 });
            // The newly added delivery details row is taken as the last in the list.
            TransactionDeliveryDetailsDTO assigned = dispensing.TransactionDeliveryDetailsDTOList.Last();
            Assert.Equal(new object[] { 2002, true }, new object[] { assigned.RiderId, assigned.IsActive });
            dispensing = new TransactionBL(Example.Site1, 2002).UnAssignRider(assigned);
            // Unassigning keeps the row, found again by its id, and only clears IsActive.
            Assert.False(dispensing.TransactionDeliveryDetailsDTOList.Single(d => d.TransactionDeliveryDetailsId == assigned.TransactionDeliveryDetailsId).IsActive);
            // Transaction 2001 has no order dispensing details, so both calls are refused.
            TransactionBL noOrder = new TransactionBL(Example.Site1, 2001);
            Assert.Equal("Cannot assign rider as order dispensing details are missing for the transaction",
                Assert.Throws<ValidationException>(() => noOrder.AssignRider(new TransactionDeliveryDetailsDTO { RiderId = 2002 })).Message);
            Assert.Equal("Cannot unassign rider as order dispensing details are missing for the transaction", Assert.Throws<ValidationException>(() => noOrder.UnAssignRider(assigned)).Message);
        }

        [Fact]
        public void AnOnlineSaleIsExecutedOntoThePhysicalCardsOnce()
        {
            Utilities utilities = new Utilities(Example.Site1);
            decimal before = new AccountBL(Example.Site1, 2001).AccountDTO.Credits.Value;
            TransactionBL transactionBL = new TransactionBL(Example.Site1, 2003);
            List<TransactionLineDTO> tempCardLines = transactionBL.TransactionDTO.TransactionLinesDTOList;
            transactionBL.ExecuteOnlineTransaction(utilities, null, tempCardLines, new List<string> { "GC002020", "GC002001" });
            Card card = new Card("GC002020", "test", utilities);
            // After the run, the first card is issued to customer 2 with 20 credits and 5 bonus.
            // Account 2001 gains 10 credits, and account 2002 is no longer valid.
            Assert.Equal(new object[] { "ISSUED", 2, 20.0, 5.0 }, new object[] { card.CardStatus, card.customer_id, card.credits, card.bonus });
            Assert.Equal(before + 10, new AccountBL(Example.Site1, 2001).AccountDTO.Credits);
            Assert.False(new AccountBL(Example.Site1, 2002).AccountDTO.ValidFlag);
            // A second run on the same transaction, even with another card number, is refused with
            // a coded message naming the transaction.
            Assert.Equal("Message 1684: T0002003",
                Assert.Throws<Exception>(() => transactionBL.ExecuteOnlineTransaction(utilities, null, tempCardLines, new List<string> { "GC002021", "GC002001" })).Message);
        }
    }
}
