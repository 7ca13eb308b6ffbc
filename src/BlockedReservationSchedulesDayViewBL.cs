/*
 * Builds a timeline of block status for reservation facilities over one business date. After it
 * validates the date and the slot length, BusinessDate gives the day's Start and End, and the
 * reservation schedule views for that range are loaded once. The facilities are the requested one,
 * or every active facility in the site's BOOKINGS maps. Each facility's range is cut into slots of
 * displayTimeGapinMinutes, and each slot gets one BlockedReservationSchedulesDayViewDTO whose
 * status depends on which BLOCKED and OPEN schedules overlap it.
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
    public class BlockedReservationSchedulesDayViewBL
    {
        private ExecutionContext executionContext;
        /// <summary>
        /// Message key used to name the rejected date argument in the validation message.
        /// </summary>
        private const string WEEK_DATE = "Week Date";

        private static readonly Logger log = new Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Parameterized constructor
        ///  /// </summary>
        /// <param name="executionContext">executionContext</param>
        public BlockedReservationSchedulesDayViewBL(ExecutionContext executionContext)
        {
            log.LogMethodEntry(executionContext);
            this.executionContext = executionContext;
            log.LogMethodExit();
        }

        /// <summary>
        /// This method returns the List of BlockedReservationSchedulesDayViewDTO for the selected business date.
        /// </summary>
        public List<BlockedReservationSchedulesDayViewDTO> GetBlockedReservationSchedulesDayViewDTOList(DateTime businessDate, 
                                                                                                        int displayTimeGapinMinutes,
                                                                                                        int facilityId = -1, 
                                                                                                        int productId = -1, 
                                                                                                        SqlTransaction sqlTrx = null)
        {
            log.LogMethodEntry(businessDate, facilityId, productId, sqlTrx);
            // MinValue and MaxValue count as an unset date and raise a logged ValidationException.
            if (businessDate == DateTime.MinValue || businessDate == DateTime.MaxValue)
            {
                string message = MessageContainerList.GetMessage(executionContext, 4809) + " - " + MessageContainerList.GetMessage(executionContext, WEEK_DATE);
                ValidationException validationException = new ValidationException(message);
                log.Error(validationException);
                throw validationException;
            }
            // The slot length must be between 5 and 1800 minutes inclusive, which also keeps the
            // slot loop below from stalling on a zero or negative step.
            if (displayTimeGapinMinutes < 5 || displayTimeGapinMinutes > 1800)
            {
                string message = MessageContainerList.GetMessage(executionContext, 1775) + " - " + MessageContainerList.GetMessage(executionContext, "Display Time Gap in Minutes");
                ValidationException validationException = new ValidationException(message);
                log.Error(validationException);
                throw validationException;
            }

            // start and end bound both the schedule query and the slot loop.
            BusinessDate businessWeek = new BusinessDate(executionContext.SiteId, businessDate);
            DateTime start = businessWeek.Start;
            DateTime end = businessWeek.End;

            FacilityMapReservationScheduleViewBL scheduleViewBL = new FacilityMapReservationScheduleViewBL(executionContext, sqlTrx);
            bool rebookURL = false;
            // Reads page 0 with at most 10000 schedule rows for the facility filter.
            List<FacilityMapReservationScheduleViewDTO> scheduleViewDTOList = scheduleViewBL.GetFacilityMapReservationScheduleViewDTOList(start, end, facilityId, -1,
                                                                                            false, rebookURL, 0, 10000);

            // A null or empty result becomes an empty list, so the overlap checks need no null
            // test and every slot then stays OPEN.
            if (scheduleViewDTOList == null || scheduleViewDTOList.Any() == false)
            {
                scheduleViewDTOList = new List<FacilityMapReservationScheduleViewDTO>();
            }
            List<BlockedReservationSchedulesDayViewDTO> returnDTOlist = new List<BlockedReservationSchedulesDayViewDTO>();

            List<int> localFacilityIdList = new List<int>();
            // Any id above -1 is used as given, without checking it against the facility maps.
            if (facilityId > -1)
            {
                localFacilityIdList.Add(facilityId);
            }
            else
            {
                // Otherwise collects the active facility ids from all BOOKINGS facility maps, each
                // id once; inactive map details are skipped.
                List<FacilityMapDTO> facilityDTOList = FacilityContainerList.GetFacilityMapDTOList(executionContext.SiteId, "BOOKINGS");
                if (facilityDTOList != null && facilityDTOList.Any())
                {
                    foreach (var facilityDTO in facilityDTOList)
                    {
                        if (facilityDTO.FacilityMapDetailsDTOList != null && facilityDTO.FacilityMapDetailsDTOList.Any())
                        {
                            foreach (FacilityMapDetailsDTO fmdItem in facilityDTO.FacilityMapDetailsDTOList)
                            {
                                if (fmdItem.IsActive && !localFacilityIdList.Exists(id => id == fmdItem.FacilityId))
                                {
                                    localFacilityIdList.Add(fmdItem.FacilityId);
                                }
                            }
                        }
                    }
                }
            }

            foreach (var localFacilityId in localFacilityIdList)
            {
                DateTime starTime = start;
                // Slots step from start by the gap until they reach end, and the last slot may run
                // past end. Example: start 00:00, end 01:00 and gap 25 give slots at 00:00, 00:25
                // and 00:50, the last ending at 01:15.
                while (starTime < end)
                {
                    DateTime endTime = starTime.AddMinutes(displayTimeGapinMinutes);
                    // A schedule overlaps the slot if the slot starts inside it, ends inside it,
                    // or spans it. Touching only an edge does not count: for a 10:00 to 11:00
                    // schedule, the 11:00 to 11:30 slot fails all three tests.
                    bool isBlocked = scheduleViewDTOList.Exists(sch => sch.Status == FacilityMapReservationScheduleViewDTO.ReservationScheduleStatus.BLOCKED.ToString() 
                                                                && (sch.FacilityMapDetailsContainerDTOList != null 
                                                                        && sch.FacilityMapDetailsContainerDTOList.Exists(fmd => fmd.FacilityId == localFacilityId))
                                                                && ((starTime >= sch.ScheduleDateFrom && starTime < sch.ScheduleDateTo)
                                                                    || (endTime > sch.ScheduleDateFrom && endTime <= sch.ScheduleDateTo)
                                                                    || (starTime < sch.ScheduleDateFrom && endTime > sch.ScheduleDateTo)
                                                                    ));
                    bool isOpen = scheduleViewDTOList.Exists(sch => sch.Status == FacilityMapReservationScheduleViewDTO.ReservationScheduleStatus.OPEN.ToString()
                                                                && (sch.FacilityMapDetailsContainerDTOList != null
                                                                        && sch.FacilityMapDetailsContainerDTOList.Exists(fmd => fmd.FacilityId == localFacilityId))
                                                                && ((starTime >= sch.ScheduleDateFrom && starTime < sch.ScheduleDateTo)
                                                                    || (endTime > sch.ScheduleDateFrom && endTime <= sch.ScheduleDateTo)
                                                                    || (starTime < sch.ScheduleDateFrom && endTime > sch.ScheduleDateTo)
                                                                    ));
                    // With no BLOCKED overlap the slot stays OPEN, even when OPEN schedules
                    // overlap. BLOCKED alone gives FULLY_BLOCKED, and BLOCKED plus OPEN gives
                    // PARTIALY_BLOCKED. The strings come from
                    // BlockedReservationSchedulesWeekViewDTO.OccupancyStatus.
                    string roomStatus = BlockedReservationSchedulesWeekViewDTO.OccupancyStatus.OPEN.ToString();
                    if (isBlocked == true)
                    {
                        roomStatus = BlockedReservationSchedulesWeekViewDTO.OccupancyStatus.FULLY_BLOCKED.ToString();
                        if (isOpen == true)
                        {
                            roomStatus = BlockedReservationSchedulesWeekViewDTO.OccupancyStatus.PARTIALY_BLOCKED.ToString();
                        }
                    }
                    BlockedReservationSchedulesDayViewDTO dayViewDTO = new BlockedReservationSchedulesDayViewDTO(localFacilityId, starTime,roomStatus);
                    returnDTOlist.Add(dayViewDTO);
                    // Moving on to endTime makes consecutive slots contiguous with no gaps.
                    starTime = endTime;
                }
            }
            log.LogMethodExit(returnDTOlist);
            return returnDTOlist;
        }

    }
}
