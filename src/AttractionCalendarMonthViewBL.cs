/*
 * Builds the attraction calendar month view: one summary per schedule date, giving that date's
 * total schedule capacity and total booked units. It validates the month date and takes the
 * month's start and end for the current site from MonthDate. It then fetches the schedules in that
 * range through FacilityMapAttractionScheduleViewBL, sums them per date with LINQ and orders the
 * summaries by day.
 */
using Meldavel.Core.GenericUtilities;
using Meldavel.Core.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Class for prepare attraction calender's month view
    /// </summary>
    public class AttractionCalendarMonthViewBL
    {
        private static readonly Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private ExecutionContext executionContext;
        private const string MONTH_DATE = "Month Date";
        /// <summary>
        /// Parameterized constructor
        /// </summary>
        /// <param name="executionContext"></param>
        public AttractionCalendarMonthViewBL(ExecutionContext executionContext)
        {
            log.LogMethodEntry(executionContext);
            this.executionContext = executionContext;
            log.LogMethodExit();
        }
        /// <summary>
        /// Gets month view for a particular business day 
        /// </summary>
        /// <param name="monthDate"></param>
        /// <param name="facilityId"></param>
        /// <param name="productId"></param>
        /// <param name="sqlTrx"></param>
        /// <returns></returns>
        public List<AttractionCalendarMonthViewDTO> GetAttractionCalendarMonthViewDTOList(
            DateTime monthDate, 
            int facilityId = -1,
            int productId = -1,
            System.Data.SqlClient.SqlTransaction sqlTrx = null)
        {
            log.LogMethodEntry(monthDate, facilityId, productId, sqlTrx);
            // MinValue and MaxValue count as no date and are rejected with a localized message and
            // the field name joined by a dash.
            if (monthDate == DateTime.MinValue || monthDate == DateTime.MaxValue)
            {
                string message = Languages.MessageContainerList.GetMessage(executionContext, 4809) + " - " +
                                 Languages.MessageContainerList.GetMessage(executionContext, MONTH_DATE);
                ValidationException validationException = new ValidationException(message);
                log.Error(validationException);
                throw validationException;
            }
            // Start and End for the current site bound the schedule query, so only schedules
            // inside that range are summed.
            MonthDate monDate = new MonthDate(executionContext.SiteId, monthDate);
            DateTime monthStart = monDate.Start;
            DateTime monthEnd = monDate.End;
            bool includeChildDetails = true;
            bool includeChildDetailsForScheduleId = false;
            int pageNumber = 0;
            // As in the day view, one request is made at page 0 with a page size of 10000.
            int pageSize = 10000;
            FacilityMapAttractionScheduleViewBL facilityMapAttractionScheduleViewBL = new FacilityMapAttractionScheduleViewBL(executionContext, sqlTrx);
            List<FacilityMapAttractionScheduleViewDTO> scheduleViewDTOList = facilityMapAttractionScheduleViewBL.GetFacilityMapAttractionScheduleViewDTOList(monthStart, monthEnd,
                                                                                                                                                                  facilityId, productId, includeChildDetails,
                                                                                                                                                                  includeChildDetailsForScheduleId, pageNumber,pageSize);
            List<AttractionCalendarMonthViewDTO> monthViewDTOList = new List<AttractionCalendarMonthViewDTO>();
            // Each distinct ScheduleDate yields one summary; a date with no schedules gets no
            // entry, so the list can hold fewer days than the month. For example, three schedules
            // on one date with BookedUnits 5, null and 2 and ScheduleCapacity 20, 10 and null give
            // 7 booked and 30 slots, since null counts as zero.
            foreach (var scheduleDate in scheduleViewDTOList.Select(x => x.ScheduleDate).Distinct())
            {
                //Get total booked units for each day
                int bookedUnits = scheduleViewDTOList.Where(sv => sv.ScheduleDate == scheduleDate)
                                                     .Sum(sv => (sv.BookedUnits == null ? 0 : sv.BookedUnits.Value));
                //Get total slot capacity per day
                int totalSlotCount = scheduleViewDTOList.Where(sv => sv.ScheduleDate == scheduleDate)
                                                     .Sum(sv => (sv.ScheduleCapacity == null ? 0 : sv.ScheduleCapacity.Value));
                // The site id comes from the execution context, not from the schedules.
                AttractionCalendarMonthViewDTO monthViewDTO = new AttractionCalendarMonthViewDTO(scheduleDate, totalSlotCount, bookedUnits, executionContext.SiteId);
                monthViewDTOList.Add(monthViewDTO);
            }
            // Distinct keeps the order in which dates were first seen, so the list is sorted here
            // to run from the earliest day.
            monthViewDTOList = monthViewDTOList.OrderBy(x => x.BusinessDay).ToList();
            log.LogMethodExit(monthViewDTOList);
            return monthViewDTOList;
        }
    }
}
