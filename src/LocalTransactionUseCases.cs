using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Languages;
using Meldavel.Fennetix.Product;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Use cases of transactions run in this process. Each runs on a thread-pool task in its own database transaction.
    /// </summary>
    public class LocalTransactionUseCases : ITransactionUseCases
    {
        private static readonly Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private readonly ExecutionContext executionContext;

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
        /// Every detail must belong to the check-in.
        /// </summary>
        public async Task<List<CheckInDetailDTO>> UpdateCheckInStatus(int checkInId, List<CheckInDetailDTO> checkInDetailDTOList)
        {
            log.LogMethodEntry(checkInId, checkInDetailDTOList);
            return await Task<List<CheckInDetailDTO>>.Factory.StartNew(() =>
            {
                if (checkInDetailDTOList == null || checkInDetailDTOList.Exists(x => x == null || x.CheckInId != checkInId))
                {
                    string message = MessageContainerList.GetMessage(executionContext, "The check-in details to update are not those of check-in {0}", checkInId);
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
                return result;
            });
        }
    }
}
