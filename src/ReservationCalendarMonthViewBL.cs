/*
 * Returns one month-calendar entry per day of the site's month: the data handler supplies totals
 * for days that have reservations, and each remaining day gets a zero-count placeholder. The month
 * range comes from MonthDate for the execution context's site, the query runs with sqlTrx when one
 * is given, and results are filtered to that site plus the optional facility and product.
 */
using Meldavel.Core.GenericUtilities;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Languages;
using Meldavel.Fennetix.logging;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Handles business layer to get monthViewDTOList
    /// </summary>
    public class ReservationCalendarMonthViewBL
    {
        private static readonly Logger log = new Logger(MethodBase.GetCurrentMethod().DeclaringType);
        private ExecutionContext executionContext;
        // Message Constants.
        private const string MONTH_DATE = "Month Date";
        /// <summary> Constructor
        /// </summary>
        public ReservationCalendarMonthViewBL(ExecutionContext executionContext)
        {
            log.LogMethodEntry(executionContext);
            this.executionContext = executionContext;
            log.LogMethodExit();
        }

        /// <summary>
        /// Fetches a List of ReservationCalendarMonthViewDTO For a specific monthDate,facilityId and productId
        /// </summary>
        /// <returns>ReservationCalendarMonthViewDTO</returns>
        public List<ReservationCalendarMonthViewDTO> GetReservationCalendarMonthViewDTOList(DateTime monthDate, int facilityId = -1, int productId = -1, SqlTransaction sqlTrx = null)
        {
            log.LogMethodEntry(monthDate, facilityId, productId, sqlTrx);
            // DateTime.MinValue and MaxValue are rejected before any database work, so an unset
            // date never reaches MonthDate or the query.
            if (monthDate == DateTime.MinValue || monthDate == DateTime.MaxValue)
            {
                string message = MessageContainerList.GetMessage(executionContext, 4809) + " - " + MessageContainerList.GetMessage(executionContext, MONTH_DATE);
                ValidationException validationException = new ValidationException(message);
                log.Error(validationException);
                throw validationException;
            }
            List<ReservationCalendarMonthViewDTO> reservationCalendarMonthViewDTOs = new List<ReservationCalendarMonthViewDTO>();
            ReservationCalendarMonthViewDataHandler reservationCalendarMonthViewDataHandler = new ReservationCalendarMonthViewDataHandler(sqlTrx);
            MonthDate monthStartEnd = new MonthDate(executionContext.SiteId, monthDate);
            DateTime monthStartDate = monthStartEnd.Start;
            DateTime monthEndDate = monthStartEnd.End;
            // The handler treats a negative facility or product as no filter and returns rows
            // grouped per site and date, ordered by date.
            reservationCalendarMonthViewDTOs = reservationCalendarMonthViewDataHandler.GetReservationCalendarMonthViewDTOList(executionContext, monthStartDate, monthEndDate, facilityId, productId, executionContext.SiteId);

            if (reservationCalendarMonthViewDTOs == null)
            {
                reservationCalendarMonthViewDTOs = new List<ReservationCalendarMonthViewDTO>();
            }
            reservationCalendarMonthViewDTOs.OrderBy(x => x.BusinessDay);

            int itemCount = 0;
            // Calculate no of days in the current month, by subtracting business start from business end.
            for (DateTime starDate = monthStartDate; starDate < monthEndDate; starDate = starDate.AddDays(1))
            {
                // A day is filled when the list is empty or holds no row whose BusinessDay equals
                // the day's date part. The insert index is the day's offset from the month start,
                // so with date-ordered rows and one row per day, a missing third day goes in at
                // index 2 and the list stays in day order. The placeholder's BusinessDay keeps any
                // time of day carried by monthStartDate.
                if ((reservationCalendarMonthViewDTOs != null) && (!reservationCalendarMonthViewDTOs.Any()) || (reservationCalendarMonthViewDTOs.Any() && !reservationCalendarMonthViewDTOs.Exists(rc => rc.BusinessDay == starDate.Date)))
                {
                    ReservationCalendarMonthViewDTO mvdto = new ReservationCalendarMonthViewDTO(starDate, 0, 0, 0, null, executionContext.SiteId);
                    reservationCalendarMonthViewDTOs.Insert(itemCount, mvdto);
                }
                // Advances for every day, filled or not, so it always equals the day offset from
                // the month start.
                itemCount++;
            }
            log.LogMethodExit(reservationCalendarMonthViewDTOs);
            return reservationCalendarMonthViewDTOs;
        }
    }
}
