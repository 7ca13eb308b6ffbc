/*
 * Turns facility map schedule containers into reservation schedule view DTOs and fills them with
 * live booking figures from TrxReservationSchedule. GetFacilityScheduleViewDTOList first makes one
 * DTO per container. It then runs one aggregate query per distinct schedule date, each over all
 * distinct schedule ids, and copies every returned row onto its matching DTO through
 * UpdateFacilityScheduleViewDTO. When only available schedules are wanted, DTOs that are not open,
 * have no capacity or are full are removed. The handler holds the execution context, an optional
 * transaction and its own DataAccessHandler for these queries.
 */
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.logging;
using Meldavel.Fennetix.Product;
using Meldavel.Fennetix.Site;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Meldavel.Fennetix.Transaction
{
    public class FacilityMapReservationScheduleViewDataHandler
    {
        private static readonly Logger log = new Logger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Passed to every BatchSelect so the queries join the caller's transaction when one is
        /// given; the constructor defaults it to null.
        /// </summary>
        private readonly SqlTransaction sqlTransaction;
        private readonly ExecutionContext executionContext;
        private readonly DataAccessHandler dataAccessHandler;
        /// <summary>
        /// Maps each search parameter to the column it filters on; the single and list forms of
        /// facility, master schedule and schedule id share one column.
        /// </summary>
        private static readonly Dictionary<FacilityMapReservationScheduleViewDTO.SearchByParameters, string> DBSearchParameters = new Dictionary<FacilityMapReservationScheduleViewDTO.SearchByParameters, string>
            {
                {FacilityMapReservationScheduleViewDTO.SearchByParameters.SCHEDULE_DATE, "ds.scheduledate"},
                {FacilityMapReservationScheduleViewDTO.SearchByParameters.FACILITY_ID, "ds.facilityId"},
                {FacilityMapReservationScheduleViewDTO.SearchByParameters.FACILITY_ID_LIST, "ds.facilityId"},
                {FacilityMapReservationScheduleViewDTO.SearchByParameters.MASTER_SCHEDULE_ID, "ds.MasterScheduleId"},
                {FacilityMapReservationScheduleViewDTO.SearchByParameters.MASTER_SCHEDULE_ID_LIST, "ds.MasterScheduleId"},
                {FacilityMapReservationScheduleViewDTO.SearchByParameters.SCHEDULE_ID, "ds.AttractionScheduleId"},
                {FacilityMapReservationScheduleViewDTO.SearchByParameters.SCHEDULE_ID_LIST, "ds.AttractionScheduleId"},
            };
        /// <summary>
        /// Status values are the enum names; UpdateFacilityScheduleViewDTO sets only these two, and
        /// the availability tests compare against OPEN_STATUS.
        /// </summary>
        private readonly string OPEN_STATUS = FacilityMapReservationScheduleViewDTO.ReservationScheduleStatus.OPEN.ToString();
        private readonly string BLOCKED_STATUS = FacilityMapReservationScheduleViewDTO.ReservationScheduleStatus.BLOCKED.ToString();
        /// <summary>
        /// Parameterized constructor of FacilityMapReservationScheduleViewDataHandler
        /// </summary>
        /// <param name="sqlTransaction"></param>
        public FacilityMapReservationScheduleViewDataHandler(ExecutionContext executionContext, SqlTransaction sqlTransaction = null)
        {
            log.LogMethodEntry(sqlTransaction);
            this.sqlTransaction = sqlTransaction;
            this.executionContext = executionContext;
            this.dataAccessHandler = new DataAccessHandler();
            log.LogMethodExit();
        }

        /// <summary>
        /// Returns one DTO per container, in container order, less any removed by the availability
        /// test. An empty container list runs no query and yields an empty list.
        /// </summary>
        public List<FacilityMapReservationScheduleViewDTO> GetFacilityScheduleViewDTOList(List<FacilityMapScheduleContainerDTO> facilityMapScheduleContainerDTOList, bool includeAvailableSchedulesOnly)
        {
            log.LogMethodEntry(facilityMapScheduleContainerDTOList, includeAvailableSchedulesOnly);
            List<FacilityMapReservationScheduleViewDTO> result = new List<FacilityMapReservationScheduleViewDTO>();

            foreach (FacilityMapScheduleContainerDTO facilityScheduleContainerDTO in facilityMapScheduleContainerDTOList)
            {
                // Every container gets a DTO up front, so a schedule with no reservation rows
                // still appears, carrying the values the constructor gave it.
                result.Add(new FacilityMapReservationScheduleViewDTO(facilityScheduleContainerDTO));
            }
            List<SqlParameter> parameters = new List<SqlParameter>();
            // Every query gets the full set of distinct schedule ids; the date parameter narrows
            // each one to a single day.
            List<int> scheduleIdList = facilityMapScheduleContainerDTOList.Select(x => x.ScheduleId).Distinct().ToList();
            // One query per distinct ScheduleDate: containers sharing a date share one query.
            foreach (DateTime scheduleDate in facilityMapScheduleContainerDTOList.Select(x => x.ScheduleDate).Distinct())
            {
                // The inner select reads reservations with a schedule id in @ScheduleIdList and a
                // start on @ScheduleDate's day. Each one must be uncancelled and not past
                // ExpiryDate, with a facility map that has an active detail on an active facility.
                // Its transaction must have no cancelled or abandoned booking, nor a WIP or
                // BLOCKED one past its expiry. GuestQuantity goes to bookedUnits for non-BLOCKED
                // rows and to BlockedUnits for BLOCKED rows, in both cases only while the joined
                // booking's expiry, null read as now, has not passed.
                string selectQuery = @"  SELECT * ,
                                                  (SELECT top 1 trso.BlockReason
			                                                 FROM TrxReservationSchedule trso
			                                                 WHERE trso.TrxReservationScheduleId = TrxReservationScheduleIdN ) as BlockReason,
			                                                (SELECT top 1 trso.BlockRemarks
			                                                 FROM TrxReservationSchedule trso
			                                                 WHERE trso.TrxReservationScheduleId = TrxReservationScheduleIdN ) as BlockRemarks
                                           FROM (
                                             SELECT --trsData.TrxReservationScheduleId, 
                                                    trsData.FacilityMapId,
                                                    trsData.scheduleId, 
		                                            trsData.ScheduleFromDate, trsData.ScheduleToDate, 
                                                    SUM(trsData.bookedUnits) bookedUnits, 
		                                            SUM(trsData.BlockedUnits) BlockedUnits,
		                                            --MAX(trsData.facilityCapacity) as FacilityCapacity,
		                                            --MAX(ISNULL(trsData.ScheduleCapacity, trsData.facilityCapacity)) as ScheduleCapacity,
		                                            --trsData.ISFixed,		
		                                            MAX(isBlocked) as isBlocked,
		                                            MAX(trsData.TrxReservationScheduleId) as TrxReservationScheduleIdN 
                                              FROM (
                                                     SELECT trs.TrxReservationScheduleId,
                                                            trs.FacilityMapId,
			                                                trs.SchedulesId as scheduleId, 
			                                                (CASE WHEN trs.Cancelled =0 AND ISNULL(trs.ScheduleStatus, 'OPEN') != 'BLOCKED' AND
                                                                       CASE when ISNULL(bb.expirytime,getdate()) < getdate() 
						                                                THEN 1 ELSE 0 END = 0 THEN 
                                                                        trs.GuestQuantity 
                                                                   ELSE 0 END) bookedUnits,
						                                            (CASE WHEN trs.Cancelled =0 AND ISNULL(trs.ScheduleStatus, 'OPEN') = 'BLOCKED' AND
                                                                       CASE when ISNULL(bb.expirytime,getdate()) < getdate() 
						                                                     THEN 1 ELSE 0 END = 0 THEN 
                                                                         trs.GuestQuantity 
                                                                       ELSE 0 END) BlockedUnits,
						                                             trs.scheduleFromDate,
						                                             trs.ScheduleToDate,
						                                             ISNULL(trs.ScheduleStatus, 'OPEN') as scheduleStatus,
						                                             --(SELECT sum(fac.Capacity)
						                                             --  FROM CheckInFacility fac,
							                                         --        FacilityMapDetails fmd,
						    	                                     --        FacilityMap fm
						                                             --  WHERE ats.AttractionScheduleId = trs.SchedulesId
							                                         --    AND ats.AttractionMasterScheduleId = fm.MasterScheduleId
							                                         --    AND fm.FacilityMapId = trs.FacilityMapId
							                                         --    AND fmd.FacilityMapId = trs.FacilityMapId
							                                         --    AND fmd.IsActive = 1
							                                         --    AND fmd.FacilityId = fac.FacilityId
							                                         --    AND fac.active_flag = 'Y') as facilityCapacity,
						                                             --(SELECT top 1 Units
                                                             --   FROM AttractionScheduleRules,
						    	                                     --       (SELECT dateadd([mi], convert(int, ats.ScheduleTime)*60 + ats.ScheduleTime%1*100, trs.ScheduleFromDate) schDate) v
			    	                                                 --  WHERE (v.schDate BETWEEN FromDate AND ToDate + 1
							                                         --         OR DATEPART(weekday, v.schDate) = DAY + 1
							                                         --         OR DATEPART(DAY, v.schDate) = DAY - 1000)
							                                         --    AND AttractionScheduleId = ats.AttractionScheduleId
							                                         --    AND ISNULL(IsActive,1) = 1
							                                         --   AND ISNULL(FacilityMapId, trs.FacilityMapId) = trs.FacilityMapId 
						                                             --) as ScheduleCapacity,
						                                            -- CASE WHEN ats.Fixed = 'N' THEN 0 ELSE 1 END ISFixed 
						                                            CASE WHEN ISNULL(trs.scheduleStatus, 'OPEN') = 'OPEN' AND (
							                                                       SELECT top 1 1 
							                                                         FROM trxReservationSchedule trsin
							                                                        WHERE ( Convert(date, trsin.ScheduleFromDate) = Convert(date, @ScheduleDate) )
						                                                              AND trsin.cancelled = 0 
						                                                              AND ISNULL(trsin.ExpiryDate, getdate()+1) > getdate()
						                                                              AND ISNULL(trsin.ScheduleStatus, 'OPEN')  = 'BLOCKED'
						                                                              AND trsin.SchedulesId = trs.SchedulesId
						                                                              AND NOT exists (SELECT 1 
							    		                                                                  FROM bookings b, trx_header th 
								    	                                                                 WHERE b.trxId = th.trxId  
													                                                        AND th.trxId = trsin.TrxId
													                                                        AND (b.status in ('CANCELLED','SYSTEMABANDONED')
													                                                        OR (b.status in ('WIP','BLOCKED')
                                                                                                             and (ISNULL(b.ExpiryTime , getdate()+1) < getdate()))
											                                                               ) 
														                                                ) 
						                                                                ) = 1 THEN 
						                                                                1
						                                                    ELSE CASE WHEN trs.scheduleStatus = 'BLOCKED' THEN 1 ELSE 0 END END as isBlocked 
                                                       FROM @ScheduleIdList List,
				                                            TrxReservationSchedule trs 
                                                            left outer join bookings bb on bb.trxId = trs.TrxId 
                                                                 and bb.status not in ('CANCELLED','SYSTEMABANDONED')
			                                                --,AttractionSchedules ats 
                                                      WHERE trs.SchedulesId  = List.id 
							                                AND ( Convert(date, trs.ScheduleFromDate) = Convert(date, @ScheduleDate) )
                                                        AND trs.cancelled = 0 
                                                        AND ISNULL(trs.ExpiryDate, getdate()+1) > getdate()
							                                --AND trs.SchedulesId = ats.AttractionScheduleId
                                                        AND exists (SELECT 1 
                                                                    FROM facilityMapDetails vfd, facilityMapDetails vfdInput,
                                                                            CheckInFacility fac
                                                                    where vfdInput.FacilityId = vfd.FacilityId
                                                                        AND vfd.facilityMapId = trs.facilityMapId
                                                                        AND vfd.IsActive = 1
                                                                        AND vfd.FacilityId = fac.FacilityId
                                                                        AND fac.active_flag = 'Y'    
                                                                    ) 
                                                        AND NOT exists (SELECT 1 
                                                                    FROM bookings b, trx_header th 
                                                                    WHERE b.trxId = th.trxId  
                                                                        AND th.trxId = trs.TrxId
                                                                        AND (b.status in ('CANCELLED','SYSTEMABANDONED')
                                                                            OR (b.status in ('WIP','BLOCKED') 
                                                                             and (ISNULL(b.ExpiryTime , getdate()+1) < getdate()))
                                                                            ) 
                                                                        ) 
                                            ) trsData
                                            group by FacilityMapId, scheduleId, ScheduleFromDate, ScheduleToDate--, ISFixed
                                        ) as Final  ";

                // Rows come back grouped by map, schedule and start and end time, with summed
                // units. isBlocked is the group's highest flag, so one blocked reservation marks
                // the slot blocked. An OPEN reservation also counts as blocked when another live
                // BLOCKED reservation exists for the same schedule that day. BlockReason and
                // BlockRemarks come from the group's highest reservation id. The date goes through
                // SiteContainerList.ToSiteDateTime, and the SQL compares only its date part.
                DataTable dataTable = dataAccessHandler.BatchSelect(selectQuery, "@ScheduleIdList", scheduleIdList,
                                                                    new SqlParameter[]
                                                                    { new SqlParameter("@ScheduleDate", SiteContainerList.ToSiteDateTime(executionContext, scheduleDate))}, sqlTransaction
                                                                    );
                // With no rows, DTOs of that date keep their constructor values and meet only the
                // final filter.
                if (dataTable.Rows.Count > 0)
                {
                    foreach (DataRow dataRow in dataTable.Rows)
                    {
                        // A row matches on the day of ScheduleFromDate, schedule id and facility
                        // map id; time of day is not compared.
                        List<FacilityMapReservationScheduleViewDTO> scheduleViewDTOList = result.Where(x => (x.ScheduleDate.Date == Convert.ToDateTime(dataRow["ScheduleFromDate"]).Date
                                                                                && x.ScheduleId == Convert.ToInt32(dataRow["scheduleId"])
                                                                                && x.FacilityMapId == Convert.ToInt32(dataRow["FacilityMapId"])
                                                                                )).ToList();
                        if (scheduleViewDTOList != null && scheduleViewDTOList.Any())
                        {
                            // Only the first matching DTO takes the row's values.
                            FacilityMapReservationScheduleViewDTO viewDTO = UpdateFacilityScheduleViewDTO(scheduleViewDTOList.First(), dataRow);
                            if (includeAvailableSchedulesOnly)
                            {
                                // Removes the DTO right away when it is not OPEN, has capacity of
                                // 0 or less, or has booked units reaching capacity; e.g. 12 booked
                                // of 12 removes it. A null capacity or null booked units make
                                // those comparisons false, so an OPEN DTO without capacity stays.
                                if (viewDTO != null && (viewDTO.Status != OPEN_STATUS || viewDTO.ScheduleCapacity <= 0 || viewDTO.BookedUnits >= viewDTO.ScheduleCapacity))
                                {
                                    result.Remove(viewDTO);
                                }
                            }
                        }
                    }
                }
            }
            // Applies the same test to every remaining DTO, which also covers DTOs that no row
            // updated, judged on the status and units they were built with.
            if (includeAvailableSchedulesOnly)
            {
                result.RemoveAll(x => x.Status != OPEN_STATUS || x.ScheduleCapacity <= 0 || x.BookedUnits >= x.ScheduleCapacity);
            }
            log.LogMethodExit(result);
            return result;
        }

        /// <summary>
        /// Copies start and end times, booked units, status, block reason and remarks from one
        /// query row onto the DTO and returns that same instance. ScheduleCapacity is left as taken
        /// from the container, so availability compares live bookings with container capacity.
        /// </summary>
        private FacilityMapReservationScheduleViewDTO UpdateFacilityScheduleViewDTO(FacilityMapReservationScheduleViewDTO viewDTO, DataRow dataRow)
        {
            log.LogMethodEntry(viewDTO, dataRow);
            viewDTO.ScheduleDateFrom = Convert.ToDateTime(dataRow["ScheduleFromDate"]);
            viewDTO.ScheduleDateTo = Convert.ToDateTime(dataRow["ScheduleToDate"]);
            // A null sum becomes 0 booked units.
            viewDTO.BookedUnits = dataRow["bookedUnits"] == DBNull.Value ? 0 : Convert.ToInt32(dataRow["bookedUnits"]);
            // isBlocked arrives as 0 or 1: null or 0 gives OPEN, 1 gives BLOCKED.
            viewDTO.Status = dataRow["isBlocked"] == DBNull.Value ? OPEN_STATUS : (Convert.ToBoolean(dataRow["isBlocked"]) ? BLOCKED_STATUS : OPEN_STATUS);
            // A missing block reason or missing remarks become empty strings.
            viewDTO.Reason = dataRow["BlockReason"] == DBNull.Value ? string.Empty : Convert.ToString(dataRow["BlockReason"]);
            viewDTO.Remarks = dataRow["BlockRemarks"] == DBNull.Value ? string.Empty : Convert.ToString(dataRow["BlockRemarks"]);

            return viewDTO;
        }
    }
}
