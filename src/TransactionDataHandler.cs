/*
 * Builds SQL over trx_header, Bookings, cards and cardGames, runs it through one
 * DataAccessHandler, and turns the header rows into TransactionDTO objects. The constructor fixes
 * the handler and the optional SqlTransaction, and every query passes that same transaction, so
 * all reads of one instance go through one connection context. GetTransactionDTOList joins the
 * search keys into a WHERE clause, may add paging, and hands each row to GetTransactionDTO, which
 * clears the change flag. The other two methods are single-value queries read with executeScalar.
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
    /// Reads transaction headers (table trx_header) and answers the queries on transactions that
    /// the transaction classes ask
    /// </summary>
    internal class TransactionDataHandler
    {
        private static readonly Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private readonly DataAccessHandler dataAccessHandler;
        /// <summary>
        /// May be null; it is handed unchanged to each executeSelectQuery and executeScalar call
        /// below.
        /// </summary>
        private readonly SqlTransaction sqlTransaction;
        /// <summary>
        /// The trailing space lets WHERE or ORDER BY be appended directly. The LEFT OUTER JOIN
        /// keeps headers that have no primary card; PrimaryCardNumber is then null.
        /// </summary>
        private const string SELECT_QUERY = @"SELECT th.TrxId, th.Trx_No, th.TrxDate, th.TrxAmount, th.TrxDiscountPercentage, th.TaxAmount, th.TrxNetAmount,
                                                     th.pos_machine, th.POSMachineId, th.POSTypeId, th.CustomerId, th.CustomerIdentifier,
                                                     pc.card_number AS PrimaryCardNumber, th.OrderId, th.OriginalTrxID, th.Original_System_Reference,
                                                     th.External_System_Reference, th.TransactionOTP, th.Status, th.Remarks, th.site_id, th.Guid
                                                FROM trx_header th
                                                LEFT OUTER JOIN cards pc ON pc.card_id = th.PrimaryCardId ";

        /// <summary>
        /// Maps each search key to the column it filters on
        /// </summary>
        private static readonly Dictionary<TransactionDTO.SearchByParameters, string> DBSearchParameters = new Dictionary<TransactionDTO.SearchByParameters, string>
        {
            { TransactionDTO.SearchByParameters.TRANSACTION_ID, "th.TrxId" },
            { TransactionDTO.SearchByParameters.ORIGINAL_TRX_ID, "th.OriginalTrxID" },
            { TransactionDTO.SearchByParameters.SITE_ID, "th.site_id" },
            { TransactionDTO.SearchByParameters.IS_RESERVATION_TRANSACTION, "th.TrxId" }
        };

        /// <summary>
        /// Parameterized constructor
        /// </summary>
        internal TransactionDataHandler(SqlTransaction sqlTransaction = null)
        {
            log.LogMethodEntry(sqlTransaction);
            dataAccessHandler = new DataAccessHandler();
            this.sqlTransaction = sqlTransaction;
            log.LogMethodExit();
        }

        /// <summary>
        /// Returns the headers matching all the search parameters, by transaction id; one page of
        /// them when pageSize is above 0 (pages count from 0)
        /// </summary>
        internal List<TransactionDTO> GetTransactionDTOList(List<KeyValuePair<TransactionDTO.SearchByParameters, string>> searchParameters, int pageNumber, int pageSize)
        {
            log.LogMethodEntry(searchParameters, pageNumber, pageSize);
            List<SqlParameter> parameters = new List<SqlParameter>();
            StringBuilder query = new StringBuilder(SELECT_QUERY);
            // A null or empty list adds no WHERE, so every header is returned, paged or not.
            if (searchParameters != null && searchParameters.Any())
            {
                // The joiner starts as WHERE and becomes AND after the first key, so all
                // conditions must hold together.
                string joiner = " WHERE ";
                foreach (KeyValuePair<TransactionDTO.SearchByParameters, string> searchParameter in searchParameters)
                {
                    string parameterName = dataAccessHandler.GetParameterName(searchParameter.Key);
                    // This key binds no parameter. A value of "1" keeps headers that some booking
                    // refers to, and any other value, even "0" or empty, keeps those with no
                    // booking. The mapped column th.TrxId correlates the subquery with the outer
                    // header.
                    if (searchParameter.Key == TransactionDTO.SearchByParameters.IS_RESERVATION_TRANSACTION)
                    {
                        // A transaction holds a reservation when a booking refers to it.
                        query.Append(joiner + (searchParameter.Value == "1" ? "" : "NOT ") + "EXISTS (SELECT 1 FROM Bookings b WHERE b.TrxId = " + DBSearchParameters[searchParameter.Key] + ")");
                    }
                    else if (searchParameter.Key == TransactionDTO.SearchByParameters.SITE_ID)
                    {
                        // A site of -1 matches every site.
                        query.Append(joiner + "(" + DBSearchParameters[searchParameter.Key] + " = " + parameterName + " OR " + parameterName + " = -1)");
                        // The value must be numeric, since Convert.ToInt32 throws on any other
                        // text. The "OR parameter = -1" term makes a site of -1 match every site.
                        parameters.Add(new SqlParameter(parameterName, Convert.ToInt32(searchParameter.Value)));
                    }
                    else
                    {
                        // TRANSACTION_ID and ORIGINAL_TRX_ID take this branch as plain integer
                        // equality.
                        query.Append(joiner + DBSearchParameters[searchParameter.Key] + " = " + parameterName);
                        parameters.Add(new SqlParameter(parameterName, Convert.ToInt32(searchParameter.Value)));
                    }
                    joiner = " AND ";
                }
            }
            // SQL Server accepts OFFSET/FETCH only after an ORDER BY, and ordering by TrxId also
            // keeps pages stable from call to call.
            query.Append(" ORDER BY th.TrxId");
            // A pageSize of 0 or less returns all rows. For example, pageNumber 2 with pageSize 50
            // gives an offset of 100, which returns rows 101 to 150.
            if (pageSize > 0)
            {
                query.Append(" OFFSET @Offset ROWS FETCH NEXT @PageSize ROWS ONLY");
                parameters.Add(new SqlParameter("@Offset", pageNumber * pageSize));
                parameters.Add(new SqlParameter("@PageSize", pageSize));
            }
            DataTable dataTable = dataAccessHandler.executeSelectQuery(query.ToString(), parameters.ToArray(), sqlTransaction);
            List<TransactionDTO> result = new List<TransactionDTO>();
            foreach (DataRow dataRow in dataTable.Rows)
            {
                // Each row becomes a fresh DTO, in TrxId order.
                result.Add(GetTransactionDTO(dataRow));
            }
            log.LogMethodExit(result);
            return result;
        }

        /// <summary>
        /// Returns the latest update time of the bookings of the transaction, or null when it has none
        /// </summary>
        internal DateTime? GetLastUpdateTimeOfLinkedReservations(int transactionId, int siteId)
        {
            log.LogMethodEntry(transactionId, siteId);
            // MAX over no matching bookings still returns one row holding NULL, which the code
            // below turns into null. A site of -1 matches bookings of any site.
            string query = @"SELECT MAX(b.LastUpdatedDate)
                               FROM Bookings b
                              WHERE b.TrxId = @TrxId
                                AND (b.site_id = @SiteId OR @SiteId = -1)";
            object value = dataAccessHandler.executeScalar(query, new SqlParameter[] { new SqlParameter("@TrxId", transactionId), new SqlParameter("@SiteId", siteId) }, sqlTransaction);
            // Both null and DBNull are treated as "no bookings", so callers only need to test
            // HasValue.
            DateTime? result = value == null || value == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(value);
            log.LogMethodExit(result);
            return result;
        }

        /// <summary>
        /// True when both cards hold an unexpired balance of a game that needs queue setup, so that
        /// moving the temporary card onto the tag would put a second queued game on the tag
        /// </summary>
        internal bool IsQueueProductExists(string tempCardNumber, string tagNumber)
        {
            log.LogMethodEntry(tempCardNumber, tagNumber);
            // {0} is replaced by a parameter name. A card counts only if it has a game with
            // balance above 0 that has no expiry or expires later than now, and whose game profile
            // value QUEUE_SETUP_REQUIRED is '1'.
            string queuedGameExists = @"EXISTS (SELECT 1
                                                  FROM cards c, cardGames cg
                                                 WHERE c.card_number = {0}
                                                   AND cg.card_id = c.card_id
                                                   AND cg.BalanceGames > 0
                                                   AND (cg.ExpiryDate IS NULL OR cg.ExpiryDate > GETDATE())
                                                   AND dbo.GetGameProfileValue(cg.game_id, 'QUEUE_SETUP_REQUIRED') = '1')";
            // The one-row derived table makes the query return a single 1 only when both EXISTS
            // checks hold, and no row otherwise.
            string query = "SELECT TOP 1 1 FROM (SELECT 1 a) v WHERE " + string.Format(queuedGameExists, "@TempCardNumber")
                           + " AND " + string.Format(queuedGameExists, "@TagNumber");
            // Null card numbers are bound as empty strings rather than as null parameters.
            object value = dataAccessHandler.executeScalar(query, new SqlParameter[] { new SqlParameter("@TempCardNumber", tempCardNumber ?? string.Empty),
                                                                                       new SqlParameter("@TagNumber", tagNumber ?? string.Empty) }, sqlTransaction);
            // executeScalar yields a value only when the single row was returned, which means both
            // cards passed.
            bool result = value != null && value != DBNull.Value;
            log.LogMethodExit(result);
            return result;
        }

        /// <summary>
        /// Maps one header row. Null ids become -1, null strings become null, and null amounts
        /// become 0. TrxId and TrxDate are converted with no null check, so those columns must hold
        /// values.
        /// </summary>
        private TransactionDTO GetTransactionDTO(DataRow dataRow)
        {
            log.LogMethodEntry(dataRow);
            TransactionDTO transactionDTO = new TransactionDTO();
            transactionDTO.TransactionId = Convert.ToInt32(dataRow["TrxId"]);
            transactionDTO.TransactionNumber = dataRow["Trx_No"] == DBNull.Value ? null : dataRow["Trx_No"].ToString();
            transactionDTO.TransactionDate = Convert.ToDateTime(dataRow["TrxDate"]);
            transactionDTO.TransactionAmount = dataRow["TrxAmount"] == DBNull.Value ? 0 : Convert.ToDecimal(dataRow["TrxAmount"]);
            // The header keeps the discount as a percentage of the amount, e.g. 25 of 200 is 50.
            decimal discountPercentage = dataRow["TrxDiscountPercentage"] == DBNull.Value ? 0 : Convert.ToDecimal(dataRow["TrxDiscountPercentage"]);
            // A null percentage was read as 0 above, so the discount amount is then 0. The result
            // is kept as an unrounded decimal.
            transactionDTO.TransactionDiscountAmount = transactionDTO.TransactionAmount * discountPercentage / 100;
            transactionDTO.TaxAmount = dataRow["TaxAmount"] == DBNull.Value ? 0 : Convert.ToDecimal(dataRow["TaxAmount"]);
            // A null net amount is read as 0 here, not as null.
            transactionDTO.TransactionNetAmount = dataRow["TrxNetAmount"] == DBNull.Value ? 0 : Convert.ToDecimal(dataRow["TrxNetAmount"]);
            transactionDTO.PosMachine = dataRow["pos_machine"] == DBNull.Value ? null : dataRow["pos_machine"].ToString();
            transactionDTO.POSMachineId = dataRow["POSMachineId"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["POSMachineId"]);
            transactionDTO.POSTypeId = dataRow["POSTypeId"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["POSTypeId"]);
            transactionDTO.CustomerId = dataRow["CustomerId"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["CustomerId"]);
            transactionDTO.CustomerIdentifier = dataRow["CustomerIdentifier"] == DBNull.Value ? null : dataRow["CustomerIdentifier"].ToString();
            transactionDTO.PrimaryCard = dataRow["PrimaryCardNumber"] == DBNull.Value ? null : dataRow["PrimaryCardNumber"].ToString();
            transactionDTO.OrderId = dataRow["OrderId"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["OrderId"]);
            transactionDTO.OriginalTransactionId = dataRow["OriginalTrxID"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["OriginalTrxID"]);
            transactionDTO.OriginalSystemReference = dataRow["Original_System_Reference"] == DBNull.Value ? null : dataRow["Original_System_Reference"].ToString();
            transactionDTO.ExternalSystemReference = dataRow["External_System_Reference"] == DBNull.Value ? null : dataRow["External_System_Reference"].ToString();
            transactionDTO.TransactionOTP = dataRow["TransactionOTP"] == DBNull.Value ? null : dataRow["TransactionOTP"].ToString();
            transactionDTO.Status = dataRow["Status"] == DBNull.Value ? null : dataRow["Status"].ToString();
            transactionDTO.Remarks = dataRow["Remarks"] == DBNull.Value ? null : dataRow["Remarks"].ToString();
            transactionDTO.SiteId = dataRow["site_id"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["site_id"]);
            transactionDTO.Guid = dataRow["Guid"] == DBNull.Value ? null : dataRow["Guid"].ToString();
            // Every setter above set IsChanged to true, so it is cleared last. The getter still
            // reports a change whenever TrxId is below 0.
            transactionDTO.IsChanged = false;
            log.LogMethodExit(transactionDTO);
            return transactionDTO;
        }
    }
}
