/*
 * Reads, inserts and updates TrxReservationSchedule rows, and expires blocked ones, all through
 * one DataAccessHandler and an optional caller SqlTransaction kept for the handler's lifetime. A
 * search turns a list of key/value filters into a WHERE clause from a fixed key-to-column map,
 * runs the joined select and maps each row to a DTO. Insert and update share one parameter
 * builder, where -1 ids and null strings become database NULL. Each runs its statement and a
 * SELECT of the written row in one batch, then copies the server-set id, site and audit columns
 * back onto the caller's DTO. UnblockDay sets an expiry date on matching blocked rows instead of
 * deleting them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Meldavel.Core.Utilities;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Reads and writes TrxReservationSchedule rows.
    /// </summary>
    public class TransactionReservationScheduleDatahandler
    {
        private static readonly logging.Logger log = new logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Passed unchanged to every query this handler runs, so all of them share the caller's
        /// transaction; it stays null when the constructor gets none.
        /// </summary>
        private readonly SqlTransaction sqlTransaction;
        private readonly DataAccessHandler dataAccessHandler;

        /// <summary>
        /// Schedule, facility map and product names come from their own tables.
        /// </summary>
        private const string SELECT_QUERY = @"SELECT trs.*, asch.ScheduleName, fm.FacilityMapName, tl.product_id as TrxLineProductId,
                                                     (SELECT product_name from products where product_id = tl.product_id) as TrxLineProductName
                                                FROM TrxReservationSchedule trs
                                                     left outer join AttractionSchedules asch on asch.AttractionScheduleId = trs.SchedulesId
                                                     left outer join FacilityMap fm on fm.FacilityMapId = trs.FacilityMapId
                                                     left outer join trx_lines tl on tl.TrxId = trs.TrxId and tl.LineId = trs.LineId ";

        /// <summary>
        /// Only these four keys are accepted by the search; any other key throws. The columns carry
        /// the trs alias of SELECT_QUERY, so they are valid only when appended to that query.
        /// </summary>
        private static readonly Dictionary<TransactionReservationScheduleDTO.SearchByParameters, string> DBSearchParameters = new Dictionary<TransactionReservationScheduleDTO.SearchByParameters, string>
        {
            {TransactionReservationScheduleDTO.SearchByParameters.TRX_ID, "trs.TrxId"},
            {TransactionReservationScheduleDTO.SearchByParameters.LINE_ID, "trs.LineId"},
            {TransactionReservationScheduleDTO.SearchByParameters.IS_CANCELLED, "trs.Cancelled"},
            {TransactionReservationScheduleDTO.SearchByParameters.SITE_ID, "trs.site_id"}
        };

        /// <summary>
        /// Constructor
        /// </summary>
        public TransactionReservationScheduleDatahandler(SqlTransaction sqlTransaction = null)
        {
            log.LogMethodEntry(sqlTransaction);
            this.sqlTransaction = sqlTransaction;
            dataAccessHandler = new DataAccessHandler();
            log.LogMethodExit();
        }

        /// <summary>
        /// Returns the reservation schedules that match the search parameters. A site id of -1
        /// matches every site.
        /// </summary>
        public List<TransactionReservationScheduleDTO> GetTransactionReservationScheduleDTOList(List<KeyValuePair<TransactionReservationScheduleDTO.SearchByParameters, string>> searchParameters)
        {
            log.LogMethodEntry(searchParameters);
            List<SqlParameter> parameters = new List<SqlParameter>();
            // The always-true start lets every filter begin with " and " in any order; a null or
            // empty list leaves it alone and returns every row.
            StringBuilder whereClause = new StringBuilder(" WHERE 1 = 1 ");
            if (searchParameters != null)
            {
                foreach (KeyValuePair<TransactionReservationScheduleDTO.SearchByParameters, string> searchParameter in searchParameters)
                {
                    // An unmapped key throws before any SQL is built or run, so a bad filter never
                    // silently widens the result.
                    if (DBSearchParameters.ContainsKey(searchParameter.Key) == false)
                    {
                        string message = "The query parameter does not exist " + searchParameter.Key;
                        log.LogMethodExit(null, "Throwing exception -" + message);
                        throw new Exception(message);
                    }
                    string parameterName = dataAccessHandler.GetParameterName(searchParameter.Key);
                    if (searchParameter.Key == TransactionReservationScheduleDTO.SearchByParameters.IS_CANCELLED)
                    {
                        // A NULL Cancelled column counts as not cancelled. Only "1" or "Y" mean
                        // true; anything else, including "y" or "true", is false. For example, "N"
                        // matches rows whose Cancelled is 0 or NULL.
                        whereClause.Append(" and ISNULL(" + DBSearchParameters[searchParameter.Key] + ", 0) = " + parameterName);
                        parameters.Add(new SqlParameter(parameterName, searchParameter.Value == "1" || searchParameter.Value == "Y"));
                    }
                    else if (searchParameter.Key == TransactionReservationScheduleDTO.SearchByParameters.SITE_ID)
                    {
                        // -1 is the "any site" value: with "-1" the second test holds for every
                        // row, so the site filter drops out; any other value must equal site_id.
                        whereClause.Append(" and (" + DBSearchParameters[searchParameter.Key] + " = " + parameterName + " or " + parameterName + " = -1)");
                        parameters.Add(new SqlParameter(parameterName, Convert.ToInt32(searchParameter.Value)));
                    }
                    else
                    {
                        whereClause.Append(" and " + DBSearchParameters[searchParameter.Key] + " = " + parameterName);
                        // TRX_ID and LINE_ID values must be numeric strings; Convert.ToInt32
                        // throws on text such as "abc", and a null string becomes 0.
                        parameters.Add(new SqlParameter(parameterName, Convert.ToInt32(searchParameter.Value)));
                    }
                }
            }
            // The filter values travel only as SqlParameters; the text added to the query comes
            // from the fixed column map and the generated parameter names.
            DataTable dataTable = dataAccessHandler.executeSelectQuery(SELECT_QUERY + whereClause, parameters.ToArray(), sqlTransaction);
            List<TransactionReservationScheduleDTO> result = new List<TransactionReservationScheduleDTO>();
            foreach (DataRow dataRow in dataTable.Rows)
            {
                // Each row is mapped with the joined columns of SELECT_QUERY, which
                // GetTransactionReservationScheduleDTO needs.
                result.Add(GetTransactionReservationScheduleDTO(dataRow));
            }
            log.LogMethodExit(result);
            return result;
        }

        /// <summary>
        /// Inserts the reservation schedule and gives it its new id
        /// </summary>
        public TransactionReservationScheduleDTO InsertTransactionReservationSchedule(TransactionReservationScheduleDTO transactionReservationScheduleDTO, string loginId, int siteId)
        {
            log.LogMethodEntry(transactionReservationScheduleDTO, loginId, siteId);
            // The insert and the read-back run in one batch, so SCOPE_IDENTITY() returns the
            // identity this insert created and the returned table holds the stored row. @LoginId
            // fills both CreatedBy and LastUpdatedBy, and both dates take the server clock.
            string query = @"INSERT INTO TrxReservationSchedule (TrxId, LineId, GuestQuantity, SchedulesId, ScheduleFromDate, ScheduleToDate, Cancelled,
                                         CancelledBy, ExpiryDate, FacilityMapId, ScheduleStatus, BlockReason, BlockRemarks, ApprovedBy, site_id,
                                         CreatedBy, CreationDate, LastUpdatedBy, LastUpdateDate)
                             VALUES (@TrxId, @LineId, @GuestQuantity, @SchedulesId, @ScheduleFromDate, @ScheduleToDate, @Cancelled,
                                     @CancelledBy, @ExpiryDate, @FacilityMapId, @ScheduleStatus, @BlockReason, @BlockRemarks, @ApprovedBy, @SiteId,
                                     @LoginId, GETDATE(), @LoginId, GETDATE());
                             SELECT * FROM TrxReservationSchedule WHERE TrxReservationScheduleId = SCOPE_IDENTITY()";
            List<SqlParameter> parameters = GetSQLParameters(transactionReservationScheduleDTO, loginId);
            // The site comes from the argument, not the DTO, and -1 is stored as NULL. It is added
            // here because the update statement does not set site_id.
            parameters.Add(new SqlParameter("@SiteId", siteId == -1 ? (object)DBNull.Value : siteId));
            DataTable dataTable = dataAccessHandler.executeSelectQuery(query, parameters.ToArray(), sqlTransaction);
            // The same DTO object is filled with the new id, site and audit values and returned,
            // so the caller's reference already holds the id.
            RefreshTransactionReservationScheduleDTO(transactionReservationScheduleDTO, dataTable);
            log.LogMethodExit(transactionReservationScheduleDTO);
            return transactionReservationScheduleDTO;
        }

        /// <summary>
        /// Updates the reservation schedule
        /// </summary>
        public TransactionReservationScheduleDTO UpdateTransactionReservationSchedule(TransactionReservationScheduleDTO transactionReservationScheduleDTO, string loginId, int siteId)
        {
            log.LogMethodEntry(transactionReservationScheduleDTO, loginId, siteId);
            // site_id, CreatedBy and CreationDate are left as they were. If the id matches no row,
            // nothing is updated, the trailing SELECT returns no row and the DTO keeps its old
            // audit values.
            string query = @"UPDATE TrxReservationSchedule
                                SET TrxId = @TrxId, LineId = @LineId, GuestQuantity = @GuestQuantity, SchedulesId = @SchedulesId,
                                    ScheduleFromDate = @ScheduleFromDate, ScheduleToDate = @ScheduleToDate, Cancelled = @Cancelled,
                                    CancelledBy = @CancelledBy, ExpiryDate = @ExpiryDate, FacilityMapId = @FacilityMapId, ScheduleStatus = @ScheduleStatus,
                                    BlockReason = @BlockReason, BlockRemarks = @BlockRemarks, ApprovedBy = @ApprovedBy,
                                    LastUpdatedBy = @LoginId, LastUpdateDate = GETDATE()
                              WHERE TrxReservationScheduleId = @TrxReservationScheduleId;
                             SELECT * FROM TrxReservationSchedule WHERE TrxReservationScheduleId = @TrxReservationScheduleId";
            List<SqlParameter> parameters = GetSQLParameters(transactionReservationScheduleDTO, loginId);
            // The key parameter is added here rather than in GetSQLParameters because the insert
            // statement has no such placeholder.
            parameters.Add(new SqlParameter("@TrxReservationScheduleId", transactionReservationScheduleDTO.TrxReservationScheduleId));
            DataTable dataTable = dataAccessHandler.executeSelectQuery(query, parameters.ToArray(), sqlTransaction);
            RefreshTransactionReservationScheduleDTO(transactionReservationScheduleDTO, dataTable);
            log.LogMethodExit(transactionReservationScheduleDTO);
            return transactionReservationScheduleDTO;
        }

        /// <summary>
        /// Expires the live BLOCKED rows of the schedules of a facility map that lie within
        /// [dateFrom, dateTo]
        /// </summary>
        public int UnblockDay(List<int> scheduleIdList, int facilityMapId, DateTime dateFrom, DateTime dateTo, string loginId)
        {
            log.LogMethodEntry(scheduleIdList, facilityMapId, dateFrom, dateTo, loginId);
            // The ids are joined into one comma-separated string. The same "ScheduleId" prefix is
            // given to both in-clause helpers so the parameter names written into the SQL match
            // the parameters built below.
            string scheduleIds = string.Join(",", scheduleIdList);
            // Only live blocked slots are touched: not cancelled, status BLOCKED (a NULL status
            // counts as OPEN and is skipped), and expiry NULL or still in the future. The whole
            // slot must fall inside the window, so a 10:00–12:00 slot with dateTo 11:00 is left as
            // it is. Here Cancelled = 0 excludes NULL, unlike the search's ISNULL.
            string query = @"UPDATE TrxReservationSchedule
                                SET ExpiryDate = GETDATE(), LastUpdatedBy = @LoginId, LastUpdateDate = GETDATE()
                              WHERE SchedulesId IN (" + dataAccessHandler.GetInClauseParameterName("ScheduleId", scheduleIds) + @")
                                AND FacilityMapId = @FacilityMapId
                                AND ScheduleFromDate >= @DateFrom
                                AND ScheduleToDate <= @DateTo
                                AND Cancelled = 0
                                AND ISNULL(ScheduleStatus, 'OPEN') = 'BLOCKED'
                                AND ISNULL(ExpiryDate, getdate()+1) > getdate()";
            List<SqlParameter> parameters = dataAccessHandler.GetSqlParametersForInClause("ScheduleId", scheduleIds);
            parameters.Add(new SqlParameter("@FacilityMapId", facilityMapId));
            parameters.Add(new SqlParameter("@DateFrom", dateFrom));
            parameters.Add(new SqlParameter("@DateTo", dateTo));
            parameters.Add(new SqlParameter("@LoginId", (object)loginId ?? DBNull.Value));
            // The result is the number of rows that were expired, so 0 means no slot matched.
            int result = dataAccessHandler.executeUpdateQuery(query, parameters.ToArray(), sqlTransaction);
            log.LogMethodExit(result);
            return result;
        }

        private List<SqlParameter> GetSQLParameters(TransactionReservationScheduleDTO dto, string loginId)
        {
            log.LogMethodEntry(dto, loginId);
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@TrxId", dto.TrxId == -1 ? (object)DBNull.Value : dto.TrxId));
            parameters.Add(new SqlParameter("@LineId", dto.LineId == -1 ? (object)DBNull.Value : dto.LineId));
            parameters.Add(new SqlParameter("@GuestQuantity", dto.GuestQuantity));
            parameters.Add(new SqlParameter("@SchedulesId", dto.SchedulesId == -1 ? (object)DBNull.Value : dto.SchedulesId));
            parameters.Add(new SqlParameter("@ScheduleFromDate", dto.ScheduleFromDate));
            parameters.Add(new SqlParameter("@ScheduleToDate", dto.ScheduleToDate));
            parameters.Add(new SqlParameter("@Cancelled", dto.Cancelled));
            parameters.Add(new SqlParameter("@CancelledBy", (object)dto.CancelledBy ?? DBNull.Value));
            // Casting the nullable date to object gives null when it has no value, so the ?? turns
            // an empty expiry into DBNull.
            parameters.Add(new SqlParameter("@ExpiryDate", (object)dto.ExpiryDate ?? DBNull.Value));
            parameters.Add(new SqlParameter("@FacilityMapId", dto.FacilityMapId == -1 ? (object)DBNull.Value : dto.FacilityMapId));
            parameters.Add(new SqlParameter("@ScheduleStatus", (object)dto.ScheduleStatus ?? DBNull.Value));
            parameters.Add(new SqlParameter("@BlockReason", (object)dto.BlockReason ?? DBNull.Value));
            parameters.Add(new SqlParameter("@BlockRemarks", (object)dto.BlockRemarks ?? DBNull.Value));
            parameters.Add(new SqlParameter("@ApprovedBy", (object)dto.ApprovedBy ?? DBNull.Value));
            parameters.Add(new SqlParameter("@LoginId", (object)loginId ?? DBNull.Value));
            log.LogMethodExit(parameters);
            return parameters;
        }

        /// <summary>
        /// Copies only the columns the server sets or the handler controls: id, site and audit
        /// fields. With no returned row, the DTO is left untouched. The read-back is a plain SELECT
        /// * without joins, so the joined name columns are not available here.
        /// </summary>
        private void RefreshTransactionReservationScheduleDTO(TransactionReservationScheduleDTO dto, DataTable dataTable)
        {
            log.LogMethodEntry(dto, dataTable);
            if (dataTable.Rows.Count > 0)
            {
                DataRow dataRow = dataTable.Rows[0];
                dto.TrxReservationScheduleId = Convert.ToInt32(dataRow["TrxReservationScheduleId"]);
                // A NULL site maps back to -1, the reverse of the insert's -1-to-NULL rule.
                dto.SiteId = dataRow["site_id"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["site_id"]);
                dto.CreatedBy = dataRow["CreatedBy"] == DBNull.Value ? string.Empty : Convert.ToString(dataRow["CreatedBy"]);
                dto.CreationDate = dataRow["CreationDate"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(dataRow["CreationDate"]);
                dto.LastUpdatedBy = dataRow["LastUpdatedBy"] == DBNull.Value ? string.Empty : Convert.ToString(dataRow["LastUpdatedBy"]);
                dto.LastUpdateDate = dataRow["LastUpdateDate"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(dataRow["LastUpdateDate"]);
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Maps one row of SELECT_QUERY, so it needs the joined ScheduleName, FacilityMapName,
        /// TrxLineProductId and TrxLineProductName columns. NULL ids become -1, NULL strings become
        /// empty, and a NULL status becomes "OPEN", the same default UnblockDay's ISNULL uses. The
        /// two schedule dates have no NULL check, and Convert.ToDateTime throws on DBNull.
        /// </summary>
        private TransactionReservationScheduleDTO GetTransactionReservationScheduleDTO(DataRow dataRow)
        {
            log.LogMethodEntry(dataRow);
            TransactionReservationScheduleDTO dto = new TransactionReservationScheduleDTO(Convert.ToInt32(dataRow["TrxReservationScheduleId"]),
                dataRow["TrxId"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["TrxId"]),
                dataRow["LineId"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["LineId"]),
                dataRow["GuestQuantity"] == DBNull.Value ? 0 : Convert.ToInt32(dataRow["GuestQuantity"]),
                dataRow["SchedulesId"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["SchedulesId"]),
                dataRow["ScheduleName"] == DBNull.Value ? string.Empty : Convert.ToString(dataRow["ScheduleName"]),
                Convert.ToDateTime(dataRow["ScheduleFromDate"]),
                Convert.ToDateTime(dataRow["ScheduleToDate"]),
                dataRow["Cancelled"] == DBNull.Value ? false : Convert.ToBoolean(dataRow["Cancelled"]),
                dataRow["CancelledBy"] == DBNull.Value ? string.Empty : Convert.ToString(dataRow["CancelledBy"]),
                string.Empty,
                dataRow["CreatedBy"] == DBNull.Value ? string.Empty : Convert.ToString(dataRow["CreatedBy"]),
                dataRow["CreationDate"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(dataRow["CreationDate"]),
                dataRow["LastUpdatedBy"] == DBNull.Value ? string.Empty : Convert.ToString(dataRow["LastUpdatedBy"]),
                dataRow["LastUpdateDate"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(dataRow["LastUpdateDate"]),
                dataRow["site_id"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["site_id"]),
                false,
                -1,
                dataRow["TrxLineProductId"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["TrxLineProductId"]),
                dataRow["TrxLineProductName"] == DBNull.Value ? string.Empty : Convert.ToString(dataRow["TrxLineProductName"]),
                dataRow["FacilityMapId"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["FacilityMapId"]),
                dataRow["FacilityMapName"] == DBNull.Value ? string.Empty : Convert.ToString(dataRow["FacilityMapName"]),
                dataRow["ExpiryDate"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(dataRow["ExpiryDate"]),
                dataRow["ScheduleStatus"] == DBNull.Value ? "OPEN" : Convert.ToString(dataRow["ScheduleStatus"]),
                dataRow["BlockReason"] == DBNull.Value ? string.Empty : Convert.ToString(dataRow["BlockReason"]),
                dataRow["BlockRemarks"] == DBNull.Value ? string.Empty : Convert.ToString(dataRow["BlockRemarks"]),
                dataRow["ApprovedBy"] == DBNull.Value ? string.Empty : Convert.ToString(dataRow["ApprovedBy"]));
            dto.AcceptChanges();
            log.LogMethodExit(dto);
            return dto;
        }
    }
}
