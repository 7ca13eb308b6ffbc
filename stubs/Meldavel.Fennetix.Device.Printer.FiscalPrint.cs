// Stand-in for the platform's fiscal printer drivers (Meldavel.Fennetix.Device.Printer.FiscalPrint).
// No fiscal printer is attached here: a receipt is never printed (PrintReceipt answers false with an
// error), and closing the port does nothing.
using Meldavel.Core.Utilities;

namespace Meldavel.Fennetix.Device.Printer.FiscalPrint
{
    public enum FiscalPrinters { SmartroKorea }

    public class PaymentInfo
    {
        public string paymentMode { get; set; }
        public decimal amount { get; set; }
        public int quantity { get; set; }
        public string reference { get; set; }
        public string description { get; set; }
    }

    public class TransactionLine
    {
        public decimal VATRate { get; set; }
        public decimal VATAmount { get; set; }
    }

    public class FiscalizationRequest
    {
        public PaymentInfo[] payments { get; set; }
        public TransactionLine[] transactionLines { get; set; }
        public bool isReversal { get; set; }
        public string extReference { get; set; }
    }

    public class FiscalPrinter
    {
        public bool PrintReceipt(FiscalizationRequest fiscalizationRequest, ref string fiscalError)
        {
            fiscalError = "No fiscal printer attached";
            return false;
        }

        public void ClosePort() { }
    }

    public class FiscalPrinterFactory
    {
        private static readonly FiscalPrinterFactory instance = new FiscalPrinterFactory();
        public static FiscalPrinterFactory GetInstance() { return instance; }
        public void Initialize(Utilities utilities) { }
        public FiscalPrinter GetFiscalPrinter(string fiscalPrinter) { return new FiscalPrinter(); }
    }
}
