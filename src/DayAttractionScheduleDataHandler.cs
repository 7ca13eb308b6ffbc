/*
 * Maps DayAttractionSchedule rows to DTOs and back through DataAccessHandler. Both read paths, a
 * filtered search and a lookup by id list, run SELECT_QUERY, which adds the schedule and play
 * names from left joins, and both hand the resulting table to the private row mapper. Insert and
 * update build the same parameter set with GetSQLParameters, and each runs a batch that writes the
 * row and selects it back so RefreshDayAttractionScheduleDTO can copy the new id and audit fields
 * onto the caller's DTO. Every statement runs in the transaction given to the constructor, or
 * outside one when that was null.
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
    /// Reads and writes DayAttractionSchedule rows.
    /// </summary>
    public class DayAttractionScheduleDataHandler
    {
        private static readonly logging.Logger log = new logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// May be null. It is passed to every query, so reads and writes made through one handler
        /// share the caller's transaction.
        /// </summary>
        private readonly SqlTransaction sqlTransaction;
        private readonly DataAccessHandler dataAccessHandler;

        /// <summary>
        /// The schedule and play names come from their own tables.
        /// </summary>
        private const string SELECT_QUERY = @"SELECT da.*, asch.ScheduleName as AttractionScheduleName, ap.PlayName as AttractionPlayName
                                                FROM DayAttractionSchedule da
                                                     left outer join AttractionSchedules asch on asch.AttractionScheduleId = da.AttractionScheduleId
                                                     left outer join AttractionPlays ap on ap.AttractionPlayId = da.AttractionPlayId ";

        /// <summary>
        /// Only keys in this map can be searched; any other key throws before a query runs. The
        /// values are column names qualified with the da alias of SELECT_QUERY and are written into
        /// the SQL text, while the search values themselves always go in as parameters.
        /// </summary>
        private static readonly Dictionary<DayAttractionScheduleDTO.SearchByParameters, string> DBSearchParameters = new Dictionary<DayAttractionScheduleDTO.SearchByParameters, string>
        {
            {DayAttractionScheduleDTO.SearchByParameters.DAY_ATTRACTION_SCHEDULE_ID, "da.DayAttractionScheduleId"},
            {DayAttractionScheduleDTO.SearchByParameters.ATTRACTION_SCHEDULE_ID, "da.AttractionScheduleId"},
            {DayAttractionScheduleDTO.SearchByParameters.FACILITY_MAP_ID, "da.FacilityMapId"},
            {DayAttractionScheduleDTO.SearchByParameters.SCHEDULE_DATE, "da.ScheduleDate"},
            {DayAttractionScheduleDTO.SearchByParameters.IS_ACTIVE, "da.IsActive"},
            {DayAttractionScheduleDTO.SearchByParameters.SITE_ID, "da.site_id"}
        };

        /// <summary>
        /// Constructor
        /// </summary>
        public DayAttractionScheduleDataHandler(SqlTransaction sqlTransaction = null)
        {
            log.LogMethodEntry(sqlTransaction);
            this.sqlTransaction = sqlTransaction;
            dataAccessHandler = new DataAccessHandler();
            log.LogMethodExit();
        }

        /// <summary>
        /// Returns the day attraction schedules that match the search parameters
        /// </summary>
        public List<DayAttractionScheduleDTO> GetDayAttractionScheduleDTOList(List<KeyValuePair<DayAttractionScheduleDTO.SearchByParameters, string>> searchParameters)
        {
            log.LogMethodEntry(searchParameters);
            List<SqlParameter> parameters = new List<SqlParameter>();
            // The always-true start lets each filter begin with " and". With a null or empty
            // search list the query returns every row.
            StringBuilder whereClause = new StringBuilder(" WHERE 1 = 1 ");
            if (searchParameters != null)
            {
                foreach (KeyValuePair<DayAttractionScheduleDTO.SearchByParameters, string> searchParameter in searchParameters)
                {
                    if (DBSearchParameters.ContainsKey(searchParameter.Key) == false)
                    {
                        string message = "The query parameter does not exist " + searchParameter.Key;
                        log.LogMethodExit(null, "Throwing exception -" + message);
                        throw new Exception(message);
                    }
                    string parameterName = dataAccessHandler.GetParameterName(searchParameter.Key);
                    // Each key picks how its value is parsed and compared; a value that can't be
                    // parsed for its key throws a FormatException before the query runs.
                    if (searchParameter.Key == DayAttractionScheduleDTO.SearchByParameters.SCHEDULE_DATE)
                    {
                        // Only the date parts are compared. A row whose ScheduleDate holds 10:15
                        // on a day matches a search value of 18:00 on that same day, because the
                        // column is cast to date and the value is cut to .Date.
                        whereClause.Append(" and Convert(date, " + DBSearchParameters[searchParameter.Key] + ") = " + parameterName);
                        parameters.Add(new SqlParameter(parameterName, Convert.ToDateTime(searchParameter.Value).Date));
                    }
                    else if (searchParameter.Key == DayAttractionScheduleDTO.SearchByParameters.IS_ACTIVE)
                    {
                        // A NULL IsActive counts as active. The value is true only for exactly "1"
                        // or "Y", so "0", "N" and also "y" all search for inactive rows.
                        whereClause.Append(" and ISNULL(" + DBSearchParameters[searchParameter.Key] + ", 1) = " + parameterName);
                        parameters.Add(new SqlParameter(parameterName, searchParameter.Value == "1" || searchParameter.Value == "Y"));
                    }
                    else
                    {
                        whereClause.Append(" and " + DBSearchParameters[searchParameter.Key] + " = " + parameterName);
                        // All remaining keys are integer ids, so a value such as "abc" throws
                        // here.
                        parameters.Add(new SqlParameter(parameterName, Convert.ToInt32(searchParameter.Value)));
                    }
                }
            }
            DataTable dataTable = dataAccessHandler.executeSelectQuery(SELECT_QUERY + whereClause, parameters.ToArray(), sqlTransaction);
            List<DayAttractionScheduleDTO> result = GetDayAttractionScheduleDTOList(dataTable);
            log.LogMethodExit(result);
            return result;
        }

        /// <summary>
        /// Returns the day attraction schedules with the given ids
        /// </summary>
        public List<DayAttractionScheduleDTO> GetDayAttractionScheduleDTOList(List<int> dayAttractionScheduleIdList)
        {
            log.LogMethodEntry(dayAttractionScheduleIdList);
            // The id list is a table-valued parameter aliased List. The comma joins it to the last
            // left join, and the WHERE keeps only the rows whose id is in the list; ids with no
            // row add nothing to the result.
            string query = SELECT_QUERY + @", @DayAttractionScheduleIdList List
                                           WHERE da.DayAttractionScheduleId = List.Id ";
            DataTable dataTable = dataAccessHandler.BatchSelect(query, "@DayAttractionScheduleIdList", dayAttractionScheduleIdList, null, sqlTransaction);
            List<DayAttractionScheduleDTO> result = GetDayAttractionScheduleDTOList(dataTable);
            log.LogMethodExit(result);
            return result;
        }

        /// <summary>
        /// Inserts the day attraction schedule and gives it its new id
        /// </summary>
        public DayAttractionScheduleDTO InsertDayAttractionSchedule(DayAttractionScheduleDTO dayAttractionScheduleDTO, string loginId, int siteId)
        {
            log.LogMethodEntry(dayAttractionScheduleDTO, loginId, siteId);
            // The INSERT and the SELECT by SCOPE_IDENTITY run in one batch, so the returned table
            // holds the new row with its identity value. CreatedBy and LastUpdatedBy both get the
            // login id, and both dates come from the database clock.
            string query = @"INSERT INTO DayAttractionSchedule (AttractionScheduleId, FacilityMapId, ScheduleDate, ScheduleDateTime, ScheduleToDateTime,
                                         ScheduleStatus, ExpiryTime, IsActive, Source, AttractionPlayId, Reason, Remarks, ApprovedBy, site_id,
                                         CreatedBy, CreationDate, LastUpdatedBy, LastUpdateDate)
                             VALUES (@AttractionScheduleId, @FacilityMapId, @ScheduleDate, @ScheduleDateTime, @ScheduleToDateTime,
                                     @ScheduleStatus, @ExpiryTime, @IsActive, @Source, @AttractionPlayId, @Reason, @Remarks, @ApprovedBy, @SiteId,
                                     @LoginId, GETDATE(), @LoginId, GETDATE());
                             SELECT * FROM DayAttractionSchedule WHERE DayAttractionScheduleId = SCOPE_IDENTITY()";
            List<SqlParameter> parameters = GetSQLParameters(dayAttractionScheduleDTO, loginId);
            // A siteId of -1 is stored as NULL.
            parameters.Add(new SqlParameter("@SiteId", siteId == -1 ? (object)DBNull.Value : siteId));
            DataTable dataTable = dataAccessHandler.executeSelectQuery(query, parameters.ToArray(), sqlTransaction);
            // Only the id and the audit fields are copied back; every other field keeps the value
            // the caller passed in.
            RefreshDayAttractionScheduleDTO(dayAttractionScheduleDTO, dataTable);
            log.LogMethodExit(dayAttractionScheduleDTO);
            return dayAttractionScheduleDTO;
        }

        /// <summary>
        /// Updates the day attraction schedule
        /// </summary>
        public DayAttractionScheduleDTO UpdateDayAttractionSchedule(DayAttractionScheduleDTO dayAttractionScheduleDTO, string loginId, int siteId)
        {
            log.LogMethodEntry(dayAttractionScheduleDTO, loginId, siteId);
            // site_id and the creation columns are not in the SET list, so a row keeps the site it
            // was inserted with. The siteId argument is only logged.
            string query = @"UPDATE DayAttractionSchedule
                                SET AttractionScheduleId = @AttractionScheduleId, FacilityMapId = @FacilityMapId, ScheduleDate = @ScheduleDate,
                                    ScheduleDateTime = @ScheduleDateTime, ScheduleToDateTime = @ScheduleToDateTime, ScheduleStatus = @ScheduleStatus,
                                    ExpiryTime = @ExpiryTime, IsActive = @IsActive, Source = @Source, AttractionPlayId = @AttractionPlayId,
                                    Reason = @Reason, Remarks = @Remarks, ApprovedBy = @ApprovedBy, LastUpdatedBy = @LoginId, LastUpdateDate = GETDATE()
                              WHERE DayAttractionScheduleId = @DayAttractionScheduleId;
                             SELECT * FROM DayAttractionSchedule WHERE DayAttractionScheduleId = @DayAttractionScheduleId";
            List<SqlParameter> parameters = GetSQLParameters(dayAttractionScheduleDTO, loginId);
            parameters.Add(new SqlParameter("@DayAttractionScheduleId", dayAttractionScheduleDTO.DayAttractionScheduleId));
            DataTable dataTable = dataAccessHandler.executeSelectQuery(query, parameters.ToArray(), sqlTransaction);
            RefreshDayAttractionScheduleDTO(dayAttractionScheduleDTO, dataTable);
            log.LogMethodExit(dayAttractionScheduleDTO);
            return dayAttractionScheduleDTO;
        }

        /// <summary>
        /// Shared by insert and update. Null reference fields are sent as DBNull, and an
        /// AttractionPlayId of -1 is sent as NULL. The ids, dates and IsActive are sent exactly as
        /// they are.
        /// </summary>
        private List<SqlParameter> GetSQLParameters(DayAttractionScheduleDTO dto, string loginId)
        {
            log.LogMethodEntry(dto, loginId);
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@AttractionScheduleId", dto.AttractionScheduleId));
            parameters.Add(new SqlParameter("@FacilityMapId", dto.FacilityMapId));
            parameters.Add(new SqlParameter("@ScheduleDate", dto.ScheduleDate));
            parameters.Add(new SqlParameter("@ScheduleDateTime", dto.ScheduleDateTime));
            parameters.Add(new SqlParameter("@ScheduleToDateTime", dto.ScheduleToDateTime));
            parameters.Add(new SqlParameter("@ScheduleStatus", (object)dto.ScheduleStatus ?? DBNull.Value));
            parameters.Add(new SqlParameter("@ExpiryTime", (object)dto.ExpiryTime ?? DBNull.Value));
            parameters.Add(new SqlParameter("@IsActive", dto.IsActive));
            parameters.Add(new SqlParameter("@Source", (object)dto.Source ?? DBNull.Value));
            parameters.Add(new SqlParameter("@AttractionPlayId", dto.AttractionPlayId == -1 ? (object)DBNull.Value : dto.AttractionPlayId));
            parameters.Add(new SqlParameter("@Reason", (object)dto.Reason ?? DBNull.Value));
            parameters.Add(new SqlParameter("@Remarks", (object)dto.Remarks ?? DBNull.Value));
            parameters.Add(new SqlParameter("@ApprovedBy", (object)dto.ApprovedBy ?? DBNull.Value));
            parameters.Add(new SqlParameter("@LoginId", (object)loginId ?? DBNull.Value));
            log.LogMethodExit(parameters);
            return parameters;
        }

        private void RefreshDayAttractionScheduleDTO(DayAttractionScheduleDTO dto, DataTable dataTable)
        {
            log.LogMethodEntry(dto, dataTable);
            // No row comes back when an update names an id that is not in the table; the DTO is
            // then returned unchanged, with its own id.
            if (dataTable.Rows.Count > 0)
            {
                DataRow dataRow = dataTable.Rows[0];
                dto.DayAttractionScheduleId = Convert.ToInt32(dataRow["DayAttractionScheduleId"]);
                dto.LastUpdatedBy = dataRow["LastUpdatedBy"] == DBNull.Value ? string.Empty : Convert.ToString(dataRow["LastUpdatedBy"]);
                dto.LastUpdateDate = dataRow["LastUpdateDate"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(dataRow["LastUpdateDate"]);
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Turns each row into a DTO, replacing NULL columns with defaults: -1 for ids, empty
        /// strings for text, an OPEN status, null expiry, active, and DateTime.MinValue for the
        /// update date.
        /// </summary>
        private List<DayAttractionScheduleDTO> GetDayAttractionScheduleDTOList(DataTable dataTable)
        {
            log.LogMethodEntry(dataTable);
            List<DayAttractionScheduleDTO> result = new List<DayAttractionScheduleDTO>();
            foreach (DataRow dataRow in dataTable.Rows)
            {
                // ScheduleDateTime is required; a NULL there makes Convert.ToDateTime throw. It is
                // also the fallback for the two columns that may be NULL: a missing end time
                // becomes the start time, and a missing ScheduleDate becomes the start's date.
                DateTime scheduleDateTime = Convert.ToDateTime(dataRow["ScheduleDateTime"]);
                DateTime scheduleToDateTime = dataRow["ScheduleToDateTime"] == DBNull.Value ? scheduleDateTime : Convert.ToDateTime(dataRow["ScheduleToDateTime"]);
                DayAttractionScheduleDTO dayAttractionScheduleDTO = new DayAttractionScheduleDTO(Convert.ToInt32(dataRow["DayAttractionScheduleId"]),
                    dataRow["AttractionScheduleId"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["AttractionScheduleId"]),
                    dataRow["FacilityMapId"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["FacilityMapId"]),
                    dataRow["ScheduleDate"] == DBNull.Value ? scheduleDateTime.Date : Convert.ToDateTime(dataRow["ScheduleDate"]),
                    scheduleDateTime,
                    dataRow["ScheduleStatus"] == DBNull.Value ? DayAttractionScheduleDTO.ScheduleStatusEnumToString(DayAttractionScheduleDTO.ScheduleStatusEnum.OPEN) : Convert.ToString(dataRow["ScheduleStatus"]),
                    dataRow["ExpiryTime"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(dataRow["ExpiryTime"]),
                    dataRow["IsActive"] == DBNull.Value ? true : Convert.ToBoolean(dataRow["IsActive"]),
                    dataRow["Source"] == DBNull.Value ? string.Empty : Convert.ToString(dataRow["Source"]),
                    false,
                    dataRow["LastUpdateDate"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(dataRow["LastUpdateDate"]),
                    dataRow["LastUpdatedBy"] == DBNull.Value ? string.Empty : Convert.ToString(dataRow["LastUpdatedBy"]),
                    dataRow["AttractionScheduleName"] == DBNull.Value ? string.Empty : Convert.ToString(dataRow["AttractionScheduleName"]),
                    scheduleToDateTime,
                    dataRow["AttractionPlayId"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["AttractionPlayId"]),
                    dataRow["AttractionPlayName"] == DBNull.Value ? string.Empty : Convert.ToString(dataRow["AttractionPlayName"]),
                    ToScheduleTime(scheduleDateTime),
                    ToScheduleTime(scheduleToDateTime),
                    dataRow["Remarks"] == DBNull.Value ? string.Empty : Convert.ToString(dataRow["Remarks"]),
                    dataRow["Reason"] == DBNull.Value ? string.Empty : Convert.ToString(dataRow["Reason"]),
                    dataRow["ApprovedBy"] == DBNull.Value ? string.Empty : Convert.ToString(dataRow["ApprovedBy"]));
                result.Add(dayAttractionScheduleDTO);
            }
            log.LogMethodExit(result);
            return result;
        }

        /// <summary>
        /// The time of day as the schedules keep it: the hour with the minutes as hundredths
        /// (14:30 is 14.30).
        /// </summary>
        private static decimal ToScheduleTime(DateTime dateTime)
        {
            log.LogMethodEntry(dateTime);
            // Minutes become hundredths, so 9:05 gives 9 + 5/100 = 9.05 and 23:59 gives 23.59.
            // Seconds are dropped, and the value never reaches .60 or more.
            decimal result = dateTime.Hour + dateTime.Minute / 100m;
            log.LogMethodExit(result);
            return result;
        }
    }
}
