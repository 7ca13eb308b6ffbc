using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Customer;
using Meldavel.Fennetix.Device.PaymentGateway;
using Meldavel.Fennetix.Languages;
using Meldavel.Fennetix.Printer;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// TransactionBL works on a transaction sent as a TransactionDTO: it rebuilds it as a
    /// Transaction (newTrx), prices, saves and prints it. This piece holds the state, the
    /// constructors and the steps the other pieces share.
    /// </summary>
    public partial class TransactionBL
    {
        private static readonly logging.Logger log = new logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Token context of the security tokens that refer to a transaction.
        /// </summary>
        private const string TRXTOKENOBJECTCODE = "TRX_HEADER";

        private readonly ExecutionContext executionContext;
        private TransactionDTO transactionDTO;
        private Transaction newTrx;
        private Utilities utilities;

        /// <summary>
        /// Creates the business object of a transaction sent by a caller.
        /// </summary>
        /// <param name="executionContext">execution context</param>
        /// <param name="transactionDTO">transaction sent by the caller</param>
        public TransactionBL(ExecutionContext executionContext, TransactionDTO transactionDTO)
        {
            log.LogMethodEntry(executionContext, transactionDTO);
            this.executionContext = executionContext;
            if (transactionDTO == null)
            {
                string message = MessageContainerList.GetMessage(executionContext, "Transaction details are missing");
                log.LogMethodExit(null, "Throwing ValidationException - " + message);
                throw new ValidationException(message);
            }
            this.transactionDTO = transactionDTO;
            log.LogMethodExit();
        }

        /// <summary>
        /// Loads a saved transaction with its lines. TransactionDTO is null when there is no
        /// transaction with that id.
        /// </summary>
        /// <param name="executionContext">execution context</param>
        /// <param name="transactionId">transaction id</param>
        /// <param name="sqlTransaction">SQL transaction to read in</param>
        public TransactionBL(ExecutionContext executionContext, int transactionId, SqlTransaction sqlTransaction = null)
        {
            log.LogMethodEntry(executionContext, transactionId, sqlTransaction);
            this.executionContext = executionContext;
            TransactionListBL transactionListBL = new TransactionListBL(executionContext);
            List<KeyValuePair<TransactionDTO.SearchByParameters, string>> searchParameters = new List<KeyValuePair<TransactionDTO.SearchByParameters, string>>();
            searchParameters.Add(new KeyValuePair<TransactionDTO.SearchByParameters, string>(TransactionDTO.SearchByParameters.TRANSACTION_ID, transactionId.ToString()));
            List<TransactionDTO> transactionDTOList = transactionListBL.GetTransactionDTOList(searchParameters, new Utilities(executionContext), sqlTransaction);
            if (transactionDTOList != null && transactionDTOList.Any())
            {
                transactionDTO = transactionDTOList[0];
            }
            log.LogMethodExit(transactionDTO);
        }

        /// <summary>
        /// The transaction this object works on: the one sent by the caller, or the one loaded.
        /// </summary>
        public TransactionDTO TransactionDTO
        {
            get { return transactionDTO; }
        }

        /// <summary>
        /// Returns the Utilities of this object, made once from the execution context. The POS
        /// machine and POS type of the transaction, when it names them, replace those of the
        /// context, so the transaction is recorded against its own POS.
        /// </summary>
        private Utilities GetUtilities()
        {
            log.LogMethodEntry();
            if (utilities == null)
            {
                utilities = new Utilities(executionContext);
                if (transactionDTO != null)
                {
                    if (!string.IsNullOrEmpty(transactionDTO.PosMachine))
                    {
                        utilities.FennetixEnv.POSMachine = transactionDTO.PosMachine;
                    }
                    if (transactionDTO.POSMachineId > -1)
                    {
                        utilities.FennetixEnv.POSMachineId = transactionDTO.POSMachineId;
                    }
                    if (transactionDTO.POSTypeId > -1)
                    {
                        utilities.FennetixEnv.POSTypeId = transactionDTO.POSTypeId;
                    }
                }
            }
            log.LogMethodExit(utilities);
            return utilities;
        }

        /// <summary>
        /// Starts newTrx when there is none yet and refreshes its header from the transaction
        /// sent: guid, remarks, references, OTP, original transaction, customer and primary card.
        /// Values the request leaves empty keep what newTrx holds. A primary card that is not
        /// found is not set.
        /// </summary>
        /// <param name="utilities">Utilities of this object</param>
        private void CreateRefreshTransactionHeader(Utilities utilities)
        {
            log.LogMethodEntry(utilities);
            if (newTrx == null)
            {
                newTrx = new Transaction(utilities);
            }
            if (!string.IsNullOrEmpty(transactionDTO.Guid) && string.IsNullOrEmpty(newTrx.TrxGuid))
            {
                newTrx.TrxGuid = transactionDTO.Guid;
            }
            if (transactionDTO.Remarks != null)
            {
                newTrx.Remarks = transactionDTO.Remarks;
            }
            if (!string.IsNullOrEmpty(transactionDTO.CustomerIdentifier))
            {
                newTrx.customerIdentifier = transactionDTO.CustomerIdentifier;
            }
            if (!string.IsNullOrEmpty(transactionDTO.ExternalSystemReference))
            {
                newTrx.externalSystemReference = transactionDTO.ExternalSystemReference;
            }
            if (!string.IsNullOrEmpty(transactionDTO.OriginalSystemReference))
            {
                newTrx.originalSystemReference = transactionDTO.OriginalSystemReference;
            }
            if (!string.IsNullOrEmpty(transactionDTO.TransactionOTP))
            {
                newTrx.transactionOTP = transactionDTO.TransactionOTP;
            }
            if (transactionDTO.OriginalTransactionId > -1)
            {
                newTrx.OriginalTrxId = transactionDTO.OriginalTransactionId;
            }
            if (transactionDTO.CustomerId > -1
                && (newTrx.customerDTO == null || newTrx.customerDTO.Id != transactionDTO.CustomerId))
            {
                newTrx.customerDTO = new CustomerBL(executionContext, transactionDTO.CustomerId, true, true, null).CustomerDTO;
            }
            if (!string.IsNullOrEmpty(transactionDTO.PrimaryCard)
                && (newTrx.PrimaryCard == null || newTrx.PrimaryCard.CardNumber != transactionDTO.PrimaryCard))
            {
                Card primaryCard = new Card(transactionDTO.PrimaryCard, utilities.FennetixEnv.LoginID, utilities);
                if (primaryCard.card_id > -1)
                {
                    newTrx.PrimaryCard = primaryCard;
                }
                else
                {
                    log.Debug("Primary card " + transactionDTO.PrimaryCard + " is not found; the primary card is not set");
                }
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Creates one line of the transaction sent on newTrx and returns the notes of the line
        /// creation (empty when there are none). A line that newTrx already holds, by its line id
        /// or its client guid, is not created again. The price sent is used when the caller set it
        /// (UserPrice) or for a combo child, otherwise the product price applies. A child of a
        /// combo is linked to the combo's line. A refused line throws with the reason.
        /// </summary>
        /// <param name="transactionLineDTO">line sent</param>
        /// <param name="utilities">Utilities of this object</param>
        /// <param name="parentLineDTO">combo line sent, for a child of a combo</param>
        /// <returns>notes of the line creation</returns>
        private string CreateTransactionLine(TransactionLineDTO transactionLineDTO, Utilities utilities, TransactionLineDTO parentLineDTO = null)
        {
            log.LogMethodEntry(transactionLineDTO, utilities, parentLineDTO);
            if (newTrx.TrxLines.Exists(x => (transactionLineDTO.LineId > 0 && x.DBLineId == transactionLineDTO.LineId)
                                         || (!string.IsNullOrEmpty(transactionLineDTO.ClientGuid) && x.guid == transactionLineDTO.ClientGuid)))
            {
                log.LogMethodExit(string.Empty, "Line is already on the transaction");
                return string.Empty;
            }
            Card card = null;
            if (!string.IsNullOrEmpty(transactionLineDTO.CardNumber))
            {
                card = new Card(transactionLineDTO.CardNumber, utilities.FennetixEnv.LoginID, utilities);
            }
            double price = -1;
            if (transactionLineDTO.Price.HasValue && (transactionLineDTO.UserPrice || parentLineDTO != null))
            {
                price = Convert.ToDouble(transactionLineDTO.Price.Value);
            }
            decimal quantity = transactionLineDTO.Quantity.HasValue ? transactionLineDTO.Quantity.Value : 1;
            Transaction.TransactionLine trxLine = new Transaction.TransactionLine();
            trxLine.guid = string.IsNullOrEmpty(transactionLineDTO.ClientGuid) ? transactionLineDTO.Guid : transactionLineDTO.ClientGuid;
            Transaction.TransactionLine parentTrxLine = null;
            if (parentLineDTO != null)
            {
                parentTrxLine = newTrx.TrxLines.FirstOrDefault(x => x.guid == parentLineDTO.ClientGuid);
                trxLine.ComboChildLine = parentTrxLine != null;
            }
            // The line's remarks go in as the message: createTransactionLine keeps the incoming
            // message as the line's remarks and then returns its own notes in it.
            string message = transactionLineDTO.Remarks == null ? string.Empty : transactionLineDTO.Remarks;
            int result;
            if (parentTrxLine != null)
            {
                result = newTrx.createTransactionLine(card, transactionLineDTO.ProductId, price, quantity, parentTrxLine, ref message, trxLine, true, -1, transactionLineDTO.SubscriptionHeaderDTO);
            }
            else
            {
                result = newTrx.createTransactionLine(card, transactionLineDTO.ProductId, price, quantity, ref message, trxLine, true, null, -1, null, transactionLineDTO.SubscriptionHeaderDTO);
            }
            if (result != 0)
            {
                log.LogMethodExit(null, "Throwing ValidationException - " + message);
                throw new ValidationException(MessageContainerList.GetMessage(utilities.ExecutionContext, message));
            }
            log.LogMethodExit(message);
            return message;
        }

        /// <summary>
        /// Adds or updates the automatic service charge and gratuity lines of newTrx, as the
        /// site's settings ask.
        /// </summary>
        private void ApplyServiceChargeAndGratuity()
        {
            log.LogMethodEntry();
            newTrx.SetServiceCharges(null);
            newTrx.SetAutoGratuityAmount(null);
            log.LogMethodExit();
        }

        /// <summary>
        /// Saves newTrx: closed when the request asks to close the transaction, else as an open
        /// order. New payments sent with the request are saved with it. A failed save throws with
        /// the reason; the notes of the save are returned. The id of the saved transaction is set
        /// on the transaction sent.
        /// </summary>
        /// <param name="utilities">Utilities of this object</param>
        /// <returns>notes of the save</returns>
        private string SaveTransaction(Utilities utilities)
        {
            log.LogMethodEntry(utilities);
            if (transactionDTO.TrxPaymentsDTOList != null)
            {
                foreach (TransactionPaymentsDTO transactionPaymentsDTO in transactionDTO.TrxPaymentsDTOList)
                {
                    if (transactionPaymentsDTO.PaymentId == -1 && !newTrx.TransactionPaymentsDTOList.Contains(transactionPaymentsDTO))
                    {
                        newTrx.TransactionPaymentsDTOList.Add(transactionPaymentsDTO);
                    }
                }
            }
            string message = string.Empty;
            int result = transactionDTO.CloseTransaction ? newTrx.SaveTransacation(ref message) : newTrx.SaveOrder(ref message);
            if (result != 0)
            {
                log.LogMethodExit(null, "Throwing ValidationException - " + message);
                throw new ValidationException(MessageContainerList.GetMessage(utilities.ExecutionContext, message));
            }
            transactionDTO.TransactionId = newTrx.Trx_id;
            log.LogMethodExit(message);
            return message;
        }

        /// <summary>
        /// True when the transaction belongs to another site than the one this runs on: an
        /// order of the online (virtual) store that is executed here.
        /// </summary>
        private bool IsVirtualStore()
        {
            log.LogMethodEntry();
            bool virtualStore = transactionDTO != null
                                && transactionDTO.SiteId > -1
                                && transactionDTO.SiteId != executionContext.GetSiteId();
            log.LogMethodExit(virtualStore);
            return virtualStore;
        }

        /// <summary>
        /// Returns the site of the virtual store the transaction belongs to.
        /// </summary>
        private int GetVirtualSiteId()
        {
            log.LogMethodEntry();
            int virtualSiteId = transactionDTO.SiteId;
            log.LogMethodExit(virtualSiteId);
            return virtualSiteId;
        }

        /// <summary>
        /// Converts one side of a printed ticket to its DTO: paper size, background image and the
        /// printed elements, images as base 64 text. The back side is left to the caller. Returns
        /// null for no ticket.
        /// </summary>
        /// <param name="ticket">ticket side</param>
        private TicketDTO GetTicketDTOFromClsTicket(clsTicket ticket)
        {
            log.LogMethodEntry(ticket);
            if (ticket == null)
            {
                log.LogMethodExit(null, "No ticket");
                return null;
            }
            TicketDTO ticketDTO = new TicketDTO();
            ticketDTO.PaperSize = ticket.PaperSize;
            ticketDTO.BackgroundImageBase64 = ConvertImageToBase64String(ticket.BackgroundImage);
            if (ticket.PrintObjectList != null)
            {
                foreach (clsTicket.PrintObject printObject in ticket.PrintObjectList)
                {
                    TicketDTO.PrintObject printObjectDTO = new TicketDTO.PrintObject();
                    printObjectDTO.Location = printObject.Location;
                    printObjectDTO.Font = printObject.Font;
                    printObjectDTO.TextValue = printObject.TextValue;
                    printObjectDTO.ImageValueBase64 = ConvertImageToBase64String(printObject.ImageValue);
                    ticketDTO.PrintObjectList.Add(printObjectDTO);
                }
            }
            log.LogMethodExit(ticketDTO);
            return ticketDTO;
        }

        /// <summary>
        /// Throws when a rider cannot be unassigned: the transaction is cancelled or abandoned, or
        /// it has no order dispensing details.
        /// </summary>
        private void CanUnAssignRider()
        {
            log.LogMethodEntry();
            if (transactionDTO.Status == Transaction.TrxStatus.CANCELLED.ToString() || transactionDTO.Status == Transaction.TrxStatus.SYSTEMABANDONED.ToString())
            {
                string cannotUnAssignRiderMessage = MessageContainerList.GetMessage(executionContext, "Cannot unassign rider as the transaction is cancelled");
                log.Error(cannotUnAssignRiderMessage);
                throw new ValidationException(cannotUnAssignRiderMessage);
            }
            if (transactionDTO.TransctionOrderDispensingDTO == null)
            {
                string orderDispensingDetailsMissingMessage = MessageContainerList.GetMessage(executionContext, "Cannot unassign rider as order dispensing details are missing for the transaction");
                log.Error(orderDispensingDetailsMissingMessage);
                throw new ValidationException(orderDispensingDetailsMissingMessage);
            }
            log.LogMethodExit();
        }
    }
}
