namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Delivery details of a dispensed order: the rider assigned to deliver it (table TransactionDeliveryDetails)
    /// </summary>
    public class TransactionDeliveryDetailsDTO
    {
        private static readonly Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private int transactionDeliveryDetailsId;
        private int transactionOrderDispensingId;
        private int riderId;
        private bool isActive;

        /// <summary>
        /// Default constructor
        /// </summary>
        public TransactionDeliveryDetailsDTO()
        {
            log.LogMethodEntry();
            transactionDeliveryDetailsId = -1;
            transactionOrderDispensingId = -1;
            riderId = -1;
            isActive = true;
            log.LogMethodExit();
        }

        /// <summary>
        /// Parameterized constructor
        /// </summary>
        public TransactionDeliveryDetailsDTO(int transactionDeliveryDetailsId, int transactionOrderDispensingId, int riderId, bool isActive) : this()
        {
            log.LogMethodEntry(transactionDeliveryDetailsId, transactionOrderDispensingId, riderId, isActive);
            this.transactionDeliveryDetailsId = transactionDeliveryDetailsId;
            this.transactionOrderDispensingId = transactionOrderDispensingId;
            this.riderId = riderId;
            this.isActive = isActive;
            log.LogMethodExit();
        }

        /// <summary>
        /// Get/Set method of the TransactionDeliveryDetailsId field; -1 for details not yet saved
        /// </summary>
        public int TransactionDeliveryDetailsId { get { return transactionDeliveryDetailsId; } set { transactionDeliveryDetailsId = value; } }

        /// <summary>
        /// Get/Set method of the TransactionOrderDispensingId field: the dispensed order delivered
        /// </summary>
        public int TransactionOrderDispensingId { get { return transactionOrderDispensingId; } set { transactionOrderDispensingId = value; } }

        /// <summary>
        /// Get/Set method of the RiderId field: the user who delivers the order
        /// </summary>
        public int RiderId { get { return riderId; } set { riderId = value; } }

        /// <summary>
        /// Get/Set method of the IsActive field: false once the rider is unassigned
        /// </summary>
        public bool IsActive { get { return isActive; } set { isActive = value; } }
    }
}
