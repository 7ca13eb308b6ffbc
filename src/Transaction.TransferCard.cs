/*
 * Moves one card's account, locker and transaction links onto another card, and runs the
 * per-transaction fiscalization and locker-status steps of the Transaction class. TransferCard
 * first checks that the source account is unchanged. It reprograms any locker allocation onto the
 * new card's reader and copies the card attributes in memory. It then swaps the card numbers in
 * the database, in its own SQL transaction or in one the caller passes.
 * DoImmediatePostForFiscalization reads the override rules kept in
 * TrxPOSPrinterOverrideRulesDTOList, which ReloadTrxPOSPrinterOverLoadOptions refreshes from the
 * database for saved transactions.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Windows;
using System.Diagnostics;
using Meldavel.Fennetix.Customer.Accounts;
using System.Linq;
using Meldavel.Fennetix.User;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Maintenance;
using Meldavel.Fennetix.POS;
using Meldavel.Fennetix.JobUtils;
using Meldavel.Fennetix.Languages;

namespace Meldavel.Fennetix.Transaction
{
    public partial class Transaction
    {
        /// <summary>
        /// This function transfers the cards between the given 2 cards. Card can be a mifare or non-mifare card and can be either part of a transaction or directly issued to customer. 
        /// This includes all the logic which includes a) All the credits, time, date between 2 cards b) Locker Allocation related to card if any  
        /// </summary>
        /// <param name="fromCard">Card from which cards details needs to be transferred</param>
        /// <param name="toCard">Card to which cards detials needs to be transferred</param>
        /// <param name="remarks">Remarks related to which transfer card is done</param>
        /// <param name="inSQLTrx">sqlTransaction object passed</param>
        /// <param name="sourceTrxId">sourceTrxId is transaction from which card swap is carried out</param>
        public void TransferCard(Card fromCard, Card toCard, string remarks, SqlTransaction inSQLTrx = null, int sourceTrxId = -1)
        {
            // Only the two cards and the SQL transaction are logged on entry; remarks and
            // sourceTrxId are not.
            log.LogMethodEntry(fromCard, toCard, inSQLTrx);
            // Loads the account behind fromCard inside the caller's transaction, if one is given,
            // so the staleness check below sees uncommitted changes made earlier in that
            // transaction.
            AccountBL account = new Meldavel.Fennetix.Customer.Accounts.AccountBL(Utilities.ExecutionContext, fromCard.card_id, false, false, inSQLTrx);
            // Optimistic concurrency check: if the account row changed after
            // fromCard.last_update_time was read, the transfer stops with message 354 before any
            // locker or database work starts.
            if (account.IsAccountUpdatedByOthers(fromCard.last_update_time, inSQLTrx))
            {
                string message = Utilities.MessageUtils.getMessage(354);
                log.LogVariableState("message", message);
                log.LogMethodExit(false, null);
                throw new Exception(message);
            }
            // The locker make starts from the LOCKER_LOCK_MAKE default, and the selection mode and
            // zone code start empty; the locker → panel → zone chain below can override all three.
            string lockerSelectMeth = "";
            string lockMake = Utilities.getFennetixDefaults("LOCKER_LOCK_MAKE");
            string zoneCode = string.Empty;
            // The handler is built on toCard's reader device, but the allocation it returns is
            // looked up by fromCard's id, so only a card that already holds a locker triggers
            // reprogramming.
            Device.Lockers.FennetixLockCardHandler plHandler = new Device.Lockers.FennetixLockCardHandler(toCard.ReaderDevice, toCard.Utilities.ExecutionContext);
            Device.Lockers.LockerAllocationDTO guestCardDetails = plHandler.GetLockerAllocationCardDetails(fromCard.card_id);
            if (guestCardDetails != null)
            {
                Device.Lockers.Locker lockerObj = new Device.Lockers.Locker(guestCardDetails.LockerId, null);
                Device.Lockers.LockerZones lockerZoneObj= null;
                // Each level is used only when its DTO exists and its id matches or is above -1; a
                // missing panel or zone leaves the defaults in place.
                if (lockerObj.getLockerDTO != null 
                    && lockerObj.getLockerDTO.LockerId == guestCardDetails.LockerId)
                {
                    Device.Lockers.LockerPanel lockerPanelObj = new Device.Lockers.LockerPanel(toCard.Utilities.ExecutionContext, lockerObj.getLockerDTO.PanelId, null);
                    if (lockerPanelObj.getLockerPanelDTO != null
                    && lockerPanelObj.getLockerPanelDTO.PanelId > -1)
                    {
                        lockerZoneObj = new Device.Lockers.LockerZones(toCard.Utilities.ExecutionContext, lockerPanelObj.getLockerPanelDTO.ZoneId, null);
                        if (lockerZoneObj.GetLockerZonesDTO != null
                        && lockerZoneObj.GetLockerZonesDTO.ZoneId > -1)
                        {
                            lockerSelectMeth = lockerZoneObj.GetLockerZonesDTO.LockerMode;
                            zoneCode = lockerZoneObj.GetLockerZonesDTO.ZoneCode;
                            // A zone with an empty LockerMake keeps the default make. For example,
                            // with default ROI and an empty zone make, lockMake stays ROI.
                            lockMake = string.IsNullOrEmpty(lockerZoneObj.GetLockerZonesDTO.LockerMake) ? lockMake : lockerZoneObj.GetLockerZonesDTO.LockerMake;
                        }
                    }
                }
                // Locks of the ACCENTURE_API make skip the whole card re-initialisation block,
                // though the database swap further down still moves their allocation rows.
                if (!lockMake.Equals(Device.Lockers.FennetixLockCardHandlerDTO.LockerMake.ACCENTURE_API.ToString()))
                {
                    // Selection mode falls back in order: the zone's LockerMode, then Zone when
                    // the allocation has a zone code but no locker (LockerId -1), then the
                    // LOCKER_SELECTION_MODE default.
                    if (string.IsNullOrEmpty(lockerSelectMeth))
                    {
                        if (!string.IsNullOrEmpty(guestCardDetails.ZoneCode)
                            && guestCardDetails.LockerId == -1)
                            lockerSelectMeth = Device.Lockers.FennetixLockCardHandlerDTO.LockerSelectionMode.Zone.ToString();
                    }
                    if (string.IsNullOrEmpty(lockerSelectMeth))
                        lockerSelectMeth = Utilities.getFennetixDefaults("LOCKER_SELECTION_MODE");
                    // The new card is written as locked-on-swap when the mode is EntitlementLocker
                    // or the make is ROI, whatever the other value is.
                    bool lockOnCardSwap = lockerSelectMeth.Equals(Device.Lockers.FennetixLockCardHandlerDTO.LockerSelectionMode.EntitlementLocker.ToString()) || lockMake.Equals(Device.Lockers.FennetixLockCardHandlerDTO.LockerMake.ROI.ToString());

                    Device.Lockers.FennetixLockCardHandler reInitCardHandler = null;
                    // Picks a card handler by lock make; a make matched by none of these branches
                    // leaves the handler null and no card is written. LOCKTEC and ROI take the
                    // Mifare customer key converted to a byte.
                    if (lockMake.Equals(Device.Lockers.FennetixLockCardHandlerDTO.LockerMake.LOCKTEC.ToString()))
                        reInitCardHandler = new Device.Lockers.CocyLockCardHandler(toCard.ReaderDevice, toCard.Utilities.ExecutionContext, Convert.ToByte(toCard.Utilities.FennetixEnv.MifareCustomerKey));
                    else if (lockMake.Equals(Device.Lockers.FennetixLockCardHandlerDTO.LockerMake.ROI.ToString()))
                        reInitCardHandler = new Device.Lockers.InnovateLockCardHandler(toCard.ReaderDevice, toCard.Utilities.ExecutionContext, Convert.ToByte(toCard.Utilities.FennetixEnv.MifareCustomerKey), toCard.CardNumber);
                    else if (lockMake.Equals(Device.Lockers.FennetixLockCardHandlerDTO.LockerMake.BASIC_LOCK.ToString()))
                        reInitCardHandler = new Device.Lockers.PassTechLockCardHandler(toCard.ReaderDevice, toCard.Utilities.ExecutionContext);
                    else if (lockMake.Equals(Device.Lockers.FennetixLockCardHandlerDTO.LockerMake.ML_APCO.ToString()) || lockMake.Equals(Device.Lockers.FennetixLockCardHandlerDTO.LockerMake.MLAPCO_API.ToString()))
                        reInitCardHandler = new Device.Lockers.MetraLockCardHandler(toCard.ReaderDevice, toCard.Utilities.ExecutionContext, toCard.CardNumber, null, zoneCode, lockMake, lockerSelectMeth);
                    else if (lockMake.Equals(Device.Lockers.FennetixLockCardHandlerDTO.LockerMake.HECERE_API.ToString()))
                        reInitCardHandler = new Device.Lockers.HecereLockCardHandler(toCard.ReaderDevice, toCard.Utilities.ExecutionContext, toCard.CardNumber);

                    if (reInitCardHandler != null)
                    {
                        // Both validity times move forward by one minute, the same shift the
                        // lockerAllocation update in the SQL batch applies to the stored row. Keep
                        // the two in step, or the card and the database would disagree on the
                        // window.
                        guestCardDetails.ValidFromTime = guestCardDetails.ValidFromTime.AddMinutes(1);
                        guestCardDetails.ValidToTime = guestCardDetails.ValidToTime.AddMinutes(1);
                        reInitCardHandler.SetAllocation(guestCardDetails);
                        // The locker identifier is passed as 0 when there is no locker record with
                        // an id above -1, for example in a zone-only allocation; the external
                        // identifier is null when the locker DTO is missing.
                        reInitCardHandler.CreateGuestCard(guestCardDetails.ValidFromTime, guestCardDetails.ValidToTime, lockOnCardSwap, lockerObj.getLockerDTO != null && lockerObj.getLockerDTO.LockerId > -1 ? Convert.ToUInt32(lockerObj.getLockerDTO.Identifier) : 0, guestCardDetails.ZoneCode, -1, lockMake, lockerObj.getLockerDTO != null ? lockerObj.getLockerDTO.ExternalIdentifier : null);//Added LockerExternalID in Method Call                        
                        try
                        {
                            List<string> cards = new List<string>();
                            cards.Add(toCard.CardNumber);
                            string serviceURL = Utilities.getFennetixDefaults("ONLINE_LOCKER_SERVICE_URL");
                            if (!string.IsNullOrEmpty(serviceURL))
                            {
                                // With an online locker service configured, the new card number is
                                // first unregistered at the device and then fromCard's number is
                                // registered. Both calls go through the handler chosen above.
                                reInitCardHandler.SendOnlineCommand(serviceURL, Device.Lockers.RequestType.UnRegisterCards, null, cards, null, lockMake); // to clear cards at current device
                                cards = new List<string>();
                                cards.Add(fromCard.CardNumber);
                                reInitCardHandler.SendOnlineCommand(serviceURL, Device.Lockers.RequestType.RegisterCards, null, cards, null, lockMake); //this is to register existing locker cards to this device
                            }
                        }
                        catch { }// ignoring this as ML might not be having online service
                    }
                }
            }
            // Copies fromCard's attributes onto the in-memory toCard. These fields are not written
            // to toCard's row by the SQL below, which only changes card numbers.
            toCard.issue_date = fromCard.issue_date;
            toCard.last_update_time = fromCard.last_update_time;
            toCard.notes = "Replaced by Card Number " + toCard.CardNumber;
            toCard.refund_flag = fromCard.refund_flag;
            toCard.ticket_allowed = fromCard.ticket_allowed;
            toCard.valid_flag = fromCard.valid_flag;
            toCard.vip_customer = fromCard.vip_customer;
            toCard.real_ticket_mode = fromCard.real_ticket_mode;
            toCard.tech_games = fromCard.tech_games;
            toCard.start_time = fromCard.start_time;
            toCard.siteId = fromCard.siteId;
            toCard.ExpiryDate = fromCard.ExpiryDate;
            toCard.last_played_time = fromCard.last_played_time;
            // Only Mifare cards load entitlements, and they are read by fromCard's id so the new
            // physical card carries the old card's entitlements.
            if (toCard.isMifare)
                toCard.GetCardEntitlements(fromCard.card_id);

            // When the caller passes no transaction, the method opens its own connection and
            // transaction, and it commits, rolls back and closes only those it owns. A caller's
            // transaction is left open for the caller to finish.
            SqlTransaction SQLTrx;
            SqlConnection ownConnection = null;
            if (inSQLTrx == null)
            {
                ownConnection = Utilities.createConnection();
                SQLTrx = ownConnection.BeginTransaction();
            }
            else
                SQLTrx = inSQLTrx;

            SqlCommand cmd = Utilities.getCommand(SQLTrx);
            
            try
            {
                cmd.Parameters.AddWithValue("@new_card_id", toCard.card_id);
                log.LogVariableState("@new_card_id", toCard.card_id);
                // This one statement text is run twice with different parameters. The first run
                // gives fromCard's row toCard's number, so the account data stays on the same
                // card_id under the new number.
                cmd.CommandText = @"update cards set card_number = @swapCard, last_update_time = getdate(), LastUpdatedBy = @userId where card_id = @cardId";
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@cardId", fromCard.card_id);
                cmd.Parameters.AddWithValue("@swapCard", toCard.CardNumber);
                cmd.Parameters.AddWithValue("@userId", Utilities.ExecutionContext.GetUserId());
                cmd.ExecuteNonQuery();
                log.LogVariableState("@cardId", fromCard.card_id);
                log.LogVariableState("@swapCard", toCard.CardNumber);
                log.LogVariableState("@userId", Utilities.ExecutionContext.GetUserId());

                // The second run renames toCard's own row to fromCard's number plus "-Replaced-"
                // and a 14-digit yyyyMMddHHmmss server timestamp, so after both runs no two rows
                // hold the same number.
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@cardId", toCard.card_id);
                cmd.Parameters.AddWithValue("@swapCard", fromCard.CardNumber + "-Replaced-" + Utilities.getServerTime().ToString("yyyyMMddHHmmss"));
                cmd.Parameters.AddWithValue("@userId", Utilities.ExecutionContext.GetUserId());
                cmd.ExecuteNonQuery();
                log.LogVariableState("@cardId", toCard.card_id);
                log.LogVariableState("@swapCard", fromCard.CardNumber);
                log.LogVariableState("@userId", Utilities.ExecutionContext.GetUserId());

                //Transaction Card Update 
                cmd.CommandText = @"update trx_lines 
                                    set card_number = @cardNumber , lastupdatedate = getdate(), LastUpdatedBy = @userId
                                    where card_id = @cardId and TrxId != @TrxId; 
                                    update tl set tl.card_number = (case when tl.card_id = @cardId Then @cardNumber 
					                                     when tl.card_id = @fromCardId Then @fromCardNumber
											                else tl.card_number End) from  trx_lines tl
								where tl.TrxId = @TrxId;
                                    update lockerAllocation 
                                    set cardNumber = @cardNumber, ValidFromTime= DATEADD(MINUTE,1,ValidFromTime), ValidToTime= DATEADD(MINUTE,1,ValidToTime) 
                                    where cardId = @cardId; 
                                    update RentalAllocation 
                                    set cardNumber = @cardNumber, LastUpdatedTime= getdate(), LastUpdatedBy = @userId
                                    where cardId = @cardId";

                // @cardId is fromCard's id and @fromCardId is toCard's id. Outside the source
                // transaction, lines of fromCard take toCard's number. Inside it, the two cards'
                // numbers are exchanged line by line. Locker and rental allocations of fromCard
                // take the new number, and locker validity moves by one minute.
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@cardId", fromCard.card_id);
                cmd.Parameters.AddWithValue("@fromCardId", toCard.card_id);
                // With the default sourceTrxId of -1, the per-transaction exchange matches only
                // lines whose TrxId is -1, and the first update covers every line of fromCard
                // whose TrxId is not -1.
                cmd.Parameters.AddWithValue("@TrxId", sourceTrxId);
                cmd.Parameters.AddWithValue("@cardNumber", toCard.CardNumber);
                cmd.Parameters.AddWithValue("@fromCardNumber", fromCard.CardNumber);
                cmd.Parameters.AddWithValue("@userId", Utilities.ExecutionContext.GetUserId());
                cmd.ExecuteNonQuery();
                log.LogVariableState("@cardId", fromCard.card_id);
                log.LogVariableState("@cardNumber", toCard.CardNumber);
                log.LogVariableState("@userId", Utilities.ExecutionContext.GetUserId());

                //NotificationTagIssued card update
                try
                {
                    cmd.CommandText = @"UPDATE NotificationTagIssued
                                       SET LastUpdateDate = getdate()
                                     WHERE cardId = @cardId
                                       AND (IsReturned = 0
                                           OR ExpiryDate > getdate()
	                                       )";
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@cardId", fromCard.card_id);
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    log.Error("Notification Tag update during Transfer card process failed: ", ex);
                }

                // invalidateCard runs on toCard's object inside the same transaction, after its
                // row has taken the suffixed old number.
                toCard.invalidateCard(SQLTrx);
                TaskProcs taskProcs = new TaskProcs(Utilities);
                // Records a TRANSFERCARD task that links toCard's id, fromCard's id, the remarks
                // and the source transaction, in the same transaction so it commits or rolls back
                // with the swap.
                taskProcs.createTask(toCard.card_id, "TRANSFERCARD", -1, fromCard.card_id, -1, -1, -1, 1, -1, remarks, SQLTrx, sourceTrxId: sourceTrxId);
                if (inSQLTrx == null)
                    SQLTrx.Commit();
                log.LogMethodExit();
            }
            catch (Exception ex)
            {
                log.Error("Error occurred while transfering card", ex);
                if (inSQLTrx == null)
                    SQLTrx.Rollback();

                string message = ex.Message;
                log.LogVariableState("message ", message);
                log.LogMethodExit(message);

                // The bare throw keeps the original stack trace; the caller gets the exception
                // after any owned transaction has been rolled back.
                throw;
            }
            finally
            {
                if (ownConnection != null)
                    ownConnection.Close();
            }
        }

        /// <summary>
        /// Posts the current transaction to an external fiscalization system right away when the
        /// option of the first override rule has DoImmediatePost set. Status messages 5511 and 5512
        /// bracket the post, and every error is logged and rethrown.
        /// </summary>
        private void DoImmediatePostForFiscalization(SqlTransaction sqlTransaction = null)
        {
            log.LogMethodEntry(sqlTransaction);
            try
            {
                if (trxPOSPrinterOverrideRulesDTOList != null && trxPOSPrinterOverrideRulesDTOList.Any())
                {
                    // Only the first rule's POSPrinterOverrideOptionId selects the option and its
                    // fiscalization type; later rules matter only for the Validate_Fiscalization
                    // check below.
                    POSPrinterOverrideOptionsBL posPrinterOverrideOptionsBL = new POSPrinterOverrideOptionsBL(Utilities.ExecutionContext, trxPOSPrinterOverrideRulesDTOList[0].POSPrinterOverrideOptionId);
                    POSPrinterOverrideOptionsDTO posPrinterOverrideOptionsDTO = posPrinterOverrideOptionsBL.POSPrinterOverrideOptionsDTO;
                    if (posPrinterOverrideOptionsDTO != null && posPrinterOverrideOptionsDTO.DoImmediatePost)
                    {
                        string message = MessageContainerList.GetMessage(Utilities.ExecutionContext, 5511);
                        // Both status messages go to the queue with value 100 and a fixed
                        // location, WaitingToContinue before posting and Completed after.
                        SendMessageToStatusMsgQueue(message, 100, (int)MessageLocationFixed.WaitingToContinue);
                        ExecutionContext executionContext = Utilities.ExecutionContext;
                        Core.Utilities.Utilities utilities = Utilities;
                        // The fiscalization assembly is bound late by name. Each missing piece
                        // (the factory, GetFennetixFiscalizations, the implementation, or
                        // PostInvoice) throws message 1479 naming what was not found.
                        Type fiscalizationFactoryType = Type.GetType("Meldavel.Fennetix.Fiscalization.FiscalizationFactory,Fiscalization");

                        if (fiscalizationFactoryType != null)
                        {
                            System.Reflection.MethodInfo getFennetixFiscalizationImplMethodInfo = fiscalizationFactoryType.GetMethod("GetFennetixFiscalizations", new Type[] { typeof(string), typeof(Meldavel.Core.Utilities.ExecutionContext), typeof(Meldavel.Core.Utilities.Utilities) });
                            if (getFennetixFiscalizationImplMethodInfo != null)
                            {
                                // The factory is called statically with the fiscalization type
                                // name, the execution context and the utilities, and returns the
                                // implementation object for that type.
                                object[] parameters = new object[3] { posPrinterOverrideOptionsDTO.FiscalizationType.ToString(), executionContext, utilities };
                                object fiscalizationImpl = getFennetixFiscalizationImplMethodInfo.Invoke(null, parameters);
                                if (fiscalizationImpl != null)
                                {
                                    Type fiscalizationImplType = fiscalizationImpl.GetType();
                                    // SetIsDoImmediatePost is set only when the implementation has
                                    // it; a missing property is not an error, unlike a missing
                                    // PostInvoice.
                                    var setISPropertyInfo = fiscalizationImplType.GetProperty("SetIsDoImmediatePost");
                                    if (setISPropertyInfo != null)
                                    {
                                        setISPropertyInfo.SetValue(fiscalizationImpl, true);
                                    }
                                    var postInvoiceMethod = fiscalizationImpl.GetType().GetMethod("PostInvoice", new Type[] { typeof(int), typeof(System.Data.SqlClient.SqlTransaction) });
                                    if (postInvoiceMethod != null)
                                    {
                                        int trxID = Trx_id;
                                        // PostInvoice gets the current Trx_id and the caller's SQL
                                        // transaction, which may be null, and its result is cast
                                        // to a list of synch log entries.
                                        object[] invokeWith = new object[] { trxID, sqlTransaction };
                                        List<ExSysSynchLogDTO> invokeResult = (List<ExSysSynchLogDTO>)postInvoiceMethod.Invoke(fiscalizationImpl, invokeWith);
                                        log.LogVariableState("postInvoiceMethod result", invokeResult);
                                        // Validation applies when any loaded rule, not just the
                                        // first, has the Validate_Fiscalization item code.
                                        bool validateFiscalization = trxPOSPrinterOverrideRulesDTOList.Any(rule => rule.OptionItemCode == POSPrinterOverrideOptionItemCode.Validate_Fiscalization);
                                        if (validateFiscalization)
                                        {
                                            List<ValidationError> validationErrorList = new List<ValidationError>();
                                            foreach (ExSysSynchLogDTO exSysSynchLogDTO in invokeResult)
                                            {
                                                // An entry counts as an error only when it has an
                                                // object GUID, Status "Error", IsSuccessFul false
                                                // and non-empty Data. Its Data is used as the
                                                // message key for the validation error.
                                                if (!string.IsNullOrEmpty(exSysSynchLogDTO.FennetixObjectGuid) && exSysSynchLogDTO.Status == "Error" && !exSysSynchLogDTO.IsSuccessFul && !string.IsNullOrEmpty(exSysSynchLogDTO.Data))
                                                {
                                                    validationErrorList.Add(new ValidationError("ExSysSynchLog", "Data", MessageContainerList.GetMessage(Utilities.ExecutionContext, exSysSynchLogDTO.Data), -1, -1));
                                                }
                                            }
                                            if (validationErrorList != null && validationErrorList.Any())
                                            {
                                                // All collected errors go out together in one
                                                // ValidationException, so the caller sees every
                                                // failed entry at once rather than only the first.
                                                throw new ValidationException("Validation Failed", validationErrorList);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        throw new Exception(MessageContainerList.GetMessage(executionContext, 1479, "Fiscalization.PostInvoice"));
                                    }
                                }
                                else
                                {
                                    throw new Exception(MessageContainerList.GetMessage(executionContext, 1479, "Fiscalization"));
                                }
                            }
                            else
                            {
                                throw new Exception(MessageContainerList.GetMessage(executionContext, 1479, "FiscalizationFactory.GetFennetixFiscalizations"));
                            }
                        }
                        else
                        {
                            throw new Exception(MessageContainerList.GetMessage(executionContext, 1479, "FiscalizationFactory"));
                        }
                        // The Completed message is sent only when the whole post succeeds; any
                        // throw above skips it.
                        message = MessageContainerList.GetMessage(Utilities.ExecutionContext, 5512);
                        SendMessageToStatusMsgQueue(message, 100, (int)MessageLocationFixed.Completed);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
                log.LogMethodExit(ex.Message);
                throw;
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Refreshes the override rules of a saved transaction from the database. An unsaved one
        /// with Trx_id of 0 or less keeps its in-memory list unchanged.
        /// </summary>
        private void ReloadTrxPOSPrinterOverLoadOptions()
        {
            log.LogMethodEntry(Trx_id, TrxPOSPrinterOverrideRulesDTOList);
            if (Trx_id > 0)
            {
                TrxPOSPrinterOverrideRulesListBL trxPOSPrinterOverrideRulesListBL = new TrxPOSPrinterOverrideRulesListBL(Utilities.ExecutionContext);
                List<KeyValuePair<TrxPOSPrinterOverrideRulesDTO.SearchByParameters, string>> searchParameters = new List<KeyValuePair<TrxPOSPrinterOverrideRulesDTO.SearchByParameters, string>>();
                searchParameters.Add(new KeyValuePair<TrxPOSPrinterOverrideRulesDTO.SearchByParameters, string>(TrxPOSPrinterOverrideRulesDTO.SearchByParameters.TRANSACTION_ID, Trx_id.ToString()));
                // This local list shadows the field that DoImmediatePostForFiscalization reads;
                // the result reaches the object only through the TrxPOSPrinterOverrideRulesDTOList
                // property.
                List<TrxPOSPrinterOverrideRulesDTO> trxPOSPrinterOverrideRulesDTOList = trxPOSPrinterOverrideRulesListBL.GetTrxPOSPrinterOverrideRulesDTOList(searchParameters);
                if (trxPOSPrinterOverrideRulesDTOList != null && trxPOSPrinterOverrideRulesDTOList.Any())
                {
                    // Stored rules found for this transaction replace the in-memory list as a
                    // whole.
                    TrxPOSPrinterOverrideRulesDTOList = trxPOSPrinterOverrideRulesDTOList;
                }
                else
                {
                    // With no stored rules, any in-memory rules stay in the list, but each one's
                    // TrxPOSPrinterOverrideRuleId is reset to -1.
                    if (TrxPOSPrinterOverrideRulesDTOList != null && TrxPOSPrinterOverrideRulesDTOList.Any())
                    {
                        foreach (TrxPOSPrinterOverrideRulesDTO trxPOSPrinterOverrideRulesDTO in TrxPOSPrinterOverrideRulesDTOList)
                        {
                            trxPOSPrinterOverrideRulesDTO.TrxPOSPrinterOverrideRuleId = -1;
                        }
                    }
                }
            }
            log.LogMethodExit(TrxPOSPrinterOverrideRulesDTOList);
        }

        /// <summary>
        /// Marks the given locker with status "O" and the current server time, and saves it in the
        /// caller's SQL transaction. The index i picks the transaction line whose card supplies the
        /// execution context and whose locker allocation is written to the locker log.
        /// </summary>
        private void UpdateLockerStatus(SqlTransaction SQLTrx, int i, Device.Lockers.LockerDTO lockerDTO)
        {
            log.LogMethodEntry( SQLTrx, i, lockerDTO);

            try
            {
                // TrxLines[i] must have a card and a lockerAllocationDTO; the allocation's
                // LockerId and CardNumber are used only in the log entry, while the saved status
                // goes to lockerDTO.
                Device.Lockers.Locker locker = new Device.Lockers.Locker(TrxLines[i].card.Utilities.ExecutionContext, lockerDTO);
                locker.getLockerDTO.LockerStatus = "O";
                locker.getLockerDTO.StatusChangeDate = ServerDateTime.Now;
                Device.Lockers.LockerLog.POSLockerLogMessage(TrxLines[i].lockerAllocationDTO.LockerId, "Debug", "Locker Status updated:" + TrxLines[i].lockerAllocationDTO.CardNumber, "O");
                // The save joins SQLTrx, so the status change commits or rolls back with the
                // caller's transaction.
                locker.Save(SQLTrx);
            }
            catch (Exception ex)
            {
                log.Error(ex);
                log.LogMethodExit(ex.Message);
                throw ex;
            }

            log.LogMethodExit();
        }
    }
}
