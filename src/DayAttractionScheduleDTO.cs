using System;
using Meldavel.Fennetix.Product;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// One attraction schedule slot of a business day for a facility map (a DayAttractionSchedule
    /// row): its times, status (open or blocked), block reason and remarks.
    /// </summary>
    public class DayAttractionScheduleDTO
    {
        private static readonly logging.Logger log = new logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Search parameters
        /// </summary>
        public enum SearchByParameters
        {
            DAY_ATTRACTION_SCHEDULE_ID,
            ATTRACTION_SCHEDULE_ID,
            FACILITY_MAP_ID,
            SCHEDULE_DATE,
            IS_ACTIVE,
            SITE_ID
        }

        /// <summary>
        /// Schedule status. FULLY_BOOKED is stored as "FULLY BOOKED".
        /// </summary>
        public enum ScheduleStatusEnum
        {
            OPEN,
            BLOCKED,
            FULLY_BOOKED
        }

        private int dayAttractionScheduleId;
        private int attractionScheduleId;
        private int facilityMapId;
        private DateTime scheduleDate;
        private DateTime scheduleDateTime;
        private string scheduleStatus;
        private DateTime? expiryTime;
        private bool isActive;
        private string source;
        private DateTime lastUpdateDate;
        private string lastUpdatedBy;
        private string attractionScheduleName;
        private DateTime scheduleToDateTime;
        private int attractionPlayId;
        private string attractionPlayName;
        private decimal scheduleFromTime;
        private decimal scheduleToTime;
        private string remarks;
        private string reason;
        private string approvedBy;
        private FacilityDTO facilityDTO;

        /// <summary>
        /// Default constructor
        /// </summary>
        public DayAttractionScheduleDTO()
        {
            log.LogMethodEntry();
            dayAttractionScheduleId = -1;
            attractionScheduleId = -1;
            facilityMapId = -1;
            attractionPlayId = -1;
            scheduleStatus = ScheduleStatusEnumToString(ScheduleStatusEnum.OPEN);
            isActive = true;
            log.LogMethodExit();
        }

        /// <summary>
        /// Constructor with all data fields. isChanged tells whether the record still has to be
        /// saved.
        /// </summary>
        public DayAttractionScheduleDTO(int dayAttractionScheduleId, int attractionScheduleId, int facilityMapId, DateTime scheduleDate,
                                        DateTime scheduleDateTime, string scheduleStatus, DateTime? expiryTime, bool isActive, string source,
                                        bool isChanged, DateTime lastUpdateDate, string lastUpdatedBy, string attractionScheduleName,
                                        DateTime scheduleToDateTime, int attractionPlayId, string attractionPlayName, decimal scheduleFromTime,
                                        decimal scheduleToTime, string remarks, string reason, string approvedBy)
            : this()
        {
            log.LogMethodEntry(dayAttractionScheduleId, attractionScheduleId, facilityMapId, scheduleDate, scheduleDateTime, scheduleStatus,
                               expiryTime, isActive, source, isChanged, lastUpdateDate, lastUpdatedBy, attractionScheduleName, scheduleToDateTime,
                               attractionPlayId, attractionPlayName, scheduleFromTime, scheduleToTime, remarks, reason, approvedBy);
            this.dayAttractionScheduleId = dayAttractionScheduleId;
            this.attractionScheduleId = attractionScheduleId;
            this.facilityMapId = facilityMapId;
            this.scheduleDate = scheduleDate;
            this.scheduleDateTime = scheduleDateTime;
            this.scheduleStatus = scheduleStatus;
            this.expiryTime = expiryTime;
            this.isActive = isActive;
            this.source = source;
            this.lastUpdateDate = lastUpdateDate;
            this.lastUpdatedBy = lastUpdatedBy;
            this.attractionScheduleName = attractionScheduleName;
            this.scheduleToDateTime = scheduleToDateTime;
            this.attractionPlayId = attractionPlayId;
            this.attractionPlayName = attractionPlayName;
            this.scheduleFromTime = scheduleFromTime;
            this.scheduleToTime = scheduleToTime;
            this.remarks = remarks;
            this.reason = reason;
            this.approvedBy = approvedBy;
            IsChanged = isChanged;
            log.LogMethodExit();
        }

        /// <summary>
        /// Returns the text stored for a schedule status.
        /// </summary>
        public static string ScheduleStatusEnumToString(ScheduleStatusEnum status)
        {
            log.LogMethodEntry(status);
            string returnValue = status == ScheduleStatusEnum.FULLY_BOOKED ? "FULLY BOOKED" : status.ToString();
            log.LogMethodExit(returnValue);
            return returnValue;
        }

        /// <summary>
        /// Gets or sets the DayAttractionScheduleId field
        /// </summary>
        public int DayAttractionScheduleId { get { return dayAttractionScheduleId; } set { dayAttractionScheduleId = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the AttractionScheduleId field
        /// </summary>
        public int AttractionScheduleId { get { return attractionScheduleId; } set { attractionScheduleId = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the FacilityMapId field
        /// </summary>
        public int FacilityMapId { get { return facilityMapId; } set { facilityMapId = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the ScheduleDate field
        /// </summary>
        public DateTime ScheduleDate { get { return scheduleDate; } set { scheduleDate = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the ScheduleDateTime field: when the slot starts
        /// </summary>
        public DateTime ScheduleDateTime { get { return scheduleDateTime; } set { scheduleDateTime = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the ScheduleStatus field
        /// </summary>
        public string ScheduleStatus { get { return scheduleStatus; } set { scheduleStatus = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the ExpiryTime field
        /// </summary>
        public DateTime? ExpiryTime { get { return expiryTime; } set { expiryTime = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the IsActive field
        /// </summary>
        public bool IsActive { get { return isActive; } set { isActive = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the Source field
        /// </summary>
        public string Source { get { return source; } set { source = value; IsChanged = true; } }
        /// <summary>
        /// Gets the LastUpdateDate field
        /// </summary>
        public DateTime LastUpdateDate { get { return lastUpdateDate; } set { lastUpdateDate = value; } }
        /// <summary>
        /// Gets the LastUpdatedBy field
        /// </summary>
        public string LastUpdatedBy { get { return lastUpdatedBy; } set { lastUpdatedBy = value; } }
        /// <summary>
        /// Gets or sets the AttractionScheduleName field
        /// </summary>
        public string AttractionScheduleName { get { return attractionScheduleName; } set { attractionScheduleName = value; } }
        /// <summary>
        /// Gets or sets the ScheduleToDateTime field: when the slot ends
        /// </summary>
        public DateTime ScheduleToDateTime { get { return scheduleToDateTime; } set { scheduleToDateTime = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the AttractionPlayId field
        /// </summary>
        public int AttractionPlayId { get { return attractionPlayId; } set { attractionPlayId = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the AttractionPlayName field
        /// </summary>
        public string AttractionPlayName { get { return attractionPlayName; } set { attractionPlayName = value; } }
        /// <summary>
        /// Gets or sets the ScheduleFromTime field: hour with the minutes as hundredths
        /// </summary>
        public decimal ScheduleFromTime { get { return scheduleFromTime; } set { scheduleFromTime = value; } }
        /// <summary>
        /// Gets or sets the ScheduleToTime field: hour with the minutes as hundredths
        /// </summary>
        public decimal ScheduleToTime { get { return scheduleToTime; } set { scheduleToTime = value; } }
        /// <summary>
        /// Gets or sets the Remarks field (block remarks)
        /// </summary>
        public string Remarks { get { return remarks; } set { remarks = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the Reason field (block reason)
        /// </summary>
        public string Reason { get { return reason; } set { reason = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the ApprovedBy field
        /// </summary>
        public string ApprovedBy { get { return approvedBy; } set { approvedBy = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the facility of the schedule's facility map
        /// </summary>
        public FacilityDTO FacilityDTO { get { return facilityDTO; } set { facilityDTO = value; } }

        /// <summary>
        /// Gets or sets whether the record has to be saved. A record without an id always has.
        /// </summary>
        public bool IsChanged
        {
            get { return notifyingObjectIsChanged || dayAttractionScheduleId < 0; }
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
