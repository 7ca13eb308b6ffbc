/*
 * Carries one day's reservation totals for the month calendar. The data handler builds it from a
 * grouped query row, and ReservationCalendarMonthViewBL builds zero-count instances for days
 * without reservations, passing null as the first booked time. Every field is a plain value, so
 * the copy constructor yields an independent instance by delegating to the full constructor.
 */
using Meldavel.Fennetix.logging;
using System;
using System.Reflection;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Month view DTO
    /// </summary>
    public class ReservationCalendarMonthViewDTO
    {
        private static readonly Logger log = new Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Site the totals belong to; -1 when not set or when the row's site value is empty.
        /// </summary>
        private int siteId;
        /// <summary>
        /// Day the totals cover; rows from the query carry only a date, while placeholders may
        /// carry a time of day.
        /// </summary>
        private DateTime businessDay;
        /// <summary>
        /// Number of bookings that day; the query counts booking ids, so placeholders hold 0.
        /// </summary>
        private int reservationCount;
        private int reservationGuestQuantity;
        /// <summary>
        /// Sum of the net amounts of the bookings' transactions; 0 when the query's sum is empty.
        /// </summary>
        private decimal reservationAmount;        
        /// <summary>
        /// Earliest booking start time of the day; null when there is no booking, as in
        /// placeholders.
        /// </summary>
        private DateTime? firstBookedScheduleFromTime;

        /// <summary>
        ///  Default - SiteId
        /// </summary>
        public int SiteId
        {
            get { return siteId; }
            set { siteId = value; }
        }
        /// <summary>
        /// Default - BusinessDay
        /// </summary>
        public DateTime BusinessDay 
        { 
            get { return businessDay; } 
            set { businessDay = value; } 
        }
        /// <summary>
        /// Default - ReservationCount
        /// </summary>
        public int ReservationCount 
        { 
            get { return reservationCount; } 
            set { reservationCount = value; } 
        }
        /// <summary>
        /// Default - ReservationGuestQuantity
        /// </summary>
        public int ReservationGuestQuantity 
        { 
            get { return reservationGuestQuantity; } 
            set { reservationGuestQuantity = value; } 
        }
        /// <summary>
        /// Default - ReservationAmount
        /// </summary>
        public decimal ReservationAmount 
        { 
            get { return reservationAmount; } 
            set { reservationAmount = value; } 
        }
        /// <summary>
        /// Default - FirstBookedScheduleFromTime
        /// </summary>
        public DateTime? FirstBookedScheduleFromTime 
        { 
            get { return firstBookedScheduleFromTime; } 
            set { firstBookedScheduleFromTime = value; } 
        }

        /// <summary>
        /// Default Constructor
        /// </summary>
        public ReservationCalendarMonthViewDTO()
        {
            log.LogMethodEntry();
            // -1 and MinValue mark an instance with no site and no day yet.
            siteId = -1;
            businessDay = DateTime.MinValue;
            reservationCount = 0;
            reservationGuestQuantity = 0;
            reservationAmount = 0;
            firstBookedScheduleFromTime = null;
            log.LogMethodExit();
        }
        /// <summary>
        /// Constructor
        /// </summary>
        public ReservationCalendarMonthViewDTO(DateTime businessDay, int reservationCount, int reservationGuestQuantity, decimal reservationAmount,
                                               DateTime? firstBookedScheduleFromTime, int siteId )
        {
            log.LogMethodEntry(businessDay, reservationCount, reservationGuestQuantity, reservationAmount, firstBookedScheduleFromTime, siteId);
            this.businessDay = businessDay;
            this.reservationCount = reservationCount;
            this.reservationGuestQuantity = reservationGuestQuantity;
            this.reservationAmount = reservationAmount;
            this.siteId = siteId;
            this.firstBookedScheduleFromTime = firstBookedScheduleFromTime;
            log.LogMethodExit();
        }
        /// <summary>
        /// Copy Constructor
        /// </summary>
        public ReservationCalendarMonthViewDTO(ReservationCalendarMonthViewDTO dto) : this(dto.businessDay, dto.reservationCount, dto.reservationGuestQuantity, dto.reservationAmount, dto.firstBookedScheduleFromTime, dto.siteId )
        {
            // All values were already set by the delegated constructor; this body only logs.
            log.LogMethodEntry(dto);
            log.LogMethodExit();
        }
    }
}
