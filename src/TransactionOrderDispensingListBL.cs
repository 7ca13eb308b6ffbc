/*
 * Lists order dispensing records for a search and can attach their delivery details. It first asks
 * TransactionOrderDispensingDataHandler for the parent rows. It then makes one batched call to
 * TransactionDeliveryDetailsDataHandler with all parent ids and splits that result back onto each
 * parent by TransactionOrderDispensingId. The same SqlTransaction is given to both handlers.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Meldavel.Core.Utilities;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Lists the order dispensing records of transactions
    /// </summary>
    public class TransactionOrderDispensingListBL
    {
        private static readonly Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private readonly ExecutionContext executionContext;

        /// <summary>
        /// Parameterized constructor
        /// </summary>
        public TransactionOrderDispensingListBL(ExecutionContext executionContext)
        {
            log.LogMethodEntry(executionContext);
            this.executionContext = executionContext;
            log.LogMethodExit();
        }

        /// <summary>
        /// Returns the records matching the search parameters; loadChildRecords reads their delivery
        /// details, only the active ones when activeChildRecords is true
        /// </summary>
        public List<TransactionOrderDispensingDTO> GetTransctionOrderDispensing(List<KeyValuePair<TransactionOrderDispensingDTO.SearchByParameters, string>> searchParameters,
                                                                               bool loadChildRecords = false, bool activeChildRecords = false, SqlTransaction sqlTransaction = null)
        {
            log.LogMethodEntry(searchParameters, loadChildRecords, activeChildRecords, sqlTransaction);
            TransactionOrderDispensingDataHandler transactionOrderDispensingDataHandler = new TransactionOrderDispensingDataHandler(sqlTransaction);
            List<TransactionOrderDispensingDTO> result = transactionOrderDispensingDataHandler.GetTransactionOrderDispensingDTOList(searchParameters);
            // Skipping this when no parents came back avoids a child query with an empty id list.
            // Without loadChildRecords, each DTO keeps the empty list its constructor made.
            if (loadChildRecords && result.Any())
            {
                TransactionDeliveryDetailsDataHandler transactionDeliveryDetailsDataHandler = new TransactionDeliveryDetailsDataHandler(sqlTransaction);
                // One query covers all parents instead of one per parent; activeChildRecords is
                // passed on unchanged to filter the details.
                List<TransactionDeliveryDetailsDTO> transactionDeliveryDetailsDTOList = transactionDeliveryDetailsDataHandler.GetTransactionDeliveryDetailsDTOList(
                                                                                         result.Select(x => x.TransactionOrderDispensingId).ToList(), activeChildRecords);
                foreach (TransactionOrderDispensingDTO transactionOrderDispensingDTO in result)
                {
                    // Each parent gets a new list, which is empty when none of its details
                    // matched. For parents 4 and 7 with details for 4, 4 and 7, parent 4 gets two
                    // and parent 7 gets one. Each parent scans the whole detail list.
                    transactionOrderDispensingDTO.TransactionDeliveryDetailsDTOList = transactionDeliveryDetailsDTOList.Where(x => x.TransactionOrderDispensingId == transactionOrderDispensingDTO.TransactionOrderDispensingId).ToList();
                }
            }
            log.LogMethodExit(result);
            return result;
        }
    }
}
