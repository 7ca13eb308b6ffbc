/*
 * Lists reservation schedules of the booking facility maps for a time window, either as one page
 * or as a total count. Both public methods run the same private pipeline. It fixes the window from
 * a business date, loads schedule containers, and drops past schedules and those outside the
 * booking maps. It then has FacilityMapReservationScheduleViewDataHandler fill in live booking
 * data. Paging and the fully booked label apply only on the page path, so the count covers every
 * matching schedule.
 */
using Meldavel.Core.GenericUtilities;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.logging;
using Meldavel.Fennetix.Product;
using Meldavel.Fennetix.Site;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Business logic for the facility map reservation schedule view
    /// </summary>
    public class FacilityMapReservationScheduleViewBL
    {
        private static readonly Logger log = new Logger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly ExecutionContext executionContext;
        /// <summary>
        /// Handed to each data handler created in GetScheduleViewDTOList, so its queries run within
        /// the caller's transaction.
        /// </summary>
        private SqlTransaction sqlTrx;

        /// <summary>
        /// Parameterized constructor of FacilityMapReservationScheduleViewBL
        /// </summary>
        public FacilityMapReservationScheduleViewBL(ExecutionContext executionContext, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(executionContext, sqlTrx);
            this.executionContext = executionContext;
            this.sqlTrx = sqlTrx;
            log.LogMethodExit();
        }

        /// <summary>
        /// Returns a page of reservation schedules of the booking facility maps
        /// </summary>
        public List<FacilityMapReservationScheduleViewDTO> GetFacilityMapReservationScheduleViewDTOList(DateTime? startDateTime = null, DateTime? endDateTime = null, int facilityId = -1, int productId = -1, bool includePastSchedules = false, bool includeAvailableSchedulesOnly = true, int pageNumber = 0, int pageSize = 25)
        {
            log.LogMethodEntry(startDateTime, endDateTime, facilityId, productId, includePastSchedules, includeAvailableSchedulesOnly, pageNumber, pageSize);
            // Paging is on, so pageNumber and pageSize decide which slice is returned.
            List<FacilityMapReservationScheduleViewDTO> result = GetScheduleViewDTOList(startDateTime, endDateTime, facilityId, productId, includePastSchedules, includeAvailableSchedulesOnly, true, pageNumber, pageSize);
            log.LogMethodExit(result);
            return result;
        }

        /// <summary>
        /// Returns the number of reservation schedules of the booking facility maps
        /// </summary>
        public int GetFacilityScheduleViewCount(DateTime? startDateTime = null, DateTime? endDateTime = null, int facilityId = -1, int productId = -1, bool includePastSchedules = false, bool includeAvailableSchedulesOnly = true)
        {
            log.LogMethodEntry(startDateTime, endDateTime, facilityId, productId, includePastSchedules, includeAvailableSchedulesOnly);
            // Paging is off, so the count is the length of the whole filtered list and the zero
            // page values are ignored.
            List<FacilityMapReservationScheduleViewDTO> result = GetScheduleViewDTOList(startDateTime, endDateTime, facilityId, productId, includePastSchedules, includeAvailableSchedulesOnly, false, 0, 0);
            int count = result.Count();
            log.LogMethodExit(count);
            return count;
        }

        private List<FacilityMapReservationScheduleViewDTO> GetScheduleViewDTOList(DateTime? startDateTime, DateTime? endDateTime, int facilityId, int productId, bool includePastSchedules, bool includeAvailableSchedulesOnly, bool applyPaging, int pageNumber, int pageSize)
        {
            BusinessDate businessDate;
            // With startDateTime the business date comes from the site id and that moment, else
            // from the execution context. The window starts at businessDate.Start, not at
            // startDateTime itself.
            if (startDateTime.HasValue)
            {
                businessDate = new BusinessDate(executionContext.GetSiteId(), startDateTime.Value);
            }
            else
            {
                businessDate = new BusinessDate(executionContext);
            }
            List<FacilityMapReservationScheduleViewDTO> result = new List<FacilityMapReservationScheduleViewDTO>();
            // With no BOOKINGS maps the empty list is returned and no schedule is loaded.
            List<FacilityMapDTO> bookingFacMapDTOList = FacilityContainerList.GetFacilityMapDTOList(executionContext.SiteId, "BOOKINGS");
            if (bookingFacMapDTOList != null && bookingFacMapDTOList.Any())
            {
                // The window ends at endDateTime when given, else at businessDate.End.
                List<FacilityMapScheduleContainerDTO> scheduleContainerDTOList = FacilityContainerList.GetFacilityMapScheduleContainerDTOList(executionContext.GetSiteId(), businessDate.Start, endDateTime.HasValue ? endDateTime.Value : businessDate.End, productId, facilityId);
                if (!includePastSchedules)
                {
                    // Keeps schedules starting at or after the site's current time.
                    scheduleContainerDTOList = scheduleContainerDTOList.Where(x => x.ScheduleDateFrom >= SiteContainerList.CurrentDateTime(executionContext)).ToList();
                }
                scheduleContainerDTOList = scheduleContainerDTOList.Where(fm => bookingFacMapDTOList.Exists(f => f.FacilityMapId == fm.FacilityMapId)).ToList();
                if (scheduleContainerDTOList != null && scheduleContainerDTOList.Any())
                {
                    FacilityMapReservationScheduleViewDataHandler facilityMapReservationScheduleViewDataHandler = new FacilityMapReservationScheduleViewDataHandler(executionContext, sqlTrx);
                    // With includeAvailableSchedulesOnly, the handler has already removed blocked,
                    // zero-capacity and full schedules.
                    result = facilityMapReservationScheduleViewDataHandler.GetFacilityScheduleViewDTOList(scheduleContainerDTOList, includeAvailableSchedulesOnly);
                    if (applyPaging)
                    {
                        // pageNumber counts from 1: page 3 of size 25 skips 50 and takes up to 25.
                        result = result.Skip((pageNumber - 1) * pageSize).Take(pageSize).ToList();
                        // Marks a schedule FULLY BOOKED when booked units equal capacity, e.g. 20
                        // of 20, unless it is BLOCKED. Such rows survive only when
                        // includeAvailableSchedulesOnly is false, so only then does the label
                        // appear.
                        result.Where(x => x.BookedUnits.HasValue && x.ScheduleCapacity.HasValue
                                          && x.BookedUnits.Value == x.ScheduleCapacity.Value
                                          && x.Status != FacilityMapReservationScheduleViewDTO.ReservationScheduleStatus.BLOCKED.ToString())
                              .ToList().ForEach(x => x.Status = "FULLY BOOKED");
                    }
                }
            }
            return result;
        }
    }
}
