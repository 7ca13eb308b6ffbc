/*
 * Carries one day of the month view: the site, the date, the summed schedule capacity and the
 * summed booked units, as filled in by AttractionCalendarMonthViewBL. It has a default constructor
 * with sentinel values, a constructor that sets all four values, and a copy constructor that
 * chains to it.
 */
using Meldavel.Core.GenericUtilities;
using Meldavel.Fennetix.Product;
using Meldavel.Fennetix.Site;
using System;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Data transfer object for attraction calendar month view
    /// </summary>
    public class AttractionCalendarMonthViewDTO
    {
        private static readonly Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Set to -1 by the default constructor; AttractionCalendarMonthViewBL fills it from the
        /// execution context.
        /// </summary>
        private int siteId;
        /// <summary>
        /// Holds the schedule date being summarized; MinValue when built with the default
        /// constructor.
        /// </summary>
        private DateTime businessDay;
        /// <summary>
        /// Sum of ScheduleCapacity over the day's schedules, with null capacities counted as zero.
        /// </summary>
        private int attractionTotalSlotCount;
        /// <summary>
        /// Sum of BookedUnits over the day's schedules, with null values counted as zero.
        /// </summary>
        private int attractionBookedCount;

        /// <summary>
        /// SiteId values
        /// </summary>
        public int SiteId
        {
            get
            {
                return siteId;
            }
            set
            {
                siteId = value;
            }
        }
        /// <summary>
        /// BusinessDay values
        /// </summary>
        public DateTime BusinessDay
        {
            get
            {
                return businessDay;
            }
            set
            {
                businessDay = value;
            }
        }
        /// <summary>
        /// AttractionTotalSlotCount values
        /// </summary>
        public int AttractionTotalSlotCount
        {
            get
            {
                return attractionTotalSlotCount;
            }
            set
            {
                attractionTotalSlotCount = value;
            }
        }
        /// <summary>
        /// AttractionBookedCount values
        /// </summary>
        public int AttractionBookedCount
        {
            get
            {
                return attractionBookedCount;
            }
            set
            {
                attractionBookedCount = value;
            }
        }
        /// <summary>
        /// Default constructor
        /// </summary>
        public AttractionCalendarMonthViewDTO()
        {
            log.LogMethodEntry();
            // Sentinels: -1 for no site and MinValue for no date, with both counts at zero.
            siteId = -1;
            businessDay = DateTime.MinValue;
            attractionTotalSlotCount = 0;
            attractionBookedCount = 0;
            log.LogMethodExit();
        }
        /// <summary>
        /// Parameterized constructor without childDTO
        /// </summary>
        public AttractionCalendarMonthViewDTO(DateTime businessDay, int attractionTotalSlotCount, int attractionBookedCount, int siteId)
        {
            log.LogMethodEntry(businessDay, attractionTotalSlotCount, attractionBookedCount, siteId);
            this.businessDay = businessDay;
            this.attractionTotalSlotCount = attractionTotalSlotCount;
            this.attractionBookedCount = attractionBookedCount;
            this.siteId = siteId;
            log.LogMethodExit();
        }
        /// <summary>
        /// AttractionCalendarMonthViewDTO copy constructor
        /// </summary>
        public AttractionCalendarMonthViewDTO(AttractionCalendarMonthViewDTO copyDTO)
            : this(copyDTO.businessDay, copyDTO.attractionTotalSlotCount,copyDTO.attractionBookedCount, copyDTO.siteId)
        {
            log.LogMethodEntry(copyDTO);
            log.LogMethodExit();
        }
    }
}
