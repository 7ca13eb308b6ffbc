/*
 * Builds the attraction schedule list for a site and date range, and the total count used for
 * paging it. Both methods follow the same path. They fetch facility maps of type ATTRACTION and
 * the container schedules for the range, optionally drop schedules that started before the site's
 * current time, and keep only schedules on attraction maps. The survivors go to
 * FacilityMapAttractionScheduleViewDataHandler, which adds booking and status data. The list
 * method then pages the result and relabels full schedules, while the count method counts the
 * unpaged result, so both must apply the same filters for a pager to line up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Meldavel.Fennetix.Product;
using Meldavel.Fennetix.Site;
using Meldavel.Core.Utilities;
using Meldavel.Core.GenericUtilities;
using System.Data.SqlClient;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// FacilityMapAttractionScheduleViewBL
    /// </summary>
    public class FacilityMapAttractionScheduleViewBL
    {
        /// <summary>
        /// Supplies the site id and the site's current time, which drive the date range and the
        /// past-schedule filter.
        /// </summary>
        private readonly ExecutionContext executionContext;
        /// <summary>
        /// Handed unchanged to each data handler created here, so the handler's queries run on the
        /// caller's transaction; the handler accepts null for it.
        /// </summary>
        private SqlTransaction sqlTrx;
        private static readonly logging.Logger log = new logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public FacilityMapAttractionScheduleViewBL(ExecutionContext executionContext, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(executionContext, sqlTrx);
            this.executionContext = executionContext;
            this.sqlTrx = sqlTrx;
            log.LogMethodExit();
        }

        /// <summary>
        ///  Get All Facility Map Attraction schedule view List
        /// </summary>
        public List<FacilityMapAttractionScheduleViewDTO> GetFacilityMapAttractionScheduleViewDTOList(DateTime? startDateTime = null,
                                                                                                      DateTime? endDateTime = null,
                                                                                                      int facilityId = -1,
                                                                                                      int productId = -1,
                                                                                                      bool includePastSchedules = false,
                                                                                                      bool includeAvailableSchedulesOnly = true,
                                                                                                      int pageNumber = 0, int pageSize = 25)
        {
            // A facilityId or productId of -1 or less adds no facility or product condition to the
            // handler's booked-units query. pageNumber counts from one: pageNumber 3 with pageSize
            // 25 skips 50 schedules and returns up to 25.
            log.LogMethodEntry(startDateTime, endDateTime, facilityId, productId, includePastSchedules, includeAvailableSchedulesOnly, pageNumber, pageSize);
            BusinessDate businessDate;
            // The range starts at the Start of a BusinessDate built from startDateTime, or from
            // the execution context when no start is given, not at startDateTime itself.
            if (startDateTime.HasValue)
            {
                businessDate = new BusinessDate(executionContext.GetSiteId(), startDateTime.Value);
            }
            else
            {
                businessDate = new BusinessDate(executionContext);
            }
            // Returned empty when the site has no attraction maps or when no schedule survives the
            // filters.
            List<FacilityMapAttractionScheduleViewDTO> facilityMapAttractionScheduleViewDTOList = new List<FacilityMapAttractionScheduleViewDTO>();

            // Get Attraction Type Facility Map
            List<FacilityMapDTO> attactionFacMapDTOList = FacilityContainerList.GetFacilityMapDTOList(executionContext.SiteId, "ATTRACTION");

            if (attactionFacMapDTOList != null && attactionFacMapDTOList.Any())
            {
                // The range end falls back to businessDate.End when endDateTime is not given.
                // productId and facilityId are passed through to narrow the container lookup.
                List<FacilityMapScheduleContainerDTO> facilityMapScheduleContainerDTOList
                                = FacilityContainerList.GetFacilityMapScheduleContainerDTOList(executionContext.GetSiteId(),
                                                                                              businessDate.Start,
                                                                                              endDateTime.HasValue ? endDateTime.Value : businessDate.End,
                                                                                              productId, facilityId);

                // By default, schedules whose ScheduleDateFrom is before the site's current time
                // are dropped, and one starting exactly now is kept. The current time is read
                // inside the predicate, once per schedule.
                if (!includePastSchedules)
                {
                    facilityMapScheduleContainerDTOList = facilityMapScheduleContainerDTOList.Where(x => x.ScheduleDateFrom >= SiteContainerList.CurrentDateTime(executionContext)).ToList();

                }
                // Remove schedules which doesnt belong to Attraction type facility map.
                facilityMapScheduleContainerDTOList = facilityMapScheduleContainerDTOList.Where(fm => attactionFacMapDTOList.Exists(f => f.FacilityMapId == fm.FacilityMapId)).ToList();
                // Checked after the attraction-map filter, so no handler is created and no query
                // runs when nothing is left.
                if (facilityMapScheduleContainerDTOList != null && facilityMapScheduleContainerDTOList.Any())
                {
                    FacilityMapAttractionScheduleViewDataHandler facilityMapAttractionScheduleViewDataHandler = new FacilityMapAttractionScheduleViewDataHandler(executionContext, sqlTrx);
                    // When includeAvailableSchedulesOnly is true, the handler also removes
                    // schedules that are not OPEN or have no free capacity.
                    facilityMapAttractionScheduleViewDTOList = facilityMapAttractionScheduleViewDataHandler.GetFacilityScheduleViewDTOList(facilityMapScheduleContainerDTOList, includeAvailableSchedulesOnly, facilityId, productId);
                    // Paging happens after the handler's filtering, so page boundaries follow the
                    // final, filtered order.
                    facilityMapAttractionScheduleViewDTOList = facilityMapAttractionScheduleViewDTOList.Skip((pageNumber - 1) * pageSize).Take(pageSize).ToList();
                    // On the current page only, a schedule whose BookedUnits equals
                    // ScheduleCapacity (both present) and whose status is not BLOCKED is
                    // relabelled FULLY BOOKED. For example, capacity 20 with 20 booked and status
                    // OPEN becomes FULLY BOOKED. When includeAvailableSchedulesOnly is true the
                    // handler has already removed such schedules, so the label only appears when
                    // it is false.
                    facilityMapAttractionScheduleViewDTOList.Where(x=> (x.BookedUnits.HasValue && x.ScheduleCapacity.HasValue && x.BookedUnits.Value == x.ScheduleCapacity.Value) && x.ScheduleStatus != FacilityMapAttractionScheduleViewDTO.AttractionScheduleStatus.BLOCKED.ToString()).ToList().ForEach(x => x.ScheduleStatus = "FULLY BOOKED");
                }
            }
            log.LogMethodExit(facilityMapAttractionScheduleViewDTOList);
            return facilityMapAttractionScheduleViewDTOList;
        }

        /// <summary>
        /// Get Facility Schedule View Count
        /// </summary>
        public int GetFacilityScheduleViewCount(DateTime? startDateTime = null,
                                                DateTime? endDateTime = null,
                                                int facilityId = -1,
                                                int productId = -1,
                                                bool includePastSchedules = false,
                                                bool includeAvailableSchedulesOnly = true)
        {
            // Repeats the list method's filters without paging or relabelling, so the result is
            // the total number of schedules the list method can page through with the same
            // arguments.
            log.LogMethodEntry(startDateTime, endDateTime, facilityId, productId, includePastSchedules, includeAvailableSchedulesOnly);
            BusinessDate businessDate;
            if (startDateTime.HasValue)
            {
                businessDate = new BusinessDate(executionContext.GetSiteId(), startDateTime.Value);
            }
            else
            {
                businessDate = new BusinessDate(executionContext);
            }

            List<FacilityMapAttractionScheduleViewDTO> facilityMapAttractionScheduleViewDTOList = new List<FacilityMapAttractionScheduleViewDTO>();

            // Get Attraction Type Facility Map
            List<FacilityMapDTO> attactionFacMapDTOList = FacilityContainerList.GetFacilityMapDTOList(executionContext.SiteId, "ATTRACTION");
            if (attactionFacMapDTOList != null && attactionFacMapDTOList.Any())
            {
                List<FacilityMapScheduleContainerDTO> facilityMapScheduleContainerDTOList
                                = FacilityContainerList.GetFacilityMapScheduleContainerDTOList(executionContext.GetSiteId(),
                                                                                              businessDate.Start,
                                                                                              endDateTime.HasValue ? endDateTime.Value : businessDate.End,
                                                                                              productId, facilityId);

                if (!includePastSchedules)
                {
                    facilityMapScheduleContainerDTOList = facilityMapScheduleContainerDTOList.Where(x => x.ScheduleDateFrom >= SiteContainerList.CurrentDateTime(executionContext)).ToList();

                }

                // Remove schedules which doesnt belong to Attraction type facility map.
                facilityMapScheduleContainerDTOList = facilityMapScheduleContainerDTOList.Where(fm => attactionFacMapDTOList.Exists(f => f.FacilityMapId == fm.FacilityMapId)).ToList();
                if (facilityMapScheduleContainerDTOList != null && facilityMapScheduleContainerDTOList.Any())
                {
                    FacilityMapAttractionScheduleViewDataHandler facilityMapAttractionScheduleViewDataHandler = new FacilityMapAttractionScheduleViewDataHandler(executionContext, sqlTrx);
                    // The handler's availability filter still applies here, so the count matches
                    // the list for the same includeAvailableSchedulesOnly value.
                    facilityMapAttractionScheduleViewDTOList = facilityMapAttractionScheduleViewDataHandler.GetFacilityScheduleViewDTOList(facilityMapScheduleContainerDTOList, includeAvailableSchedulesOnly, facilityId, productId);
                }
            }
            log.LogMethodExit(facilityMapAttractionScheduleViewDTOList.Count());
            return facilityMapAttractionScheduleViewDTOList.Count();
        }
    }
}
