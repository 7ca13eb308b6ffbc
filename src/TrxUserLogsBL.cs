/*
 * Builds a user-log DTO with id -1 from the constructor arguments and inserts it on Save through
 * TrxUserLogsDataHandler, using the site from the execution context. After Save, the
 * TrxUserLogsDTO property returns the DTO carrying the id the database assigned.
 */
using System;
using System.Data.SqlClient;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Languages;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Records a user action on a transaction or one of its lines
    /// </summary>
    public class TrxUserLogsBL
    {
        private static readonly Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private readonly ExecutionContext executionContext;
        private TrxUserLogsDTO trxUserLogsDTO;

        /// <summary>
        /// Parameterized constructor: the entry to record
        /// </summary>
        public TrxUserLogsBL(int transactionId, int lineId, string loginId, DateTime activityDate, int posMachineId, string action, string activity,
                             string createdBy, string lastUpdatedBy, ExecutionContext executionContext, string approverId = null, DateTime? approvalTime = null)
        {
            log.LogMethodEntry(transactionId, lineId, loginId, activityDate, posMachineId, action, activity, createdBy, lastUpdatedBy, executionContext, approverId, approvalTime);
            this.executionContext = executionContext;
            // The -1 marks the entry as not yet saved; only Save fills in the id.
            trxUserLogsDTO = new TrxUserLogsDTO(-1, transactionId, lineId, loginId, activityDate, posMachineId, action, activity, createdBy, lastUpdatedBy, approverId, approvalTime);
            log.LogMethodExit();
        }

        /// <summary>
        /// Inserts the entry; an entry needs a saved transaction and an action
        /// </summary>
        public void Save(SqlTransaction sqlTransaction = null)
        {
            log.LogMethodEntry(sqlTransaction);
            // A TransactionId below 0, such as -1, or an Action that is null, empty or whitespace,
            // throws ValidationException before anything is written.
            if (trxUserLogsDTO.TransactionId < 0 || string.IsNullOrWhiteSpace(trxUserLogsDTO.Action))
            {
                string message = MessageContainerList.GetMessage(executionContext, "A transaction log entry needs a saved transaction and an action");
                log.LogMethodExit(null, "Throwing Validation Exception - " + message);
                throw new ValidationException(message);
            }
            TrxUserLogsDataHandler trxUserLogsDataHandler = new TrxUserLogsDataHandler(sqlTransaction);
            // Each call inserts a new row and does not check the id from a previous Save, so
            // calling Save twice records the entry twice.
            trxUserLogsDTO = trxUserLogsDataHandler.Insert(trxUserLogsDTO, executionContext.GetSiteId());
            log.LogMethodExit();
        }

        /// <summary>
        /// Gets the TrxUserLogsDTO
        /// </summary>
        public TrxUserLogsDTO TrxUserLogsDTO
        {
            get { return trxUserLogsDTO; }
        }
    }
}
