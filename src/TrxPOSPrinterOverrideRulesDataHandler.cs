/*
 * Loads and stores rows of TrxPOSPrinterOverrideRules, and looks up Sequences and PrintTemplate
 * ids by guid. Every query goes through one DataAccessHandler and the optional SqlTransaction
 * fixed at construction. Reads build a filtered SELECT, then map each DataRow to a DTO through
 * GetTrxPOSPrinterOverrideRulesDTO, which turns NULL ids into -1. Insert and Update share
 * GetSqlParameters, which does the reverse and turns -1 ids into NULL, so the -1 convention
 * round-trips between the DTO and the table. Insert writes the new identity back onto the DTO it
 * was given.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.POS;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Reads and writes the POS printer override rules of transactions (table TrxPOSPrinterOverrideRules)
    /// </summary>
    internal class TrxPOSPrinterOverrideRulesDataHandler
    {
        private static readonly Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private readonly DataAccessHandler dataAccessHandler;
        /// <summary>
        /// Fixed at construction and passed to every query, so all calls on one handler share the
        /// same transaction, or all pass null.
        /// </summary>
        private readonly SqlTransaction sqlTransaction;
        /// <summary>
        /// The alias tpor is what the column names in DBSearchParameters and the ORDER BY refer to,
        /// so renaming it means changing them too.
        /// </summary>
        private const string SELECT_QUERY = @"SELECT * FROM TrxPOSPrinterOverrideRules AS tpor ";

        /// <summary>
        /// Maps each search key to the column it filters on
        /// </summary>
        private static readonly Dictionary<TrxPOSPrinterOverrideRulesDTO.SearchByParameters, string> DBSearchParameters = new Dictionary<TrxPOSPrinterOverrideRulesDTO.SearchByParameters, string>
        {
            { TrxPOSPrinterOverrideRulesDTO.SearchByParameters.TRANSACTION_ID, "tpor.TrxId" }
        };

        /// <summary>
        /// Parameterized constructor
        /// </summary>
        internal TrxPOSPrinterOverrideRulesDataHandler(SqlTransaction sqlTransaction = null)
        {
            log.LogMethodEntry(sqlTransaction);
            dataAccessHandler = new DataAccessHandler();
            this.sqlTransaction = sqlTransaction;
            log.LogMethodExit();
        }

        /// <summary>
        /// Returns the rules matching all the search parameters, in the order they were saved
        /// </summary>
        internal List<TrxPOSPrinterOverrideRulesDTO> GetTrxPOSPrinterOverrideRulesDTOList(List<KeyValuePair<TrxPOSPrinterOverrideRulesDTO.SearchByParameters, string>> searchParameters)
        {
            log.LogMethodEntry(searchParameters);
            List<SqlParameter> parameters = new List<SqlParameter>();
            StringBuilder query = new StringBuilder(SELECT_QUERY);
            // A null or empty list yields the bare SELECT with only the ORDER BY, which returns
            // every row in the table.
            if (searchParameters != null && searchParameters.Any())
            {
                // The first filter is prefixed with WHERE and each later one with AND, so all
                // filters must match; two entries give WHERE a = @x AND b = @y.
                string joiner = " WHERE ";
                foreach (KeyValuePair<TrxPOSPrinterOverrideRulesDTO.SearchByParameters, string> searchParameter in searchParameters)
                {
                    string parameterName = dataAccessHandler.GetParameterName(searchParameter.Key);
                    // A key missing from DBSearchParameters makes the indexer throw
                    // KeyNotFoundException; only TRANSACTION_ID is mapped.
                    query.Append(joiner + DBSearchParameters[searchParameter.Key] + " = " + parameterName);
                    // Every value is converted to int, so a non-numeric value such as "abc" throws
                    // FormatException before the query runs. The value reaches SQL only as a
                    // parameter, never in the query text.
                    parameters.Add(new SqlParameter(parameterName, Convert.ToInt32(searchParameter.Value)));
                    joiner = " AND ";
                }
            }
            // Sorting by the identity key means repeated reads return the rows in the same order.
            query.Append(" ORDER BY tpor.TrxPOSPrinterOverrideRuleId");
            DataTable dataTable = dataAccessHandler.executeSelectQuery(query.ToString(), parameters.ToArray(), sqlTransaction);
            List<TrxPOSPrinterOverrideRulesDTO> result = new List<TrxPOSPrinterOverrideRulesDTO>();
            foreach (DataRow dataRow in dataTable.Rows)
            {
                result.Add(GetTrxPOSPrinterOverrideRulesDTO(dataRow));
            }
            log.LogMethodExit(result);
            return result;
        }

        /// <summary>
        /// Inserts the rule and returns it with the id the database gave it
        /// </summary>
        internal TrxPOSPrinterOverrideRulesDTO Insert(TrxPOSPrinterOverrideRulesDTO trxPOSPrinterOverrideRulesDTO, string loginId, int siteId)
        {
            log.LogMethodEntry(trxPOSPrinterOverrideRulesDTO, loginId, siteId);
            // CreatedBy and LastUpdatedBy both take @LoginId, and both dates come from the
            // server's GETDATE(), not from the DTO.
            string query = @"INSERT INTO TrxPOSPrinterOverrideRules
                                    (TrxId, POSPrinterId, POSPrinterOverrideRuleId, POSPrinterOverrideOptionId, OptionItemCode,
                                     ItemSourceColumnGuid, IsActive, PrinterId, site_id, CreatedBy, CreationDate, LastUpdatedBy, LastUpdateDate)
                             VALUES (@TrxId, @POSPrinterId, @POSPrinterOverrideRuleId, @POSPrinterOverrideOptionId, @OptionItemCode,
                                     @ItemSourceColumnGuid, @IsActive, @PrinterId, @SiteId, @LoginId, GETDATE(), @LoginId, GETDATE());
                             SELECT CAST(SCOPE_IDENTITY() AS INT);";
            List<SqlParameter> parameters = GetSqlParameters(trxPOSPrinterOverrideRulesDTO, loginId, siteId);
            // executeScalar runs the INSERT and the SELECT as one batch. SCOPE_IDENTITY returns
            // the identity made by this INSERT, and that id is set on the same DTO object that is
            // then returned.
            trxPOSPrinterOverrideRulesDTO.TrxPOSPrinterOverrideRuleId = Convert.ToInt32(dataAccessHandler.executeScalar(query, parameters.ToArray(), sqlTransaction));
            log.LogMethodExit(trxPOSPrinterOverrideRulesDTO);
            return trxPOSPrinterOverrideRulesDTO;
        }

        /// <summary>
        /// Updates the rule
        /// </summary>
        internal TrxPOSPrinterOverrideRulesDTO Update(TrxPOSPrinterOverrideRulesDTO trxPOSPrinterOverrideRulesDTO, string loginId, int siteId)
        {
            log.LogMethodEntry(trxPOSPrinterOverrideRulesDTO, loginId, siteId);
            string query = @"UPDATE TrxPOSPrinterOverrideRules
                                SET TrxId = @TrxId, POSPrinterId = @POSPrinterId, POSPrinterOverrideRuleId = @POSPrinterOverrideRuleId,
                                    POSPrinterOverrideOptionId = @POSPrinterOverrideOptionId, OptionItemCode = @OptionItemCode,
                                    ItemSourceColumnGuid = @ItemSourceColumnGuid, IsActive = @IsActive, PrinterId = @PrinterId,
                                    LastUpdatedBy = @LoginId, LastUpdateDate = GETDATE()
                              WHERE TrxPOSPrinterOverrideRuleId = @TrxPOSPrinterOverrideRuleId";
            List<SqlParameter> parameters = GetSqlParameters(trxPOSPrinterOverrideRulesDTO, loginId, siteId);
            // The key is added separately because GetSqlParameters builds only the column values,
            // and the WHERE clause matches a single rule by its id. Site and creation columns are
            // not in the SET list, so they keep their inserted values.
            parameters.Add(new SqlParameter("@TrxPOSPrinterOverrideRuleId", trxPOSPrinterOverrideRulesDTO.TrxPOSPrinterOverrideRuleId));
            dataAccessHandler.executeUpdateQuery(query, parameters.ToArray(), sqlTransaction);
            log.LogMethodExit(trxPOSPrinterOverrideRulesDTO);
            return trxPOSPrinterOverrideRulesDTO;
        }

        /// <summary>
        /// Returns the id of the sequence with the given guid, or null when there is none
        /// </summary>
        internal int? GetSequenceId(string sequenceGuid)
        {
            log.LogMethodEntry(sequenceGuid);
            // A null guid is sent as an empty string rather than as NULL.
            object value = dataAccessHandler.executeScalar("SELECT TOP 1 s.SequenceId FROM Sequences AS s WHERE s.Guid = @Guid",
                                                           new SqlParameter[] { new SqlParameter("@Guid", sequenceGuid ?? string.Empty) }, sqlTransaction);
            // A scalar query with no matching row gives null, and a NULL column gives DBNull; both
            // become a null result, and anything else is converted to int.
            int? result = value == null || value == DBNull.Value ? (int?)null : Convert.ToInt32(value);
            log.LogMethodExit(result);
            return result;
        }

        /// <summary>
        /// Returns the id of the print template with the given guid, or null when there is none
        /// </summary>
        internal int? GetPrintTemplateId(string printTemplateGuid)
        {
            log.LogMethodEntry(printTemplateGuid);
            object value = dataAccessHandler.executeScalar("SELECT TOP 1 pt.PrintTemplateId FROM PrintTemplate AS pt WHERE pt.Guid = @Guid",
                                                           new SqlParameter[] { new SqlParameter("@Guid", printTemplateGuid ?? string.Empty) }, sqlTransaction);
            // Same mapping as GetSequenceId: no row or a NULL id gives null.
            int? result = value == null || value == DBNull.Value ? (int?)null : Convert.ToInt32(value);
            log.LogMethodExit(result);
            return result;
        }

        /// <summary>
        /// Builds the column parameters shared by Insert and Update. A -1 in POSPrinterId,
        /// POSPrinterOverrideOptionId, PrinterId or siteId, and a null guid or loginId, become
        /// DBNull, so those columns are stored as NULL. TransactionId and POSPrinterOverrideRuleId
        /// are passed as they are, so a -1 there is written as -1.
        /// </summary>
        private List<SqlParameter> GetSqlParameters(TrxPOSPrinterOverrideRulesDTO trxPOSPrinterOverrideRulesDTO, string loginId, int siteId)
        {
            log.LogMethodEntry(trxPOSPrinterOverrideRulesDTO, loginId, siteId);
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@TrxId", trxPOSPrinterOverrideRulesDTO.TransactionId));
            parameters.Add(new SqlParameter("@POSPrinterId", trxPOSPrinterOverrideRulesDTO.POSPrinterId == -1 ? (object)DBNull.Value : trxPOSPrinterOverrideRulesDTO.POSPrinterId));
            parameters.Add(new SqlParameter("@POSPrinterOverrideRuleId", trxPOSPrinterOverrideRulesDTO.POSPrinterOverrideRuleId));
            parameters.Add(new SqlParameter("@POSPrinterOverrideOptionId", trxPOSPrinterOverrideRulesDTO.POSPrinterOverrideOptionId == -1 ? (object)DBNull.Value : trxPOSPrinterOverrideRulesDTO.POSPrinterOverrideOptionId));
            // The enum is stored by its name, which GetTrxPOSPrinterOverrideRulesDTO parses back
            // case-insensitively.
            parameters.Add(new SqlParameter("@OptionItemCode", trxPOSPrinterOverrideRulesDTO.OptionItemCode.ToString()));
            parameters.Add(new SqlParameter("@ItemSourceColumnGuid", (object)trxPOSPrinterOverrideRulesDTO.ItemSourceColumnGuid ?? DBNull.Value));
            parameters.Add(new SqlParameter("@IsActive", trxPOSPrinterOverrideRulesDTO.IsActive));
            parameters.Add(new SqlParameter("@PrinterId", trxPOSPrinterOverrideRulesDTO.PrinterId == -1 ? (object)DBNull.Value : trxPOSPrinterOverrideRulesDTO.PrinterId));
            parameters.Add(new SqlParameter("@SiteId", siteId == -1 ? (object)DBNull.Value : siteId));
            parameters.Add(new SqlParameter("@LoginId", (object)loginId ?? DBNull.Value));
            log.LogMethodExit(parameters);
            return parameters;
        }

        /// <summary>
        /// Maps one row to a DTO, reading NULL id columns as -1 and a NULL IsActive as true. For
        /// example, a row with PrinterId NULL and IsActive NULL yields PrinterId -1 and IsActive
        /// true. An OptionItemCode text that Enum.Parse cannot match throws ArgumentException and
        /// fails the whole list read.
        /// </summary>
        private TrxPOSPrinterOverrideRulesDTO GetTrxPOSPrinterOverrideRulesDTO(DataRow dataRow)
        {
            log.LogMethodEntry(dataRow);
            TrxPOSPrinterOverrideRulesDTO result = new TrxPOSPrinterOverrideRulesDTO(Convert.ToInt32(dataRow["TrxPOSPrinterOverrideRuleId"]),
                                                        dataRow["TrxId"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["TrxId"]),
                                                        dataRow["POSPrinterId"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["POSPrinterId"]),
                                                        dataRow["POSPrinterOverrideRuleId"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["POSPrinterOverrideRuleId"]),
                                                        dataRow["POSPrinterOverrideOptionId"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["POSPrinterOverrideOptionId"]),
                                                        (POSPrinterOverrideOptionItemCode)Enum.Parse(typeof(POSPrinterOverrideOptionItemCode), dataRow["OptionItemCode"].ToString(), true),
                                                        dataRow["ItemSourceColumnGuid"] == DBNull.Value ? null : dataRow["ItemSourceColumnGuid"].ToString(),
                                                        dataRow["IsActive"] == DBNull.Value || Convert.ToBoolean(dataRow["IsActive"]),
                                                        dataRow["PrinterId"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["PrinterId"]));
            // Runs after the constructor has set every value; the list's Save writes only DTOs
            // whose IsChanged is true.
            result.AcceptChanges();
            log.LogMethodExit(result);
            return result;
        }
    }
}
