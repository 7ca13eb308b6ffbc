using System;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// One entry of the log of user actions on transactions (table TrxUserLogs)
    /// </summary>
    public class TrxUserLogsDTO
    {
        private static readonly Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private int trxUserLogId;
        private int transactionId;
        private int lineId;
        private string loginId;
        private DateTime activityDate;
        private int posMachineId;
        private string action;
        private string activity;
        private string approverId;
        private DateTime? approvalTime;
        private string createdBy;
        private string lastUpdatedBy;

        /// <summary>
        /// Default constructor
        /// </summary>
        public TrxUserLogsDTO()
        {
            log.LogMethodEntry();
            trxUserLogId = -1;
            transactionId = -1;
            lineId = -1;
            posMachineId = -1;
            log.LogMethodExit();
        }

        /// <summary>
        /// Parameterized constructor
        /// </summary>
        public TrxUserLogsDTO(int trxUserLogId, int transactionId, int lineId, string loginId, DateTime activityDate, int posMachineId,
                              string action, string activity, string createdBy, string lastUpdatedBy, string approverId, DateTime? approvalTime)
            : this()
        {
            log.LogMethodEntry(trxUserLogId, transactionId, lineId, loginId, activityDate, posMachineId, action, activity, createdBy, lastUpdatedBy, approverId, approvalTime);
            this.trxUserLogId = trxUserLogId;
            this.transactionId = transactionId;
            this.lineId = lineId;
            this.loginId = loginId;
            this.activityDate = activityDate;
            this.posMachineId = posMachineId;
            this.action = action;
            this.activity = activity;
            this.createdBy = createdBy;
            this.lastUpdatedBy = lastUpdatedBy;
            this.approverId = approverId;
            this.approvalTime = approvalTime;
            log.LogMethodExit();
        }

        /// <summary>
        /// Get/Set method of the TrxUserLogId field; -1 for an entry not yet saved
        /// </summary>
        public int TrxUserLogId { get { return trxUserLogId; } set { trxUserLogId = value; } }

        /// <summary>
        /// Get/Set method of the TransactionId field
        /// </summary>
        public int TransactionId { get { return transactionId; } set { transactionId = value; } }

        /// <summary>
        /// Get/Set method of the LineId field; -1 when the action concerns the whole transaction
        /// </summary>
        public int LineId { get { return lineId; } set { lineId = value; } }

        /// <summary>
        /// Get/Set method of the LoginId field: the user who did the action
        /// </summary>
        public string LoginId { get { return loginId; } set { loginId = value; } }

        /// <summary>
        /// Get/Set method of the ActivityDate field
        /// </summary>
        public DateTime ActivityDate { get { return activityDate; } set { activityDate = value; } }

        /// <summary>
        /// Get/Set method of the POSMachineId field
        /// </summary>
        public int POSMachineId { get { return posMachineId; } set { posMachineId = value; } }

        /// <summary>
        /// Get/Set method of the Action field
        /// </summary>
        public string Action { get { return action; } set { action = value; } }

        /// <summary>
        /// Get/Set method of the Activity field: the description of the action
        /// </summary>
        public string Activity { get { return activity; } set { activity = value; } }

        /// <summary>
        /// Get/Set method of the ApproverId field
        /// </summary>
        public string ApproverId { get { return approverId; } set { approverId = value; } }

        /// <summary>
        /// Get/Set method of the ApprovalTime field
        /// </summary>
        public DateTime? ApprovalTime { get { return approvalTime; } set { approvalTime = value; } }

        /// <summary>
        /// Get/Set method of the CreatedBy field
        /// </summary>
        public string CreatedBy { get { return createdBy; } set { createdBy = value; } }

        /// <summary>
        /// Get/Set method of the LastUpdatedBy field
        /// </summary>
        public string LastUpdatedBy { get { return lastUpdatedBy; } set { lastUpdatedBy = value; } }
    }
}
