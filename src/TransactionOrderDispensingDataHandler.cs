/*
 * Reads TransactionOrderDispensing rows through DataAccessHandler and turns each one into a
 * TransactionOrderDispensingDTO whose delivery-details list is left empty. Both lookups start from
 * SELECT_QUERY and end in the private row mapper, so a column added to the query must also be read
 * there. Every query gets the SqlTransaction given to the constructor, which may be null.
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
    /// Reads the order dispensing records of transactions (table TransactionOrderDispensing)
    /// </summary>
    internal class TransactionOrderDispensingDataHandler
    {
        private static readonly Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private readonly DataAccessHandler dataAccessHandler;
        /// <summary>
        /// Kept for the handler's lifetime and passed to every query this instance runs.
        /// </summary>
        private readonly SqlTransaction sqlTransaction;
        /// <summary>
        /// The trailing space lets WHERE and ORDER BY clauses be appended straight after the table
        /// alias.
        /// </summary>
        private const string SELECT_QUERY = @"SELECT tod.TransactionOrderDispensingId, tod.TrxId FROM TransactionOrderDispensing AS tod ";

        /// <summary>
        /// Maps each search key to the column it filters on
        /// </summary>
        private static readonly Dictionary<TransactionOrderDispensingDTO.SearchByParameters, string> DBSearchParameters = new Dictionary<TransactionOrderDispensingDTO.SearchByParameters, string>
        {
            { TransactionOrderDispensingDTO.SearchByParameters.TRANSACTION_ID, "tod.TrxId" }
        };

        /// <summary>
        /// Parameterized constructor
        /// </summary>
        internal TransactionOrderDispensingDataHandler(SqlTransaction sqlTransaction = null)
        {
            log.LogMethodEntry(sqlTransaction);
            dataAccessHandler = new DataAccessHandler();
            this.sqlTransaction = sqlTransaction;
            log.LogMethodExit();
        }

        /// <summary>
        /// Returns the record with the given id, or null when there is none
        /// </summary>
        internal TransactionOrderDispensingDTO GetTransactionOrderDispensingDTO(int transactionOrderDispensingId)
        {
            log.LogMethodEntry(transactionOrderDispensingId);
            TransactionOrderDispensingDTO result = null;
            // The id goes in as a SqlParameter; it is never concatenated into the SQL text.
            DataTable dataTable = dataAccessHandler.executeSelectQuery(SELECT_QUERY + " WHERE tod.TransactionOrderDispensingId = @TransactionOrderDispensingId",
                                                                       new SqlParameter[] { new SqlParameter("@TransactionOrderDispensingId", transactionOrderDispensingId) }, sqlTransaction);
            // No matching row gives null. If several rows matched, only the first would be used.
            if (dataTable.Rows.Count > 0)
            {
                result = GetTransactionOrderDispensingDTO(dataTable.Rows[0]);
            }
            log.LogMethodExit(result);
            return result;
        }

        /// <summary>
        /// Returns the records matching all the search parameters, oldest first
        /// </summary>
        internal List<TransactionOrderDispensingDTO> GetTransactionOrderDispensingDTOList(List<KeyValuePair<TransactionOrderDispensingDTO.SearchByParameters, string>> searchParameters)
        {
            log.LogMethodEntry(searchParameters);
            List<SqlParameter> parameters = new List<SqlParameter>();
            StringBuilder query = new StringBuilder(SELECT_QUERY);
            // A null or empty list adds no WHERE clause, so every row in the table is returned.
            if (searchParameters != null && searchParameters.Any())
            {
                // The first filter is prefixed with WHERE and every later one with AND, so two
                // filters give " WHERE a = @p1 AND b = @p2".
                string joiner = " WHERE ";
                foreach (KeyValuePair<TransactionOrderDispensingDTO.SearchByParameters, string> searchParameter in searchParameters)
                {
                    string parameterName = dataAccessHandler.GetParameterName(searchParameter.Key);
                    // Only the column name comes from the fixed map and the value always goes
                    // through a parameter. A key not in DBSearchParameters throws
                    // KeyNotFoundException.
                    query.Append(joiner + DBSearchParameters[searchParameter.Key] + " = " + parameterName);
                    // The string value is parsed as an int: "15" becomes 15, non-numeric text
                    // throws FormatException, and null gives 0.
                    parameters.Add(new SqlParameter(parameterName, Convert.ToInt32(searchParameter.Value)));
                    joiner = " AND ";
                }
            }
            // Sorting by id gives a stable, oldest-first order no matter which filters were used.
            query.Append(" ORDER BY tod.TransactionOrderDispensingId");
            DataTable dataTable = dataAccessHandler.executeSelectQuery(query.ToString(), parameters.ToArray(), sqlTransaction);
            List<TransactionOrderDispensingDTO> result = new List<TransactionOrderDispensingDTO>();
            foreach (DataRow dataRow in dataTable.Rows)
            {
                result.Add(GetTransactionOrderDispensingDTO(dataRow));
            }
            log.LogMethodExit(result);
            return result;
        }

        private TransactionOrderDispensingDTO GetTransactionOrderDispensingDTO(DataRow dataRow)
        {
            log.LogMethodEntry(dataRow);
            // A null TrxId becomes -1, the same value the DTO uses for no transaction. A null id
            // would make Convert.ToInt32 throw InvalidCastException.
            TransactionOrderDispensingDTO result = new TransactionOrderDispensingDTO(Convert.ToInt32(dataRow["TransactionOrderDispensingId"]),
                                                                                     dataRow["TrxId"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["TrxId"]));
            log.LogMethodExit(result);
            return result;
        }
    }
}
