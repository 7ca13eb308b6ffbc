/*
 * Moves rows of the TrxExternalAttributes table into TrxExternalAttributeDTO objects and back,
 * passing the SqlTransaction given at construction to every DataAccessHandler call. Reads come by
 * id, by a list of search pairs built into a WHERE clause of AND'ed equality tests, by a batch of
 * ids, or as the newest stored invoice hash. Insert and Update share GetSQLParameters, and each
 * statement is followed by a SELECT of the stored row, whose id and audit fields
 * RefreshTrxExternalAttributeDTO copies back into the caller's DTO. All row reading goes through
 * one converter that turns NULL ids into -1 and NULL IsActive into true, then resets the DTO's
 * change tracking.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using Meldavel.Core.Utilities;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Reads and writes the external attributes of transaction headers (table TrxExternalAttributes).
    /// </summary>
    internal class TrxExternalAttributeDataHandler
    {
        private static readonly Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private readonly DataAccessHandler dataAccessHandler;
        /// <summary>
        /// Handed to every query; nothing in this class commits, rolls back or disposes it, so its
        /// owner decides the outcome of all writes made here.
        /// </summary>
        private readonly SqlTransaction sqlTransaction;
        /// <summary>
        /// The trailing space and the alias tea let callers append a WHERE or JOIN clause that
        /// names tea columns directly.
        /// </summary>
        private const string SELECT_QUERY = @"SELECT * FROM TrxExternalAttributes AS tea ";

        /// <summary>
        /// Maps each search key to the column it filters on.
        /// </summary>
        private static readonly Dictionary<TrxExternalAttributeDTO.SearchByParameters, string> DBSearchParameters = new Dictionary<TrxExternalAttributeDTO.SearchByParameters, string>
        {
            { TrxExternalAttributeDTO.SearchByParameters.EXTERNAL_TRANSACTION_ID, "tea.ExternalTrxId" },
            { TrxExternalAttributeDTO.SearchByParameters.TRANSACTION_ID, "tea.TrxId" },
            { TrxExternalAttributeDTO.SearchByParameters.TRANSACTION_NUMBER, "tea.ExternalTransactionNumber" },
            { TrxExternalAttributeDTO.SearchByParameters.IS_ACTIVE, "tea.IsActive" },
            { TrxExternalAttributeDTO.SearchByParameters.SITE_ID, "tea.site_id" },
            { TrxExternalAttributeDTO.SearchByParameters.MASTER_ENTITY_ID, "tea.MasterEntityId" }
        };

        /// <summary>
        /// Parameterized constructor of TrxExternalAttributeDataHandler.
        /// </summary>
        internal TrxExternalAttributeDataHandler(SqlTransaction sqlTransaction)
        {
            log.LogMethodEntry(sqlTransaction);
            dataAccessHandler = new DataAccessHandler();
            this.sqlTransaction = sqlTransaction;
            log.LogMethodExit();
        }

        /// <summary>
        /// Returns the record with the given id, or null when there is none.
        /// </summary>
        internal TrxExternalAttributeDTO GetTrxExternalAttributeDTO(int trxExternalAttributeId)
        {
            log.LogMethodEntry(trxExternalAttributeId);
            TrxExternalAttributeDTO result = null;
            string query = SELECT_QUERY + " WHERE tea.TrxExternalAttributeId = @TrxExternalAttributeId";
            SqlParameter[] parameters = new SqlParameter[] { new SqlParameter("@TrxExternalAttributeId", trxExternalAttributeId) };
            DataTable dataTable = dataAccessHandler.executeSelectQuery(query, parameters, sqlTransaction);
            // Only the first row is read; an id with no row gives an empty table and so a null
            // result.
            if (dataTable.Rows.Count > 0)
            {
                result = GetTrxExternalAttributeDTO(dataTable.Rows[0]);
            }
            log.LogMethodExit(result);
            return result;
        }

        /// <summary>
        /// Returns the records matching all the search parameters.
        /// </summary>
        internal List<TrxExternalAttributeDTO> GetTrxExternalAttributeDTOList(List<KeyValuePair<TrxExternalAttributeDTO.SearchByParameters, string>> searchParameters)
        {
            log.LogMethodEntry(searchParameters);
            List<SqlParameter> parameters = new List<SqlParameter>();
            StringBuilder query = new StringBuilder(SELECT_QUERY);
            // A null or empty list leaves the query as SELECT_QUERY with no WHERE, so every row of
            // the table is returned.
            if (searchParameters != null && searchParameters.Any())
            {
                // The first condition gets WHERE and each later one AND; for example
                // TRANSACTION_ID then IS_ACTIVE gives "WHERE tea.TrxId = <name> AND
                // ISNULL(tea.IsActive, 1) = <name>".
                string joiner = " WHERE ";
                foreach (KeyValuePair<TrxExternalAttributeDTO.SearchByParameters, string> searchParameter in searchParameters)
                {
                    string parameterName = dataAccessHandler.GetParameterName(searchParameter.Key);
                    if (searchParameter.Key == TrxExternalAttributeDTO.SearchByParameters.IS_ACTIVE)
                    {
                        // "1" asks for active records, any other value for inactive ones.
                        query.Append(joiner + "ISNULL(" + DBSearchParameters[searchParameter.Key] + ", 1) = " + parameterName);
                        // ISNULL counts a NULL IsActive as active, matching the row converter's
                        // default of true; only the exact string "1" becomes true, so "true" or
                        // "True" selects inactive records.
                        parameters.Add(new SqlParameter(parameterName, searchParameter.Value == "1"));
                    }
                    else
                    {
                        // The key must be one of the six mapped in DBSearchParameters, or the
                        // dictionary lookup throws KeyNotFoundException.
                        query.Append(joiner + DBSearchParameters[searchParameter.Key] + " = " + parameterName);
                        // A null value is compared as an empty string, not as NULL, so it never
                        // matches a row whose column is NULL.
                        parameters.Add(new SqlParameter(parameterName, searchParameter.Value ?? string.Empty));
                    }
                    joiner = " AND ";
                }
            }
            DataTable dataTable = dataAccessHandler.executeSelectQuery(query.ToString(), parameters.ToArray(), sqlTransaction);
            // Shares the DataTable overload of this name, so the result is an empty list rather
            // than null when nothing matches.
            List<TrxExternalAttributeDTO> result = GetTrxExternalAttributeDTOList(dataTable);
            log.LogMethodExit(result);
            return result;
        }

        /// <summary>
        /// Returns the records with the given ids; only active ones when activeRecords is true.
        /// </summary>
        internal List<TrxExternalAttributeDTO> GetTrxExternalAttributeDTOList(List<int> trxExternalAttributeIdList, bool activeRecords)
        {
            log.LogMethodEntry(trxExternalAttributeIdList, activeRecords);
            // The id list is joined on its Id column under the name @TrxExternalAttributeIdList,
            // handed to BatchSelect; ids without a row simply drop out, and duplicates in the list
            // can repeat rows.
            string query = SELECT_QUERY + @" INNER JOIN @TrxExternalAttributeIdList List ON tea.TrxExternalAttributeId = List.Id
                                             WHERE (@ActiveRecords = 0 OR ISNULL(tea.IsActive, 1) = 1)";
            // With activeRecords false the first test is true and no filter applies; with true, a
            // row passes when IsActive is 1 or NULL.
            SqlParameter[] parameters = new SqlParameter[] { new SqlParameter("@ActiveRecords", activeRecords) };
            DataTable dataTable = dataAccessHandler.BatchSelect(query, "@TrxExternalAttributeIdList", trxExternalAttributeIdList, parameters, sqlTransaction);
            List<TrxExternalAttributeDTO> result = GetTrxExternalAttributeDTOList(dataTable);
            log.LogMethodExit(result);
            return result;
        }

        /// <summary>
        /// Returns the invoice hash of the last stored record that has one, or null when none has.
        /// </summary>
        internal string GetLastTransactionInvoiceHash()
        {
            log.LogMethodEntry();
            // Ordering by the identity column descending picks the row with the highest id among
            // those with a hash, not the newest by date.
            string query = @"SELECT TOP 1 tea.InvoiceHash
                               FROM TrxExternalAttributes AS tea
                              WHERE tea.InvoiceHash IS NOT NULL
                              ORDER BY tea.TrxExternalAttributeId DESC";
            object value = dataAccessHandler.executeScalar(query, null, sqlTransaction);
            // Both a null and a DBNull result become null, so an empty table and a stored NULL
            // look the same to the caller.
            string result = (value == null || value == DBNull.Value) ? null : Convert.ToString(value);
            log.LogMethodExit(result);
            return result;
        }

        /// <summary>
        /// Inserts the record and returns it with its new id and audit fields.
        /// </summary>
        internal TrxExternalAttributeDTO Insert(TrxExternalAttributeDTO trxExternalAttributeDTO, string loginId, int siteId)
        {
            log.LogMethodEntry(trxExternalAttributeDTO, loginId, siteId);
            // CreatedBy and LastUpdatedBy both take loginId, the dates come from the server clock,
            // the Guid from NEWID, and the closing SELECT with SCOPE_IDENTITY returns the new row
            // in the same batch.
            string query = @"INSERT INTO TrxExternalAttributes
                                    (TrxId, ExternalTrxId, ExternalTransactionNumber, ExternalReservationCode, QRString, QRImage,
                                     InvoiceHash, PreviousNoteHash, AuthorizedDate, IsActive, CreatedBy, CreationDate, LastUpdatedBy,
                                     LastUpdateDate, Guid, site_id, MasterEntityId)
                             VALUES (@TrxId, @ExternalTrxId, @ExternalTransactionNumber, @ExternalReservationCode, @QRString, @QRImage,
                                     @InvoiceHash, @PreviousNoteHash, @AuthorizedDate, @IsActive, @LastUpdatedBy, GETDATE(), @LastUpdatedBy,
                                     GETDATE(), NEWID(), @SiteId, @MasterEntityId);
                             SELECT * FROM TrxExternalAttributes WHERE TrxExternalAttributeId = SCOPE_IDENTITY();";
            // executeSelectQuery is used for a write because the batch ends with a SELECT whose
            // row is needed for the refresh.
            DataTable dataTable = dataAccessHandler.executeSelectQuery(query, GetSQLParameters(trxExternalAttributeDTO, loginId, siteId).ToArray(), sqlTransaction);
            // The passed DTO is changed in place and the same object is returned.
            RefreshTrxExternalAttributeDTO(trxExternalAttributeDTO, dataTable);
            log.LogMethodExit(trxExternalAttributeDTO);
            return trxExternalAttributeDTO;
        }

        /// <summary>
        /// Updates the record and returns it with its audit fields as stored.
        /// </summary>
        internal TrxExternalAttributeDTO Update(TrxExternalAttributeDTO trxExternalAttributeDTO, string loginId, int siteId)
        {
            log.LogMethodEntry(trxExternalAttributeDTO, loginId, siteId);
            // CreatedBy, CreationDate, Guid and site_id are not in the SET list, so an update
            // never changes them; siteId only reaches the parameter list.
            string query = @"UPDATE TrxExternalAttributes
                                SET TrxId = @TrxId,
                                    ExternalTrxId = @ExternalTrxId,
                                    ExternalTransactionNumber = @ExternalTransactionNumber,
                                    ExternalReservationCode = @ExternalReservationCode,
                                    QRString = @QRString,
                                    QRImage = @QRImage,
                                    InvoiceHash = @InvoiceHash,
                                    PreviousNoteHash = @PreviousNoteHash,
                                    AuthorizedDate = @AuthorizedDate,
                                    IsActive = @IsActive,
                                    MasterEntityId = @MasterEntityId,
                                    LastUpdatedBy = @LastUpdatedBy,
                                    LastUpdateDate = GETDATE()
                              WHERE TrxExternalAttributeId = @TrxExternalAttributeId;
                             SELECT * FROM TrxExternalAttributes WHERE TrxExternalAttributeId = @TrxExternalAttributeId;";
            // When no row has this id the UPDATE touches nothing, the SELECT returns no row, and
            // the DTO comes back unchanged without an error.
            DataTable dataTable = dataAccessHandler.executeSelectQuery(query, GetSQLParameters(trxExternalAttributeDTO, loginId, siteId).ToArray(), sqlTransaction);
            RefreshTrxExternalAttributeDTO(trxExternalAttributeDTO, dataTable);
            log.LogMethodExit(trxExternalAttributeDTO);
            return trxExternalAttributeDTO;
        }

        /// <summary>
        /// Builds the parameters of insert and update; ids of -1 are stored as NULL.
        /// </summary>
        private List<SqlParameter> GetSQLParameters(TrxExternalAttributeDTO trxExternalAttributeDTO, string loginId, int siteId)
        {
            log.LogMethodEntry(trxExternalAttributeDTO, loginId, siteId);
            List<SqlParameter> parameters = new List<SqlParameter>();
            // Passed unchanged, even -1; only the UPDATE's WHERE and SELECT read it.
            parameters.Add(new SqlParameter("@TrxExternalAttributeId", trxExternalAttributeDTO.TrxExternalAttributeId));
            // Foreign ids go through IdOrNull so the -1 meaning no value is stored as NULL rather
            // than as a number.
            parameters.Add(new SqlParameter("@TrxId", IdOrNull(trxExternalAttributeDTO.TransactionId)));
            parameters.Add(new SqlParameter("@ExternalTrxId", IdOrNull(trxExternalAttributeDTO.ExternalTrxId)));
            parameters.Add(new SqlParameter("@ExternalTransactionNumber", trxExternalAttributeDTO.ExternalTransactionNumber));
            parameters.Add(new SqlParameter("@ExternalReservationCode", trxExternalAttributeDTO.ExternalReservationCode));
            parameters.Add(new SqlParameter("@QRString", trxExternalAttributeDTO.QRString));
            parameters.Add(new SqlParameter("@QRImage", trxExternalAttributeDTO.QRImage));
            parameters.Add(new SqlParameter("@InvoiceHash", trxExternalAttributeDTO.InvoiceHash));
            parameters.Add(new SqlParameter("@PreviousNoteHash", trxExternalAttributeDTO.PreviousNoteHash));
            parameters.Add(new SqlParameter("@AuthorizedDate", trxExternalAttributeDTO.AuthorizedDate));
            parameters.Add(new SqlParameter("@IsActive", trxExternalAttributeDTO.IsActive));
            parameters.Add(new SqlParameter("@MasterEntityId", IdOrNull(trxExternalAttributeDTO.MasterEntityId)));
            parameters.Add(new SqlParameter("@LastUpdatedBy", loginId));
            // A negative siteId stores a NULL site_id on insert.
            parameters.Add(new SqlParameter("@SiteId", IdOrNull(siteId)));
            log.LogMethodExit(parameters);
            return parameters;
        }

        /// <summary>
        /// Returns the id, or DBNull for an id of -1 or below.
        /// </summary>
        private static object IdOrNull(int id)
        {
            log.LogMethodEntry(id);
            // Any negative id, not only -1, becomes DBNull; for example -1 and -5 give DBNull,
            // while 0 and 12 are kept.
            object result = id < 0 ? (object)DBNull.Value : id;
            log.LogMethodExit(result);
            return result;
        }

        /// <summary>
        /// Copies the id and the audit fields of the stored row into the DTO.
        /// </summary>
        private void RefreshTrxExternalAttributeDTO(TrxExternalAttributeDTO trxExternalAttributeDTO, DataTable dataTable)
        {
            log.LogMethodEntry(trxExternalAttributeDTO, dataTable);
            // An empty table leaves every field of the DTO as the caller set it.
            if (dataTable.Rows.Count > 0)
            {
                TrxExternalAttributeDTO stored = GetTrxExternalAttributeDTO(dataTable.Rows[0]);
                // Only the id and server-set audit fields are copied; the business fields keep the
                // caller's values, which the statement just wrote.
                trxExternalAttributeDTO.TrxExternalAttributeId = stored.TrxExternalAttributeId;
                trxExternalAttributeDTO.CreatedBy = stored.CreatedBy;
                trxExternalAttributeDTO.CreationDate = stored.CreationDate;
                trxExternalAttributeDTO.LastUpdatedBy = stored.LastUpdatedBy;
                trxExternalAttributeDTO.LastUpdatedDate = stored.LastUpdatedDate;
                trxExternalAttributeDTO.Guid = stored.Guid;
                trxExternalAttributeDTO.SiteId = stored.SiteId;
                trxExternalAttributeDTO.SynchStatus = stored.SynchStatus;
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Builds the DTOs of all rows.
        /// </summary>
        private List<TrxExternalAttributeDTO> GetTrxExternalAttributeDTOList(DataTable dataTable)
        {
            log.LogMethodEntry(dataTable);
            List<TrxExternalAttributeDTO> result = new List<TrxExternalAttributeDTO>();
            // An empty table yields an empty list, never null.
            foreach (DataRow dataRow in dataTable.Rows)
            {
                result.Add(GetTrxExternalAttributeDTO(dataRow));
            }
            log.LogMethodExit(result);
            return result;
        }

        /// <summary>
        /// Builds the DTO of one row; NULL ids become -1 and a NULL AuthorizedDate stays null.
        /// </summary>
        private TrxExternalAttributeDTO GetTrxExternalAttributeDTO(DataRow dataRow)
        {
            log.LogMethodEntry(dataRow);
            // The constructor takes QRImage and PreviousNoteHash after IsActive, not in table
            // order, so any new argument must keep these positions; a NULL IsActive becomes true,
            // agreeing with the ISNULL filters above.
            TrxExternalAttributeDTO trxExternalAttributeDTO = new TrxExternalAttributeDTO(Convert.ToInt32(dataRow["TrxExternalAttributeId"]),
                                                    dataRow["TrxId"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["TrxId"]),
                                                    dataRow["ExternalTrxId"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["ExternalTrxId"]),
                                                    dataRow["ExternalTransactionNumber"] == DBNull.Value ? null : Convert.ToString(dataRow["ExternalTransactionNumber"]),
                                                    dataRow["ExternalReservationCode"] == DBNull.Value ? null : Convert.ToString(dataRow["ExternalReservationCode"]),
                                                    dataRow["QRString"] == DBNull.Value ? null : Convert.ToString(dataRow["QRString"]),
                                                    dataRow["InvoiceHash"] == DBNull.Value ? null : Convert.ToString(dataRow["InvoiceHash"]),
                                                    dataRow["AuthorizedDate"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(dataRow["AuthorizedDate"]),
                                                    dataRow["IsActive"] == DBNull.Value ? true : Convert.ToBoolean(dataRow["IsActive"]),
                                                    dataRow["QRImage"] == DBNull.Value ? null : Convert.ToString(dataRow["QRImage"]),
                                                    dataRow["PreviousNoteHash"] == DBNull.Value ? null : Convert.ToString(dataRow["PreviousNoteHash"]));
            // The audit fields are set through properties that leave IsChanged alone.
            trxExternalAttributeDTO.CreatedBy = dataRow["CreatedBy"] == DBNull.Value ? null : Convert.ToString(dataRow["CreatedBy"]);
            // NULL dates become DateTime.MinValue rather than a nullable value.
            trxExternalAttributeDTO.CreationDate = dataRow["CreationDate"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(dataRow["CreationDate"]);
            trxExternalAttributeDTO.LastUpdatedBy = dataRow["LastUpdatedBy"] == DBNull.Value ? null : Convert.ToString(dataRow["LastUpdatedBy"]);
            trxExternalAttributeDTO.LastUpdatedDate = dataRow["LastUpdateDate"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(dataRow["LastUpdateDate"]);
            trxExternalAttributeDTO.SiteId = dataRow["site_id"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["site_id"]);
            // A NULL SynchStatus reads as false.
            trxExternalAttributeDTO.SynchStatus = dataRow["SynchStatus"] != DBNull.Value && Convert.ToBoolean(dataRow["SynchStatus"]);
            trxExternalAttributeDTO.Guid = dataRow["Guid"] == DBNull.Value ? null : Convert.ToString(dataRow["Guid"]);
            trxExternalAttributeDTO.MasterEntityId = dataRow["MasterEntityId"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["MasterEntityId"]);
            // Called after every assignment, so a DTO just read from the table starts with no
            // pending change.
            trxExternalAttributeDTO.AcceptChanges();
            log.LogMethodExit(trxExternalAttributeDTO);
            return trxExternalAttributeDTO;
        }
    }
}
