// Stand-in for the platform's printer module (Meldavel.Fennetix.Printer): receipt and ticket
// contents and their DTOs; POSPrint builds receipts and tickets from the print templates of the
// data folder (ReceiptPrintTemplateDTO.json, TicketTemplateDTO.json), filling their @placeholders
// with the transaction's values.
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.POS;
using Trx = Meldavel.Fennetix.Transaction.Transaction;

namespace Meldavel.Fennetix.Printer
{
    public class ReceiptClass
    {
        public class line
        {
            public string[] Alignment { get; set; }
            public Image BarCode { get; set; }
            public bool CancelledLine { get; set; }
            public int colCount { get; set; }
            public string[] Data { get; set; }
            public Font LineFont { get; set; }
            public int LineHeight { get; set; }
            public int LineId { get; set; } = -1;
            public string TemplateSection { get; set; }
        }
        public line[] ReceiptLines { get; set; }
        public int TotalLines { get; set; }
    }

    public class ReceiptDTO
    {
        public class line
        {
            public string[] Alignment { get; set; }
            public string BarCodeBase64 { get; set; }
            public string BarCodeTag { get; set; }
            public bool CancelledLine { get; set; }
            public int colCount { get; set; }
            public string[] Data { get; set; }
            public Font LineFont { get; set; }
            public int LineHeight { get; set; }
            public int LineId { get; set; } = -1;
            public string TemplateSection { get; set; }
        }
        public ReceiptDTO(int totalLines)
        {
            ReceiptLines = new line[totalLines];
            for (int i = 0; i < totalLines; i++)
            {
                ReceiptLines[i] = new line();
            }
        }
        public line[] ReceiptLines { get; set; }
        public int TotalLines { get; set; }
    }

    public class clsTicket
    {
        public class PrintObject { public Point Location { get; set; } public Font Font { get; set; } public string TextValue { get; set; } public Image ImageValue { get; set; } }
        public Size PaperSize { get; set; }
        public Image BackgroundImage { get; set; }
        public List<PrintObject> PrintObjectList { get; set; } = new List<PrintObject>();
        public clsTicket Backside { get; set; }
    }

    public class TicketDTO
    {
        public class PrintObject { public Point Location { get; set; } public Font Font { get; set; } public string TextValue { get; set; } public string ImageValueBase64 { get; set; } }
        public Size PaperSize { get; set; }
        public string BackgroundImageBase64 { get; set; }
        public List<PrintObject> PrintObjectList { get; set; } = new List<PrintObject>();
        public TicketDTO Backside { get; set; }
    }

    public class TicketPrinterMapDTO
    {
        public TicketPrinterMapDTO(List<TicketDTO> ticketDTOList, POSPrinterDTO posPrinterDTO) { TicketDTOList = ticketDTOList; POSPrinterDTO = posPrinterDTO; }
        public List<TicketDTO> TicketDTOList { get; set; }
        public POSPrinterDTO POSPrinterDTO { get; set; }
    }

    /// <summary>A receipt template: lines of columns, in sections HEADER, PRODUCT (once per line of the transaction) and FOOTER.</summary>
    public class ReceiptPrintTemplateDTO
    {
        public class Line { public string Section { get; set; } public string[] Columns { get; set; } }
        public int TemplateId { get; set; } = -1;
        public string TemplateName { get; set; }
        public List<Line> Lines { get; set; } = new List<Line>();
    }

    /// <summary>A ticket template: texts at their places on a ticket of the size given; one ticket per line.</summary>
    public class TicketTemplateDTO
    {
        public class Element { public int X { get; set; } public int Y { get; set; } public string Text { get; set; } }
        public int TemplateId { get; set; } = -1;
        public string TemplateName { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public List<Element> Elements { get; set; } = new List<Element>();
    }

    /// <summary>The values of a transaction (and of one of its lines) that templates name as @placeholders.</summary>
    public static class PrintTemplateValues
    {
        private static string Money(double value) { return value.ToString("0.00", CultureInfo.InvariantCulture); }

        public static string Fill(string text, Trx trx, Trx.TransactionLine line = null)
        {
            Dictionary<string, string> values = new Dictionary<string, string>
            {
                { "@TrxNo", trx.Trx_No }, { "@TrxId", trx.Trx_id.ToString() }, { "@TrxDate", trx.TrxDate.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) },
                { "@Total", Money(trx.Net_Transaction_Amount) }, { "@Tax", Money(trx.Tax_Amount) }, { "@Discount", Money(trx.Discount_Amount) }, { "@Paid", Money(trx.TotalPaidAmount) },
                { "@Customer", trx.customerDTO == null ? "" : (trx.customerDTO.FirstName + " " + trx.customerDTO.LastName).Trim() }, { "@Remarks", trx.Remarks }
            };
            if (line != null)
            {
                values.Add("@Product", line.ProductName);
                values.Add("@Quantity", line.quantity.ToString("0.##", CultureInfo.InvariantCulture));
                values.Add("@Price", Money(line.Price));
                values.Add("@Amount", Money(line.LineAmount));
                values.Add("@CardNumber", line.CardNumber);
            }
            foreach (KeyValuePair<string, string> value in values.OrderByDescending(v => v.Key.Length))
            {
                text = (text ?? "").Replace(value.Key, value.Value ?? "");
            }
            return text;
        }
    }

    /// <summary>The receipt and ticket builder of the print templates.</summary>
    public static class POSPrint
    {
        /// <summary>The receipt of the printer's template: HEADER lines, a PRODUCT line per valid line, FOOTER lines; null when the template is missing.</summary>
        public static ReceiptClass PrintReceipt(Trx transaction, POSPrinterDTO posPrinterDTO)
        {
            ReceiptPrintTemplateDTO template = StandInRecords.Get<ReceiptPrintTemplateDTO>().FirstOrDefault(t => t.TemplateId == posPrinterDTO.PrintTemplateId);
            if (template == null)
            {
                return null;
            }
            List<ReceiptClass.line> lines = new List<ReceiptClass.line>();
            foreach (string section in new[] { "HEADER", "PRODUCT", "FOOTER" })
            {
                foreach (Trx.TransactionLine trxLine in section == "PRODUCT" ? transaction.TrxLines.Where(l => l.LineValid) : new Trx.TransactionLine[] { null })
                {
                    lines.AddRange(template.Lines.Where(l => l.Section == section).Select(l => new ReceiptClass.line
                    {
                        Data = l.Columns.Select(c => PrintTemplateValues.Fill(c, transaction, trxLine)).ToArray(), colCount = l.Columns.Length, TemplateSection = section,
                        Alignment = l.Columns.Select(c => "L").ToArray(), LineId = trxLine == null ? -1 : trxLine.DBLineId
                    }));
                }
            }
            return new ReceiptClass { ReceiptLines = lines.ToArray(), TotalLines = lines.Count };
        }

        /// <summary>A ticket of the template for each valid line of the transaction (index counts them); null when the template is missing.</summary>
        public static List<clsTicket> getTickets(int printTemplateId, Trx transaction, ref int index)
        {
            return GetTickets(printTemplateId, transaction, transaction.TrxLines.Where(l => l.LineValid), ref index);
        }

        public static List<clsTicket> GetTickets(int printTemplateId, Trx transaction, IEnumerable<Trx.TransactionLine> trxLines, ref int index)
        {
            TicketTemplateDTO template = StandInRecords.Get<TicketTemplateDTO>().FirstOrDefault(t => t.TemplateId == printTemplateId);
            if (template == null)
            {
                return null;
            }
            List<clsTicket> tickets = new List<clsTicket>();
            foreach (Trx.TransactionLine trxLine in trxLines)
            {
                tickets.Add(new clsTicket
                {
                    PaperSize = new Size(template.Width, template.Height),
                    PrintObjectList = template.Elements.Select(e => new clsTicket.PrintObject { Location = new Point(e.X, e.Y), TextValue = PrintTemplateValues.Fill(e.Text, transaction, trxLine) }).ToList()
                });
                index++;
            }
            return tickets;
        }
    }
}
