/*
 * Public entry point for order types. Each call makes a new TransactionOrderTypeDataHandler on the
 * given SqlTransaction and returns its list unchanged, so the search rules, such as -1 matching
 * every site, are the handler's.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using Meldavel.Core.Utilities;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Lists the order types of transactions
    /// </summary>
    public class TransactionOrderTypeList
    {
        private static readonly Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private readonly ExecutionContext executionContext;

        /// <summary>
        /// Parameterized constructor
        /// </summary>
        public TransactionOrderTypeList(ExecutionContext executionContext)
        {
            log.LogMethodEntry(executionContext);
            this.executionContext = executionContext;
            log.LogMethodExit();
        }

        /// <summary>
        /// Returns the order types matching the search parameters
        /// </summary>
        public List<TransactionOrderTypeDTO> GetAllTransactionOrderTypes(List<KeyValuePair<TransactionOrderTypeDTO.SearchByParameters, string>> searchParameters, SqlTransaction sqlTransaction = null)
        {
            log.LogMethodEntry(searchParameters, sqlTransaction);
            // A new handler is made on every call and nothing is cached, so each call queries the
            // database again.
            TransactionOrderTypeDataHandler transactionOrderTypeDataHandler = new TransactionOrderTypeDataHandler(sqlTransaction);
            // A null or empty searchParameters returns the order types of all sites.
            List<TransactionOrderTypeDTO> result = transactionOrderTypeDataHandler.GetTransactionOrderTypeDTOList(searchParameters);
            log.LogMethodExit(result);
            return result;
        }
    }
}
