/*
 * Keeps a transaction's totals, transaction profiles, cancellation, reprint rules and a few
 * lookups on its saved rows. updateAmounts rebuilds line and header amounts from price, quantity
 * and tax percentage, then applies discounts. Where an applied discount carries a transaction
 * profile, it calls ApplyProfile, which reloads tax rates, lowers them by the profile's exemption,
 * calls updateAmounts again and may save the order. cancelTransaction checks that the transaction
 * can be cancelled, reverses stock and product availability, then zeroes and marks the saved rows
 * and reverses bookings and reservations, all in one SQL transaction. The remaining methods each
 * run a single query or save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Net.Mail;

using Meldavel.Core.GenericUtilities;
using System.Security.Cryptography;


using Meldavel.Fennetix.Device;
using Meldavel.Fennetix.Device.Printer;
using Meldavel.Fennetix.Printer;
using Meldavel.Fennetix.Device.PaymentGateway;
using Meldavel.Fennetix.Communication;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Customer;
using Meldavel.Fennetix.Site;
using Meldavel.Fennetix.User;
using Meldavel.Fennetix.Product;
using Meldavel.Fennetix.Promotions;
using Meldavel.Fennetix.Device.Communications;
using Meldavel.Fennetix.Discounts;
using Meldavel.Fennetix.Vouchers;
using Meldavel.Core.Utilities.Excel;
using Meldavel.Fennetix.Languages;
using System.ServiceProcess;
using Meldavel.Fennetix.Waiver;
using Meldavel.Fennetix.Transaction;
using Meldavel.Fennetix.Ticketing;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace Meldavel.Fennetix.Transaction
{
    public partial class Transaction
    {
        /// <summary>
        /// Marks the order header COMPLETE inside the caller's transaction; it reads nothing and
        /// returns nothing.
        /// </summary>
        private void CompleteOrder(int OrderId, SqlTransaction SQLTrx)
        {
            log.LogMethodEntry(OrderId, SQLTrx);
            SqlCommand cmd = Utilities.getCommand(SQLTrx);
            cmd.CommandText = "Update orderHeader set OrderStatus = 'COMPLETE' where orderId = @OrderId";
            cmd.Parameters.AddWithValue("@OrderID", OrderId);
            cmd.ExecuteNonQuery();
            log.LogVariableState("@OrderID", OrderId);
            log.LogMethodExit();
        }

        /// <summary>
        /// Totals are rebuilt from the lines on every call, so the header amounts first go back to
        /// zero. Invalid lines add nothing and keep their old amounts.
        /// </summary>
        public void updateAmounts(bool calculateDiscounts = true, SqlTransaction sqlTrx = null, bool saveOrder = true)
        {
            log.LogMethodEntry(calculateDiscounts);
            Transaction_Amount = 0;
            Pre_TaxAmount = 0;
            Tax_Amount = 0;
            Discount_Amount = 0;

            
            for (int i = 0; i < TrxLines.Count; i++)
            {
                if (TrxLines[i].LineValid)
                {
                    // The arithmetic uses decimal to avoid binary rounding drift across lines.
                    // Price 10, quantity 2 and tax 5% give a line amount of 20, a tax of 1 and a
                    // LineAmount of 21. Pre_TaxAmount grows by 20 and Tax_Amount by 1.
                    decimal tLineAmount = (decimal)TrxLines[i].Price * TrxLines[i].quantity;
                    TrxLines[i].LineAmount = (double)tLineAmount;
                    Pre_TaxAmount = (double)((decimal)Pre_TaxAmount + tLineAmount);

                    TrxLines[i].tax_amount = (double)(tLineAmount * (decimal)TrxLines[i].tax_percentage / 100);
                    Tax_Amount = (double)((decimal)Tax_Amount + (decimal)TrxLines[i].tax_amount);

                    TrxLines[i].LineAmount = (double)((decimal)TrxLines[i].LineAmount + (decimal)TrxLines[i].tax_amount);
                    // The percentage is cleared here and set again below only for lines that still
                    // carry discounts after CalculateDiscounts.
                    TrxLines[i].Discount_Percentage = 0;
                }
            }

            // The gross total is fixed before discounts are applied; discounts are subtracted only
            // in the net amount at the end.
            Transaction_Amount = (double)((decimal)Pre_TaxAmount + (decimal)Tax_Amount);

            // With calculateDiscounts false, the lines keep the discount lists they already carry,
            // and those lists still feed Discount_Amount below.
            if (calculateDiscounts)
            {
                CalculateDiscounts(sqlTrx);
            }
            UpdateDiscountsSummary();

            for (int i = 0; i < TrxLines.Count; i++)
            {
                if (TrxLines[i].LineValid)
                {
                    if(TrxLines[i].TransactionDiscountsDTOList!=null && TrxLines[i].TransactionDiscountsDTOList.Count>0)
                    {
                        // A line with discounts of 10% and 20% shows 15%, the plain average. The
                        // discount amounts of all its discounts are summed into the header's
                        // Discount_Amount.
                        TrxLines[i].Discount_Percentage = (double)TrxLines[i].TransactionDiscountsDTOList.Average(x => x.DiscountPercentage).Value;
                        Discount_Amount = (double)((decimal)Discount_Amount + TrxLines[i].TransactionDiscountsDTOList.Sum(x => x.DiscountAmount).Value);
                    }
                }
            }

            // Only discounts whose summary amount is above zero can bring in a transaction
            // profile. A discount that applies to one line applies the profile to that line alone;
            // a discount with no line applies it to the whole transaction.
            if (DiscountsSummaryDTODictionary != null && discountApplicationHistoryDTOList != null)
            {
                foreach (KeyValuePair<int, DiscountsSummaryDTO> item in DiscountsSummaryDTODictionary)
                {
                    if (item.Value.DiscountAmount > 0)
                    {
                        foreach (DiscountApplicationHistoryDTO discApplicationHistoryDTO in discountApplicationHistoryDTOList)
                        {
                            if (discApplicationHistoryDTO.DiscountId == item.Key)
                            {
                                DiscountContainerDTO discContainerDTO = DiscountContainerList.GetDiscountContainerDTO(Utilities.ExecutionContext, discApplicationHistoryDTO.DiscountId);
                                if (discContainerDTO.TransactionProfileId != -1)
                                {
                                    if (discApplicationHistoryDTO.TransactionLineBL != null)
                                    {
                                        // The profile goes only to a line that is not yet saved
                                        // (DBLineId 0), that has no profile of its own and that
                                        // has a tax id.
                                        if (discApplicationHistoryDTO.TransactionLineBL.DBLineId == 0
                                            && discApplicationHistoryDTO.TransactionLineBL.TransactionProfileId == -1
                                            && discApplicationHistoryDTO.TransactionLineBL.TaxId > -1)
                                        {
                                            ApplyProfile(discContainerDTO.TransactionProfileId, discApplicationHistoryDTO.TransactionLineBL, true, saveOrder);
                                        }
                                    }
                                    else
                                    {
                                        // Skipped when IsTransactionProfileApplied reports the
                                        // profile is already present, that no valid line has a tax
                                        // id, or that some line is already saved.
                                        if (!IsTransactionProfileApplied(discContainerDTO.TransactionProfileId))
                                        {
                                            ApplyProfile(discContainerDTO.TransactionProfileId, null, true, saveOrder);
                                        }
                                    }  
                                }
                            }
                        }
                    }
                }
            }
            
            // A group meal rounds its discount with the rounding precision before it goes into the
            // net amount.
            if (IsGroupMeal)
                Discount_Amount = (double)Decimal.Round((decimal)Discount_Amount, FennetixEnv.RoundingPrecision);

            // Net is gross minus discount, rounded away from zero. With two decimals, 10.005
            // becomes 10.01 rather than the banker's 10.00.
            Net_Transaction_Amount = (double)Decimal.Round((decimal)Transaction_Amount - (decimal)Discount_Amount, FennetixEnv.RoundingPrecision, MidpointRounding.AwayFromZero);
            log.LogMethodExit();
        }

        /// <summary>
        /// This method checks Tax Inclusive or Exempted or Exempted Profiles are applied or not.
        /// </summary>
        /// <param name="transactionProfileId"></param>
        /// <returns></returns>
        private bool IsTransactionProfileApplied(int transactionProfileId)
        {
            log.LogMethodEntry(transactionProfileId);
            bool isTransactionProfileApplied = false;
            // This variable refers zero tax percentage.
            // Which indicates tax is exempted for that product.
            bool isZeroTaxPercentage = true;
            bool isLineSavedAlready = false;

            // Every valid line is checked against all three conditions; invalid lines never change
            // the result.
            foreach (TransactionLine transactionLine in TrxLines)
            {
                if (transactionLine.LineValid && transactionLine.TrxProfileId == transactionProfileId)
                {
                    isTransactionProfileApplied = true;
                }

                if (transactionLine.LineValid && transactionLine.tax_id > -1)
                {
                    isZeroTaxPercentage = false;
                }

                // Once any line is saved, the profile is treated as applied, so updateAmounts no
                // longer applies it to the whole transaction.
                if (transactionLine.LineValid && transactionLine.DBLineId > 0)
                {
                    isLineSavedAlready = true;
                }
            }

            // True in any of three cases: a valid line already carries the profile, no valid line
            // has a tax id above -1, or some valid line is already saved. Only when all three fail
            // does updateAmounts apply the profile.
            if(isZeroTaxPercentage || isLineSavedAlready)
            {
                isTransactionProfileApplied = true;
            }
            log.LogMethodExit(isTransactionProfileApplied);
            return isTransactionProfileApplied;
        }

        public void ApplyProfile(object pTrxProfileId, TransactionLine trxline = null, bool recalculateAmounts = true, bool saveOrder = true)
        {
            log.LogMethodEntry(pTrxProfileId, trxline, recalculateAmounts);

            // The header profile is always set when the whole transaction is targeted. For a
            // single line it is set only if the header has none yet.
            if (TrxProfileId == -1 || (TrxProfileId != -1 && trxline == null))
                TrxProfileId = Convert.ToInt32(pTrxProfileId);

            if (trxline == null)
            {
                foreach (TransactionLine line in TrxLines)
                {
                    if (line.LineValid)
                    {
                        // Lines with a tax id of 0 or below keep their amounts as they are.
                        if (line.tax_id > 0)
                        {
                            // The base rate is reread from the tax table each time, so applying a
                            // profile twice does not subtract the exemption twice. A missing rate
                            // reads as 0.
                            line.tax_percentage = Convert.ToDouble(Utilities.executeScalar(
                                @"select isnull(tax_percentage, 0) from tax where tax_id = @taxId",
                                new SqlParameter("@taxId", line.tax_id)));

                            if (TrxProfileId >= 0)
                            {
                                // A 10% tax with a 4% exemption leaves 6%. Saved tax lines of the
                                // line are deleted, because they no longer match the new rate.
                                line.tax_percentage -= (double)getProfileTaxExemptPercentage(line.tax_id, null);
                                line.TrxProfileId = TrxProfileId;
                                if (line.DBLineId > 0)
                                {
                                    Utilities.executeNonQuery("delete from TrxTaxLines where TrxId = @TrxId and LineId = @LineId",
                                            new SqlParameter("@TrxId", Trx_id),
                                            new SqlParameter("@LineId", line.DBLineId));
                                }
                            }

                            // Amounts are recomputed here in double: quantity 2, price 10 and 6%
                            // give a LineAmount of 21.2 and a tax_amount of 1.2.
                            line.LineAmount = (double)line.quantity * line.Price * (1 + line.tax_percentage / 100);
                            line.tax_amount = (double)line.quantity * line.Price * line.tax_percentage / 100;
                        }
                    }
                }
            }
            else
            {
                if (trxline.LineValid)
                {
                    if (trxline.tax_id > 0)
                    {
                        trxline.tax_percentage = Convert.ToDouble(Utilities.executeScalar(
                                                    @"select isnull(tax_percentage, 0) from tax where tax_id = @taxId",
                                                    new SqlParameter("@taxId", trxline.tax_id)));

                        // The line branch uses the profile passed in rather than the header's, so
                        // a line can carry a profile other than the transaction's.
                        if (Convert.ToInt32(pTrxProfileId) >= 0)
                        {
                            trxline.tax_percentage -= (double)getProfileTaxExemptPercentage(trxline.tax_id, Convert.ToInt32(pTrxProfileId));
                            trxline.TrxProfileId = Convert.ToInt32(pTrxProfileId);
                            if (trxline.DBLineId > 0)
                            {
                                Utilities.executeNonQuery("delete from TrxTaxLines where TrxId = @TrxId and LineId = @LineId",
                                        new SqlParameter("@TrxId", Trx_id),
                                        new SqlParameter("@LineId", trxline.DBLineId));
                            }
                        }

                        trxline.LineAmount = (double)trxline.quantity * trxline.Price * (1 + trxline.tax_percentage / 100);
                        trxline.tax_amount = (double)trxline.quantity * trxline.Price * trxline.tax_percentage / 100;
                    }
                }

                // When a saved line gets a profile that differs from the header's, the header's
                // profile is cleared to -1.
                if (TrxProfileId != Convert.ToInt32(pTrxProfileId) && trxline.DBLineId > 0)
                    TrxProfileId = -1;
            }

            // This calls updateAmounts with its defaults, so discounts are recalculated and saving
            // stays enabled, whatever the caller passed.
            if (recalculateAmounts)
                updateAmounts();

            try
            {
                // The order is saved only when some line is already in the database. Both sides of
                // the single & are evaluated.
                if (TrxLines.Exists(x => x.DBLineId > 0) & saveOrder == true)
                {
                    // Payments not yet saved (PaymentId -1) are dropped before the save. A result
                    // of 0 from SaveOrder counts as success.
                    TransactionPaymentsDTOList.RemoveAll(x => x.PaymentId == -1);
                    string message = "";

                    if (SaveOrder(ref message, null) == 0)
                        InsertTrxLogs(Trx_id, -1, Utilities.FennetixEnv.LoginID, "SAVE", "Order Saved successful after applying Trx Profile", null);
                    else
                        InsertTrxLogs(Trx_id, -1, Utilities.FennetixEnv.LoginID, "SAVE", "Order Saved failed after applying Trx Profile", null);
                }
            }
            catch
            {
                log.Error("SaveOrder method failed after applying Trx profile: " + TrxProfileId.ToString());
            }

            log.LogMethodExit();
        }

        public bool cancelTransaction(ref string message, SqlTransaction sqlTransaction = null)
        {
            log.LogMethodEntry(message);
            // An unsaved transaction (Trx_id 0 or below) has nothing in the database to reverse,
            // so it counts as cancelled at once.
            if (Trx_id > 0)
            {
                // Only the exact value "Y" allows printed or KDS-sent lines to be cancelled.
                bool isReversedPrinted = Utilities.getFennetixDefaults("CANCEL_PRINTED_TRX_LINE").Equals("Y");
                foreach (TransactionLine trxLine in TrxLines)
                {
                    if (trxLine.LineValid && trxLine.DBLineId > 0
                        && (((trxLine.ReceiptPrinted || trxLine.KDSSent) && !isReversedPrinted) //Can not reverse printed lines
                                                                        || !trxLine.AllowEdit)) // Can not reverse closed group's lines
                    {
                        message = Utilities.MessageUtils.getMessage(512);
                        log.LogVariableState("message ", message);
                        log.LogMethodExit(false);
                        return false;
                    }

                }

                // Payments are summed with their signs, so a payment and a refund of the same
                // amount add up to 0 and do not block the cancel.
                decimal paymentAmount = Convert.ToDecimal(Utilities.executeScalar("select isnull(sum(Amount), 0) from trxPayments where trxId = @trxId",
                                                            new SqlParameter("@trxId", Trx_id)));

                if (paymentAmount != 0)
                {
                    message = Utilities.MessageUtils.getMessage(521);
                    log.LogVariableState("@trxId", Trx_id);
                    log.LogVariableState("message ", message);
                    log.LogMethodExit(false);
                    return false;
                }

                SqlCommand cmd;
                // With no caller transaction, the method opens a connection and a transaction of
                // its own, and it is the only one to commit or roll that back. A caller's
                // transaction is never committed here.
                if (sqlTransaction == null)
                {
                    cmd = Utilities.getCommand(Utilities.createConnection().BeginTransaction());
                }
                else
                {
                    cmd = Utilities.getCommand(sqlTransaction);
                }

                foreach (TransactionLine trxLine in TrxLines)
                {
                    // An attraction booking that is not yet tied to a transaction (TrxId -1) is
                    // expired rather than reversed with the saved bookings below.
                    if (trxLine.ProductTypeCode == "ATTRACTION" && trxLine.LineAtb != null &&
                        trxLine.LineAtb.AttractionBookingDTO != null && trxLine.LineAtb.AttractionBookingDTO.TrxId == -1)
                    {
                        trxLine.LineAtb.Expire(sqlTransaction, true);
                    }

                    if (trxLine.LineValid && trxLine.DBLineId > 0 && !String.IsNullOrEmpty(trxLine.InventoryProductCode))
                    {
                        try
                        {
                            // Stock goes back by the line's quantity as a negative movement; a
                            // line of 3 posts -3.
                            Inventory.updateStock(trxLine.InventoryProductCode, cmd, trxLine.quantity * -1, POSMachineId,
                                                    Utilities.FennetixEnv.LoginID, Trx_id, trxLine.DBLineId, trxLine.Price,
                                                    trxLine.tax_percentage, 
                                                    trxLine.TaxInclusivePrice,
                                                    Utilities.ExecutionContext.GetSiteId());
                        }
                        catch (Exception ex)
                        {
                            log.Error("Error occurred when updating the inventory stock", ex);
                            message = ex.Message;
                            // Only a transaction opened here is rolled back; a caller-supplied
                            // transaction is left for the caller to handle.
                            if (sqlTransaction == null)
                            {
                                cmd.Transaction.Rollback();
                                cmd.Connection.Close();
                            }
                            log.LogVariableState("message ", message);
                            log.LogMethodExit(false);
                            return false;
                        }
                    }

                    if (trxLine.LineValid && trxLine.DBLineId > 0)
                    {
                        try
                        {
                            if (FennetixDefaultContainerList.GetFennetixDefault<bool>(Utilities.ExecutionContext, "ALLOW_PRODUCTS_TOBE_MARKED_UNAVAILABLE") &&
                                (trxLine.ProductTypeCode == "MANUAL" || trxLine.ProductTypeCode == "COMBO"))
                            {
                                ProductsAvailabilityListBL productsAvailabilityListBL = new ProductsAvailabilityListBL(Utilities.ExecutionContext);
                                ProductsAvailabilityDTO productsAvailabilityDTO = productsAvailabilityListBL.SearchUnavailableProductByProductId(trxLine.ProductID, cmd.Transaction);
                                if (productsAvailabilityDTO.Id > 0)
                                {
                                    // Subtracting the negated quantity adds it back: an
                                    // AvailableQty of 5 and a line of 2 give 5 - (-2) = 7. Only
                                    // products found in the unavailable list (Id above 0) change.
                                    productsAvailabilityDTO.AvailableQty = productsAvailabilityDTO.AvailableQty - (trxLine.quantity * -1);

                                    ProductsAvailabilityBL productsAvailabilityBL = new ProductsAvailabilityBL(Utilities.ExecutionContext, productsAvailabilityDTO, cmd.Transaction);
                                    productsAvailabilityBL.Save(productsAvailabilityDTO.ApprovedBy);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            log.Error("Error occurred when incrementing the available quantity", ex);
                            message = ex.Message;
                            if (sqlTransaction == null)
                            {
                                cmd.Transaction.Rollback();
                                cmd.Connection.Close();
                            }
                            log.LogVariableState("message ", message);
                            log.LogMethodExit(false);
                            return false;
                        }
                    }
                }

                // One batch marks the order CANCELLED, deletes the discount and tax rows, and
                // zeroes every line not already cancelled. The cancelledTime filter keeps an
                // earlier cancel time and user intact. The batch also deactivates user
                // verifications and zeroes the header totals.
                cmd.CommandText = @"Update orderHeader set OrderStatus = 'CANCELLED'
                              where orderId = (select OrderId from trx_header where trxId = @trxId);
                                delete from trxDiscounts where TrxId = @trxId;
                                delete from trxTaxLines where TrxId = @trxId;
                                update trx_lines set Price = 0, Amount = 0, UserPrice = 0, 
                                                    credits = 0, bonus = 0, courtesy = 0, time = 0, tickets = 0,
                                                        LastUpdateDate = getdate(),
                                                        LastUpdatedBy = @user,
                                                    cancelledTime = getdate(), cancelledBy = @user,
                                                    ApprovedBy = @ApprovedBy
                                where TrxId = @trxId
                                  and cancelledTime is null;
                                update TrxUserVerificationDetails set IsActive = 'N', LastUpdatedBy = @user, LastUpdateDate = getdate()
                                 where TrxId = @trxId;
                                update trx_header set status = 'CANCELLED', trxAmount = 0, TaxAmount = 0, trxNetAmount = 0, cashAmount = 0 where TrxId = @trxId;";
                cmd.Parameters.AddWithValue("@trxId", Trx_id);
                cmd.Parameters.AddWithValue("@user", Utilities.FennetixEnv.LoginID);
                // An approver id of "-1" is stored as an empty string.
                cmd.Parameters.AddWithValue("@ApprovedBy", (Utilities.FennetixEnv.ApproverId == "-1" ? "" : Utilities.FennetixEnv.ApproverId));
                try
                {
                    cmd.ExecuteNonQuery();
                    // Bookings and reservation schedules are reversed in the same transaction as
                    // the updates above, so a failure in either rolls back the whole cancel when
                    // the transaction is this method's own.
                    TransactionUtils.reverseAttractionBookings(Trx_id, -1, cmd.Transaction);
                    // Added for Reservation 
                    CancelReservationSchedule(cmd.Transaction);

                    if (sqlTransaction == null)
                    {
                        cmd.Transaction.Commit();
                        cmd.Connection.Close();
                    }
                    log.LogVariableState("message ", message);
                    log.LogMethodExit(true);
                    return true;
                }
                catch (Exception ex)
                {
                    log.Error("Error occurred while cancel transaction", ex);
                    message = ex.Message;
                    if (sqlTransaction == null)
                    {
                        cmd.Transaction.Rollback();
                        cmd.Connection.Close();
                    }
                    log.LogVariableState("message ", message);
                    log.LogMethodExit(false);
                    return false;
                }
            }
            else
            {
                log.LogVariableState("message ", message);
                log.LogMethodExit(true);
                return true;
            }
        }

        /// <summary>
        /// Checks whther Reprint Transaction action is allowed - based on ALLOW_ONE_TRANSACTION_REPRINT_WITH_APPROVAL
        /// If ALLOW_ONE_TRANSACTION_REPRINT_WITH_APPROVAL is not enabled, reprint of transactions will be allowed any no.of times.
        /// Else, transactions can be reprinted only once.
        /// </summary>
        /// <param name="transactionId"></param>
        /// <returns></returns>
        public bool CheckReprintAllowed(int transactionId)
        {
            log.LogMethodEntry(transactionId);
            bool reprintAllowed = true;

            // When the setting is off, reprints are never limited.
            if (FennetixDefaultContainerList.GetFennetixDefault<bool>(Utilities.ExecutionContext, "ALLOW_ONE_TRANSACTION_REPRINT_WITH_APPROVAL"))
            {
                // A NULL ReprintCount, or no header row at all, reads as 0, which allows the
                // reprint.
                int reprintCount = Convert.ToInt32(Utilities.executeScalar(
                                                        @"select ISNULL(ReprintCount, 0) as ReprintCount 
                                                                from trx_Header where TrxId = @trxId",
                                                                                new SqlParameter("@trxId", transactionId)));

                //One reprint allowed. If never reprinted.
                if (reprintCount < 1)
                {
                    reprintAllowed = true;
                }
                else //Block the process.
                {
                    reprintAllowed = false;
                }
            }
            log.LogMethodExit(reprintAllowed);
            return reprintAllowed;
        }

        /// <summary>
        /// Checks whther Reprint Transaction action is allowed - without any approval - 
        /// only if the transaction is reprinted for the first time.
        /// </summary>
        /// <param name="transactionId"></param>
        /// <returns></returns>
        public bool CanAllowFirstTransactionReprintWithoutApproval(int transactionId)
        {
            log.LogMethodEntry(transactionId);
            bool approvalPermitted = false;

            // This returns false when the setting is off, so approval is then needed for every
            // reprint, the first included.
            if (FennetixDefaultContainerList.GetFennetixDefault<bool>(Utilities.ExecutionContext, "ALLOW_FIRST_TRANSACTION_REPRINT_WITHOUT_APPROVAL"))
            {
                int reprintCount = Convert.ToInt32(Utilities.executeScalar(
                                                        @"select ISNULL(ReprintCount, 0) as ReprintCount 
                                                                from trx_Header where TrxId = @trxId",
                                                                                new SqlParameter("@trxId", transactionId)));

                //Approval is not required only if first time reprint.
                if (reprintCount < 1)
                {
                    approvalPermitted = true;
                }
            }
            log.LogMethodExit(approvalPermitted);
            return approvalPermitted;
        }

        public List<string> GetCouponsList(int trxId)
        {
            log.LogMethodEntry(trxId);
            Transaction transaction = new Transaction(Utilities);
            List<string> couponsList = new List<string>();
            // Coupons are listed only when the integration setting is exactly "Y"; otherwise the
            // list is empty.
            if (Utilities.getFennetixDefaults("ENABLE_MERKLE_INTEGRATION").Equals("Y"))
            {
                // The transaction is reloaded from the database by trxId, so it does not depend on
                // this instance's unsaved state. Blank coupon numbers are skipped and repeats are
                // kept.
                transaction = TransactionUtils.CreateTransactionFromDB(trxId, Utilities);
                if (transaction != null)
                {
                    if (transaction.DiscountApplicationHistoryDTOList != null
                        && transaction.DiscountApplicationHistoryDTOList.Count > 0)
                    {
                        List<DiscountApplicationHistoryDTO> discApplicationHistoryDTOList =
                                transaction.DiscountApplicationHistoryDTOList.FindAll(x => !string.IsNullOrWhiteSpace(x.CouponNumber));

                        foreach (DiscountApplicationHistoryDTO item in discApplicationHistoryDTOList)
                        {
                            couponsList.Add(item.CouponNumber);
                        }
                    }
                }
            }
            log.LogMethodExit(couponsList);
            return couponsList;
        }

        /// <summary>
        /// Get product quantity based on product id, trx date
        /// </summary>
        /// <param name="productId"></param>
        /// <param name="trxDate"></param>
        /// <returns></returns>
        public int GetProductQuantity(int productId, DateTime? trxDate)
        {
            log.LogMethodEntry(productId, trxDate);
            DateTime trxDateValue = DateTime.MinValue;
            string queryString = string.Empty;
            // The two modes measure different things. With a date, the query counts lines with a
            // non-negative amount in one business day. Without one, it sums quantities, negative
            // lines included, over roughly six months.
            if (trxDate != null)
            {
                // The business day runs from 06:00 to 06:00 the next day (1 + a datetime adds one
                // day in SQL Server). The day is taken from the value's calendar date, so a value
                // of 03:00 selects the window that starts at 06:00 later that same date.
                queryString = @"Select COUNT(tl.product_id) 
                                                              from trx_lines tl, trx_header th  
                                                             where th.trxId=tl.trxId and tl.amount >= 0
                                                               and tl.product_id = @productId 
                                                               and th.Status not in ('CANCELLED','SYSTEMABANDONED') 
                                                               and th.trxdate >= DATEADD(HOUR, 6, DATEADD(D, 0, DATEDIFF(D, 0, @trxDate))) 
                                                               and th.trxdate < 1 + DATEADD(HOUR, 6, DATEADD(D, 0, DATEDIFF(D, 0,  @trxDate)))  
                                                               and tl.CancelledBy is null";
                // DateTime.MinValue means the current business day by server time.
                trxDateValue = trxDate.Value == DateTime.MinValue ? Utilities.getServerTime() : trxDate.Value;
            }
            else
            {
                // This window has a start and no end: 06:00 on the day six months before the
                // server's current time, up to now.
                queryString = @"Select sum(tl.quantity) 
                                                              from trx_lines tl, trx_header th  
                                                             where th.trxId=tl.trxId --and tl.amount >= 0
                                                               and tl.product_id = @productId 
                                                               and th.Status not in ('CANCELLED','SYSTEMABANDONED') 
                                                               and th.trxdate >= DATEADD(HOUR, 6, DATEADD(D, 0, DATEDIFF(D, 0, @trxDate)))   
                                                               and tl.CancelledBy is null";
                trxDateValue = Utilities.getServerTime().AddMonths(-6);
            }

            log.LogVariableState("trxDateValue", trxDateValue);
            object trxProdQtyObj = Utilities.executeScalar(queryString,
                                                               new SqlParameter("@productId", productId),
                                                            new SqlParameter("@trxDate", trxDateValue));
            // SUM over no rows returns NULL, and that is returned as 0.
            if (trxProdQtyObj != null && trxProdQtyObj != DBNull.Value)
            {
                int TrxProductQty = Convert.ToInt32(trxProdQtyObj);
                log.LogMethodEntry(TrxProductQty);
                return TrxProductQty;
            }
            else
            {
                log.LogMethodExit(0);
                return 0;
            }
        }

        /// <summary>
        /// Inserts the trx logs
        /// </summary>
        /// <param name="trxId"></param>
        /// <param name="lineId"></param>
        /// <param name="loginId"></param>
        /// <param name="action"></param>
        /// <param name="description"></param>
        ///<param name="sqlTrx"></param>
        ///<param name="approverId"></param>
        ///<param name="approvalTime"></param>
        public void InsertTrxLogs(int trxId, int lineId, string loginId, string action, string description,
                                                   SqlTransaction sqlTrx = null,
                                                   string approverId = null, DateTime? approvalTime = null)
        {
            log.LogMethodEntry(trxId, lineId, loginId, action, description, sqlTrx);
            try
            {
                // The log row's user is loginId, while its created and updated fields take the
                // current login and its time comes from the server clock.
                TrxUserLogsBL trxLoginsBL = new TrxUserLogsBL(trxId, lineId, loginId, Meldavel.Core.Utilities.ServerDateTime.Now, Utilities.FennetixEnv.POSMachineId, action, description,
                                                                Utilities.FennetixEnv.LoginID, Utilities.FennetixEnv.LoginID, Utilities.ExecutionContext,
                                                                approverId, approvalTime);
                trxLoginsBL.Save(sqlTrx);
                log.LogMethodExit();
            }
            catch (Exception ex)
            {
                log.Error("Error occurredd when inserting into TrxUserLogs ", ex);
            }
        }

        public bool TrxUpdatedByOthers(int trxId, DateTime currentUpdateTime, SqlTransaction SQLTrx)
        {
            log.LogMethodEntry(trxId, currentUpdateTime, SQLTrx);
            object lastUpdateDateObj = Utilities.executeScalar("select LastUpdateTime " +
                                         "from trx_header where trxId = @trxId", SQLTrx,
                                         new SqlParameter("@trxId", trxId));
            log.LogVariableState("@trxId", trxId);
            if (lastUpdateDateObj != null && lastUpdateDateObj != DBNull.Value)
            {
                // True only when the stored LastUpdateTime is later than the caller's time. An
                // equal time, a NULL value or a missing row gives false.
                if (currentUpdateTime < Convert.ToDateTime(lastUpdateDateObj))
                {
                    log.LogMethodExit(true);
                    return true;
                }
                else
                {
                    log.LogMethodExit(false);
                    return false;
                }
            }
            else
            {
                log.LogMethodExit(false);
                return false;
            }
        }

    }
}
