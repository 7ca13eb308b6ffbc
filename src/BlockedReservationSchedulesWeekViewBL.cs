/*
 * Builds a week grid of block status for booking facilities, with one row per facility per day
 * marked open, fully blocked or partially blocked. The method first validates the date and
 * resolves the site's week bounds. It then fetches the reservation schedules for that range once
 * and tests each facility-day against that in-memory list. Facilities come from the argument or,
 * when none is given, from the site's active BOOKINGS facility maps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using Meldavel.Core.Utilities;
using Meldavel.Core.GenericUtilities;
using Meldavel.Fennetix.Product;
using Meldavel.Fennetix.Languages;

namespace Meldavel.Fennetix.Transaction
{
    public class BlockedReservationSchedulesWeekViewBL
    {
        private ExecutionContext executionContext;
        private readonly static logging.Logger log = new logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Message-container key for the field label appended to the validation message.
        /// </summary>
        private const string WEEK_DATE = "Week Date";
        /// <summary>
        ///  Default Construtor
        /// </summary>
        /// <param name="executionContext">executionContext</param>
        public BlockedReservationSchedulesWeekViewBL(ExecutionContext executionContext)
        {
            log.LogMethodEntry(executionContext);
            this.executionContext = executionContext;
            log.LogMethodExit();
        }

        /// <summary>
        /// Rows come out grouped by facility, then by day in order. The result is an empty list
        /// when no facility is found.
        /// </summary>
        public List<BlockedReservationSchedulesWeekViewDTO> GetBlockedReservationSchedulesWeekViewDTOList(DateTime weeekDate, int facilityId = -1, int productId = -1, SqlTransaction sqlTrx = null)
        {
            log.LogMethodEntry(weeekDate, facilityId, productId, sqlTrx);

            // Sentinel dates are rejected before WeekDate sees them. The ValidationException text
            // joins message 4809 with the localized Week Date label.
            if (weeekDate == DateTime.MinValue || weeekDate == DateTime.MaxValue)
            {
                string message = MessageContainerList.GetMessage(executionContext, 4809) + " - " + MessageContainerList.GetMessage(executionContext, WEEK_DATE); 
                ValidationException validationException = new ValidationException(message);
                log.Error(validationException);
                throw validationException;
            }

            // Week bounds are computed per site by WeekDate, and the day loop below runs from
            // Start toward End.
            WeekDate currentWeek = new WeekDate(executionContext.SiteId, weeekDate);
            DateTime weekStartTime = currentWeek.Start;
            DateTime weekEndTime = currentWeek.End;

            FacilityMapReservationScheduleViewBL facilityMapReservationScheduleViewListBL = new FacilityMapReservationScheduleViewBL(executionContext, sqlTrx);
            bool activeRecords = false;
            // One fetch covers the whole week for the requested facility id, or -1. The loops
            // below filter this list per facility and day rather than querying again.
            List<FacilityMapReservationScheduleViewDTO> facilityReservationScheduleViewDTOList = facilityMapReservationScheduleViewListBL.GetFacilityMapReservationScheduleViewDTOList(weekStartTime, weekEndTime,
                                                                                                                 facilityId, -1, false, activeRecords, 0, 10000);
            // A null result is replaced by an empty list so the Exists calls below cannot throw.
            if(facilityReservationScheduleViewDTOList == null || facilityReservationScheduleViewDTOList.Any() == false)
            {
                facilityReservationScheduleViewDTOList = new List<FacilityMapReservationScheduleViewDTO>();
            }

            List<BlockedReservationSchedulesWeekViewDTO> blockedReservationSchedulesWeekViewDTOList = new List<BlockedReservationSchedulesWeekViewDTO>();

            List<int> facilitiesList = new List<int>();
            // A specific facility id skips the map lookup entirely, so it is used whether or not
            // it appears in any map.
            if(facilityId > -1)
            {
                facilitiesList.Add(facilityId);
            }
            else
            {
                List<FacilityMapDTO> facilityMapDTOList = FacilityContainerList.GetFacilityMapDTOList(executionContext.SiteId, "BOOKINGS");
                if(facilityMapDTOList != null && facilityMapDTOList.Any())
                {
                    foreach(FacilityMapDTO facilityMapDTO in facilityMapDTOList)
                    {
                        if(facilityMapDTO.FacilityMapDetailsDTOList != null && facilityMapDTO.FacilityMapDetailsDTOList.Any())
                        {
                            foreach(FacilityMapDetailsDTO fmdItem in facilityMapDTO.FacilityMapDetailsDTOList)
                            {
                                // Only active detail rows count. The Exists check stops a facility
                                // listed in several maps from producing duplicate rows.
                                if(fmdItem.IsActive && facilitiesList.Exists(id => id == fmdItem.FacilityId) == false)
                                {
                                    facilitiesList.Add(fmdItem.FacilityId);
                                }
                            }
                        }
                    }
                }
            }

            foreach (int localFacilityId in facilitiesList)
            {
                // Steps one day at a time from the week start. A day that begins before weekEnd
                // gets a full-day row even if weekEnd falls inside it.
                DateTime checkTime = weekStartTime;
                while (checkTime < weekEndTime)
                {
                    DateTime starTime = checkTime;
                    DateTime endTime = checkTime.AddDays(1);

                    // A schedule overlaps the day when the day's start lies inside it, the day's
                    // end lies inside it, or it lies wholly inside the day. For a day from 00:00
                    // to the next 00:00, a schedule from 10:00 to 12:00 passes the third test. One
                    // that ends exactly at that day's 00:00 fails all three.
                    bool fullyBlocked = facilityReservationScheduleViewDTOList.Exists(sch => sch.Status == FacilityMapReservationScheduleViewDTO.ReservationScheduleStatus.BLOCKED.ToString() && sch.FacilityMapDetailsContainerDTOList != null && sch.FacilityMapDetailsContainerDTOList.Exists(fmd => fmd.FacilityId == localFacilityId)
                                                                                                                         && ((starTime >= sch.ScheduleDateFrom && starTime < sch.ScheduleDateTo) || (endTime > sch.ScheduleDateFrom && endTime <= sch.ScheduleDateTo) || (starTime < sch.ScheduleDateFrom && endTime > sch.ScheduleDateTo)));

                    // The same overlap test, but looking for OPEN schedules on this facility.
                    bool partialyBlocked = facilityReservationScheduleViewDTOList.Exists(sch => sch.Status == FacilityMapReservationScheduleViewDTO.ReservationScheduleStatus.OPEN.ToString() && sch.FacilityMapDetailsContainerDTOList != null && sch.FacilityMapDetailsContainerDTOList.Exists(fmd => fmd.FacilityId == localFacilityId) 
                                                                                                                         && ((starTime >= sch.ScheduleDateFrom && starTime < sch.ScheduleDateTo) || (endTime > sch.ScheduleDateFrom && endTime <= sch.ScheduleDateTo) || (starTime < sch.ScheduleDateFrom && endTime > sch.ScheduleDateTo)));

                    // An overlapping OPEN schedule alone leaves the day OPEN. A BLOCKED overlap
                    // gives FULLY_BLOCKED, and a BLOCKED overlap together with an OPEN one gives
                    // PARTIALY_BLOCKED.
                    string displayOccupancyStatus = BlockedReservationSchedulesWeekViewDTO.OccupancyStatus.OPEN.ToString();
                    if (fullyBlocked)
                    {
                        displayOccupancyStatus = BlockedReservationSchedulesWeekViewDTO.OccupancyStatus.FULLY_BLOCKED.ToString();
                        if (partialyBlocked)
                        {
                            displayOccupancyStatus = BlockedReservationSchedulesWeekViewDTO.OccupancyStatus.PARTIALY_BLOCKED.ToString();
                        }
                    }

                    // Each row carries the day's start time from the loop, not any schedule's
                    // times.
                    BlockedReservationSchedulesWeekViewDTO blockedReservationSchedulesWeekViewDTO = new BlockedReservationSchedulesWeekViewDTO(localFacilityId, checkTime, displayOccupancyStatus);
                    blockedReservationSchedulesWeekViewDTOList.Add(blockedReservationSchedulesWeekViewDTO);

                    // Advancing to endTime makes consecutive days meet with no gap or overlap.
                    checkTime = endTime;
                }
            }

            log.LogMethodExit(blockedReservationSchedulesWeekViewDTOList);
            return blockedReservationSchedulesWeekViewDTOList;
        }
    }
}
