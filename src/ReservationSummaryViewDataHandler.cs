/*
 * Reads booking reservations together with their transaction, customer, contact, address, product,
 * waiver and facility details, and turns each result row into a ReservationSummaryViewDTO for a
 * paged list or a count. Both public entry points start from a fixed SQL text and append a WHERE
 * fragment built by BuildParameters from typed search keys. Values always travel as SqlParameters,
 * never inside the SQL text, and the decryption passphrase is added last as @PassPhrase.
 * GetReservationSummaryViewDTOList adds ORDER BY with OFFSET/FETCH paging and maps rows through
 * GetReservationSummaryViewDTO, while GetReservationSummaryViewCount only counts the rows returned
 * by a slimmer query.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using System.Linq;
using System.Text;
using Meldavel.Fennetix.logging;
using Meldavel.Core.Utilities;
using System.Globalization;
using Meldavel.Fennetix.Site;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Holds the passphrase and transaction given at construction and reuses them for every query
    /// it runs, so one instance belongs to a single transaction scope.
    /// </summary>
    internal class ReservationSummaryViewDataHandler
    {
        /// <summary>
        /// Created in the constructor, and it runs every select in this class.
        /// </summary>
        private DataAccessHandler dataAccessHandler;
        /// <summary>
        /// Passed to every executeSelectQuery call, so reads take part in the caller's transaction.
        /// </summary>
        private SqlTransaction sqlTransaction;
        private string passPhrase;

        private static readonly Logger log = new Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Maps each search key to the SQL column its WHERE clause compares. Any key not in this
        /// map makes BuildParameters throw. Every alias must exist in both query texts because the
        /// same fragment is appended to each of them. The "fd" alias is not in the FROM list: it is
        /// declared inside the EXISTS subquery that the FACILITY_MAP_ID branch builds. Both status
        /// keys map to the same column.
        /// </summary>
        private static readonly Dictionary<ReservationSummaryViewDTO.SearchByParameters, string> DBSearchParameters = new Dictionary<ReservationSummaryViewDTO.SearchByParameters, string>
         {
               { ReservationSummaryViewDTO.SearchByParameters.RESERVATION_FROM_DATE, "rr.FromDate"},
               { ReservationSummaryViewDTO.SearchByParameters.RESERVATION_TO_DATE, "rr.ToDate"},
               { ReservationSummaryViewDTO.SearchByParameters.FACILITY_MAP_ID, "fd.FacilityMapId"},
               { ReservationSummaryViewDTO.SearchByParameters.FACILITY_ID, "fac.FacilityId"},
               { ReservationSummaryViewDTO.SearchByParameters.BOOKING_PRODUCT_ID, "rr.BookingProductId"},
               { ReservationSummaryViewDTO.SearchByParameters.RESERVATION_STATUS, "rr.BookingStatus"},
               { ReservationSummaryViewDTO.SearchByParameters.SITE_ID, "rr.SiteId"},
               { ReservationSummaryViewDTO.SearchByParameters.POS_MACHINE_ID, "rr.PosMachineId"},
               { ReservationSummaryViewDTO.SearchByParameters.RESERVATION_STATUS_LIST, "rr.BookingStatus"}
        };

        /// <summary>
        /// The inner derived table rr yields one row per booking. Each subquery takes the first
        /// matching row: the first BOOKINGS-type product line, ordered so lines with no
        /// CancelledTime (sorted as now plus 100 days) come before cancelled ones. It also takes
        /// the first schedule's facility map, the first active PHONE and EMAIL contacts and the
        /// first active address. The outer left join to CheckInFacility adds one row per active
        /// facility in that map. A booking with no map keeps a single row whose facility columns
        /// are null. The outer FacilityMapId is a fixed -1 and FacilityMapName is null.
        /// </summary>
        private static readonly string cmbSelectQryThree = @" SELECT rr.SiteId, rr.BookingId, rr.BookingName, rr.ReservationCode, 
                                                                   rr.FromDate ,  rr.ToDate, rr.BookingStatus,
                                                                   rr.BookingRemarks, rr.TransactionId,
                                                                   rr.TransactionNo, rr.TransactionDate,
                                                                   rr.TransactionOTP, rr.BookingGuestQuantity,
                                                                   rr.trxRemarks,
                                                                   rr.PosMachineId,
                                                                   rr.CardId, rr.CardNumber,
                                                                   rr.CustomerId, 
                                                                   rr.CustomerName,
                                                                   rr.ContactNumber,
                                                                   rr.EmailId,   
                                                                   rr.BookingProductId,
                                                                   rr.BookingProductName, 
                                                                   rr.BookingProductColorCode, -1 as FacilityMapId, null as FacilityMapName, 
                                                                   CONVERT(NVARCHAR(MAX),DECRYPTBYPASSPHRASE(@PassPhrase,adds.Line1)) as Address1,  
                                                                   adds.city as City,     
                                                                   s.Description as State,
                                                                   cct.CountryName as Country,
								   fac.FacilityId,							 
								   fac.FacilityName,
                                                                   rr.recur_flag, rr.recur_end_date,
                                                                   rr.transactionAmount,
                                                                   rr.transactionNetAmount,
                                                                   rr.transactionPaidAmount,
                                                                   rr.waiverSignedCustomerCount,
                                                                   rr.hasWaivers
                                                          FROM (
                                                            SELECT b.site_id as SiteId, b.BookingId, b.BookingName, b.ReservationCode, 
                                                                   b.FromDate as FromDate ,  b.ToDate as ToDate, b.status as BookingStatus,
                                                                   b.Remarks as BookingRemarks, th.TrxId as TransactionId,
                                                                   th.Trx_No as TransactionNo, th.TrxDate as TransactionDate,
                                                                   th.TransactionOTP, b.Quantity as BookingGuestQuantity,
                                                                   th.TrxAmount as transactionAmount,
                                                                   th.TrxNetAmount as transactionNetAmount,
                                                                   (select sum(tp.amount) from TrxPayments tp where tp.TrxId = th.TrxId) as transactionPaidAmount, 
                                                                   (select count(1) from BookingAttendees ba
                                                                     where ba.TrxId = th.Trxid and ba.IsActive = 1
                                                                       and ba.CustomerId is not null
                                                                       and exists (SELECT 1 
                                                                                    from CustomerSignedWaiver cs, 
                                                                                         (select distinct ws.WaiverSetDetailId from WaiversSigned ws where ws.TrxId = ba.TrxId and ws.IsActive = 1 ) as wss
                                                                                   where cs.SignedFor = ba.CustomerId and ISNULL(cs.ExpiryDate, th.trxDate) >= th.Trxdate
			                                                                             and cs.WaiverSetDetailId = wss.WaiverSetDetailId  )) as waiverSignedCustomerCount, 
                                                                   CASE WHEN ISNULL((select count(1) from WaiversSigned ws where ws.TrxId = th.Trxid and ws.IsActive = 1 ),0) = 0 THEN 
								   0 ELSE 1 END as hasWaivers,                                                                  
                                                                   th.Remarks trxRemarks,
                                                                   th.POSMachineId as POSMachineId,
                                                                   cc.card_id as CardId, cc.Card_Number as CardNumber,
                                                                   c.CustomerId, 
                                                                   CASE WHEN c.FirstName IS NULL THEN '' 
	                                                                    ELSE c.FirstName  + ' ' 
                                                                        END + ISNULL(c.LastName,'') as CustomerName,
                                                                   (SELECT TOP 1 CONVERT(NVARCHAR(MAX),DECRYPTBYPASSPHRASE(@PassPhrase,cont.Attribute1)) 
                                                                               as contactNumber
                                                                      FROM contact cont, ContactType ct 
                                                                     WHERE cont.IsActive = 1
                                                                       AND cont.ContactTypeId = ct.Id
                                                                       AND ct.Name = 'PHONE'
                                                                       AND cont.ProfileId = c.ProfileId) as ContactNumber,
                                                                   (SELECT TOP 1 CONVERT(NVARCHAR(MAX),DECRYPTBYPASSPHRASE(@PassPhrase,cont.Attribute1)) 
                                                                           as emailId
                                                                      FROM contact cont, ContactType ct 
                                                                     WHERE cont.IsActive = 1
                                                                       AND cont.ContactTypeId = ct.Id
                                                                       AND ct.Name = 'EMAIL'
                                                                       AND cont.ProfileId = c.ProfileId) as EmailId,  
                                                                   (SELECT TOP 1 Address.Id as addressId
                                                                      FROM Address
                                                                     WHERE Address.IsActive = 1 
                                                                       AND Address.ProfileId = c.ProfileId) as AddressId, 
                                                                   (SELECT top 1 p.product_id 
                                                                      from products p, product_type pt, trx_lines tl
                                                                     where p.product_type_id=pt.product_type_id  
                                                                       and pt.product_type = 'BOOKINGS'
                                                                       and tl.product_id = p.product_id
                                                                       and tl.TrxId = b.TrxId
                                                                     order by ISNULL(tl.CancelledTime, getdate()+100) desc, tl.TrxId, tl.LineId) as BookingProductId,
                                                                   (SELECT top 1 p.product_name 
                                                                      from products p, product_type pt, trx_lines tl
                                                                     where p.product_type_id=pt.product_type_id  
                                                                       and pt.product_type = 'BOOKINGS'
                                                                       and tl.product_id = p.product_id
                                                                       and tl.TrxId = b.TrxId
                                                                     order by ISNULL(tl.CancelledTime, getdate()+100) desc, tl.TrxId, tl.LineId) as BookingProductName,
				                                                    (SELECT top 1 p.ButtonColor
                                                                       from products p, product_type pt, trx_lines tl 
				                                                      where p.product_type_id=pt.product_type_id 
                                                                        and pt.product_type = 'BOOKINGS' 
				                                                        and tl.product_id = p.product_id 
                                                                        and tl.TrxId = b.TrxId 
				                                                    order by ISNULL(tl.CancelledTime, getdate()+100) desc, 
				                                                    tl.TrxId, tl.LineId) as BookingProductColorCode,
                                                                   (Select top 1 trs.FacilityMapId
                                                                      from TrxReservationSchedule trs 
                                                                     where trs.TrxId = b.TrxId 
                                                                     order by trs.Cancelled, trs.TrxId, trs.LineId ) as FacilityMapId,
                                                                    b.recur_flag, b.recur_end_date 
                                                              FROM Bookings b 
                                                                   left outer join trx_header th on th.trxId = b.TrxId 
                                                                   left outer join cards cc on cc.card_id = b.CardId  
                                                                   left outer join (SELECT Customers.customer_id as CustomerId,
                                                                                           Customers.ProfileId,  Profile.FirstName, Profile.LastName, Profile.MiddleName  
                                                                                      FROM Customers, Profile where Profile.Id = Customers.ProfileId) as 
                                                                                   c on c.CustomerId =  th.CustomerId  
                                                              ) rr left outer join Address adds on adds.Id = rr.AddressId
                                                                   left outer join state s on s.stateId = adds.stateId
                                                                   left outer join country cct on cct.CountryId = adds.CountryId
								   left outer join CheckInFacility fac on fac.FacilityId in (
								                      select distinct fmdin.FacilityId from FacilityMapDetails fmdin
													  where fmdin.FacilityMapId = rr.FacilityMapId
													     and fmdin.IsActive = 1) and fac.active_flag='Y' ";


        /// <summary>
        /// Carries the columns that BuildParameters' fragments refer to (SiteId, FromDate,
        /// BookingStatus, BookingProductId, POSMachineId, FacilityId) and uses the same facility
        /// join as the list query. A filtered count therefore matches the rows the list query would
        /// page through. It has no contact, address or waiver subqueries.
        /// </summary>
        private static readonly string cmbSelectCountQry = @"SELECT rr.SiteId, rr.BookingId,  
                                                                   rr.FromDate ,  rr.ToDate, rr.BookingStatus, 
                                                                   rr.BookingProductId, 
                                                                   rr.POSMachineId,
								   fac.FacilityId, 
                                                                   rr.recur_flag, rr.recur_end_date
                                                          FROM (
                                                            SELECT b.site_id as SiteId, b.BookingId, 
                                                                   b.FromDate as FromDate ,  b.ToDate as ToDate, b.status as BookingStatus, 
                                                                   (SELECT top 1 p.product_id 
                                                                      from products p, product_type pt, trx_lines tl
                                                                     where p.product_type_id=pt.product_type_id  
                                                                       and pt.product_type = 'BOOKINGS'
                                                                       and tl.product_id = p.product_id
                                                                       and tl.TrxId = b.TrxId
                                                                     order by ISNULL(tl.CancelledTime, getdate()+100) desc, tl.TrxId, tl.LineId) as BookingProductId,
                                                                   th.POSMachineId as POSMachineId,
                                                                   (Select top 1 trs.FacilityMapId
                                                                      from TrxReservationSchedule trs 
                                                                     where trs.TrxId = b.TrxId 
                                                                     order by trs.Cancelled, trs.TrxId, trs.LineId ) as FacilityMapId,
                                                                    b.recur_flag, b.recur_end_date 
                                                              FROM Bookings b 
                                                                   left outer join trx_header th on th.trxId = b.TrxId  
                                                              ) rr left outer join CheckInFacility fac on fac.FacilityId in (
								                      select distinct fmdin.FacilityId from FacilityMapDetails fmdin
													  where fmdin.FacilityMapId = rr.FacilityMapId
													     and fmdin.IsActive = 1) and fac.active_flag='Y' ";



        /// <summary>
        /// passPhrase should be the key the contact and address columns were encrypted with. If it
        /// is not, the decrypted columns come back null, which the mapper turns into empty strings.
        /// </summary>
        internal ReservationSummaryViewDataHandler(string passPhrase, SqlTransaction sqlTransaction)
        {
            log.LogMethodEntry("passPhrase", sqlTransaction);
            this.dataAccessHandler = new DataAccessHandler();
            this.passPhrase = passPhrase;
            this.sqlTransaction = sqlTransaction;
            log.LogMethodExit();
        }

        /// <summary>
        /// pageNumber counts from zero. The WHERE fragment comes before ORDER BY/OFFSET because SQL
        /// Server requires that order. The result is an empty list, never null, when no rows match.
        /// Any unknown search key throws before the query runs.
        /// </summary>
        internal List<ReservationSummaryViewDTO> GetReservationSummaryViewDTOList(ExecutionContext executionContext, List<KeyValuePair<ReservationSummaryViewDTO.SearchByParameters, string>> searchParameters, int pageNumber, int pageSize)
        {
            log.LogMethodEntry(executionContext, searchParameters, pageNumber, pageSize);
            List<ReservationSummaryViewDTO> bookingDataList = new List<ReservationSummaryViewDTO>();
            List<SqlParameter> parameters = new List<SqlParameter>();
            string selectQuery = cmbSelectQryThree;
            // A null or empty search list leaves the query unfiltered, apart from paging.
            if (searchParameters != null && searchParameters.Count > 0)
            {
                StringBuilder stringBuilder = BuildParameters(executionContext, searchParameters, parameters);
                if (searchParameters.Count > 0)
                {
                    selectQuery += stringBuilder;
                }
            }
            // Paging is done by the server, sorted by BookingId descending so the newest bookings
            // come first. Example: pageNumber 2 and pageSize 20 give OFFSET 40 ROWS FETCH NEXT 20
            // ROWS ONLY, i.e. result rows 41 to 60. Because of the facility join, one booking can
            // take up several of those rows.
            selectQuery += " ORDER BY rr.BookingId desc OFFSET " + (pageNumber * pageSize).ToString() + " ROWS";
            selectQuery = selectQuery + " FETCH NEXT " + pageSize.ToString() + " ROWS ONLY";
            // Added after the search parameters, so its name can never collide with the
            // @searchParameterN names.
            SqlParameter passParam = new SqlParameter("@PassPhrase", passPhrase);
            parameters.Add(passParam);
            // The SQL text and the parameter array have to agree. Every @searchParameter name
            // appended by BuildParameters has a matching SqlParameter in the same list.
            DataTable bookingList = dataAccessHandler.executeSelectQuery(selectQuery, parameters.ToArray(), sqlTransaction);
            // Each row is mapped on its own. A booking that appears under several facilities
            // becomes several DTOs that differ only in their facility fields.
            if (bookingList.Rows.Count > 0)
            {
                foreach (DataRow bookingDataRow in bookingList.Rows)
                {
                    ReservationSummaryViewDTO bookingDataObject = GetReservationSummaryViewDTO(bookingDataRow);
                    bookingDataList.Add(bookingDataObject);
                }
            }

            log.LogMethodExit(bookingDataList);
            return bookingDataList;
        }

        /// <summary>
        /// Returns the WHERE text and fills the caller's parameter list as a side effect, so the
        /// caller must send that same list with the query. Clauses are joined with AND in the order
        /// the keys were supplied. The same key given twice produces two independent clauses, each
        /// with its own parameter.
        /// </summary>
        private static StringBuilder BuildParameters(ExecutionContext executionContext, List<KeyValuePair<ReservationSummaryViewDTO.SearchByParameters, string>> searchParameters, List<SqlParameter> parameters)
        {
            log.LogMethodEntry(executionContext, searchParameters);
            // Counts only the keys that were accepted, and so numbers the parameters
            // @searchParameter0, @searchParameter1, and so on in the order they appear.
            int count = 0;
            // Starts with " where " even though the callers only append it when at least one key
            // was supplied.
            StringBuilder whereClause = new StringBuilder(" where ");
            foreach (KeyValuePair<ReservationSummaryViewDTO.SearchByParameters, string> searchParameter in searchParameters)
            {
                // An unmapped key aborts the whole build. No partial WHERE clause is ever
                // returned.
                if (DBSearchParameters.ContainsKey(searchParameter.Key))
                {
                    // The first clause follows "where" directly, and every later one is prefixed
                    // with " and ".
                    string joiner = (count == 0) ? " " : " and ";
                    string parameterName = "@searchParameter" + count.ToString();
                    string parameterValue = searchParameter.Value ?? string.Empty;
                    // The site filter can be switched off by value: passing "-1" makes the OR
                    // branch true for every row, so all sites match. Any other value must equal
                    // rr.SiteId.
                    if (searchParameter.Key.Equals(ReservationSummaryViewDTO.SearchByParameters.SITE_ID))
                    {
                        whereClause.Append(joiner + "(" + DBSearchParameters[searchParameter.Key] + " =  " + parameterName + " OR -1 =" + parameterName + ") ");
                        parameters.Add(new SqlParameter(parameterName, parameterValue));
                    }
                    else if (searchParameter.Key.Equals(ReservationSummaryViewDTO.SearchByParameters.BOOKING_PRODUCT_ID)
                           || searchParameter.Key.Equals(ReservationSummaryViewDTO.SearchByParameters.FACILITY_ID)
                           || searchParameter.Key.Equals(ReservationSummaryViewDTO.SearchByParameters.POS_MACHINE_ID))
                    {
                        // Product, facility and POS machine ids are plain equality tests against a
                        // string parameter. A null value was turned into an empty string above.
                        whereClause.Append(joiner + "(" + DBSearchParameters[searchParameter.Key] + " =  " + parameterName + ") ");
                        parameters.Add(new SqlParameter(parameterName, parameterValue));
                    }
                    else if (searchParameter.Key.Equals(ReservationSummaryViewDTO.SearchByParameters.FACILITY_MAP_ID))
                    {
                        // Keeps the row only when its joined facility belongs to the given
                        // facility map. Rows with no facility (a null fac.FacilityId) never pass
                        // this test.
                        whereClause.Append(joiner + @" exists ( Select 1 
                                                                       from FacilityMapDetails fd 
                                                                      where fd.facilityId = fac.FacilityId 
                                                                        and " + DBSearchParameters[searchParameter.Key] + " =  " + parameterName + ") ");
                        parameters.Add(new SqlParameter(parameterName, parameterValue));
                    }
                    else if (searchParameter.Key.Equals(ReservationSummaryViewDTO.SearchByParameters.RESERVATION_STATUS))
                    {
                        // An exact match on one status. The list key below is for matching several
                        // statuses at once.
                        whereClause.Append(joiner + " " + DBSearchParameters[searchParameter.Key] + " = " + parameterName + " ");
                        parameters.Add(new SqlParameter(parameterName, parameterValue));
                    }
                    else if (searchParameter.Key.Equals(ReservationSummaryViewDTO.SearchByParameters.RESERVATION_STATUS_LIST))
                    {
                        // A null value becomes an empty string here, which splits into one empty
                        // element and so gives IN (''), matching only rows whose status is an
                        // empty string.
                        string[] statusList = parameterValue.Split(',');
                        List<string> statusParameterNames = new List<string>();
                        for (int i = 0; i < statusList.Length; i++)
                        {
                            string statusParameterName = parameterName + "_" + i.ToString();
                            statusParameterNames.Add(statusParameterName);
                            // Each element is trimmed of spaces and then of single quotes, so
                            // quoted and unquoted lists both work. Example: "'A', B" at count 0
                            // gives @searchParameter0_0 = A and @searchParameter0_1 = B.
                            parameters.Add(new SqlParameter(statusParameterName, statusList[i].Trim().Trim('\'')));
                        }
                        // Produces rr.BookingStatus in (@searchParameter0_0,@searchParameter0_1).
                        // The sub-names carry the suffix so they cannot clash with the next key's
                        // @searchParameter1.
                        whereClause.Append(joiner + " " + DBSearchParameters[searchParameter.Key] + " in (" + string.Join(",", statusParameterNames) + ") ");
                    }
                    else if (searchParameter.Key.Equals(ReservationSummaryViewDTO.SearchByParameters.RESERVATION_FROM_DATE))
                    {
                        // The date arrives as an invariant-culture string and is shifted to site
                        // time before the comparison. The shifted value is sent as a DateTime
                        // SqlParameter, so the session date format does not affect it.
                        DateTime searchFromDate = SiteContainerList.ToSiteDateTime(executionContext, Convert.ToDateTime(searchParameter.Value, CultureInfo.InvariantCulture));
                        whereClause.Append(joiner + @"  ( rr.FromDate >= " + parameterName + " )   ");
                        parameters.Add(new SqlParameter(parameterName, searchFromDate));
                    }
                    else if (searchParameter.Key.Equals(ReservationSummaryViewDTO.SearchByParameters.RESERVATION_TO_DATE))
                    {
                        // Also tests rr.FromDate, not rr.ToDate, so this keeps bookings that start
                        // before the given instant. Used together with the from-date key it
                        // selects bookings starting in the half-open range [from, to). A null
                        // value converts to DateTime.MinValue before the site conversion.
                        DateTime searchToDate = SiteContainerList.ToSiteDateTime(executionContext, Convert.ToDateTime(searchParameter.Value, CultureInfo.InvariantCulture));
                        whereClause.Append(joiner + @"  ( rr.FromDate < " + parameterName + "  )  ");
                        parameters.Add(new SqlParameter(parameterName, searchToDate));
                    }
                    else
                    {
                        // A substring match, with a NULL column treated as an empty string. Every
                        // key in the map has its own branch above, so this only applies to a key
                        // added to the map without one.
                        whereClause.Append(joiner + " ISNULL(" + DBSearchParameters[searchParameter.Key] + ",'') like N'%' + " + parameterName + " + N'%' ");
                        parameters.Add(new SqlParameter(parameterName, parameterValue));
                    }

                    // Incremented only after a clause and its parameters have been added, so names
                    // and values stay in step.
                    count++;
                }
                else
                {
                    log.Debug("Ends-GetReservationSummaryViewDTOList(searchParameters) Method by throwing manual exception" + "\"The query parameter does not exist \"" + searchParameter.Key + "\".");
                    // The exception names the key. It is thrown before any SQL is run.
                    throw new Exception("The query parameter does not exist " + searchParameter.Key);
                }
            }

            log.LogMethodExit(whereClause);
            return whereClause;
        }

        /// <summary>
        /// Returns the number of result rows of the count query, not the number of distinct
        /// bookings. A booking whose facility map holds three active facilities counts three times.
        /// This matches how many rows the list query pages over, so the result can be used to work
        /// out the page count.
        /// </summary>
        internal int GetReservationSummaryViewCount(ExecutionContext executionContext, List<KeyValuePair<ReservationSummaryViewDTO.SearchByParameters, string>> searchByParameterList)
        {
            log.LogMethodEntry(executionContext, searchByParameterList);
            int result = 0;
            List<SqlParameter> parameters = new List<SqlParameter>();
            string selectQuery = cmbSelectCountQry;
            if (searchByParameterList != null && searchByParameterList.Count > 0)
            {
                // Uses the same fragment builder as the list query, so the same keys and values
                // filter both in the same way.
                StringBuilder stringBuilder = BuildParameters(executionContext, searchByParameterList, parameters);
                if (searchByParameterList.Count > 0)
                {
                    selectQuery += stringBuilder;
                }
            }

            SqlParameter passParam = new SqlParameter("@PassPhrase", passPhrase);
            parameters.Add(passParam);
            // Fetches every matching row into memory and counts them on the client, with no paging
            // applied.
            DataTable datatable = dataAccessHandler.executeSelectQuery(selectQuery, parameters.ToArray(), sqlTransaction);
            result = datatable.Rows.Count;
            log.LogMethodExit(result);
            return result;
        }

        /// <summary>
        /// Returns a single DTO built from one result row. A NULL in the database reads as an empty
        /// string through ToString, and the IsNullOrEmpty checks turn it into -1 for ids and 0 for
        /// quantities, amounts and counts. Null dates become DateTime.MinValue. Text columns turn
        /// NULL into an empty string.
        /// </summary>
        private ReservationSummaryViewDTO GetReservationSummaryViewDTO(DataRow bookingDataRow)
        {
            log.LogMethodEntry(bookingDataRow);
            // The arguments are positional and must follow the ReservationSummaryViewDTO
            // constructor's parameter order exactly. Lookups such as "bookingId" and "TrxRemarks"
            // still find the columns aliased BookingId and trxRemarks, because DataRow column
            // lookup falls back to a case-insensitive match. hasWaivers arrives as 0 or 1, and
            // Convert.ToBoolean turns any non-zero number into true. A transaction with no
            // payments sums to NULL, which becomes 0 here.
            ReservationSummaryViewDTO reservationSummaryViewDto = new ReservationSummaryViewDTO(Convert.ToInt32(bookingDataRow["bookingId"]),
                                                               bookingDataRow["BookingName"].ToString(),
                                                               bookingDataRow["ReservationCode"].ToString(),
                                                               bookingDataRow["FromDate"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(bookingDataRow["FromDate"]),
                                                               bookingDataRow["ToDate"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(bookingDataRow["ToDate"]),
                                                               bookingDataRow["BookingStatus"].ToString(),
                                                               bookingDataRow["BookingRemarks"].ToString(),
                                                               string.IsNullOrEmpty(bookingDataRow["TransactionId"].ToString()) ? -1 : Convert.ToInt32(bookingDataRow["TransactionId"]),
                                                               bookingDataRow["TransactionNo"].ToString(),
                                                               bookingDataRow["TransactionDate"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(bookingDataRow["TransactionDate"]),
                                                               bookingDataRow["TransactionOTP"].ToString(),
                                                               bookingDataRow["TrxRemarks"].ToString(),
                                                               string.IsNullOrEmpty(bookingDataRow["BookingGuestQuantity"].ToString()) ? 0 : Convert.ToInt32(bookingDataRow["BookingGuestQuantity"]),
                                                               string.IsNullOrEmpty(bookingDataRow["CardId"].ToString()) ? -1 : Convert.ToInt32(bookingDataRow["CardId"]),
                                                               bookingDataRow["CardNumber"].ToString(),
                                                               string.IsNullOrEmpty(bookingDataRow["CustomerId"].ToString()) ? -1 : Convert.ToInt32(bookingDataRow["CustomerId"]),
                                                               bookingDataRow["CustomerName"].ToString(),
                                                               bookingDataRow["ContactNumber"].ToString(),
                                                               bookingDataRow["EmailId"].ToString(),
                                                               bookingDataRow["Address1"].ToString(),
                                                               bookingDataRow["City"].ToString(),
                                                               bookingDataRow["State"].ToString(),
                                                               bookingDataRow["Country"].ToString(),
                                                               string.IsNullOrEmpty(bookingDataRow["BookingProductId"].ToString()) ? -1 : Convert.ToInt32(bookingDataRow["BookingProductId"]),
                                                               bookingDataRow["BookingProductName"].ToString(),
                                                               bookingDataRow["BookingProductColorCode"].ToString(),
                                                               string.IsNullOrEmpty(bookingDataRow["FacilityId"].ToString()) ? -1 : Convert.ToInt32(bookingDataRow["FacilityId"]),
                                                               bookingDataRow["FacilityName"].ToString(),
                                                               string.IsNullOrEmpty(bookingDataRow["SiteId"].ToString()) ? -1 : Convert.ToInt32(bookingDataRow["SiteId"]),
                                                               string.IsNullOrEmpty(bookingDataRow["transactionAmount"].ToString()) ? 0 : Convert.ToDecimal(bookingDataRow["transactionAmount"]),
                                                               string.IsNullOrEmpty(bookingDataRow["transactionNetAmount"].ToString()) ? 0 : Convert.ToDecimal(bookingDataRow["transactionNetAmount"]),
                                                               string.IsNullOrEmpty(bookingDataRow["transactionPaidAmount"].ToString()) ? 0 : Convert.ToDecimal(bookingDataRow["transactionPaidAmount"]),
                                                               string.IsNullOrEmpty(bookingDataRow["waiverSignedCustomerCount"].ToString()) ? 0 : Convert.ToInt32(bookingDataRow["waiverSignedCustomerCount"]),
                                                               !string.IsNullOrEmpty(bookingDataRow["hasWaivers"].ToString()) ? Convert.ToBoolean(bookingDataRow["hasWaivers"]) : false);
            log.LogMethodExit(reservationSummaryViewDto);
            return reservationSummaryViewDto;
        }
    }
}
