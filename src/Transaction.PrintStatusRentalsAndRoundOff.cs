/*
 * These partial Transaction members write save/print timestamps and counters to trx_header, mark
 * kitchen display lines as sent, save line discounts, create and return rental allocations, refund
 * credit card payments for a reversal, and balance cash payments against a round-off payment.
 * saveDiscountLines and UpdateCoupon share couponSetIdHashSet: the first fills it with the coupon
 * set ids it meets, and the second marks each collected set as used, so discounts must be saved
 * before coupons are updated. CreateRoundOffPayment and ClearRoundOffPayment change only the
 * in-memory TransactionPaymentsDTOList. The first moves the rounding difference off a cash payment
 * into a round-off payment, and the second moves unsaved round-off amounts back onto cash.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Meldavel.Core.GenericUtilities;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Customer.Accounts;
using Meldavel.Fennetix.Device.PaymentGateway;
using Meldavel.Fennetix.Discounts;
using Meldavel.Fennetix.languages;
using Meldavel.Fennetix.Product;
using Meldavel.Fennetix.ticketing;
using static Meldavel.Fennetix.Device.PaymentGateway.TransactionPaymentsDTO;

namespace Meldavel.Fennetix.Transaction
{
    public partial class Transaction
    {
        /// <summary>
        ///  Update trx_header table
        /// </summary>
        /// <param name="trxId"></param>
        /// <param name="saveStartTime"></param>
        /// <param name="saveEndTime"></param>
        /// <param name="printStartTime"></param>
        /// <param name="printEndTime"></param>
        /// <param name="sqlTrx"></param>
        /// <returns></returns>
        public bool UpdateTrxHeaderSavePrintTime(int trxId, DateTime? saveStartTime, DateTime? saveEndTime, DateTime? printStartTime, DateTime? printEndTime,
                                       SqlTransaction sqlTrx = null)
        {
            log.LogMethodEntry(Trx_id, saveStartTime, saveEndTime, printStartTime, printEndTime );
            // A trxId of zero or less returns false without touching the database.
            if (trxId > 0)
            {

                try
                {
                    // Each CASE keeps the stored column value when its parameter is NULL, so a
                    // caller can write only the save times in one call and only the print times in
                    // another. LastUpdatedBy is overwritten on every call. Null arguments are
                    // passed as DBNull.Value because ADO.NET treats a parameter whose Value is
                    // null as not supplied.
                    Utilities.executeNonQuery(@"update trx_header 
                                               set SaveStartTime = case when @SaveStartTime IS NULL 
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
                                                                    end,
                                                   LastUpdatedBy = @loginId
                                                where TrxId = @TrxId", sqlTrx,
                                                new SqlParameter("@TrxId", trxId),
                                                new SqlParameter("@SaveStartTime", (saveStartTime == null) ? (object)DBNull.Value : saveStartTime),
                                                new SqlParameter("@SaveEndTime", (saveEndTime == null) ? (object)DBNull.Value : saveEndTime),
                                                new SqlParameter("@PrintStartTime", (printStartTime == null) ? (object)DBNull.Value : printStartTime),
                                                new SqlParameter("@PrintEndTime", (printEndTime == null) ? (object)DBNull.Value : printEndTime),
                                                new SqlParameter("@loginId", Utilities.FennetixEnv.LoginID));
                    log.LogMethodExit(true);
                    return true;
                }
                catch (Exception ex)
                {
                    // Any database error is logged and reported as false rather than thrown, so
                    // the caller's SQL transaction is left for it to decide on.
                    log.Error("Error while updating save/print time", ex);
                    return false;
                }
            }
            else
            {
                log.LogMethodExit(false);
                return false;
            }
        }

        /// <summary>
        /// Increments the print counter for this transaction's Trx_id outside any SQL transaction,
        /// so the write does not depend on a caller's commit or rollback.
        /// </summary>
        public void UpdatePrintCount()
        {
            log.LogMethodEntry();
            try
            {
                // isnull makes a NULL PrintCount count as zero, so the first print stores 1.
                Utilities.executeNonQuery(@"update trx_Header 
                                               set PrintCount = isnull(PrintCount, 0) + 1
                                             where TrxId = @TrxId", new SqlParameter("@TrxId", Trx_id));
            }
            catch (Exception ex)
            {
                // Failures are only logged; the caller gets no indication that the count was not
                // written.
                log.Error("Unable to execute the print count update query", ex);
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Increments the reprint counter for Trx_id outside any SQL transaction, logging and
        /// swallowing any error.
        /// </summary>
        public void updateReprintCount()
        {
            log.LogMethodEntry();
            try
            {
                // Unlike the print count there is no isnull here, so in SQL a NULL ReprintCount
                // plus one stays NULL.
                Utilities.executeNonQuery(@"update trx_Header 
                                               set ReprintCount = ReprintCount + 1
                                             where TrxId = @TrxId", new SqlParameter("@TrxId", Trx_id));
            }
            catch (Exception ex)
            {
                log.Error("Unable to execute the Update Transaction Query", ex);
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Persists the KDS sent flag for one line, using the line's database id within the current
        /// Trx_id.
        /// </summary>
        public bool updateTrxLinesKDSSentStatus(TransactionLine TrxLine, SqlTransaction sqlTrx = null)
        {
            log.LogMethodEntry();
            // The update runs only for a line already stored (DBLineId above zero) whose flag is
            // true, so a false flag is never written back. The method returns true whether or not
            // an update ran.
            if (TrxLine.DBLineId > 0 && TrxLine.KDSSent == true)
                Utilities.executeNonQuery(@"update trx_lines set KDSSent = @KDSSent
                                                where TrxId = @TrxId and LineId = @LineId", sqlTrx,
                                           new SqlParameter("@TrxId", Trx_id),
                                           new SqlParameter("@KDSSent", TrxLine.KDSSent),
                                           new SqlParameter("@LineId", TrxLine.DBLineId));
            log.LogVariableState("@TrxId", Trx_id);
            log.LogVariableState("@KDSSent", TrxLine.KDSSent);
            log.LogVariableState("@LineId", TrxLine.DBLineId);
            log.LogMethodExit(true);
            return true;
        }

        /// <summary>
        /// LineId indexes the in-memory TrxLines list, while LineNumber is the line id written onto
        /// each discount row and coupon-used record. Exceptions from Save propagate to the caller,
        /// and the result is true whenever the method returns normally.
        /// </summary>
        private bool saveDiscountLines(int LineId, int LineNumber,
                               SqlTransaction TrxTransacation,
                               ref String message)
        {
            log.LogMethodEntry(LineId,LineNumber,TrxTransacation,message);
            if (TrxLines[LineId].TransactionDiscountsDTOList != null)
            {
                foreach (TransactionDiscountsDTO transactionDiscountsDTO in TrxLines[LineId].TransactionDiscountsDTOList)
                {
                    // Each discount is stamped with the line and transaction ids before saving,
                    // because the DTOs may have been built before those ids existed.
                    transactionDiscountsDTO.LineId = LineNumber;
                    transactionDiscountsDTO.TransactionId = Trx_id;
                    if (transactionDiscountsDTO.DiscountCouponsUsedDTO != null)
                    {
                        // Coupon set ids are collected in a hash set so that a set used on several
                        // lines is later passed to UpdateCoupon only once.
                        couponSetIdHashSet.Add(transactionDiscountsDTO.DiscountCouponsUsedDTO.CouponSetId);
                        transactionDiscountsDTO.DiscountCouponsUsedDTO.LineId = LineNumber;
                        transactionDiscountsDTO.DiscountCouponsUsedDTO.TransactionId = Trx_id;
                    }
                    TransactionDiscountsBL transactionDiscountsBL = new TransactionDiscountsBL(Utilities.ExecutionContext, transactionDiscountsDTO);
                    transactionDiscountsBL.Save(TrxTransacation);
                }
            }

            log.LogMethodExit(true);
            return true;
        }

        /// <summary>
        /// Marks every coupon set collected by saveDiscountLines as used, within the same SQL
        /// transaction. It reads the hash set without clearing it.
        /// </summary>
        private void UpdateCoupon(SqlTransaction TrxTransacation)
        {
            log.LogMethodEntry();
            foreach (int couponSetId in couponSetIdHashSet)
            {
                // Each distinct coupon set id gets its own DiscountCouponsBL, loaded and then used
                // inside TrxTransacation, so a rollback also undoes the usage.
                DiscountCouponsBL discountCouponsBL = new DiscountCouponsBL(Utilities.ExecutionContext, couponSetId, TrxTransacation);
                discountCouponsBL.Use(TrxTransacation);
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Records a rental handed out on a transaction line, tied to the transaction's PrimaryCard
        /// when there is one, with Refunded starting at 0.
        /// </summary>
        public void CreateRentalAllocation(int ProductId, int TrxId, int TrxLineId, double DepositAmount, SqlTransaction SQLTrx)
        {
            log.LogMethodEntry(ProductId, TrxId, TrxLineId, DepositAmount, SQLTrx);
            Object obj = DBNull.Value;
            // Site_Id is filled only in corporate mode; otherwise DBNull is stored.
            if (Utilities.FennetixEnv.IsCorporate)
                obj = Utilities.FennetixEnv.SiteId;
            // The existence check runs inside SQLTrx, so it sees uncommitted rows from
            // that transaction. A second call for the same transaction line throws instead of
            // inserting a duplicate row.
            if (Utilities.executeScalar(@"select 1 from RentalAllocation where TrxId = @TrxId and TrxLineId = @TrxLineId", SQLTrx,
                            new SqlParameter("@TrxId", TrxId),
                            new SqlParameter("@TrxLineId", TrxLineId)) == null)
            {


                // When there is no PrimaryCard, the values -1 and an empty string are sent and
                // turned into NULL card columns by the CASE expressions. IssuedTime and the audit
                // times come from the database clock.
                Utilities.executeNonQuery(@"INSERT INTO RentalAllocation
                                                        (CardId, CardNumber,  
                                                        IssuedBy, IssuedTime,
                                                        creationTime, createdBy,
                                                        LastUpdatedTime, LastUpdatedBy, Site_Id,
                                                        TrxId, TrxLineId, ProductId, 
                                                        DepositAmount, Refunded)
                                                   VALUES (
                                                          case when @cardId = -1
                                                               then null
                                                               else @cardId
                                                          end, 
                                                          case when @cardNumber = ''
                                                               then null
                                                               else @cardNumber
                                                          end,
                                                          @user, getdate(),
                                                          getdate(), @user,
                                                          getdate(), @user, @siteid,
                                                          @TrxId, @TrxLineId, @ProductId, 
                                                          @DepositAmount, 0
                                                          )", SQLTrx,
                                                    new SqlParameter("@cardId", PrimaryCard == null ? -1 : PrimaryCard.card_id),
                                                    new SqlParameter("@cardNumber", PrimaryCard == null ? "" : PrimaryCard.CardNumber),
                                                    new SqlParameter("@user", Utilities.FennetixEnv.LoginID),
                                                    new SqlParameter("@TrxId", TrxId),
                                                    new SqlParameter("@TrxLineId", TrxLineId),
                                                    new SqlParameter("@ProductId", ProductId),
                                                    new SqlParameter("@DepositAmount", DepositAmount),
                                                    new SqlParameter("@siteid", obj)
                   );
            }
            else
            {
                // A line that already has an allocation gets an ApplicationException, which the
                // caller must handle or let roll back the transaction.
                log.LogMethodExit(null, "Throwing ApplicationException - Rental Product already issued");
                throw new ApplicationException("Rental Product already issued");
            }
                
            log.LogVariableState("@cardId", PrimaryCard == null ? -1 : PrimaryCard.card_id);
            log.LogVariableState("@cardNumber", PrimaryCard == null ? "" : PrimaryCard.CardNumber);
            log.LogVariableState("@user", Utilities.FennetixEnv.LoginID);
            log.LogVariableState("@TrxId", TrxId);
            log.LogVariableState("@TrxLineId", TrxLineId);
            log.LogVariableState("@ProductId", ProductId);
            log.LogVariableState("@DepositAmount", DepositAmount);
            log.LogMethodExit();
        }

        /// <summary>
        /// Marks one unrefunded rental allocation for the given transaction and product as
        /// refunded, and links it to the return transaction.
        /// </summary>
        public void ReturnRentalAllocation(int trxId, int productId, int returnTrxId, SqlTransaction SQLTrx)
        {
            log.LogMethodEntry(trxId, productId, returnTrxId, SQLTrx);
            // top 1 has no ORDER BY, so when several unrefunded rows match, which one is marked is
            // not defined. For example, with two rentals of the same product on transaction 100,
            // the first two calls each mark one row and the third finds none.
            int count = Utilities.executeNonQuery(@"UPDATE RentalAllocation 
                                                        SET Refunded = 1, LastUpdatedTime = getdate(), LastUpdatedBy = @user,
                                                            ReturnTrxId = @returnTrxId
                                                      WHERE id = (select top 1 id 
	                                                                from RentalAllocation
				                                                   WHERE trxid = @trxId
					                                                 AND productId = @productId
					                                                 AND Refunded = 0
			                                                      )",
                                                      SQLTrx,
                                                      new SqlParameter("@trxId", trxId),
                                                      new SqlParameter("@productId", productId),
                                                      new SqlParameter("@user", Utilities.FennetixEnv.LoginID),
                                                      new SqlParameter("@returnTrxId", returnTrxId));
            log.LogVariableState("@trxId", trxId);
            log.LogVariableState("@productId", productId);
            log.LogVariableState("@user", Utilities.FennetixEnv.LoginID);
            log.LogVariableState("@returnTrxId", returnTrxId);
            // A count of zero covers both an allocation already refunded and one that never
            // existed, and both raise the same exception.
            if (count == 0)
            {
                log.LogMethodExit(null, "Throwing ApplicationException - Rental Product already refunded");
                throw new ApplicationException("Rental Product already refunded");
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Refunds the credit card payments recorded under reversalTrxId, calling the gateway with
        /// the original transaction's context and then saving each payment under the reversal id.
        /// Returns false with message set when a gateway refund fails or any exception occurs.
        /// </summary>
        public bool refundCreditCardPayments(int origTrxId, int reversalTrxId, SqlTransaction SQLTrx, ref string message)
        {
            log.LogMethodEntry(origTrxId, reversalTrxId, SQLTrx, message);
            try
            {
                TransactionPaymentsListBL transactionPaymentsListBL = new TransactionPaymentsListBL();
                List<KeyValuePair<SearchByParameters, String>> searchParameters = new List<KeyValuePair<SearchByParameters, string>>();
                searchParameters.Add(new KeyValuePair<SearchByParameters, string>(SearchByParameters.TRX_ID, reversalTrxId.ToString()));
                // Only payments not yet reversed are loaded, so payments already handled are not
                // sent to the gateway again.
                List<TransactionPaymentsDTO> transactionPaymentsDTOList = transactionPaymentsListBL.GetNonReversedTransactionPaymentsDTOList(searchParameters, null, SQLTrx);
                log.LogVariableState("@TrxId", reversalTrxId);
                if (transactionPaymentsDTOList != null && transactionPaymentsDTOList.Count > 0)
                {
                    //Sanitise the payments
                    transactionPaymentsDTOList.RemoveAll(x => x.paymentModeDTO != null && (!x.paymentModeDTO.IsCreditCard || x.Amount == 0));
                    // Payments are processed one at a time. If a later refund fails, the method
                    // returns false but does not undo refunds or saves made earlier in the loop.
                    foreach (TransactionPaymentsDTO transactionPaymentsDTO in transactionPaymentsDTOList)
                    {
                        // Tip and amount are saved before the gateway call because RefundAmount
                        // may change them on the DTO; they are restored below once a reference
                        // comes back.
                        double tempTipAmount = transactionPaymentsDTO.TipAmount;
                        double tempAmount = transactionPaymentsDTO.Amount;
                        // Most gateways are given the original transaction id. For CreditCall the
                        // reversal id is kept and the original id travels in Reference instead.
                        transactionPaymentsDTO.TransactionId = origTrxId;
                        if (transactionPaymentsDTO.paymentModeDTO.GatewayLookUp.ToString().ToUpper() == "CREDITCALL")
                        {
                            transactionPaymentsDTO.TransactionId = reversalTrxId;
                            transactionPaymentsDTO.Reference = origTrxId.ToString();
                        }
                        // For a gateway of NONE no refund call is made, but the payment is still
                        // saved under the reversal id below.
                        if (transactionPaymentsDTO.paymentModeDTO.GatewayLookUp.ToString().ToUpper() != "NONE")
                        {
                            if (!CreditCardPaymentGateway.RefundAmount(transactionPaymentsDTO, Utilities, ref message))
                            {
                                log.LogVariableState("Message  = ", message);
                                log.LogMethodExit(false);
                                return false;
                            }
                            // A non-empty Reference after the call is taken as a completed refund:
                            // the receipt is printed and the amounts are restored.
                            if (!string.IsNullOrEmpty(transactionPaymentsDTO.Reference))
                            {
                                CreditCardPaymentGateway.PrintCCReceipt(transactionPaymentsDTO);
                                log.LogVariableState("@id", transactionPaymentsDTO.PaymentId);
                                log.LogVariableState("@ResponseId", transactionPaymentsDTO.CCResponseId);
                                log.LogVariableState("@Reference", transactionPaymentsDTO.Reference);
                                log.LogVariableState("@Memo", transactionPaymentsDTO.Memo);
                                // For CenPOS and Ingenico the tip returned by the gateway is kept,
                                // and a positive value is negated, so a tip of 5 becomes -5. All
                                // other gateways get the tip saved before the call.
                                if (!transactionPaymentsDTO.paymentModeDTO.GatewayLookUp.Equals(PaymentGateways.CenPOS) && !transactionPaymentsDTO.paymentModeDTO.GatewayLookUp.Equals(PaymentGateways.Ingenico) )
                                {
                                    transactionPaymentsDTO.TipAmount = tempTipAmount;
                                }
                                else
                                {
                                    if (transactionPaymentsDTO.TipAmount > 0)
                                    {
                                        transactionPaymentsDTO.TipAmount = (-1) * (transactionPaymentsDTO.TipAmount);
                                    }
                                }
                                transactionPaymentsDTO.Amount = tempAmount;
                            }

                        }

                        transactionPaymentsDTO.TransactionId = reversalTrxId; //restoring the trxId back - for logging the trx payments under reversal transaction id
                        TransactionPaymentsBL transactionPaymentsBL = new TransactionPaymentsBL(Utilities.ExecutionContext, transactionPaymentsDTO);

                        transactionPaymentsBL.Save(SQLTrx);
                    }
                }
                log.LogMethodExit(true);
                return true;
            }
            catch (Exception ex)
            {
                // The exception text is returned in message with a RefundCreditCard: prefix.
                log.Error("Refunding Credit Card Unsuccessful ", ex);
                message = "RefundCreditCard:" + ex.Message;
                log.LogMethodExit(false);
                return false;
            }

        }
        /// <summary>
        /// Rounds the total cash tendered and books the difference as a round-off payment, so cash
        /// plus round-off still adds up to the original cash total.
        /// </summary>
        public void CreateRoundOffPayment()
        {
            log.LogMethodEntry();
            if (TransactionPaymentsDTOList != null && TransactionPaymentsDTOList.Count > 0)
            {
                // The cash total is summed as double and converted to decimal so that the
                // subtraction below is exact.
                decimal cash = Convert.ToDecimal(TransactionPaymentsDTOList.Where(x => x.paymentModeDTO != null && x.paymentModeDTO.IsCash).Sum(x => x.Amount));
                decimal roundOffValue = 0;
                if (cash > 0)
                {
                    decimal actualAmount = cash;
                    // The rounding step, precision and type come from the environment settings.
                    cash = Convert.ToDecimal(new CommonFuncs(Utilities).RoundOff((double)cash, Utilities.FennetixEnv.RoundOffAmountTo, Utilities.FennetixEnv.RoundingPrecision, Utilities.FennetixEnv.RoundingType));
                    // For example, if 10.03 in cash rounds to 10.05, roundOffValue is -0.02. The
                    // last non-zero cash payment then grows by 0.02 to match the rounded amount,
                    // and the round-off payment gets -0.02.
                    roundOffValue = actualAmount - cash;
                    TransactionPaymentsDTOList.Where(x => x.paymentModeDTO != null && x.paymentModeDTO.IsCash && x.Amount != 0).LastOrDefault().Amount =
                                 TransactionPaymentsDTOList.Where(x => x.paymentModeDTO != null && x.paymentModeDTO.IsCash && x.Amount != 0).LastOrDefault().Amount - (double)roundOffValue;
                }
                // A zero difference includes the cases with no cash or a total already rounded.
                // Those go to the else branch, which drops unsaved round-off entries.
                if (roundOffValue != 0)
                {
                    // An existing round-off payment has its amount replaced, not added to, and
                    // only the first one found is updated.
                    bool roundOffPaymentFound = false;
                    foreach (var transactionPaymentsDTO in TransactionPaymentsDTOList)
                    {
                        if (transactionPaymentsDTO.paymentModeDTO.IsRoundOff)
                        {
                            transactionPaymentsDTO.Amount = (double)roundOffValue;
                            roundOffPaymentFound = true;
                            break;
                        }
                    }
                    // A new round-off payment is added only when a round-off payment mode is
                    // configured (not -1). It gets PaymentId -1, which marks it as unsaved, and a
                    // transaction id of -1 while Trx_id is still 0.
                    if (roundOffPaymentFound == false && Utilities.FennetixEnv.RoundOffPaymentModeId != -1)
                    {
                        PaymentModeDTO paymentModeDTO = new Meldavel.Fennetix.Device.PaymentGateway.PaymentMode(Utilities.ExecutionContext, Utilities.FennetixEnv.RoundOffPaymentModeId, null, false, false).GetPaymentModeDTO;
                        TransactionPaymentsDTO transactionPaymentsDTORoundOff = new TransactionPaymentsDTO(-1, Trx_id == 0 ? -1 : Trx_id, Utilities.FennetixEnv.RoundOffPaymentModeId, Convert.ToDouble(roundOffValue), "", "", "", "", "", -1, "",
                                           -1, 0.0, -1, "", "", false, -1, -1, "", Utilities.getServerTime(), Utilities.FennetixEnv.LoginID, -1, null, 0.0, -1, Utilities.FennetixEnv.POSMachine, -1, "", null);
                        transactionPaymentsDTORoundOff.paymentModeDTO = paymentModeDTO;
                        TransactionPaymentsDTOList.Add(transactionPaymentsDTORoundOff);
                    }
                }
                else
                {
                    // Only unsaved (PaymentId -1) round-off payments are removed; saved ones stay
                    // in the list.
                    TransactionPaymentsDTOList.RemoveAll(x => x.PaymentId == -1 && x.paymentModeDTO != null && x.paymentModeDTO.IsRoundOff);
                }
            }
            log.LogVariableState("Transaction Payment List", TransactionPaymentsDTOList);
            log.LogMethodExit();
        }
        /// <summary>
        /// Undoes CreateRoundOffPayment in memory by adding the unsaved round-off total back to
        /// cash and removing those entries. Saved round-off payments are neither counted nor
        /// removed.
        /// </summary>
        public void ClearRoundOffPayment()
        {
            log.LogMethodEntry();
            if (TransactionPaymentsDTOList != null && TransactionPaymentsDTOList.Count > 0)
            {
                // Round-off amounts are summed because more than one unsaved entry may be in the
                // list.
                double roundOffAmount = TransactionPaymentsDTOList.Where(x => x.PaymentId == -1 && x.paymentModeDTO != null && x.paymentModeDTO.IsRoundOff).Sum(x => x.Amount);
                foreach (var transactionPaymentsDTO in TransactionPaymentsDTOList)
                {
                    // The amount goes back to the first cash payment in the list, whereas
                    // CreateRoundOffPayment adjusted the last non-zero one. The two are the same
                    // payment when there is a single cash payment.
                    if (transactionPaymentsDTO.paymentModeDTO != null && transactionPaymentsDTO.paymentModeDTO.IsCash)
                    {
                        transactionPaymentsDTO.Amount = transactionPaymentsDTO.Amount + roundOffAmount;
                        break;
                    }
                }
                TransactionPaymentsDTOList.RemoveAll(x => x.PaymentId == -1 && x.paymentModeDTO != null && x.paymentModeDTO.IsRoundOff);
            }
            log.LogMethodExit();
        }
    } // END Transaction Class 

}
