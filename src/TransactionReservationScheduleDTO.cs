using System;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// A reservation (or a block) of a facility map's schedule slot: a TrxReservationSchedule row,
    /// tied to a transaction line once the transaction is saved.
    /// </summary>
    public class TransactionReservationScheduleDTO
    {
        private static readonly logging.Logger log = new logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Search parameters
        /// </summary>
        public enum SearchByParameters
        {
            TRX_ID,
            LINE_ID,
            IS_CANCELLED,
            SITE_ID
        }

        private int trxReservationScheduleId;
        private int trxId;
        private int lineId;
        private int guestQuantity;
        private int schedulesId;
        private string scheduleName;
        private DateTime scheduleFromDate;
        private DateTime scheduleToDate;
        private bool cancelled;
        private string cancelledBy;
        private string guid;
        private string createdBy;
        private DateTime creationDate;
        private string lastUpdatedBy;
        private DateTime lastUpdateDate;
        private int siteId;
        private bool synchStatus;
        private int masterEntityId;
        private int trxLineProductId;
        private string trxLineProductName;
        private int facilityMapId;
        private string facilityMapName;
        private DateTime? expiryDate;
        private string scheduleStatus;
        private string blockReason;
        private string blockRemarks;
        private string approvedBy;

        /// <summary>
        /// Default constructor
        /// </summary>
        public TransactionReservationScheduleDTO()
        {
            log.LogMethodEntry();
            trxReservationScheduleId = -1;
            trxId = -1;
            lineId = -1;
            schedulesId = -1;
            siteId = -1;
            masterEntityId = -1;
            trxLineProductId = -1;
            facilityMapId = -1;
            log.LogMethodExit();
        }

        /// <summary>
        /// Constructor with all data fields
        /// </summary>
        public TransactionReservationScheduleDTO(int trxReservationScheduleId,
                                                 int trxId,
                                                 int lineId,
                                                 int guestQuantity,
                                                 int schedulesId,
                                                 string scheduleName,
                                                 DateTime scheduleFromDate,
                                                 DateTime scheduleToDate,
                                                 bool cancelled,
                                                 string cancelledBy,
                                                 string guid,
                                                 string createdBy,
                                                 DateTime creationDate,
                                                 string lastUpdatedBy,
                                                 DateTime lastUpdateDate,
                                                 int siteId,
                                                 bool synchStatus,
                                                 int masterEntityId,
                                                 int trxLineProductId,
                                                 string trxLineProductName,
                                                 int facilityMapId,
                                                 string facilityMapName,
                                                 DateTime? expiryDate,
                                                 string scheduleStatus,
                                                 string blockReason,
                                                 string blockRemarks,
                                                 string approvedBy)
            : this()
        {
            log.LogMethodEntry(trxReservationScheduleId, trxId, lineId, guestQuantity, schedulesId, scheduleName, scheduleFromDate, scheduleToDate, cancelled, cancelledBy, guid, createdBy, creationDate, lastUpdatedBy, lastUpdateDate, siteId, synchStatus, masterEntityId, trxLineProductId, trxLineProductName, facilityMapId, facilityMapName, expiryDate, scheduleStatus, blockReason, blockRemarks, approvedBy);
            this.trxReservationScheduleId = trxReservationScheduleId;
            this.trxId = trxId;
            this.lineId = lineId;
            this.guestQuantity = guestQuantity;
            this.schedulesId = schedulesId;
            this.scheduleName = scheduleName;
            this.scheduleFromDate = scheduleFromDate;
            this.scheduleToDate = scheduleToDate;
            this.cancelled = cancelled;
            this.cancelledBy = cancelledBy;
            this.guid = guid;
            this.createdBy = createdBy;
            this.creationDate = creationDate;
            this.lastUpdatedBy = lastUpdatedBy;
            this.lastUpdateDate = lastUpdateDate;
            this.siteId = siteId;
            this.synchStatus = synchStatus;
            this.masterEntityId = masterEntityId;
            this.trxLineProductId = trxLineProductId;
            this.trxLineProductName = trxLineProductName;
            this.facilityMapId = facilityMapId;
            this.facilityMapName = facilityMapName;
            this.expiryDate = expiryDate;
            this.scheduleStatus = scheduleStatus;
            this.blockReason = blockReason;
            this.blockRemarks = blockRemarks;
            this.approvedBy = approvedBy;
            log.LogMethodExit();
        }

        /// <summary>
        /// Gets or sets the TrxReservationScheduleId field
        /// </summary>
        public int TrxReservationScheduleId { get { return trxReservationScheduleId; } set { trxReservationScheduleId = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the TrxId field
        /// </summary>
        public int TrxId { get { return trxId; } set { trxId = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the LineId field
        /// </summary>
        public int LineId { get { return lineId; } set { lineId = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the GuestQuantity field
        /// </summary>
        public int GuestQuantity { get { return guestQuantity; } set { guestQuantity = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the SchedulesId field
        /// </summary>
        public int SchedulesId { get { return schedulesId; } set { schedulesId = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the ScheduleName field
        /// </summary>
        public string ScheduleName { get { return scheduleName; } set { scheduleName = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the ScheduleFromDate field
        /// </summary>
        public DateTime ScheduleFromDate { get { return scheduleFromDate; } set { scheduleFromDate = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the ScheduleToDate field
        /// </summary>
        public DateTime ScheduleToDate { get { return scheduleToDate; } set { scheduleToDate = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the Cancelled field
        /// </summary>
        public bool Cancelled { get { return cancelled; } set { cancelled = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the CancelledBy field
        /// </summary>
        public string CancelledBy { get { return cancelledBy; } set { cancelledBy = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the Guid field
        /// </summary>
        public string Guid { get { return guid; } set { guid = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the CreatedBy field
        /// </summary>
        public string CreatedBy { get { return createdBy; } set { createdBy = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the CreationDate field
        /// </summary>
        public DateTime CreationDate { get { return creationDate; } set { creationDate = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the LastUpdatedBy field
        /// </summary>
        public string LastUpdatedBy { get { return lastUpdatedBy; } set { lastUpdatedBy = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the LastUpdateDate field
        /// </summary>
        public DateTime LastUpdateDate { get { return lastUpdateDate; } set { lastUpdateDate = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the SiteId field
        /// </summary>
        public int SiteId { get { return siteId; } set { siteId = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the SynchStatus field
        /// </summary>
        public bool SynchStatus { get { return synchStatus; } set { synchStatus = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the MasterEntityId field
        /// </summary>
        public int MasterEntityId { get { return masterEntityId; } set { masterEntityId = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the TrxLineProductId field
        /// </summary>
        public int TrxLineProductId { get { return trxLineProductId; } set { trxLineProductId = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the TrxLineProductName field
        /// </summary>
        public string TrxLineProductName { get { return trxLineProductName; } set { trxLineProductName = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the FacilityMapId field
        /// </summary>
        public int FacilityMapId { get { return facilityMapId; } set { facilityMapId = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the FacilityMapName field
        /// </summary>
        public string FacilityMapName { get { return facilityMapName; } set { facilityMapName = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the ExpiryDate field
        /// </summary>
        public DateTime? ExpiryDate { get { return expiryDate; } set { expiryDate = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the ScheduleStatus field
        /// </summary>
        public string ScheduleStatus { get { return scheduleStatus; } set { scheduleStatus = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the BlockReason field
        /// </summary>
        public string BlockReason { get { return blockReason; } set { blockReason = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the BlockRemarks field
        /// </summary>
        public string BlockRemarks { get { return blockRemarks; } set { blockRemarks = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the ApprovedBy field
        /// </summary>
        public string ApprovedBy { get { return approvedBy; } set { approvedBy = value; IsChanged = true; } }

        /// <summary>
        /// Gets or sets whether the record has to be saved. A record without an id always has.
        /// </summary>
        public bool IsChanged
        {
            get { return notifyingObjectIsChanged || trxReservationScheduleId < 0; }
            set { notifyingObjectIsChanged = value; }
        }
        private bool notifyingObjectIsChanged;

        /// <summary>
        /// Sets the object IsChanged property to false.
        /// </summary>
        public void AcceptChanges()
        {
            log.LogMethodEntry();
            IsChanged = false;
            log.LogMethodExit();
        }
    }
}
