using System;
using System.Collections.Generic;
using System.Linq;
using Meldavel.Fennetix.Device.PaymentGateway;
using Meldavel.Fennetix.Discounts;
using Meldavel.Fennetix.Printer;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// TransactionDTO holds the header of a transaction (trx_header) with its lines, payments and
    /// discounts, and the receipt and ticket content built for it.
    /// </summary>
    public class TransactionDTO
    {
        private static readonly Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Search keys for transaction headers
        /// </summary>
        public enum SearchByParameters
        {
            /// <summary>
            /// TRANSACTION_ID of type int
            /// </summary>
            TRANSACTION_ID,
            /// <summary>
            /// ORIGINAL_TRX_ID of type int: the transactions that reverse the given one
            /// </summary>
            ORIGINAL_TRX_ID,
            /// <summary>
            /// SITE_ID of type int
            /// </summary>
            SITE_ID,
            /// <summary>
            /// IS_RESERVATION_TRANSACTION: "1" for transactions that hold a reservation
            /// </summary>
            IS_RESERVATION_TRANSACTION,
        }

        private int transactionId;
        private string transactionNumber;
        private DateTime transactionDate;
        private decimal transactionAmount;
        private decimal transactionDiscountAmount;
        private decimal taxAmount;
        private decimal? transactionNetAmount;
        private string posMachine;
        private int posMachineId;
        private int posTypeId;
        private int customerId;
        private string customerIdentifier;
        private string primaryCard;
        private int orderId;
        private int originalTransactionId;
        private string originalSystemReference;
        private string externalSystemReference;
        private string transactionOTP;
        private string status;
        private string remarks;
        private int siteId;
        private string guid;
        private List<TransactionLineDTO> transactionLinesDTOList;
        private List<TransactionPaymentsDTO> trxPaymentsDTOList;
        private List<DiscountApplicationHistoryDTO> discountApplicationHistoryDTOList;
        private List<DiscountsSummaryDTO> discountsSummaryDTOList;
        private TransactionOrderDispensingDTO transctionOrderDispensingDTO;
        private bool commitTransaction;
        private bool closeTransaction;
        private bool saveTransaction;
        private string receipt;
        private string receiptHTML;
        private string tickets;
        private string ticketsHTML;
        private ReceiptDTO receiptDTO;
        private List<TicketPrinterMapDTO> ticketPrinterMapDTOList;

        /// <summary>
        /// Default constructor: ids -1 and an empty line list
        /// </summary>
        public TransactionDTO()
        {
            log.LogMethodEntry();
            transactionId = -1;
            posMachineId = -1;
            posTypeId = -1;
            customerId = -1;
            orderId = -1;
            originalTransactionId = -1;
            siteId = -1;
            transactionLinesDTOList = new List<TransactionLineDTO>();
            log.LogMethodExit();
        }

        /// <summary>
        /// Copy constructor: the copy gets its own lists and its own line DTOs, so changing the
        /// lines of the copy leaves the source's lines as they were.
        /// </summary>
        public TransactionDTO(TransactionDTO transactionDTO)
            : this()
        {
            log.LogMethodEntry(transactionDTO);
            transactionId = transactionDTO.transactionId;
            transactionNumber = transactionDTO.transactionNumber;
            transactionDate = transactionDTO.transactionDate;
            transactionAmount = transactionDTO.transactionAmount;
            transactionDiscountAmount = transactionDTO.transactionDiscountAmount;
            taxAmount = transactionDTO.taxAmount;
            transactionNetAmount = transactionDTO.transactionNetAmount;
            posMachine = transactionDTO.posMachine;
            posMachineId = transactionDTO.posMachineId;
            posTypeId = transactionDTO.posTypeId;
            customerId = transactionDTO.customerId;
            customerIdentifier = transactionDTO.customerIdentifier;
            primaryCard = transactionDTO.primaryCard;
            orderId = transactionDTO.orderId;
            originalTransactionId = transactionDTO.originalTransactionId;
            originalSystemReference = transactionDTO.originalSystemReference;
            externalSystemReference = transactionDTO.externalSystemReference;
            transactionOTP = transactionDTO.transactionOTP;
            status = transactionDTO.status;
            remarks = transactionDTO.remarks;
            siteId = transactionDTO.siteId;
            guid = transactionDTO.guid;
            if (transactionDTO.transactionLinesDTOList != null)
            {
                transactionLinesDTOList = transactionDTO.transactionLinesDTOList.Select(x => new TransactionLineDTO(x)).ToList();
            }
            trxPaymentsDTOList = transactionDTO.trxPaymentsDTOList == null ? null : new List<TransactionPaymentsDTO>(transactionDTO.trxPaymentsDTOList);
            discountApplicationHistoryDTOList = transactionDTO.discountApplicationHistoryDTOList == null ? null : new List<DiscountApplicationHistoryDTO>(transactionDTO.discountApplicationHistoryDTOList);
            discountsSummaryDTOList = transactionDTO.discountsSummaryDTOList == null ? null : new List<DiscountsSummaryDTO>(transactionDTO.discountsSummaryDTOList);
            transctionOrderDispensingDTO = transactionDTO.transctionOrderDispensingDTO;
            commitTransaction = transactionDTO.commitTransaction;
            closeTransaction = transactionDTO.closeTransaction;
            saveTransaction = transactionDTO.saveTransaction;
            receipt = transactionDTO.receipt;
            receiptHTML = transactionDTO.receiptHTML;
            tickets = transactionDTO.tickets;
            ticketsHTML = transactionDTO.ticketsHTML;
            receiptDTO = transactionDTO.receiptDTO;
            ticketPrinterMapDTOList = transactionDTO.ticketPrinterMapDTOList == null ? null : new List<TicketPrinterMapDTO>(transactionDTO.ticketPrinterMapDTOList);
            notifyingObjectIsChanged = transactionDTO.notifyingObjectIsChanged;
            log.LogMethodExit();
        }

        /// <summary>
        /// Transaction id (trx_header.TrxId)
        /// </summary>
        public int TransactionId { get { return transactionId; } set { transactionId = value; IsChanged = true; } }
        /// <summary>
        /// Transaction number (Trx_No)
        /// </summary>
        public string TransactionNumber { get { return transactionNumber; } set { transactionNumber = value; IsChanged = true; } }
        /// <summary>
        /// Transaction date (TrxDate)
        /// </summary>
        public DateTime TransactionDate { get { return transactionDate; } set { transactionDate = value; IsChanged = true; } }
        /// <summary>
        /// Gross amount
        /// </summary>
        public decimal TransactionAmount { get { return transactionAmount; } set { transactionAmount = value; IsChanged = true; } }
        /// <summary>
        /// Discount amount
        /// </summary>
        public decimal TransactionDiscountAmount { get { return transactionDiscountAmount; } set { transactionDiscountAmount = value; IsChanged = true; } }
        /// <summary>
        /// Tax amount
        /// </summary>
        public decimal TaxAmount { get { return taxAmount; } set { taxAmount = value; IsChanged = true; } }
        /// <summary>
        /// Net amount; null when not known
        /// </summary>
        public decimal? TransactionNetAmount { get { return transactionNetAmount; } set { transactionNetAmount = value; IsChanged = true; } }
        /// <summary>
        /// Name of the POS machine
        /// </summary>
        public string PosMachine { get { return posMachine; } set { posMachine = value; IsChanged = true; } }
        /// <summary>
        /// POS machine id
        /// </summary>
        public int POSMachineId { get { return posMachineId; } set { posMachineId = value; IsChanged = true; } }
        /// <summary>
        /// POS type id
        /// </summary>
        public int POSTypeId { get { return posTypeId; } set { posTypeId = value; IsChanged = true; } }
        /// <summary>
        /// Customer id
        /// </summary>
        public int CustomerId { get { return customerId; } set { customerId = value; IsChanged = true; } }
        /// <summary>
        /// Customer identifier
        /// </summary>
        public string CustomerIdentifier { get { return customerIdentifier; } set { customerIdentifier = value; IsChanged = true; } }
        /// <summary>
        /// Number of the primary card
        /// </summary>
        public string PrimaryCard { get { return primaryCard; } set { primaryCard = value; IsChanged = true; } }
        /// <summary>
        /// Order id
        /// </summary>
        public int OrderId { get { return orderId; } set { orderId = value; IsChanged = true; } }
        /// <summary>
        /// Id of the transaction this one reverses
        /// </summary>
        public int OriginalTransactionId { get { return originalTransactionId; } set { originalTransactionId = value; IsChanged = true; } }
        /// <summary>
        /// Original system reference
        /// </summary>
        public string OriginalSystemReference { get { return originalSystemReference; } set { originalSystemReference = value; IsChanged = true; } }
        /// <summary>
        /// External system reference
        /// </summary>
        public string ExternalSystemReference { get { return externalSystemReference; } set { externalSystemReference = value; IsChanged = true; } }
        /// <summary>
        /// Transaction OTP
        /// </summary>
        public string TransactionOTP { get { return transactionOTP; } set { transactionOTP = value; IsChanged = true; } }
        /// <summary>
        /// Status, a name of Transaction.TrxStatus
        /// </summary>
        public string Status { get { return status; } set { status = value; IsChanged = true; } }
        /// <summary>
        /// Remarks
        /// </summary>
        public string Remarks { get { return remarks; } set { remarks = value; IsChanged = true; } }
        /// <summary>
        /// Site id
        /// </summary>
        public int SiteId { get { return siteId; } set { siteId = value; IsChanged = true; } }
        /// <summary>
        /// Guid
        /// </summary>
        public string Guid { get { return guid; } set { guid = value; IsChanged = true; } }
        /// <summary>
        /// Lines of the transaction
        /// </summary>
        public List<TransactionLineDTO> TransactionLinesDTOList { get { return transactionLinesDTOList; } set { transactionLinesDTOList = value; IsChanged = true; } }
        /// <summary>
        /// Payments of the transaction
        /// </summary>
        public List<TransactionPaymentsDTO> TrxPaymentsDTOList { get { return trxPaymentsDTOList; } set { trxPaymentsDTOList = value; IsChanged = true; } }
        /// <summary>
        /// Discounts applied, with their lines referred to by guid
        /// </summary>
        public List<DiscountApplicationHistoryDTO> DiscountApplicationHistoryDTOList { get { return discountApplicationHistoryDTOList; } set { discountApplicationHistoryDTOList = value; IsChanged = true; } }
        /// <summary>
        /// Summary of the discounts
        /// </summary>
        public List<DiscountsSummaryDTO> DiscountsSummaryDTOList { get { return discountsSummaryDTOList; } set { discountsSummaryDTOList = value; IsChanged = true; } }
        /// <summary>
        /// Order dispensing record of the transaction
        /// </summary>
        public TransactionOrderDispensingDTO TransctionOrderDispensingDTO { get { return transctionOrderDispensingDTO; } set { transctionOrderDispensingDTO = value; IsChanged = true; } }
        /// <summary>
        /// Request flag: save the transaction after this call
        /// </summary>
        public bool CommitTransaction { get { return commitTransaction; } set { commitTransaction = value; } }
        /// <summary>
        /// Request flag: save and close the transaction after this call
        /// </summary>
        public bool CloseTransaction { get { return closeTransaction; } set { closeTransaction = value; } }
        /// <summary>
        /// Request flag: the receiver saves the transaction
        /// </summary>
        public bool SaveTransaction { get { return saveTransaction; } set { saveTransaction = value; } }
        /// <summary>
        /// Receipt text
        /// </summary>
        public string Receipt { get { return receipt; } set { receipt = value; } }
        /// <summary>
        /// Receipt as HTML e-mail content
        /// </summary>
        public string ReceiptHTML { get { return receiptHTML; } set { receiptHTML = value; } }
        /// <summary>
        /// Ticket content
        /// </summary>
        public string Tickets { get { return tickets; } set { tickets = value; } }
        /// <summary>
        /// Tickets as HTML e-mail content
        /// </summary>
        public string TicketsHTML { get { return ticketsHTML; } set { ticketsHTML = value; } }
        /// <summary>
        /// Receipt lines
        /// </summary>
        public ReceiptDTO ReceiptDTO { get { return receiptDTO; } set { receiptDTO = value; } }
        /// <summary>
        /// Tickets with their printers
        /// </summary>
        public List<TicketPrinterMapDTO> TicketPrinterMapDTOList { get { return ticketPrinterMapDTOList; } set { ticketPrinterMapDTOList = value; } }

        /// <summary>
        /// True when a field was set since the last AcceptChanges, or the transaction has no id yet
        /// </summary>
        public bool IsChanged
        {
            get
            {
                lock (notifyingObjectIsChangedSyncRoot)
                {
                    return notifyingObjectIsChanged || transactionId < 0;
                }
            }
            set
            {
                lock (notifyingObjectIsChangedSyncRoot)
                {
                    notifyingObjectIsChanged = value;
                }
            }
        }

        private readonly Object notifyingObjectIsChangedSyncRoot = new Object();
        private bool notifyingObjectIsChanged;
    }
}
