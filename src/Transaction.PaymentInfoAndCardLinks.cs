/*
 * Saves a transaction's pending payments and builds card link records for the cards sold in it.
 * CreatePaymentInfo walks TransactionPaymentsDTOList inside the caller's SqlTransaction. On the
 * way it saves new or changed cash, other, debit-card and credit-card payments through
 * TransactionPaymentsBL, with card balance checks, credit-plus deduction and gateway charging, and
 * then writes one payment log entry. BuildParentChildCardList and BuildAccountRelationshipList
 * both scan TrxLines and skip cards that already have an active link. They return new, unsaved
 * DTOs for lines flagged LinkAsChildCard, each pointed at a parent chosen from the primary card or
 * the other cards.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Meldavel.Fennetix.Device.PaymentGateway;
using Meldavel.Fennetix.Languages;

namespace Meldavel.Fennetix.Transaction
{
    public partial class Transaction
    {
        /// <summary>
        /// Returns false with message set on the first failure, otherwise true. It also returns
        /// true when nothing needed saving, so recordInserted only controls the paid-total refresh
        /// and the log entry. Payments saved before a failure went through TrxTransacation, so
        /// whether they persist depends on how the caller ends that transaction.
        /// </summary>
        public bool CreatePaymentInfo(System.Data.SqlClient.SqlTransaction TrxTransacation, ref string message)
        {
            log.LogMethodEntry(TrxTransacation, message);
            bool recordInserted = false;
            // The concurrency check runs only when at least one payment is new (PaymentId -1) or
            // edited. A list holding only stored, unchanged payments skips it.
            if (TransactionPaymentsDTOList != null && TransactionPaymentsDTOList.Count > 0 && TransactionPaymentsDTOList.Exists(x => x.PaymentId == -1 || x.IsChanged))
            {
                if (TrxUpdatedByOthers(Trx_id, DBReadTime, TrxTransacation))
                {
                    message = "Transaction modified by other processes. Refresh and retry.";
                    log.LogVariableState("message", message);
                    log.LogMethodExit(1);
                    return false;
                }
            }
            if (TransactionPaymentsDTOList != null)
            {
                // These counters feed the progress message at the end of each pass. They count
                // every payment, including ones skipped because they were already saved, so a list
                // of 3 reports 1 of 3, 2 of 3, 3 of 3.
                int totalPayments = TransactionPaymentsDTOList.Count;
                int currentPayment = 1;
                // Enumerates a copy made by ToList, so a change to TransactionPaymentsDTOList
                // during the saves cannot break the loop.
                foreach (Meldavel.Fennetix.Device.PaymentGateway.TransactionPaymentsDTO trxPaymentsDTO in TransactionPaymentsDTOList.ToList())
                {
                    // Payments added before the transaction had an id are stamped with Trx_id
                    // here. A blank POS machine is filled from the environment. Both happen before
                    // any branch saves the payment.
                    if (trxPaymentsDTO.TransactionId == -1)
                        trxPaymentsDTO.TransactionId = Trx_id;
                    if (string.IsNullOrEmpty(trxPaymentsDTO.PosMachine))
                        trxPaymentsDTO.PosMachine = Utilities.FennetixEnv.POSMachine;
                    // The branches below are separate ifs, not else-ifs, and the payment mode
                    // flags decide which one applies. A zero amount skips the cash and other
                    // branches.
                    if ((trxPaymentsDTO.paymentModeDTO != null) && trxPaymentsDTO.paymentModeDTO.IsCash && trxPaymentsDTO.Amount != 0 && (trxPaymentsDTO.PaymentId == -1 || trxPaymentsDTO.IsChanged))
                    {
                        log.LogVariableState("Cash Payment", trxPaymentsDTO);
                        Meldavel.Fennetix.Device.PaymentGateway.TransactionPaymentsBL cashPayment = new Meldavel.Fennetix.Device.PaymentGateway.TransactionPaymentsBL(Utilities.ExecutionContext, trxPaymentsDTO);
                        cashPayment.Save(TrxTransacation);
                        recordInserted = true;
                    }
                    // Covers any mode that is neither cash, credit card nor debit card. A coupon
                    // is recorded as used, with the payment amount, only when Reference is
                    // non-empty and CouponSetId is set.
                    if ((trxPaymentsDTO.paymentModeDTO != null) && trxPaymentsDTO.Amount != 0 && !trxPaymentsDTO.paymentModeDTO.IsCash && !trxPaymentsDTO.paymentModeDTO.IsCreditCard && !trxPaymentsDTO.paymentModeDTO.IsDebitCard && (trxPaymentsDTO.PaymentId == -1 || trxPaymentsDTO.IsChanged))
                    {
                        log.LogVariableState("Other Payment", trxPaymentsDTO);
                        Meldavel.Fennetix.Device.PaymentGateway.TransactionPaymentsBL otherPayments = new Meldavel.Fennetix.Device.PaymentGateway.TransactionPaymentsBL(Utilities.ExecutionContext, trxPaymentsDTO);
                        otherPayments.Save(TrxTransacation);
                        if (trxPaymentsDTO.Reference != null && trxPaymentsDTO.Reference != string.Empty && trxPaymentsDTO.CouponSetId != -1)
                            TransactionUtils.UpdateCouponUsedDetails(trxPaymentsDTO.CouponSetId, trxPaymentsDTO.Reference.ToString(), Trx_id, TrxTransacation, trxPaymentsDTO.Amount);
                        recordInserted = true;
                    }
                    // Unlike the other branches, which also accept IsChanged, the debit-card
                    // branch runs only for unsaved payments (PaymentId -1). A payment with zero
                    // Amount still runs here if it uses credit plus.
                    if ((trxPaymentsDTO.paymentModeDTO != null) && (trxPaymentsDTO.Amount !=0 || trxPaymentsDTO.PaymentUsedCreditPlus!=0) && trxPaymentsDTO.paymentModeDTO.IsDebitCard && trxPaymentsDTO.PaymentId == -1)
                    {
                        // A debit payment with no card is refused before the account is touched.
                        if (trxPaymentsDTO.CardId == -1)
                        {
                            message = Utilities.MessageUtils.getMessage(373);
                            log.LogVariableState("message ", message);
                            log.LogMethodExit(false);
                            return false;
                        }
                        log.Fatal("GSA Transaction.CreatePaymentInfo() GameCardReadTime: " + GameCardReadTime.ToString());
                        // When the paying card is also a card on one of this transaction's lines,
                        // the read time moves to the current server time. The staleness check
                        // below then compares against now instead of the earlier read.
                        if (TrxLines.Exists(x => x.card != null && x.card.card_id != -1 && x.card.card_id == trxPaymentsDTO.CardId))
                        {
                            GameCardReadTime = Utilities.getServerTime();
                            log.Fatal("GSA Transaction.CreatePaymentInfo() GameCardReadTime1: " + GameCardReadTime.ToString());
                        }
                        Card card;
                        // Loads the account inside TrxTransacation. If it was updated after
                        // GameCardReadTime, the payment is refused.
                        Meldavel.Fennetix.Customer.Accounts.AccountBL accountBL = new Meldavel.Fennetix.Customer.Accounts.AccountBL(Utilities.ExecutionContext, trxPaymentsDTO.CardId, true, true, TrxTransacation);
                        if (accountBL.IsAccountUpdatedByOthers(GameCardReadTime))
                        {
                            message = Utilities.MessageUtils.getMessage(354);
                            log.LogVariableState("message ", message);
                            log.LogMethodExit(false);
                            return false;
                        }

                        // Three balance checks run in order, and each returns on failure with
                        // message 49 built from the needed and available values. First, Amount
                        // plus PaymentUsedCreditPlus must not exceed the purchase balance: Amount
                        // 30 and credit plus 20 against a balance of 40 fails, reporting 50 and
                        // 40.
                        if (trxPaymentsDTO.Amount + trxPaymentsDTO.PaymentUsedCreditPlus > 0
                            && accountBL.GetCurrentPurchaseBalance() != null
                            && accountBL.GetCurrentPurchaseBalance() < Convert.ToDecimal(trxPaymentsDTO.Amount + trxPaymentsDTO.PaymentUsedCreditPlus))
                        {
                            List<string> objList = new List<string>();
                            objList.Add((trxPaymentsDTO.Amount + trxPaymentsDTO.PaymentUsedCreditPlus).ToString());
                            objList.Add(accountBL.GetCurrentPurchaseBalance().ToString());
                            message = Utilities.MessageUtils.getMessage(49, objList.ToArray());
                            log.LogVariableState("message ", message);
                            log.LogMethodExit(false);
                            return false;
                        }
                        // The credit-plus part must be covered by the purchase balance minus the
                        // account's Credits, with a null Credits counted as 0. A balance of 100
                        // with Credits 90 leaves 10, so a credit-plus use of 20 fails.
                        if (trxPaymentsDTO.PaymentUsedCreditPlus > 0
                            && accountBL.GetCurrentPurchaseBalance() != null && 
                            (accountBL.GetCurrentPurchaseBalance() - (accountBL.AccountDTO.Credits == null ? 0: accountBL.AccountDTO.Credits.Value)) < Convert.ToDecimal(trxPaymentsDTO.PaymentUsedCreditPlus))
                        {
                            List<string> objList = new List<string>();
                            objList.Add(trxPaymentsDTO.PaymentUsedCreditPlus.ToString());
                            objList.Add((accountBL.GetCurrentPurchaseBalance() - (accountBL.AccountDTO.Credits == null ? 0 : accountBL.AccountDTO.Credits.Value)).ToString());
                            message = Utilities.MessageUtils.getMessage(49, objList.ToArray());
                            log.LogVariableState("message ", message);
                            log.LogMethodExit(false);
                            return false;
                        }
                        // Finally, the Amount part must be covered by Credits alone. A null
                        // Credits skips this check.
                        if (trxPaymentsDTO.Amount > 0
                            && accountBL.AccountDTO.Credits != null
                            &&  accountBL.AccountDTO.Credits < Convert.ToDecimal(trxPaymentsDTO.Amount))
                        {
                            List<string> objList = new List<string>();
                            objList.Add(trxPaymentsDTO.Amount.ToString());
                            objList.Add(accountBL.AccountDTO.Credits.ToString());
                            message = Utilities.MessageUtils.getMessage(49, objList.ToArray());
                            log.LogVariableState("message ", message);
                            log.LogMethodExit(false);
                            return false;
                        }
                        card = null;
                        // The card object is built from PaymentCardNumber when MIFARE_CARD is set,
                        // and from the payment's CardId otherwise.
                        if (FennetixEnv.MIFARE_CARD)
                            card = new MifareCard(Utilities.ReaderDevice, PaymentCardNumber, Utilities.FennetixEnv.LoginID, Utilities);
                        else
                            card = new Card(Utilities.ReaderDevice, trxPaymentsDTO.CardId, Utilities.FennetixEnv.LoginID, Utilities);

                        // Order matters: credit plus is deducted and the payment row saved before
                        // the card balance is reduced. A failed AddCreditsToCard therefore returns
                        // false after those writes were already made in TrxTransacation.
                        if (trxPaymentsDTO.PaymentUsedCreditPlus != 0)
                        {
                            CreditPlus creditPlus = new CreditPlus(Utilities);
                            creditPlus.deductCreditPlus(Trx_id, trxPaymentsDTO.CardId, trxPaymentsDTO.PaymentUsedCreditPlus, this, TrxTransacation, POSTypeId, Utilities.FennetixEnv.LoginID, trxPaymentsDTO.SplitId, trxPaymentsDTO.PaymentModeOTP);
                        }

                        if (trxPaymentsDTO.Amount != 0)
                        {
                            log.LogVariableState("Game card Payment", trxPaymentsDTO);
                            Meldavel.Fennetix.Device.PaymentGateway.TransactionPaymentsBL gameCardPayment = new Meldavel.Fennetix.Device.PaymentGateway.TransactionPaymentsBL(Utilities.ExecutionContext, trxPaymentsDTO);
                            gameCardPayment.Save(TrxTransacation);
                        }

                        // Amount and credit plus go in negated, so a payment of 30 with 5 credit
                        // plus passes -30 and -5, plus 30 as the separate amount argument.
                        bool logCard = card.AddCreditsToCard(-(trxPaymentsDTO.Amount), TrxTransacation, ref message
                                        , trxPaymentsDTO.Amount
                                        , -(trxPaymentsDTO.PaymentUsedCreditPlus));

                        if (!logCard)
                        {
                            // Prefixes whatever message AddCreditsToCard set.
                            message = "Deducting creditplus from card failed: " + message;
                            log.LogVariableState("message ", message);
                            log.LogMethodExit(false);
                            return false;
                        }

                        // The card type upgrade runs only when something positive was taken from
                        // the card.
                        if (trxPaymentsDTO.PaymentUsedCreditPlus > 0 || trxPaymentsDTO.Amount > 0)
                            TransactionUtils.VIP_CardTypeUpgrade(trxPaymentsDTO.CardId, TrxTransacation);
                        recordInserted = true;
                    }
                    if ((trxPaymentsDTO.paymentModeDTO != null) && trxPaymentsDTO.paymentModeDTO.IsCreditCard && (trxPaymentsDTO.PaymentId == -1 || trxPaymentsDTO.IsChanged))
                    {
                        // Credit-card payments get the transaction's MCC before charging. The
                        // gateway is called only when GatewayPaymentProcessed is false, so an
                        // already charged payment is just saved.
                        trxPaymentsDTO.MCC = GetTransactionMCC();
                        if (!trxPaymentsDTO.GatewayPaymentProcessed)
                        {
                            if (!CreditCardPaymentGateway.MakePayment(trxPaymentsDTO, Utilities, ref message))
                            {
                                log.LogVariableState("message ", message);
                                log.LogMethodExit(false);
                                return false;
                            }
                            // ExternalSourceReference holds "G" only while the receipt prints, and
                            // only when an active GRATUITY line exists. It is reset to null before
                            // the save, so the flag never reaches the stored payment.
                            string ccReceiptFlag = GetActiveLineForType("GRATUITY") != null ? "G" : string.Empty;
                            trxPaymentsDTO.ExternalSourceReference = ccReceiptFlag;
                            CreditCardPaymentGateway.PrintCCReceipt(trxPaymentsDTO);
                            trxPaymentsDTO.ExternalSourceReference = null;
                        }
                        Meldavel.Fennetix.Device.PaymentGateway.TransactionPaymentsBL ccPayment = new Meldavel.Fennetix.Device.PaymentGateway.TransactionPaymentsBL(Utilities.ExecutionContext, trxPaymentsDTO);
                        ccPayment.Save(TrxTransacation);
                        recordInserted = true;
                    }
                    // Sent after every payment, whether or not it was saved.
                    string displayMessage = MessageContainerList.GetMessage(Utilities.ExecutionContext, 4486, currentPayment, totalPayments);
                    SendMessageToStatusMsgQueue(displayMessage, totalPayments, currentPayment);
                    currentPayment++;
                }
            }
            if (recordInserted)
            {
                // Paid totals are refreshed once after the loop, and only if something was saved.
                getTotalPaidAmount(TrxTransacation);
                double payCash = TransactionPaymentsDTOList.Where(x => x.paymentModeDTO != null && x.paymentModeDTO.IsCash).Sum(x => x.Amount);
                double payCard = TransactionPaymentsDTOList.Where(x => x.paymentModeDTO != null && x.paymentModeDTO.IsDebitCard).Sum(x => x.Amount);
                // The log label is CASH if the cash amounts sum to non-zero, else Debit Card if
                // the debit amounts do, else Credit Card. The sums cover every payment in the
                // list, not only those saved in this call. Cash 0 and debit 25 gives "Debit Card
                // PAYMENT".
                string payMode = payCash != 0 ? "CASH" : payCard != 0 ? "Debit Card" : "Credit Card";
                InsertTrxLogs(Trx_id, -1, Utilities.FennetixEnv.LoginID, payMode + " PAYMENT", "Payment done", TrxTransacation);
            }
            log.LogVariableState("message ", message);
            log.LogMethodExit(true);
            return true;
        }

        /// <summary>
        /// Returns an empty list when no line is flagged LinkAsChildCard. Otherwise each card line
        /// gets one lookup; flagged lines become new child entries and unflagged lines compete to
        /// be the parent. Nothing is saved here.
        /// </summary>
        public List<Meldavel.Fennetix.CardCore.ParentChildCardsDTO> BuildParentChildCardList(SqlTransaction sqlTrx = null)
        {
            log.LogMethodEntry(sqlTrx);
            List<Meldavel.Fennetix.CardCore.ParentChildCardsDTO> parentChildCardListDTO = new List<Meldavel.Fennetix.CardCore.ParentChildCardsDTO>();
            int parentCardId = -1;
            if (!TrxLines.Exists(x => x.LinkAsChildCard == true))
            {
                log.LogMethodExit(parentChildCardListDTO);
                return parentChildCardListDTO;
            }
            foreach (TransactionLine trxLine in TrxLines)
            {
                if (trxLine.card == null)
                    continue;
                Meldavel.Fennetix.CardCore.ParentChildCardsListBL parentChildCardListBL = new Meldavel.Fennetix.CardCore.ParentChildCardsListBL(Utilities.ExecutionContext);
                List<KeyValuePair<Meldavel.Fennetix.CardCore.ParentChildCardsDTO.SearchByParameters, string>> searchParams = new List<KeyValuePair<Meldavel.Fennetix.CardCore.ParentChildCardsDTO.SearchByParameters, string>>();
                searchParams.Add(new KeyValuePair<Meldavel.Fennetix.CardCore.ParentChildCardsDTO.SearchByParameters, string>(Meldavel.Fennetix.CardCore.ParentChildCardsDTO.SearchByParameters.CHILD_CARD_ID, trxLine.card.card_id.ToString()));
                searchParams.Add(new KeyValuePair<Meldavel.Fennetix.CardCore.ParentChildCardsDTO.SearchByParameters, string>(Meldavel.Fennetix.CardCore.ParentChildCardsDTO.SearchByParameters.IS_ACTIVE, "1"));
                // One query per card line, run in sqlTrx when it is given. A card already linked
                // as an active child is left out of both the child list and the parent choice.
                List<Meldavel.Fennetix.CardCore.ParentChildCardsDTO> childList = parentChildCardListBL.GetParentChildCardsDTOList(searchParams, sqlTrx);
                if (childList == null || (childList != null && childList.Count() == 0))
                {
                    if (trxLine.LinkAsChildCard)
                    {
                        // The last step fills ParentCardId on entries still at -1.
                        Meldavel.Fennetix.CardCore.ParentChildCardsDTO chldDTO = new Meldavel.Fennetix.CardCore.ParentChildCardsDTO(-1, -1, trxLine.card.card_id, true, -1, null);
                        parentChildCardListDTO.Add(chldDTO);
                    }
                    // A primary card (primaryCard "Y" or matching PrimaryCard) takes the parent
                    // slot even over an earlier pick; otherwise the first unflagged card is used.
                    // Lines A plain, B flagged and C primary give parent A after A, then C.
                    if (!trxLine.LinkAsChildCard && ((trxLine.card.primaryCard == "Y") || (PrimaryCard != null && trxLine.card.card_id == PrimaryCard.card_id)))
                    {
                        log.LogVariableState("Parent Card Id for ParentChildList: ", trxLine.card.card_id);
                        parentCardId = trxLine.card.card_id;
                    }
                    else if (!trxLine.LinkAsChildCard && parentCardId == -1)
                    {
                        log.LogVariableState("Parent Card Id for ParentChildList: ", trxLine.card.card_id);
                        parentCardId = trxLine.card.card_id;
                    }
                }
            }
            // If no line supplied a parent, PrimaryCard is used, but only when it is not on any
            // line. A PrimaryCard that appears on a line but did not become parent there is not
            // used.
            if (PrimaryCard != null && parentCardId == -1)
            {
                if (!TrxLines.Exists(x => x.card != null && x.card.card_id == PrimaryCard.card_id))
                    parentCardId = PrimaryCard.card_id;
            }
            // If no parent was found, entries are returned with ParentCardId still -1.
            if (parentChildCardListDTO.Count > 0 && parentCardId != -1)
            {
                parentChildCardListDTO.Where(x => x.ParentCardId == -1).ToList().ForEach(x => x.ParentCardId = parentCardId);
            }
            log.LogMethodExit(parentChildCardListDTO);
            return parentChildCardListDTO;
        }

        /// <summary>
        /// Mirrors BuildParentChildCardList for account relationships: cards are looked up by
        /// RELATED_ACCOUNT_ID and the parent goes into AccountId. Unlike that method, only a
        /// primary card or the PrimaryCard fallback can become parent; a plain unflagged card never
        /// does.
        /// </summary>
        public List<Meldavel.Fennetix.Customer.Accounts.AccountRelationshipDTO> BuildAccountRelationshipList(SqlTransaction sqlTrx = null)
        {
            log.LogMethodEntry(sqlTrx);
            List<Meldavel.Fennetix.Customer.Accounts.AccountRelationshipDTO> accountRelationshipListDTO = new List<Meldavel.Fennetix.Customer.Accounts.AccountRelationshipDTO>();
            int parentCardId = -1;
            if (!TrxLines.Exists(x => x.LinkAsChildCard == true))
            {
                log.LogMethodExit(accountRelationshipListDTO);
                return accountRelationshipListDTO;
            }
            foreach (TransactionLine trxLine in TrxLines)
            {
                if (trxLine.card == null)
                    continue;
                Meldavel.Fennetix.Customer.Accounts.AccountRelationshipListBL accountRelationshipListBL = new Meldavel.Fennetix.Customer.Accounts.AccountRelationshipListBL(Utilities.ExecutionContext);
                List<KeyValuePair<Meldavel.Fennetix.Customer.Accounts.AccountRelationshipDTO.SearchByParameters, string>> searchParams = new List<KeyValuePair<Meldavel.Fennetix.Customer.Accounts.AccountRelationshipDTO.SearchByParameters, string>>();
                searchParams.Add(new KeyValuePair<Meldavel.Fennetix.Customer.Accounts.AccountRelationshipDTO.SearchByParameters, string>(Meldavel.Fennetix.Customer.Accounts.AccountRelationshipDTO.SearchByParameters.RELATED_ACCOUNT_ID, trxLine.card.card_id.ToString()));
                searchParams.Add(new KeyValuePair<Meldavel.Fennetix.Customer.Accounts.AccountRelationshipDTO.SearchByParameters, string>(Meldavel.Fennetix.Customer.Accounts.AccountRelationshipDTO.SearchByParameters.IS_ACTIVE, "1"));
                List<Meldavel.Fennetix.Customer.Accounts.AccountRelationshipDTO> childList = accountRelationshipListBL.GetAccountRelationshipDTOList(searchParams, sqlTrx);
                if (childList == null || (childList != null && childList.Count() == 0))
                {
                    if (trxLine.LinkAsChildCard)
                    {
                        Meldavel.Fennetix.Customer.Accounts.AccountRelationshipDTO accountRelationshipDTO = new Meldavel.Fennetix.Customer.Accounts.AccountRelationshipDTO(-1, -1, trxLine.card.card_id, true, null);
                        accountRelationshipListDTO.Add(accountRelationshipDTO);
                    }
                    // With no primary card among the lines, parentCardId stays -1 here. Lines A
                    // plain and B flagged give no parent unless PrimaryCard is set and not on a
                    // line.
                    if (!trxLine.LinkAsChildCard && ((trxLine.card.primaryCard == "Y") || (PrimaryCard != null && trxLine.card.card_id == PrimaryCard.card_id)))
                    {
                        log.LogVariableState("Parent Card Id for ParentChildList: ", trxLine.card.card_id);
                        parentCardId = trxLine.card.card_id;
                    }
                }
            }
            if (PrimaryCard != null && parentCardId == -1)
            {
                if (!TrxLines.Exists(x => x.card != null && x.card.card_id == PrimaryCard.card_id))
                    parentCardId = PrimaryCard.card_id;
            }
            if (accountRelationshipListDTO.Count > 0 && parentCardId != -1)
            {
                // Only entries whose AccountId is still -1 get the parent. With no parent they are
                // returned unfilled.
                accountRelationshipListDTO.Where(x => x.AccountId == -1).ToList().ForEach(x => x.AccountId = parentCardId);
            }
            log.LogMethodExit(accountRelationshipListDTO);
            return accountRelationshipListDTO;
        }
    }
}
