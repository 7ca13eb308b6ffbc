using System;
using System.Collections.Generic;
using System.Linq;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Customer.Accounts;
using Meldavel.Fennetix.Device.PaymentGateway;

namespace Meldavel.Fennetix.Transaction.Example
{
    /// <summary>
    /// TransactionBL on a saved transaction as the POS and the online store call it: receipts and tickets from the POS machine's
    /// printer templates, e-mails from the e-mail templates of the data folder, a sale paid by a card's credits, the rider of a
    /// delivery order, an online sale executed onto physical cards.
    /// </summary>
    internal static class ReceiptJobs
    {
        internal static readonly Dictionary<string, Func<ExecutionContext, string[], object>> Jobs = new Dictionary<string, Func<ExecutionContext, string[], object>>
        {
            { "trx-print-details", (c, a) =>
                {
                    // the receipt and the tickets of the lines not printed yet; they are marked printed
                    TransactionBL transactionBL = new TransactionBL(c, int.Parse(a[0]));
                    transactionBL.BuildTransactionWithPrintDetails(new Utilities(c));
                    TransactionDTO dto = transactionBL.TransactionDTO;
                    return dto.ReceiptDTO == null ? (object)"Nothing to print" : new
                    {
                        Receipt = dto.ReceiptDTO.ReceiptLines.Select(l => l.TemplateSection + ": " + string.Join(" | ", l.Data)),
                        Tickets = (dto.TicketPrinterMapDTOList ?? new List<Printer.TicketPrinterMapDTO>()).SelectMany(m => m.TicketDTOList.Select(t => new
                            { m.POSPrinterDTO.PrinterName, t.PaperSize, Texts = t.PrintObjectList.Select(o => o.Location.X + "," + o.Location.Y + ": " + o.TextValue) }))
                    };
                } },
            { "trx-receipt-tickets", (c, a) =>
                {
                    // as the online store asks it of the POS named (its receipt printer and ticket printer), with the e-mails of both
                    TransactionBL transactionBL = TransactionJobs.Prepared(c, int.Parse(a[0]));
                    transactionBL.TransactionDTO.PosMachine = a.Length > 1 ? a[1] : c.POSMachineName;
                    transactionBL.BuildTransactionReceiptAndTickets(true, true);
                    TransactionDTO dto = transactionBL.TransactionDTO;
                    return new { dto.Receipt, dto.ReceiptHTML, dto.Tickets, dto.TicketsHTML };
                } },
            { "trx-card-pay", (c, a) =>
                {
                    // the POS prices the lines, then closes the sale paid by the card it read: its card balance credit plus pays first, its credits the rest
                    Card card = new Card(a[0], c.GetUserId(), new Utilities(c));
                    TransactionDTO request = new TransactionDTO { PrimaryCard = card.CardNumber, TransactionLinesDTOList = new List<TransactionLineDTO>
                        { new TransactionLineDTO { ProductId = int.Parse(a[1]), Quantity = decimal.Parse(a[2]), ClientGuid = Guid.NewGuid().ToString() } } };
                    TransactionBL transactionBL = new TransactionBL(c, request);
                    double amount = (double)(transactionBL.ApplyDebitCardPayment().TransactionNetAmount ?? 0);
                    double creditPlus = Math.Min(card.CreditPlusCardBalance, amount);
                    request.CommitTransaction = request.CloseTransaction = true;
                    request.TrxPaymentsDTOList = new List<TransactionPaymentsDTO> { new TransactionPaymentsDTO { PaymentModeId = 2001, CardId = card.card_id, Amount = amount - creditPlus,
                        PaymentUsedCreditPlus = creditPlus, paymentModeDTO = new PaymentMode(c, 2001, null, false, false).GetPaymentModeDTO, PaymentDate = ServerDateTime.Now } };
                    TransactionDTO saved = transactionBL.ApplyDebitCardPayment();
                    return new { saved.TransactionId, saved.TransactionNumber, saved.Status, saved.TransactionNetAmount,
                        Payments = new Utilities(c).executeDataTable("select PaymentId, PaymentModeId, CardId, CardCreditPlusId, Amount from TrxPayments where TrxId = @trxId",
                            new System.Data.SqlClient.SqlParameter("@trxId", saved.TransactionId)),
                        CardCreditsAfter = new AccountBL(c, card.card_id).AccountDTO.Credits, CardCreditPlusBalanceAfter = new Card(a[0], c.GetUserId(), new Utilities(c)).CreditPlusCardBalance };
                } },
            { "trx-assign-rider", (c, a) => Riders(new TransactionBL(c, int.Parse(a[0])).AssignRider(new TransactionDeliveryDetailsDTO { RiderId = int.Parse(a[1]) })) },
            { "trx-unassign-rider", (c, a) =>
                {
                    // the rider of the order's latest active delivery details
                    TransactionBL transactionBL = new TransactionBL(c, int.Parse(a[0]));
                    TransactionOrderDispensingDTO dispensing = transactionBL.TransactionDTO.TransctionOrderDispensingDTO;
                    return Riders(transactionBL.UnAssignRider(dispensing == null ? null : dispensing.TransactionDeliveryDetailsDTOList.LastOrDefault(d => d.IsActive)));
                } },
            { "trx-execute-online", (c, a) =>
                {
                    // the lines of the temp cards (numbers starting with T) go onto the physical cards given, one for each line in order
                    TransactionBL transactionBL = new TransactionBL(c, int.Parse(a[0]));
                    List<TransactionLineDTO> tempCardLines = transactionBL.TransactionDTO.TransactionLinesDTOList.Where(l => l.CardNumber != null && l.CardNumber.StartsWith("T")).ToList();
                    transactionBL.ExecuteOnlineTransaction(new Utilities(c), null, tempCardLines, a.Skip(1).ToList());
                    List<string> numbers = tempCardLines.Select(l => l.CardNumber).Concat(a.Skip(1)).ToList();
                    return new Utilities(c).executeDataTable("select card_id, card_number, customer_id, valid_flag, credits, bonus, (select count(*) from cardGames g where g.card_id = c.card_id) games, "
                        + "(select isnull(sum(CreditPlusBalance), 0) from CardCreditPlus p where p.Card_Id = c.card_id) credit_plus, "
                        + "(select count(*) from cardDiscounts d where d.card_id = c.card_id) discounts from cards c where card_number in ("
                        + string.Join(", ", numbers.Select((n, i) => "@n" + i)) + ") order by card_id", numbers.Select((n, i) => new System.Data.SqlClient.SqlParameter("@n" + i, n)).ToArray());
                } },
            { "trx-email-receipt", (c, a) => TransactionJobs.Prepared(c, int.Parse(a[0])).GenerateReceiptEMailFromTemplate(a[1]) },
            { "trx-email-tickets", (c, a) => TransactionJobs.Prepared(c, int.Parse(a[0])).GenerateTicketEMailFromTemplate(a[1]) },
        };

        private static object Riders(TransactionOrderDispensingDTO dispensing)
        {
            return new { dispensing.TransactionOrderDispensingId, dispensing.TransactionId,
                Riders = dispensing.TransactionDeliveryDetailsDTOList.Select(d => new { d.TransactionDeliveryDetailsId, d.RiderId, d.IsActive }) };
        }
    }
}
