/*
 * Inserts one row into TrxUserLogs per call and writes the identity the database assigns back onto
 * the DTO it was given. Optional values are mapped to SQL NULL, and the insert runs in the
 * SqlTransaction fixed at construction.
 */
using System;
using System.Data.SqlClient;
using Meldavel.Core.Utilities;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Writes the log of user actions on transactions (table TrxUserLogs)
    /// </summary>
    internal class TrxUserLogsDataHandler
    {
        private static readonly Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private readonly DataAccessHandler dataAccessHandler;
        /// <summary>
        /// Fixed at construction and passed to the insert query.
        /// </summary>
        private readonly SqlTransaction sqlTransaction;

        /// <summary>
        /// Parameterized constructor
        /// </summary>
        internal TrxUserLogsDataHandler(SqlTransaction sqlTransaction = null)
        {
            log.LogMethodEntry(sqlTransaction);
            dataAccessHandler = new DataAccessHandler();
            this.sqlTransaction = sqlTransaction;
            log.LogMethodExit();
        }

        /// <summary>
        /// Inserts the entry and returns it with the id the database gave it
        /// </summary>
        internal TrxUserLogsDTO Insert(TrxUserLogsDTO trxUserLogsDTO, int siteId)
        {
            log.LogMethodEntry(trxUserLogsDTO, siteId);
            // ActivityDate comes from the DTO, while CreationDate and LastUpdateDate come from the
            // server's GETDATE() at insert time.
            string query = @"INSERT INTO TrxUserLogs
                                    (TrxId, LineId, LoginId, ActivityDate, POSMachineId, Action, Activity, ApproverId, ApprovalTime,
                                     site_id, CreatedBy, CreationDate, LastUpdatedBy, LastUpdateDate)
                             VALUES (@TrxId, @LineId, @LoginId, @ActivityDate, @POSMachineId, @Action, @Activity, @ApproverId, @ApprovalTime,
                                     @SiteId, @CreatedBy, GETDATE(), @LastUpdatedBy, GETDATE());
                             SELECT CAST(SCOPE_IDENTITY() AS INT);";
            // A LineId, POSMachineId or siteId of -1, and any null string or ApprovalTime, become
            // DBNull so those columns are NULL; TrxId is passed as it is. An action on the whole
            // transaction therefore stores LineId as NULL.
            SqlParameter[] parameters = new SqlParameter[]
            {
                new SqlParameter("@TrxId", trxUserLogsDTO.TransactionId),
                new SqlParameter("@LineId", trxUserLogsDTO.LineId == -1 ? (object)DBNull.Value : trxUserLogsDTO.LineId),
                new SqlParameter("@LoginId", (object)trxUserLogsDTO.LoginId ?? DBNull.Value),
                new SqlParameter("@ActivityDate", trxUserLogsDTO.ActivityDate),
                new SqlParameter("@POSMachineId", trxUserLogsDTO.POSMachineId == -1 ? (object)DBNull.Value : trxUserLogsDTO.POSMachineId),
                new SqlParameter("@Action", (object)trxUserLogsDTO.Action ?? DBNull.Value),
                new SqlParameter("@Activity", (object)trxUserLogsDTO.Activity ?? DBNull.Value),
                new SqlParameter("@ApproverId", (object)trxUserLogsDTO.ApproverId ?? DBNull.Value),
                new SqlParameter("@ApprovalTime", (object)trxUserLogsDTO.ApprovalTime ?? DBNull.Value),
                new SqlParameter("@SiteId", siteId == -1 ? (object)DBNull.Value : siteId),
                new SqlParameter("@CreatedBy", (object)trxUserLogsDTO.CreatedBy ?? DBNull.Value),
                new SqlParameter("@LastUpdatedBy", (object)trxUserLogsDTO.LastUpdatedBy ?? DBNull.Value)
            };
            // The INSERT and the SELECT run as one batch. SCOPE_IDENTITY returns the identity of
            // this INSERT, which is set on the same DTO that is returned.
            trxUserLogsDTO.TrxUserLogId = Convert.ToInt32(dataAccessHandler.executeScalar(query, parameters, sqlTransaction));
            log.LogMethodExit(trxUserLogsDTO);
            return trxUserLogsDTO;
        }
    }
}
