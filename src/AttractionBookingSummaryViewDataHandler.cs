/*
 * Reads attraction booking summaries from the database and turns each result row into an
 * AttractionBookingSummaryViewDTO. A list call joins the fixed SELECT_QUERY with three added
 * parts: a WHERE tail built from search parameters, an ORDER BY that falls back to booking id
 * ascending, and an optional OFFSET/FETCH page. It runs the result under the transaction given at
 * construction. The count call runs SELECT_COUNT_QUERY, which has the same joins and filters, with
 * the same WHERE tail and returns how many rows came back. DBSearchParameters is the shared map
 * from search keys to SQL columns that both the filter and the sort builders depend on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Text;
using Meldavel.Core.GenericUtilities;
using Meldavel.Fennetix.logging;
using Meldavel.Fennetix.Site;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// AttractionBookingSummaryViewDataHandler - Handles the CRUD operations for Attraction Booking summary View
    /// </summary>
    public class AttractionBookingSummaryViewDataHandler
    {

        /// <summary>
        /// Created per handler from the execution context passed in, unlike the DTO's static
        /// logger.
        /// </summary>
        private Logger log;
        /// <summary>
        /// Passed to every query this handler runs, so reads can take part in the caller's
        /// transaction; it defaults to null.
        /// </summary>
        private readonly SqlTransaction sqlTransaction;
        private readonly Core.Utilities.ExecutionContext executionContext;
        /// <summary>
        /// Each handler creates its own instance, which also supplies the parameter names used in
        /// the WHERE tail.
        /// </summary>
        private readonly Core.Utilities.DataAccessHandler dataAccessHandler;

        /// <summary>
        /// Same FROM and WHERE as SELECT_QUERY but only three columns, so the count covers the rows
        /// the list query would return before paging; the left joins to seats and facility map
        /// details can give several rows for one booking, and each is counted.
        /// </summary>
        private const string SELECT_COUNT_QUERY = @"select  atb.BookingId, 
		                                                    da.FacilityMapId, 
		                                                    fmd.FacilityId
                                                     from DayAttractionSchedule da,
                                                          AttractionBookings atb
	                                                      LEFT OUTER JOIN AttractionBookingSeats ats  ON ats.BookingId = atb.BookingId,
	                                                      AttractionSchedules asch,	                                                     
	                                                      trx_lines tl 
                                                          left outer join cards cc on tl.card_id = cc.card_id,
	                                                      trx_header th 
	                                                      left outer join Bookings b on th.TrxId = b.TrxId,
	                                                      FacilityMap fm 
	                                                      left outer join FacilityMapDetails fmd on fm.FacilityMapId = fmd.FacilityMapId and fmd.IsActive = 1
	                                                      left outer join CheckInFacility fac on fmd.FacilityId = fac.FacilityId and fac.active_flag = 'Y'
                                                    where da.DayAttractionScheduleId = atb.DayAttractionScheduleId
                                                     and da.IsActive = 1
                                                     and ISNULL(da.ExpiryTime, getdate()+1) >= GETDATE()
                                                     AND ISNULL(atb.ExpiryDate, getdate()+1) >= GETDATE() 
                                                     AND da.AttractionScheduleId = asch.AttractionScheduleId
                                                     AND atb.TrxId = tl.TrxId
                                                     AND atb.LineId = tl.LineId
                                                     AND tl.CancelledTime is null
                                                     AND tl.TrxId = th.TrxId
                                                     AND th.Status not in ('CANCELLED','SYSTEMABANDONED')
                                                     AND ISNULL(b.ExpiryTime ,GETDATE()+1) >= GETDATE()
                                                     AND ISNULL(b.Status,'BOOKED') not in ('CANCELLED','SYSTEMABANDONED')
                                                     AND da.FacilityMapId = fm.FacilityMapId ";

        /// <summary>
        /// Each row is one booking joined to its active, unexpired day schedule and its transaction
        /// line and header, plus optionally its seat, card, party booking and each active facility
        /// of the map. ISNULL(x, getdate()+1) &gt;= GETDATE() lets a null expiry pass as if it lay
        /// in the future, and ISNULL(b.Status,'BOOKED') keeps transactions with no Bookings row.
        /// Rows drop out when the line is cancelled or the header or party booking is CANCELLED or
        /// SYSTEMABANDONED. The text ends inside the WHERE, so appended filters must start with
        /// and.
        /// </summary>
        private const string SELECT_QUERY = @"select  atb.BookingId,
                                                        da.ScheduleDateTime,
		                                                da.ScheduleToDateTime as ScheduleToDate,
		                                                atb.BookedUnits,
		                                                da.AttractionScheduleId,
		                                                asch.ScheduleName,
		                                                da.DayAttractionScheduleId,
		                                                da.FacilityMapId,
		                                                fm.FacilityMapName,
		                                                fmd.FacilityId,
		                                                fac.FacilityName as FacilityName,
		                                                tl.product_id as ProductId,
		                                                 (SELECT product_name from products where product_id = tl.product_id) as ProductName,
		                                                th.TrxId,
		                                                th.trx_no as TrxNo,
		                                                tl.card_id as CardId,
		                                                tl.card_number as CardNumber,
		                                                tl.LineId as TransactionLineId,
                                                        cc.customer_id as CustomerId,
		                                                (select cu.customer_name from cards cc, customers cu where tl.card_id = cc.card_id and cc.customer_id = cu.customer_id) as CustomerName, 
		                                                ats.BookingSeatId,
		                                                ats.SeatId,
		                                                (select SeatName from FacilitySeats fs where fs.SeatId= ats.SeatId) as SeatName, 
		                                                CASE WHEN b.BookingId is not null THEN 1 ELSE 0 END as IsPartyBooking 
                                                 from DayAttractionSchedule da,
                                                      AttractionBookings atb
	                                                  LEFT OUTER JOIN AttractionBookingSeats ats  ON ats.BookingId = atb.BookingId,
	                                                  AttractionSchedules asch,
	                                                  trx_lines tl 
                                                      left outer join cards cc on tl.card_id = cc.card_id,
	                                                  trx_header th 
	                                                  left outer join Bookings b on th.TrxId = b.TrxId,
	                                                  FacilityMap fm 
	                                                  left outer join FacilityMapDetails fmd on fm.FacilityMapId = fmd.FacilityMapId and fmd.IsActive = 1
	                                                  left outer join CheckInFacility fac on fmd.FacilityId = fac.FacilityId and fac.active_flag = 'Y'
                                                where da.DayAttractionScheduleId = atb.DayAttractionScheduleId
                                                 and da.IsActive = 1
                                                 and ISNULL(da.ExpiryTime, getdate()+1) >= GETDATE()
                                                 AND ISNULL(atb.ExpiryDate, getdate()+1) >= GETDATE() 
                                                 AND da.AttractionScheduleId = asch.AttractionScheduleId
                                                 AND atb.TrxId = tl.TrxId
                                                 AND atb.LineId = tl.LineId
                                                 AND tl.CancelledTime is null
                                                 AND tl.TrxId = th.TrxId
                                                 AND th.Status not in ('CANCELLED','SYSTEMABANDONED')
                                                 AND ISNULL(b.ExpiryTime ,GETDATE()+1) >= GETDATE()
                                                 AND ISNULL(b.Status,'BOOKED') not in ('CANCELLED','SYSTEMABANDONED')
                                                 AND da.FacilityMapId = fm.FacilityMapId   ";

        /// <summary>
        /// Custom constructor
        /// </summary>
        public AttractionBookingSummaryViewDataHandler(Core.Utilities.ExecutionContext executionContext, SqlTransaction sqlTransaction = null)
        {
            // The logger needs the execution context, so it is built before anything is logged.
            log = Core.Utilities.LogManager.GetLogger(executionContext, MethodInfo.GetCurrentMethod().DeclaringType);
            log.LogMethodEntry(sqlTransaction);
            this.sqlTransaction = sqlTransaction;
            this.executionContext = executionContext;
            dataAccessHandler = new Core.Utilities.DataAccessHandler();
            log.LogMethodExit();
        }
        /// <summary>
        /// Converts the Data row object to AttractionBookingSummaryViewDTO class type
        /// </summary>
        /// <param name="dataRow">AttractionBookingSummaryViewDataHandler DataRow</param>
        /// <returns>Returns AttractionBookingSummaryViewDTO</returns>
        private AttractionBookingSummaryViewDTO GetAttractionBookingSummaryViewDTO(DataRow dataRow)
        {
            log.LogMethodEntry(dataRow);
            // Columns are read by the names and aliases in SELECT_QUERY, so renaming one there
            // makes this lookup throw. DBNull becomes -1 for ids, 0 for BookedUnits,
            // DateTime.MinValue for dates, string.Empty for text and false for IsPartyBooking. The
            // CASE column yields 1 or 0, which Convert.ToBoolean reads as true or false. ProductId
            // from the transaction line fills AttractionProductId.
            AttractionBookingSummaryViewDTO attractionBookingSummaryViewDTO = new AttractionBookingSummaryViewDTO(
                                                        dataRow["BookingId"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["BookingId"]),
                                                        dataRow["ScheduleDateTime"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(dataRow["ScheduleDateTime"]),
                                                        dataRow["ScheduleToDate"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(dataRow["ScheduleToDate"]),
                                                        dataRow["BookedUnits"] == DBNull.Value ? 0 : Convert.ToInt32(dataRow["BookedUnits"]),
                                                        dataRow["AttractionScheduleId"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["AttractionScheduleId"]),
                                                        dataRow["ScheduleName"] == DBNull.Value ? string.Empty : Convert.ToString(dataRow["ScheduleName"]),
                                                        dataRow["DayAttractionScheduleId"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["DayAttractionScheduleId"]),
                                                        dataRow["FacilityMapId"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["FacilityMapId"]),
                                                        dataRow["FacilityMapName"] == DBNull.Value ? string.Empty : Convert.ToString(dataRow["FacilityMapName"]),
                                                        dataRow["FacilityId"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["FacilityId"]),
                                                        dataRow["FacilityName"] == DBNull.Value ? string.Empty : Convert.ToString(dataRow["FacilityName"]),
                                                        dataRow["ProductId"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["ProductId"]),
                                                        dataRow["ProductName"] == DBNull.Value ? string.Empty : Convert.ToString(dataRow["ProductName"]),
                                                        dataRow["TrxId"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["TrxId"]),
                                                        dataRow["TrxNo"] == DBNull.Value ? string.Empty : Convert.ToString(dataRow["TrxNo"]),
                                                        dataRow["CardId"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["CardId"]),
                                                        dataRow["CardNumber"] == DBNull.Value ? string.Empty : Convert.ToString(dataRow["CardNumber"]),
                                                        dataRow["TransactionLineId"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["TransactionLineId"]),
                                                        dataRow["CustomerId"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["CustomerId"]),
                                                        dataRow["CustomerName"] == DBNull.Value ? string.Empty : Convert.ToString(dataRow["CustomerName"]),
                                                        dataRow["BookingSeatId"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["BookingSeatId"]),
                                                        dataRow["SeatId"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["SeatId"]),
                                                        dataRow["SeatName"] == DBNull.Value ? string.Empty : Convert.ToString(dataRow["SeatName"]),
                                                        dataRow["IsPartyBooking"] == DBNull.Value ? false :  Convert.ToBoolean(dataRow["IsPartyBooking"])
                                                        );
            log.LogMethodExit(attractionBookingSummaryViewDTO);
            return attractionBookingSummaryViewDTO;
        }

        /// <summary>
        /// Maps each search key to the column it filters and sorts on; both GetWhereClause and
        /// GetOrderByClause throw for a key missing here. The names use the table aliases of the
        /// shared query text, so they only work appended to SELECT_QUERY or SELECT_COUNT_QUERY.
        /// </summary>
        private static readonly Dictionary<AttractionBookingSummaryViewDTO.SearchByParameters, string> DBSearchParameters = new Dictionary<AttractionBookingSummaryViewDTO.SearchByParameters, string>
            {
                {AttractionBookingSummaryViewDTO.SearchByParameters.TRX_ID, "th.TrxId"},
                {AttractionBookingSummaryViewDTO.SearchByParameters.DAY_ATTRACTION_SCHEDULE_ID, "da.DayAttractionScheduleId"},
                {AttractionBookingSummaryViewDTO.SearchByParameters.BOOKING_ID, "atb.BookingId"},
                {AttractionBookingSummaryViewDTO.SearchByParameters.TRX_NO, "th.trx_no"},
                {AttractionBookingSummaryViewDTO.SearchByParameters.CARD_ID, "tl.card_id"},
                {AttractionBookingSummaryViewDTO.SearchByParameters.CARD_NUMBER, " tl.card_number "},
                {AttractionBookingSummaryViewDTO.SearchByParameters.CUSTOMER_ID, "cc.customer_id"},
                {AttractionBookingSummaryViewDTO.SearchByParameters.STATUS, "th.Status"},
                {AttractionBookingSummaryViewDTO.SearchByParameters.SCHEDULE_ID, "da.AttractionScheduleId"},
                {AttractionBookingSummaryViewDTO.SearchByParameters.PRODUCT_ID, "tl.product_id"},
                {AttractionBookingSummaryViewDTO.SearchByParameters.FACILITY_ID, "fmd.FacilityId"},
                {AttractionBookingSummaryViewDTO.SearchByParameters.SCHEDULE_DATE, "da.scheduledate"}
            };

        /// <summary>
        /// Gets the AttractionBookingSummaryViewDTO list matching the passed parameters.
        /// </summary>
        /// <param name="searchParameters">searchParameters.</param>
        /// <param name="orderByParameters">orderByParameters.</param>
        /// <param name="currentPage">currentPage</param>
        /// <param name="pageSize">pageSize</param>
        /// <returns>Returns List<AttractionBookingSummaryViewDTO> </returns>
        public List<AttractionBookingSummaryViewDTO> GetAttractionBookingSummaryViewDTOList(List<KeyValuePair<AttractionBookingSummaryViewDTO.SearchByParameters, string>> searchParameters, List<KeyValuePair<AttractionBookingSummaryViewDTO.SearchByParameters, OrderByType>> orderByParameters, int currentPage, int pageSize)
        {
            log.LogMethodEntry(searchParameters, orderByParameters, currentPage, pageSize);
            List<AttractionBookingSummaryViewDTO> attractionBookingSummaryViewDTOList = new List<AttractionBookingSummaryViewDTO>();
            List<SqlParameter> parameters = new List<SqlParameter>();
            // The parts are joined in this order because the WHERE tail must follow the base
            // query's own conditions and OFFSET/FETCH must follow ORDER BY; GetWhereClause fills
            // parameters as a side effect, and only after that is it turned into an array.
            string selectQuery = SELECT_QUERY + GetWhereClause(searchParameters, parameters)+ GetOrderByClause(orderByParameters) + GetPaginationClause(pageSize, currentPage);
            // Search values travel as SqlParameters, so only mapped column names, sort direction
            // names and page numbers are written into the query text itself.
            DataTable attractionBookingSummaryViewData = dataAccessHandler.executeSelectQuery(selectQuery, parameters.ToArray(), sqlTransaction);
            // An empty result returns an empty list, never null.
            if (attractionBookingSummaryViewData.Rows.Count > 0)
            {
                foreach (DataRow attractionBookingSummaryViewDataRow in attractionBookingSummaryViewData.Rows)
                {
                    // Rows are mapped one by one in result order, so the list keeps the ORDER BY
                    // and page of the query.
                    AttractionBookingSummaryViewDTO attractionBookingSummaryViewDataObject = GetAttractionBookingSummaryViewDTO(attractionBookingSummaryViewDataRow);
                    attractionBookingSummaryViewDTOList.Add(attractionBookingSummaryViewDataObject);
                }
            }
            log.LogMethodExit(attractionBookingSummaryViewDTOList);
            return attractionBookingSummaryViewDTOList;
        }

        /// <summary>
        /// Builds the WHERE clause of SQL statement by iterating over the search parameters
        /// </summary>
        /// <param name="searchParameters">KeyValue pair of AttractionBookingSummaryViewDTO.SearchByParameters and String with search parameters</param>
        /// <param name="parameters">SqlParameter list</param>
        /// <returns>Returns the WHERE clause</returns>
        private string GetWhereClause(List<KeyValuePair<AttractionBookingSummaryViewDTO.SearchByParameters, string>> searchParameters, List<SqlParameter> parameters)
        {
            log.LogMethodEntry(searchParameters, parameters);
            string selectQuery = string.Empty;
            int searchParameterCount = 0;
            // With null or no search parameters the tail is empty and only the base query's
            // filters apply.
            if (searchParameters != null && searchParameters.Count > 0)
            {
                string joiner = string.Empty;
                StringBuilder whereClause = new StringBuilder();

                //search by parameter list iteration
                foreach (KeyValuePair<AttractionBookingSummaryViewDTO.SearchByParameters, string> searchParameter in searchParameters)
                {
                    if (DBSearchParameters.ContainsKey(searchParameter.Key))
                    {
                        // Every condition starts with and, even the first, because the base query
                        // already ends with a WHERE condition.
                        joiner = " and ";
                        
                        // Id keys go through Convert.ToInt32, so a non-numeric value throws
                        // FormatException before any query runs and a null value becomes 0.
                        if(searchParameter.Key == AttractionBookingSummaryViewDTO.SearchByParameters.BOOKING_ID
                                || searchParameter.Key == AttractionBookingSummaryViewDTO.SearchByParameters.FACILITY_ID
                                || searchParameter.Key == AttractionBookingSummaryViewDTO.SearchByParameters.TRX_ID
                                || searchParameter.Key == AttractionBookingSummaryViewDTO.SearchByParameters.DAY_ATTRACTION_SCHEDULE_ID
                                || searchParameter.Key == AttractionBookingSummaryViewDTO.SearchByParameters.CUSTOMER_ID
                                || searchParameter.Key == AttractionBookingSummaryViewDTO.SearchByParameters.SCHEDULE_ID
                                || searchParameter.Key == AttractionBookingSummaryViewDTO.SearchByParameters.PRODUCT_ID
                                || searchParameter.Key == AttractionBookingSummaryViewDTO.SearchByParameters.CARD_ID)
                        {
                            // For example BOOKING_ID with "42" appends and atb.BookingId= followed
                            // by the handler's parameter name, and adds that parameter with the
                            // int 42.
                            whereClause.Append(joiner + DBSearchParameters[searchParameter.Key] + "=" + dataAccessHandler.GetParameterName(searchParameter.Key));
                            parameters.Add(new SqlParameter(dataAccessHandler.GetParameterName(searchParameter.Key), Convert.ToInt32(searchParameter.Value)));
                        }
                        else if (searchParameter.Key == AttractionBookingSummaryViewDTO.SearchByParameters.CARD_NUMBER)
                        {
                            // Isnull turns a null card number into an empty string before the
                            // exact comparison, so an empty search value also matches lines
                            // without a card number.
                            whereClause.Append(joiner + "Isnull(" + DBSearchParameters[searchParameter.Key] + ",'') =  " + dataAccessHandler.GetParameterName(searchParameter.Key));
                            parameters.Add(new SqlParameter(dataAccessHandler.GetParameterName(searchParameter.Key), searchParameter.Value));
                        }
                        else if (searchParameter.Key == AttractionBookingSummaryViewDTO.SearchByParameters.TRX_NO)
                        {
                            whereClause.Append(joiner + DBSearchParameters[searchParameter.Key] + "=" + dataAccessHandler.GetParameterName(searchParameter.Key));
                            parameters.Add(new SqlParameter(dataAccessHandler.GetParameterName(searchParameter.Key), Convert.ToString(searchParameter.Value)));
                        }
                        else if (searchParameter.Key == AttractionBookingSummaryViewDTO.SearchByParameters.STATUS)
                        {
                            // The IN list names and their parameters both come from the data
                            // access handler for the same key and value, so the two calls must
                            // stay paired to match each other.
                            whereClause.Append(joiner + DBSearchParameters[searchParameter.Key] + " IN(" + dataAccessHandler.GetInClauseParameterName(searchParameter.Key, searchParameter.Value) + ") ");
                            parameters.AddRange(dataAccessHandler.GetSqlParametersForInClause(searchParameter.Key, searchParameter.Value));
                        }
                        else if (searchParameter.Key == AttractionBookingSummaryViewDTO.SearchByParameters.SCHEDULE_DATE)
                        {
                            whereClause.Append(joiner + DBSearchParameters[searchParameter.Key] + "=" + dataAccessHandler.GetParameterName(searchParameter.Key));
                            // The value passes through SiteContainerList.ToSiteDateTime with this
                            // execution context, is converted to DateTime and cut to its date, so
                            // the parameter is midnight of that day and is compared with = to
                            // da.scheduledate.
                            parameters.Add(new SqlParameter(dataAccessHandler.GetParameterName(searchParameter.Key), Convert.ToDateTime(SiteContainerList.ToSiteDateTime(executionContext, searchParameter.Value)).Date));
                        }
                        else
                        {
                            // Keys that are mapped but not handled above fall back to a contains
                            // match: the parameter is wrapped in % wildcards and a null column
                            // counts as an empty string.
                            whereClause.Append(joiner + "Isnull(" + DBSearchParameters[searchParameter.Key] + ",'') like N'%'+" + dataAccessHandler.GetParameterName(searchParameter.Key) + "+'%'");
                            parameters.Add(new SqlParameter(dataAccessHandler.GetParameterName(searchParameter.Key), searchParameter.Value));
                        }

                        searchParameterCount++;
                    }
                    else
                    {
                        // A key with no column mapping aborts the whole build with a plain
                        // Exception instead of being skipped.
                        string message = "The query parameter does not exist " + searchParameter.Key;
                        log.LogVariableState("searchParameter.Key", searchParameter.Key);
                        log.LogMethodExit(null, "Throwing exception -" + message);
                        throw new Exception(message);
                    }
                }
                // Conditions appear in the order the caller listed them; a key listed twice adds
                // two conditions.
                selectQuery = whereClause.ToString();
            }
            log.LogMethodExit(selectQuery);
            return selectQuery;
        }

        private string GetOrderByClause(List<KeyValuePair<AttractionBookingSummaryViewDTO.SearchByParameters, OrderByType>> orderByParameters)
        {
            log.LogMethodEntry(orderByParameters);
            string selectQuery = string.Empty;
            string joiner = string.Empty;
            int searchParameterCount = 0;
            StringBuilder orderByClause = new StringBuilder(" ORDER BY ");
            // Without ordering input the clause falls back to atb.BookingId ASC, so an ORDER BY is
            // always present, which SQL Server requires before OFFSET/FETCH; the new list replaces
            // only the local reference, leaving the caller's list untouched.
            if (orderByParameters == null || orderByParameters.Any() == false)
            {
                orderByParameters = new List<KeyValuePair<AttractionBookingSummaryViewDTO.SearchByParameters, OrderByType>>();
                orderByParameters.Add(new KeyValuePair<AttractionBookingSummaryViewDTO.SearchByParameters, OrderByType>(AttractionBookingSummaryViewDTO.SearchByParameters.BOOKING_ID, OrderByType.ASC));
            }
            foreach (KeyValuePair<AttractionBookingSummaryViewDTO.SearchByParameters, OrderByType> searchParameter in orderByParameters)
            {
                // The first column gets no separator and each later one is preceded by a comma.
                joiner = searchParameterCount == 0 ? string.Empty : " , ";
                if (DBSearchParameters.ContainsKey(searchParameter.Key))
                {
                    // The direction is written by its enum name, so BOOKING_ID with
                    // OrderByType.ASC appends atb.BookingId ASC.
                    orderByClause.Append(joiner + DBSearchParameters[searchParameter.Key] + " " + searchParameter.Value.ToString());
                    searchParameterCount++;
                }
                else
                {
                    // As in the WHERE builder, an unmapped key throws rather than being ignored.
                    string message = "The order by parameter does not exist " + searchParameter.Key;
                    log.LogVariableState("orderByParameter.Key", searchParameter.Key);
                    log.LogMethodExit(null, "Throwing exception -" + message);
                    throw new Exception(message);
                }
            }
            // The result starts with a space, so it can be appended directly after the WHERE tail.
            selectQuery = orderByClause.ToString();
            log.LogMethodExit(selectQuery);
            return selectQuery;
        }

        private string GetPaginationClause(int pageSize, int currentPage)
        {
            log.LogMethodEntry(pageSize, currentPage);
            string result = string.Empty;
            // Paging applies only when currentPage is at least 0 and pageSize is positive;
            // otherwise the empty result leaves every matching row in the list.
            if (currentPage > -1 && pageSize > 0)
            {
                // Pages count from 1, with 0 treated like 1: currentPage 3 and pageSize 20 skip 40
                // rows and fetch 20, while currentPage 0 or 1 skips none.
                result = " OFFSET " + (Math.Max(currentPage - 1, 0) * pageSize) + " ROWS FETCH NEXT " + pageSize + " ROWS ONLY";
            }
            log.LogMethodExit(result);
            return result;
        }

        /// <summary>
        /// Gets the AttractionBookingSummaryViewDTO list count matching the passed parameters.
        /// </summary>
        /// <param name="searchParameters">searchParameters.</param>
        /// <param name="siteId">siteId</param>
        /// <returns>Returns count</returns>
        internal int GetAttractionBookingSummaryViewDTOListCount(SearchParameterList<AttractionBookingSummaryViewDTO.SearchByParameters> searchParameters, int siteId)
        {
            log.LogMethodEntry(searchParameters);
            int count = 0;
            List<SqlParameter> parameters = new List<SqlParameter>();
            // No ORDER BY or paging is added, so the count covers every matching row, and the same
            // WHERE builder as the list query keeps both on identical filters.
            string selectQuery = SELECT_COUNT_QUERY + GetWhereClause(searchParameters, parameters);
            DataTable attractionBookingSummaryViewData = dataAccessHandler.executeSelectQuery(selectQuery, parameters.ToArray(), sqlTransaction);
            if (attractionBookingSummaryViewData.Rows.Count > 0)
            {
                // The count is the number of rows returned, not of distinct bookings; a booking
                // with two seat rows counts twice.
                count = attractionBookingSummaryViewData.Rows.Count;
            }
            log.LogMethodExit(count);
            return count;
        }
    }
}
