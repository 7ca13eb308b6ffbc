/*
 * Reads per-day reservation totals for a date range from the database. A fixed inner query gathers
 * every booking that is neither cancelled nor system-abandoned and not yet expired, with its
 * transaction's net amount and a derived product and facility map. A WHERE clause built with SQL
 * parameters restricts that set by date range, facility, product and site, and the group-by turns
 * it into one row per site and calendar date. Each result row is then mapped into a
 * ReservationCalendarMonthViewDTO, and the transaction given to the constructor is passed to the
 * query.
 */
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.logging;
using Meldavel.Fennetix.Site;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Built per call by ReservationCalendarMonthViewBL; holds no state beyond the data access
    /// object and the optional transaction.
    /// </summary>
    internal class ReservationCalendarMonthViewDataHandler
    {
        private DataAccessHandler dataAccessHandler;
        /// <summary>
        /// Passed unchanged to the select so the read takes part in the caller's transaction when
        /// one is given.
        /// </summary>
        private SqlTransaction sqlTransaction;

        /// <summary>
        /// Command Select query with grouping by to get all booking details for a list of facilities based on to and from date
        /// </summary>
        private static readonly string cmbSelectQryThree = @" SELECT rr.SiteId, Convert(date, rr.FromDate) as BusinessDate, count(rr.BookingId) as ReservationCount,
                                                                       sum(rr.TrxNetAmount) as ReservationAmount,
                                                                       sum(rr.Quantity) as ReservationGuestQty,
							                                          Min(rr.FromDate) as firstBookedScheduleFromTime
                                                                FROM (
                                                                      SELECT b.site_id as SiteId, b.BookingId,  
                                                                             b.FromDate as FromDate ,  b.ToDate as ToDate, b.status as BookingStatus,
                                                                             th.TrxId as TransactionId,
                                                                             th.Trx_No as TransactionNo, th.TrxDate as TransactionDate,
                                                                             th.TransactionOTP, b.Quantity as BookingGuestQuantity, 
                                                                             (SELECT top 1 p.product_id 
                                                                                from products p, product_type pt, trx_lines tl
                                                                               where p.product_type_id=pt.product_type_id  
                                                                                 and pt.product_type = 'BOOKINGS'
                                                                                 and tl.product_id = p.product_id
                                                                                 and tl.TrxId = b.TrxId
                                                                               order by ISNULL(tl.CancelledTime, getdate()+100) desc, tl.TrxId, tl.LineId) as BookingProductId,
                                                                             (Select top 1 trs.FacilityMapId
                                                                                from TrxReservationSchedule trs 
                                                                               where trs.TrxId = b.TrxId 
                                                                               order by trs.Cancelled, trs.TrxId, trs.LineId ) as FacilityMapId,
                                                                             b.recur_flag, b.recur_end_date,
																				th.TrxNetAmount, b.Quantity
                                                                        FROM Bookings b 
                                                                             left outer join trx_header th on th.trxId = b.TrxId   
                                                                      WHERE b.status not in ('CANCELLED','SYSTEMABANDONED')
                                                                        AND ISNULL(b.ExpiryTime, getdate()+1) > getdate()
                                                                    ) rr 
                                                            ";
        /// <summary>
        /// Grouping by site and the date part of FromDate yields one row per site per day; the date
        /// ordering is what lets the month business layer insert placeholders by day offset.
        /// </summary>
        private static readonly string groupByOrderByQry = @" group by rr.SiteId, Convert(date, rr.FromDate) order by rr.SiteId, Convert(date, rr.FromDate)";
        private static readonly Logger log = new Logger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Parameterized constructor of ReservationCalendarMonthViewDataHandler.
        /// </summary>
        internal ReservationCalendarMonthViewDataHandler(SqlTransaction sqlTransaction)
        {
            log.LogMethodEntry(sqlTransaction);
            dataAccessHandler = new DataAccessHandler();
            this.sqlTransaction = sqlTransaction;
            log.LogMethodExit();
        }

        /// <summary>
        /// Returns list of ReservationCalendarMonthViewDTO matching the searching parameters
        /// </summary>
        /// <param name="monthStartDate">monthStartDate</param>
        /// <returns>Returns list of ReservationCalendarMonthViewDTO</returns>
        internal List<ReservationCalendarMonthViewDTO> GetReservationCalendarMonthViewDTOList(ExecutionContext executionContext, DateTime monthStartDate, DateTime monthEndDate, int facilityId, int productId, int siteId)
        {
            log.LogMethodEntry(executionContext, monthStartDate, monthEndDate, facilityId, productId, siteId);
            List<ReservationCalendarMonthViewDTO> reservationCalendarMonthViewDTOList = new List<ReservationCalendarMonthViewDTO>();

            List<SqlParameter> selectParameters = new List<SqlParameter>();
            // In the inner query, BookingProductId is the first BOOKINGS-type product on the
            // booking's transaction lines, where lines with no CancelledTime get a date 100 days
            // ahead and so sort before cancelled ones; FacilityMapId is the first schedule row
            // ordered by Cancelled, then transaction and line. A NULL ExpiryTime becomes tomorrow
            // and so never expires the booking. The left join keeps bookings without a transaction
            // header, whose NULL net amount SUM ignores.
            string query = cmbSelectQryThree;
            StringBuilder whereClause = new StringBuilder(" where ");

            // Both dates pass through SiteContainerList.ToSiteDateTime before binding; the range
            // is half-open, so a booking starting exactly at monthEndDate falls outside it.
            whereClause.Append("  ( rr.FromDate >= @monthStartDate " + ") ");
            selectParameters.Add(new SqlParameter("@monthStartDate", SiteContainerList.ToSiteDateTime(executionContext, monthStartDate)));


            whereClause.Append(" AND  ( rr.FromDate < @monthEndDate " + ") ");
            selectParameters.Add(new SqlParameter("@monthEndDate", SiteContainerList.ToSiteDateTime(executionContext,monthEndDate)));

            // Any negative facility id means no facility filter; the same rule holds for product
            // and site below.
            if (facilityId > -1)
            {
                // Keeps a booking only when its facility map has an active detail row for the
                // requested facility; a booking with no schedule row has a NULL map id and is
                // dropped.
                whereClause.Append(" AND exists (select 1 " +
                                                          @"  from FacilityMap fm,
								                                   FacilityMapDetails fmd
							                                where fm.FacilityMapId = rr.FacilityMapId
							                                  and fmd.FacilityId =  @facilityId
                                                              and fmd.IsActive = 1
							                                  and fm.FacilityMapId = fmd.FacilityMapId
							                                ) ");
                selectParameters.Add(new SqlParameter("@facilityId", facilityId.ToString()));
            }
            if (productId > -1)
            {
                // Matches the derived BookingProductId, so a booking whose transaction has no
                // BOOKINGS line, and thus a NULL product, never passes this filter.
                whereClause.Append(" AND ( rr.BookingProductId =  @bookingProductId" + ") ");
                selectParameters.Add(new SqlParameter("@bookingProductId", productId.ToString()));
            }
            
            // The month business layer passes the execution context's site; only a negative value
            // lets rows from every site through, each grouped separately.
            if (siteId > -1)
            {
                whereClause.Append(" AND ( rr.SiteId =  @siteId " + ") ");
                selectParameters.Add(new SqlParameter("@siteId", siteId.ToString()));
            }
            // The WHERE refers to columns of the derived table rr, so filters apply per booking
            // before grouping and the totals count only matching bookings.
            query = query + whereClause + groupByOrderByQry;
            // The two date parameters are always present, so a parameter array is always passed.
            DataTable monthViewDataTable = dataAccessHandler.executeSelectQuery(query, selectParameters.Any() ? selectParameters.ToArray() : null, sqlTransaction);
            // With no rows the method returns an empty list, never null.
            if (monthViewDataTable.Rows.Count > 0)
            {
                foreach (DataRow monthDataRow in monthViewDataTable.Rows)
                {
                    ReservationCalendarMonthViewDTO reservationCalendarMonthViewDTO = GetReservationCalendarMonthViewDTO(monthDataRow);
                    reservationCalendarMonthViewDTOList.Add(reservationCalendarMonthViewDTO);
                }
            }
            log.LogMethodExit(reservationCalendarMonthViewDTOList);
            return reservationCalendarMonthViewDTOList;
        }

        /// <summary>
        /// Returns the ReservationCalendarMonthViewDTO
        /// </summary>
        private ReservationCalendarMonthViewDTO GetReservationCalendarMonthViewDTO(DataRow monthDataRow)
        {
            log.LogMethodEntry(monthDataRow);
            // BusinessDate comes from Convert(date, ...) so it carries no time; NULL maps to
            // DateTime.MinValue.
            DateTime businessDay = monthDataRow["BusinessDate"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(monthDataRow["BusinessDate"]);
            // A DBNull reads as empty text, so a NULL total becomes 0; ReservationAmount is NULL
            // when every booking that day lacks a transaction net amount.
            int reservationCount = string.IsNullOrEmpty(monthDataRow["ReservationCount"].ToString()) ? 0 : Convert.ToInt32(monthDataRow["ReservationCount"]);
            int reservatiobGuestQty = string.IsNullOrEmpty(monthDataRow["ReservationGuestQty"].ToString()) ? 0 : Convert.ToInt32(monthDataRow["ReservationGuestQty"]);
            decimal reservationAmount = string.IsNullOrEmpty(monthDataRow["ReservationAmount"].ToString()) ? 0 : Convert.ToDecimal(monthDataRow["ReservationAmount"]);
            
            // A NULL earliest start stays null and an empty SiteId becomes -1, matching the
            // default constructor's marker.
            ReservationCalendarMonthViewDTO reservationCalendarMonthViewDTO = new ReservationCalendarMonthViewDTO(businessDay, reservationCount, reservatiobGuestQty, reservationAmount, monthDataRow["firstBookedScheduleFromTime"] == DBNull.Value ? null : (DateTime?)Convert.ToDateTime(monthDataRow["firstBookedScheduleFromTime"]), string.IsNullOrEmpty(monthDataRow["SiteId"].ToString()) ? -1 : Convert.ToInt32(monthDataRow["SiteId"]));
            log.LogMethodExit(reservationCalendarMonthViewDTO);
            return reservationCalendarMonthViewDTO;
        }

      }
}
