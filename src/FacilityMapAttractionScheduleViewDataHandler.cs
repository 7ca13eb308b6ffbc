/*
 * Turns container schedules into attraction view DTOs and fills in their day schedule id, booked
 * units, status and blocking text from the dayattractionschedule table. It sends one query per
 * distinct schedule date, each carrying every distinct schedule id as a batch list. Each returned
 * row is matched to a DTO by date, schedule id and facility map id and copied into it by
 * UpdateFacilityScheduleViewDTO. With includeAvailableSchedulesOnly set, any updated DTO that is
 * not OPEN or has no free capacity is dropped from the result.
 */
using System.Collections.Generic;
using System;
using System.Data.SqlClient;
using System.Data;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Product;
using Meldavel.Fennetix.Site;
using System.Linq;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// FacilityMapAttractionScheduleViewDataHandler
    /// </summary>
    public class FacilityMapAttractionScheduleViewDataHandler
    {
        /// <summary>
        /// Passed to every BatchSelect call so the queries run on the caller's transaction. It is
        /// null when the caller gives none.
        /// </summary>
        private readonly SqlTransaction sqlTransaction;
        private readonly ExecutionContext executionContext;
        private readonly DataAccessHandler dataAccessHandler;
        /// <summary>
        /// Used both as the text a schedule must have to count as available and as the status given
        /// to rows whose status column is null. It equals AttractionScheduleStatus.OPEN by name.
        /// </summary>
        private readonly string OPEN_STATUS = "OPEN";
        private readonly string BLOCKED_STATUS = "BLOCKED";
        private static readonly logging.Logger log = new logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Maps each search key to its column on the dayattractionschedule alias ds used in the
        /// queries.
        /// </summary>
        private static readonly Dictionary<FacilityMapAttractionScheduleViewDTO.SearchByParameters, string> DBSearchParameters = new Dictionary<FacilityMapAttractionScheduleViewDTO.SearchByParameters, string>
        {
            {FacilityMapAttractionScheduleViewDTO.SearchByParameters.SCHEDULE_DATE, "ds.scheduledate"},
            {FacilityMapAttractionScheduleViewDTO.SearchByParameters.FACILITY_ID, "ds.facilityId"},
            {FacilityMapAttractionScheduleViewDTO.SearchByParameters.MASTER_SCHEDULE_ID, "ds.MasterScheduleId"},
            {FacilityMapAttractionScheduleViewDTO.SearchByParameters.SCHEDULE_ID, "ds.AttractionScheduleId"}
        };

        /// <summary>
        /// Default constructor of FacilityMapAttractionScheduleViewDataHandler class
        /// </summary>
        public FacilityMapAttractionScheduleViewDataHandler(ExecutionContext executionContext, SqlTransaction sqlTransaction = null)
        {
            log.LogMethodEntry(sqlTransaction);
            this.sqlTransaction = sqlTransaction;
            this.executionContext = executionContext;
            dataAccessHandler = new DataAccessHandler();
            log.LogMethodExit();
        }

        /// <summary>
        /// Returns List of FacilityMapAttractionScheduleViewDTO
        /// </summary>
        public List<FacilityMapAttractionScheduleViewDTO> GetFacilityScheduleViewDTOList(List<FacilityMapScheduleContainerDTO> facilityMapScheduleContainerDTOList, bool includeAvailableSchedulesOnly, int facilityId, int productId)
        {
            // Every container schedule becomes a view DTO before any query runs. A schedule with
            // no matching day row keeps status OPEN and a null BookedUnits, and the availability
            // filter never removes it.
            log.LogMethodEntry(facilityMapScheduleContainerDTOList, includeAvailableSchedulesOnly, facilityId, productId);
            List<FacilityMapAttractionScheduleViewDTO> facilityMapAttractionScheduleViewDTOList = new List<FacilityMapAttractionScheduleViewDTO>();
            foreach (FacilityMapScheduleContainerDTO facilityMapScheduleContainerDTO in facilityMapScheduleContainerDTOList)
            {
                facilityMapAttractionScheduleViewDTOList.Add(new FacilityMapAttractionScheduleViewDTO(facilityMapScheduleContainerDTO));
            }
            // With a facility, only bookings on day rows whose facility map has an active
            // FacilityMapDetails entry for that facility are summed. The single space keeps the
            // SQL concatenation valid when there is no filter.
            string facilityIdFilter = facilityId <= -1 ? " " : @" AND EXISTS (SELECT 1 
																					   from FacilityMapDetails fmd
																					  WHERE fmd.FacilityId = @facilityId
																					    AND fmd.IsActive = 1
																						AND fmd.FacilityMapId = ds1.FacilityMapId) ";
            // With a product, only bookings whose transaction line has that product and is not
            // cancelled are summed.
            string productIdFilter = productId <= -1 ? " " : @" AND EXISTS (SELECT 1
																				FROM trx_lines tl
																			  WHERE tl.product_id = @productId
																			    AND tl.TrxId = atb.TrxId
																				AND tl.LineId = atb.LineId
																				AND tl.CancelledTime is null) ";
            List<SqlParameter> parameters = new List<SqlParameter>();
            // The same distinct id list is sent with every date's query, so a query can return
            // rows for ids scheduled only on other dates. Those rows find no DTO with the same
            // date and are ignored.
            List<int> rowIdList = facilityMapScheduleContainerDTOList.Select(x => x.ScheduleId).Distinct().ToList();
            // One query per distinct ScheduleDate: schedules spread over three dates give three
            // queries.
            foreach (DateTime scheduleDate in facilityMapScheduleContainerDTOList.Select(x => x.ScheduleDate).Distinct())
            {
                // Returns active, unexpired day rows on @ScheduleDate whose AttractionScheduleId
                // is in the id list. bookedUnits sums unexpired bookings on active day rows with
                // the same date, schedule, facility map and start and end times. A null expiry
                // counts as unexpired because it is replaced by a time one day ahead. The facility
                // and product filters sit inside that sum, so they limit which bookings are
                // counted, not which rows come back.
                string selectQuery = @"   SELECT * 
                                              FROM (SELECT ds.*,
													   (SELECT sum(bookedunits)
														  FROM attractionbookings atb,
															   dayattractionschedule ds1
														 WHERE ds1.DayAttractionScheduleId = atb.DayAttractionScheduleId 
														 AND isnull(atb.ExpiryDate,getdate()+1) >= getdate()
														 AND ds1.IsActive = 1
														 AND ds1.scheduledate = ds.scheduledate
														 AND ds1.AttractionScheduleId = ds.AttractionScheduleId
														 AND ds1.FacilityMapId = ds.FacilityMapId
														 AND ds1.ScheduleDateTime = ds.ScheduleDateTime
														 AND ds1.ScheduleToDateTime = ds.ScheduleToDateTime" + facilityIdFilter + productIdFilter + " ) as bookedUnits" +
                                                        @" FROM  dayattractionschedule ds,
																@ScheduleIdList List
                                                        WHERE ds.IsActive=1
														AND ds.scheduledate = Convert(date, @ScheduleDate)
														AND isnull(ds.ExpiryTime,getdate()+1) > getdate()
														AND ds.AttractionScheduleId  = List.id ";
                selectQuery = selectQuery + ") a ";
                // @ScheduleDate is the loop date converted to site time and compared by date part
                // only. @productId and @facilityId are always supplied, even when their filters
                // are blank.
                DataTable data = dataAccessHandler.BatchSelect<int>(selectQuery, "@ScheduleIdList", rowIdList, new SqlParameter[] { new SqlParameter("@ScheduleDate", SiteContainerList.ToSiteDateTime(executionContext, scheduleDate)),
                                                                                                                                  new SqlParameter("@productId", productId),
                                                                                                                                  new SqlParameter("@facilityId", facilityId)
                }, sqlTransaction);
                if (data.Rows.Count > 0)
                {
                    foreach (DataRow dataRow in data.Rows)
                    {
                        // The match key is date part, schedule id and facility map id.
                        List<FacilityMapAttractionScheduleViewDTO> facilityAttractionScheduleViewDTOList =
                                                              facilityMapAttractionScheduleViewDTOList.Where(x => x.ScheduleDate.Date == Convert.ToDateTime(dataRow["ScheduleDate"]).Date
                                                                                                           && x.ScheduleId == Convert.ToInt32(dataRow["AttractionScheduleId"])
                                                                                                           && x.FacilityMapId == Convert.ToInt32(dataRow["FacilityMapId"])).ToList();
                        if (facilityAttractionScheduleViewDTOList != null && facilityAttractionScheduleViewDTOList.Any())
                        {
                            // Only the first matching DTO is updated, in place.
                            FacilityMapAttractionScheduleViewDTO facilityMapAttractionScheduleViewDTO = UpdateFacilityScheduleViewDTO(facilityAttractionScheduleViewDTOList.First(),
                                 dataRow);
                            // A schedule is removed when its status is not OPEN, its capacity is
                            // zero or less, or its bookings reach capacity. With capacity 10, 10
                            // booked units removes it and 9 keeps it. A null ScheduleCapacity
                            // makes both comparisons false, so such a schedule is kept unless its
                            // status is not OPEN.
                            if (includeAvailableSchedulesOnly && facilityMapAttractionScheduleViewDTO != null && (facilityMapAttractionScheduleViewDTO.ScheduleStatus != OPEN_STATUS ||
                                                    (facilityMapAttractionScheduleViewDTO.ScheduleCapacity <= 0 || facilityMapAttractionScheduleViewDTO.BookedUnits >= facilityMapAttractionScheduleViewDTO.ScheduleCapacity)))
                            {
                                // Removal is by reference, which works because the update returns
                                // the same instance taken from the list.
                                facilityMapAttractionScheduleViewDTOList.Remove(facilityMapAttractionScheduleViewDTO);
                            }
                        }
                    }
                }
            }
            log.LogMethodExit(facilityMapAttractionScheduleViewDTOList);
            return facilityMapAttractionScheduleViewDTOList;
        }

        /// <summary>
        /// Overwrites the booking and status fields of viewDTO from dataRow and returns that same
        /// instance. BlockedReasonId is not read, so it keeps its earlier value.
        /// </summary>
        private FacilityMapAttractionScheduleViewDTO UpdateFacilityScheduleViewDTO(FacilityMapAttractionScheduleViewDTO viewDTO,
                                                                          DataRow dataRow)
        {
            log.LogMethodEntry(viewDTO, dataRow);
            viewDTO.DayAttractionScheduleId = dataRow["DayAttractionScheduleId"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["DayAttractionScheduleId"]);
            // SUM yields null when no bookings are counted, and that null becomes 0 booked units.
            viewDTO.BookedUnits = dataRow["bookedUnits"] == DBNull.Value ? 0 : Convert.ToInt32(dataRow["bookedUnits"]);
            // A null status column becomes OPEN, so such rows can still pass the availability
            // filter.
            viewDTO.ScheduleStatus = dataRow["ScheduleStatus"] == DBNull.Value ? OPEN_STATUS : Convert.ToString(dataRow["ScheduleStatus"]);
            // Missing Reason and Remarks become empty strings, so these fields are never null
            // after an update.
            viewDTO.BlockedReason = dataRow["Reason"] == DBNull.Value ? string.Empty : Convert.ToString(dataRow["Reason"]);
            viewDTO.BlockedRemarks = dataRow["Remarks"] == DBNull.Value ? string.Empty : Convert.ToString(dataRow["Remarks"]);
            return viewDTO;
        }

    }
}
