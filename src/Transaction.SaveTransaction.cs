using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Data;
using System.Threading;
using System.Linq.Expressions;
using System.Drawing.Printing;
using System.Linq;
using System.Data.SqlClient;
using Meldavel.Core.GenericUtilities;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Inventory;
using Meldavel.Fennetix.Customer.Accounts;
using Meldavel.Fennetix.Device.Lockers;
using Meldavel.Fennetix.Authentication;
using Meldavel.Fennetix.Promotions;
using Meldavel.Fennetix.Product;
using Meldavel.Fennetix.JobUtils;
using Meldavel.Fennetix.Site;
using Meldavel.Core.WinUtilities;
using Meldavel.Fennetix.Maintenance;
using Meldavel.Fennetix.Device.PaymentGateway;
using Meldavel.Fennetix.DeliveryIntegration;
using Meldavel.Fennetix.Communication;
using Meldavel.Fennetix.Customer;
using Meldavel.Fennetix.Customer.FootfallTracking;
using Meldavel.Core.SMS;
using Meldavel.Fennetix.Notification;
using Meldavel.Fennetix.Discounts;
using Meldavel.Fennetix.Game;
using Meldavel.Fennetix.POS;
using Meldavel.Fennetix.Device;
using Meldavel.Fennetix.logging;
using Newtonsoft.Json;
using Meldavel.Fennetix.Printer;
using Meldavel.Fennetix.POS.TableLayout;
using Meldavel.Fennetix.Languages;
using Meldavel.Fennetix.TransactionMemberships;
using Meldavel.Fennetix.User;
using Meldavel.Core.Services.Client;
using Meldavel.Fennetix.Waiver;
using Meldavel.Fennetix.Device.Booking;
using Meldavel.Fennetix.Tags;
using Meldavel.Core.Customer;
using Meldavel.Fennetix.Attraction;
using Meldavel.Fennetix.Invoice;
using Meldavel.Fennetix.Customer.Payments;
using System.Windows.Forms;
using Meldavel.Fennetix.Transaction.ClientLogger;
using Meldavel.Fennetix.Notifications;
using static Meldavel.Fennetix.Product.ProductsContainerDTO;
using Meldavel.Fennetix.Transaction.TransactionUI;
using System.Xml.Serialization;
using Meldavel.Fennetix.Subscriptions;
using Meldavel.Core.Maintenance;

namespace Meldavel.Fennetix.Transaction
{
    public partial class Transaction
    {
        /// <summary>
        /// Saves the whole sale in one database transaction. Returns 0 on success, 1 on most
        /// failures, 2 when the per-transaction credit limit is exceeded, and 108 when fiscal
        /// posting fails. When SQLTrx is null the method opens its own connection and commits or
        /// rolls back itself; otherwise the caller owns the commit.
        /// </summary>
        private int _SaveTransacation(SqlTransaction SQLTrx, bool closeTransaction, ref string message)
        {
            // The message is also logged on entry because it is a ref parameter that later steps
            // read and extend. On success the completion text is appended to whatever it already
            // holds, so text set by earlier steps stays in front of it.
            log.LogMethodEntry(SQLTrx, closeTransaction, message);
            // The duplicate coupon check runs before any connection is opened, so returning here
            // leaves nothing to roll back.
            for (int i = 0; i < TrxLines.Count; i++)
            {
                // The set is rebuilt for each line, so only duplicates inside one line's issued
                // coupons are caught; the same number on two different lines passes this check.
                HashSet<string> sCouponNumberHashSet = new HashSet<string>();
                // Only valid lines with at least one issued coupon are checked. Coupons on invalid
                // lines never block the save, and the coupon save near the end skips them as well.
                if (TrxLines[i].LineValid &&
                    TrxLines[i].IssuedDiscountCouponsDTOList != null &&
                    TrxLines[i].IssuedDiscountCouponsDTOList.Count > 0)
                {
                    foreach (DiscountCouponsDTO discountCouponsDTO in TrxLines[i].IssuedDiscountCouponsDTOList)
                    {
                        // Coupons are keyed by FromNumber alone. HashSet accepts one null element,
                        // so two coupons on one line that both lack a FromNumber also count as
                        // duplicates.
                        if (sCouponNumberHashSet.Contains(discountCouponsDTO.FromNumber))
                        {
                            message = MessageContainerList.GetMessage(Utilities.ExecutionContext, 3026);//Duplicate coupons generated for the same trx. Contact Fennetix CSS
                            log.LogVariableState("message", message);
                            log.LogMethodExit(1);
                            // Nothing has been read from or written to the database at this point,
                            // and no line or card has been changed, so the sale is left exactly as
                            // the caller passed it.
                            return 1;
                        }
                        else
                            sCouponNumberHashSet.Add(discountCouponsDTO.FromNumber);
                    }
                }
            }

            // SQLConn stays null when a caller's transaction is used, and the closes below test it
            // first, so this method closes only a connection it opened itself.
            SqlConnection SQLConn = null;
            // All four commands share one transaction. cmd carries the header, line, split-tax and
            // numbering statements; cmd2 the stock reads and moves; complianceCommand the
            // verification and parent-modifier inserts for new lines;
            // trxUserVerificationDetailsCommand the same rows for existing lines.
            SqlCommand cmd, cmd2, complianceCommand, trxUserVerificationDetailsCommand;
            SqlTransaction SQLTransaction;

            // Used only inside the background post-processing delegate after the commit, where it
            // decides whether the post-processing stored procedure runs.
            TransactionUtils transactionUtils = new TransactionUtils(Utilities);
            // Loaded before any connection is opened. The stock step later reads the id stored
            // under the "Item Refund" key to tell whether a line's order skips stock.
            Dictionary<string, int> OrderTypeDictionary = LoadTransactionOrderType();
            //excessValue

            if (closeTransaction)
            {
                // Stays 0 unless the excess query returns a value, and is used only for the excess
                // line created below.
                double addToExcess = 0;
                // The excess is the coupon face value minus the amount actually applied, over
                // taxable coupon payments only. For example, a coupon worth 50 used against 35
                // gives 15 of excess, which becomes a product line.
                object value = Utilities.executeScalar(@"SELECT SUM(ISNULL(COUPONVALUE,0) - ISNULL(AMOUNT,0)) ExcessValue
                                                                      FROM TRXPAYMENTS
                                                                     WHERE CouponValue > 0
                                                                       AND IsTaxable = 'Y'
                                                                       AND TRXID = @trxId", SQLTrx, new SqlParameter("@trxId", Trx_id));
                // SUM over no matching rows returns NULL, which arrives as DBNull, so no excess
                // line is added. A sum of exactly 0 still adds a line with amount 0.
                if (value != null && value != DBNull.Value)
                {
                    addToExcess = Convert.ToDouble(value);
                    // The excess line is created before the header amounts are written, so it
                    // counts in Transaction_Amount below.
                    if (createTransactionLine(null, Utilities.FennetixEnv.ExcessVoucherValueProductId, addToExcess, 1, ref message) != 0)
                    {
                        // Only the failure code comes back, with message left as
                        // createTransactionLine set it. This method has opened no connection yet,
                        // so it has nothing of its own to roll back.
                        return 1;
                    }
                }
            }
            //End
        if (SQLTrx == null)
            {
                // The method owns this connection and transaction only when the caller passed
                // none; every failure path checks SQLTrx == null before rolling back for that
                // reason.
                SQLConn = Utilities.createConnection();
                // BeginTransaction needs an open connection, so createConnection must return one
                // already open. The steps below pass this transaction along, so their writes
                // commit or roll back together.
                SQLTransaction = SQLConn.BeginTransaction();
            }
            else
                SQLTransaction = SQLTrx;

            // getCommand gives each command already tied to SQLTransaction. Each command is reused
            // for many statements: its text is replaced and, in most places, its parameters are
            // cleared first.
            cmd = Utilities.getCommand(SQLTransaction);
            cmd2 = Utilities.getCommand(SQLTransaction);
            complianceCommand = Utilities.getCommand(SQLTransaction);
            trxUserVerificationDetailsCommand = Utilities.getCommand(SQLTransaction);
            // Existing discount rows are removed up front. They are written again after all lines
            // have DB line ids, so each save rewrites them from the in-memory lists.
            DeleteTransactionDiscounts(SQLTransaction);

            // With a null list the cleanup is skipped and TransactionPaymentsDTOList stays null.
            if (TransactionPaymentsDTOList != null)
            {
                // The list object wraps the current payments so CleanupPaymentList can work on
                // them inside this transaction before any header or line is written.
                TransactionPaymentsListBL transactionPaymentsListBL = new TransactionPaymentsListBL(Utilities.ExecutionContext, TransactionPaymentsDTOList);
                // The list is replaced with the cleaned copy, so later code must read
                // TransactionPaymentsDTOList only after this point.
                transactionPaymentsListBL.CleanupPaymentList(SQLTransaction);
                // Later steps read the replaced list, including the debit-card checks in the card
                // step and the gateway check after a failed payment save.
                TransactionPaymentsDTOList = transactionPaymentsListBL.TransactionPaymentsDTOList;
            }

            // A sale with no id yet (Trx_id of 0 or less) has no stored header to compare with, so
            // only saved sales take part in this check.
            if (Trx_id > 0)
            {
                // Optimistic concurrency: the save fails if the header changed in the database
                // after DBReadTime, when this object last read or wrote it.
                bool updated = TrxUpdatedByOthers(Trx_id, DBReadTime, SQLTransaction);
                // On a conflict the method's own transaction is rolled back. That undoes the
                // discount deletion and whatever the payment cleanup wrote.
                if (updated)
                {
                    // This text is fixed in the code and is not read from the message list like
                    // the other failure messages.
                    message = "Transaction modified by other processes. Refresh and retry.";
                    if (SQLTrx == null)
                        SQLTransaction.Rollback();
                    if (SQLConn != null)
                        SQLConn.Close();
                    log.LogVariableState("message", message);
                    log.LogMethodExit(1);
                    return 1;
                }
            }

            // If the customer record changed after the cards were read, and that customer is on a
            // card in this sale or a card payment exists, the read time moves to now. This keeps
            // the per-card update check further down from treating that change as a conflict. The
            // condition reads TransactionPaymentsDTOList.Count, so it expects the list to be
            // non-null whenever it is reached.
            if (customerDTO != null && customerDTO.LastUpdateDate > GameCardReadTime && (TrxLines.Exists(x => x.card != null && x.card.customerDTO != null && x.card.customerDTO == customerDTO)
                                                                                        || (TransactionPaymentsDTOList.Count > 0 && TransactionPaymentsDTOList.Exists(p=>p.CardId>0))))  
                GameCardReadTime = Utilities.getServerTime();
            log.LogVariableState("GameCardReadTime1 ToDO", GameCardReadTime);

            // A sale that was never dated takes the server time, not the local clock.
            if (TrxDate == DateTime.MinValue)
                TrxDate = Utilities.getServerTime();

            // Entitlements are dated from the sale date unless a reference date was set
            // beforehand.
            if (EntitlementReferenceDate == DateTime.MinValue)
                EntitlementReferenceDate = TrxDate;

            // Line ids that exist for this TrxId in the database. A line whose DBLineId is not
            // among them is reset to 0 below and inserted as new.
            DataTable dtTrx_Lines = Utilities.executeDataTable("select lineId from trx_lines where TrxId = @TrxId", SQLTransaction, new SqlParameter("@TrxId", Trx_id));
            // Decides for every valid line whether it will be updated or inserted. Afterwards
            // DBLineId > 0 means a row exists for this Trx_id and the update branch is used, while
            // 0 means a fresh insert.
            for (int i = 0; i < TrxLines.Count; i++)
            {
                // LineProcessed is reused as a per-save marker. The card loop sets it on every new
                // line it folds into a card recharge, and the membership step later relies on it.
                TrxLines[i].LineProcessed = false;

                if (TrxLines[i].LineValid)
                {
                    // For example, a line with DBLineId 3 whose row is gone is reset to 0 and
                    // later inserted with the next id after the highest stored one, not
                    // necessarily 3. DataTable.Select filters on the numeric id.
                    if (TrxLines[i].DBLineId > 0 && Trx_id > 0)
                    {
                        // Covers lines deleted in the database by another process, and a header
                        // that did not exist yet.
                        if(dtTrx_Lines == null || dtTrx_Lines.Rows.Count == 0 || dtTrx_Lines.Select(" lineId = " + TrxLines[i].DBLineId).Length == 0)
                        {
                            TrxLines[i].DBLineId = 0;
                        }
                    }
                    else
                        TrxLines[i].DBLineId = 0;
                }
            }

            string gameCardTransactionCreditLimit, gameCardCreditLimit;
            // Both limit settings are read once, as strings, before the card loop. They are
            // converted at each check inside it.
            gameCardTransactionCreditLimit = Utilities.getFennetixDefaults("GAMECARD_TRANSACTION_CREDIT_LIMIT");
            gameCardCreditLimit = Utilities.getFennetixDefaults("GAMECARD_CREDIT_LIMIT");

            // Only new, valid lines with a card number that no earlier pass has merged start a
            // recharge, so each card is handled once per save.
            for (int i = 0; i < TrxLines.Count; i++)
            {
                // Recharges each card once: the first unprocessed new line for a card collects
                // every later new valid line with the same card number. For example, two lines of
                // 10 and 20 credits on one card give addCredits = 30 and a single rechargeCard
                // call.
                if (TrxLines[i].DBLineId == 0 && TrxLines[i].LineValid && TrxLines[i].CardNumber != null && TrxLines[i].LineProcessed == false)
                {
                    // The add* fields are reset because this card object may carry totals from an
                    // earlier failed save attempt.
                    TrxLines[i].card.addCredits = 0;
                    TrxLines[i].card.addCourtesy = 0;
                    TrxLines[i].card.addBonus = 0;
                    TrxLines[i].card.addTime = 0;
                    TrxLines[i].card.addCreditPlusCardBalance = 0;
                    TrxLines[i].card.addTicketCount = 0;
                    TrxLines[i].card.TotalRechargeAmount = 0;

                    // The scan starts at i so the starting line's own values are summed too.
                    // Earlier lines cannot match: any earlier new line with this card number would
                    // already have started the recharge.
                    for (int j = i; j < TrxLines.Count; j++)
                    {
                        // Card numbers are compared with C# string equality, which is exact and
                        // case-sensitive. Lines that already have a DBLineId are never summed, so
                        // resaving a sale does not recharge a card again for lines already stored.
                        if (TrxLines[j].DBLineId == 0 && TrxLines[i].CardNumber == TrxLines[j].CardNumber && TrxLines[j].LineValid == true)
                        {
                            // The totals grow line by line and both limit checks below run after
                            // each addition. The save therefore fails at the first merged line
                            // that pushes a total past its limit.
                            TrxLines[i].card.addCredits += TrxLines[j].Credits;
                            TrxLines[i].card.addCourtesy += TrxLines[j].Courtesy;
                            TrxLines[i].card.addBonus += TrxLines[j].Bonus;
                            TrxLines[i].card.addTime += TrxLines[j].Time;
                            TrxLines[i].card.TotalRechargeAmount += TrxLines[j].LineAmount;

                            if (TrxLines[i].card.vip_customer == 'N')
                            {
                                // A card stays non-VIP only until the first line marked VIP; the
                                // first character of vip_card is taken as the flag.
                                TrxLines[i].card.vip_customer = TrxLines[j].vip_card[0];
                            }
                            // ticket_allowed is taken from the product only for a card being
                            // issued in this sale by a NEW or CARDSALE product.
                            if (TrxLines[i].card.CardStatus == "NEW" &&
                                (TrxLines[j].ProductTypeCode == "NEW" || TrxLines[j].ProductTypeCode == "CARDSALE"))
                            {
                                // As with vip_card, only the first character of the line's
                                // ticket_allowed string is used.
                                TrxLines[i].card.ticket_allowed = TrxLines[j].ticket_allowed[0];
                            }

                            // Tickets are added only from lines processed after ticket_allowed
                            // became 'Y'. Line order therefore affects the ticket total.
                            if (TrxLines[i].card.ticket_allowed == 'Y')
                                TrxLines[i].card.addTicketCount += TrxLines[j].Tickets;

                            // The CreditPlus balance of the line's product is added once per
                            // merged line. It counts toward both credit limits below.
                            double creditPlusBalance = GetProductCardCreditPlusBalance(TrxLines[j].ProductID, SQLTransaction);
                            TrxLines[i].card.addCreditPlusCardBalance += creditPlusBalance;

                            // Entitlements are added to the card object here only for Mifare
                            // cards; other cards skip this step.
                            if (TrxLines[i].card.isMifare)
                            {
                                TrxLines[i].card.AddEntitlements(TrxLines[j].ProductID);
                            }

                            // Technician cards skip both credit limit checks.
                            if (TrxLines[i].card.technician_card == 'Y')
                            {
                                //Do nothing //assuming device board is getting replaced
                            }
                            else
                            {
                                // The per-transaction limit counts only what this sale adds. For
                                // example, with a limit of 100, adding 60 credits plus 50
                                // CreditPlus gives 110, which fails with return code 2.
                                double cumulativeCreditsAfterRecharge = TrxLines[i].card.addCredits + TrxLines[i].card.addCreditPlusCardBalance + TrxLines[i].VariableCreditPlusCredits;
                                if (!string.IsNullOrEmpty(gameCardTransactionCreditLimit))
                                {
                                    // An empty setting, or a value of 0 or less, disables the
                                    // check. A non-numeric value makes Convert.ToInt32 throw.
                                    if (Convert.ToInt32(gameCardTransactionCreditLimit) > 0)
                                    {
                                        // Lines that add no credit value, such as time or tickets
                                        // only, never trip the limit.
                                        if (TrxLines[i].card.addCredits != 0 ||
                                            TrxLines[i].card.addCreditPlusCardBalance != 0||
                                            TrxLines[i].VariableCreditPlusCredits != 0)
                                        {
                                            if (cumulativeCreditsAfterRecharge > Convert.ToInt32(gameCardTransactionCreditLimit))
                                            {
                                                message = Utilities.MessageUtils.getMessage(1166);
                                                if (SQLTrx == null)
                                                    SQLTransaction.Rollback();
                                                if (SQLConn != null)
                                                    SQLConn.Close();
                                                // Only this limit returns 2, so a caller can tell it
                                                // apart from the card-total limit and other
                                                // failures, which return 1. The method's own
                                                // transaction is rolled back; a caller's transaction
                                                // is left for the caller to undo.
                                                return 2;
                                            }
                                        }
                                    }
                                }

                                // The card-total limit adds the existing balances to what this
                                // sale adds. For example, 80 on the card plus 30 added against a
                                // limit of 100 fails.
                                double cumulativeCreditsOnCard = TrxLines[i].card.credits + TrxLines[i].card.CreditPlusCredits + TrxLines[i].card.CreditPlusCardBalance
                                                                 + TrxLines[i].card.addCredits + TrxLines[i].card.addCreditPlusCardBalance+ TrxLines[i].VariableCreditPlusCredits;
                                // The card-total setting follows the same rules: an empty value, 0
                                // or a negative number disables it, and a non-numeric value
                                // throws.
                                if (!string.IsNullOrEmpty(gameCardCreditLimit))
                                {
                                    if (Convert.ToInt32(gameCardCreditLimit) > 0)
                                    {
                                        if (TrxLines[i].card.addCredits != 0 ||
                                            TrxLines[i].card.addCreditPlusCardBalance != 0||
                                            TrxLines[i].VariableCreditPlusCredits != 0)
                                        {
                                            if (cumulativeCreditsOnCard > Convert.ToInt32(gameCardCreditLimit))
                                            {
                                                message = Utilities.MessageUtils.getMessage(1168);
                                                if (SQLTrx == null)
                                                    SQLTransaction.Rollback();
                                                if (SQLConn != null)
                                                    SQLConn.Close();
                                                // Exceeding the card-total limit returns 1, not 2,
                                                // with message 1168 set.
                                                return 1;
                                            }
                                        }
                                    }
                                }
                            }

                            // The line is marked processed so the outer loop does not start a
                            // second recharge for the same card.
                            TrxLines[j].LineProcessed = true;
                        }
                    }

                    // A card is created when it has no id, or when it is flagged NEW but has no
                    // row in cards, for example after an earlier save was rolled back.
                    if (TrxLines[i].card.card_id == -1 || (TrxLines[i].card.CardStatus == "NEW" && Utilities.executeScalar(@"select top 1 1 
                                                        from cards 
                                                        where card_id = @cardId", SQLTransaction, new SqlParameter("@cardId", TrxLines[i].card.card_id)) == null))   //New Card
                    {
                        // The line's face value is copied only when a card is created. A recharge
                        // leaves the card's face value as it is.
                        TrxLines[i].card.face_value = TrxLines[i].face_value;
                        try
                        {
                            // createCard writes inside this transaction, so a later failure
                            // anywhere in the save also removes the new card when the method owns
                            // the transaction.
                            TrxLines[i].card.createCard(SQLTransaction);
                        }
                        catch (Exception ex)
                        {
                            log.Error("Error occurred while creating the new card", ex);
                            // The status is forced back to NEW so a retry goes through card
                            // creation again.
                            TrxLines[i].card.CardStatus = "NEW";
                            // The exception text is shown as it is, without the generic SQL
                            // message that the outer catch uses.
                            message = ex.Message;

                            if (SQLTrx == null)
                                SQLTransaction.Rollback();
                            if (SQLConn != null)
                                SQLConn.Close();

                            log.LogMethodExit(1);
                            return 1;
                        }
                    }
                    else
                    {
                        try
                        {
                            // This branch only logs. The read time is advanced after the recharge
                            // below.
                            if (TransactionPaymentsDTOList.Exists(x=> x.paymentModeDTO != null && x.paymentModeDTO.IsDebitCard && x.CardId == TrxLines[i].card.card_id))
                            {
                                log.LogVariableState("GameCardReadTime11ToDO", GameCardReadTime);
                            }
                            // The account is loaded through this transaction, and the update check
                            // that follows uses it as well.
                            AccountBL cardBL = new AccountBL(Utilities.ExecutionContext, TrxLines[i].card.card_id, false, false, SQLTransaction);
                            log.LogVariableState("GameCardReadTime11 ToDO", GameCardReadTime);
                            // Fails when the account was changed by another transaction after
                            // GameCardReadTime, so a stale balance is not overwritten.
                            if (cardBL.IsAccountUpdatedByOtherTransactions(GameCardReadTime, SQLTransaction))
                            {
                                message = Utilities.MessageUtils.getMessage(354);
                                if (SQLTrx == null)
                                    SQLTransaction.Rollback();
                                if (SQLConn != null)
                                    SQLConn.Close();
                                log.LogMethodExit(1);
                                return 1;
                            }
                            // rechargeCard is called once per card, after every merged line has
                            // been added to the card's totals and has passed both limits.
                            TrxLines[i].card.rechargeCard(SQLTransaction);
                            // A debit-card payment from this same card updates the account inside
                            // this save. Moving the read time forward keeps later checks from
                            // treating that update as an outside change.
                            if (TransactionPaymentsDTOList.Exists(x => x.paymentModeDTO != null && x.paymentModeDTO.IsDebitCard && x.CardId == TrxLines[i].card.card_id))
                            {
                                GameCardReadTime = Utilities.getServerTime();
                                log.LogVariableState("GameCardReadTime22", GameCardReadTime);
                            }
                        }
                        catch (Exception ex)
                        {
                            log.Error("Error occurred while recharging the card", ex);
                            message = ex.Message;

                            if (SQLTrx == null)
                                SQLTransaction.Rollback();
                            if (SQLConn != null)
                                SQLConn.Close();

                            log.LogMethodExit(1);
                            return 1;
                        }
                    }

                    // Every new line on the same card number points to the same card object, so
                    // later steps see the created or recharged card id.
                    for (int k = i; k < TrxLines.Count; k++)
                    {
                        if (TrxLines[k].DBLineId == 0 && TrxLines[i].CardNumber == TrxLines[k].CardNumber &&
                            TrxLines[k].LineValid)
                        {
                            // Lines further down with the same number now hold this very object,
                            // so they also skip their own recharge: the card step already marked
                            // them processed.
                            TrxLines[k].card = TrxLines[i].card;
                        }
                    }

                    // The first card handled becomes the primary card. The sale's customer is
                    // attached to it only if it had none.
                    if (PrimaryCard == null)
                    {
                        // PrimaryCard is set only while it is null, so a card chosen on an earlier
                        // save, or earlier in this loop, keeps that role.
                        PrimaryCard = TrxLines[i].card;
                        if (PrimaryCard.customerDTO == null && customerDTO != null && customerDTO.Id > -1)
                        {
                            PrimaryCard.customerDTO = customerDTO;
                            PrimaryCard.customer_id = customerDTO.Id;
                            // updateCustomer writes the link inside this transaction, using the
                            // customer id assigned just above.
                            PrimaryCard.updateCustomer(SQLTransaction);
                        }
                    }
                }

                // The check runs after this line's card step, so a card created for the line
                // already has its id when the membership check sees it.
                try
                {
                    // This runs for every line, valid or not. Any exception aborts the whole save.
                    AssignPurchasedMembershipCheck(TrxLines[i],SQLTransaction);
                }
                catch(Exception ex)
                {
                    if (SQLTrx == null)
                        SQLTransaction.Rollback();
                    if (SQLConn != null)
                        SQLConn.Close();
                    message = ex.Message;
                    log.LogMethodExit(1);
                    return 1;
                }
            }

            // used to balancing Credit transfers to multiple cards(Parent card - key and value) 
            Dictionary<string, TransactionLine> cardNumberSkillLevels = new Dictionary<string, TransactionLine>();

            // An order is saved only when one is attached. Without one, the header's OrderId is
            // stored as NULL.
            if (Order != null)
            {
                string orderMessage = MessageContainerList.GetMessage(Utilities.ExecutionContext, "Saving order entry.");
                // The status queue gets step 0 of 1 before the order save and step 1 of 1 after
                // it, with the same text both times.
                SendMessageToStatusMsgQueue(orderMessage, 1, 0);
                // The order is saved before the header because the header's OrderId parameter
                // reads Order.OrderHeaderDTO.OrderId.
                Order.Save(SQLTransaction);
                SendMessageToStatusMsgQueue(orderMessage, 1, 1);
            }
            // Service charges and gratuity are set before the header amounts are bound below.
            SetServiceCharges(SQLTransaction);
            SetAutoGratuityAmount(SQLTransaction);

            // A NULL timing parameter keeps the stored value, so a save never clears a recorded
            // time. Original_System_Reference is filled only while it is still NULL.
            string sqlCommand = @"update trx_header set 
                                TrxAmount = @TrxAmount, TrxDiscountPercentage = @TrxDiscountPercentage, TaxAmount = @TaxAmount, 
                                TrxNetAmount = @TrxNetAmount, pos_machine = @pos_machine, 
                                Status = @Status, PaymentReference = @PaymentReference,
                                OrderTypeGroupId = @OrderTypeGroupId,PrimaryCardId = @PrimaryCardId, Remarks = @Remarks,
                                OrderId = @OrderId, TrxProfileId = @TrxProfileId, LastUpdateTime = getdate(), LastUpdatedBy = @loginId,
                                Original_System_Reference = isnull(Original_System_Reference, @originalSystemReference),
                                CustomerId = @customerId,
                                SaveStartTime = case when @SaveStartTime IS NULL
                                                     then SaveStartTime
                                                     else @SaveStartTime
                                                 end,
                                SaveEndTime = case when @SaveEndTime IS NULL
                                                     then SaveEndTime
                                                     else @SaveEndTime
                                                 end,
                                PrintStartTime = case when @PrintStartTime IS NULL
                                                     then PrintStartTime
                                                     else @PrintStartTime
                                                 end,
                                PrintEndTime = case when @PrintEndTime IS NULL
                                                     then PrintEndTime
                                                     else @PrintEndTime
                                                 end
                            where TrxId = @TrxId";

            // The batch returns the new identity and the server time as one row, which feeds
            // Trx_id and TransactionDate.
            string sqlCommand1 = @"Insert into trx_header ( 
                                TrxDate, TrxAmount, TrxDiscountPercentage, TaxAmount, 
                                TrxNetAmount, pos_machine, user_id,
                                CashAmount, CreditCardAmount, GameCardAmount, 
                                PaymentReference,
                                PrimaryCardId, POSTypeId, Remarks, POSMachineId, OtherPaymentModeAmount,
                                Status, OrderId, TrxProfileId,
                                LastUpdateTime, LastUpdatedBy, site_id, CustomerId,
                                OriginalTrxId, CreatedBy, OrderTypeGroupId, 
                                External_System_Reference, CreationDate, CustomerIdentifier, GuestContactEmail, GuestContactEmailHash,
                                GuestContactNumber, GuestContactNumberHash, SaveStartTime, SaveEndTime, PrintStartTime, PrintEndTime, TrxInitiatedTime) 
                            values (
                                @trxDate, @TrxAmount, @TrxDiscountPercentage, @TaxAmount, 
                                @TrxNetAmount, @pos_machine, @user_id, 
                                0, 0, 0, 
                                @PaymentReference,
                                @PrimaryCardId, @POSTypeId, @Remarks, @POSMachineId, 0, 
                                @Status, @OrderId, @TrxProfileId,
                                getdate(), @loginId, @siteId, @customerId, 
                                @OriginalTrxId, @user_id, @OrderTypeGroupId, 
                                @externalSystemReference, getdate(), @CustomerIdentifier,
                                ENCRYPTBYPASSPHRASE(@passPhrase, @GuestContactEmail),
                                hashbytes('SHA2_256',convert(nvarchar(max), upper(@GuestContactEmailHash))),
                                ENCRYPTBYPASSPHRASE(@passPhrase, @GuestContactNumber),
                                hashbytes('SHA2_256',convert(nvarchar(max), upper(@GuestContactNumberHash))),
                                @SaveStartTime, @SaveEndTime, @PrintStartTime, @PrintEndTime, @TrxInitiatedTime); 
                            select @@identity, getdate();";
            // An existing Trx_id whose header row is missing is inserted as a new header.
            bool insert = true;

            // For example, a sale whose first save was rolled back after its header insert still
            // holds that Trx_id in memory with no row behind it. It is inserted again and receives
            // a new id.
            if (Trx_id > 0)
            {
                if (Utilities.executeScalar("select top 1 1 from trx_header where trxId = @trxId", SQLTransaction, new SqlParameter("@trxId", Trx_id)) != null)
                    insert = false;


                log.LogVariableState("@trxId", Trx_id);
            }

            cmd.Parameters.Clear();
            // The stored amount is Transaction_Amount plus the payment card surcharge; for
            // example, 200 with a surcharge of 4 stores 204. The net amount below is raised in the
            // same way.
            cmd.Parameters.AddWithValue("@TrxAmount", Transaction_Amount + PaymentCreditCardSurchargeAmount);
            // A zero total would divide by zero, so the percentage is stored as 0. Otherwise the
            // formula is 100 × (1 − (amount − discount + surcharge) / (amount + surcharge)); for
            // example, 200 with 50 off and no surcharge gives 25.
            if (Transaction_Amount + PaymentCreditCardSurchargeAmount == 0)
                cmd.Parameters.AddWithValue("@TrxDiscountPercentage", 0);
            else
                cmd.Parameters.AddWithValue("@TrxDiscountPercentage",
                    100 * (1 - (Transaction_Amount - Discount_Amount + PaymentCreditCardSurchargeAmount) /
                    (Transaction_Amount + PaymentCreditCardSurchargeAmount)));
            cmd.Parameters.AddWithValue("@Taxamount", Tax_Amount);
            cmd.Parameters.AddWithValue("@TrxNetAmount", Net_Transaction_Amount + PaymentCreditCardSurchargeAmount);
            cmd.Parameters.AddWithValue("@pos_machine", POSMachine);
            // The creating user is written only by the insert, as both user_id and CreatedBy. The
            // update statement records the login in LastUpdatedBy instead.
            cmd.Parameters.AddWithValue("@user_id", Utilities.FennetixEnv.User_Id);
            cmd.Parameters.AddWithValue("@loginId", Utilities.FennetixEnv.LoginID);
            // An empty payment reference is stored as NULL, not as an empty string.
            cmd.Parameters.AddWithValue("@PaymentReference", string.IsNullOrEmpty(PaymentReference) ? DBNull.Value : (object)PaymentReference);
            cmd.Parameters.AddWithValue("@Remarks", Remarks);
            cmd.Parameters.AddWithValue("@Status", Status.ToString());
            // OrderId is NULL when there is no order or when its header still holds -1.
            cmd.Parameters.AddWithValue("@OrderId", Order == null || Order.OrderHeaderDTO.OrderId == -1 ? (object)DBNull.Value : Order.OrderHeaderDTO.OrderId);
            // For the profile, original sale, order type group and similar ids below, -1 is the
            // unset value and is written as NULL.
            cmd.Parameters.AddWithValue("@TrxProfileId", TrxProfileId == -1 ? (object)DBNull.Value : TrxProfileId);

            cmd.Parameters.AddWithValue("@OriginalTrxId", OriginalTrxId == -1 ? (object)DBNull.Value : OriginalTrxId);
            cmd.Parameters.AddWithValue("@OrderTypeGroupId", OrderTypeGroupId == -1 ? (object)DBNull.Value : OrderTypeGroupId);
            cmd.Parameters.AddWithValue("@externalSystemReference", string.IsNullOrEmpty(externalSystemReference) ? (object)DBNull.Value : externalSystemReference);
            // On insert a missing time is stored as NULL. Keeping the old value when the parameter
            // is NULL applies only to the update statement.
            cmd.Parameters.AddWithValue("@SaveStartTime", SaveStartTime == null ? (object)DBNull.Value : SaveStartTime);
            cmd.Parameters.AddWithValue("@SaveEndTime", SaveEndTime == null ? (object)DBNull.Value : SaveEndTime);
            cmd.Parameters.AddWithValue("@PrintStartTime", PrintStartTime == null ? (object)DBNull.Value : PrintStartTime);
            cmd.Parameters.AddWithValue("@PrintEndTime", PrintEndTime == null ? (object)DBNull.Value : PrintEndTime);
            // TrxInitiatedTime appears only in the insert statement, so it is written once, when
            // the header row is created.
            cmd.Parameters.AddWithValue("@TrxInitiatedTime", TrxInitiatedTime == null ? (object)DBNull.Value : TrxInitiatedTime);

            // This logs the same formula without the zero guard; with doubles a zero total logs
            // NaN rather than throwing.
            log.LogVariableState("@TrxDiscountPercentage",
                    100 * (1 - (Transaction_Amount - Discount_Amount + PaymentCreditCardSurchargeAmount) /
                    (Transaction_Amount + PaymentCreditCardSurchargeAmount)));
            log.LogVariableState("@Taxamount", Tax_Amount);
            log.LogVariableState("@TrxNetAmount", Net_Transaction_Amount + PaymentCreditCardSurchargeAmount);
            log.LogVariableState("@pos_machine", POSMachine);
            log.LogVariableState("@user_id", Utilities.FennetixEnv.User_Id);
            log.LogVariableState("@loginId", Utilities.FennetixEnv.LoginID);
            log.LogVariableState("@PaymentReference", string.IsNullOrEmpty(PaymentReference) ? DBNull.Value : (object)PaymentReference);
            log.LogVariableState("@Remarks", Remarks);
            log.LogVariableState("@Status", Status.ToString());
            log.LogVariableState("@OrderId", Order == null || Order.OrderHeaderDTO.OrderId == -1 ? (object)DBNull.Value : Order.OrderHeaderDTO.OrderId);
            log.LogVariableState("@TrxProfileId", TrxProfileId == -1 ? (object)DBNull.Value : TrxProfileId);
            log.LogVariableState("@OriginalTrxId", OriginalTrxId == -1 ? (object)DBNull.Value : OriginalTrxId);
            log.LogVariableState("@OrderTypeGroupId", OrderTypeGroupId == -1 ? (object)DBNull.Value : OrderTypeGroupId);
            log.LogVariableState("@externalSystemReference", string.IsNullOrEmpty(externalSystemReference) ? (object)DBNull.Value : externalSystemReference);

            // The environment's POS machine id decides whether any id is stored, but the stored
            // value is this object's POSMachineId.
            if (Utilities.FennetixEnv.POSMachineId == -1)
            {
                cmd.Parameters.AddWithValue("@POSMachineId", DBNull.Value);
                log.LogVariableState("@POSMachineId", DBNull.Value);
            }
            else
            {
                cmd.Parameters.AddWithValue("@POSMachineId", POSMachineId);
                log.LogVariableState("@POSMachineId", POSMachineId);
            }
            // Same rule as the machine id: the environment's type id decides, and this sale's
            // POSTypeId is stored. The update statement uses neither value, so both are written
            // only on insert.
            if (Utilities.FennetixEnv.POSTypeId != -1)
            {
                cmd.Parameters.AddWithValue("@POSTypeId", POSTypeId);
                log.LogVariableState("@POSTypeId", POSTypeId);
            }
            else
            {
                cmd.Parameters.AddWithValue("@POSTypeId", DBNull.Value);
                log.LogVariableState("@POSTypeId", DBNull.Value);
            }

            // A primary card that has no id (card_id -1) is stored as NULL.
            if (PrimaryCard != null && PrimaryCard.card_id != -1)
            {
                cmd.Parameters.AddWithValue("@PrimaryCardId", PrimaryCard.card_id);
                log.LogVariableState("@PrimaryCardId", PrimaryCard.card_id);
            }
            else
            {
                cmd.Parameters.AddWithValue("@PrimaryCardId", DBNull.Value);
                log.LogVariableState("@PrimaryCardId", DBNull.Value);
            }

            // to save the customer identifier
            if (!string.IsNullOrEmpty(customerIdentifier))
            {
                // Both stay null unless part of the identifier is classified below, and a null
                // value becomes a NULL column.
                string guestMail = null;
                string guestPhone = null;
                // The full identifier is stored encrypted whatever split is found.
                string customerIdentifierEncrypted = Encryption.Encrypt(customerIdentifier);
                //check if the identifier contains |, which separates the email and the phone number
                if (customerIdentifier.Contains("|"))
                {
                    // Each non-blank part is classified on its own, so when several parts are of
                    // one kind the last one wins. For example, "x|123|456" stores mail "x" and
                    // phone "456", and a blank part such as the first one in "|123" is ignored.
                    string[] contactDetails = customerIdentifier.Split('|');
                    for (int i = 0; i < contactDetails.Length; i++)
                    {
                        if (!string.IsNullOrWhiteSpace(contactDetails[i]))
                        {
                            // The phone pattern allows an optional plus sign with one to three
                            // digits and an optional dash or space, then digits only. "+44-12345"
                            // is a phone; "123 456" is not, because of the inner space, and is
                            // stored as mail.
                            if (Regex.IsMatch(contactDetails[i], "^(\\+\\d{1,3}[- ]?)?[0-9]+$"))
                            {
                                guestPhone = contactDetails[i];
                            }
                            else
                            {
                                guestMail = contactDetails[i];
                            }
                        }
                    }
                    log.Debug("Guest Email" + guestMail);
                    log.Debug("Guest Phone" + guestPhone);
                }
                else
                {
                    //check if the identifier is number, which can be classified as phone number
                    if (Regex.IsMatch(customerIdentifier, "^[0-9]+$"))
                    {
                        // Without a pipe only a string of plain digits counts as a phone. A
                        // leading plus sign or any space sends the value to the mail column
                        // instead.
                        guestPhone = customerIdentifier;
                    }
                    else
                    {
                        guestMail = customerIdentifier;
                    }
                }
                //assign the indentifiers with respective coloumns.
                if (!string.IsNullOrWhiteSpace(guestMail))
                {
                    // The same value goes in twice: once encrypted with the pass phrase, and once
                    // upper-cased and hashed with SHA2_256, so lookups by hash ignore letter case.
                    cmd.Parameters.AddWithValue("@GuestContactEmail", guestMail);
                    cmd.Parameters.AddWithValue("@GuestContactEmailHash", guestMail);
                    log.LogVariableState("@GuestContactEmail", guestMail);
                }
                else
                {
                    // A missing mail puts NULL into both the encrypted column and the hashed
                    // column, because ENCRYPTBYPASSPHRASE and HASHBYTES return NULL for NULL
                    // input.
                    cmd.Parameters.AddWithValue("@GuestContactEmail", DBNull.Value);
                    cmd.Parameters.AddWithValue("@GuestContactEmailHash", DBNull.Value);
                    log.LogVariableState("@GuestContactEmail", DBNull.Value);
                }
                if (!string.IsNullOrWhiteSpace(guestPhone))
                {
                    cmd.Parameters.AddWithValue("@GuestContactNumber", guestPhone);
                    cmd.Parameters.AddWithValue("@GuestContactNumberHash", guestPhone);
                    log.LogVariableState("@GuestContactNumber", guestPhone);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@GuestContactNumber", DBNull.Value);
                    cmd.Parameters.AddWithValue("@GuestContactNumberHash", DBNull.Value);
                    log.LogVariableState("@GuestContactNumber", DBNull.Value);
                }
                // The identifier as a whole is encrypted in the application by Encryption.Encrypt.
                // The mail and phone parts are encrypted by SQL Server with the pass phrase and
                // are also hashed.
                cmd.Parameters.AddWithValue("@CustomerIdentifier", customerIdentifierEncrypted);
                // Only the log shows DBNull; the parameter holds the encrypted identifier.
                log.LogVariableState("@CustomerIdentifier", DBNull.Value);
            }
            else
            {
                //if the customer identifier is empty, update all the related columns with DBNull
                cmd.Parameters.AddWithValue("@GuestContactEmail", DBNull.Value);
                // All five parameters must exist even when empty, because the insert statement
                // names each of them.
                log.LogVariableState("@GuestContactEmail", DBNull.Value);
                cmd.Parameters.AddWithValue("@GuestContactEmailHash", DBNull.Value);
                log.LogVariableState("@GuestContactEmailHash", DBNull.Value);
                cmd.Parameters.AddWithValue("@GuestContactNumber", DBNull.Value);
                log.LogVariableState("@GuestContactNumber", DBNull.Value);
                cmd.Parameters.AddWithValue("@GuestContactNumberHash", DBNull.Value);
                log.LogVariableState("@GuestContactNumberHash", DBNull.Value);
                cmd.Parameters.AddWithValue("@CustomerIdentifier", DBNull.Value);
                log.LogVariableState("@CustomerIdentifier", DBNull.Value);
            }

            // The pass phrase is used only by the insert's ENCRYPTBYPASSPHRASE calls. The update
            // statement uses none of the guest contact or identifier parameters, so these columns
            // are written only when the header row is created.
            cmd.Parameters.AddWithValue("@passPhrase", FennetixDefaultContainerList.GetFennetixDefault(Utilities.ExecutionContext, "CUSTOMER_ENCRYPTION_PASS_PHRASE"));
            // The primary card's customer takes precedence over the sale's customer.
            if (PrimaryCard != null && PrimaryCard.customer_id != -1)
            {
                // For example, a primary card linked to customer 12 stores 12 even when the sale's
                // customerDTO names another customer.
                cmd.Parameters.AddWithValue("@customerId", PrimaryCard.customer_id);
                log.LogVariableState("@customerId", PrimaryCard.customer_id);
            }
            else if (customerDTO != null && customerDTO.Id != -1)
            {
                cmd.Parameters.AddWithValue("@customerId", customerDTO.Id);
                log.LogVariableState("@customerId", customerDTO.Id);
            }
            else
            {
                cmd.Parameters.AddWithValue("@customerId", DBNull.Value);
                log.LogVariableState("@customerId", DBNull.Value);
            }
            // A site id is stored only in corporate mode with a positive site; otherwise the
            // column gets NULL.
            if (Utilities.FennetixEnv.IsCorporate && Utilities.FennetixEnv.SiteId > 0)
                site_id = Utilities.FennetixEnv.SiteId;
            else
                site_id = DBNull.Value;
            // site_id is a field, so the value chosen here is also used for new lines and for the
            // verification rows written below.
            cmd.Parameters.AddWithValue("@siteId", site_id);
            log.LogVariableState("@siteId", site_id);
            cmd.Parameters.AddWithValue("@trxDate", TrxDate);
            // The type is pinned to DateTime so the value matches the column type.
            cmd.Parameters["@trxDate"].SqlDbType = System.Data.SqlDbType.DateTime;
            log.LogVariableState("@trxDate", TrxDate);

            try
            {
                // Update and insert share the parameters bound above. Each statement reads only
                // the names it uses, and the rest are sent along unused.
                if (!insert)
                {
                    cmd.Parameters.AddWithValue("@TrxId", Trx_id);
                    //update;
                    cmd.Parameters.AddWithValue("@originalSystemReference", Utilities.FennetixEnv.IsCorporate ? (object)Trx_id : DBNull.Value);
                    cmd.CommandText = sqlCommand;
                    // If zero rows were updated, the header was removed after the existence check,
                    // so it is inserted instead.
                    if (cmd.ExecuteNonQuery() == 0)
                        insert = true;
                }

                if (insert)
                {
                    //insert
                    cmd.CommandText = sqlCommand1;
                    // The adapter runs the insert batch and fills the table from its trailing
                    // select, so one round trip stores the header and returns its identity and the
                    // server time.
                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    DataTable dt = new DataTable();

                    da.Fill(dt);
                    // Column 0 is @@identity and column 1 is getdate() from the same batch.
                    Trx_id = Convert.ToInt32(dt.Rows[0][0]);
                    // The insert does not set guid, so its value is read back from the stored row.
                    // trxGuid keeps its old value if nothing comes back.
                    object guidDBValue = Utilities.executeScalar("select guid from trx_Header where TrxId = @trxId", SQLTransaction, new SqlParameter("@trxId", Trx_id));
                    if (guidDBValue != null)
                    {
                        trxGuid = guidDBValue.ToString();
                    }

                    // Failures in this block are only logged; the sale still saves without the
                    // reference or OTP.
                    try
                    {
                        // Only corporate mode sets a reference and an OTP at insert time.
                        // Elsewhere Original_System_Reference stays NULL, since the update
                        // statement also fills it only in corporate mode.
                        if (Utilities.FennetixEnv.IsCorporate)
                        {
                            originalSystemReference = Trx_id.ToString();
                            bool isUsed = false;
                            // Draws 8-digit numeric codes until one not already in use is found.
                            do
                            {
                                transactionOTP = Utilities.GenerateRandomNumber(8, Utilities.RandomNumberType.Numeric);
                                isUsed = AlreadyUsedOTP(transactionOTP, SQLTransaction);
                            } while (isUsed);
                            cmd.CommandText = "update trx_header set Original_System_Reference = @originalSystemReference, TransactionOTP = @transactionOTP where TrxId = @trxId";
                            cmd.Parameters.AddWithValue("@originalSystemReference", originalSystemReference);
                            cmd.Parameters.AddWithValue("@transactionOTP", transactionOTP);
                            cmd.Parameters.AddWithValue("@trxId", Trx_id);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error("Not able to  update originalSystemReference and TransactionOTP with trxId", ex);
                    }

                    // TransactionDate comes from the database clock through the batch's getdate(),
                    // not from TrxDate, which was stored as given.
                    TransactionDate = Convert.ToDateTime(dt.Rows[0][1]);
                    da.Dispose();
                    dt.Dispose();
                }
                // The read time is reset after this save's own header write, so the next save does
                // not see it as a change by others.
                DBReadTime = Utilities.getServerTime();

                int Lineid = 0;
                // New line ids continue from the highest stored id for this TrxId, starting at 1
                // for a new header. The cast needs the scalar to come back as an int.
                Lineid = (int)Utilities.executeScalar("select isnull(max(lineId), 0) from trx_lines where TrxId = @trxId", SQLTransaction, new SqlParameter("@trxId", Trx_id));
                // Checked once for the whole sale and passed to every entitlement creation below.
                bool isReservationTrx = IsReservationTransaction(SQLTransaction);
                // Read once before the loop. It turns on the unavailable-product check for new
                // manual and combo lines.
                bool unAviableProdAllowed = FennetixDefaultContainerList.GetFennetixDefault<bool>(Utilities.ExecutionContext, "ALLOW_PRODUCTS_TOBE_MARKED_UNAVAILABLE");
                // The selection mode fills in the mode of any locker line that has none of its
                // own.
                string lockerSelectionMode = Utilities.getFennetixDefaults("LOCKER_SELECTION_MODE");
                log.LogVariableState("@lockerSelectionMode ", lockerSelectionMode);
                // An empty URL turns off the online locker notice sent after each locker issue.
                string onlineLockerServiceUrl = Utilities.getFennetixDefaults("ONLINE_LOCKER_SERVICE_URL");
                log.LogVariableState("@onlineLockerServiceUrl ", onlineLockerServiceUrl);

                int rowCount = TrxLines.Count;
                // Counts only valid lines, for progress messages of the form "row n of rowCount".
                int rowNumber = 1;

                //this is to remove spaces at the start and end
                for (int i = 0; i < TrxLines.Count; i++)
                {
                    // Invalid lines are skipped entirely: they are neither updated nor inserted,
                    // and they produce no progress message.
                    if (TrxLines[i].LineValid)
                    {
                        if(TrxLines[i].Remarks != null) 
                            TrxLines[i].Remarks.Trim(); 
                        // Remarks are trimmed, and empty remarks are stored as NULL.
                        object tmp_remarks = String.IsNullOrEmpty(TrxLines[i].Remarks) ? DBNull.Value : (object)TrxLines[i].Remarks.Trim();

                        // DBLineId was checked against the stored rows before the card step, so a
                        // value above 0 here names an existing row of this sale.
                        if (TrxLines[i].DBLineId > 0)
                        {
                            // The update rewrites prices, amounts, entitlement counts and flags.
                            // Product, card, tax id, promotion and parent line stay as they were
                            // first inserted.
                            cmd.CommandText = @"update trx_lines 
                                                    set Remarks = @Remarks, 
                                                        ReceiptPrinted = @ReceiptPrinted, 
                                                        UserPrice = @UserPrice, 
                                                        KOTPrintCount = @KOTPrintCount,
                                                        Price = @price,
                                                        Amount = @amount,
                                                        Quantity = @quantity,
                                                        IsWaiverSignRequired = @IsSignRequired,
                                                        tax_percentage = @tax_percentage,
                                                        LastUpdateDate = getdate(),
                                                        LastUpdatedBy = @loginId,
                                                        ProductDescription = @description,
                                                        AllocatedProductPrice = @allocatedProductPrice,
                                                        AllocatedProductAmount = @AllocatedProductAmount,
                                                        TrxProfileId=@trxProfileId,
                                                        OrderTypeId=@OrderTypeId,
                                                        ModifierSetId = @ModifierSetId,
                                                        comboProductId = @ComboproductId,
                                                        credits = @credits,
                                                        courtesy = @courtesy,
                                                        time = @time,
                                                        bonus = @bonus,
                                                        tickets = @tickets,
                                                        loyalty_points = @loyalyPoints,
                                                        ApprovedBy=@ApprovedBy
                                                where TrxId = @TrxId and LineId = @LineId";
                            // Parameters are cleared for every line because the update and insert
                            // statements take different sets, and the header's parameters must not
                            // carry over.
                            cmd.Parameters.Clear();
                            // A description is stored only for manual modifier lines that have a
                            // parent product.
                            if (TrxLines[i].ParentModifierProductId > 0 && TrxLines[i].ProductTypeCode == "MANUAL")
                            {
                                cmd.Parameters.AddWithValue("@description", TrxLines[i].ProductName);
                                log.LogVariableState("@description", TrxLines[i].ProductName);
                            }
                            else
                            {
                                cmd.Parameters.AddWithValue("@description", DBNull.Value);
                                log.LogVariableState("@description", DBNull.Value);
                            }
                            // Allocated price and amount are computed for this line right before
                            // they are bound.
                            SetAllocatedPriceAndAmount(i);
                            cmd.Parameters.AddWithValue("@allocatedProductPrice", TrxLines[i].AllocatedProductPrice);
                            log.LogVariableState("@allocatedProductPrice", TrxLines[i].AllocatedProductPrice);
                            cmd.Parameters.AddWithValue("@AllocatedProductAmount", TrxLines[i].AllocatedProductAmount);
                            log.LogVariableState("@AllocatedProductAmount", TrxLines[i].AllocatedProductAmount);
                                    // Rows are matched on both TrxId and LineId, because line ids
                                    // are counted per sale and repeat across sales.
                                    cmd.Parameters.AddWithValue("@LineId", TrxLines[i].DBLineId);
                            cmd.Parameters.AddWithValue("@TrxId", Trx_id);
                            cmd.Parameters.AddWithValue("@Remarks", tmp_remarks);
                            // The stored printed flag follows the in-memory line here, unlike new
                            // lines, which are always stored as not printed.
                            cmd.Parameters.AddWithValue("@ReceiptPrinted", TrxLines[i].ReceiptPrinted);
                            cmd.Parameters.AddWithValue("@UserPrice", TrxLines[i].UserPrice);
                            cmd.Parameters.AddWithValue("@KOTPrintCount", TrxLines[i].KOTPrintCount);
                            cmd.Parameters.AddWithValue("@price", TrxLines[i].Price);
                            cmd.Parameters.AddWithValue("@quantity", TrxLines[i].quantity);
                            cmd.Parameters.AddWithValue("@amount", TrxLines[i].LineAmount);
                            // Credits, bonus, time and tickets are rewritten on the row, but the
                            // card is not recharged again, because the card step handles only
                            // lines with no DBLineId.
                            cmd.Parameters.AddWithValue("@credits", TrxLines[i].Credits);
                            cmd.Parameters.AddWithValue("@courtesy", TrxLines[i].Courtesy);
                            cmd.Parameters.AddWithValue("@time", TrxLines[i].Time);
                            cmd.Parameters.AddWithValue("@bonus", TrxLines[i].Bonus);
                            cmd.Parameters.AddWithValue("@tickets", TrxLines[i].Tickets);
                            cmd.Parameters.AddWithValue("@loyalyPoints", TrxLines[i].LoyaltyPoints);
                            cmd.Parameters.AddWithValue("@ApprovedBy", TrxLines[i].ApprovedBy);

                            // Any negative order type id is stored as NULL on this path.
                            if (TrxLines[i].OrderTypeId < 0)
                            {
                                cmd.Parameters.AddWithValue("@OrderTypeId", DBNull.Value);
                            }
                            else
                            {
                                cmd.Parameters.AddWithValue("@OrderTypeId", TrxLines[i].OrderTypeId);
                            }

                            // ModifierSetId is held as an object, so null, DBNull and negative
                            // numbers all become NULL. Any other value must convert to an int.
                            if (TrxLines[i].ModifierSetId == null || TrxLines[i].ModifierSetId == DBNull.Value || Convert.ToInt32(TrxLines[i].ModifierSetId) < 0)
                            {
                                cmd.Parameters.AddWithValue("@ModifierSetId", DBNull.Value);
                            }
                            else
                            {
                                cmd.Parameters.AddWithValue("@ModifierSetId", TrxLines[i].ModifierSetId);
                            }
                            cmd.Parameters.AddWithValue("@IsSignRequired", TrxLines[i].IsWaiverRequired);

                            //26-Feb-2014 Apply sales tax
                            cmd.Parameters.AddWithValue("@tax_percentage", TrxLines[i].tax_percentage);
                            // A line profile of -1 falls back to the header profile, then to NULL.
                            cmd.Parameters.AddWithValue("@trxProfileId", TrxLines[i].TrxProfileId == -1 ? (TrxProfileId == -1 ? (object)DBNull.Value : TrxProfileId) : TrxLines[i].TrxProfileId);
                            cmd.Parameters.AddWithValue("@loginId", Utilities.FennetixEnv.LoginID);

                                    if (TrxLines[i].ComboproductId < 0)
                                    {
                                        cmd.Parameters.AddWithValue("@ComboproductId", DBNull.Value);
                                    }
                                    else
                                    {
                                        cmd.Parameters.AddWithValue("@ComboproductId", TrxLines[i].ComboproductId);
                                    }

                            cmd.ExecuteNonQuery();

                            // Discounts for existing lines are written here, and again for all
                            // valid lines after the loop.
                            if (TrxLines[i].TransactionDiscountsDTOList != null && TrxLines[i].TransactionDiscountsDTOList.Count > 0)
                                saveDiscountLines(i, TrxLines[i].DBLineId, SQLTransaction, ref message);
                            log.LogVariableState("@ModifierSetId", TrxLines[i].ModifierSetId);
                            log.LogVariableState("@Remarks", tmp_remarks);
                            log.LogVariableState("@ReceiptPrinted", TrxLines[i].ReceiptPrinted);
                            log.LogVariableState("@UserPrice", TrxLines[i].UserPrice);
                            log.LogVariableState("@KOTPrintCount", TrxLines[i].KOTPrintCount);
                            log.LogVariableState("@price", TrxLines[i].Price);
                            log.LogVariableState("@quantity", TrxLines[i].quantity);
                            log.LogVariableState("@amount", TrxLines[i].LineAmount);
                            log.LogVariableState("@IsSignRequired", TrxLines[i].IsWaiverRequired);
                            log.LogVariableState("@tax_percentage", TrxLines[i].tax_percentage);
                            log.LogVariableState("@trxProfileId", TrxLines[i].TrxProfileId == -1 ? (TrxProfileId == -1 ? (object)DBNull.Value : TrxProfileId) : TrxLines[i].TrxProfileId);
                            log.LogVariableState("@ComboproductId", TrxLines[i].ComboproductId);
                            log.LogVariableState("@ApprovedBy", TrxLines[i].ApprovedBy);

                            // Verification rows are written only for lines with a verification id.
                            // A line whose id was cleared keeps its earlier row as it is, since
                            // nothing here deactivates it.
                            if (TrxLines[i].userVerificationId != null && !String.IsNullOrEmpty(TrxLines[i].userVerificationId))
                            {
                                // Upsert keyed on TrxId and LineId, so repeated saves of an
                                // existing line keep one verification row.
                                trxUserVerificationDetailsCommand.CommandText = @"IF EXISTS (SELECT 1 
                                                                               FROM TrxUserVerificationDetails 
                                                                              WHERE  TrxId = @transactionId and LineId = @lineId)        
                                                                        BEGIN 
                                                                             UPDATE TrxUserVerificationDetails 
                                                                                SET VerificationId = @verificationId,
                                                                                    VerificationName = @verificationName, 
                                                                                    VerificationRemarks = @verificationRemarks, 
                                                                                    IsActive = 'Y',
                                                                                    LastUpdatedBy = @lastUpdatedBy, 
                                                                                    LastUpdateDate = getdate()
                                                                              WHERE TrxId = @transactionId and LineId = @lineId
                                                                        END                             
                                                                     ELSE
                                                                        BEGIN
                                                                            insert into TrxUserVerificationDetails 
                                                                                 (TrxId, LineId, VerificationId, VerificationName, 
                                                                                  VerificationRemarks, IsActive, GUID, site_id, 
                                                                                  CreatedBy, CreationDate, LastUpdatedBy, LastUpdateDate) 
                                                                             values (@transactionId, @lineId, @verificationId, @verificationName, 
                                                                                     @verificationRemarks, 'Y', 
                                                                                     newid(), @site_id, @lastUpdatedBy, getdate(), 
                                                                                     @lastUpdatedBy, getdate())
                                                                        END";

                                trxUserVerificationDetailsCommand.Parameters.Clear();
                                trxUserVerificationDetailsCommand.Parameters.AddWithValue("@transactionId", Trx_id);
                                // The existing line's DBLineId keys the row. The insert branch
                                // uses the counter value instead.
                                trxUserVerificationDetailsCommand.Parameters.AddWithValue("@lineId", TrxLines[i].DBLineId);
                                trxUserVerificationDetailsCommand.Parameters.AddWithValue("@verificationId", TrxLines[i].userVerificationId);
                                trxUserVerificationDetailsCommand.Parameters.AddWithValue("@verificationName", string.IsNullOrEmpty(TrxLines[i].userVerificationName) ? DBNull.Value :(object) TrxLines[i].userVerificationName);
                                trxUserVerificationDetailsCommand.Parameters.AddWithValue("@verificationRemarks", string.IsNullOrEmpty(TrxLines[i].userVerificationRemarks) ? DBNull.Value : (object)TrxLines[i].userVerificationRemarks);
                                trxUserVerificationDetailsCommand.Parameters.AddWithValue("@site_id", site_id);
                                trxUserVerificationDetailsCommand.Parameters.AddWithValue("@lastUpdatedBy", Utilities.FennetixEnv.LoginID);
                                trxUserVerificationDetailsCommand.ExecuteNonQuery();

                                log.LogVariableState("@transactionId", Trx_id);
                                log.LogVariableState("@lineId", (TrxLines[i].DBLineId));
                                log.LogVariableState("@verificationId", (TrxLines[i].userVerificationId));
                                log.LogVariableState("@verificationName", string.IsNullOrEmpty(TrxLines[i].userVerificationName) ? DBNull.Value : (object)TrxLines[i].userVerificationName);
                                log.LogVariableState("@verificationRemarks", string.IsNullOrEmpty(TrxLines[i].userVerificationRemarks) ? DBNull.Value : (object)TrxLines[i].userVerificationRemarks);
                                log.LogVariableState("@createdBy", Utilities.FennetixEnv.LoginID);
                                log.LogVariableState("@lastUpdatedBy", Utilities.FennetixEnv.LoginID);
                            }
                            // For existing manual modifier lines only an update runs. If no detail
                            // row exists it changes nothing, since the row is created only when a
                            // line is first inserted.
                            if (TrxLines[i].ParentModifierProductId > 0 && TrxLines[i].ProductTypeCode == "MANUAL")
                            {
                                trxUserVerificationDetailsCommand.CommandText = @"Update TrxParentModifierDetails set ParentModifierId = @parentModifierId, ParentProductId = @parentProductId, 
                                                  ParentProductName = @parentProductName, ParentPrice = @parentPrice, 
                                                  LastUpdatedBy = @lastUpdatedBy, LastUpdatedTime = @lastUpdatedTime 
                                                  where TrxId = @transactionId and LineId = @lineId";
                                trxUserVerificationDetailsCommand.Parameters.Clear();
                                trxUserVerificationDetailsCommand.Parameters.AddWithValue("@transactionId", Trx_id);
                                trxUserVerificationDetailsCommand.Parameters.AddWithValue("@lineId", TrxLines[i].DBLineId);
                                trxUserVerificationDetailsCommand.Parameters.AddWithValue("@parentModifierId", TrxLines[i].ParentModifierSetId);
                                trxUserVerificationDetailsCommand.Parameters.AddWithValue("@parentProductId", TrxLines[i].ParentModifierProductId);
                                trxUserVerificationDetailsCommand.Parameters.AddWithValue("@parentProductName", TrxLines[i].ParentModifierName);
                                trxUserVerificationDetailsCommand.Parameters.AddWithValue("@parentPrice", TrxLines[i].ParentModifierPrice);
                                // Parent modifier rows record the user name as LastUpdatedBy,
                                // where the other rows in this method record the login id.
                                trxUserVerificationDetailsCommand.Parameters.AddWithValue("@lastUpdatedBy", Utilities.FennetixEnv.Username);
                                // The update time is taken from ServerDateTime.Now in the
                                // application rather than from getdate() in SQL.
                                trxUserVerificationDetailsCommand.Parameters.AddWithValue("@lastUpdatedTime", ServerDateTime.Now);
                                trxUserVerificationDetailsCommand.ExecuteNonQuery();
                                log.LogVariableState("@transactionId", Trx_id);
                                log.LogVariableState("@lineId", TrxLines[i].DBLineId);
                                log.LogVariableState("@parentModifierId", TrxLines[i].ParentModifierSetId);
                                log.LogVariableState("@parentProductId", TrxLines[i].ParentModifierProductId);
                                log.LogVariableState("@parentProductName", TrxLines[i].ParentModifierName);
                                log.LogVariableState("@parentPrice", TrxLines[i].ParentModifierPrice);
                                log.LogVariableState("@lastUpdatedBy", Utilities.FennetixEnv.Username);
                                log.LogVariableState("@lastUpdatedTime", ServerDateTime.Now);
                            }

                            // Rental schedules of existing lines are saved here. A failure rolls
                            // back only a transaction this method opened.
                            if (TrxLines[i].ProductTypeCode == "RENTAL")
                            {
                                //save reservation details
                                if (TrxLines[i].TransactionReservationScheduleDTOList != null)
                                {
                                    try
                                    {
                                        // The reservation save receives Trx_id explicitly; the
                                        // line's DBLineId is already set on this path.
                                        TrxLines[i].SaveTransactionReservationSchedule(Utilities.ExecutionContext, Trx_id, SQLTransaction);
                                    }
                                    catch(Exception ex)
                                    {
                                        log.Error(ex);
                                        if (SQLTrx == null)
                                            SQLTransaction.Rollback();
                                        if (SQLConn != null)
                                        {
                                            SQLConn.Close();
                                        }
                                        log.LogMethodExit(1);
                                        return 1;
                                    }
                                }
                            }


                            // Existing lines use their DB id; the i + 1 fallback is not reached
                            // here because this branch needs DBLineId > 0.
                            int rowId = TrxLines[i].DBLineId > 0 ? TrxLines[i].DBLineId : i + 1;
                            //Update subscription details if any
                            SaveSubscriptionDetails(TrxLines[i], rowId, closeTransaction, SQLTransaction); 
                            // Existing check-in lines only have their check-in row updated. The
                            // rest of the check-in handling belongs to the insert branch.
                            if (TrxLines[i].ProductTypeCode == "CHECK-IN")
                            {
                                //Update checkInLine
                                UpdateCheckInLine(TrxLines[i], rowId, SQLTransaction);
                            }


                        }
                        else
                        {
                            // New line rows take LineId from the running counter, not from an
                            // identity column.
                            cmd.CommandText = @"insert into trx_lines (LineId, TrxId, product_id, price, quantity, amount, card_number,
                                                        card_id, credits, courtesy, bonus, time, tickets, loyalty_points, tax_id, tax_percentage, Remarks,
                                                        Promotion_id, ParentLineId, ReceiptPrinted, UserPrice, CreditPlusConsumptionId,
                                                        site_id, ProductDescription, IsWaiverSignRequired, GameplayId, OriginalLineID, KOTPrintCount, AllocatedProductPrice,TrxProfileId,
                                                        createdBy, creationDate, LastUpdatedBy, LastUpdateDate, OrderTypeId,ModifierSetId, comboProductId,ApprovedBy, AllocatedProductAmount)
                                            values (@LineId, @TrxId, @product_id, @price, @quantity, @amount, @card_number, 
                                                    @card_id, @credits, @courtesy, @bonus, @time, @tickets, @loyalty_points,@tax_id, @tax_percentage, @Remarks, 
                                                    @PromotionId, @ParentLineId, @ReceiptPrinted, @UserPrice, @CreditPlusConsumptionId,
                                                    @site_id, @description, @IsSignRequired, @GameplayId, @OriginalLineID, @KOTPrintCount, @allocatedProductPrice, @trxProfileId,
                                                    @loginId, getdate(), @loginId, getdate(), @OrderTypeId, @ModifierSetId, @ComboproductId,@ApprovedBy, @AllocatedProductAmount)";

                            cmd.Parameters.Clear();
                            if (TrxLines[i].ParentModifierProductId > 0 && TrxLines[i].ProductTypeCode == "MANUAL")
                            {
                                cmd.Parameters.AddWithValue("@description", TrxLines[i].ProductName);
                                log.LogVariableState("@description", TrxLines[i].ProductName);
                            }
                            else
                            {
                                cmd.Parameters.AddWithValue("@description", DBNull.Value);
                                log.LogVariableState("@description", DBNull.Value);
                            }
                            // Allocated price and amount are recalculated on every save, for new
                            // lines as for existing ones.
                            SetAllocatedPriceAndAmount(i);
                            cmd.Parameters.AddWithValue("@allocatedProductPrice", TrxLines[i].AllocatedProductPrice);
                            log.LogVariableState("@allocatedProductPrice", TrxLines[i].AllocatedProductPrice);
                            cmd.Parameters.AddWithValue("@AllocatedProductAmount", TrxLines[i].AllocatedProductAmount);
                            log.LogVariableState("@AllocatedProductAmount", TrxLines[i].AllocatedProductAmount);

                            // On this path only -1 is stored as NULL.
                            if (TrxLines[i].OrderTypeId == -1)
                            {
                                cmd.Parameters.AddWithValue("@OrderTypeId", DBNull.Value);
                            }
                            else
                            {
                                cmd.Parameters.AddWithValue("@OrderTypeId", TrxLines[i].OrderTypeId);
                            }

                            // The pre-increment makes Lineid the id of this line. Logs,
                            // entitlements, stock, bookings and check-ins below all use this same
                            // value.
                            cmd.Parameters.AddWithValue("@LineId", ++Lineid);
                            cmd.Parameters.AddWithValue("@TrxId", Trx_id);
                            cmd.Parameters.AddWithValue("@product_id", TrxLines[i].ProductID);
                            cmd.Parameters.AddWithValue("@price", TrxLines[i].Price);
                            cmd.Parameters.AddWithValue("@quantity", TrxLines[i].quantity);
                            cmd.Parameters.AddWithValue("@amount", TrxLines[i].LineAmount);
                            cmd.Parameters.AddWithValue("@OriginalLineID", TrxLines[i].OriginalLineID == -1 ? (object)DBNull.Value : TrxLines[i].OriginalLineID);
                            cmd.Parameters.AddWithValue("@ApprovedBy", TrxLines[i].ApprovedBy);

                            log.LogVariableState("@LineId", Lineid);
                            log.LogVariableState("@TrxId", Trx_id);
                            log.LogVariableState("@product_id", TrxLines[i].ProductID);
                            log.LogVariableState("@price", TrxLines[i].Price);
                            log.LogVariableState("@quantity", TrxLines[i].quantity);
                            log.LogVariableState("@amount", TrxLines[i].LineAmount);
                            log.LogVariableState("@OriginalLineID", TrxLines[i].OriginalLineID == -1 ? (object)DBNull.Value : TrxLines[i].OriginalLineID);
                            log.LogVariableState("@ApprovedBy", TrxLines[i].ApprovedBy);

                            // A KOT print count of 0 or less is stored as NULL.
                            if (!DBNull.Value.Equals(TrxLines[i].KOTPrintCount))
                            {
                                // KOTPrintCount is an object. It is stored only when it converts
                                // to a number above 0; 0 and negative values become NULL.
                                if (Convert.ToInt32(TrxLines[i].KOTPrintCount) > 0)
                                {
                                    cmd.Parameters.AddWithValue("@KOTPrintCount", TrxLines[i].KOTPrintCount);
                                    log.LogVariableState("@KOTPrintCount", TrxLines[i].KOTPrintCount);
                                }
                                else
                                {
                                    cmd.Parameters.AddWithValue("@KOTPrintCount", DBNull.Value);
                                    log.LogVariableState("@KOTPrintCount", DBNull.Value);
                                }
                            }
                            else
                            {
                                cmd.Parameters.AddWithValue("@KOTPrintCount", DBNull.Value);
                                log.LogVariableState("@KOTPrintCount", DBNull.Value);
                            }

                            // The card id comes from the card object that the card step created or
                            // recharged, so a card issued in this sale is linked by its new id.
                            if (string.IsNullOrEmpty(TrxLines[i].CardNumber))
                            {
                                cmd.Parameters.AddWithValue("@card_number", DBNull.Value);
                                cmd.Parameters.AddWithValue("@card_id", DBNull.Value);
                                log.LogVariableState("@card_number", DBNull.Value);
                                log.LogVariableState("@card_id", DBNull.Value);
                            }
                            else
                            {
                                cmd.Parameters.AddWithValue("@card_number", TrxLines[i].CardNumber);
                                cmd.Parameters.AddWithValue("@card_id", TrxLines[i].card.card_id);
                                log.LogVariableState("@card_number", TrxLines[i].CardNumber);
                                log.LogVariableState("@card_id", TrxLines[i].card.card_id);
                            }
                            cmd.Parameters.AddWithValue("@credits", TrxLines[i].Credits);
                            cmd.Parameters.AddWithValue("@courtesy", TrxLines[i].Courtesy);
                            cmd.Parameters.AddWithValue("@bonus", TrxLines[i].Bonus);
                            cmd.Parameters.AddWithValue("@time", TrxLines[i].Time);
                            cmd.Parameters.AddWithValue("@tickets", TrxLines[i].Tickets);
                            // Zero loyalty points are stored as NULL, not 0.
                            if (TrxLines[i].LoyaltyPoints != 0)
                            {
                                cmd.Parameters.AddWithValue("@loyalty_points", TrxLines[i].LoyaltyPoints);
                            }
                            else
                            {
                                cmd.Parameters.AddWithValue("@loyalty_points", DBNull.Value);
                            }
                            log.LogVariableState("@credits", TrxLines[i].Credits);
                            log.LogVariableState("@courtesy", TrxLines[i].Courtesy);
                            log.LogVariableState("@bonus", TrxLines[i].Bonus);
                            log.LogVariableState("@time", TrxLines[i].Time);
                            log.LogVariableState("@tickets", TrxLines[i].Tickets);

                            // A tax id of -1 is stored as NULL, and the tax percentage below is
                            // stored either way.
                            if (TrxLines[i].tax_id == -1)
                            {
                                cmd.Parameters.AddWithValue("@tax_id", DBNull.Value);
                                log.LogVariableState("@tax_id", DBNull.Value);
                            }
                            else
                            {
                                cmd.Parameters.AddWithValue("@tax_id", TrxLines[i].tax_id);
                                log.LogVariableState("@tax_id", TrxLines[i].tax_id);
                            }

                            if (TrxLines[i].PromotionId == -1)
                            {
                                cmd.Parameters.AddWithValue("@PromotionId", DBNull.Value);
                                log.LogVariableState("@PromotionId", DBNull.Value);
                            }
                            else
                            {
                                cmd.Parameters.AddWithValue("@PromotionId", TrxLines[i].PromotionId);
                                log.LogVariableState("@PromotionId", TrxLines[i].PromotionId);
                            }
                            cmd.Parameters.AddWithValue("@Remarks", tmp_remarks);

                            //26-Feb-2014 Apply sales tax
                            cmd.Parameters.AddWithValue("@tax_percentage", TrxLines[i].tax_percentage);

                            cmd.Parameters.AddWithValue("@IsSignRequired", TrxLines[i].IsWaiverRequired);
                            log.LogVariableState("@Remarks", tmp_remarks);
                            log.LogVariableState("@tax_percentage", TrxLines[i].tax_percentage);
                            log.LogVariableState("@IsSignRequired", TrxLines[i].IsWaiverRequired);

                            if (TrxLines[i].ParentLine != null)
                            {
                                // A line that is its own parent gets its new id. Any other child
                                // stores its parent's DBLineId, which is set only at the end of
                                // the parent's iteration, so parents must come before their
                                // children in TrxLines.
                                cmd.Parameters.AddWithValue("@ParentLineId", TrxLines[i] == TrxLines[i].ParentLine ? Lineid : TrxLines[i].ParentLine.DBLineId);
                                log.LogVariableState("@ParentLineId", TrxLines[i] == TrxLines[i].ParentLine ? Lineid : TrxLines[i].ParentLine.DBLineId);
                            }
                            else
                            {
                                cmd.Parameters.AddWithValue("@ParentLineId", DBNull.Value);
                                log.LogVariableState("@ParentLineId", DBNull.Value);
                            }
                            cmd.Parameters.AddWithValue("@trxProfileId", TrxLines[i].TrxProfileId == -1 ? (TrxProfileId == -1 ? (object)DBNull.Value : TrxProfileId) : TrxLines[i].TrxProfileId);

                            // New lines are always saved as not yet printed, whatever the
                            // in-memory flag says.
                            cmd.Parameters.AddWithValue("@ReceiptPrinted", false);
                            cmd.Parameters.AddWithValue("@UserPrice", TrxLines[i].UserPrice);
                            // Only a positive consumption id is stored; 0 and -1 both become NULL.
                            cmd.Parameters.AddWithValue("@CreditPlusConsumptionId", TrxLines[i].CreditPlusConsumptionId > 0 ? (object)TrxLines[i].CreditPlusConsumptionId : DBNull.Value);
                            cmd.Parameters.AddWithValue("@site_id", site_id);
                            cmd.Parameters.AddWithValue("@loginId", Utilities.FennetixEnv.LoginID);

                            log.LogVariableState("@trxProfileId", TrxLines[i].TrxProfileId == -1 ? (TrxProfileId == -1 ? (object)DBNull.Value : TrxProfileId) : TrxLines[i].TrxProfileId);

                            log.LogVariableState("@ReceiptPrinted", false);
                            log.LogVariableState("@UserPrice", TrxLines[i].UserPrice);
                            log.LogVariableState("@CreditPlusConsumptionId", TrxLines[i].CreditPlusConsumptionId > 0 ? (object)TrxLines[i].CreditPlusConsumptionId : DBNull.Value);
                            log.LogVariableState("@site_id", site_id);

                            if (TrxLines[i].ModifierSetId == null || TrxLines[i].ModifierSetId == DBNull.Value || Convert.ToInt32(TrxLines[i].ModifierSetId) < 0)
                            {
                                cmd.Parameters.AddWithValue("@ModifierSetId", DBNull.Value);
                            }
                            else
                            {
                                cmd.Parameters.AddWithValue("@ModifierSetId", TrxLines[i].ModifierSetId);
                            }

                                    if (TrxLines[i].ComboproductId < 0)
                                    {
                                        cmd.Parameters.AddWithValue("@ComboproductId", DBNull.Value);
                                    }
                                    else
                                    {
                                        cmd.Parameters.AddWithValue("@ComboproductId", TrxLines[i].ComboproductId);
                                    }


                            // A gameplay id of -1 is stored as NULL.
                            if (TrxLines[i].GameplayId == -1)
                            {
                                cmd.Parameters.AddWithValue("@GameplayId", DBNull.Value);
                                log.LogVariableState("@GameplayId", DBNull.Value);
                            }
                            else
                            {
                                cmd.Parameters.AddWithValue("@GameplayId", TrxLines[i].GameplayId);
                                log.LogVariableState("@GameplayId", TrxLines[i].GameplayId);
                            }

                            // The row is inserted before any log, entitlement or stock step, so
                            // those later rows can point at this line by TrxId and Lineid.
                            cmd.ExecuteNonQuery();

                            // The result is used directly, so GetApproval must return an object
                            // for the ADD type even with no approver. Its ApproverId and
                            // ApprovalTime go into the log as they are.
                            ApprovalAction approvalAction = TrxLines[i].GetApproval(ApprovalAction.GetApprovalActionType(ApprovalAction.ApprovalActionType.ADD));
                            InsertTrxLogs(Trx_id, Lineid, Utilities.FennetixEnv.LoginID, "ADD", "Product Added", SQLTransaction, approvalAction.ApproverId, approvalAction.ApprovalTime);

                            ApprovalAction fReceiptApproval = TrxLines[i].GetApproval(ApprovalAction.GetApprovalActionType(ApprovalAction.ApprovalActionType.ITEM_REFUND));
                            // A refund approval is logged only when an approver id is present,
                            // under the refund action type rather than "ADD".
                            if (fReceiptApproval != null && !string.IsNullOrEmpty(fReceiptApproval.ApproverId))
                            {
                                InsertTrxLogs(Trx_id, Lineid, Utilities.FennetixEnv.LoginID, ApprovalAction.GetApprovalActionType(ApprovalAction.ApprovalActionType.ITEM_REFUND), "Manager approval for variable refund", SQLTransaction, fReceiptApproval.ApproverId, fReceiptApproval.ApprovalTime);
                            }
                            // Every new line gets a profile log entry whenever the header has a
                            // profile.
                            if (TrxProfileId > 0)
                                InsertTrxLogs(Trx_id, Lineid, Utilities.FennetixEnv.LoginID, "ADD", "Trx Profile Id Added", SQLTransaction);

                            if (TrxLines[i].userVerificationId != null && !String.IsNullOrEmpty(TrxLines[i].userVerificationId))
                            {
                                // New lines get a plain insert. The upsert used for existing lines
                                // is not needed, because this line id was just created.
                                complianceCommand.CommandText = @"insert into TrxUserVerificationDetails (TrxId, LineId, VerificationId, VerificationName, VerificationRemarks, IsActive, GUID, site_id, CreatedBy, CreationDate, LastUpdatedBy, LastUpdateDate) 
                                                       values (@transactionId, @lineId, @verificationId, @verificationName, @verificationRemarks, 'Y', newid(), @site_id, @createdBy, getdate(), @lastUpdatedBy, getdate())";
                                complianceCommand.Parameters.Clear();
                                complianceCommand.Parameters.AddWithValue("@transactionId", Trx_id);
                                complianceCommand.Parameters.AddWithValue("@lineId", Lineid);
                                complianceCommand.Parameters.AddWithValue("@verificationId", TrxLines[i].userVerificationId);
                                complianceCommand.Parameters.AddWithValue("@verificationName", string.IsNullOrEmpty(TrxLines[i].userVerificationName) ? DBNull.Value : (object)TrxLines[i].userVerificationName); 
                                complianceCommand.Parameters.AddWithValue("@verificationRemarks", string.IsNullOrEmpty(TrxLines[i].userVerificationRemarks) ? DBNull.Value : (object)TrxLines[i].userVerificationRemarks);
                                complianceCommand.Parameters.AddWithValue("@site_id", site_id);
                                complianceCommand.Parameters.AddWithValue("@createdBy", Utilities.FennetixEnv.LoginID);
                                complianceCommand.Parameters.AddWithValue("@lastUpdatedBy", Utilities.FennetixEnv.LoginID);
                                complianceCommand.ExecuteNonQuery();

                                log.LogVariableState("@transactionId", Trx_id);
                                log.LogVariableState("@lineId", Lineid);
                                log.LogVariableState("@verificationId", (TrxLines[i].userVerificationId));
                                log.LogVariableState("@verificationName", string.IsNullOrEmpty(TrxLines[i].userVerificationName) ? DBNull.Value : (object)TrxLines[i].userVerificationName);
                                log.LogVariableState("@verificationRemarks", string.IsNullOrEmpty(TrxLines[i].userVerificationRemarks) ? DBNull.Value : (object)TrxLines[i].userVerificationRemarks);
                                log.LogVariableState("@createdBy", Utilities.FennetixEnv.LoginID);
                                log.LogVariableState("@lastUpdatedBy", Utilities.FennetixEnv.LoginID);
                            }
                            if (TrxLines[i].ParentModifierProductId > 0 && TrxLines[i].ProductTypeCode == "MANUAL")
                            {
                                complianceCommand.CommandText = @"insert into TrxParentModifierDetails (TrxId, LineId, ParentModifierId, ParentProductId, ParentProductName, ParentPrice, LastUpdatedBy,LastUpdatedTime) 
                                                       values (@transactionId, @lineId, @parentModifierId, @parentProductId, @parentProductName, @parentPrice, @lastUpdatedBy, @lastUpdatedTime)";
                                complianceCommand.Parameters.Clear();
                                complianceCommand.Parameters.AddWithValue("@transactionId", Trx_id);
                                complianceCommand.Parameters.AddWithValue("@lineId", Lineid);
                                complianceCommand.Parameters.AddWithValue("@parentModifierId", TrxLines[i].ParentModifierSetId);
                                complianceCommand.Parameters.AddWithValue("@parentProductId", TrxLines[i].ParentModifierProductId);
                                complianceCommand.Parameters.AddWithValue("@parentProductName", TrxLines[i].ParentModifierName);
                                log.LogVariableState("@transactionId", Trx_id);
                                log.LogVariableState("@lineId", Lineid);
                                log.LogVariableState("@parentModifierId", TrxLines[i].ParentModifierSetId);
                                log.LogVariableState("@parentProductId", TrxLines[i].ParentModifierProductId);
                                log.LogVariableState("@parentProductName", TrxLines[i].ParentModifierName);

                                // The parent price is recorded only when the modifier line itself
                                // is priced above 0.
                                if (TrxLines[i].Price > 0)
                                {
                                    complianceCommand.Parameters.AddWithValue("@parentPrice", TrxLines[i].ParentModifierPrice);
                                    log.LogVariableState("@parentPrice", TrxLines[i].ParentModifierPrice);
                                }
                                else
                                {
                                    complianceCommand.Parameters.AddWithValue("@parentPrice", 0);
                                    log.LogVariableState("@parentPrice", 0);
                                }
                                // As in the update branch, the user name rather than the login id
                                // is recorded.
                                complianceCommand.Parameters.AddWithValue("@lastUpdatedBy", Utilities.FennetixEnv.Username);
                                complianceCommand.Parameters.AddWithValue("@lastUpdatedTime", ServerDateTime.Now);
                                complianceCommand.ExecuteNonQuery();

                                log.LogVariableState("@lastUpdatedBy", Utilities.FennetixEnv.Username);
                                log.LogVariableState("@lastUpdatedTime", ServerDateTime.Now);
                            }

                            // Subscriptions of new lines are saved with the new Lineid before
                            // entitlements are created from their billing schedule below.
                            SaveSubscriptionDetails(TrxLines[i], Lineid, closeTransaction, SQLTransaction);

                            // Card entitlements, CreditPlus and card discounts are created only
                            // for lines with a card number, and only when the line is first
                            // inserted, so a resave does not create them again.
                            if (!string.IsNullOrEmpty(TrxLines[i].CardNumber))
                            {
                                // Deposit and variable-card lines on a child card, with a parent
                                // card line, are recorded for the entitlement transfer after the
                                // loop.
                                if (TrxLines[i].ParentLine != null && TrxLines[i].ParentLine.card != null && (TrxLines[i].ProductTypeCode == "CARDDEPOSIT" || TrxLines[i].ProductTypeCode == "VARIABLECARD"))
                                {
                                    // Keyed by card number, keeping the first line added for each,
                                    // so a parent with several child lines appears once and each
                                    // child card appears once.
                                    if (!cardNumberSkillLevels.ContainsKey(TrxLines[i].ParentLine.CardNumber))
                                        cardNumberSkillLevels.Add(TrxLines[i].ParentLine.CardNumber, TrxLines[i].ParentLine);

                                    if (!cardNumberSkillLevels.ContainsKey(TrxLines[i].CardNumber))
                                        cardNumberSkillLevels.Add(TrxLines[i].CardNumber, TrxLines[i]);
                                }

                                // Entitlements are created once per billing schedule entry of a
                                // subscription, or once when there is none. For example, 12
                                // monthly entries create 12 sets.
                                int skillCount = TrxLines[i].SubscriptionHeaderDTO != null && TrxLines[i].SubscriptionHeaderDTO.SubscriptionBillingScheduleDTOList != null && TrxLines[i].SubscriptionHeaderDTO.SubscriptionBillingScheduleDTOList.Any() ? TrxLines[i].SubscriptionHeaderDTO.SubscriptionBillingScheduleDTOList.Count : 1;
                                for (int entitlementCounter = 0; entitlementCounter < skillCount; entitlementCounter++)
                                {
                                    // The schedule entry at the counter's index goes to each
                                    // creator. With no schedule the entry is null and one set is
                                    // created.
                                    SubscriptionBillingScheduleDTO subscriptionBillingScheduleDTO = TrxLines[i].SubscriptionHeaderDTO != null && TrxLines[i].SubscriptionHeaderDTO.SubscriptionBillingScheduleDTOList != null && TrxLines[i].SubscriptionHeaderDTO.SubscriptionBillingScheduleDTOList.Any()? TrxLines[i].SubscriptionHeaderDTO.SubscriptionBillingScheduleDTOList[entitlementCounter] : null;
                                    // Games, CreditPlus and discounts are created in this order
                                    // for each entry, all tied to this line by Trx_id and Lineid.
                                    CreateCardGames(SQLTransaction, TrxLines[i].card.card_id, TrxLines[i].ProductID, Trx_id, Lineid, TrxLines[i], subscriptionBillingScheduleDTO, isReservationTrx);
                                    CreateCardCreditPlus(SQLTransaction, TrxLines[i].card.card_id, TrxLines[i].ProductID, Trx_id, Lineid, TrxLines[i], subscriptionBillingScheduleDTO, isReservationTrx);
                                    CreateCardDiscounts(SQLTransaction, Trx_id, Lineid, TrxLines[i].card.card_id, TrxLines[i].ProductID, TrxLines[i], subscriptionBillingScheduleDTO, isReservationTrx);
                                }
                                // Only VARIABLECARD lines with a non-zero variable amount qualify,
                                // and the amount may be negative.
                                if (TrxLines[i].ProductTypeCode == "VARIABLECARD" && TrxLines[i].VariableCreditPlusCredits != 0)
                                {
                                    // The variable amount is loaded as generic CreditPlus only
                                    // when the product has no ProductCreditPlus rows of its own.
                                    if (Utilities.executeScalar(@"select CreditPlus
                                                    from ProductCreditPlus 
                                                   where product_Id = @productId", SQLTransaction, new SqlParameter("@productId", TrxLines[i].ProductID)) == null)
                                    {
                                        log.Debug("Variable Amount to be loaded as Credit Plus: " + TrxLines[i].VariableCreditPlusCredits);
                                        // The generic line is created as a card-load type and
                                        // receives the sale's EntitlementReferenceDate together
                                        // with this line's ids.
                                        Loyalty loyalty = new Loyalty(Utilities);
                                        loyalty.CreateGenericCreditPlusLine(TrxLines[i].card.card_id, CreditPlusTypeConverter.ToString(CreditPlusType.CARDLOAD),
                                                                            TrxLines[i].VariableCreditPlusCredits, true, 0, "N",
                                                                            Utilities.FennetixEnv.LoginID, "Variable Card Credit Plus",
                                                                            SQLTransaction, EntitlementReferenceDate, Trx_id, Lineid, true);
                                    }
                                }
                                // The log text joins the fixed phrase and the card number with no
                                // separator.
                                InsertTrxLogs(Trx_id, Lineid, Utilities.FennetixEnv.LoginID, "CARD", "Card Entitlement Updated" + TrxLines[i].CardNumber, SQLTransaction);
                            }


                            // Manual products, rentals and rental returns are the types that can
                            // move inventory. The stock steps below run only when an inventory
                            // code is found.
                            if (TrxLines[i].ProductTypeCode == "MANUAL" ||
                                TrxLines[i].ProductTypeCode == "RENTAL" ||
                                TrxLines[i].ProductTypeCode == "RENTAL_RETURN")
                            {
                                decimal rentalQuantity = 0;
                                decimal returnedQuantity = TrxLines[i].quantity;
                                string inventory_product_code = "";

                                // Returned rentals move stock by the negative quantity, which adds
                                // it back.
                                if (TrxLines[i].ProductTypeCode == "RENTAL_RETURN")
                                {
                                    // rentalQuantity and the code are captured before the loop
                                    // because the loop below counts TrxLines[i].quantity down;
                                    // afterwards the field no longer holds the returned count.
                                    rentalQuantity = -1 * TrxLines[i].quantity;
                                    // The inventory code comes from the rented product, looked up
                                    // by RentalProductId, not from the return line's own product.
                                    DataRow row = getProductDetails(TrxLines[i].RentalProductId);
                                    inventory_product_code = row["InventoryProductCode"].ToString();

                                    // One allocation is returned per unit.
                                    while (TrxLines[i].quantity-- > 0)
                                    {
                                        // Each pass calls ReturnRentalAllocation with the original
                                        // rental sale, the rented product and this sale's id.
                                        ReturnRentalAllocation(TrxLines[i].OrigRentalTrxId, TrxLines[i].RentalProductId, Trx_id, SQLTransaction);
                                    }
                                }
                                else
                                {
                                    rentalQuantity = TrxLines[i].quantity;
                                    inventory_product_code = TrxLines[i].InventoryProductCode;

                                    if (TrxLines[i].ProductTypeCode == "RENTAL")
                                    {
                                        // An allocation with the line's deposit is created for
                                        // each new rental line, before its reservation schedule is
                                        // saved.
                                        CreateRentalAllocation(TrxLines[i].ProductID, Trx_id, Lineid, TrxLines[i].RentalDeposit, SQLTransaction);
                                        if (TrxLines[i].TransactionReservationScheduleDTOList != null)
                                        {
                                            try
                                            {
                                                // The reservation save reads DBLineId, so a new line
                                                // is given its id before that save.
                                                if (TrxLines[i].DBLineId == 0)
                                                {
                                                    TrxLines[i].DBLineId = Lineid;
                                                }
                                                TrxLines[i].SaveTransactionReservationSchedule(Utilities.ExecutionContext, Trx_id, SQLTransaction);
                                            }
                                            catch (Exception ex)
                                            {
                                                log.Error(ex);
                                                if (SQLTrx == null)
                                                    SQLTransaction.Rollback();
                                                if (SQLConn != null)
                                                {
                                                    SQLConn.Close();
                                                }
                                                log.LogMethodExit(1);
                                                return 1;
                                            }

                                        }
                                    }

                                }

                                // Lines with no inventory code neither check nor move stock.
                                if (inventory_product_code != "")
                                {
                                    // Item-refund orders skip both the stock check and the stock
                                    // update.
                                    if (this.Order == null || this.Order.OrderHeaderDTO == null || OrderTypeDictionary == null || this.Order.OrderHeaderDTO.TransactionOrderTypeId == -1 ||
                                        this.Order.OrderHeaderDTO.TransactionOrderTypeId != OrderTypeDictionary["Item Refund"])
                                    {
                                        if (FennetixEnv.ALLOW_TRANSACTION_ON_ZERO_STOCK != "Y")
                                        {
                                            // Stock is read through cmd2, which shares the
                                            // transaction, by POS machine name and the current
                                            // site.
                                            decimal stock = Inventory.getStock(inventory_product_code, cmd2, POSMachine, Utilities.ExecutionContext.GetSiteId());
                                            // Fails only when zero-stock sales are disallowed and
                                            // the stock would go below 0. For example, stock 2 and
                                            // quantity 3 rejects the sale.
                                            if (stock - TrxLines[i].quantity < 0)
                                            {
                                                // The message is built here from the product name,
                                                // code and stock figure rather than taken from the
                                                // message list.
                                                message = TrxLines[i].ProductName + " (" + inventory_product_code + ") Stock is " + stock;
                                                if (SQLTrx == null)
                                                    SQLTransaction.Rollback();
                                                if (SQLConn != null)
                                                    SQLConn.Close();

                                                log.LogMethodExit(1);
                                                return 1;
                                            }
                                        }
                                        // Sales and rentals move stock by their positive quantity
                                        // and returns by the negative one. The line's price, tax
                                        // percentage, tax-inclusive price and ids go with each
                                        // movement, and POSMachineId is passed where the stock
                                        // read used the machine name.
                                        Inventory.updateStock(inventory_product_code, cmd2, rentalQuantity, POSMachineId, Utilities.FennetixEnv.LoginID,
                                                              Trx_id, Lineid, TrxLines[i].Price, TrxLines[i].tax_percentage, TrxLines[i].TaxInclusivePrice, Utilities.ExecutionContext.GetSiteId());                                  
                                    }
                                }
                                // The returned count is put back so the line keeps its quantity
                                // for the rest of the save.
                                if (TrxLines[i].ProductTypeCode == "RENTAL_RETURN")
                                    TrxLines[i].quantity = returnedQuantity;
                                // Only new MANUAL lines that the card loop did not process are
                                // checked. A product marked unavailable until a future time can be
                                // sold only up to its remaining AvailableQty, which is then
                                // reduced.
                                if (unAviableProdAllowed && (TrxLines[i].ProductTypeCode == "MANUAL" || TrxLines[i].ProductTypeCode == "COMBO") && TrxLines[i].LineValid && !TrxLines[i].LineProcessed)
                                {
                                    decimal lineQty = TrxLines[i].quantity;
                                    ProductsAvailabilityListBL productsAvailabilityListBL = new ProductsAvailabilityListBL(Utilities.ExecutionContext);
                                    // The availability record is looked up by product inside the
                                    // transaction. Its fields are read without a null check, so
                                    // the lookup must return a record.
                                    ProductsAvailabilityDTO productsAvailabilityDTO = productsAvailabilityListBL.SearchUnavailableProductByProductId(TrxLines[i].ProductID, SQLTransaction);
                                    // For example, with AvailableQty 2 and UnavailableTill in the
                                    // future, a quantity of 3 fails here, while a quantity of 2
                                    // passes and leaves AvailableQty at 0. Once UnavailableTill
                                    // has passed, the product is not limited.
                                    if (!productsAvailabilityDTO.IsAvailable && (productsAvailabilityDTO.AvailableQty - lineQty < 0)
                                        && (Convert.ToDateTime(productsAvailabilityDTO.UnavailableTill) > Utilities.getServerTime()))
                                    {
                                        // Message 2049 receives the remaining quantity as a whole
                                        // number and the product name.
                                        message = Utilities.MessageUtils.getMessage(2049, Convert.ToInt32(productsAvailabilityDTO.AvailableQty), productsAvailabilityDTO.ProductName);
                                        if (SQLTrx == null)
                                            SQLTransaction.Rollback();
                                        if (SQLConn != null)
                                            SQLConn.Close();

                                        log.LogMethodExit(1);
                                        return 1;
                                    }
                                    else if (!productsAvailabilityDTO.IsAvailable &&
                                            (Convert.ToDateTime(productsAvailabilityDTO.UnavailableTill) > Utilities.getServerTime()))
                                    {
                                        try
                                        {
                                            productsAvailabilityDTO.AvailableQty = productsAvailabilityDTO.AvailableQty - TrxLines[i].quantity;
                                            ProductsAvailabilityBL productsAvailabilityBL = new ProductsAvailabilityBL(Utilities.ExecutionContext, productsAvailabilityDTO, SQLTransaction);
                                            // The reduced quantity is saved inside this
                                            // transaction, with the record's own ApprovedBy.
                                            productsAvailabilityBL.Save(productsAvailabilityDTO.ApprovedBy);
                                            // A successful reservation clears message, so any text
                                            // set earlier in the save is dropped.
                                            message = "";
                                        }
                                        catch (Exception)
                                        {
                                            // A failed save of the record is reported with the
                                            // same message as a shortage.
                                            message = Utilities.MessageUtils.getMessage(2049, productsAvailabilityDTO.AvailableQty, productsAvailabilityDTO.ProductName);
                                            if (SQLTrx == null)
                                                SQLTransaction.Rollback();
                                            if (SQLConn != null)
                                                SQLConn.Close();

                                            log.LogMethodExit(1);
                                            return 1;
                                        }
                                    }
                                }
                            }
                            else if (TrxLines[i].ProductTypeCode == "ATTRACTION")
                            {
                                // Only lines that carry a booking save one. An attraction line
                                // without a booking is stored as a plain line.
                                if (TrxLines[i].LineAtb != null)
                                {
                                    TrxLines[i].LineAtb.AttractionBookingDTO.TrxId = Trx_id;
                                    // The booking is tied to this sale and the new line id before
                                    // it is saved.
                                    TrxLines[i].LineAtb.AttractionBookingDTO.LineId = Lineid;
                                    // A minimum expiry date is set on the booking before it is
                                    // saved for this line.
                                    TrxLines[i].LineAtb.AttractionBookingDTO.ExpiryDate = DateTime.MinValue;
                                    try
                                    {
                                        // The booking goes to the line's card, otherwise the
                                        // primary card, otherwise -1.
                                        TrxLines[i].LineAtb.Save(TrxLines[i].card != null ? TrxLines[i].card.card_id : (PrimaryCard == null ? -1 : PrimaryCard.card_id), SQLTransaction);
                                    }
                                    catch (Exception ex)
                                    {
                                        log.Error(ex);
                                        if (SQLTrx == null)
                                        {
                                            SQLTransaction.Rollback();
                                        }
                                        if (SQLConn != null)
                                            SQLConn.Close();
                                        message = ex.Message;
                                        log.LogMethodExit(1);
                                        return 1;
                                    }
                                }
                            }
                            else if (TrxLines[i].ProductTypeCode == "CHECK-IN")
                            {
                                // The product's pause type decides whether this check-in line
                                // resumes a paused check-in or records a new one.
                                ProductsContainerDTO productContainerDTO = ProductsContainerList.GetProductsContainerDTO(Utilities.ExecutionContext, TrxLines[i].ProductID);
                                // Unpause products resume an existing check-in instead of creating
                                // one.
                                if (productContainerDTO.PauseType == ProductsContainerDTO.PauseUnPauseType.UnPause && TrxLines[i].LineCheckOutDetailDTO != null)
                                {
                                    // The line's check-out detail is set back to checked in and
                                    // sent to the use case with its check-in id.
                                    TrxLines[i].LineCheckOutDetailDTO.Status = CheckInStatus.CHECKEDIN;
                                    CheckInBL checkInBL = new CheckInBL(Utilities.ExecutionContext, TrxLines[i].LineCheckOutDetailDTO.CheckInId, true, true, SQLTransaction);
                                    ITransactionUseCases transactionUseCases = TransactionUseCaseFactory.GetTransactionUseCases(Utilities.ExecutionContext);
                                    // No transaction is passed to this status update, unlike the
                                    // other writes in the save.
                                    transactionUseCases.UpdateCheckInStatus(checkInBL.CheckInDTO.CheckInId, new List<CheckInDetailDTO>() { TrxLines[i].LineCheckOutDetailDTO });
                                }
                                else
                                {
                                    //Save into Checkin Header
                                    if (TrxLines[i].LineCheckInDTO != null)
                                    {
                                        // The check-in header records this sale as the one that
                                        // created it.
                                        TrxLines[i].LineCheckInDTO.CheckInTrxId = Trx_id;
                                        // A check-in that has only an account number is linked to
                                        // that card if it exists; it is not created here.
                                        if (TrxLines[i].LineCheckInDTO.CardId <= 0 && !string.IsNullOrEmpty(TrxLines[i].LineCheckInDTO.AccountNumber))
                                        {
                                            Card card = new Card(TrxLines[i].LineCheckInDTO.AccountNumber, Utilities.FennetixEnv.LoginID, Utilities, SQLTransaction);
                                            // A negative card_id means no card with that number
                                            // was found, and the header then keeps its CardId as
                                            // it is.
                                            if (card.card_id >= 0)
                                                TrxLines[i].LineCheckInDTO.CardId = card.card_id;
                                        }
                                        CheckInBL checkInBL = new CheckInBL(Utilities.ExecutionContext, TrxLines[i].LineCheckInDTO);
                                        try
                                        {
                                            // Only this save is guarded here; on failure the
                                            // exception text becomes the message.
                                            checkInBL.Save(SQLTransaction);
                                        }
                                        catch (Exception ex)
                                        {
                                            message = ex.Message;
                                            if (SQLTrx == null)
                                            {
                                                SQLTransaction.Rollback();
                                            }
                                            if (SQLConn != null)
                                                SQLConn.Close();
                                            log.LogMethodExit(1);
                                            return 1;
                                        }
                                    }

                                    if (TrxLines[i].LineCheckInDetailDTO != null)
                                    {
                                        //Save into Card
                                        if (TrxLines[i].LineCheckInDetailDTO.CardId <= 0 && !string.IsNullOrEmpty(TrxLines[i].LineCheckInDetailDTO.AccountNumber))
                                        {
                                            // Unlike the header, a detail that has only an account
                                            // number gets a card: one is created below when none
                                            // exists.
                                            Card card = new Card(TrxLines[i].LineCheckInDetailDTO.AccountNumber, Utilities.FennetixEnv.LoginID, Utilities, SQLTransaction);
                                            // A setting of "0" uses the line's face value, or the
                                            // default card face value when that is 0. Otherwise
                                            // the wristband face value is used, and 0 if it cannot
                                            // be parsed.
                                            if (Utilities.FennetixEnv.CHECKIN_DETAILS_RFID_TAG == "0")
                                            {
                                                if (TrxLines[i].face_value == 0)
                                                    card.face_value = Utilities.FennetixEnv.CardFaceValue;
                                                else
                                                    card.face_value = TrxLines[i].face_value;
                                            }
                                            else
                                            {
                                                try
                                                {
                                                    // The configured wristband value is parsed as a
                                                    // decimal and cast to float for the card.
                                                    card.face_value = (float)Convert.ToDecimal(Utilities.FennetixEnv.WRIST_BAND_FACE_VALUE);
                                                }
                                                catch (Exception ex)
                                                {
                                                    log.Error("Unable to get the check in wristband face value! ", ex);
                                                    card.face_value = 0;
                                                }
                                            }
                                            // A card is created only when the number was not
                                            // found; an existing card is only linked.
                                            if (card.card_id < 0)
                                                card.createCard(SQLTransaction);

                                            TrxLines[i].LineCheckInDetailDTO.CardId = card.card_id;
                                        }

                                        //Save into CheckInDetail
                                        int allowedTimeInMinutes = 0;
                                        // The check-in header comes from this line, else the
                                        // parent line, else the first valid line that has one.
                                        // Without any of these the save fails.
                                        if (TrxLines[i].LineCheckInDTO != null)
                                        {
                                            TrxLines[i].LineCheckInDetailDTO.CheckInId = TrxLines[i].LineCheckInDTO.CheckInId;
                                            // The allowed minutes of the chosen header set the
                                            // automatic checkout time below.
                                            allowedTimeInMinutes = TrxLines[i].LineCheckInDTO.AllowedTimeInMinutes;
                                        }
                                        else if (TrxLines[i].ParentLine != null)
                                        {
                                            if (TrxLines[i].ParentLine.LineCheckInDTO == null)
                                            {
                                                // With no valid line holding a header,
                                                // FirstOrDefault returns null and the property
                                                // access throws. The outer catch then fails the save
                                                // with that exception's message.
                                                CheckInDTO checkInDTO = TrxLines.Where(x => x.LineCheckInDTO != null && x.LineValid).FirstOrDefault().LineCheckInDTO;
                                                TrxLines[i].LineCheckInDetailDTO.CheckInId = checkInDTO.CheckInId;
                                                // The found header is also set on this line, so
                                                // later steps see the same check-in.
                                                TrxLines[i].LineCheckInDTO = checkInDTO;
                                                allowedTimeInMinutes = checkInDTO.AllowedTimeInMinutes;
                                            }
                                            else
                                            {
                                                TrxLines[i].LineCheckInDetailDTO.CheckInId = TrxLines[i].ParentLine.LineCheckInDTO.CheckInId;
                                                allowedTimeInMinutes = TrxLines[i].ParentLine.LineCheckInDTO.AllowedTimeInMinutes;
                                            }
                                        }
                                        else
                                        {
                                            message = "Error while saving check-in information";
                                            if (SQLTrx == null)
                                            {
                                                SQLTransaction.Rollback();
                                            }
                                            if (SQLConn != null)
                                                SQLConn.Close();
                                            log.LogMethodExit(1);
                                            return 1;
                                        }

                                        // The product is loaded through the transaction to read
                                        // its AutoCheckOut flag.
                                        ProductsDTO productsDTO = new Products(Utilities.ExecutionContext, TrxLines[i].ProductID, false, false, SQLTransaction).GetProductsDTO;
                                        if (productsDTO.AutoCheckOut == "Y")
                                        {
                                            // A negative allowed time is clamped to 0, giving an
                                            // immediate checkout time.
                                            TrxLines[i].LineCheckInDetailDTO.CheckOutTime = Utilities.getServerTime().AddMinutes((allowedTimeInMinutes < 0) ? 0 : allowedTimeInMinutes);
                                            // An automatic checkout is recorded against this same
                                            // sale and line.
                                            TrxLines[i].LineCheckInDetailDTO.CheckOutTrxId = Trx_id;
                                            TrxLines[i].LineCheckInDetailDTO.TrxLineId = Lineid;
                                        }
                                        TrxLines[i].LineCheckInDetailDTO.CheckInTrxId = Trx_id;
                                        TrxLines[i].LineCheckInDetailDTO.CheckInTrxLineId = Lineid;
                                        try
                                        {
                                            // Only "AUTO" marks the detail as checked in at save
                                            // time; other values leave its status unchanged.
                                            switch (FennetixDefaultContainerList.GetFennetixDefault(Utilities.ExecutionContext,"CHECK_IN_OPTIONS_IN_POS"))
                                            {
                                                case "AUTO":
                                                    TrxLines[i].LineCheckInDetailDTO.Status = CheckInStatus.CHECKEDIN;
                                                    TrxLines[i].LineCheckInDetailDTO.CheckInTime = ServerDateTime.Now;
                                                    break;
                                            }
                                            CheckInDetailBL checkInDetailBL = new CheckInDetailBL(Utilities.ExecutionContext, TrxLines[i].LineCheckInDetailDTO);
                                            checkInDetailBL.Save(SQLTransaction);

                                        }
                                        catch (ValidationException ex)
                                        {

                                            if (SQLTrx == null)
                                            {
                                                SQLTransaction.Rollback();
                                            }
                                            if (SQLConn != null)
                                                SQLConn.Close();
                                            // Only validation errors are caught here, with message
                                            // taken from GetAllValidationErrorMessages; other
                                            // exceptions reach the outer catch.
                                            message = ex.GetAllValidationErrorMessages();
                                            log.LogMethodExit(1);
                                            return 1;
                                        }
                                    }
                                }
                            }
                            else if (TrxLines[i].ProductTypeCode == "CHECK-OUT")
                            {
                                // Pause products on a check-out line pause the existing check-in.
                                // Any other check-out line performs a checkout.
                                ProductsContainerDTO productContainerDTO = ProductsContainerList.GetProductsContainerDTO(Utilities.ExecutionContext, TrxLines[i].ProductID);
                                // Pause products pause the existing check-in instead of checking
                                // out.
                                if (productContainerDTO.PauseType == ProductsContainerDTO.PauseUnPauseType.Pause && TrxLines[i].LineCheckOutDetailDTO != null)
                                {
                                    TrxLines[i].LineCheckOutDetailDTO.Status = CheckInStatus.PAUSED;
                                    CheckInBL checkInBL = new CheckInBL(Utilities.ExecutionContext, TrxLines[i].LineCheckOutDetailDTO.CheckInId, true, true, SQLTransaction);
                                    ITransactionUseCases transactionUseCases = TransactionUseCaseFactory.GetTransactionUseCases(Utilities.ExecutionContext);
                                    // As with resuming, no transaction is passed to this status
                                    // update.
                                    transactionUseCases.UpdateCheckInStatus(checkInBL.CheckInDTO.CheckInId, new List<CheckInDetailDTO>() { TrxLines[i].LineCheckOutDetailDTO });
                                }
                                else
                                {
                                    //Save into CheckInDetail
                                    if (TrxLines[i].LineCheckOutDetailDTO != null)
                                    {
                                        // The check-in id comes from this line's header or from
                                        // its parent line's header. A line with neither fails the
                                        // save.
                                        if (TrxLines[i].LineCheckInDTO != null)
                                            TrxLines[i].LineCheckOutDetailDTO.CheckInId = TrxLines[i].LineCheckInDTO.CheckInId;
                                        else if (TrxLines[i].ParentLine != null)
                                            TrxLines[i].LineCheckOutDetailDTO.CheckInId = TrxLines[i].ParentLine.LineCheckInDTO.CheckInId;
                                        else
                                        {
                                            message = "Error while saving check-out information";
                                            if (SQLTrx == null)
                                            {
                                                SQLTransaction.Rollback();
                                            }
                                            if (SQLConn != null)
                                                SQLConn.Close();
                                            log.LogMethodExit(1);
                                            return 1;
                                        }
                                        // The checkout is recorded against this sale and the new
                                        // line id.
                                        TrxLines[i].LineCheckOutDetailDTO.CheckOutTrxId = Trx_id;
                                        TrxLines[i].LineCheckOutDetailDTO.TrxLineId = Lineid;
                                        try
                                        {
                                            CheckInBL checkInBL = new CheckInBL(Utilities.ExecutionContext, TrxLines[i].LineCheckInDTO);
                                            List<CheckInDetailDTO> checkInDetailDTOList = new List<CheckInDetailDTO>();
                                            checkInDetailDTOList.Add(TrxLines[i].LineCheckOutDetailDTO);
                                            // The checkout runs through a check-in object built
                                            // from this line's header, inside the transaction,
                                            // with the one detail passed as a list.
                                            checkInBL.PerformCheckOut(checkInDetailDTOList, SQLTransaction);

                                        }
                                        catch (ValidationException ex)
                                        {

                                            if (SQLTrx == null)
                                            {
                                                SQLTransaction.Rollback();
                                            }
                                            if (SQLConn != null)
                                                SQLConn.Close();
                                            message = ex.GetAllValidationErrorMessages();
                                            log.LogMethodExit(1);
                                            return 1;
                                        }
                                    }
                                }
                            }
                            else if (TrxLines[i].ProductTypeCode == "LOCKER")
                            {
                                // Allows at most one valid locker line per card in a sale.
                                if (TrxLines.Where(x => x.ProductTypeCode.Equals("LOCKER") && x.CardNumber.Equals(TrxLines[i].CardNumber) && x.LineValid).ToList().Count > 1)
                                {
                                    // Message 1583 is set when one card has two valid locker lines
                                    // in this sale.
                                    message = Utilities.MessageUtils.getMessage(1583);
                                    if (SQLTrx == null)
                                    {
                                        SQLTransaction.Rollback();
                                    }
                                    if (SQLConn != null)
                                        SQLConn.Close();
                                    log.LogMethodExit(1);
                                    return 1;
                                }
                                //Save into CardLocker
                                FennetixLockCardHandler pHandler;
                                // The handler is chosen by locker make; an unknown make gets the
                                // generic handler.
                                if (TrxLines[i].LockerMake.Equals(FennetixLockCardHandlerDTO.LockerMake.COCY.ToString())) pHandler = new CocyLockCardHandler(TrxLines[i].card.ReaderDevice, TrxLines[i].card.Utilities.ExecutionContext, Convert.ToByte(TrxLines[i].card.Utilities.FennetixEnv.MifareCustomerKey));
                                else if (TrxLines[i].LockerMake.Equals(FennetixLockCardHandlerDTO.LockerMake.INNOVATE.ToString())) pHandler = new InnovateLockCardHandler(TrxLines[i].card.ReaderDevice, TrxLines[i].card.Utilities.ExecutionContext, Convert.ToByte(TrxLines[i].card.Utilities.FennetixEnv.MifareCustomerKey), TrxLines[i].card.CardNumber);
                                else if (TrxLines[i].LockerMake.Equals(FennetixLockCardHandlerDTO.LockerMake.PASSTECH.ToString())) pHandler = new PassTechLockCardHandler(TrxLines[i].card.ReaderDevice, TrxLines[i].card.Utilities.ExecutionContext);
                                else if (TrxLines[i].LockerMake.Equals(FennetixLockCardHandlerDTO.LockerMake.METRA.ToString()) || TrxLines[i].LockerMake.Equals(FennetixLockCardHandlerDTO.LockerMake.SAFELOQ.ToString())) pHandler = new MetraLockCardHandler(TrxLines[i].card.ReaderDevice, TrxLines[i].card.Utilities.ExecutionContext, TrxLines[i].card.CardNumber, null, null, TrxLines[i].LockerMake, TrxLines[i].LockerMode);
                                else if (TrxLines[i].LockerMake.Equals(FennetixLockCardHandlerDTO.LockerMake.HECERE.ToString())) pHandler = new HecereLockCardHandler(TrxLines[i].card.ReaderDevice, TrxLines[i].card.Utilities.ExecutionContext, TrxLines[i].card.CardNumber);
                                else pHandler = new FennetixLockCardHandler(TrxLines[i].card.ReaderDevice, TrxLines[i].card.Utilities.ExecutionContext);
                                // An allocation already held by this card is looked up first. When
                                // its locker shows an active allocation, the old one is marked
                                // refunded and closed before the new allocation is made.
                                LockerAllocationDTO lockerAllocationCard = pHandler.GetLockerAllocationCardDetails(TrxLines[i].card.card_id);
                                if (lockerAllocationCard != null)
                                {
                                    Locker locker = new Locker(lockerAllocationCard.LockerId);
                                    LockerDTO lockerDTO = locker.getLockerDTO;
                                    if (lockerDTO != null &&
                                        lockerDTO.LockerAllocated != null &&
                                        lockerDTO.LockerAllocated.Id >= 0) //returing the locker if locker is issued to another new card
                                    {
                                        lockerAllocationCard.Refunded = true;
                                        // An open-ended allocation gets the current server time as
                                        // its end, so it closes as of now.
                                        if (lockerAllocationCard.ValidToTime == DateTime.MinValue)
                                        {
                                            lockerAllocationCard.ValidToTime = Utilities.getServerTime();
                                        }
                                        LockerAllocation lockerAllocation = new LockerAllocation(lockerAllocationCard);
                                        // The closing save runs in the sale's transaction.
                                        lockerAllocation.Save(SQLTransaction);

                                        // Clearing the id makes the next step create a new
                                        // allocation rather than update the closed one.
                                        if (TrxLines[i].lockerAllocationDTO.Id > -1)// this is to handle resave after error
                                        {
                                            TrxLines[i].lockerAllocationDTO.Id = -1;
                                        }
                                    }
                                }

                                // Subscription lines start their locker entitlement at the
                                // subscription start date; other lines pass DateTime.MinValue.
                                DateTime entitlementStartdate = TrxLines[i].SubscriptionHeaderDTO != null ? TrxLines[i].SubscriptionHeaderDTO.SubscriptionStartDate : DateTime.MinValue; 
                                // An allocation id that no longer loads is reset to -1, so the
                                // handler creates it fresh.
                                LockerAllocation lockerAllocationObj = new LockerAllocation(TrxLines[i].lockerAllocationDTO.Id);
                                // Loading by id shows whether the line's allocation still exists;
                                // a missing one comes back null or with id -1.
                                if (lockerAllocationObj.GetLockerAllocationDTO == null ||
                                    (lockerAllocationObj.GetLockerAllocationDTO != null && lockerAllocationObj.GetLockerAllocationDTO.Id == -1))
                                {
                                    TrxLines[i].lockerAllocationDTO.Id = -1;
                                }

                                // The allocation is tied to this sale, the new line and the line's
                                // card before the handler writes it.
                                TrxLines[i].lockerAllocationDTO.TrxId = Trx_id;
                                TrxLines[i].lockerAllocationDTO.TrxLineId = Lineid;


                                TrxLines[i].lockerAllocationDTO.CardId = TrxLines[i].card.card_id;
                                TrxLines[i].lockerAllocationDTO.CardNumber = TrxLines[i].card.CardNumber;

                                // A line without its own locker mode takes the configured
                                // selection mode.
                                if (string.IsNullOrEmpty(TrxLines[i].LockerMode))
                                {
                                    TrxLines[i].LockerMode = lockerSelectionMode;
                                }
                                try
                                {
                                    // The handler writes the allocation inside the transaction,
                                    // and any exception it raises fails the sale.
                                    pHandler.CreateLockerCard(TrxLines[i].lockerAllocationDTO, TrxLines[i].LockerMode, SQLTransaction, TrxLines[i].lockerAllocationDTO.ZoneCode, TrxLines[i].LockerMake, entitlementStartdate);
                                }
                                catch (Exception ex)
                                {
                                    if (SQLTrx == null)
                                    {
                                        SQLTransaction.Rollback();
                                    }
                                    if (SQLConn != null)
                                        SQLConn.Close();
                                    // The handler's error is appended to any text already in
                                    // message.
                                    message = message + ex.Message;
                                    log.LogVariableState("message ", ex);
                                    log.LogMethodExit(1);
                                    return 1;
                                }
                                // The online locker notice is best-effort; any error is ignored
                                // and the sale continues.
                                try
                                {
                                    if (!string.IsNullOrEmpty(onlineLockerServiceUrl))
                                    {
                                        List<string> cardNumberList = new List<string>();
                                        cardNumberList.Add(TrxLines[i].lockerAllocationDTO.CardNumber);
                                        // The notice is sent only when the card is found in the
                                        // blocked-cards lookup. It passes the unqualified
                                        // ZoneCode, not the allocation's zone code.
                                        LockerBlockedCards lockerBlockedCards = new LockerBlockedCards(TrxLines[i].lockerAllocationDTO.CardNumber);
                                        if (lockerBlockedCards.lockerBlockedCardsDTO != null)
                                            pHandler.SendOnlineCommand(onlineLockerServiceUrl, RequestType.USER_TO_TRANSACTION_MAPPING, null, cardNumberList, ZoneCode, TrxLines[i].LockerMake);
                                    }
                                }
                                catch
                                {

                                }

                                // The log records the line's LockerNumber with the issue.
                                InsertTrxLogs(Trx_id, Lineid, Utilities.FennetixEnv.LoginID, "LOCKER", "Locker Issued. Locker Number - " + TrxLines[i].LockerNumber, SQLTransaction);
                            }
                            else if (TrxLines[i].ProductTypeCode == "LOCKER_RETURN")
                            {
                                // The locker is loaded from the line's allocation so its
                                // identifier can be given to the mixed-mode handler below.
                                Locker locker = new Locker(TrxLines[i].lockerAllocationDTO.LockerId);
                                FennetixLockCardHandler pHandler;

                                if (TrxLines[i].LockerMake.Equals(FennetixLockCardHandlerDTO.LockerMake.COCY.ToString())) pHandler = new CocyLockCardHandler(TrxLines[i].card.ReaderDevice, TrxLines[i].card.Utilities.ExecutionContext, Convert.ToByte(TrxLines[i].card.Utilities.FennetixEnv.MifareCustomerKey));
                                else if (TrxLines[i].LockerMake.Equals(FennetixLockCardHandlerDTO.LockerMake.INNOVATE.ToString())) pHandler = new InnovateLockCardHandler(TrxLines[i].card.ReaderDevice, TrxLines[i].card.Utilities.ExecutionContext, Convert.ToByte(TrxLines[i].card.Utilities.FennetixEnv.MifareCustomerKey), TrxLines[i].card.CardNumber);
                                else if (TrxLines[i].LockerMake.Equals(FennetixLockCardHandlerDTO.LockerMake.PASSTECH.ToString())) pHandler = new PassTechLockCardHandler(TrxLines[i].card.ReaderDevice, TrxLines[i].card.Utilities.ExecutionContext);
                                else if (TrxLines[i].LockerMake.Equals(FennetixLockCardHandlerDTO.LockerMake.HECERE.ToString())) pHandler = new HecereLockCardHandler(TrxLines[i].card.ReaderDevice, TrxLines[i].card.Utilities.ExecutionContext, TrxLines[i].card.CardNumber);
                                else if (TrxLines[i].LockerMake.Equals(FennetixLockCardHandlerDTO.LockerMake.METRA.ToString()) || TrxLines[i].LockerMake.Equals(FennetixLockCardHandlerDTO.LockerMake.SAFELOQ.ToString()))
                                {
                                    //below code added for safeloq discharge                                  
                                    string lockerMode = string.Empty;
                                    // For these makes the locker mode comes from the zone setup:
                                    // the first zone of this site with the allocation's zone code
                                    // and mixed mode enabled.
                                    LockerZonesList lockerZonesList = new LockerZonesList(TrxLines[i].card.Utilities.ExecutionContext);
                                    List<KeyValuePair<LockerZonesDTO.SearchByParameters, string>> zoneSearchList = new List<KeyValuePair<LockerZonesDTO.SearchByParameters, string>>();
                                    zoneSearchList.Add(new KeyValuePair<LockerZonesDTO.SearchByParameters, string>(LockerZonesDTO.SearchByParameters.SITE_ID, TrxLines[i].card.Utilities.ExecutionContext.GetSiteId().ToString()));
                                    zoneSearchList.Add(new KeyValuePair<LockerZonesDTO.SearchByParameters, string>(LockerZonesDTO.SearchByParameters.CODE, TrxLines[i].lockerAllocationDTO.ZoneCode));
                                    zoneSearchList.Add(new KeyValuePair<LockerZonesDTO.SearchByParameters, string>(LockerZonesDTO.SearchByParameters.IS_MIXED_MODE_ENABLED, "1"));

                                    List<LockerZonesDTO> lockerZonesDTO = lockerZonesList.GetLockerZonesList(zoneSearchList, false);
                                    if (lockerZonesDTO != null && lockerZonesDTO.Any())
                                    {
                                        lockerMode = lockerZonesDTO[0].LockerMode;
                                    }
                                    // Without a mode from the zone setup the return cannot go
                                    // ahead, and the save fails with message 4014.
                                    if (!string.IsNullOrEmpty(lockerMode))
                                    {
                                        pHandler = new MetraLockCardHandler(TrxLines[i].card.ReaderDevice, TrxLines[i].card.Utilities.ExecutionContext,
                                                                           TrxLines[i].card.CardNumber, locker.getLockerDTO == null ? "-1" : locker.getLockerDTO.Identifier.ToString(),
                                                                           TrxLines[i].lockerAllocationDTO.ZoneCode, TrxLines[i].LockerMake, lockerMode);
                                    }
                                    else
                                    {
                                        message = Utilities.MessageUtils.getMessage(4014);
                                        if (SQLTrx == null)
                                        {
                                            SQLTransaction.Rollback();
                                        }
                                        if (SQLConn != null)
                                            SQLConn.Close();
                                        log.Error(message);
                                        log.LogMethodExit(message);
                                        return 1;
                                    }

                                    LockerDTO lockerDTO = locker.getLockerDTO;
                                    if (lockerDTO != null)
                                    {                                        
                                        // When the locker loads, UpdateLockerStatus is called for
                                        // this line before the allocation is returned.
                                        UpdateLockerStatus(SQLTrx, i, lockerDTO);
                                    }
                                }
                                else pHandler = new FennetixLockCardHandler(TrxLines[i].card.ReaderDevice, TrxLines[i].card.Utilities.ExecutionContext);

                                // The handler looks up the card's allocation itself first; the
                                // search below is the fallback.
                                LockerAllocationDTO lockerAllocationDTO = pHandler.GetLockerAllocationCardDetails(TrxLines[i].card.card_id);
                                // Fallback used when the handler finds no allocation: the first
                                // unrefunded allocation on this card whose ValidToTime has already
                                // passed.
                                if (lockerAllocationDTO == null)
                                {
                                    LockerAllocationList lockerAllocationList = new LockerAllocationList();
                                    List<KeyValuePair<LockerAllocationDTO.SearchByLockerAllocationParameters, string>> searchList = new List<KeyValuePair<LockerAllocationDTO.SearchByLockerAllocationParameters, string>>();
                                    searchList.Add(new KeyValuePair<LockerAllocationDTO.SearchByLockerAllocationParameters, string>(LockerAllocationDTO.SearchByLockerAllocationParameters.REFUNDED_FLAG, "0"));
                                    searchList.Add(new KeyValuePair<LockerAllocationDTO.SearchByLockerAllocationParameters, string>(LockerAllocationDTO.SearchByLockerAllocationParameters.CARD_ID, TrxLines[i].card.card_id.ToString()));
                                    //The below condition was added for - 'No locker allocated for the card' for Hecere lockers when trying to return the bag from POS after taking card offline. Only validToTime is updated offline, so that lockerDTO in hwcache gets updated. Since validToTime will be greater than current server time, the deletecard will fail.
                                    List<LockerAllocationDTO> lockerAllocationDTOList = lockerAllocationList.GetAllLockerAllocations(searchList);
                                    if (lockerAllocationDTOList != null && lockerAllocationDTOList.Count > 0)
                                    {
                                        List<LockerAllocationDTO> lockerAllocationDTOList1;
                                        // CompareTo returning -1 keeps only allocations whose
                                        // ValidToTime is earlier than now, so an allocation that
                                        // is still valid is not picked up by this fallback.
                                        lockerAllocationDTOList1 = lockerAllocationDTOList.Where(x => x.ValidToTime.CompareTo(ServerDateTime.Now) == -1).ToList();
                                        if (lockerAllocationDTOList1.Any())
                                        {
                                            lockerAllocationDTO = lockerAllocationDTOList1[0];
                                            // The chosen allocation is handed to the handler so it
                                            // is held there for ReturnLocker.
                                            pHandler.SetAllocation(lockerAllocationDTOList1[0]);
                                        }
                                    }

                                    if (lockerAllocationDTO == null)
                                    {
                                        if (SQLTrx == null)
                                        {
                                            SQLTransaction.Rollback();
                                        }
                                        if (SQLConn != null)
                                            SQLConn.Close();
                                        message = "No locker allocated " + (TrxLines[i].card == null ? "" : "for the card:" + TrxLines[i].card.CardNumber);
                                        log.LogVariableState("message ", message);
                                        log.LogMethodExit(1);
                                        return 1;
                                    }
                                }
                                // ReturnLocker runs in the sale's transaction; an exception from
                                // it reaches the outer catch.
                                pHandler.ReturnLocker(SQLTransaction);

                                InsertTrxLogs(Trx_id, Lineid, Utilities.FennetixEnv.LoginID, "LOCKER", "Locker Returned", SQLTransaction);
                            }
                            if (TrxLines[i].NotificationTagIssuedDTO != null)
                            {
                                try
                                {
                                    // Notification tags are saved for a line of any product type,
                                    // after the type-specific steps, with the new line id.
                                    SaveNotificationTagIssued(TrxLines[i], Lineid, SQLTransaction);
                                }
                                catch (Exception ex)
                                {
                                    // Message 2961 receives the exception text.
                                    message = Utilities.MessageUtils.getMessage(2961, ex.Message);
                                    if (SQLTrx == null)
                                    {
                                        SQLTransaction.Rollback();
                                    }
                                    if (SQLConn != null)
                                        SQLConn.Close();
                                    log.Error(ex);
                                    log.LogMethodExit(message);
                                    return 1;
                                }
                            }
                            // Set last so that child lines and post-loop steps see the stored id.
                            TrxLines[i].DBLineId = Lineid;

                        }

                        // Message 4484 is filled with the running row number and the line count.
                        string statusMessage = MessageContainerList.GetMessage(Utilities.ExecutionContext, 4484, rowNumber, rowCount);
                        SendMessageToStatusMsgQueue(statusMessage, rowCount, rowNumber);
                        rowNumber++;
                    }
                }
                // Only top-level parent lines transfer value, and only to child cards with a
                // different card id.
                foreach (TransactionLine skillLineValue in cardNumberSkillLevels.Values)
                {
                    // Parents are taken from the dictionary's values. Invalid lines, lines without
                    // a card and lines that have a parent of their own are skipped as sources.
                    if (!skillLineValue.LineValid || skillLineValue.card == null || skillLineValue.ParentLine != null)
                        continue;

                    List<int> childCardList = new List<int>();

                    //find child for current parent
                    foreach (TransactionLine skillLine in cardNumberSkillLevels.Values)
                    {
                        if (skillLineValue == skillLine)
                        {
                            continue;
                        }
                        // A child belongs to this parent when its ParentLine is this exact line
                        // object.
                        if (skillLine.LineValid &&
                            skillLine.card != null &&
                            skillLineValue == skillLine.ParentLine)
                        {
                            if (skillLine.card.card_id == skillLineValue.card.card_id)
                                continue;
                            // For example, a parent with child lines on cards 501 and 502 collects
                            // both ids, while a child on the parent's own card is left out.
                            childCardList.Add(skillLine.card.card_id);
                        }
                    }

                    if (childCardList.Count > 0)
                    {
                        try
                        {
                            TaskProcs Tproc = new TaskProcs(Utilities);
                            // Credits, bonus and courtesy are cut to whole numbers before the
                            // transfer; for example, 10.7 credits move as 10. Tickets keep their
                            // fraction.
                            if (!Tproc.BalanceTransferWithCreditPlus(skillLineValue.card.card_id,
                                                                    childCardList,
                                                                    (int)skillLineValue.Credits,
                                                                    (int)skillLineValue.Bonus,
                                                                    (int)skillLineValue.Courtesy,
                                                                    skillLineValue.Tickets,
                                                                    "Transfer Entitlement from Parent card (" + skillLineValue.CardNumber + ")",
                                                                    ref message, Trx_id, skillLineValue.DBLineId, SQLTransaction))
                            {
                                // The transfer reports failure by returning false, with message
                                // passed by reference; only then is the save undone here.
                                if (SQLTrx == null)
                                    SQLTransaction.Rollback();
                                if (SQLConn != null)
                                    SQLConn.Close();
                                log.LogVariableState("message ", message);
                                log.LogMethodExit(1);
                                return 1;
                            }

                            foreach (TransactionLine skillLine in cardNumberSkillLevels.Values)
                            {
                                if (skillLineValue == skillLine)
                                {
                                    continue;
                                }

                                if (skillLine.LineValid &&
                                    skillLine.card != null &&
                                    skillLineValue == skillLine.ParentLine)
                                {
                                    // One log entry per child card, recorded against the parent
                                    // line.
                                    InsertTrxLogs(Trx_id, skillLineValue.DBLineId, Utilities.FennetixEnv.LoginID, "CARD", "Card Entitlements transferred from "
                                            + skillLineValue.CardNumber + " to " + skillLine.card.CardNumber, SQLTransaction);
                                }
                            }

                            int[] childCardIds = childCardList.ToArray();
                            // After the transfer, the child cards are linked to the parent card in
                            // the same transaction.
                            Tproc.LinkChildCard(skillLineValue.card.card_id, SQLTransaction, childCardIds);
                        }
                        catch (Exception ex)
                        {
                            if (SQLTrx == null)
                                SQLTransaction.Rollback();
                            if (SQLConn != null)
                                SQLConn.Close();

                            message = ex.Message;
                            log.Error(ex);
                            log.LogVariableState("message ", ex.Message);
                            log.LogMethodExit(1);
                            return 1;
                        }
                    }
                }

                // Credits-for-time conversion runs only after every line has been stored.
                ConvertCreditsForTimeForEligibleTrxLines(SQLTransaction);

                // The surcharge step receives the same amount that was added to the header totals,
                // and a false result fails the save.
                if (! CreateCreditCardSurcharge(PaymentCreditCardSurchargeAmount, SQLTransaction, ref message))
                {
                    if (SQLTrx == null)
                    {
                        SQLTransaction.Rollback();
                    }
                    if (SQLConn != null)
                        SQLConn.Close();
                    log.LogVariableState("message ", message);
                    log.LogMethodExit(1);
                    return 1;
                }
                // Discounts are saved once every line has its DBLineId. The log names only the
                // first discount on each line.
                for (int i = 0; i < TrxLines.Count; i++)
                {
                    if (TrxLines[i].LineValid && TrxLines[i].TransactionDiscountsDTOList != null && TrxLines[i].TransactionDiscountsDTOList.Count > 0)
                    {
                        // Existing lines already had their discounts saved inside the line loop,
                        // so they pass through saveDiscountLines twice in one save.
                        saveDiscountLines(i, TrxLines[i].DBLineId, SQLTransaction, ref message);
                        // The ADD_DISCOUNT approval is used directly, as with the ADD approval for
                        // new lines.
                        ApprovalAction approvalAction = TrxLines[i].GetApproval(ApprovalAction.GetApprovalActionType(ApprovalAction.ApprovalActionType.ADD_DISCOUNT));
                        DiscountContainerDTO discountContainerDTO = DiscountContainerList.GetDiscountContainerDTO(Utilities.ExecutionContext, TrxLines[i].TransactionDiscountsDTOList[0].DiscountId);
                        string discountDescription = string.Empty;
                        if (discountContainerDTO != null)
                            discountDescription = ": " + discountContainerDTO.DiscountName;
                        // This log entry is written for every valid line with discounts on each
                        // save, not only when a discount is new.
                        InsertTrxLogs(Trx_id, TrxLines[i].DBLineId, Utilities.FennetixEnv.LoginID, "ADD", "Discount Added" + discountDescription, SQLTransaction, approvalAction.ApproverId, approvalAction.ApprovalTime);
                    }
                }

                List<DiscountCouponsDTO> discountCouponsDTOList = new List<DiscountCouponsDTO>();
                for (int i = 0; i < TrxLines.Count; i++)
                {
                    if (TrxLines[i].LineValid && TrxLines[i].IssuedDiscountCouponsDTOList != null && TrxLines[i].IssuedDiscountCouponsDTOList.Count > 0)
                    {
                        foreach (DiscountCouponsDTO discountCouponsDTO in TrxLines[i].IssuedDiscountCouponsDTOList)
                        {
                            // Every issued coupon receives the sale and line ids, including
                            // coupons that belong to a set and are not saved here.
                            discountCouponsDTO.TransactionId = Trx_id;
                            discountCouponsDTO.LineId = TrxLines[i].DBLineId;
                            // Only coupons without a coupon set are saved here.
                            if (discountCouponsDTO.CouponSetId == -1)
                            {
                                discountCouponsDTOList.Add(discountCouponsDTO);
                            }
                        }
                    }
                }
                if (discountCouponsDTOList.Any())
                {
                    DiscountCouponsListBL discountCouponsListBL = new DiscountCouponsListBL(Utilities.ExecutionContext, discountCouponsDTOList);
                    // The collected coupons are saved together in one call within the transaction.
                    discountCouponsListBL.Save(SQLTransaction);
                }


                //Saving TrxWaiver Signed Details.
                List<TransactionLine> trxLineWaiversList = TrxLines.ToList().Where(tl => tl.WaiverSignedDTOList != null && tl.WaiverSignedDTOList.Any()).ToList();

                // rowCount also counts invalid lines that carry waivers, while the progress rows
                // count valid lines only.
                rowCount = trxLineWaiversList != null ? trxLineWaiversList.Count() : 0;
                rowNumber = 1;
                for (int i = 0; i < TrxLines.Count; i++)
                {
                    if (TrxLines[i].LineValid && TrxLines[i].WaiverSignedDTOList != null && TrxLines[i].WaiverSignedDTOList.Count > 0)
                    {
                        // A false result is the only failure checked here.
                        if (!SaveWaiverSignedData(Trx_id, TrxLines[i], SQLTransaction))
                        {
                            // A failed waiver save aborts the sale only when closing in
                            // non-corporate mode; otherwise it is ignored.
                            if (closeTransaction && !Utilities.FennetixEnv.IsCorporate)
                            {
                                message = Utilities.MessageUtils.getMessage(1507);
                                log.LogVariableState("message ", message);
                                log.LogMethodExit(1);
                                if (SQLTrx == null)
                                {
                                    SQLTransaction.Rollback();
                                }
                                if (SQLConn != null)
                                    SQLConn.Close();
                                return 1;
                            }
                        }
                        // Message 4485 carries the waiver progress.
                        string statusMessage = MessageContainerList.GetMessage(Utilities.ExecutionContext, 4485, rowNumber, rowCount);
                        SendMessageToStatusMsgQueue(statusMessage, rowCount, rowNumber);
                        rowNumber++;
                    }
                }
                //End of Saving TrxWaiver Signed Details.

                SaveTransactionAttendees(SQLTransaction);

                //Update the splitTaxLines
                cmd.Parameters.Add("@SplitTaxTrxId", SqlDbType.Int);
                // The parameters are added once and then re-valued for each line.
                cmd.Parameters.Add("@SplitTaxLineId", SqlDbType.Int);
                // The placeholder values keep both parameters valid until a line supplies real
                // ids; they stay on cmd for the later statements too.
                cmd.Parameters["@SplitTaxTrxId"].Value = -1;
                cmd.Parameters["@SplitTaxLineId"].Value = -1;
                log.LogVariableState("@SplitTaxLineId", SqlDbType.Int);

                for (int i = 0; i < TrxLines.Count; i++)
                {
                    // Lines with split tax and exactly one discount lose their tax rows, which
                    // CreateTrxTaxLines then rebuilds.
                    if (TrxLines[i].LineValid && TrxLines[i].productSplitTaxExists &&
                        TrxLines[i].TransactionDiscountsDTOList != null && TrxLines[i].TransactionDiscountsDTOList.Count == 1)
                    {
                        // For example, a split-tax line with one discount has its TrxTaxLines rows
                        // removed, while a line with two discounts keeps its rows.
                        cmd.CommandText = "delete from TrxTaxLines where trxId = @SplitTaxTrxId and LineId = @SplitTaxLineId";
                        cmd.Parameters["@SplitTaxTrxId"].Value = Trx_id;
                        cmd.Parameters["@SplitTaxLineId"].Value = TrxLines[i].DBLineId;
                        cmd.ExecuteNonQuery();
                    }
                }
                //Split tax lines based on sales tax distribution
                cmd.CommandText = "exec CreateTrxTaxLines @TrxId";

                // @TrxId is already present when the update path ran, so it is added only when
                // missing.
                if (cmd.Parameters != null && !cmd.Parameters.Contains("@TrxId") && Trx_id > 0) //03-APR-2016 Cyber security fix
                {
                    cmd.Parameters.AddWithValue("@TrxId", Trx_id);
                }
                // The stored procedure rebuilds tax lines for the whole sale after all lines,
                // discounts and deletions above are in place.
                cmd.ExecuteNonQuery();

                //Tasks for Special Pricing and Sales Return/Exchange
                if (Utilities.FennetixEnv.specialPricingId != -1)
                {
                    // The lookup guard keeps resaves from adding a second special-pricing task for
                    // the same pricing id and sale.
                    if (Utilities.executeScalar(@"select top 1 1 
                                                        from tasks t, task_type ty 
                                                        where t.task_type_id = ty.task_type_id 
                                                        and t.value_loaded = @pricingId 
                                                        and t.Attribute1 = @trxId
                                                        and ty.task_type = '" + TaskProcs.TaskTypes.SPECIALPRICING.ToString() + "'", new SqlParameter("@pricingId", Utilities.FennetixEnv.specialPricingId), new SqlParameter("@trxId", Trx_id)) == null)
                    {
                        TaskProcs Tproc = new TaskProcs(Utilities);
                        // The guard above matches tasks by pricing id and sale id, and the task
                        // created here carries both, with the environment's remarks.
                        Tproc.createTask(-1, TaskProcs.TaskTypes.SPECIALPRICING.ToString(), Utilities.FennetixEnv.specialPricingId, -1, -1, -1, -1, Trx_id, -1, Utilities.FennetixEnv.specialPricingRemarks, SQLTransaction, 0, 0, 0, 0, -1, 0);

                        log.LogVariableState("@pricingId", Utilities.FennetixEnv.specialPricingId);
                        log.LogVariableState("@trxId", Trx_id);
                    }
                }
                // A null or empty return type skips the return and exchange task entirely.
                if (Utilities.FennetixEnv.SalesReturnType != null && Utilities.FennetixEnv.SalesReturnType != "")
                {
                    // Convert.ToInt32 of the first character gives its character code; for
                    // example, 'R' gives 82. The task stores and matches that code.
                    if (Utilities.executeScalar(@"select top 1 1 
                                                        from tasks t, task_type ty 
                                                        where t.task_type_id = ty.task_type_id 
                                                        and t.Attribute1 = @type
                                                        and t.Attribute2 = @trxId
                                                        and ty.task_type = '" + TaskProcs.TaskTypes.SALESRETURNEXCHANGE.ToString() + "'", new SqlParameter("@type", Convert.ToInt32(Utilities.FennetixEnv.SalesReturnType[0])), new SqlParameter("@trxId", Trx_id)) == null)
                    {
                        TaskProcs Tproc = new TaskProcs(Utilities);
                        // The remark joins the full return type, the original sale id and fixed
                        // words, while the lookup matches only the first character's code.
                        Tproc.createTask(-1, TaskProcs.TaskTypes.SALESRETURNEXCHANGE.ToString(), -1, -1, -1, -1, -1, Convert.ToInt32(Utilities.FennetixEnv.SalesReturnType[0]), Trx_id, Utilities.FennetixEnv.SalesReturnType + "" + " of  " + OriginalTrxId + " Transaction.", SQLTransaction, -1, -1, -1, -1, Trx_id, 0);
                        log.LogVariableState("@type", Convert.ToInt32(Utilities.FennetixEnv.SalesReturnType[0]));
                        log.LogVariableState("@trxId", Trx_id);
                    }
                }

                // Token numbers are counted from the day's first sale id.
                int Todays_Trx_id = ((new CommonFuncs(Utilities)).getTodaysFirstTrxId(SQLTransaction));
                // A pending sale, or one saved without closing, is not numbered here; when its
                // header is new, the branch below numbers it.
                if (closeTransaction && Status != TrxStatus.PENDING)
                {
                    //save the trx No.
                    TrxPOSPrinterOverrideRulesDTO trxPOSPrinterOverrideRulesDTOSequence = null;
                    // The sale number comes from the first source that applies: a printer override
                    // sequence, then a per-POS counter, then the newest active debit invoice
                    // sequence, then getNextTrxNo when numbers are not assigned at creation.
                    if (trxPOSPrinterOverrideRulesDTOList != null && trxPOSPrinterOverrideRulesDTOList.Any())
                    {
                        // The override rules are saved before any sequence is read from them.
                        SaveTrxPOSPrinterOverrideRulesDTOList(SQLTransaction);
                        // Only a rule whose option is Sequence chooses the numbering source.
                        trxPOSPrinterOverrideRulesDTOSequence = trxPOSPrinterOverrideRulesDTOList.Find(ruleDTO => ruleDTO.OptionItemCode == POSPrinterOverrideOptionItemCode.Sequence);
                    }
                    if (trxPOSPrinterOverrideRulesDTOSequence != null)
                    {
                        TrxPOSPrinterOverrideRulesListBL trxPOSPrinterOverrideRulesListBL = new TrxPOSPrinterOverrideRulesListBL(Utilities.ExecutionContext);
                        // The rule resolves to a sequence id, from which the sequence record is
                        // loaded and then advanced.
                        string sequenceForTransactionNumber = trxPOSPrinterOverrideRulesListBL.GetSequenceId(trxPOSPrinterOverrideRulesDTOSequence, SQLTransaction).ToString();
                        SequencesDTO sequencesDTO = new SequencesBL(Utilities.ExecutionContext, Convert.ToInt32(sequenceForTransactionNumber), null).GetSequencesDTO;
                        SequencesBL sequencesBL = new SequencesBL(Utilities.ExecutionContext,sequencesDTO);
                        // A number is drawn only when an execution context exists; otherwise
                        // Trx_No keeps its value.
                        if (Utilities.ExecutionContext != null)
                        {
                            string trxNoSequence = sequencesBL.GetNextSequenceNo(SQLTransaction);
                            Trx_No = trxNoSequence;
                        }
                    }
                    else
                    {
                        // With the per-POS setting the number is the machine's last number plus 1;
                        // for example, a last number of 41 gives 42.
                        if (FennetixDefaultContainerList.GetFennetixDefault(Utilities.ExecutionContext,"RESET_TRXNO_AT_POS_LEVEL") == "Y")
                        {
                            POSMachines posMachine = new POSMachines(Utilities.ExecutionContext, Utilities.FennetixEnv.POSMachineId, false, false, SQLTransaction);
                            int lastTrxNumber = posMachine.GetLastTrxNo(SQLTransaction) + 1;
                            Trx_No = lastTrxNumber.ToString();
                        }
                        else
                        {
                            List<KeyValuePair<InvoiceSequenceMappingDTO.SearchByParameters, string>> searchByParameters = new List<KeyValuePair<InvoiceSequenceMappingDTO.SearchByParameters, string>>();
                            List<InvoiceSequenceMappingDTO> invoiceSequencelkp = new List<InvoiceSequenceMappingDTO>();
                            InvoiceSequenceMappingListBL invoiceSequenceMappingListBL = new InvoiceSequenceMappingListBL(Utilities.ExecutionContext);
                            // Mappings are searched for an effective date of now in invariant
                            // format, active ones only, for debit invoices.
                            searchByParameters.Add(new KeyValuePair<InvoiceSequenceMappingDTO.SearchByParameters, string>(InvoiceSequenceMappingDTO.SearchByParameters.EFFECTIVE_DATE, ServerDateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
                            searchByParameters.Add(new KeyValuePair<InvoiceSequenceMappingDTO.SearchByParameters, string>(InvoiceSequenceMappingDTO.SearchByParameters.ISACTIVE, "1"));
                            searchByParameters.Add(new KeyValuePair<InvoiceSequenceMappingDTO.SearchByParameters, string>(InvoiceSequenceMappingDTO.SearchByParameters.INVOICE_TYPE, InvoiceType.DEBIT.ToString()));
                            invoiceSequencelkp = invoiceSequenceMappingListBL.GetAllInvoiceSequenceMappingList(searchByParameters);
                            if (invoiceSequencelkp != null )
                            {
                                List<InvoiceSequenceMappingDTO> invoiceSequencelkp1 = new List<InvoiceSequenceMappingDTO>();
                                // The mapping with the latest effective date wins. An empty list
                                // makes the [0] access throw, and the outer catch fails the save.
                                invoiceSequencelkp1 = invoiceSequencelkp.OrderByDescending(x => x.EffectiveDate).ToList();
                                InvoiceSequenceSetupBL invoiceSequenceSetupBL = new InvoiceSequenceSetupBL(Utilities.ExecutionContext, invoiceSequencelkp1[0].InvoiceSequenceSetupId, SQLTransaction);
                                try
                                {
                                    // A null sequence number leaves Trx_No unchanged.
                                    string trxNoSequence = invoiceSequenceSetupBL.GetSequenceNumber(SQLTransaction);
                                    if (trxNoSequence != null)
                                    {
                                        Trx_No = trxNoSequence;
                                    }
                                }
                                catch (SeriesExpiredException ex)
                                {
                                    // An expired series fails the save with message 1333, and an
                                    // exceeded end number with message 1334.
                                    log.Error("Error occurred while generating new sequence number - Series Expired ", ex);
                                    if (SQLTrx == null)
                                    {
                                        SQLTransaction.Rollback();
                                    }
                                    if (SQLConn != null)
                                        SQLConn.Close();
                                    message = Utilities.MessageUtils.getMessage(1333);
                                    log.LogVariableState("message ", message);
                                    log.LogMethodExit(1);
                                    return 1;
                                }
                                catch (SeriesEndNumberExceededException ex)
                                {
                                    log.Error("Error occurred while generating new sequence number - Series End number exceeded", ex);
                                    if (SQLTrx == null)
                                    {
                                        SQLTransaction.Rollback();
                                    }
                                    if (SQLConn != null)
                                        SQLConn.Close();
                                    message = Utilities.MessageUtils.getMessage(1334);
                                    log.LogMethodExit(1);
                                    return 1;
                                }
                            }
                            else
                            {
                                // When numbers are assigned at creation, Trx_No is kept as is.
                                if ((FennetixDefaultContainerList.GetFennetixDefault(Utilities.ExecutionContext, "GENERATE_TRXNO_DURING_CREATE_TRANSACTION")).Equals("N"))
                                    Trx_No = (new CommonFuncs(Utilities)).getNextTrxNo(Utilities.FennetixEnv.POSMachineId, OrderTypeGroupId, SQLTransaction);
                            }

                           
                        }



                    }
                    // Token = (TrxId − first id of the day) mod MaxTokenNumber + 1, so it stays in
                    // the range 1 to MaxTokenNumber. For example, 1025, 1000 and 100 give 26. A
                    // MaxTokenNumber of 0 throws and fails the save.
                    TokenNumber = ((Convert.ToInt32(Trx_id - Todays_Trx_id)) % Utilities.FennetixEnv.MaxTokenNumber + 1).ToString();
                    cmd.CommandText = @"update trx_header set trx_no = @trx_no, TokenNumber = @TokenNumber where trxId = @trxId";
                    // SqlClient adds the @ prefix to parameter names given without it, so these
                    // bind to @trx_no and @TokenNumber in the statement.
                    cmd.Parameters.AddWithValue("trx_no", Trx_No);
                    cmd.Parameters.AddWithValue("TokenNumber", TokenNumber);
                    cmd.ExecuteNonQuery();
                }
                else if (insert)
                {
                    // A new header that is not being closed, or is pending, still gets a number:
                    // from getNextBillNo when numbers are not assigned at creation, otherwise from
                    // getNextTrxNo.
                    if ((FennetixDefaultContainerList.GetFennetixDefault(Utilities.ExecutionContext, "GENERATE_TRXNO_DURING_CREATE_TRANSACTION")).Equals("N"))
                        Trx_No = (new CommonFuncs(Utilities)).getNextBillNo(Utilities.FennetixEnv.POSMachineId, OrderTypeGroupId, SQLTransaction);
                    else
                        Trx_No = (new CommonFuncs(Utilities)).getNextTrxNo(Utilities.FennetixEnv.POSMachineId, OrderTypeGroupId, SQLTransaction);

                    // MaxTransactionNumber is checked only for numbers drawn on this path.
                    if (!string.IsNullOrEmpty(FennetixEnv.MaxTransactionNumber))
                    {
                        // Only the first run of digits is compared with the limit; for example,
                        // "B-1234" is checked as 1234.
                        string numberAlone = Regex.Match(Trx_No, @"\d+").Value;
                        // For example, with a limit of 9999 the number "B-10000" fails with
                        // message 955. A number with no digits makes Convert.ToInt32 of an empty
                        // string throw, and the outer catch fails the save.
                        if (Convert.ToInt32(numberAlone) > Convert.ToInt32(FennetixEnv.MaxTransactionNumber))
                        {
                            if (SQLTrx == null)
                            {
                                SQLTransaction.Rollback();
                            }
                            if (SQLConn != null)
                                SQLConn.Close();
                            message = Utilities.MessageUtils.getMessage(955);
                            log.LogVariableState("message ", message);
                            log.LogMethodExit(1);
                            return 1;
                        }
                    }

                    var transactionNo = Convert.ToInt32(Trx_id - Todays_Trx_id);
                    // Same token formula as the closing branch; for example, a sale whose id is 2
                    // above the day's first, with a maximum of 100, gets token 3.
                    TokenNumber = ((transactionNo % Utilities.FennetixEnv.MaxTokenNumber) + 1).ToString();
                    cmd.CommandText = @"update trx_header set trx_no = @trx_no, TokenNumber = @TokenNumber where trxId = @trxId";
                    cmd.Parameters.AddWithValue("trx_no", Trx_No);
                    cmd.Parameters.AddWithValue("TokenNumber", TokenNumber);
                    cmd.ExecuteNonQuery();
                }

                CreditPlus CreditPlus = new CreditPlus(Utilities);
                // CreditPlus consumption is deducted only after every line is stored and the sale
                // is numbered.
                if (!CreditPlus.deductCreditPlusConsumptionBalance(this, SQLTransaction))
                {
                    if (SQLTrx == null)
                    {
                        SQLTransaction.Rollback();
                    }
                    if (SQLConn != null)
                        SQLConn.Close();
                    message = "Unable to deduct CreditPlus consumption balance";
                    log.LogVariableState("message ", message);
                    log.LogMethodExit(1);
                    return 1;

                }

                // If a gateway card payment was already charged, the method's own transaction is
                // committed instead of rolled back, so the charge keeps its record. A caller's
                // transaction is left to the caller.
                if (!CreatePaymentInfo(SQLTransaction, ref message))
                {
                    bool flag = false;
                    // A card payment counts as already charged when its gateway is not Other and
                    // GatewayPaymentProcessed is true.
                    if (TransactionPaymentsDTOList.Where(x => x.paymentModeDTO != null && x.paymentModeDTO.IsCreditCard && !x.paymentModeDTO.GatewayLookUp.Equals(PaymentGateways.Other) && x.GatewayPaymentProcessed == true ).Count() > 0)
                    {
                        flag = true;
                    }
                    // With no charged gateway payment, the method's own transaction is rolled
                    // back. Otherwise it is committed, keeping lines, cards and everything else
                    // written so far, although the method still returns 1.
                    if (flag == false)                    
                    {
                        if (SQLTrx == null)
                        {
                            SQLTransaction.Rollback();
                        }
                    }
                    else if (SQLTrx == null)
                        SQLTransaction.Commit();
                    if (SQLConn != null)
                        SQLConn.Close();                  
                    log.LogVariableState("message ", message);
                    log.LogMethodExit(1);
                    return 1;
                }

                // Coupons are updated only after the payment info has been recorded.
                UpdateCoupon(SQLTransaction);

                string statusMsg = MessageContainerList.GetMessage(Utilities.ExecutionContext,  "Saving transaction.");
                // Progress is reported as 80 of 100 here and as 90 of 100 after completion.
                SendMessageToStatusMsgQueue(statusMsg, 100, 80);

                if (closeTransaction)
                {
                    string trxStatus = "";
                    string paymentMode = "";
                    // Status and payment mode are read before CompleteTransaction changes them.
                    // Transactional loyalty rules then run only for sales that were not pending
                    // and had no payment mode yet.
                    DataTable temp = Utilities.executeDataTable("select status, payment_mode from trx_header where trxId = @trxId", SQLTransaction, new SqlParameter("@trxId", Trx_id));
                    if (temp.Rows.Count > 0)
                    {
                        trxStatus = temp.Rows[0]["status"].ToString();
                        paymentMode = temp.Rows[0]["payment_mode"].ToString();
                    }

                    // CompleteTransaction runs in the same transaction and receives message by
                    // reference.
                    if (!CompleteTransaction(SQLTransaction, ref message))
                    {
                        if (SQLTrx == null)
                        {
                            SQLTransaction.Rollback();
                        }
                        if (SQLConn != null)
                            SQLConn.Close();
                        if (string.IsNullOrEmpty(message))
                            message = Utilities.MessageUtils.getMessage(526);
                        log.LogVariableState("message ", message);
                        log.LogMethodExit(1);
                        return 1;
                    }

                    // For example, a sale whose stored status was not PENDING and whose
                    // payment_mode was blank fires the rules.
                    if (trxStatus != Transaction.TrxStatus.PENDING.ToString() && paymentMode.Trim().Length == 0)
                    {
                        //Check for the Transactional Trigger rules
                        //Find all the rules that need to be fired on this trx
                        LoyaltyRuleListBL loyaltyRuleListBL = new LoyaltyRuleListBL(Utilities.ExecutionContext);
                        List<KeyValuePair<LoyaltyRuleDTO.SearchByParameters, string>> searchByLoyaltyRuleParameters = new List<KeyValuePair<LoyaltyRuleDTO.SearchByParameters, string>>();
                        searchByLoyaltyRuleParameters.Add(new KeyValuePair<LoyaltyRuleDTO.SearchByParameters, string>(LoyaltyRuleDTO.SearchByParameters.SHOW_ONLY_ACTIVE_RULE, "Y"));
                        searchByLoyaltyRuleParameters.Add(new KeyValuePair<LoyaltyRuleDTO.SearchByParameters, string>(LoyaltyRuleDTO.SearchByParameters.IS_TRANSACTIONAL_RULE, "Y"));
                        List<LoyaltyRuleDTO> loyaltyRuleDTOList = loyaltyRuleListBL.GetLoyaltyRuleDTOList(searchByLoyaltyRuleParameters, SQLTrx);
                        if (loyaltyRuleDTOList != null && loyaltyRuleDTOList.Any())
                        {
                            Loyalty loyaltyBL = new Loyalty(Utilities);
                            // Purchase loyalty and product-consumption loyalty both run with "Y",
                            // and only when at least one active transactional rule exists.
                            loyaltyBL.LoyaltyOnPurchase(Trx_id, "Y", SQLTransaction);
                            loyaltyBL.LoyaltyOnProductConsumption(Trx_id, SQLTransaction, POSMachine, "Y");
                        }
                    }
                }

                statusMsg = MessageContainerList.GetMessage(Utilities.ExecutionContext, "Saving Transaction.");
                SendMessageToStatusMsgQueue(statusMsg, 100, 90);

                try
                {
                    // Memberships are assigned after completion; the card is reloaded first so
                    // current balances are used.
                    for (int i = 0; i < TrxLines.Count; i++)
                    {
                        // LineProcessed is true only for new card lines merged in the card step,
                        // so only those lines get a membership, and only when no reward has been
                        // assigned yet.
                        if (TrxLines[i].LineValid && TrxLines[i].LineProcessed && TrxLines[i].MembershipId > -1 && TrxLines[i].MembershipRewardsId == -1)
                        {
                            TrxLines[i].card.getCardDetails(TrxLines[i].card.card_id, SQLTransaction);
                            AssignPurchasedMembership(TrxLines[i], SQLTransaction);
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (SQLTrx == null)
                    {
                        SQLTransaction.Rollback();
                    }
                    if (SQLConn != null)
                        SQLConn.Close();
                    // Message 1492 is used only when nothing set message before the failure.
                    if (string.IsNullOrEmpty(message))
                        message = Utilities.MessageUtils.getMessage(1492);
                    log.Error(message, ex);
                    log.LogMethodExit(1);
                    return 1;
                }

                if (closeTransaction)
                {
                    try
                    {
                        // A fiscal posting failure undoes the sale and reloads the printer
                        // override options, returning the distinct code 108.
                        DoImmediatePostForFiscalization(SQLTransaction);
                    }
                    catch (Exception ex)
                    {

                        log.Error(ex);
                        message += ex.Message;
                        log.LogVariableState("message ", message);
                        if (SQLTrx == null)
                        {
                            SQLTransaction.Rollback();
                        }
                        if (SQLConn != null)
                            SQLConn.Close();
                        // The printer override options are reloaded after the rollback, before 108
                        // is returned.
                        ReloadTrxPOSPrinterOverLoadOptions();
                        log.LogMethodExit(108);
                        return 108;
                    }
                    try
                    {
                        // The subscription message is best-effort and never fails the sale.
                        SendSubscriptionPurchaseMessage(MessagingClientDTO.MessagingChanelType.NONE, SQLTransaction);
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex);
                    }
                }
                if (SQLTrx == null)
                {
                    // Post-processing starts only after the commit and runs on its own connection
                    // on a background thread, so it cannot undo the sale.
                    SQLTransaction.Commit();
                    SQLConn.Close();
                    // Post-processing is considered only when the environment says it exists, and
                    // only for a transaction this method owned and committed.
                    if (Utilities.FennetixEnv.POSTTransactionProcessingExists)
                    {
                        ThreadStart thrAsyncCreateRep = delegate
                        {

                            // The delegate checks the isolation setting under a fixed name, and
                            // runs the stored procedure with this sale's id only when that setting
                            // is "Y".
                            if (transactionUtils.IsPostTransactionProcessIsolated("POSPlus").Equals("Y"))
                            {
                                Utilities.executeNonQuery("exec SPPosttransactionprocessing @trxId", new SqlParameter("@trxId", Trx_id));
                            }
                        };
                        // The thread is started and not waited for.
                        new Thread(thrAsyncCreateRep).Start();
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Error in saveTransaction", ex);
                // SQL errors are replaced with a generic message for display; the details stay in
                // the log.
                if (ex.GetType() == typeof(SqlException))
                {
                    ex = new Exception("SQL exception encountered. Check log files to get more details.");
                }
                if (SQLTrx == null)
                {
                    SQLTransaction.Rollback();
                }
                if (SQLConn != null)
                    SQLConn.Close();
                message = ex.Message;
                log.LogVariableState("message ", message);
                log.LogMethodExit(1);
                return 1;
            }

            // After a successful save the cards reflect this sale, so later saves compare against
            // now.
            if (TrxLines != null && TrxLines.Exists(tl => tl.LineValid && tl.card != null))
            {
                 GameCardReadTime = ServerDateTime.Now;
                 log.LogVariableState("GameCardReadTime4", GameCardReadTime);
            }

            cmd.Dispose();
            cmd2.Dispose();

            string savedStatusMsg = MessageContainerList.GetMessage(Utilities.ExecutionContext, "Saving Transaction.");
            // The final progress message reports 100 of 100.
            SendMessageToStatusMsgQueue(savedStatusMsg, 100, 100);

            // Open sales report the sale number; closed sales report the number and the token.
            if (!closeTransaction)
            {
                // Message 169 is filled with the sale number.
                message = message + MessageContainerList.GetMessage(Utilities.ExecutionContext, 169, Trx_No);
            }
            else
            {
                // Message 372 is filled with the sale number and the token number.
                message = message + MessageContainerList.GetMessage(Utilities.ExecutionContext, 372, Trx_No, TokenNumber);
            }

            if (closeTransaction)
                Status = Transaction.TrxStatus.CLOSED;

            log.LogVariableState("message ", message);
            log.LogMethodExit(0);
            // With a caller's transaction nothing has been committed yet, although Trx_id, the
            // line ids and Status already show the saved state.
            return 0;
        }
    }
}
