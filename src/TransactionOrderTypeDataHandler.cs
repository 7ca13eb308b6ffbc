/*
 * Reads order types from TransactionOrderType into TransactionOrderTypeDTO objects, filtered by
 * the given search keys and ordered by Id. The SQL is built with column names from a fixed map and
 * values as SqlParameters, joined with WHERE and then AND. Each filter also accepts -1 as a value
 * that matches every row.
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
    /// Reads the order types of transactions (table TransactionOrderType)
    /// </summary>
    internal class TransactionOrderTypeDataHandler
    {
        private static readonly Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private readonly DataAccessHandler dataAccessHandler;
        private readonly SqlTransaction sqlTransaction;
        /// <summary>
        /// The trailing space lets the WHERE and ORDER BY text be appended directly.
        /// </summary>
        private const string SELECT_QUERY = @"SELECT tot.Id, tot.Name FROM TransactionOrderType AS tot ";

        /// <summary>
        /// Maps each search key to the column it filters on
        /// </summary>
        private static readonly Dictionary<TransactionOrderTypeDTO.SearchByParameters, string> DBSearchParameters = new Dictionary<TransactionOrderTypeDTO.SearchByParameters, string>
        {
            { TransactionOrderTypeDTO.SearchByParameters.SITE_ID, "tot.site_id" }
        };

        /// <summary>
        /// Parameterized constructor
        /// </summary>
        internal TransactionOrderTypeDataHandler(SqlTransaction sqlTransaction = null)
        {
            log.LogMethodEntry(sqlTransaction);
            dataAccessHandler = new DataAccessHandler();
            this.sqlTransaction = sqlTransaction;
            log.LogMethodExit();
        }

        /// <summary>
        /// Returns the order types matching all the search parameters, ordered by id
        /// </summary>
        internal List<TransactionOrderTypeDTO> GetTransactionOrderTypeDTOList(List<KeyValuePair<TransactionOrderTypeDTO.SearchByParameters, string>> searchParameters)
        {
            log.LogMethodEntry(searchParameters);
            List<SqlParameter> parameters = new List<SqlParameter>();
            StringBuilder query = new StringBuilder(SELECT_QUERY);
            // A null or empty list adds no filter, so the order types of every site are returned.
            if (searchParameters != null && searchParameters.Any())
            {
                string joiner = " WHERE ";
                foreach (KeyValuePair<TransactionOrderTypeDTO.SearchByParameters, string> searchParameter in searchParameters)
                {
                    // The same parameter name appears twice in the clause below. For SITE_ID "3",
                    // the clause is (tot.site_id = @p OR @p = -1) and keeps only site 3; for "-1"
                    // it is true for every row. The parentheses keep the OR from mixing with the
                    // AND of later filters.
                    string parameterName = dataAccessHandler.GetParameterName(searchParameter.Key);
                    // A site of -1 matches every site.
                    query.Append(joiner + "(" + DBSearchParameters[searchParameter.Key] + " = " + parameterName + " OR " + parameterName + " = -1)");
                    // Parsed as an int, so non-numeric text throws FormatException, and null gives
                    // 0, which filters on site 0 rather than all sites.
                    parameters.Add(new SqlParameter(parameterName, Convert.ToInt32(searchParameter.Value)));
                    joiner = " AND ";
                }
            }
            // Ordering by Id keeps the list in the same order between calls.
            query.Append(" ORDER BY tot.Id");
            DataTable dataTable = dataAccessHandler.executeSelectQuery(query.ToString(), parameters.ToArray(), sqlTransaction);
            List<TransactionOrderTypeDTO> result = new List<TransactionOrderTypeDTO>();
            foreach (DataRow dataRow in dataTable.Rows)
            {
                // A null Name becomes an empty string, so callers never get a null name. A null Id
                // would throw InvalidCastException.
                result.Add(new TransactionOrderTypeDTO(Convert.ToInt32(dataRow["Id"]), dataRow["Name"] == DBNull.Value ? string.Empty : dataRow["Name"].ToString()));
            }
            log.LogMethodExit(result);
            return result;
        }
    }
}
