using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Languages;
using Meldavel.Fennetix.Product;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Use cases of transactions run in this process. Each runs in its own database transaction.
    /// </summary>
    public class LocalTransactionUseCases : ITransactionUseCases
    {
        private static readonly Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private readonly ExecutionContext executionContext;

        /// <summary>
        /// The status a check-in detail must have for each status it may be updated to: it is paused when checked in and checked
        /// in again when paused.
        /// </summary>
        private static readonly Dictionary<CheckInStatus, CheckInStatus> statusUpdatedFrom = new Dictionary<CheckInStatus, CheckInStatus>
        {
            { CheckInStatus.PAUSED, CheckInStatus.CHECKEDIN },
            { CheckInStatus.CHECKEDIN, CheckInStatus.PAUSED }
        };

        /// <summary>
        /// Parameterized constructor
        /// </summary>
        public LocalTransactionUseCases(ExecutionContext executionContext)
        {
            log.LogMethodEntry(executionContext);
            this.executionContext = executionContext;
            log.LogMethodExit();
        }

        /// <summary>
        /// Saves the given details of the check-in, status included, in one database transaction.
        /// Every detail must belong to the check-in, and its status as saved must be the one its new status follows.
        /// The work runs on the caller's thread and the task returned is complete, so a caller that does not wait for it
        /// (the save of a pause or unpause line) finds the statuses saved, or the refusal thrown, when the call returns.
        /// </summary>
        public Task<List<CheckInDetailDTO>> UpdateCheckInStatus(int checkInId, List<CheckInDetailDTO> checkInDetailDTOList)
        {
            log.LogMethodEntry(checkInId, checkInDetailDTOList);
            if (checkInDetailDTOList == null || checkInDetailDTOList.Exists(x => x == null || x.CheckInId != checkInId))
            {
                string message = MessageContainerList.GetMessage(executionContext, "The check-in details to update are not those of check-in &1", checkInId);
                log.Error(message);
                throw new ValidationException(message);
            }
            List<CheckInDetailDTO> result = new List<CheckInDetailDTO>();
            using (FennetixDBTransaction fennetixDBTrx = new FennetixDBTransaction())
            {
                try
                {
                    fennetixDBTrx.BeginTransaction();
                    foreach (CheckInDetailDTO checkInDetailDTO in checkInDetailDTOList)
                    {
                        CheckInDetailDTO savedCheckInDetailDTO = new CheckInDetailBL(executionContext, checkInDetailDTO.CheckInDetailId, false, false, fennetixDBTrx.SQLTrx).CheckInDetailDTO;
                        if (savedCheckInDetailDTO == null || savedCheckInDetailDTO.CheckInId != checkInId)
                        {
                            throw new ValidationException(MessageContainerList.GetMessage(executionContext, "The check-in details to update are not those of check-in &1", checkInId));
                        }
                        CheckInStatus previousStatus;
                        if (!statusUpdatedFrom.TryGetValue(checkInDetailDTO.Status, out previousStatus) || savedCheckInDetailDTO.Status != previousStatus)
                        {
                            throw new ValidationException(MessageContainerList.GetMessage(executionContext, "Check-in detail &1 is &2; it can't be set &3",
                                checkInDetailDTO.CheckInDetailId, savedCheckInDetailDTO.Status, checkInDetailDTO.Status));
                        }
                        CheckInDetailBL checkInDetailBL = new CheckInDetailBL(executionContext, checkInDetailDTO);
                        checkInDetailBL.Save(fennetixDBTrx.SQLTrx);
                        result.Add(checkInDetailBL.CheckInDetailDTO);
                    }
                    fennetixDBTrx.EndTransaction();
                }
                catch (Exception ex)
                {
                    fennetixDBTrx.RollBack();
                    log.Error(ex);
                    throw;
                }
            }
            log.LogMethodExit(result);
            return Task.FromResult(result);
        }
    }
}
