/*
 * Closes a transaction within the caller's SqlTransaction and reports failures through message.
 * CompleteTransaction first checks that the header's net amount equals the summed payments. It
 * then marks the header CLOSED with per-category payment totals, optionally runs post-transaction
 * processing, completes any attached order and logs the completion. Next it activates pending card
 * entitlements created by this transaction and performs card transfers for transfer-card sale
 * lines. GetSubscriptionBillingScheduleDTOList supplies the billing schedules that keep some
 * entitlements pending. The two receipt-printed methods write line print state back to trx_lines
 * without a SqlTransaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Customer.Accounts;
using Meldavel.Fennetix.Site;
using Meldavel.Fennetix.Discounts;
using Meldavel.Fennetix.Promotions;
using Meldavel.Fennetix.Customer;
using Meldavel.Fennetix.Product;
using Meldavel.Fennetix.Redemption;
using Meldavel.Fennetix.Reports;
using Meldavel.Fennetix.GenericUtilities;
using Meldavel.Fennetix.Maintenance;
using Meldavel.Fennetix.DeliveryIntegration;
using Meldavel.Fennetix.Languages;
using Meldavel.Fennetix.Printer;
using Meldavel.Fennetix.Game;
using Meldavel.Fennetix.Device.PaymentGateway;
using Meldavel.Fennetix.Waiver;
using Meldavel.Fennetix.StoredValue;
using Meldavel.CommunicationCenter;
using Meldavel.Fennetix.ReceiptPayment;
using Meldavel.Fennetix.logging;
using Meldavel.Cards;
using System.Threading;
using Meldavel.Fennetix.TransactionalCore;
using Meldavel.Fennetix.Inventory;
using Meldavel.Fennetix.TransactionPayment;
using Meldavel.Fennetix.Tickets;

namespace Meldavel.Fennetix.Transaction
{
    public partial class Transaction
    {
        /// <summary>
        /// Returns false with message set when the amounts don't match or post-transaction
        /// processing fails, and true otherwise. The database steps here run on SQLTrx, so when
        /// false comes after the header update, the caller must roll back SQLTrx to undo the CLOSED
        /// status.
        /// </summary>
        public bool CompleteTransaction(SqlTransaction SQLTrx, ref string message)
        {
            log.LogMethodEntry(SQLTrx, message);
            SqlCommand cmd = Utilities.getCommand(SQLTrx);
            // Yields 1 only when the header's TrxNetAmount equals the sum of its payments, taking
            // 0 when there are none. It yields null on a mismatch or when no header row matches.
            cmd.CommandText = @"select 1 from trx_header h 
                                    where TrxNetAmount = (select isnull(sum(Amount), 0)
							                                    from TrxPayments tp 
					                                    where tp.TrxId = h.TrxId)
                                    and TrxId = @trxId";
            cmd.Parameters.AddWithValue("@trxId", Trx_id);
            log.LogVariableState("@trxId ", Trx_id);
            // A null result is confirmed by reading both amounts separately and comparing them as
            // decimals. Example: net 100.00 and paid 80.00 differ, so the method returns false
            // with both figures in message.
            if (cmd.ExecuteScalar() == null)
            {
                decimal TrxNetAmt =
                    Convert.ToDecimal(Utilities.executeScalar(@"select TrxNetamount from trx_header
                                                              where trxid = @trxid"
                                                              , SQLTrx, new SqlParameter("@trxid", Trx_id)));
                decimal TrxPaidAmt =
                    Convert.ToDecimal(Utilities.executeScalar(@"select isnull(sum(Amount), 0)
						                                    from TrxPayments tp 
					                                    where tp.TrxId  = @trxid"
                                                                , SQLTrx, new SqlParameter("@trxid", Trx_id)));
                if (TrxNetAmt != TrxPaidAmt)
                {
                    message = "Net Amount does not match total Trx Payments amount. Net Amount: " + TrxNetAmt + ". , Paid Amount: " + TrxPaidAmt + ".";
                    log.LogVariableState("message ", message);
                    log.LogMethodExit(false);
                    return false;
                }
            }
            // The same command object is reused, so @trxId is still attached from the check above
            // and only @loginId needs to be added.
            cmd.Parameters.AddWithValue("@loginId", Utilities.FennetixEnv.LoginID);
            log.LogVariableState("@loginId", Utilities.FennetixEnv.LoginID);
            // The derived table v sums every payment row of the transaction into cash, debit-card
            // (stored as GameCardAmount), credit-card and other buckets, where other means all
            // three flags are 'N'. payment_mode uses only top-level, non-round-off payments that
            // have no child payments, and only when exactly one distinct mode remains, so AVG
            // returns that mode's id. It maps cash to 1, credit to 2, debit to 3 and anything else
            // to 4. Mixed or absent modes fall back to 5: 50 cash plus 30 credit gives CashAmount
            // 50, CreditCardAmount 30 and payment_mode 5.
            cmd.CommandText = @"update trx_header 
                                set status = 'CLOSED', CashAmount = pCashAmount, CreditCardAmount = pCreditCardAmount,
                                    TransactionClosedBy = @loginId,
                                    GameCardAmount = pGameCardAmount, OtherPaymentModeAmount = pOtherPaymentModeAmount,
                                    payment_mode = ISNULL((select case when pm.isCash = 'Y' then 1 
					                                    else case when pm.isCreditCard = 'Y' then 2 
						                                    else case when pm.isDebitCard = 'Y' then 3 
							                                    else 4 end end end
                                    from (select AVG(distinct tp.PaymentModeId) pmId
		                                    from TrxPayments tp, PaymentModes pm
		                                    where pm.PaymentModeId = tp.PaymentModeId
		                                    and pm.isRoundOff = 'N'
		                                    and tp.ParentPaymentId is null
		                                    and not exists (select 1 
						                                    from TrxPayments tp1
						                                    where tp1.TrxId = tp.TrxId
						                                    and tp.PaymentId = tp1.ParentPaymentId)
		                                    and trxid = @trxId
		                                    having count(distinct tp.PaymentModeId) = 1) v, paymentModes pm
                                    where pm.PaymentModeId = v.pmId), 5)
                                    from (select isnull(SUM(case when pm.isCash = 'Y' then amount else 0 end), 0) pCashAmount, 
			                                     isnull(SUM(case when pm.isDebitCard = 'Y' then amount else 0 end), 0) pGameCardAmount,
			                                     isnull(SUM(case when pm.isCreditCard = 'Y' then amount else 0 end), 0) pCreditCardAmount,
			                                     isnull(SUM(case when pm.isCash+pm.isCreditCard+pm.isDebitCard = 'NNN' then amount else 0 end), 0) pOtherPaymentModeAmount
		                                    from TrxPayments tp, PaymentModes pm
		                                    where tp.PaymentModeId = pm.PaymentModeId
		                                    and TrxId = @trxId) v
                                where trxId = @trxId";
            // The affected-row count is not checked.
            cmd.ExecuteNonQuery();
            TransactionUtils transactionUtils = new TransactionUtils(Utilities);
            // Post-transaction processing runs inline only when the isolation setting for
            // "POSPlus" is "N". Otherwise nothing is run here. A failure returns false with the
            // message set by CallPostTransaction.
            if (transactionUtils.IsPostTransactionProcessIsolated("POSPlus").Equals("N"))
            {
                if (!transactionUtils.CallPostTransaction(SQLTrx, null, ref message, false, Transaction_Amount, Trx_id, -1))
                {
                    log.LogVariableState("message ", message);
                    log.LogMethodExit(false);
                    return false;
                }
            }
			//Added order completion method.
            if(Order != null)
            {
                // Runs only when an order is attached, passing that order's id on the same SQLTrx.
                CompleteOrder(Order.OrderHeaderDTO.OrderId, SQLTrx);
            }
            // The COMPLETE log entry carries the approver id and approval time held for the
            // COMPLETE approval action.
            ApprovalAction completeAction = GetApproval(ApprovalAction.GetApprovalActionType(ApprovalAction.ApprovalActionType.COMPLETE));
            InsertTrxLogs(Trx_id, -1, Utilities.FennetixEnv.LoginID, "COMPLETE"
                                        , "Transaction Completed"
                                        , SQLTrx, completeAction.ApproverId, completeAction.ApprovalTime);
            
            // Holds the ids of accounts saved below, so the transfer step can reload their last
            // update time before transferring.
            List<int> modifiedAccountIdList = new List<int>();
                  // Only valid lines that carry a card take part. When there are none, the
                  // entitlement and transfer steps below are both skipped and the method returns
                  // true.
                  List<TransactionLine> transferTrxLineDTOList = TrxLines.Where(x => x.card != null && x.LineValid).ToList();
            if (transferTrxLineDTOList != null && transferTrxLineDTOList.Count > 0)
            {
                // Card ids are de-duplicated so a card sold on several lines is loaded and
                // processed once.
                List<int> cardIdList = new List<int>();
                foreach (TransactionLine transferTrxLineDTO in transferTrxLineDTOList)
                {
                    if (cardIdList.IndexOf(transferTrxLineDTO.card.card_id) < 0)
                        cardIdList.Add(transferTrxLineDTO.card.card_id);
                }
                AccountListBL accountListBL = new AccountListBL(Utilities.ExecutionContext);
                // The entitlement lists examined below come from the account DTOs loaded here
                // within SQLTrx.
                List<AccountDTO> accountDTOList = accountListBL.GetAccountDTOList(cardIdList, true, true, true, SQLTrx);
                for (int i = 0; i < accountDTOList.Count; i++)
                {
                    bool needsUpdate = false;
                    AccountDTO accountInfoDTO = accountDTOList[i];
                    // A null schedule list is replaced with an empty one, so the Exists checks
                    // below simply find no match.
                    List<SubscriptionBillingScheduleDTO> SubscriptionBillingScheduleDTOList = GetSubscriptionBillingScheduleDTOList(SQLTrx, accountInfoDTO);
                    if (SubscriptionBillingScheduleDTOList == null)
                    {
                        SubscriptionBillingScheduleDTOList = new List<SubscriptionBillingScheduleDTO>();
                    }

                    // A pending credit-plus entry of this transaction becomes ACTIVE unless it
                    // points at a schedule that is active and has TransactionId -1 in the list.
                    // Example: an entry on schedule 7 stays PENDING if active schedule 7 has
                    // TransactionId -1. It is activated if that schedule has TransactionId 12, or
                    // if the entry's schedule id is -1.
                    if (accountInfoDTO != null && accountInfoDTO.AccountCreditPlusDTOList != null && accountInfoDTO.AccountCreditPlusDTOList.Count > 0 &&
                        accountInfoDTO.AccountCreditPlusDTOList.Exists(x => x.ValidityStatus == AccountDTO.AccountValidityStatus.PENDING
                               && x.TransactionId == Trx_id))
                    {
                        List<AccountCreditPlusDTO> accountCreditPlusDTOList = accountInfoDTO.AccountCreditPlusDTOList.Where(x => x.ValidityStatus == AccountDTO.AccountValidityStatus.PENDING
                               && x.TransactionId == Trx_id).ToList();
                        if (accountCreditPlusDTOList != null && accountCreditPlusDTOList.Any())
                        {
                            foreach (AccountCreditPlusDTO accountCPDTO in accountCreditPlusDTOList)
                            {
                                if (accountCPDTO.SubscriptionBillingScheduleId == -1 || SubscriptionBillingScheduleDTOList.Exists(sbs => sbs.IsActive && sbs.SubscriptionBillingScheduleId == accountCPDTO.SubscriptionBillingScheduleId && sbs.TransactionId == -1) == false)
                                {
                                    needsUpdate = true;
                                    accountCPDTO.ValidityStatus = AccountDTO.AccountValidityStatus.ACTIVE;
                                }
                            }
                        }
                    }

                    // Game entitlements follow the same activation rule as credit-plus entries.
                    if (accountInfoDTO != null && accountInfoDTO.AccountGameDTOList != null && accountInfoDTO.AccountGameDTOList.Count > 0 &&
                        accountInfoDTO.AccountGameDTOList.Exists(x => x.ValidityStatus == AccountDTO.AccountValidityStatus.PENDING
                               && x.TransactionId == Trx_id))
                    {
                        List<AccountGameDTO> accountGameDTOList = accountInfoDTO.AccountGameDTOList.Where(x => x.ValidityStatus == AccountDTO.AccountValidityStatus.PENDING
                               && x.TransactionId == Trx_id).ToList();
                        if (accountGameDTOList != null && accountGameDTOList.Any())
                        {
                            foreach (AccountGameDTO accountGameDTO in accountGameDTOList)
                            {
                                if (accountGameDTO.SubscriptionBillingScheduleId == -1 || SubscriptionBillingScheduleDTOList.Exists(sbs => sbs.IsActive && sbs.SubscriptionBillingScheduleId == accountGameDTO.SubscriptionBillingScheduleId && sbs.TransactionId == -1) == false)
                                {
                                    needsUpdate = true;
                                    accountGameDTO.ValidityStatus = AccountDTO.AccountValidityStatus.ACTIVE;
                                }
                            }
                        }
                    }

                    // Discount entitlements follow the same activation rule as credit-plus
                    // entries.
                    if (accountInfoDTO != null && accountInfoDTO.AccountDiscountDTOList != null && accountInfoDTO.AccountDiscountDTOList.Count > 0 &&
                        accountInfoDTO.AccountDiscountDTOList.Exists(x => x.ValidityStatus == AccountDTO.AccountValidityStatus.PENDING
                               && x.TransactionId == Trx_id))
                    {
                        List<AccountDiscountDTO> accountDiscountDTOList = accountInfoDTO.AccountDiscountDTOList.Where(x => x.ValidityStatus == AccountDTO.AccountValidityStatus.PENDING
                               && x.TransactionId == Trx_id).ToList();
                        if (accountDiscountDTOList != null && accountDiscountDTOList.Any())
                        {
                            foreach (AccountDiscountDTO accountDiscountDTO in accountDiscountDTOList)
                            {
                                if (accountDiscountDTO.SubscriptionBillingScheduleId == -1 || SubscriptionBillingScheduleDTOList.Exists(sbs => sbs.IsActive && sbs.SubscriptionBillingScheduleId == accountDiscountDTO.SubscriptionBillingScheduleId && sbs.TransactionId == -1) == false)
                                {
                                    needsUpdate = true;
                                    accountDiscountDTO.ValidityStatus = AccountDTO.AccountValidityStatus.ACTIVE;
                                }
                            }
                        }
                    }

                     
                    // The account is saved only when at least one entitlement changed. The saved
                    // DTO then replaces accountInfoDTO, so roaming data below is built from the
                    // post-save state, and a "Card HOLD" log entry is written.
                    if (needsUpdate)
                    {
                        AccountBL accountBL = new AccountBL(Utilities.ExecutionContext, accountInfoDTO);
                        accountBL.Save(SQLTrx);
                        accountInfoDTO = accountBL.AccountDTO;
                        modifiedAccountIdList.Add(accountBL.AccountDTO.AccountId);
                        InsertTrxLogs(Trx_id, -1, Utilities.FennetixEnv.LoginID, "Card HOLD"
                                    , "Changed Hold Status of Card Entitlements to Active"
                                    , SQLTrx);
                    }

                    // Roaming data is created for every loaded account, whether or not it was
                    // saved.
                    AccountBL accountInfoBL = new AccountBL(Utilities.ExecutionContext, accountInfoDTO);
                    accountInfoBL.CreateAccountRoamingDataForTransaction(Trx_id, SQLTrx);
                }

                if (TrxLines.Count > 1)
                {
                    for (int i = 0; i < TrxLines.Count; i++)
                    {
                        for (int k = 0; k < TrxLines.Count; k++)
                        {
                            if (TrxLines[k].ParentLine != null && TrxLines[i].DBLineId == TrxLines[k].ParentLine.DBLineId &&
                                   TrxLines[i].ProductID == TrxLines[k].ProductID &&
                                   TrxLines[i].ProductTypeCode == "CARDSALE" &&
                                   TrxLines[k].CardNumber != TrxLines[i].CardNumber)
                            {
                                ProductsContainerDTO productsContainerDTO = ProductsContainerList.GetProductsContainerDTO(Utilities.ExecutionContext, TrxLines[i].ProductID);
                                // The transfer happens only when the product's container marks it
                                // as a transfer card.
                                if (productsContainerDTO.IsTransferCard)
                                {
                                    // When the parent card's account was saved above, its
                                    // last_update_time is reloaded within SQLTrx so TransferCard
                                    // receives the post-save timestamp.
                                    if (modifiedAccountIdList != null &&  modifiedAccountIdList.Any(x => x == TrxLines[i].card.card_id) )
                                    {
                                        AccountBL accountBL = new AccountBL(Utilities.ExecutionContext, TrxLines[i].card.card_id, true, true, null);
                                        TrxLines[i].card.last_update_time = accountBL.GetLastAccountUpdateDateTime(TrxLines[i].card.card_id, SQLTrx);
                                    }
                                    TransferCard(TrxLines[i].card, TrxLines[k].card, TrxLines[i].Remarks, SQLTrx, Trx_id);
                                } 
                            }
                        }
                    }
                }
            }

            // Reached after every step succeeds, so the method reports success.
            log.LogVariableState("message ", message);
            log.LogMethodExit(true);
            return true;
        }

        /// <summary>
        /// Returns the billing schedules used to decide whether pending entitlements stay on hold,
        /// or an empty list when accountDTO is null. It first gathers schedules from all valid
        /// transaction lines with subscription schedules, without filtering by account. Only if
        /// that yields nothing does it collect schedule ids from this account's pending
        /// entitlements of this transaction and load them from the database.
        /// </summary>
        private List<SubscriptionBillingScheduleDTO> GetSubscriptionBillingScheduleDTOList(SqlTransaction SQLTrx,
            AccountDTO accountDTO)
        {
            log.LogMethodEntry(accountDTO != null ? accountDTO.AccountId : -1);
            List<SubscriptionBillingScheduleDTO> result = new List<SubscriptionBillingScheduleDTO>();

            if (accountDTO != null)
            {
                if (TrxLines != null)
                {
                    // Only valid lines whose subscription header has at least one billing schedule
                    // contribute.
                    List<TransactionLine> trxLineList = TrxLines.Where(tl => tl.LineValid && tl.SubscriptionHeaderDTO != null && tl.SubscriptionHeaderDTO.SubscriptionBillingScheduleDTOList.Any()).ToList();
                    if (trxLineList != null && trxLineList.Any())
                    {
                        for (int i = 0; i < trxLineList.Count; i++)
                        {
                            result.AddRange(trxLineList[i].SubscriptionHeaderDTO.SubscriptionBillingScheduleDTOList);
                        }
                    }
                }

                // The database fallback runs only when the transaction lines supplied no
                // schedules.
                if (result == null || !result.Any())
                {
                    List<int> subscriptionBillingScheduleIdList = new List<int>();
                    if (accountDTO.AccountCreditPlusDTOList != null && accountDTO.AccountCreditPlusDTOList.Count > 0 &&
                        accountDTO.AccountCreditPlusDTOList.Exists(x => x.ValidityStatus == AccountDTO.AccountValidityStatus.PENDING
                               && x.TransactionId == Trx_id))
                    {
                        List<AccountCreditPlusDTO> accountCreditPlusDTOList = accountDTO.AccountCreditPlusDTOList.Where(x => x.ValidityStatus == AccountDTO.AccountValidityStatus.PENDING
                               && x.TransactionId == Trx_id).ToList();
                        if (accountCreditPlusDTOList != null && accountCreditPlusDTOList.Any())
                        {
                            // A schedule id of -1 means the entry has no schedule, so it adds no
                            // id.
                            List<AccountCreditPlusDTO> accountCPDTOList = accountCreditPlusDTOList.Where(cp => cp.SubscriptionBillingScheduleId != -1).ToList();
                            if (accountCPDTOList != null && accountCPDTOList.Any())
                            {
                                List<int> sbsIdList = accountCPDTOList.Select(cp => cp.SubscriptionBillingScheduleId).ToList();
                                if (sbsIdList != null && sbsIdList.Any())
                                {
                                    subscriptionBillingScheduleIdList.AddRange(sbsIdList);
                                }
                            }
                        }
                    }

                    if (accountDTO.AccountGameDTOList != null && accountDTO.AccountGameDTOList.Count > 0 &&
                        accountDTO.AccountGameDTOList.Exists(x => x.ValidityStatus == AccountDTO.AccountValidityStatus.PENDING
                               && x.TransactionId == Trx_id))
                    {
                        List<AccountGameDTO> accountGameDTOList = accountDTO.AccountGameDTOList.Where(x => x.ValidityStatus == AccountDTO.AccountValidityStatus.PENDING
                               && x.TransactionId == Trx_id).ToList();
                        if (accountGameDTOList != null && accountGameDTOList.Any())
                        {
                            // Game entries without a schedule (-1) are skipped the same way.
                            List<AccountGameDTO> accountGDTOList = accountGameDTOList.Where(cp => cp.SubscriptionBillingScheduleId != -1).ToList();
                            if (accountGDTOList != null && accountGDTOList.Any())
                            {
                                List<int> sbsIdList = accountGDTOList.Select(cp => cp.SubscriptionBillingScheduleId).ToList();
                                if (sbsIdList != null && sbsIdList.Any())
                                {
                                    subscriptionBillingScheduleIdList.AddRange(sbsIdList);
                                }
                            }
                        }
                    }

                    if (accountDTO.AccountDiscountDTOList != null && accountDTO.AccountDiscountDTOList.Count > 0 &&
                        accountDTO.AccountDiscountDTOList.Exists(x => x.ValidityStatus == AccountDTO.AccountValidityStatus.PENDING
                               && x.TransactionId == Trx_id))
                    {
                        List<AccountDiscountDTO> accountDiscountDTOList = accountDTO.AccountDiscountDTOList.Where(x => x.ValidityStatus == AccountDTO.AccountValidityStatus.PENDING
                               && x.TransactionId == Trx_id).ToList();
                        if (accountDiscountDTOList != null && accountDiscountDTOList.Any())
                        {
                            // Discount entries without a schedule (-1) are skipped the same way.
                            List<AccountDiscountDTO> accountDDTOList = accountDiscountDTOList.Where(cp => cp.SubscriptionBillingScheduleId != -1).ToList();
                            if (accountDDTOList != null && accountDDTOList.Any())
                            {
                                List<int> sbsIdList = accountDDTOList.Select(cp => cp.SubscriptionBillingScheduleId).ToList();
                                if (sbsIdList != null && sbsIdList.Any())
                                {
                                    subscriptionBillingScheduleIdList.AddRange(sbsIdList);
                                }
                            }
                        }
                    }

                    if (subscriptionBillingScheduleIdList != null && subscriptionBillingScheduleIdList.Any())
                    {
                        // Ids are de-duplicated before loading. Example: a credit-plus entry and a
                        // game entry both on schedule 7 produce a single lookup of 7.
                        subscriptionBillingScheduleIdList = subscriptionBillingScheduleIdList.Distinct().ToList();
                        SubscriptionBillingScheduleListBL subscriptionBillingScheduleListBL = new SubscriptionBillingScheduleListBL(Utilities.ExecutionContext);
                        // The loaded list replaces result as returned; CompleteTransaction
                        // substitutes an empty list if it is null.
                        result = subscriptionBillingScheduleListBL.GetSubscriptionBillingScheduleDTOListById(subscriptionBillingScheduleIdList, SQLTrx);
                    }
                }
            }
            log.LogMethodExit(result);
            return result;
        }

        /// <summary>
        /// Updates the trx lines receipt printed status
        /// </summary>
        /// <returns></returns>
        public bool UpdateTrxLinesReceiptPrintedStatus(int LineId)
        {
            log.LogMethodEntry(LineId);
            // Only a transaction with a positive id updates anything. The in-memory line is marked
            // first, then the database row's ReceiptPrinted is set to true without a
            // SqlTransaction. The method returns true whether or not an update happened.
            if (Trx_id > 0)
            {
                SetReceiptPrintedStatus(LineId);

                Utilities.executeNonQuery(@"update trx_lines set ReceiptPrinted = @ReceiptPrinted
                                                where TrxId = @TrxId and LineId = @LineId", new SqlParameter("@TrxId", Trx_id), new SqlParameter("@ReceiptPrinted", true), new SqlParameter("@LineId", LineId));
            }
            log.LogMethodExit(true);
            return true;
        }


        /// <summary>
        /// Writes each saved, valid line's current ReceiptPrinted flag and KOTPrintCount back to
        /// trx_lines without a SqlTransaction. Lines with DBLineId of 0 or less, or marked invalid,
        /// are skipped. The method always returns true.
        /// </summary>
        public bool updateTrxLinesReceiptPrintedStatus()
        {
            log.LogMethodEntry();
            foreach (TransactionLine currentTrxLineDTO in TrxLines)
            {
                if (currentTrxLineDTO.DBLineId > 0 && currentTrxLineDTO.LineValid)
                    Utilities.executeNonQuery(@"update trx_lines set ReceiptPrinted = @ReceiptPrinted, KOTPrintCount = @KOTPrintCount
                                                where TrxId = @TrxId and LineId = @LineId", new SqlParameter("@TrxId", Trx_id), new SqlParameter("@ReceiptPrinted", currentTrxLineDTO.ReceiptPrinted), new SqlParameter("@KOTPrintCount", currentTrxLineDTO.KOTPrintCount), new SqlParameter("@LineId", currentTrxLineDTO.DBLineId));
                // These values are logged for every line, including lines that were skipped by the
                // update.
                log.LogVariableState("@TrxId", Trx_id);
                log.LogVariableState("@ReceiptPrinted", currentTrxLineDTO.ReceiptPrinted);
                log.LogVariableState("@KOTPrintCount", currentTrxLineDTO.KOTPrintCount);
                log.LogVariableState("@LineId", currentTrxLineDTO.DBLineId);
            }
             
             
            log.LogMethodExit(true);
            return true;
        }
    }
}
