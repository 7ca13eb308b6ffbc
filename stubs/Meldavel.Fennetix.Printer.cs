// Stand-in for the platform's printer module (Meldavel.Fennetix.Printer): receipt and ticket
// contents and their DTOs; POSPrint, the receipt and ticket builder of the print templates, is a
// printer stand-in that builds nothing.
using System.Collections.Generic;
using System.Drawing;
using Meldavel.Fennetix.POS;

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

    /// <summary>The receipt and ticket builder: no print templates here, so it builds nothing.</summary>
    public static class POSPrint
    {
        public static ReceiptClass PrintReceipt(Meldavel.Fennetix.Transaction.Transaction transaction, POSPrinterDTO posPrinterDTO) { return null; }
        public static List<clsTicket> getTickets(int printTemplateId, Meldavel.Fennetix.Transaction.Transaction transaction, ref int index) { return null; }
    }
}
