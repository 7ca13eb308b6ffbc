/*
 * Builds the rows of an attraction calendar day view. It validates the requested day and the slot
 * size, then asks FacilityMapAttractionScheduleViewBL for the schedules that fall between that
 * business day's start and end. Each schedule becomes one row per facility in its facility map.
 * PopulateDisplayAttributes then sorts the rows by facility, start time and day attraction
 * schedule id. For each row it computes the grid slot it starts in, its offset and width in slot
 * units, and a display order that stacks rows sharing a time slot. Instances keep only the
 * execution context, whose site id selects the business day boundaries.
 */
using Meldavel.Core.GenericUtilities;
using Meldavel.Core.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Class for prepare the attraction calendar day view
    /// </summary>
    public class AttractionCalendarDayViewBL
    {
        private static readonly Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private ExecutionContext executionContext;
        /// <summary>
        /// Message key for the field name that is appended to the validation message when the day
        /// is rejected; it is looked up through MessageContainerList like the other texts.
        /// </summary>
        private const string DAY_DATE = "Business Day Date";
        /// <summary>
        /// Parameterized constructor
        /// </summary>
        /// <param name="executionContext"></param>
        public AttractionCalendarDayViewBL(ExecutionContext executionContext)
        {
            log.LogMethodEntry(executionContext);
            this.executionContext = executionContext;
            log.LogMethodExit();
        }
        /// <summary>
        /// Gets Day view for a particular business day in day view format
        /// </summary>
        /// <param name="businessDay"></param>
        /// <param name="displayTimeGapinMinutes"></param>
        /// <param name="facilityId"></param>
        /// <param name="productId"></param>
        /// <param name="sqlTrx"></param>
        /// <returns></returns>
        public List<AttractionCalendarDayViewDTO> GetAttractionCalendarDayViewDTOList(
                                                                                DateTime businessDay, 
                                                                                int displayTimeGapinMinutes,
                                                                                int facilityId = -1, 
                                                                                int productId = -1,
                                                                                System.Data.SqlClient.SqlTransaction sqlTrx = null)
        {
            log.LogMethodEntry(businessDay, displayTimeGapinMinutes, facilityId, productId, sqlTrx);
            // MinValue and MaxValue count as an unset date and are rejected before any lookup,
            // with a localized message and the field name joined by a dash.
            if (businessDay == DateTime.MinValue || businessDay == DateTime.MaxValue)
            {
                string message = Languages.MessageContainerList.GetMessage(executionContext, 4809) + " - " +
                                 Languages.MessageContainerList.GetMessage(executionContext, DAY_DATE);
                ValidationException validationException = new ValidationException(message);
                log.Error(validationException);
                throw validationException;
            }
            // The slot size must be 5 to 1800 minutes inclusive; every later position and width
            // divides by it, so zero can never reach that arithmetic.
            if (displayTimeGapinMinutes < 5 || displayTimeGapinMinutes > 1800)
            {
                string message = Languages.MessageContainerList.GetMessage(executionContext, 1775) + " - " +
                                 Languages.MessageContainerList.GetMessage(executionContext, "Display Time Gap in Minutes");
                ValidationException validationException = new ValidationException(message);
                log.Error(validationException);
                throw validationException;
            }
            // Start and End for the current site bound the schedule query; Start is also the grid
            // origin passed to PopulateDisplayAttributes.
            BusinessDate businessDate = new BusinessDate(executionContext.SiteId, businessDay);
            DateTime businessDayStart = businessDate.Start;
            DateTime businessDayEnd = businessDate.End;
            // Child details are asked for, and the split below reads
            // FacilityMapDetailsContainerDTOList from each returned schedule; the schedule-id
            // child flag stays off.
            bool includeChildDetails = true;
            bool includeChildDetailsForScheduleId = false;
            // A single request is made at page 0 with a page size of 10000; no further pages are
            // fetched.
            int pageNumber = 0;
            int pageSize = 10000;
            FacilityMapAttractionScheduleViewBL facilityMapAttractionScheduleViewBL = new FacilityMapAttractionScheduleViewBL(executionContext, sqlTrx);
            List<FacilityMapAttractionScheduleViewDTO> scheduleViewDTOList = facilityMapAttractionScheduleViewBL.GetFacilityMapAttractionScheduleViewDTOList(businessDayStart, businessDayEnd,
                                                                                                                                                                  facilityId, productId, includeChildDetails,
                                                                                                                                                                  includeChildDetailsForScheduleId, pageNumber,pageSize);
            List<AttractionCalendarDayViewDTO> dayViewDTOList = new List<AttractionCalendarDayViewDTO>();
            // A null or empty result leaves the list empty, and PopulateDisplayAttributes returns
            // it unchanged.
            if (scheduleViewDTOList != null && scheduleViewDTOList.Any())
            {
                foreach (var scheduleViewDTO in scheduleViewDTOList)
                {
                    // A schedule with no facility map details adds no row.
                    if (scheduleViewDTO.FacilityMapDetailsContainerDTOList != null && scheduleViewDTO.FacilityMapDetailsContainerDTOList.Any())
                    {
                        foreach (var facilityMapDetails in scheduleViewDTO.FacilityMapDetailsContainerDTOList)
                        {
                            // Each facility in the schedule's map gets its own copy of the
                            // schedule data; for example, a schedule whose map holds three
                            // facilities yields three rows that differ only in FacilityId and
                            // FacilityName.
                            AttractionCalendarDayViewDTO viewDTO = new AttractionCalendarDayViewDTO(scheduleViewDTO)
                            {
                                FacilityId = facilityMapDetails.FacilityId,
                                FacilityName = facilityMapDetails.FacilityName
                            };
                            dayViewDTOList.Add(viewDTO);
                        }
                    }
                }
            }
            // The result is reassigned because PopulateDisplayAttributes returns a newly sorted
            // list rather than sorting in place.
            dayViewDTOList = PopulateDisplayAttributes(dayViewDTOList, businessDayStart, displayTimeGapinMinutes);
            log.LogMethodExit(dayViewDTOList);
            return dayViewDTOList;
        }

        /// <summary>
        /// Populates the display attribute
        /// </summary>
        /// <param name="dayViewDTOList"></param>
        /// <param name="businessDay"></param>
        /// <param name="displayTimeGapinMinutes"></param>
        /// <returns></returns>
        List<AttractionCalendarDayViewDTO> PopulateDisplayAttributes(List<AttractionCalendarDayViewDTO> dayViewDTOList, DateTime businessDay, int displayTimeGapinMinutes)
        {
            log.LogMethodEntry(dayViewDTOList, businessDay, displayTimeGapinMinutes);
            // Returns the rows sorted and with DisplayStartTime, DisplayStartPosition,
            // DisplayWidth and DisplayOrder set on each; null or empty input comes back as it was.
            if (dayViewDTOList != null && dayViewDTOList.Any())
            {
                // The sort must come first: grouping keeps this order within each facility, and
                // the display order search compares each row with the row just before it.
                dayViewDTOList = dayViewDTOList.OrderBy(x => x.FacilityId).ThenBy(x => x.ScheduleDateFrom).ThenBy(x => x.DayAttractionScheduleId).ToList();
                // The groups hold the same row objects as the sorted list, so an order written to
                // an earlier row is seen by later searches through grp.
                foreach (var grp in dayViewDTOList.GroupBy(x => x.FacilityId))
                {
                    // Tracking starts fresh for each facility, so display orders are counted per
                    // facility.
                    DateTime prevDisplayStartTime = DateTime.MinValue;
                    int prevDisplayOrder = 0;
                    foreach (var entry in grp)
                    {
                        TimeSpan businessdayDiff = entry.ScheduleDateFrom - businessDay;
                        // Snaps the start back to the slot grid that begins at the business day
                        // start. For example, with a day start of 06:00, a gap of 30 and a
                        // schedule from 09:10, the difference is 190 minutes and 190 % 30 = 10, so
                        // DisplayStartTime is 09:00. The remainder keeps the sign of the
                        // difference, so a start before the day start moves forward to the next
                        // grid line instead.
                        entry.DisplayStartTime = entry.ScheduleDateFrom.AddMinutes(-(businessdayDiff.TotalMinutes % displayTimeGapinMinutes));
                        TimeSpan diffFrombusinessDayDisplayStart = entry.ScheduleDateFrom - entry.DisplayStartTime;
                        // Offset of the schedule start inside its slot, in slot units rounded to
                        // two places; in the example above, 10 / 30 gives 0.33.
                        entry.DisplayStartPosition = System.Convert.ToDecimal(Math.Round((diffFrombusinessDayDisplayStart.TotalMinutes / displayTimeGapinMinutes), 2));
                        // Width is the schedule length in slot units, rounded to two places; 09:10
                        // to 10:10 with a gap of 30 gives 2.00.
                        entry.DisplayWidth = System.Convert.ToDecimal(Math.Round(((entry.ScheduleDateTo - entry.ScheduleDateFrom).TotalMinutes / displayTimeGapinMinutes), 2));
                        // Cleared so that this row enters the search at order 0, like the rows not
                        // yet placed.
                        entry.DisplayOrder = 0;
                        // A row starting in a new slot searches upward from order 0. A row in the
                        // same slot as the previous row starts one above that row's order, so rows
                        // sharing a slot get different orders.
                        if (prevDisplayStartTime != entry.DisplayStartTime)
                        {
                            prevDisplayOrder = 0;
                            bool increasedDisplayOrder = false;
                            while (increasedDisplayOrder == false)
                            {
                                // Moves up one order while any row in the facility already holding
                                // this order has a schedule containing this slot's start, or has a
                                // display start later than this slot's end with the slot end not
                                // after its schedule end. The loop ends because only finitely many
                                // rows can hold a given order.
                                if (grp.Any(x=>((entry.DisplayStartTime >= x.ScheduleDateFrom && entry.DisplayStartTime < x.ScheduleDateTo) 
                                    || (entry.DisplayStartTime.AddMinutes(displayTimeGapinMinutes) < x.DisplayStartTime
                                    && entry.DisplayStartTime.AddMinutes(displayTimeGapinMinutes) <= x.ScheduleDateTo))
                                    && x.DisplayOrder == prevDisplayOrder))
                                {
                                    prevDisplayOrder = prevDisplayOrder + 1;
                                }
                                else
                                {
                                    increasedDisplayOrder = true;
                                }
                            }
                        }
                        else
                        {
                            prevDisplayOrder = prevDisplayOrder + 1;
                            bool increasedDisplayOrder = false;
                            while (increasedDisplayOrder == false)
                            {
                                // Same search as above, except that the second test compares this
                                // slot's end with the other row's schedule start rather than its
                                // display start.
                                if (grp.Any(x => ((entry.DisplayStartTime >= x.ScheduleDateFrom && entry.DisplayStartTime < x.ScheduleDateTo)
                                    || (entry.DisplayStartTime.AddMinutes(displayTimeGapinMinutes) < x.ScheduleDateFrom 
                                        && entry.DisplayStartTime.AddMinutes(displayTimeGapinMinutes) <= x.ScheduleDateTo))
                                    && x.DisplayOrder == prevDisplayOrder))
                                {
                                    prevDisplayOrder = prevDisplayOrder + 1;
                                }
                                else
                                {
                                    increasedDisplayOrder = true;
                                }
                            }
                        }
                        // The chosen order is also carried forward, so the next row in the same
                        // slot begins its search above it.
                        entry.DisplayOrder = prevDisplayOrder;
                        prevDisplayStartTime = entry.DisplayStartTime;
                    }
                }
            }
            log.LogMethodExit(dayViewDTOList);
            return dayViewDTOList;
        }
    }
}
