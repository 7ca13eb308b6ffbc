/*
 * Wraps one order dispensing record and changes which rider delivers it through the delivery
 * details saved under it. The record is either passed in or read by id, and its delivery details
 * can be loaded at construction. AssignRider inserts or updates details tied to the record's id as
 * active, and UnAssignRider marks saved details of the same record inactive. Both rider methods
 * read the wrapped record, so it must be non-null before they are called. Each of them takes its
 * own optional SqlTransaction.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Languages;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// The order dispensing record of a transaction: assigns and unassigns the rider who delivers the order
    /// </summary>
    public class TransactionOrderDispensingBL
    {
        private static readonly Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private readonly ExecutionContext executionContext;
        /// <summary>
        /// Set only in the constructors; AssignRider adds to the delivery details list of the
        /// object it holds.
        /// </summary>
        private TransactionOrderDispensingDTO transactionOrderDispensingDTO;

        /// <summary>
        /// Wraps the given record; loadChildRecords reads its delivery details, only the active ones when activeChildRecords is true
        /// </summary>
        public TransactionOrderDispensingBL(ExecutionContext executionContext, TransactionOrderDispensingDTO transactionOrderDispensingDTO,
                                            bool loadChildRecords = false, bool activeChildRecords = false, SqlTransaction sqlTransaction = null)
        {
            log.LogMethodEntry(executionContext, transactionOrderDispensingDTO, loadChildRecords, activeChildRecords, sqlTransaction);
            this.executionContext = executionContext;
            this.transactionOrderDispensingDTO = transactionOrderDispensingDTO;
            // Details are loaded only for a saved record, one with an id of 0 or more; a null or
            // unsaved record is wrapped as given.
            if (loadChildRecords && transactionOrderDispensingDTO != null && transactionOrderDispensingDTO.TransactionOrderDispensingId > -1)
            {
                LoadDeliveryDetails(activeChildRecords, sqlTransaction);
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Reads the record with the given id; throws EntityNotFoundException when there is none
        /// </summary>
        public TransactionOrderDispensingBL(ExecutionContext executionContext, int transactionOrderDispensingId,
                                            bool loadChildRecords = false, bool activeChildRecords = false, SqlTransaction sqlTransaction = null)
        {
            log.LogMethodEntry(executionContext, transactionOrderDispensingId, loadChildRecords, activeChildRecords, sqlTransaction);
            this.executionContext = executionContext;
            TransactionOrderDispensingDataHandler transactionOrderDispensingDataHandler = new TransactionOrderDispensingDataHandler(sqlTransaction);
            // Returns null when no row has the id, which the next check turns into an exception.
            transactionOrderDispensingDTO = transactionOrderDispensingDataHandler.GetTransactionOrderDispensingDTO(transactionOrderDispensingId);
            if (transactionOrderDispensingDTO == null)
            {
                // The message comes from the message container for the current execution context,
                // with the entity name and the id as arguments.
                string message = MessageContainerList.GetMessage(executionContext, 2196, "TransactionOrderDispensing", transactionOrderDispensingId);
                log.LogMethodExit(null, "Throwing Exception - " + message);
                throw new EntityNotFoundException(message);
            }
            // No id check is needed here, unlike in the other constructor, because the record was
            // just read from storage.
            if (loadChildRecords)
            {
                LoadDeliveryDetails(activeChildRecords, sqlTransaction);
            }
            log.LogMethodExit();
        }

        private void LoadDeliveryDetails(bool activeChildRecords, SqlTransaction sqlTransaction)
        {
            log.LogMethodEntry(activeChildRecords, sqlTransaction);
            TransactionDeliveryDetailsDataHandler transactionDeliveryDetailsDataHandler = new TransactionDeliveryDetailsDataHandler(sqlTransaction);
            // Replaces any list already on the DTO; the single id is passed as a one-item list to
            // the batch reader.
            transactionOrderDispensingDTO.TransactionDeliveryDetailsDTOList = transactionDeliveryDetailsDataHandler.GetTransactionDeliveryDetailsDTOList(
                                                                                new List<int>() { transactionOrderDispensingDTO.TransactionOrderDispensingId }, activeChildRecords);
            log.LogMethodExit();
        }

        /// <summary>
        /// Assigns the rider of the delivery details to the order: saves the details as active details of this order
        /// </summary>
        public void AssignRider(TransactionDeliveryDetailsDTO transactionDeliveryDetailsDTO, SqlTransaction sqlTransaction = null)
        {
            log.LogMethodEntry(transactionDeliveryDetailsDTO, sqlTransaction);
            // A RiderId below 0 counts as no rider, so details without one are rejected before
            // anything is written.
            if (transactionDeliveryDetailsDTO == null || transactionDeliveryDetailsDTO.RiderId < 0)
            {
                string message = MessageContainerList.GetMessage(executionContext, "Cannot assign rider as the delivery details do not name a rider");
                log.LogMethodExit(null, "Throwing Validation Exception - " + message);
                throw new ValidationException(message);
            }
            // The details are tied to this record and made active, whatever values they carried
            // before.
            transactionDeliveryDetailsDTO.TransactionOrderDispensingId = transactionOrderDispensingDTO.TransactionOrderDispensingId;
            transactionDeliveryDetailsDTO.IsActive = true;
            TransactionDeliveryDetailsDataHandler transactionDeliveryDetailsDataHandler = new TransactionDeliveryDetailsDataHandler(sqlTransaction);
            // An id below 0 marks details that were never saved. These are inserted with the user
            // and site ids; saved details are updated with the user id only.
            if (transactionDeliveryDetailsDTO.TransactionDeliveryDetailsId < 0)
            {
                transactionDeliveryDetailsDataHandler.Insert(transactionDeliveryDetailsDTO, executionContext.GetUserId(), executionContext.GetSiteId());
                // The list is created on first use, because it stays null when no details were
                // loaded.
                if (transactionOrderDispensingDTO.TransactionDeliveryDetailsDTOList == null)
                {
                    transactionOrderDispensingDTO.TransactionDeliveryDetailsDTOList = new List<TransactionDeliveryDetailsDTO>();
                }
                // Only newly inserted details are added here; updated details are neither looked
                // up in the list nor added to it.
                transactionOrderDispensingDTO.TransactionDeliveryDetailsDTOList.Add(transactionDeliveryDetailsDTO);
            }
            else
            {
                transactionDeliveryDetailsDataHandler.Update(transactionDeliveryDetailsDTO, executionContext.GetUserId());
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Unassigns the rider of the saved delivery details of this order: the details become inactive
        /// </summary>
        public void UnAssignRider(TransactionDeliveryDetailsDTO transactionDeliveryDetailsDTO, SqlTransaction sqlTransaction = null)
        {
            log.LogMethodEntry(transactionDeliveryDetailsDTO, sqlTransaction);
            // Rejects null details, details never saved (id below 0) and details that belong to
            // another dispensing record.
            if (transactionDeliveryDetailsDTO == null || transactionDeliveryDetailsDTO.TransactionDeliveryDetailsId < 0
                || transactionDeliveryDetailsDTO.TransactionOrderDispensingId != transactionOrderDispensingDTO.TransactionOrderDispensingId)
            {
                string message = MessageContainerList.GetMessage(executionContext, "Cannot unassign rider as the delivery details are not those of the order");
                log.LogMethodExit(null, "Throwing Validation Exception - " + message);
                throw new ValidationException(message);
            }
            // The row is kept and only marked inactive; this method does not remove the details
            // from the in-memory list.
            transactionDeliveryDetailsDTO.IsActive = false;
            TransactionDeliveryDetailsDataHandler transactionDeliveryDetailsDataHandler = new TransactionDeliveryDetailsDataHandler(sqlTransaction);
            transactionDeliveryDetailsDataHandler.Update(transactionDeliveryDetailsDTO, executionContext.GetUserId());
            log.LogMethodExit();
        }

        /// <summary>
        /// Gets the order dispensing record
        /// </summary>
        public TransactionOrderDispensingDTO TransctionOrderDispensingDTO
        {
            // Returns the wrapped object itself, so details added by AssignRider show up in its
            // list.
            get { return transactionOrderDispensingDTO; }
        }
    }
}
