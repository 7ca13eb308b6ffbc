using Meldavel.Fennetix.POS;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// A POS printer override rule applied to a transaction (table TrxPOSPrinterOverrideRules)
    /// </summary>
    public class TrxPOSPrinterOverrideRulesDTO
    {
        private static readonly Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Search keys of the rules
        /// </summary>
        public enum SearchByParameters
        {
            /// <summary>
            /// Transaction of the rule
            /// </summary>
            TRANSACTION_ID
        }

        private int trxPOSPrinterOverrideRuleId;
        private int transactionId;
        private int posPrinterId;
        private int posPrinterOverrideRuleId;
        private int posPrinterOverrideOptionId;
        private POSPrinterOverrideOptionItemCode optionItemCode;
        private string itemSourceColumnGuid;
        private bool isActive;
        private int printerId;
        private bool notifyingObjectIsChanged;

        /// <summary>
        /// Default constructor: ids start at -1, meaning no value yet
        /// </summary>
        public TrxPOSPrinterOverrideRulesDTO()
        {
            log.LogMethodEntry();
            trxPOSPrinterOverrideRuleId = -1;
            transactionId = -1;
            posPrinterId = -1;
            posPrinterOverrideRuleId = -1;
            posPrinterOverrideOptionId = -1;
            printerId = -1;
            isActive = true;
            log.LogMethodExit();
        }

        /// <summary>
        /// Parameterized constructor
        /// </summary>
        public TrxPOSPrinterOverrideRulesDTO(int trxPOSPrinterOverrideRuleId, int transactionId, int posPrinterId, int posPrinterOverrideRuleId,
                                             int posPrinterOverrideOptionId, POSPrinterOverrideOptionItemCode optionItemCode, string itemSourceColumnGuid,
                                             bool isActive, int printerId) : this()
        {
            log.LogMethodEntry(trxPOSPrinterOverrideRuleId, transactionId, posPrinterId, posPrinterOverrideRuleId, posPrinterOverrideOptionId,
                               optionItemCode, itemSourceColumnGuid, isActive, printerId);
            this.trxPOSPrinterOverrideRuleId = trxPOSPrinterOverrideRuleId;
            this.transactionId = transactionId;
            this.posPrinterId = posPrinterId;
            this.posPrinterOverrideRuleId = posPrinterOverrideRuleId;
            this.posPrinterOverrideOptionId = posPrinterOverrideOptionId;
            this.optionItemCode = optionItemCode;
            this.itemSourceColumnGuid = itemSourceColumnGuid;
            this.isActive = isActive;
            this.printerId = printerId;
            log.LogMethodExit();
        }

        /// <summary>
        /// Get/Set method of the TrxPOSPrinterOverrideRuleId field; -1 for a rule not yet saved
        /// </summary>
        public int TrxPOSPrinterOverrideRuleId { get { return trxPOSPrinterOverrideRuleId; } set { trxPOSPrinterOverrideRuleId = value; IsChanged = true; } }

        /// <summary>
        /// Get/Set method of the TransactionId field
        /// </summary>
        public int TransactionId { get { return transactionId; } set { transactionId = value; IsChanged = true; } }

        /// <summary>
        /// Get/Set method of the POSPrinterId field
        /// </summary>
        public int POSPrinterId { get { return posPrinterId; } set { posPrinterId = value; IsChanged = true; } }

        /// <summary>
        /// Get/Set method of the POSPrinterOverrideRuleId field: the POS printer rule this rule was taken from
        /// </summary>
        public int POSPrinterOverrideRuleId { get { return posPrinterOverrideRuleId; } set { posPrinterOverrideRuleId = value; IsChanged = true; } }

        /// <summary>
        /// Get/Set method of the POSPrinterOverrideOptionId field
        /// </summary>
        public int POSPrinterOverrideOptionId { get { return posPrinterOverrideOptionId; } set { posPrinterOverrideOptionId = value; IsChanged = true; } }

        /// <summary>
        /// Get/Set method of the OptionItemCode field: what the rule overrides
        /// </summary>
        public POSPrinterOverrideOptionItemCode OptionItemCode { get { return optionItemCode; } set { optionItemCode = value; IsChanged = true; } }

        /// <summary>
        /// Get/Set method of the ItemSourceColumnGuid field: guid of the record the rule points at, e.g. a sequence
        /// </summary>
        public string ItemSourceColumnGuid { get { return itemSourceColumnGuid; } set { itemSourceColumnGuid = value; IsChanged = true; } }

        /// <summary>
        /// Get/Set method of the IsActive field
        /// </summary>
        public bool IsActive { get { return isActive; } set { isActive = value; IsChanged = true; } }

        /// <summary>
        /// Get/Set method of the PrinterId field
        /// </summary>
        public int PrinterId { get { return printerId; } set { printerId = value; IsChanged = true; } }

        /// <summary>
        /// True when a field was set since the rule was read or saved, or when it was never saved
        /// </summary>
        public bool IsChanged
        {
            get { return notifyingObjectIsChanged || trxPOSPrinterOverrideRuleId < 0; }
            set { notifyingObjectIsChanged = value; }
        }

        /// <summary>
        /// Marks the rule as saved
        /// </summary>
        public void AcceptChanges()
        {
            log.LogMethodEntry();
            IsChanged = false;
            log.LogMethodExit();
        }
    }
}
