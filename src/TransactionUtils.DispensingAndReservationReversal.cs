/*
 * Loads records linked to a saved transaction and expires its reservation schedules, with every
 * query run inside the caller's SqlTransaction. The two loaders search by the transaction's Trx_id
 * and attach what they find both to the Transaction object (or its lines) and to the matching DTO,
 * so both views refer to the same objects. The reversal method works from a transaction id and
 * optional line id rather than a Transaction object, and expires each matching schedule that is
 * not cancelled.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using Meldavel.Fennetix.User;
using System.Dynamic;
using Meldavel.Fennetix.Site;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Customer.Accounts;
using Meldavel.Fennetix.Communication;
using Meldavel.Fennetix.Maintenance;

namespace Meldavel.Fennetix.Transaction
{
    public partial class TransactionUtils
    {

        /// <summary>
        /// Searches dispensing records by the transaction's Trx_id; when nothing matches, the
        /// Transaction's existing TransctionOrderDispensingDTO is left as it was, not cleared.
        /// </summary>
        private void LoadTrxOrderDispensingDTO(Transaction trx, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(sqlTrx);
            TransactionOrderDispensingListBL transactionOrderDispensingBLList = new TransactionOrderDispensingListBL(Utilities.ExecutionContext);
            List<KeyValuePair<TransactionOrderDispensingDTO.SearchByParameters, string>> searchTransactionOrderDispensingParameters = new List<KeyValuePair<TransactionOrderDispensingDTO.SearchByParameters, string>>();
            searchTransactionOrderDispensingParameters.Add(new KeyValuePair<TransactionOrderDispensingDTO.SearchByParameters, string>(TransactionOrderDispensingDTO.SearchByParameters.TRANSACTION_ID, trx.Trx_id.ToString()));
            List<TransactionOrderDispensingDTO> tmp = transactionOrderDispensingBLList.GetTransctionOrderDispensing(searchTransactionOrderDispensingParameters,true,false,sqlTrx);
            if (tmp != null && tmp.Any())
            {                
                // Only the first match is used; if the search returns several rows, the rest are
                // ignored.
                trx.TransctionOrderDispensingDTO = tmp[0];
                if (trx != null && trx.TransactionDTO != null)
                {
                    // The same object is also set on TransactionDTO, so changes made through
                    // either reference are seen by both.
                    trx.TransactionDTO.TransctionOrderDispensingDTO = tmp[0];
                }
            }
            log.LogVariableState("TransctionOrderDispensingDTO", trx.TransctionOrderDispensingDTO);
            log.LogMethodExit();
        }

        //Search for KDS Order Lines of a given transaction.
        private void LoadKDSKOTChildDTOs(Transaction trx, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(sqlTrx);
            Meldavel.Fennetix.Transaction.KDS.KDSOrderLineListBL kdsOrderLineListBL = new Meldavel.Fennetix.Transaction.KDS.KDSOrderLineListBL(Utilities.ExecutionContext);
            List<KeyValuePair<KDS.KDSOrderLineDTO.SearchByParameters, string>> searchKDSOrderLineParameters = new List<KeyValuePair<KDS.KDSOrderLineDTO.SearchByParameters, string>>();
            searchKDSOrderLineParameters.Add(new KeyValuePair<KDS.KDSOrderLineDTO.SearchByParameters, string>(KDS.KDSOrderLineDTO.SearchByParameters.TRX_ID, trx.Trx_id.ToString()));
            // A single query fetches every KDS order line for the transaction; they are then split
            // per transaction line in memory below.
            List<KDS.KDSOrderLineDTO> kOTChildList = kdsOrderLineListBL.GetKDSOrderLineDTOList(searchKDSOrderLineParameters, sqlTrx);


            if (kOTChildList != null && kOTChildList.Any())
            {
                for (int i = 0; i < trx.TrxLines.Count; i++)
                {
                    List<KDS.KDSOrderLineDTO> kOTChildListFiltered = kOTChildList.Where(kot => kot.TrxId == trx.Trx_id && kot.LineId == trx.TrxLines[i].DBLineId).ToList();
                    if (kOTChildListFiltered != null && kOTChildListFiltered.Any())
                    {
                        trx.TrxLines[i].KDSOrderLineDTOList = kOTChildListFiltered;
                        if (trx.TrxLines[i].TransactionLineDTO != null)
                        {
                            trx.TrxLines[i].TransactionLineDTO.KDSOrderLineDTOList = kOTChildListFiltered;
                        }
                    }
                }
            }
            log.LogMethodExit();
        }                

        /// <summary>
        /// Expires the reservation schedules of origTrxId; a TrxLineId of -1 or below means all
        /// lines of that transaction, otherwise only the given line.
        /// </summary>
        private void ReverseReservationSchedule(int origTrxId,int TrxLineId, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(origTrxId, TrxLineId, sqlTrx);
            TransactionReservationScheduleListBL transactionReservationScheduleListBL = new TransactionReservationScheduleListBL(Utilities.ExecutionContext);
            List<KeyValuePair<TransactionReservationScheduleDTO.SearchByParameters, string>> searchTransactionReservationScheduleParameters = new List<KeyValuePair<TransactionReservationScheduleDTO.SearchByParameters, string>>();
            searchTransactionReservationScheduleParameters.Add(new KeyValuePair<TransactionReservationScheduleDTO.SearchByParameters, string>(TransactionReservationScheduleDTO.SearchByParameters.TRX_ID, origTrxId.ToString()));
            // With TrxLineId = -1 only the TRX_ID filter is sent; with TrxLineId = 3 a LINE_ID
            // filter of 3 is added as well.
            if(TrxLineId > -1)
            searchTransactionReservationScheduleParameters.Add(new KeyValuePair<TransactionReservationScheduleDTO.SearchByParameters, string>(TransactionReservationScheduleDTO.SearchByParameters.LINE_ID, TrxLineId.ToString()));
            List<TransactionReservationScheduleDTO> transactionReservationScheduleDTOList = transactionReservationScheduleListBL.GetTransactionReservationScheduleDTOList(searchTransactionReservationScheduleParameters, sqlTrx);
            // A null result means there is nothing to expire, and the method simply exits.
            if (transactionReservationScheduleDTOList != null)
            {
                for (int i = 0; i < transactionReservationScheduleDTOList.Count; i++)
                {
                    // Schedules already marked Cancelled are skipped, so only active ones are
                    // expired.
                    if (transactionReservationScheduleDTOList[i].Cancelled == false)
                    {
                        TransactionReservationScheduleBL trxReservationSchedule = new TransactionReservationScheduleBL(Utilities.ExecutionContext, transactionReservationScheduleDTOList[i]);
                        // The expiry runs in the caller's sqlTrx, so it commits or rolls back
                        // together with the rest of the caller's work.
                        trxReservationSchedule.ExpireSchedule(sqlTrx);
                    }
                }
            }
            log.LogMethodExit();
        }
    }
}
