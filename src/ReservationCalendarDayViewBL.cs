using Meldavel.Core.GenericUtilities;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Languages;
using Meldavel.Fennetix.logging;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    ///  Handles business layer to get dayUviewDTOList
    /// </summary>
    public class ReservationCalendarDayViewBL
    {
        /// <summary>
        /// Builds the day view for one business day: it loads that day's bookings and works out
        /// where each one sits on the timeline and in which row.
        /// </summary>
        private static readonly Logger log = new Logger(MethodBase.GetCurrentMethod().DeclaringType);
        private ExecutionContext executionContext;
        // Message Constants.
        private const string BUSINESS_DATE = "Business Date";  
       
        /// <summary> Constructor
        /// </summary> 
        public ReservationCalendarDayViewBL(ExecutionContext executionContext)
        {
            log.LogMethodEntry(executionContext);
            this.executionContext = executionContext;
            log.LogMethodExit();
        }

        /// <summary>
        /// Fetches a List of ReservationCalendarDayViewDTO For a specific BusinessDate,DisplayGapInMinutes,facilityId and productId and includedBookingStatusList
        /// </summary>
        /// <returns>ReservationCalendarDayViewDTO</returns>
        public List<ReservationCalendarDayViewDTO> GetReservationCalendarDayViewDTOList(DateTime businessDate, int displayTimeGapinMinutes, int facilityId = -1, int productId = -1, int posMachineId=-1, string includedBookingStatusList = null, SqlTransaction sqlTrx = null)
        {
            log.LogMethodEntry(businessDate, displayTimeGapinMinutes, facilityId, productId, posMachineId, includedBookingStatusList, sqlTrx);
            // MinValue and MaxValue are treated as "no date given" and rejected before any lookup.
            if (businessDate == DateTime.MinValue || businessDate == DateTime.MaxValue)
            {
                string message = MessageContainerList.GetMessage(executionContext, 4809) + " - " + MessageContainerList.GetMessage(executionContext,BUSINESS_DATE);
                ValidationException validationException = new ValidationException(message);
                log.Error(validationException);
                throw validationException;
            }
            // Both bounds are inclusive, so 5 and 1800 minutes are accepted. The lower bound also
            // keeps the slot arithmetic below away from a zero divisor.
            if ((displayTimeGapinMinutes < 5) || (displayTimeGapinMinutes > 1800))
            {
                // Accepted range for 'Display Time Gap in Minutes' is 5 to 1800 minutes.
                string message = MessageContainerList.GetMessage(executionContext, 1775) + " - " + MessageContainerList.GetMessage(executionContext, "Display Time Gap in Minutes");
                ValidationException validationException = new ValidationException(message);
                log.Error(validationException);
                throw validationException;
            }
            List<ReservationCalendarDayViewDTO> dayViewDTOList = new List<ReservationCalendarDayViewDTO>();
            // The site's business day can start and end at times other than midnight, so the query
            // window comes from BusinessDate rather than from the calendar date.
            BusinessDate businessDateStartEnd = new BusinessDate(executionContext.SiteId, businessDate);
            DateTime dayStart = businessDateStartEnd.Start;
            DateTime dayEnd = businessDateStartEnd.End;
            List<ReservationSummaryViewDTO> reservationSummaryViewDTOs = new List<ReservationSummaryViewDTO>();
            List<KeyValuePair<ReservationSummaryViewDTO.SearchByParameters, string>> searchParams = new List<KeyValuePair<ReservationSummaryViewDTO.SearchByParameters, string>>();
            // The dates are formatted with the invariant culture so the search string is the same
            // whatever culture the thread runs under.
            searchParams.Add(new KeyValuePair<ReservationSummaryViewDTO.SearchByParameters, string>(ReservationSummaryViewDTO.SearchByParameters.RESERVATION_FROM_DATE, dayStart.ToString("MM-dd-yyyy HH:mm:ss", CultureInfo.InvariantCulture)));
            searchParams.Add(new KeyValuePair<ReservationSummaryViewDTO.SearchByParameters, string>(ReservationSummaryViewDTO.SearchByParameters.RESERVATION_TO_DATE, dayEnd.ToString("MM-dd-yyyy HH:mm:ss", CultureInfo.InvariantCulture)));
            // A value of -1, or any negative value, means no filter on this field.
            if (facilityId > -1)
            {
                searchParams.Add(new KeyValuePair<ReservationSummaryViewDTO.SearchByParameters, string>(ReservationSummaryViewDTO.SearchByParameters.FACILITY_ID, facilityId.ToString()));
            }
            if (productId > -1)
            {
                searchParams.Add(new KeyValuePair<ReservationSummaryViewDTO.SearchByParameters, string>(ReservationSummaryViewDTO.SearchByParameters.BOOKING_PRODUCT_ID, productId.ToString()));
            }
            if (posMachineId > -1)
            {
                searchParams.Add(new KeyValuePair<ReservationSummaryViewDTO.SearchByParameters, string>(ReservationSummaryViewDTO.SearchByParameters.POS_MACHINE_ID, posMachineId.ToString()));
            }
            if (!string.IsNullOrWhiteSpace(includedBookingStatusList))
            {
                // Each comma-separated status is trimmed and stripped of its surrounding quotes,
                // and any quotes inside it are doubled before it is wrapped in single quotes. For
                // example, " BOOKED,'CONFIRMED'" becomes 'BOOKED','CONFIRMED'. An empty entry
                // becomes ''.
                includedBookingStatusList = string.Join(",", includedBookingStatusList.Split(',').Select((status) => "'" + status.Trim().Trim('\'').Replace("'", "''") + "'"));
                searchParams.Add(new KeyValuePair<ReservationSummaryViewDTO.SearchByParameters, string>(ReservationSummaryViewDTO.SearchByParameters.RESERVATION_STATUS_LIST, includedBookingStatusList.ToString()));
            }
            // limit the results to current site 
            searchParams.Add(new KeyValuePair<ReservationSummaryViewDTO.SearchByParameters, string>(ReservationSummaryViewDTO.SearchByParameters.SITE_ID, executionContext.SiteId.ToString()));
            // Only the first page is fetched, so at most 10000 bookings appear in one day view.
            int pageSize = 10000;
            int pageNumber = 0;
            ReservationSummaryViewBL reservationSummaryViewBL = new ReservationSummaryViewBL(executionContext); 
            reservationSummaryViewDTOs = reservationSummaryViewBL.GetReservationSummaryViewDTOList(searchParams, sqlTrx, pageNumber, pageSize);
            if (reservationSummaryViewDTOs != null && reservationSummaryViewDTOs.Any())
            {
                foreach (ReservationSummaryViewDTO reservationSummaryViewDTO in reservationSummaryViewDTOs)
                {
                    ReservationCalendarDayViewDTO reservationCalendarDayViewDTO = new ReservationCalendarDayViewDTO(reservationSummaryViewDTO);
                    dayViewDTOList.Add(reservationCalendarDayViewDTO);
                }
            }
            dayViewDTOList.OrderBy(x => x.FromDateTime);
            // The business day start, not calendar midnight, is the origin of the slot grid.
            dayViewDTOList = PopulateDisplayAttributes(dayViewDTOList, dayStart, displayTimeGapinMinutes);
            log.LogMethodExit(dayViewDTOList);
            return dayViewDTOList;
        }

        /// <summary>
        /// Computes and populates the display attributes
        /// Each resource has an associated display attribute. 
        /// In the past the cart displays the obligations view if the gap between successive obligations of a card is less than 10 minutes. 
        /// The rule is now changed to -  Carts displays the obligations view if at least two obligations are a available at the same time.
        /// 
        /// This business logic will find out and increase the display order for the entities whose availability overlaps with entities that are already included in display order
        /// The output like the one above can be generated)
        /// Display Order = 1   Lane1 Da1 TimeSlot1 Customer1 DisplayStartPosition= 0 DisplayWidth = 15
        /// Display Order = 1   Lane1 Da1 TimeSlot2 Customer2 DisplayStartPosition= 15 DisplayWidth = 9
        /// Display Order = 2   Lane1 Da2 TimeSlot1 Customer1 DisplayStartPosition= 12 DisplayWidth = 15
        /// Display Order = 1   Lane2 Cage1 TimeSlot1 Customer1 DisplayStartPosition= 11 DisplayWidth = 88
        /// Display Order = 1   Lane2 Cage2 TimeSlot2 Customer2 DisplayStartPosition= 99 DisplayWidth = 3
        /// </summary>
        private List<ReservationCalendarDayViewDTO> PopulateDisplayAttributes(List<ReservationCalendarDayViewDTO> dayViewDTOList, DateTime businessDay, int displayTimeGapinMinutes)
        {
            // Sorting by facility, start time and then booking id makes the row assignment
            // repeatable when bookings start at the same moment. Rows are numbered separately for
            // each facility.
            log.LogMethodEntry(dayViewDTOList,businessDay, displayTimeGapinMinutes);
            if (dayViewDTOList != null && dayViewDTOList.Any())
            {
                dayViewDTOList = (from x in dayViewDTOList
                                  orderby x.FacilityId, x.FromDateTime, x.BookingId
                                  select x).ToList();
                foreach (var entries in dayViewDTOList.GroupBy(x => x.FacilityId))
                {
                    // This tracks the slot start of the previous entry in the same facility.
                    // MinValue guarantees that the first entry takes the new-slot branch.
                    DateTime displayStartTime = DateTime.MinValue;
                    int prevDisplayOrder = 0;
                    foreach (ReservationCalendarDayViewDTO entry in entries)
                    {
                        TimeSpan gap = entry.FromDateTime - businessDay;
                        // The start is snapped down to the slot boundary, measured from the
                        // business day start. For example, with a day start of 06:00, a gap of 30
                        // and a booking from 07:40, the gap is 100 minutes, 100 % 30 = 10, and the
                        // display start is 07:30. A booking before the day start gives a negative
                        // remainder, and its display start then moves later.
                        entry.DisplayStartTime = entry.FromDateTime.AddMinutes(-(gap.TotalMinutes % displayTimeGapinMinutes));
                        TimeSpan displayStartPosition = entry.FromDateTime - entry.DisplayStartTime;
                        // This is the offset into the slot in slot units. In the example above it
                        // is 10 / 30 = 0.33.
                        entry.DisplayStartPosition = Convert.ToDecimal(Math.Round((displayStartPosition.TotalMinutes / displayTimeGapinMinutes), 2));
                        // This is the length in slot units, rounded to two places. A 90-minute
                        // booking with a 30-minute gap gets a width of 3.00.
                        entry.DisplayWidth = Convert.ToDecimal(Math.Round((((entry.ToDateTime - entry.FromDateTime).TotalMinutes / displayTimeGapinMinutes)), 2));
                        // Entries not yet visited in this facility also hold 0, so they take part
                        // in the match for row 0 below.
                        entry.DisplayOrder = 0;
                        // An entry that opens a new slot searches upward from row 0. An entry in
                        // the same slot as the previous one starts one row above the previous
                        // entry's row.
                        if (displayStartTime != entry.DisplayStartTime)
                        {
                            prevDisplayOrder = 0;
                            bool found = false;
                            while (found == false)
                            {
                                // A row counts as taken when some entry of this facility on that
                                // row covers the slot start, or started before this entry and
                                // still runs past the slot start. The loop
                                // ends at the first row with no such entry.
                                if (entries.Any(x => ((entry.DisplayStartTime >= x.FromDateTime && entry.DisplayStartTime < x.ToDateTime) || ((x.FromDateTime < entry.FromDateTime && (entry.DisplayStartTime < x.ToDateTime))))
                            && (x.DisplayOrder == prevDisplayOrder)))
                                {
                                    prevDisplayOrder += 1;
                                }
                                else
                                {
                                    found = true;
                                }
                            }
                        }
                        else
                        {
                            prevDisplayOrder += 1;
                            bool found = false;
                            while (found == false)
                            {
                                if (entries.Any(x => ((entry.DisplayStartTime >= x.FromDateTime && entry.DisplayStartTime < x.ToDateTime) || ((x.FromDateTime < entry.FromDateTime && (entry.DisplayStartTime < x.ToDateTime))))
                                && (x.DisplayOrder == prevDisplayOrder)))
                                {
                                    prevDisplayOrder += 1;
                                }
                                else
                                {
                                    found = true;
                                }
                            }
                        }
                        // The row is stored before the next entry runs, so later searches see this
                        // entry as occupying it.
                        entry.DisplayOrder = prevDisplayOrder;
                        displayStartTime = entry.DisplayStartTime;
                    }
                }
            }
            log.LogMethodExit(dayViewDTOList);
            return dayViewDTOList;
        }
    }
}
