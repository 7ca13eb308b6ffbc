/*
 * Builds per-day, per-facility booking totals for one business week of attraction schedules.
 * GetAttractionCalendarWeekViewDTOList validates the date, gets the week bounds from WeekDate, and
 * fetches the schedule views for that range in one call. It then groups the rows by distinct
 * ScheduleDate and, through GetFacilityList, by each facility attached to a row on that date. Four
 * sums over the matching rows become one AttractionCalendarWeekViewDTO for each date and facility
 * pair, so a date with no schedule rows gets no entry.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Meldavel.Core.GenericUtilities;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Languages;
using Meldavel.Fennetix.Product;
using Meldavel.Fennetix.logging;

namespace Meldavel.Fennetix.Transaction
{
    public class AttractionCalendarWeekViewBL
    {
        private ExecutionContext executionContext;
        /// <summary>
        /// Message key appended after message 4809 to name the rejected argument.
        /// </summary>
        private const string WEEK_DATE = "Week Date";
        /// <summary>
        /// Text form of the BLOCKED reservation status, compared with each row's ScheduleStatus
        /// string when summing blocked capacity.
        /// </summary>
        private readonly string BLOCKED_STATUS = FacilityMapReservationScheduleViewDTO.ReservationScheduleStatus.BLOCKED.ToString();

        private static readonly Logger log = new Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Parameterized constructor
        ///  /// </summary>
        /// <param name="executionContext">executionContext</param>
        public AttractionCalendarWeekViewBL(ExecutionContext executionContext)
        {
            log.LogMethodEntry(executionContext);
            this.executionContext = executionContext;
            log.LogMethodExit();
        }

        /// <summary>
        /// This method returns the List of AttractionCalendarWeekViewDTO for the selected week.
        /// aggregate based on facility_id, scheduledate. 
        /// </summary>
        public List<AttractionCalendarWeekViewDTO> GetAttractionCalendarWeekViewDTOList(DateTime weekDate, int facilityId = -1, int productId = -1, SqlTransaction sqlTrx = null)
        {
            log.LogMethodEntry(weekDate, facilityId, productId, sqlTrx);
            // DateTime.MinValue and MaxValue count as an unset date; the exception is logged and
            // then thrown before any week lookup.
            if (weekDate == DateTime.MinValue || weekDate == DateTime.MaxValue)
            {
                string message = MessageContainerList.GetMessage(executionContext, 4809) + " - " + MessageContainerList.GetMessage(executionContext, WEEK_DATE);
                ValidationException validationException = new ValidationException(message);
                log.Error(validationException);
                throw validationException;
            }
            // The query uses the Start and End that WeekDate derives for the context's site, not
            // weekDate itself.
            WeekDate businessWeek = new WeekDate(executionContext.SiteId, weekDate);
            DateTime start = businessWeek.Start;
            DateTime end = businessWeek.End;
            // Fixed query options: only page 0 with at most 10000 rows is read, so rows past that
            // count are not aggregated.
            bool activeButton = true;
            bool rebookURL = false;
            int pageNumber = 0;
            int maxRecords = 10000;

            FacilityMapAttractionScheduleViewBL scheduleViewBL = new FacilityMapAttractionScheduleViewBL(executionContext, sqlTrx);
            List<FacilityMapAttractionScheduleViewDTO> scheduleViewDTOList = scheduleViewBL.GetFacilityMapAttractionScheduleViewDTOList(start, end, facilityId, productId,
                                                                                            activeButton, rebookURL, pageNumber, maxRecords);
            
            List<AttractionCalendarWeekViewDTO> returnValue = new List<AttractionCalendarWeekViewDTO>();
            // Output order follows the first appearance of each date in the fetched list.
            foreach (var scheduleDate in scheduleViewDTOList.Select(x=>x.ScheduleDate).Distinct())
            {
                // An empty facility list skips the date entirely.
                List<int> facilityList = GetFacilityList(scheduleViewDTOList, scheduleDate, facilityId); 
                if (facilityList != null && facilityList.Any())
                {
                    foreach(var facId in facilityList)
                    {
                        // All four sums use the same filter: rows on this date whose facility
                        // details include facId. Distinct ScheduleId makes a schedule that appears
                        // in several rows count once. Example: two rows for facility 5 with
                        // capacities 10 and 20, the second BLOCKED, and booked units 3 and null
                        // give 2 schedules, capacity 30, booked 3 and blocked 20.
                        int totalSchedulesCount = scheduleViewDTOList
                                                    .Where(sv => sv.ScheduleDate == scheduleDate && sv.FacilityMapDetailsContainerDTOList.Exists(fmd => fmd.FacilityId == facId))
                                                    .Select(sv=>sv.ScheduleId).Distinct().Count();
                        // Sums BookedUnits, with null counted as 0.
                        int totalSlotCount = scheduleViewDTOList
                                                    .Where(sv => sv.ScheduleDate == scheduleDate && sv.FacilityMapDetailsContainerDTOList.Exists(fmd => fmd.FacilityId == facId))
                                                    .Sum(sv => sv.BookedUnits.HasValue ? sv.BookedUnits.Value : 0);
                        // Only BLOCKED rows add their capacity; a null capacity counts as 0.
                        int blockedSlotCount = scheduleViewDTOList
                                                    .Where(sv => sv.ScheduleDate == scheduleDate && sv.FacilityMapDetailsContainerDTOList.Exists(fmd => fmd.FacilityId == facId))
                                                    .Sum(sv => ((sv.ScheduleStatus == BLOCKED_STATUS)? (sv.ScheduleCapacity.HasValue ? sv.ScheduleCapacity.Value : 0) : 0 ));
                        // Sums the capacity of every matching row, blocked or not.
                        int bookedSlotCount = scheduleViewDTOList
                                                    .Where(sv => sv.ScheduleDate == scheduleDate && sv.FacilityMapDetailsContainerDTOList.Exists(fmd => fmd.FacilityId == facId))
                                                    .Sum(sv => (sv.ScheduleCapacity.HasValue ? sv.ScheduleCapacity.Value : 0));
                        // Arguments bind by position, so the capacity sum held in bookedSlotCount
                        // fills the DTO's TotalSlotCount, and the booked-units sum held in
                        // totalSlotCount fills BookedSlotCount.
                        AttractionCalendarWeekViewDTO weekViewDTO = new AttractionCalendarWeekViewDTO(scheduleDate,
                                                                                        facId,
                                                                                        totalSchedulesCount,
                                                                                        bookedSlotCount,
                                                                                        totalSlotCount,
                                                                                        blockedSlotCount,
                                                                                        executionContext.SiteId);
                        returnValue.Add(weekViewDTO);
                    }
                }
            }
            if (returnValue == null)
            {
                returnValue = new List<AttractionCalendarWeekViewDTO>();
            }
            log.LogMethodExit(returnValue);
            return returnValue;
        }

        /// <summary>
        /// Collects each distinct FacilityId from rows on scheduleDate, in first-seen order, and
        /// skips rows whose facility details are null or empty. A facilityId of -1 keeps every
        /// facility; any other value keeps only that id, so the result then has at most one entry.
        /// </summary>
        private List<int> GetFacilityList(List<FacilityMapAttractionScheduleViewDTO> scheduleViewDTOList, 
                                            DateTime scheduleDate, 
                                            int facilityId)
        {
            log.LogMethodEntry(scheduleViewDTOList, scheduleDate, facilityId);
            List<int> returnValue = new List<int>();
            foreach (FacilityMapAttractionScheduleViewDTO scheduleViewDTO in scheduleViewDTOList)
            {
                if (scheduleViewDTO.ScheduleDate == scheduleDate
                    && scheduleViewDTO.FacilityMapDetailsContainerDTOList != null
                    && scheduleViewDTO.FacilityMapDetailsContainerDTOList.Any())
                {
                    foreach (FacilityMapDetailsContainerDTO fmdItem in scheduleViewDTO.FacilityMapDetailsContainerDTOList)
                    {
                        if (!returnValue.Exists(id => id == fmdItem.FacilityId))
                        {
                            if (facilityId != -1)
                            {
                                if (facilityId == fmdItem.FacilityId)
                                {
                                    returnValue.Add(fmdItem.FacilityId);
                                }
                            }
                            else
                            {
                                returnValue.Add(fmdItem.FacilityId);
                            }
                        }
                    }
                }
            }
            log.LogMethodExit(returnValue);
            return returnValue;
        }
    }
}
