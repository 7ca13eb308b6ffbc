using System;
using System.Collections.Generic;
using System.Linq;
using Meldavel.Core.Utilities;

namespace Meldavel.Fennetix.Transaction.Example
{
    /// <summary>
    /// TransactionBL on a saved transaction as the POS and the online store call it: receipts and tickets from the POS machine's
    /// printer templates, e-mails from the e-mail templates of the data folder.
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
            { "trx-email-receipt", (c, a) => TransactionJobs.Prepared(c, int.Parse(a[0])).GenerateReceiptEMailFromTemplate(a[1]) },
            { "trx-email-tickets", (c, a) => TransactionJobs.Prepared(c, int.Parse(a[0])).GenerateTicketEMailFromTemplate(a[1]) },
        };
    }
}
