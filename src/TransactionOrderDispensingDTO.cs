using System.Collections.Generic;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// How the order of a transaction is dispensed, with its delivery details (table TransactionOrderDispensing)
    /// </summary>
    public class TransactionOrderDispensingDTO
    {
        private static readonly Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Search keys of the order dispensing records
        /// </summary>
        public enum SearchByParameters
        {
            /// <summary>
            /// Transaction of the order
            /// </summary>
            TRANSACTION_ID
        }

        private int transactionOrderDispensingId;
        private int transactionId;
        private List<TransactionDeliveryDetailsDTO> transactionDeliveryDetailsDTOList;

        /// <summary>
        /// Default constructor
        /// </summary>
        public TransactionOrderDispensingDTO()
        {
            log.LogMethodEntry();
            transactionOrderDispensingId = -1;
            transactionId = -1;
            transactionDeliveryDetailsDTOList = new List<TransactionDeliveryDetailsDTO>();
            log.LogMethodExit();
        }

        /// <summary>
        /// Parameterized constructor
        /// </summary>
        public TransactionOrderDispensingDTO(int transactionOrderDispensingId, int transactionId) : this()
        {
            log.LogMethodEntry(transactionOrderDispensingId, transactionId);
            this.transactionOrderDispensingId = transactionOrderDispensingId;
            this.transactionId = transactionId;
            log.LogMethodExit();
        }

        /// <summary>
        /// Get/Set method of the TransactionOrderDispensingId field
        /// </summary>
        public int TransactionOrderDispensingId { get { return transactionOrderDispensingId; } set { transactionOrderDispensingId = value; } }

        /// <summary>
        /// Get/Set method of the TransactionId field
        /// </summary>
        public int TransactionId { get { return transactionId; } set { transactionId = value; } }

        /// <summary>
        /// Get/Set method of the TransactionDeliveryDetailsDTOList field: the riders assigned to the order
        /// </summary>
        public List<TransactionDeliveryDetailsDTO> TransactionDeliveryDetailsDTOList { get { return transactionDeliveryDetailsDTOList; } set { transactionDeliveryDetailsDTOList = value; } }
    }
}
