/*
 * Loads transactions for the given search parameters and, on request, fills each one with its
 * lines, its order dispensing record and its payments. The transaction rows come first from
 * TransactionDataHandler. Lines are then read in one batch for all returned ids and split per
 * transaction, while dispensing records and payments are queried once per transaction. The same
 * optional SqlTransaction goes to every reader, and all loaded transactions end with IsChanged set
 * to false.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Device.PaymentGateway;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Lists transactions with their lines and payments
    /// </summary>
    public class TransactionListBL
    {
        private static readonly Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Passed on to the order dispensing list reader; the transactions, lines and payments are
        /// read without it.
        /// </summary>
        private readonly ExecutionContext executionContext;

        /// <summary>
        /// Parameterized constructor
        /// </summary>
        public TransactionListBL(ExecutionContext executionContext)
        {
            log.LogMethodEntry(executionContext);
            this.executionContext = executionContext;
            log.LogMethodExit();
        }

        /// <summary>
        /// Returns the transactions matching the search parameters, by transaction id; one page of them
        /// when pageSize is above 0 (pages count from 0). loadChildRecords reads their lines, only the
        /// lines not cancelled when activeChildRecords is true, and their order dispensing with its delivery
        /// details; loadPayments reads their payments.
        /// With utilities, the net amounts are rounded to its rounding precision, away from zero.
        /// </summary>
        public List<TransactionDTO> GetTransactionDTOList(List<KeyValuePair<TransactionDTO.SearchByParameters, string>> searchParameters, Utilities utilities,
                                                          SqlTransaction sqlTransaction = null, int pageNumber = 0, int pageSize = 0,
                                                          bool loadChildRecords = true, bool activeChildRecords = false, bool loadPayments = true)
        {
            log.LogMethodEntry(searchParameters, utilities, sqlTransaction, pageNumber, pageSize, loadChildRecords, activeChildRecords, loadPayments);
            TransactionDataHandler transactionDataHandler = new TransactionDataHandler(sqlTransaction);
            List<TransactionDTO> transactionDTOList = transactionDataHandler.GetTransactionDTOList(searchParameters, pageNumber, pageSize);
            // With no matching transactions every later step is skipped and the empty list is
            // returned.
            if (transactionDTOList.Any())
            {
                if (utilities != null)
                {
                    foreach (TransactionDTO transactionDTO in transactionDTOList)
                    {
                        // Reads .Value of the net amount and rounds away from zero. For example,
                        // with precision 2, 10.125 becomes 10.13 and -10.125 becomes -10.13, where
                        // the default to-even rounding would give 10.12.
                        transactionDTO.TransactionNetAmount = Math.Round(transactionDTO.TransactionNetAmount.Value, utilities.FennetixEnv.RoundingPrecision, MidpointRounding.AwayFromZero);
                    }
                }
                if (loadChildRecords)
                {
                    TransactionLineDataHandler transactionLineDataHandler = new TransactionLineDataHandler(sqlTransaction);
                    // One query covers all transaction ids instead of one query per transaction;
                    // activeChildRecords drops cancelled lines.
                    List<TransactionLineDTO> transactionLineDTOList = transactionLineDataHandler.GetTransactionLineDTOList(transactionDTOList.Select(x => x.TransactionId).ToList(), activeChildRecords);
                    TransactionOrderDispensingListBL transactionOrderDispensingListBL = new TransactionOrderDispensingListBL(executionContext);
                    foreach (TransactionDTO transactionDTO in transactionDTOList)
                    {
                        // Each transaction gets its own list in LineId order from the batch; a
                        // transaction without lines gets an empty list, not null.
                        transactionDTO.TransactionLinesDTOList = transactionLineDTOList.Where(x => x.TransactionId == transactionDTO.TransactionId).ToList();
                        List<KeyValuePair<TransactionOrderDispensingDTO.SearchByParameters, string>> dispensingSearchParameters = new List<KeyValuePair<TransactionOrderDispensingDTO.SearchByParameters, string>>();
                        dispensingSearchParameters.Add(new KeyValuePair<TransactionOrderDispensingDTO.SearchByParameters, string>(TransactionOrderDispensingDTO.SearchByParameters.TRANSACTION_ID, transactionDTO.TransactionId.ToString()));
                        // Only the first dispensing record is kept; when none is found the
                        // property is null.
                        transactionDTO.TransctionOrderDispensingDTO = transactionOrderDispensingListBL.GetTransctionOrderDispensing(dispensingSearchParameters, true, activeChildRecords, sqlTransaction).FirstOrDefault();
                    }
                }
                if (loadPayments)
                {
                    // Built without the execution context. Each transaction's payments are read by
                    // a separate query on its id.
                    TransactionPaymentsListBL transactionPaymentsListBL = new TransactionPaymentsListBL();
                    foreach (TransactionDTO transactionDTO in transactionDTOList)
                    {
                        List<KeyValuePair<TransactionPaymentsDTO.SearchByParameters, string>> paymentSearchParameters = new List<KeyValuePair<TransactionPaymentsDTO.SearchByParameters, string>>();
                        paymentSearchParameters.Add(new KeyValuePair<TransactionPaymentsDTO.SearchByParameters, string>(TransactionPaymentsDTO.SearchByParameters.TRX_ID, transactionDTO.TransactionId.ToString()));
                        transactionDTO.TrxPaymentsDTOList = transactionPaymentsListBL.GetTransactionPaymentsDTOList(paymentSearchParameters, sqlTransaction);
                    }
                }
                foreach (TransactionDTO transactionDTO in transactionDTOList)
                {
                    // Runs after lines, dispensing and payments are assigned, so the loaded
                    // transactions are returned as unchanged whatever those assignments did to the
                    // flag.
                    transactionDTO.IsChanged = false;
                }
            }
            log.LogMethodExit(transactionDTOList);
            return transactionDTOList;
        }
    }
}
