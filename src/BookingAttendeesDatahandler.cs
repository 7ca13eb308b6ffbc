/*
 * Maps BookingAttendees rows to and from BookingAttendeeDTO objects. GetAllBookingAttendeeList
 * builds a filtered select from search pairs and turns each row into a DTO, replacing database
 * nulls with defaults. Save inserts or updates each DTO in a list. Both methods go through one
 * DataAccessHandler and the optional SqlTransaction given to the constructor, so a caller can run
 * reads and writes inside its own transaction. A negative Id marks a row not yet inserted, and -1
 * foreign keys are written as NULL and read back as -1; DTOs leave both methods with their changes
 * accepted.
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
    /// Reads and writes BookingAttendees rows.
    /// </summary>
    public class BookingAttendeesDatahandler
    {
        private static readonly logging.Logger log = new logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Passed to every query; null when the handler was built without a caller's transaction.
        /// </summary>
        private readonly SqlTransaction sqlTransaction;
        private readonly DataAccessHandler dataAccessHandler;
        /// <summary>
        /// The alias ba matters: every column in DBSearchParameters is qualified with it, so the
        /// appended WHERE clause depends on this name.
        /// </summary>
        private const string SELECT_QUERY = @"SELECT * FROM BookingAttendees ba ";

        /// <summary>
        /// Maps each search key to the column it filters; a key missing from this table makes
        /// GetAllBookingAttendeeList throw before any query runs.
        /// </summary>
        private static readonly Dictionary<BookingAttendeeDTO.SearchByParameters, string> DBSearchParameters = new Dictionary<BookingAttendeeDTO.SearchByParameters, string>
        {
            {BookingAttendeeDTO.SearchByParameters.TRX_ID, "ba.TrxId"},
            {BookingAttendeeDTO.SearchByParameters.SITE_ID, "ba.site_id"}
        };

        /// <summary>
        /// Constructor
        /// </summary>
        public BookingAttendeesDatahandler(SqlTransaction sqlTransaction = null)
        {
            log.LogMethodEntry(sqlTransaction);
            this.sqlTransaction = sqlTransaction;
            dataAccessHandler = new DataAccessHandler();
            log.LogMethodExit();
        }

        /// <summary>
        /// Returns the attendees that match the search parameters. A site id of -1 matches every
        /// site.
        /// </summary>
        public List<BookingAttendeeDTO> GetAllBookingAttendeeList(List<KeyValuePair<BookingAttendeeDTO.SearchByParameters, string>> searchParameters)
        {
            log.LogMethodEntry(searchParameters);
            List<SqlParameter> parameters = new List<SqlParameter>();
            // Starting with "1 = 1" lets every filter be appended with a leading " and ", whether
            // or not it is the first; with no filters the query returns every row.
            StringBuilder whereClause = new StringBuilder(" WHERE 1 = 1 ");
            // A null search list adds no filter, so every BookingAttendees row is returned.
            if (searchParameters != null)
            {
                foreach (KeyValuePair<BookingAttendeeDTO.SearchByParameters, string> searchParameter in searchParameters)
                {
                    if (DBSearchParameters.ContainsKey(searchParameter.Key) == false)
                    {
                        string message = "The query parameter does not exist " + searchParameter.Key;
                        log.LogMethodExit(null, "Throwing exception -" + message);
                        throw new Exception(message);
                    }
                    string parameterName = dataAccessHandler.GetParameterName(searchParameter.Key);
                    if (searchParameter.Key == BookingAttendeeDTO.SearchByParameters.SITE_ID)
                    {
                        // Example: SITE_ID "-1" makes the "or ... = -1" branch true for every row,
                        // so no site filter applies; "5" keeps only rows whose site_id is 5.
                        whereClause.Append(" and (" + DBSearchParameters[searchParameter.Key] + " = " + parameterName + " or " + parameterName + " = -1)");
                    }
                    else
                    {
                        whereClause.Append(" and " + DBSearchParameters[searchParameter.Key] + " = " + parameterName);
                    }
                    // Every value is converted to int, so a non-numeric string throws
                    // FormatException, and a null string converts to 0, which filters on 0.
                    parameters.Add(new SqlParameter(parameterName, Convert.ToInt32(searchParameter.Value)));
                }
            }
            DataTable dataTable = dataAccessHandler.executeSelectQuery(SELECT_QUERY + whereClause, parameters.ToArray(), sqlTransaction);
            List<BookingAttendeeDTO> result = new List<BookingAttendeeDTO>();
            foreach (DataRow dataRow in dataTable.Rows)
            {
                // NULL columns get defaults: -1 for the three ids, empty strings for text, null
                // for Age and DateofBirth, false for PartyHost and true for IsActive. Id is read
                // without a null check, so it must be present.
                BookingAttendeeDTO bookingAttendeeDTO = new BookingAttendeeDTO(Convert.ToInt32(dataRow["Id"]),
                    dataRow["BookingId"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["BookingId"]),
                    dataRow["Name"] == DBNull.Value ? string.Empty : Convert.ToString(dataRow["Name"]),
                    dataRow["Age"] == DBNull.Value ? (int?)null : Convert.ToInt32(dataRow["Age"]),
                    dataRow["Gender"] == DBNull.Value ? string.Empty : Convert.ToString(dataRow["Gender"]),
                    dataRow["SpecialRequest"] == DBNull.Value ? string.Empty : Convert.ToString(dataRow["SpecialRequest"]),
                    dataRow["PhoneNumber"] == DBNull.Value ? string.Empty : Convert.ToString(dataRow["PhoneNumber"]),
                    dataRow["Email"] == DBNull.Value ? string.Empty : Convert.ToString(dataRow["Email"]),
                    dataRow["PartyHost"] == DBNull.Value ? false : Convert.ToBoolean(dataRow["PartyHost"]),
                    dataRow["DateofBirth"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(dataRow["DateofBirth"]),
                    dataRow["IsActive"] == DBNull.Value ? true : Convert.ToBoolean(dataRow["IsActive"]),
                    dataRow["Remarks"] == DBNull.Value ? string.Empty : Convert.ToString(dataRow["Remarks"]),
                    dataRow["CustomerId"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["CustomerId"]),
                    dataRow["TrxId"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["TrxId"]));
                // Marks the freshly read DTO as matching its row, so only later edits by callers
                // count as changes.
                bookingAttendeeDTO.AcceptChanges();
                result.Add(bookingAttendeeDTO);
            }
            log.LogMethodExit(result);
            return result;
        }

        /// <summary>
        /// Inserts the new attendees and updates the others, then marks them all as saved
        /// </summary>
        public void Save(List<BookingAttendeeDTO> bookingAttendeeDTOList, string loginId, int siteId)
        {
            log.LogMethodEntry(bookingAttendeeDTOList, loginId, siteId);
            // The identity of the new row is returned by SCOPE_IDENTITY in the same batch and read
            // by executeScalar. CreatedBy and LastUpdatedBy both take loginId, and both dates come
            // from the server clock.
            string insertQuery = @"INSERT INTO BookingAttendees (BookingId, Name, Age, Gender, SpecialRequest, PhoneNumber, Email, PartyHost, DateofBirth,
                                               IsActive, Remarks, CustomerId, TrxId, site_id, CreatedBy, CreationDate, LastUpdatedBy, LastUpdateDate)
                                   VALUES (@BookingId, @Name, @Age, @Gender, @SpecialRequest, @PhoneNumber, @Email, @PartyHost, @DateofBirth,
                                           @IsActive, @Remarks, @CustomerId, @TrxId, @SiteId, @LoginId, GETDATE(), @LoginId, GETDATE());
                                   SELECT CAST(SCOPE_IDENTITY() AS int)";
            // site_id, CreatedBy and CreationDate are not touched by an update.
            string updateQuery = @"UPDATE BookingAttendees
                                      SET BookingId = @BookingId, Name = @Name, Age = @Age, Gender = @Gender, SpecialRequest = @SpecialRequest,
                                          PhoneNumber = @PhoneNumber, Email = @Email, PartyHost = @PartyHost, DateofBirth = @DateofBirth,
                                          IsActive = @IsActive, Remarks = @Remarks, CustomerId = @CustomerId, TrxId = @TrxId,
                                          LastUpdatedBy = @LoginId, LastUpdateDate = GETDATE()
                                    WHERE Id = @Id";
            // Every DTO in the list is written, whether or not IsChanged is set; a null list
            // throws NullReferenceException here.
            foreach (BookingAttendeeDTO dto in bookingAttendeeDTOList)
            {
                // Both queries share one parameter set: @Id is referenced only by the update and
                // @SiteId only by the insert.
                List<SqlParameter> parameters = new List<SqlParameter>();
                parameters.Add(new SqlParameter("@Id", dto.Id));
                // The -1 sentinel becomes NULL, the reverse of the read mapping. The (object) cast
                // gives both ternary branches a common type.
                parameters.Add(new SqlParameter("@BookingId", dto.BookingId == -1 ? (object)DBNull.Value : dto.BookingId));
                // Only null strings become NULL. A NULL Name read back as an empty string is
                // therefore written as '' on the next save.
                parameters.Add(new SqlParameter("@Name", (object)dto.Name ?? DBNull.Value));
                parameters.Add(new SqlParameter("@Age", (object)dto.Age ?? DBNull.Value));
                parameters.Add(new SqlParameter("@Gender", (object)dto.Gender ?? DBNull.Value));
                parameters.Add(new SqlParameter("@SpecialRequest", (object)dto.SpecialRequest ?? DBNull.Value));
                parameters.Add(new SqlParameter("@PhoneNumber", (object)dto.PhoneNumber ?? DBNull.Value));
                parameters.Add(new SqlParameter("@Email", (object)dto.Email ?? DBNull.Value));
                parameters.Add(new SqlParameter("@PartyHost", dto.PartyHost));
                parameters.Add(new SqlParameter("@DateofBirth", (object)dto.DateofBirth ?? DBNull.Value));
                parameters.Add(new SqlParameter("@IsActive", dto.IsActive));
                parameters.Add(new SqlParameter("@Remarks", (object)dto.Remarks ?? DBNull.Value));
                parameters.Add(new SqlParameter("@CustomerId", dto.CustomerId == -1 ? (object)DBNull.Value : dto.CustomerId));
                parameters.Add(new SqlParameter("@TrxId", dto.TrxId == -1 ? (object)DBNull.Value : dto.TrxId));
                // A siteId of -1 is stored as NULL in site_id.
                parameters.Add(new SqlParameter("@SiteId", siteId == -1 ? (object)DBNull.Value : siteId));
                parameters.Add(new SqlParameter("@LoginId", (object)loginId ?? DBNull.Value));
                // Example: a new DTO with Id -1 is inserted and gets the returned identity, say
                // 42; the next Save sees 42 and updates that row.
                if (dto.Id < 0)
                {
                    // Setting Id through the property marks the DTO as changed, so the
                    // AcceptChanges below is needed.
                    dto.Id = Convert.ToInt32(dataAccessHandler.executeScalar(insertQuery, parameters.ToArray(), sqlTransaction));
                }
                else
                {
                    dataAccessHandler.executeUpdateQuery(updateQuery, parameters.ToArray(), sqlTransaction);
                }
                // Runs after either branch, so a DTO leaves Save unflagged. For an inserted DTO
                // this depends on Id having become non-negative.
                dto.AcceptChanges();
            }
            log.LogMethodExit();
        }
    }
}
