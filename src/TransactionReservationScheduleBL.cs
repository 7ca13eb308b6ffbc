using System.Data.SqlClient;
using Meldavel.Core.Utilities;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Business logic of one transaction reservation schedule: saves and expires it.
    /// </summary>
    public class TransactionReservationScheduleBL
    {
        private static readonly logging.Logger log = new logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private readonly ExecutionContext executionContext;
        private TransactionReservationScheduleDTO transactionReservationScheduleDTO;

        /// <summary>
        /// Constructor with the reservation schedule to work on
        /// </summary>
        public TransactionReservationScheduleBL(ExecutionContext executionContext, TransactionReservationScheduleDTO transactionReservationScheduleDTO)
        {
            log.LogMethodEntry(executionContext, transactionReservationScheduleDTO);
            this.executionContext = executionContext;
            this.transactionReservationScheduleDTO = transactionReservationScheduleDTO;
            log.LogMethodExit();
        }

        /// <summary>
        /// Gets the reservation schedule
        /// </summary>
        public TransactionReservationScheduleDTO TransactionReservationScheduleDTO { get { return transactionReservationScheduleDTO; } }

        /// <summary>
        /// Inserts a new reservation schedule or updates a changed one
        /// </summary>
        public void Save(SqlTransaction sqlTransaction = null)
        {
            log.LogMethodEntry(sqlTransaction);
            if (transactionReservationScheduleDTO.IsChanged)
            {
                TransactionReservationScheduleDatahandler transactionReservationScheduleDatahandler = new TransactionReservationScheduleDatahandler(sqlTransaction);
                if (transactionReservationScheduleDTO.TrxReservationScheduleId < 0)
                {
                    transactionReservationScheduleDatahandler.InsertTransactionReservationSchedule(transactionReservationScheduleDTO, executionContext.GetUserId(), executionContext.GetSiteId());
                }
                else
                {
                    transactionReservationScheduleDatahandler.UpdateTransactionReservationSchedule(transactionReservationScheduleDTO, executionContext.GetUserId(), executionContext.GetSiteId());
                }
                transactionReservationScheduleDTO.AcceptChanges();
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Cancels the reservation schedule as of now, so its slot is free again. A schedule that
        /// was saved is written at once; an unsaved one is only marked.
        /// </summary>
        public void ExpireSchedule(SqlTransaction sqlTransaction = null)
        {
            log.LogMethodEntry(sqlTransaction);
            transactionReservationScheduleDTO.ExpiryDate = ServerDateTime.Now;
            transactionReservationScheduleDTO.Cancelled = true;
            transactionReservationScheduleDTO.CancelledBy = executionContext.GetUserId();
            if (transactionReservationScheduleDTO.TrxReservationScheduleId > -1)
            {
                Save(sqlTransaction);
            }
            log.LogMethodExit();
        }
    }
}
