/*
 * Carries one row of the attraction calendar week view: a business day, a facility, its schedule
 * count, its total, booked and blocked slot counts, and the site id.
 */
using System;
using Meldavel.Fennetix.logging;

namespace Meldavel.Fennetix.Transaction
{
    public class AttractionCalendarWeekViewDTO
    {
        /// <summary>
        /// Calendar day the totals belong to; the default constructor leaves it at
        /// DateTime.MinValue.
        /// </summary>
        private DateTime businessDay;
        private int facilityId;
        private int totalSchedulesCount;
        private int totalSlotCount;
        private int bookedSlotCount;
        private int blockedSlotCount;
        private int siteId;

        private static readonly Logger log = new Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Default Constructor
        /// </summary>
        public AttractionCalendarWeekViewDTO()
        {
            log.LogMethodEntry();
            // -1 marks facility and site as unset; the counts start at zero, and
            // totalSchedulesCount keeps the int default of 0.
            facilityId = -1;
            totalSlotCount = 0;
            bookedSlotCount = 0;
            blockedSlotCount = 0;
            siteId = -1;
            log.LogMethodExit();
        }

        /// <summary>
        /// Constructor with all data field
        /// </summary>
        public AttractionCalendarWeekViewDTO(DateTime businessDay, int facilityId, int totalSchedulesCount, int totalSlotCount, int bookedSlotCount, int blockedSlotCount, int siteId)
        {
            // Values are stored as given with no range check, so booked or blocked counts above
            // the total are accepted.
            log.LogMethodEntry(businessDay, facilityId, totalSchedulesCount, totalSlotCount, bookedSlotCount, blockedSlotCount, siteId);
            this.businessDay = businessDay;
            this.facilityId = facilityId;
            this.totalSchedulesCount = totalSchedulesCount;
            this.totalSlotCount = totalSlotCount;
            this.bookedSlotCount = bookedSlotCount;
            this.blockedSlotCount = blockedSlotCount;
            this.siteId = siteId;
            log.LogMethodExit();
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        public AttractionCalendarWeekViewDTO(AttractionCalendarWeekViewDTO copyDTO) :
                                this(copyDTO.businessDay, copyDTO.facilityId, copyDTO.totalSchedulesCount, 
                                    copyDTO.totalSlotCount, copyDTO.bookedSlotCount, copyDTO.blockedSlotCount,
                                    copyDTO.siteId)
        {
            // The chained constructor has already copied every field. All fields are value types,
            // so the copy shares no state with copyDTO. A null copyDTO throws
            // NullReferenceException while the arguments are read.
            log.LogMethodEntry(copyDTO);
            log.LogMethodExit();
        }

        /// <summary>
        /// Plain accessors with no validation; setters overwrite whatever the constructors set.
        /// </summary>
        public DateTime BusinessDay { get { return businessDay; } set { businessDay = value; } }
        public int FacilityId { get { return facilityId; } set { facilityId = value; } }
        public int TotalSchedulesCount { get { return totalSchedulesCount; } set { totalSchedulesCount = value; } }
        public int TotalSlotCount { get { return totalSlotCount; } set { totalSlotCount = value; } }
        public int BookedSlotCount { get { return bookedSlotCount; } set { bookedSlotCount = value; } }
        public int BlockedSlotCount { get { return blockedSlotCount; } set { blockedSlotCount = value; } }
        public int SiteId { get { return siteId; } set { siteId = value; } }
    }
}
