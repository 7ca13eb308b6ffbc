/*
 * Extends the partial Transaction class with reservation rescheduling, security-token lookup or
 * creation, reversal detection, subscription card storage and messaging, shortcut overloads for
 * adding lines, and updates to saved check-in and notification-tag lines. RescheduleReservation
 * drives the main flow: it shifts card entitlements by the gap between the current and new
 * schedule slots, reschedules attraction lines against the site's master schedules, saves the new
 * slots, then recomputes amounts and saves the order. Rescheduling, the subscription and messaging
 * methods and the two line-update methods all pass on the SqlTransaction they receive, and none of
 * them commits it. The master schedule list is cached in a field and reused by later reschedules.
 * The check-in and tag methods report any failure as false, while most other failures surface as
 * ValidationException with a localized message.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Linq;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Customer;
using Meldavel.Fennetix.Device;
using Meldavel.Fennetix.Device.PaymentGateway;
using Meldavel.Fennetix.Languages;
using Meldavel.Fennetix.Product;
using Meldavel.Fennetix.Communication;
using Meldavel.Fennetix.Promotions;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Meldavel.Core.GenericUtilities;

namespace Meldavel.Fennetix.Transaction
{
    public partial class Transaction
    {
        /// <summary>
        /// Reschedules a booked reservation inside the caller's transaction. Schedule entries with
        /// TrxId -1 are the new, unsaved slot and entries carrying this transaction's Trx_id are
        /// the current slot. Entitlements are shifted and attractions are rescheduled first, then
        /// slots are saved and TrxDate is moved. The order is saved last. If there are no schedule
        /// lines, or none of them is valid, it throws ValidationException with message 1824 built
        /// around message 2701.
        /// </summary>
        public void RescheduleReservation(bool allowOverride, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(allowOverride, sqlTrx);
            // This runs before anything is read or changed, so the rest of the method works on a
            // reservation that has already passed CanRescheduleReservation.
            CanRescheduleReservation(allowOverride);
            List<TransactionLine> scheduleLines = GetScheduleTransactionLines();
            TransactionLine bookingTransactionLine = GetBookingProductTransactionLine();
            TransactionLine bookingTransactionParentScheduleLine = GetBookingProductParentScheduleLine();
            if (scheduleLines != null && scheduleLines.Any())
            {
                List<TransactionLine> validScheduleLines = scheduleLines.Where(tl => tl.LineValid).ToList();
                if (validScheduleLines != null && validScheduleLines.Any())
                {

                    // Of the parent schedule line's non-cancelled entries, this picks the first
                    // one that is not yet tied to a transaction (TrxId -1).
                    TransactionReservationScheduleDTO fromReservationScheduleDTO = bookingTransactionParentScheduleLine.TransactionReservationScheduleDTOList.Find( trs => trs.Cancelled == false && trs.TrxId == -1);
                    // This picks the first non-cancelled entry that already has a transaction id.
                    // Both entries are later handed to each attraction line as its to and from
                    // slots.
                    TransactionReservationScheduleDTO toReservationScheduleDTO = bookingTransactionParentScheduleLine.TransactionReservationScheduleDTOList.Find( trs => trs.Cancelled == false && trs.TrxId > -1);
                    // Only valid lines that carry a card number have entitlements to shift, so
                    // lines without a card are left out.
                    List<TransactionLine> currentLines = TrxLines.Where(tl => tl.LineValid && string.IsNullOrWhiteSpace(tl.CardNumber) == false).ToList();
                    if (currentLines != null && currentLines.Any())
                    {
                        // For each valid schedule line this finds the non-cancelled entry for this
                        // transaction, then takes the earliest from-date across them. The max on
                        // the next line gives the latest to-date across the same entries.
                        DateTime currentTrxReservationScheduleDateTime = validScheduleLines.Min(tl => tl.TransactionReservationScheduleDTOList.Find(trs => trs.Cancelled == false && trs.TrxId == Trx_id).ScheduleFromDate);
                        DateTime maxCurrentTrxReservationScheduleDateTime = validScheduleLines.Max(tl => tl.TransactionReservationScheduleDTOList.Find(trs => trs.Cancelled == false && trs.TrxId == Trx_id).ScheduleToDate);
                        DateTime rescheduledTrxReservationScheduleDateTime = validScheduleLines.Min(tl => tl.TransactionReservationScheduleDTOList.Find(trs => trs.Cancelled == false && trs.TrxId == -1).ScheduleFromDate);
                        // This is the signed shift applied to entitlements. For example, a current
                        // start of 10:00 moved to 14:30 gives 270 minutes, and moving it earlier
                        // gives a negative value. It is computed before the slots are saved
                        // further down, so it uses the entries as they stand at this point.
                        double reschdulingtimeInMins = (rescheduledTrxReservationScheduleDateTime - currentTrxReservationScheduleDateTime).TotalMinutes;
                        for (int i = 0; i < currentLines.Count; i++)
                        {
                            // Each card line is shifted by the same number of minutes, bounded by
                            // the latest current end time, within sqlTrx.
                            ReschduleCurrentLineEntitlements(Utilities, Trx_id, currentLines[i], reschdulingtimeInMins, maxCurrentTrxReservationScheduleDateTime, sqlTrx);
                        }

                    }
                    MasterScheduleList masterScheduleList = new MasterScheduleList(Utilities.ExecutionContext);
                    // The list lives in a field, so it is fetched once per Transaction instance
                    // and reused by later calls.
                    if (masterScheduleBLList == null)
                    {
                        //As the Scope of Master Schedule is Site wide,there is no much Dynamic Data(Entries are only available when a Master Schedule is Created/Saved/Update-Only in Setup/Across the day there may be 1-2 entries created),
                        //The Fetch will be done in a bulk to avoid Network Calls
                        masterScheduleBLList = masterScheduleList.GetAllMasterScheduleBLList();

                    }
                    List<TransactionLine> attractionLines = TrxLines.Where(tl => tl.LineValid && tl.ProductTypeCode == "ATTRACTION").ToList();
                    if (attractionLines != null && attractionLines.Any())
                    {
                        for (int i = 0; i < attractionLines.Count; i++)
                        {
                            // The index is taken from the full TrxLines list, invalid lines
                            // included, so it matches the line positions used elsewhere rather
                            // than the position within attractionLines.
                            int lineNumber = TrxLines.IndexOf(attractionLines[i]);
                            attractionLines[i].RescheduleReservationAttraction(Utilities.ExecutionContext, masterScheduleBLList, toReservationScheduleDTO, fromReservationScheduleDTO, lineNumber, sqlTrx);

                        }
                    }
                    for (int i = 0; i < validScheduleLines.Count; i++)
                    {
                        // Slots are saved only after entitlements and attractions have been
                        // handled from the entries read above.
                        validScheduleLines[i].SaveRescheduledReservationSlot(Utilities.ExecutionContext, sqlTrx);
                    }
                    // This is recomputed after the slots have been saved. It takes the earliest
                    // from-date among the non-cancelled entries that now match this transaction's
                    // id, and the same value becomes the entitlement reference date.
                    TrxDate = validScheduleLines.Min(tl => tl.TransactionReservationScheduleDTOList.Find(trs => trs.Cancelled == false && trs.TrxId == Trx_id).ScheduleFromDate);
                    EntitlementReferenceDate = TrxDate;
                    updateAmounts(true, sqlTrx, true);
                    string outstr = string.Empty;
                    // SaveOrder reports failure by a non-zero return with the reason in outstr.
                    // That reason is logged and thrown, so UpdateReservationTrxDate only runs
                    // after a successful save.
                    if (SaveOrder(ref outstr, sqlTrx) != 0)
                    {
                        log.Error(outstr);
                        throw new ValidationException(outstr);
                    }
                    UpdateReservationTrxDate(sqlTrx);
                }
                else
                {
                    throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, 1824, MessageContainerList.GetMessage(Utilities.ExecutionContext, 2701)));
                }
            }
            else
            {
                throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, 1824, MessageContainerList.GetMessage(Utilities.ExecutionContext, 2701)));
            }
            log.LogMethodExit();
        }


        /// <summary>
        /// Finds the schedule line that is the direct parent of the booking product line. The match
        /// is by object reference, and the parent must be valid and not cancelled. It returns null
        /// when TrxLines is null, when there are no schedule lines, when there is no booking line
        /// or when no parent matches. Exceptions are logged and rethrown unchanged.
        /// </summary>
        public TransactionLine GetBookingProductParentScheduleLine()
        {
            log.LogMethodEntry();
            TransactionLine bookingProductParentScheduleLine = null;
            try
            {
                if (TrxLines != null)
                {
                    List<TransactionLine> scheduleTransactionLines = GetScheduleTransactionLines();
                    if (scheduleTransactionLines != null && scheduleTransactionLines.Any() == true)
                    {
                        TransactionLine bookingProductTrxLine = GetBookingProductTransactionLine();
                        if (bookingProductTrxLine != null)
                        {
                            bookingProductParentScheduleLine = scheduleTransactionLines.Find(tl => tl.LineValid && tl.CancelledLine == false && tl == bookingProductTrxLine.ParentLine);
                        }
                    }
                }
            }
            catch(Exception exp)
            {
                log.Error(exp);
                log.LogMethodExit(exp.Message);
                throw;
            }
            log.LogMethodExit(bookingProductParentScheduleLine);
            return bookingProductParentScheduleLine;
        }

        public string GenerateTransactionBasedToken()
        {
            log.LogMethodEntry();
            string token = string.Empty;
            SecurityTokenListBL securityTokenList = new SecurityTokenListBL();
            List<KeyValuePair<SecurityTokenDTO.SearchByParameters, string>> searchByParametersList = new List<KeyValuePair<SecurityTokenDTO.SearchByParameters, string>>();
            searchByParametersList.Add(new KeyValuePair<SecurityTokenDTO.SearchByParameters, string>(SecurityTokenDTO.SearchByParameters.OBJECT_GUID, TrxGuid));
            searchByParametersList.Add(new KeyValuePair<SecurityTokenDTO.SearchByParameters, string>(SecurityTokenDTO.SearchByParameters.OBJECT_CODE, TRXTOKENOBJECTCODE));
            searchByParametersList.Add(new KeyValuePair<SecurityTokenDTO.SearchByParameters, string>(SecurityTokenDTO.SearchByParameters.IS_AUTO_GENERATED, "Y"));
            searchByParametersList.Add(new KeyValuePair<SecurityTokenDTO.SearchByParameters, string>(SecurityTokenDTO.SearchByParameters.IS_VERIFIED, "N"));
            List<SecurityTokenDTO> list = securityTokenList.GetSecurityTokenDTOList(searchByParametersList);
            if (list != null && list.Any())
            {
                // When several tokens match, the first one in the returned list is used.
                token = list[0].Token;
            }
            else
            {
                try
                {
                    SecurityTokenBL securityToken = new SecurityTokenBL(Utilities.ExecutionContext);
                    // The new token expires ten years after TrxDate. A TrxDate still at
                    // DateTime.MinValue is treated as unset, and server time plus ten years is
                    // used instead.
                    securityToken.GenerateToken(TrxGuid, TRXTOKENOBJECTCODE, "", TrxDate == DateTime.MinValue ? ServerDateTime.Now.AddYears(10) : TrxDate.AddYears(10));
                    token = securityToken.GetSecurityTokenDTO.Token;
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                    string errorMessage = MessageContainerList.GetMessage(Utilities.ExecutionContext, "Unexpected error while generating security token");
                    // The original exception is only written to the log. Callers receive a generic
                    // exception carrying the localized message.
                    throw new Exception(errorMessage);
                }
            }
            log.LogMethodExit(token);
            return token;
        }

        //Finding whether transaction is reversed transaction or not;
        public bool IsReversedTransaction(SqlTransaction sqlTransaction = null)
        {
            log.LogMethodEntry(sqlTransaction);
            bool returnValue = false;
            List<KeyValuePair<TransactionDTO.SearchByParameters, string>> trxSearchParameters = new List<KeyValuePair<TransactionDTO.SearchByParameters, string>>();
            trxSearchParameters.Add(new KeyValuePair<TransactionDTO.SearchByParameters, string>(TransactionDTO.SearchByParameters.ORIGINAL_TRX_ID, Trx_id.ToString()));
            trxSearchParameters.Add(new KeyValuePair<TransactionDTO.SearchByParameters, string>(TransactionDTO.SearchByParameters.SITE_ID, (Utilities.ExecutionContext.GetSiteId()).ToString()));
            TransactionListBL transactionList = new TransactionListBL(Utilities.ExecutionContext);
            List<TransactionDTO> trxList = transactionList.GetTransactionDTOList(trxSearchParameters, Utilities, sqlTransaction, 0, 1);
            if (trxList != null && trxList.Any())
            {
                returnValue = true;
            }
            log.LogMethodExit(returnValue);
            return returnValue;
        }

        /// <summary>
        /// Checks if the transaction has any subscription products or not
        /// </summary>
        /// <returns>Returns true if any line has subscription products</returns>
        public bool HasSubscriptionProducts()
        {
            log.LogMethodEntry();
            bool hasSubscriptionProducts = false;
            // A null TrxLines gives false. Only valid, non-cancelled lines with a subscription
            // header count.
            if (TrxLines != null && TrxLines.Exists(tl => tl.LineValid && tl.CancelledLine == false && tl.SubscriptionHeaderDTO != null))
            {
                hasSubscriptionProducts = true;
            }
            log.LogMethodExit(hasSubscriptionProducts);
            return hasSubscriptionProducts;
        }

        /// <summary>
        /// Stores the card used to pay for a subscription against the customer and returns its
        /// CustomerCreditCardsId. When closeTransaction is false, nothing is read or saved and -1
        /// is returned. Otherwise each missing prerequisite throws ValidationException: no payments
        /// (526), no matching credit-card payment (2878), no gateway record for it (2880), or no
        /// customer (2157).
        /// </summary>
        private int SaveCustomerCreditCardDetailsForSubscription(Transaction.TransactionLine transactionLine, bool closeTransaction, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(transactionLine, closeTransaction, sqlTrx);
            int customerCreditCardId = -1;
            if (closeTransaction)
            {
                if (TransactionPaymentsDTOList != null && TransactionPaymentsDTOList.Any())
                {
                    // The payment must be by credit card and either be authorized as
                    // HOLD_FOR_FUTURE_USAGE or already carry a customer card profile id. The first
                    // such payment wins.
                    TransactionPaymentsDTO transactionPaymentsDTO = TransactionPaymentsDTOList.Find(tp => (tp.SubscriptionAuthorizationMode == Device.PaymentGateway.SubscriptionAuthorizationMode.HOLD_FOR_FUTURE_USAGE
                    || string.IsNullOrWhiteSpace(tp.CustomerCardProfileId) == false
                    ) && tp.paymentModeDTO != null
                    && tp.paymentModeDTO.IsCreditCard);
                    if (transactionPaymentsDTO != null)
                    {
                        CCTransactionsPGWListBL ccTransactionsPGWListBL = new CCTransactionsPGWListBL();
                        List<KeyValuePair<CCTransactionsPGWDTO.SearchByParameters, string>> ccTransactionsPGWSearchParams = new List<KeyValuePair<CCTransactionsPGWDTO.SearchByParameters, string>>();
                        // The gateway record is looked up by the payment's CCResponseId within the
                        // current site. Its profile id and token id are what get stored.
                        ccTransactionsPGWSearchParams.Add(new KeyValuePair<CCTransactionsPGWDTO.SearchByParameters, string>(CCTransactionsPGWDTO.SearchByParameters.CCTRANSACTIONS_PGW_ID, transactionPaymentsDTO.CCResponseId.ToString()));
                        ccTransactionsPGWSearchParams.Add(new KeyValuePair<CCTransactionsPGWDTO.SearchByParameters, string>(CCTransactionsPGWDTO.SearchByParameters.SITE_ID, Utilities.ExecutionContext.GetSiteId().ToString()));
                        List<CCTransactionsPGWDTO> ccTransactionsPGWDTOs = ccTransactionsPGWListBL.GetCCTransactionsPGWDTOList(ccTransactionsPGWSearchParams, sqlTrx);
                        if (ccTransactionsPGWDTOs != null && ccTransactionsPGWDTOs.Any())
                        {
                            // The transaction's own customer is preferred. The primary card's
                            // customer is used only when the transaction has no saved customer (Id
                            // -1 or null).
                            CustomerDTO primaryCustomerDTO = customerDTO != null && customerDTO.Id > -1 ? customerDTO :
                                (PrimaryCard != null && PrimaryCard.customerDTO != null && PrimaryCard.customerDTO.Id > -1 ? PrimaryCard.customerDTO : null);
                            if (primaryCustomerDTO == null)
                            {
                                throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, 2157));
                            }
                            else
                            {
                                // Id -1 marks a new record. It is built first so that its customer
                                // id and token id can drive the duplicate search below.
                                CustomerCreditCardsDTO customerCreditCardsDTO = new CustomerCreditCardsDTO(-1, primaryCustomerDTO.Id, ccTransactionsPGWDTOs[0].CustomerCardProfileId, transactionPaymentsDTO.PaymentModeId, ccTransactionsPGWDTOs[0].TokenID, transactionPaymentsDTO.NameOnCreditCard, transactionPaymentsDTO.CreditCardNumber, transactionPaymentsDTO.CreditCardExpiry);
                                CustomerCreditCardsListBL customerCreditCardsListBL = new CustomerCreditCardsListBL(Utilities.ExecutionContext);
                                List<KeyValuePair<CustomerCreditCardsDTO.SearchByParameters, string>> customerCreditCardsSearchParams = new List<KeyValuePair<CustomerCreditCardsDTO.SearchByParameters, string>>();
                                customerCreditCardsSearchParams.Add(new KeyValuePair<CustomerCreditCardsDTO.SearchByParameters, string>(CustomerCreditCardsDTO.SearchByParameters.CUSTOMER_ID, customerCreditCardsDTO.CustomerId.ToString()));
                                customerCreditCardsSearchParams.Add(new KeyValuePair<CustomerCreditCardsDTO.SearchByParameters, string>(CustomerCreditCardsDTO.SearchByParameters.TOKEN_ID, customerCreditCardsDTO.TokenId));
                                List<CustomerCreditCardsDTO> customerCreditCardsDTOList = customerCreditCardsListBL.GetCustomerCreditCardsDTOList(customerCreditCardsSearchParams, Utilities, sqlTrx);
                                // When the customer already has a card with the same token, that
                                // stored record is reused so no second row is created. Only its
                                // profile id and expiry are refreshed, and every other field keeps
                                // its stored value.
                                if (customerCreditCardsDTOList != null && customerCreditCardsDTOList.Any())
                                {
                                    customerCreditCardsDTO = customerCreditCardsDTOList[0];
                                    customerCreditCardsDTO.CardProfileId = ccTransactionsPGWDTOs[0].CustomerCardProfileId;
                                    customerCreditCardsDTO.CardExpiry = transactionPaymentsDTO.CreditCardExpiry;
                                }
                                CustomerCreditCardsBL customerCreditCardsBL = new CustomerCreditCardsBL(Utilities.ExecutionContext, customerCreditCardsDTO);
                                customerCreditCardsBL.Save(sqlTrx);
                                customerCreditCardId = customerCreditCardsBL.CustomerCreditCardsDTO.CustomerCreditCardsId;
                            }
                        }
                        else
                        {
                            throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, 2880));
                        }
                    }
                    else
                    {
                        throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, 2878));
                    }
                }
                else
                {
                    throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, 526));
                }
            }
            log.LogMethodExit(customerCreditCardId);
            return customerCreditCardId;
        }

        /// <summary>
        /// Sends one ONSUBSCRIPTIONPURCHASE message per qualifying subscription line. Nothing is
        /// sent for transactions in CANCELLED, PENDING or BOOKING status.
        /// </summary>
        internal void SendSubscriptionPurchaseMessage(MessagingClientDTO.MessagingChanelType messagingChanelType, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(messagingChanelType, sqlTrx);
            if (HasSubscriptionProducts())
            {
                log.Info("HasSubscriptionProducts proceed with messages");
                log.Debug(Status);
                if (TrxLines != null && Status != TrxStatus.CANCELLED && Status != TrxStatus.PENDING && Status != TrxStatus.BOOKING)
                {
                    // A qualifying line is valid and has a saved subscription header (id above -1)
                    // whose SourceSubscriptionHeaderId is -1. Unlike HasSubscriptionProducts, this
                    // filter does not check CancelledLine.
                    List<TransactionLine> subscriptionTransactionLines = TrxLines.Where(tl => tl.LineValid
                                                                                             && tl.SubscriptionHeaderDTO != null
                                                                                             && tl.SubscriptionHeaderDTO.SubscriptionHeaderId > -1
                                                                                             && tl.SubscriptionHeaderDTO.SourceSubscriptionHeaderId == -1
                                                                                             ).ToList();
                    log.Debug(subscriptionTransactionLines);
                    if (subscriptionTransactionLines != null && subscriptionTransactionLines.Any())
                    {
                        for (int i = 0; i < subscriptionTransactionLines.Count; i++)
                        {
                            SubscriptionEventsBL subscriptionEventsBL = new SubscriptionEventsBL(Utilities, FennetixFunctionEvents.ONSUBSCRIPTIONPURCHASE, subscriptionTransactionLines[i].SubscriptionHeaderDTO, this, sqlTrx);
                            subscriptionEventsBL.SendMessage(messagingChanelType, sqlTrx);
                        }
                    }
                }
            }
            log.LogMethodExit();
        }

        public void SendTransactionPurchaseMessage(MessagingClientDTO.MessagingChanelType messagingChanelType, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(messagingChanelType, sqlTrx);
            string allow_Trx_Print = FennetixDefaultContainerList.GetFennetixDefault(Utilities.ExecutionContext, "ALLOW_TRX_PRINT_BEFORE_SAVING");
            // The purchase message goes out in two cases. Either the ALLOW_TRX_PRINT_BEFORE_SAVING
            // default is exactly "Y", whatever the status, or the transaction is CLOSED and has
            // either a customer DTO or a non-empty customer identifier.
            if (allow_Trx_Print == "Y" || (Status == TrxStatus.CLOSED && (customerDTO != null || !string.IsNullOrEmpty(customerIdentifier))))
            {
                TransactionEventsBL transactionEventsBL = new TransactionEventsBL(Utilities.ExecutionContext, Utilities, FennetixFunctionEvents.ONPURCHASESAVE, this, null, null, sqlTrx);
                transactionEventsBL.SendMessage(messagingChanelType, null, sqlTrx);
            }
            log.LogMethodExit();
        }
        public int createTransactionLine(Card inCard, int productId, decimal in_quantity, ref string message, SubscriptionHeaderDTO subscriptionHeaderDTO)
        {
            log.LogMethodEntry(inCard, productId, in_quantity, message, subscriptionHeaderDTO);
            log.LogVariableState("message", message);
            // Passes -1 for the price to the full overload. The remaining options are fixed, and
            // the subscription header is forwarded. The message is passed by ref, so any text the
            // full overload sets reaches the caller.
            int returnValue = createTransactionLine(inCard, productId, -1, in_quantity, ref message, null, true, null, -1, null, subscriptionHeaderDTO);
            log.LogMethodExit(returnValue);
            return returnValue;
        }


        public int createTransactionLine(Card inCard, int productId, double in_price, decimal in_quantity, ref string message, SubscriptionHeaderDTO subscriptionHeaderDTO)
        {
            log.LogMethodEntry(inCard, productId, in_price, in_quantity, message, subscriptionHeaderDTO);
            log.LogVariableState("message", message);
            // This is the same as the previous overload except that the caller's price is passed
            // through instead of -1.
            int returnValue = createTransactionLine(inCard, productId, in_price, in_quantity, ref message, null, true, null, -1, null, subscriptionHeaderDTO);
            log.LogMethodExit(returnValue);
            return returnValue;
        }

        /// <summary>
        /// Finishes check-in for a saved line (DBLineId above -1) that is valid and has a card and
        /// a check-in detail. Lines that fail these checks are skipped but still return true. Any
        /// exception is logged and turned into false without rethrowing, so writes already made in
        /// TrxTransacation stay there and the caller must check the result.
        /// </summary>
        public bool UpdateCheckInLine(TransactionLine trxLine, int lineNumber, SqlTransaction TrxTransacation = null)
        {
            log.LogMethodEntry(trxLine, lineNumber, TrxTransacation);
            try
            {
                if (trxLine.DBLineId > -1 && trxLine.card != null)
                {
                    if (trxLine.LineCheckInDetailDTO != null && trxLine.LineValid == true)
                    {
                        // A card is created when it has no id yet, or when it is marked NEW but
                        // the cards table has no row with its id. The line's face value is copied
                        // onto the card first so that the card is created with it.
                        if (trxLine.card != null &&
                            (trxLine.card.card_id == -1 ||
                            (trxLine.card.CardStatus == "NEW" &&
                             Utilities.executeScalar(@"select top 1 1 
                                                        from cards 
                                                        where card_id = @cardId", TrxTransacation, new SqlParameter("@cardId", trxLine.card.card_id)) == null)))
                        {
                            trxLine.card.face_value = trxLine.face_value;
                            trxLine.card.createCard(TrxTransacation);
                        }
                        CheckInDetailBL checkInDetailBL = new CheckInDetailBL(Utilities.ExecutionContext, trxLine.LineCheckInDetailDTO.CheckInDetailId, false, false, TrxTransacation);
                        // Games, credit plus and discounts are created only while the check-in is
                        // PENDING. After that the status becomes ORDERED, so a later call for the
                        // same line does not create them a second time.
                        if (trxLine.LineCheckInDetailDTO.Status == CheckInStatus.PENDING)
                        {
                            this.CreateCardGames(TrxTransacation, trxLine.card.card_id, trxLine.ProductID, Trx_id,
                                                                       lineNumber, trxLine);
                            this.CreateCardCreditPlus(TrxTransacation, trxLine.card.card_id, trxLine.ProductID, Trx_id, lineNumber, trxLine);
                            this.CreateCardDiscounts(TrxTransacation, Trx_id, trxLine.DBLineId, trxLine.card.card_id, lineNumber, trxLine);

                            trxLine.LineCheckInDetailDTO.Status = CheckInStatus.ORDERED;
                        }
                        SqlCommand updateCmd = Utilities.getCommand(TrxTransacation);
                        updateCmd.CommandText = @"update trx_lines 
                                                    set card_number = @CardNumber, 
                                                        card_id = @card_id, 
                                                        GamePlayId= @gamePlayId
                                                where TrxId = @TrxId and LineId = @LineId";
                        updateCmd.Parameters.Clear();
                        updateCmd.Parameters.AddWithValue("@CardNumber", trxLine.CardNumber);
                        updateCmd.Parameters.AddWithValue("@card_id", trxLine.card.card_id);
                        // A GameplayId of -1 means none and is stored as NULL.
                        updateCmd.Parameters.AddWithValue("@GamePlayId", trxLine.GameplayId == -1 ? DBNull.Value : (object)trxLine.GameplayId);
                        updateCmd.Parameters.AddWithValue("@TrxId", Trx_id);
                        updateCmd.Parameters.AddWithValue("@LineId", trxLine.DBLineId);
                        updateCmd.ExecuteNonQuery();

                        // The check-in detail is pointed at the card now linked to the line. The
                        // saved DTO then replaces the line's copy, so the line holds what was
                        // persisted.
                        trxLine.LineCheckInDetailDTO.CardId = trxLine.card.card_id;
                        trxLine.LineCheckInDetailDTO.AccountNumber = trxLine.card.CardNumber;
                        CheckInDetailBL newCheckInDetailBL = new CheckInDetailBL(Utilities.ExecutionContext, trxLine.LineCheckInDetailDTO);
                        newCheckInDetailBL.Save(TrxTransacation);
                        trxLine.LineCheckInDetailDTO = newCheckInDetailBL.CheckInDetailDTO;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
                log.LogMethodExit(false);
                return false;
            }
            log.LogMethodExit(true);
            return true;
        }

        /// <summary>
        /// Starts a notification tag at check-in time. It acts only on a saved, valid line with a
        /// card and a check-in detail whose tag DTO has no start date yet. As in UpdateCheckInLine,
        /// skipped lines return true and any exception is logged and returned as false.
        /// </summary>
        public bool UpdateNotificationTagIssuedLine(TransactionLine trxLine, int lineNumber, SqlTransaction TrxTransacation = null)
        {
            log.LogMethodEntry(trxLine, lineNumber, TrxTransacation);
            try
            {
                if (trxLine.DBLineId > -1 && trxLine.LineValid && trxLine.card != null)
                {
                    if (trxLine.NotificationTagIssuedDTO != null && trxLine.NotificationTagIssuedDTO.StartDate == DateTime.MinValue && trxLine.LineCheckInDetailDTO != null)
                    {
                        List<KeyValuePair<NotificationTagIssuedDTO.SearchByParameters, string>> searchParameters = new List<KeyValuePair<NotificationTagIssuedDTO.SearchByParameters, string>>();
                        searchParameters.Add(new KeyValuePair<NotificationTagIssuedDTO.SearchByParameters, string>(NotificationTagIssuedDTO.SearchByParameters.SITE_ID, Utilities.ExecutionContext.GetSiteId().ToString()));
                        searchParameters.Add(new KeyValuePair<NotificationTagIssuedDTO.SearchByParameters, string>(NotificationTagIssuedDTO.SearchByParameters.CARDID, trxLine.card.card_id.ToString()));
                        NotificationTagIssuedListBL notificationTagIssuedListBL = new NotificationTagIssuedListBL(Utilities.ExecutionContext);
                        List<NotificationTagIssuedDTO> notificationTagIssuedListDTO = notificationTagIssuedListBL.GetAllNotificationTagIssuedDTOList(searchParameters);
                        log.LogVariableState("notificationTagIssuedListDTO", notificationTagIssuedListDTO);
                        NotificationTagIssuedDTO notificationTagIssuedDTO = null;
                        // Among the tags issued to this card at the site, the earliest-issued one
                        // that has not started and has not expired is picked. No expiry, or an
                        // expiry after server time, counts as not expired. For example, with
                        // unstarted tags issued at 09:00 (expired) and 09:30 (open), the 09:30 tag
                        // is chosen.
                        if (notificationTagIssuedListDTO != null && notificationTagIssuedListDTO.Any() && notificationTagIssuedListDTO.Exists(tag => tag.StartDate == DateTime.MinValue))
                        {
                            notificationTagIssuedListDTO = notificationTagIssuedListDTO.OrderBy(x => x.IssueDate).ToList();
                            notificationTagIssuedDTO = notificationTagIssuedListDTO.Where(tag => tag.StartDate == DateTime.MinValue && (tag.ExpiryDate == DateTime.MinValue || tag.ExpiryDate > Utilities.getServerTime())).FirstOrDefault();
                            log.LogVariableState("notificationTagIssuedDTO", notificationTagIssuedDTO);
                        }
                        log.Debug("TransactionLine has  notificationTagIssuedDTO");
                        // When no issued tag qualifies, the line's own tag DTO is kept and started
                        // instead.
                        trxLine.NotificationTagIssuedDTO = notificationTagIssuedDTO ?? trxLine.NotificationTagIssuedDTO;
                        // A null CheckInTime leaves StartDate at DateTime.MinValue, so the line
                        // still counts as not started on a later call.
                        trxLine.NotificationTagIssuedDTO.StartDate = trxLine.LineCheckInDetailDTO.CheckInTime != null ? Convert.ToDateTime(trxLine.LineCheckInDetailDTO.CheckInTime) : DateTime.MinValue;
                        NotificationTagIssuedBL notificationTagIssuedBL = new NotificationTagIssuedBL(Utilities.ExecutionContext, trxLine.NotificationTagIssuedDTO);
                        notificationTagIssuedBL.Save(TrxTransacation);
                        // Each tag saved here also gets an entry in the transaction log that
                        // records the tag's card number, under the same database transaction.
                        InsertTrxLogs(Trx_id, trxLine.DBLineId, Utilities.FennetixEnv.LoginID, "RADIAN", "Radian data saved. Tag Number: " + trxLine.CardNumber, TrxTransacation);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
                log.LogMethodExit(false);
                return false;
            }
            log.LogMethodExit(true);
            return true;
        }

    }
}
