/*
 * Collects, extends and adjusts the lines of a reservation transaction held in the shared TrxLines
 * list. For an event reservation, the booking line's product is looked up as a combo. Each combo
 * child's lines are then gathered parent-first, with their qualifying descendants nested below.
 * The cancelled-reservation path falls back to lines cancelled around the time the booking line's
 * parent was cancelled. Cancellation adds priced product lines, strips their discounts and can
 * append a negative cash payment for the overpaid balance. Other members read discounts,
 * facilities and guest quantity back from the lines, apply transaction profiles by list index, and
 * set the customer, primary card, KOT print flags and per-line entitlements; since indexes point
 * into TrxLines, they only hold while no line is added or removed.
 */
namespace Meldavel.Fennetix.Transaction
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Xml.Serialization;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Windows.Forms;
    using System.Drawing.Imaging;
    using Meldavel.Core.GenericUtilities;
    using Meldavel.Fennetix.Device.PaymentGateway;
    using Meldavel.Fennetix.POS;
    using Meldavel.Fennetix.Product;
    using Meldavel.Fennetix.Discounts;
    using Meldavel.Fennetix.Customer;
    using Meldavel.Fennetix.Languages;
    using Meldavel.Core.Utilities;
    using Meldavel.Fennetix.logging;

    public partial class Transaction
    {
        #region Reservation

        /// <summary>
        /// Gets the transaction lines for Reservation event product
        /// </summary>
        /// <param name="packageProducts">Boolean to get package products</param>
        /// <returns>Transaction Line list</returns>
        private List<TransactionLine> GetPurchasedProductsForReservation(bool packageProducts)
        {
            log.LogMethodEntry();
            // Stays null when TrxLines is null, when no booking line is found or when the booking
            // product has no combo rows. It becomes an empty list only when combo rows exist but
            // none of them yields any lines.
            List<TransactionLine> selectedParentTrxLines = null;
            if (TrxLines != null)
            {
                TransactionLine bookingProductTrxLine = GetBookingProductTransactionLine();
                if (bookingProductTrxLine != null)
                {
                    // The booking product is treated as a combo: its combo rows for the current
                    // site name the child products whose lines are collected.
                    ComboProductList comboProductList = new ComboProductList(Utilities.ExecutionContext);
                    List<KeyValuePair<ComboProductDTO.SearchByParameters, string>> searchParameters = new List<KeyValuePair<ComboProductDTO.SearchByParameters, string>>();
                    searchParameters.Add(new KeyValuePair<ComboProductDTO.SearchByParameters, string>(ComboProductDTO.SearchByParameters.PRODUCT_ID, bookingProductTrxLine.ProductID.ToString()));
                    searchParameters.Add(new KeyValuePair<ComboProductDTO.SearchByParameters, string>(ComboProductDTO.SearchByParameters.SITE_ID, Utilities.ExecutionContext.GetSiteId().ToString()));
                    // ADDITIONAL_PRODUCT is sent as "0" when packageProducts is true and "1"
                    // otherwise, so one call returns either the package children or the additional
                    // children, never both.
                    searchParameters.Add(new KeyValuePair<ComboProductDTO.SearchByParameters, string>(ComboProductDTO.SearchByParameters.ADDITIONAL_PRODUCT, packageProducts ? "0" : "1"));
                    // A null or empty result leaves selectedParentTrxLines null rather than empty.
                    List<ComboProductDTO> comboProductDTOList = comboProductList.GetComboProductDTOList(searchParameters);
                    if (comboProductDTOList != null && comboProductDTOList.Count > 0)
                    {
                        selectedParentTrxLines = new List<TransactionLine>();
                        foreach (ComboProductDTO comboProductDTO in comboProductDTOList)
                        {
                            // Each child is matched by both its product id and the combo row id,
                            // so the same product sold under another combo row is not picked up;
                            // results are appended in combo row order.
                            List<TransactionLine> productLines = GetReservationProductTransactionLines(comboProductDTO.ChildProductId, comboProductDTO.ComboProductId);
                            if (productLines != null && productLines.Count > 0)
                            {
                                selectedParentTrxLines.AddRange(productLines);
                            }
                        }
                    }
                }
                else
                {
                    // Without a booking line there is nothing to look up, so message 2169 is
                    // logged and null is returned.
                    log.Info(MessageContainerList.GetMessage(Utilities.ExecutionContext, 2169));
                }
            }
            log.LogMethodExit(selectedParentTrxLines);
            return selectedParentTrxLines;
        }
        /// <summary>
        /// Gets the transaction lines for Reservation event product for cancelled reservation
        /// </summary>
        /// <param name="packageProducts">Boolean to get package products</param>
        /// <returns>Transaction Line list</returns>
        private List<TransactionLine> GetPurchasedProductsForCancelledReservation(bool packageProducts)
        {
            log.LogMethodEntry();
            // Same flow as GetPurchasedProductsForReservation, but the booking line comes from the
            // cancelled-transaction lookup and is passed down so its parent's cancel time can
            // locate lines that were cancelled with it.
            List<TransactionLine> selectedParentTrxLines = null;
            if (TrxLines != null)
            {
                TransactionLine bookingProductTrxLine = GetBookingProductTransactionLineForCancellTrx();
                if (bookingProductTrxLine != null)
                {
                    ComboProductList comboProductList = new ComboProductList(Utilities.ExecutionContext);
                    List<KeyValuePair<ComboProductDTO.SearchByParameters, string>> searchParameters = new List<KeyValuePair<ComboProductDTO.SearchByParameters, string>>();
                    searchParameters.Add(new KeyValuePair<ComboProductDTO.SearchByParameters, string>(ComboProductDTO.SearchByParameters.PRODUCT_ID, bookingProductTrxLine.ProductID.ToString()));
                    searchParameters.Add(new KeyValuePair<ComboProductDTO.SearchByParameters, string>(ComboProductDTO.SearchByParameters.SITE_ID, Utilities.ExecutionContext.GetSiteId().ToString()));
                    searchParameters.Add(new KeyValuePair<ComboProductDTO.SearchByParameters, string>(ComboProductDTO.SearchByParameters.ADDITIONAL_PRODUCT, packageProducts ? "0" : "1"));
                    List<ComboProductDTO> comboProductDTOList = comboProductList.GetComboProductDTOList(searchParameters);
                    if (comboProductDTOList != null && comboProductDTOList.Count > 0)
                    {
                        selectedParentTrxLines = new List<TransactionLine>();
                        foreach (ComboProductDTO comboProductDTO in comboProductDTOList)
                        {
                            // The booking line is passed down so the fallback can read its
                            // parent's cancel time when no live lines exist for this child.
                            List<TransactionLine> productLines = GetReservationProductTransactionLinesForCancelledTrx(comboProductDTO.ChildProductId, comboProductDTO.ComboProductId, bookingProductTrxLine);
                            if (productLines != null && productLines.Count > 0)
                            {
                                selectedParentTrxLines.AddRange(productLines);
                            }
                        }
                    }
                }
                else
                {
                    // As in the live path, a missing booking line logs message 2169 and yields
                    // null.
                    log.Info(MessageContainerList.GetMessage(Utilities.ExecutionContext, 2169));
                }
            }
            log.LogMethodExit(selectedParentTrxLines);
            return selectedParentTrxLines;

        }
        /// <summary>
        /// Retrives the Reservation transaction line for event reservation
        /// </summary>
        /// <param name="productId">productId</param>
        /// <param name="comboProductId">comboProductId</param>
        /// <returns>List of transaction lines. The childline details will be loaded to parent line</returns>
        internal List<TransactionLine> GetReservationProductTransactionLines(int productId, int comboProductId)
        {
            log.LogMethodEntry(productId, comboProductId);
            List<TransactionLine> transactionLines = null;
            try
            {
                if (TrxLines != null)
                {

                    // Only valid, non-cancelled parents of this product under this combo row are
                    // taken; LoadTrxLineDetails then places each parent's descendants directly
                    // after it.
                    List<TransactionLine> selectedParentTrxLines = TrxLines.Where(tl => tl.ProductID == productId && tl.ComboproductId == comboProductId && tl.LineValid && !tl.CancelledLine).ToList();
                    if (selectedParentTrxLines != null && selectedParentTrxLines.Count > 0)
                    {
                        bool isCancelledLine = false;
                        transactionLines = LoadTrxLineDetails(selectedParentTrxLines, isCancelledLine);
                    }
                }
                log.LogMethodExit(transactionLines);
                // Returns null, not an empty list, when no parent line matches.
                return transactionLines;
            }
            catch (Exception exp)
            {
                log.Error(exp);
                log.LogMethodExit(exp.Message);
                // Exceptions are logged and rethrown unchanged, so callers see the original error.
                throw;
            }

        }

        /// <summary>
        /// Retrives the Reservation transaction lines of cancelled transaction for event reservation
        /// </summary>
        /// <param name="productId">productId</param>
        /// <param name="comboProductId">comboProductId</param>
        /// <param name="bookingProductTrxLine">bookingProductTrxLine</param>
        /// <returns>List of transaction lines. The childline details will be loaded to parent line</returns>
        internal List<TransactionLine> GetReservationProductTransactionLinesForCancelledTrx(int productId, int comboProductId, TransactionLine bookingProductTrxLine)
        {
            log.LogMethodEntry(productId, comboProductId, bookingProductTrxLine);
            List<TransactionLine> transactionLines = null;
            try
            {
                if (TrxLines != null)
                {
                    // First tries the live lines exactly as GetReservationProductTransactionLines
                    // does; the cancelled fallback below runs only when none are found.
                    List<TransactionLine> selectedParentTrxLines = TrxLines.Where(tl => tl.ProductID == productId && tl.ComboproductId == comboProductId && tl.LineValid && !tl.CancelledLine).ToList();
                    if (selectedParentTrxLines != null && selectedParentTrxLines.Count > 0)
                    {
                        bool isCancelledLine = false;
                        transactionLines = LoadTrxLineDetails(selectedParentTrxLines, isCancelledLine);
                    }
                    //if the transaction lines doesn't exist with isCancelledline as false then will try to retrieve it back with isCancelledline as true
                    else
                    {
                        // The reference cancel time is taken from the booking line's parent. If
                        // that parent or its DTO is missing, or it has no cancel time, the
                        // fallback is skipped and null is returned.
                        DateTime? cancelledTime = (bookingProductTrxLine.ParentLine == null || bookingProductTrxLine.ParentLine.TransactionLineDTO == null) ? null : bookingProductTrxLine.ParentLine.TransactionLineDTO.CancelledTime;

                        if (cancelledTime != null)
                        {
                            // Matches cancelled lines of this product and combo row whose cancel
                            // time is no earlier than one minute before the reference. For a
                            // parent cancelled at 10:00:30, a line cancelled at 09:59:30 or later
                            // qualifies; LineValid is not checked at this level.
                            selectedParentTrxLines = TrxLines.Where(tl => tl.ProductID == productId
                                                        && tl.ComboproductId == comboProductId
                                                        && tl.TransactionLineDTO != null
                                                        && tl.TransactionLineDTO.CancelledTime >= cancelledTime.Value.AddMinutes(-1)
                                                        && tl.CancelledLine).ToList();
                            if (selectedParentTrxLines != null && selectedParentTrxLines.Count > 0)
                            {
                                // The exact reference time, without the one-minute margin, is what
                                // filters the children of these lines.
                                transactionLines = LoadTrxLineDetailsForCancelledTrx(selectedParentTrxLines, cancelledTime.Value);
                            }
                        }
                    }
                }
                log.LogMethodExit(transactionLines);
                return transactionLines;
            }
            catch (Exception exp)
            {
                log.Error(exp);
                log.LogMethodExit(exp.Message);
                throw;
            }
        }

        /// <summary>
        /// Load transaction line details
        /// </summary>
        /// <param name="selectedParentTrxLines">selectedParentTrxLines</param>
        /// <param name="isCancelledLine">isCancelledLine</param>
        /// <returns>List of Transaction lines</returns>
        private List<TransactionLine> LoadTrxLineDetails(List<TransactionLine> selectedParentTrxLines, bool isCancelledLine = false)
        {
            // Builds a depth-first list in which each parent is followed by all its qualifying
            // descendants before the next parent. Parents A and B, with A having child A1 and A1
            // having child A1a, give A, A1, A1a, B. Children must be valid and have CancelledLine
            // equal to isCancelledLine, but the parents passed in are added without that check. An
            // empty input gives an empty list, never null.
            log.LogMethodEntry(isCancelledLine);
            List<TransactionLine> transactionLines = new List<TransactionLine>();
            if (selectedParentTrxLines != null)
            {
                foreach (TransactionLine parentTrxLine in selectedParentTrxLines)
                {
                    transactionLines.Add(parentTrxLine);
                    // Children are found by reference to the parent line object, and the whole of
                    // TrxLines is scanned again at each level.
                    List<TransactionLine> selectedChildTrxLines = TrxLines.Where(tl => tl.ParentLine == parentTrxLine && tl.LineValid && tl.CancelledLine == isCancelledLine).ToList();
                    if (selectedChildTrxLines != null && selectedChildTrxLines.Count > 0)
                    {
                        // Recursion stops at lines that have no qualifying children.
                        List<TransactionLine> childTransactionLines = LoadTrxLineDetails(selectedChildTrxLines, isCancelledLine);
                        if (childTransactionLines != null)
                            transactionLines.AddRange(childTransactionLines);
                    }
                }
            }
            log.LogMethodExit(transactionLines);
            return transactionLines;
        }
        /// <summary>
        /// Load Transaction line details for cancelled transaction
        /// </summary>
        /// <param name="selectedParentTrxLines">selectedParentTrxLines</param>
        /// <param name="cancelledTime">cancelledTime</param>
        /// <returns>List of Transaction lines</returns>
        private List<TransactionLine> LoadTrxLineDetailsForCancelledTrx(List<TransactionLine> selectedParentTrxLines, DateTime cancelledTime)
        {
            // Used for cancelled parents. Direct children are picked by cancel time alone, no
            // earlier than cancelledTime, with no one-minute margin and no LineValid or
            // CancelledLine test. Deeper levels then go through LoadTrxLineDetails with
            // isCancelledLine true.
            log.LogMethodEntry(cancelledTime);
            List<TransactionLine> transactionLines = new List<TransactionLine>();
            if (selectedParentTrxLines != null && selectedParentTrxLines.Any())
            {
                foreach (TransactionLine parentTrxLine in selectedParentTrxLines)
                {
                    transactionLines.Add(parentTrxLine);
                    List<TransactionLine> selectedChildTrxLines = TrxLines.Where(tl => tl.ParentLine == parentTrxLine && tl.TransactionLineDTO != null && tl.TransactionLineDTO.CancelledTime >= cancelledTime).ToList();
                    if (selectedChildTrxLines != null && selectedChildTrxLines.Count > 0)
                    {
                        // The selected children become parents in LoadTrxLineDetails, so they are
                        // listed unconditionally. Their own descendants, from the grandchildren
                        // down, must be valid and cancelled.
                        bool isCancelledLine = true;
                        List<TransactionLine> childTransactionLines = LoadTrxLineDetails(selectedChildTrxLines, isCancelledLine);
                        if (childTransactionLines != null)
                            transactionLines.AddRange(childTransactionLines);
                    }
                }
            }
            log.LogMethodExit(transactionLines);
            return transactionLines;
        }
        /// <summary>
        /// Adds products to transaction for reservation cancellation
        /// </summary>
        /// <param name="card">reservationCard</param>
        /// <param name="productList">List of product Id and paid amounts</param>
        /// <param name="addCashPayment">Boolean to track cash payment need to be added or not.</param>
        internal void AddReservationCancellationProduct(Card card, List<KeyValuePair<int, double>> productList, bool addCashPayment = true)
        {
            // Does nothing when TrxLines or productList is null, or when productList is empty;
            // each pair is a product id and the amount paid for it.
            log.LogMethodEntry(productList, addCashPayment);
            if (TrxLines != null && productList != null && productList.Count > 0)
            {
                string errorCode = "";
                // Sums the amounts as paid, before any tax adjustment; this total is later
                // compared with the transaction's payments.
                double totalPaymentAmount = 0;

                foreach (KeyValuePair<int, double> productInfo in productList)
                {
                    log.LogVariableState("productInfo.Key", productInfo.Key);
                    log.LogVariableState("productInfo.Value", productInfo.Value);
                    double trxLineAmount = 0;
                    totalPaymentAmount += productInfo.Value;
                    DataRow dr = getProductDetails(productInfo.Key);
                    // When TaxInclusivePrice is "N", the paid value is divided by (1 + tax%/100),
                    // since V - V*(1 - 1/(1+t/100)) reduces to V/(1+t/100). For example, 110 paid
                    // at 10% tax gives a line amount of 100; any other flag value keeps the paid
                    // amount.
                    if (dr["TaxInclusivePrice"].ToString() == "N")
                    {
                        trxLineAmount = productInfo.Value - productInfo.Value * (1 - (1 / (1 + Convert.ToDouble(dr["tax_percentage"]) / 100)));
                    }
                    else
                    {
                        trxLineAmount = productInfo.Value;
                    }
                    log.LogVariableState("lineAmount", trxLineAmount);
                    // Each product is added as one line of quantity 1. A non-zero return stops the
                    // loop and raises a ValidationException carrying the error code; this method
                    // does not remove lines added by earlier iterations.
                    if (createTransactionLine(card, productInfo.Key, trxLineAmount, 1, ref errorCode) != 0)
                    {
                        log.Error(errorCode);
                        log.LogMethodExit(errorCode);
                        throw new Meldavel.Core.Utilities.ValidationException(errorCode);
                    }
                }
                //Clear the discount for the cancel product
                foreach (KeyValuePair<int, double> productInfo in productList)
                {
                    // Clears every valid line of a listed product that carries discounts, not only
                    // the line just created, so an earlier line of the same product also loses its
                    // discounts.
                    List<TransactionLine> transactionLineList = TrxLines.Where(tl => tl.LineValid
                                                                               && tl.ProductID == productInfo.Key
                                                                               && tl.TransactionDiscountsDTOList != null)
                                                                   .ToList();
                    if (transactionLineList != null && transactionLineList.Count > 0)
                    {
                        for (int i = 0; i < transactionLineList.Count; i++)
                        {
                            // IndexOf locates the same line object in TrxLines, and its discount
                            // list is dropped through that position.
                            int lineIndex = TrxLines.IndexOf(transactionLineList[i]);
                            log.LogVariableState("line Index of cancellation line", lineIndex);
                            TrxLines[lineIndex].TransactionDiscountsDTOList = null;//remove the discount from transaction line

                        }
                    }
                }
                //call updateamounts only.
                updateAmounts(false, null, true);
                // Runs after updateAmounts, so the new lines and their cleared discounts are
                // already in place. Only payments exceeding the cancellation total lead to a
                // refund row.
                if (TransactionPaymentsDTOList != null && TransactionPaymentsDTOList.Count > 0)
                {
                    // Payment amounts are summed and converted to double to compare with the
                    // double total of the cancellation amounts.
                    double transactionPaymentAmount = (double)TransactionPaymentsDTOList.Sum(tpDTO => tpDTO.Amount);
                    if (transactionPaymentAmount > totalPaymentAmount)
                    {
                        // The refund is stored as a negative amount: payments of 500 against
                        // cancellation amounts of 200 give -300.
                        double returnAmount = (transactionPaymentAmount - totalPaymentAmount) * -1;
                        log.LogVariableState("returnAmount", returnAmount);
                        // With addCashPayment false, the refund amount is only logged and no
                        // payment row is added.
                        if (addCashPayment)
                        {
                            int cashPaymentModeId = -1;
                            PaymentModeDTO paymentModeDTO = null;
                            PaymentModeList paymentModeList = new PaymentModeList(Utilities.ExecutionContext);
                            List<KeyValuePair<PaymentModeDTO.SearchByParameters, string>> searchParameters = new List<KeyValuePair<PaymentModeDTO.SearchByParameters, string>>();
                            // Looks up payment modes flagged as cash and uses the first one
                            // returned. If the lookup returns null, the payment keeps mode id -1
                            // and has no mode DTO attached.
                            searchParameters.Add(new KeyValuePair<PaymentModeDTO.SearchByParameters, string>(PaymentModeDTO.SearchByParameters.IS_CASH, "Y"));
                            List<PaymentModeDTO> paymentModeDTOList = paymentModeList.GetPaymentModeList(searchParameters);
                            if (paymentModeDTOList != null)
                            {
                                cashPaymentModeId = paymentModeDTOList[0].PaymentModeId;
                                paymentModeDTO = paymentModeDTOList[0];
                            }
                            // Builds a payment for this transaction with the negative refund
                            // amount, the current site, the server time and the current POS
                            // machine, with placeholder values for the remaining fields.
                            TransactionPaymentsDTO transactionPaymentsDTO = new TransactionPaymentsDTO(-1, Trx_id, cashPaymentModeId, returnAmount,
                                      "", "", "", "", "", -1, "", -1, -1, "", "",
                                     false, Utilities.ExecutionContext.GetSiteId(), -1, "",
                                     Utilities.getServerTime(), "", -1, null,
                                      0, -1, Utilities.FennetixEnv.POSMachine, -1, "", null);
                            transactionPaymentsDTO.paymentModeDTO = paymentModeDTO;
                            log.LogVariableState("transactionPaymentsDTO", transactionPaymentsDTO);
                            // The refund is only appended to the in-memory payment list here.
                            TransactionPaymentsDTOList.Add(transactionPaymentsDTO);
                        }
                    }
                }
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Get list of transaction line index
        /// </summary>
        /// <param name="productid">productid</param>
        /// <param name="comboProductId">comboProductId</param>
        /// <returns>List of transaction Line index</returns>

        internal List<int> GetTrxLineIDList(int productid, int comboProductId)
        {
            log.LogMethodEntry(productid, comboProductId);

            // Returns positions in TrxLines, not database line ids: each valid, non-cancelled line
            // of this product and combo row contributes its zero-based index, in list order. The
            // result is empty rather than null when nothing matches.
            List<int> trxLineIdList = new List<int>();
            if (TrxLines != null)
            {
                foreach (TransactionLine existingTrxLine in TrxLines)
                {
                    if (existingTrxLine.ProductID == productid
                        && existingTrxLine.ComboproductId == comboProductId
                        && !existingTrxLine.CancelledLine
                        && existingTrxLine.LineValid)
                    {
                        // IndexOf returns the first position holding this same line object, which
                        // is the position being visited.
                        trxLineIdList.Add(TrxLines.IndexOf(existingTrxLine));
                    }
                }
            }
            log.LogMethodExit(trxLineIdList);
            return trxLineIdList;
        }
        /// <summary>
        /// Get Reservation applied discount info
        /// </summary>
        /// <param name="productId">productId</param>
        /// <param name="comboProductId">comboProductId</param>
        /// <returns>List of Discount Container</returns>
        internal List<DiscountContainerDTO> GetReservationTransactionAppliedDiscountInfo(int productId, int comboProductId)
        {
            log.LogMethodEntry(productId, comboProductId);
            List<DiscountContainerDTO> discountContainerDTOList = null;
            // When both ids are -1, the whole transaction is scanned and only discounts with
            // applicability notfound are collected; otherwise only discounts marked found are
            // taken.
            DiscountApplicability discountApplicability = DiscountApplicability.found;
            if (productId == -1 && comboProductId == -1)
            {
                discountApplicability = DiscountApplicability.notfound;
            }
            HashSet<int> appliedDiscountIdList = new HashSet<int>();
            // A -1 in either id acts as a wildcard for that field. For example, (5, -1) takes
            // every valid line of product 5 under any combo row.
            List<TransactionLine> transactionLineList = TrxLines.Where(tl => tl.LineValid &&
                                                                         (tl.ProductID == productId || productId == -1) &&
                                                                         (tl.ComboproductId == comboProductId || comboProductId == -1)).ToList();
            foreach (TransactionLine transactionLine in transactionLineList)
            {
                if (transactionLine.TransactionDiscountsDTOList != null && transactionLine.TransactionDiscountsDTOList.Any())
                {
                    // The HashSet drops repeated discount ids, so a discount applied to several
                    // lines is reported once.
                    appliedDiscountIdList.UnionWith(transactionLine.TransactionDiscountsDTOList.Where(x => x.Applicability == discountApplicability).Select(x => x.DiscountId));
                }
            }
            if (appliedDiscountIdList != null && appliedDiscountIdList.Any())
            {
                discountContainerDTOList = new List<DiscountContainerDTO>();
                foreach (int discountId in appliedDiscountIdList)
                {
                    // Each id must resolve in the discount container; an unknown id raises
                    // EntityNotFoundException instead of being skipped.
                    DiscountContainerDTO discountContainerDTO = DiscountContainerList.GetDiscountContainerDTOOrDefault(Utilities.ExecutionContext, discountId);
                    if (discountContainerDTO == null)
                    {
                        string message = MessageContainerList.GetMessage(Utilities.ExecutionContext, 2196, "Discount", discountId);
                        log.LogMethodExit(null, "Throwing Exception - " + message);
                        throw new EntityNotFoundException(message);
                    }
                    discountContainerDTOList.Add(discountContainerDTO);
                }
            }
            // Returns null, not an empty list, when no matching discount was applied.
            log.LogMethodExit(discountContainerDTOList);
            return discountContainerDTOList;
        }
        /// <summary>
        /// Applies transaction profile to the given transaction line
        /// </summary>
        /// <param name="transactionProfileId">transactionProfileId</param>
        /// <param name="productId">productId</param>
        /// <param name="comboProductId">comboProductId</param>
        /// <param name="userVerificationId">userVerificationId</param>
        /// <param name="userVerificationName">userVerificationName</param>
        internal void ApplyTransactionProfile(int transactionProfileId, int productId, int comboProductId, string userVerificationId, string userVerificationName)
        {
            log.LogMethodEntry(transactionProfileId, productId, comboProductId, userVerificationId, userVerificationName);
            try
            {
                if (TrxLines != null)
                {
                    // With both ids set, the profile is applied line by line; with both at -1, it
                    // is applied at header level. Any other combination, such as one id at -1 and
                    // the other set, changes nothing.
                    if (productId > -1 && comboProductId > -1)
                    {
                        // The returned indexes point into TrxLines as it is at this moment.
                        List<int> trxLineIdList = GetTrxLineIDList(productId, comboProductId);
                        if (trxLineIdList != null)
                        {
                            log.LogVariableState("trxLineIdList", trxLineIdList);
                            // Walks the collected indexes from last to first, applying the profile
                            // to each line. When a verifying user id is given, that user's id and
                            // name are stamped on the line.
                            for (int i = trxLineIdList.Count - 1; i >= 0; i--)
                            {
                                int lineIndex = trxLineIdList[i];
                                ApplyProfile(transactionProfileId, TrxLines[lineIndex]);
                                if (!string.IsNullOrEmpty(userVerificationId))
                                {
                                    TrxLines[lineIndex].userVerificationId = userVerificationId;
                                    TrxLines[lineIndex].userVerificationName = userVerificationName;
                                }
                            }
                        }
                    }
                    else if (productId == -1 && comboProductId == -1)
                    {
                        // Runs before the header-level profile is applied; nothing it returns is
                        // used here.
                        CanApplyTrxProfileAtTransactionLevel();
                        //since transaction profile is at header level so need to pass null for transaction line.
                        ApplyProfile(transactionProfileId, null);
                        if (!string.IsNullOrEmpty(userVerificationId))
                        {
                            // At header level, the verifying user is recorded on the first line of
                            // TrxLines.
                            TrxLines[0].userVerificationId = userVerificationId;
                            TrxLines[0].userVerificationName = userVerificationName;
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                // Errors are logged and rethrown unchanged, skipping LogMethodExit on that path.
                log.Error(exp);
                throw;
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Returns the facilityNames for reservation. Lines whose schedules are all cancelled are considered only when the reservation is cancelled
        /// </summary>
        internal string GetReservationFacilities(string reservationStatus)
        {
            log.LogMethodEntry();
            // Stays empty when no schedule line qualifies.
            string facilityNames = string.Empty;
            List<int> facilityMapIdList = new List<int>();
            List<TransactionLine> scheduleTrxLineList = GetScheduleTransactionLines();
            if (scheduleTrxLineList != null && scheduleTrxLineList.Count > 0)
            {
                foreach (TransactionLine transactionLine in scheduleTrxLineList)
                {
                    // A schedule line counts when it is valid, has schedules, and either at least
                    // one schedule is not cancelled or reservationStatus equals the CANCELLED
                    // status name.
                    if (transactionLine.LineValid
                        && (transactionLine.TransactionReservationScheduleDTOList != null && transactionLine.TransactionReservationScheduleDTOList.Any())
                        && (transactionLine.TransactionReservationScheduleDTOList.Exists(trs => trs.Cancelled == false) || reservationStatus == ReservationDTO.ReservationStatus.CANCELLED.ToString()))
                    {
                        // Only the line's current schedule supplies the facility map, even when
                        // the line has several schedules.
                        TransactionReservationScheduleDTO transactionReservationScheduleDTO = transactionLine.GetCurrentTransactionReservationScheduleDTO();
                        int facilityMapId = transactionReservationScheduleDTO.FacilityMapId;
                        // Each facility map id is looked up once, so two lines on the same map add
                        // its names once. Distinct maps are joined by commas in the order their
                        // lines appear.
                        if (!facilityMapIdList.Contains(facilityMapId))
                        {
                            facilityMapIdList.Add(facilityMapId);
                            FacilityMapBL facilityMapBL = new FacilityMapBL(Utilities.ExecutionContext, facilityMapId);
                            if (string.IsNullOrEmpty(facilityNames))
                            {
                                facilityNames = facilityMapBL.GetMappedFacilityNames();
                            }
                            else
                            {
                                facilityNames = facilityNames + "," + facilityMapBL.GetMappedFacilityNames();
                            }
                        }
                    }
                }
            }
            log.LogMethodExit(facilityNames);
            return facilityNames;
        }

        /// <summary>
        ///  Returns Event Quantity based on the Guest Quantity field in the reservation line
        /// </summary>
        internal int GetReservationTransactionGuestQuantity()
        {
            log.LogMethodEntry();
            // Defaults to 1 when there are no valid scheduled lines, no booking line, or the
            // booking line has no parent.
            int quantity = 1;
            if (TrxLines != null)
            {
                // This list only gates the lookup; the quantity itself comes from the booking
                // line's parent.
                List<TransactionLine> transactionLineList = TrxLines.Where(tl => tl.TransactionReservationScheduleDTOList != null && tl.LineValid).ToList();
                if (transactionLineList != null && transactionLineList.Count > 0)
                {
                    TransactionLine bookingProductTrxLine = GetBookingProductTransactionLine();
                    if (bookingProductTrxLine != null)
                    {
                        if (bookingProductTrxLine.ParentLine != null)
                        {
                            // The parent is located by reference in TrxLines, and the
                            // GuestQuantity of its current schedule is returned.
                            int transactionLineIndex = TrxLines.IndexOf(bookingProductTrxLine.ParentLine);
                            TransactionReservationScheduleDTO transactionReservationScheduleDTO = TrxLines[transactionLineIndex].GetCurrentTransactionReservationScheduleDTO();
                            quantity = transactionReservationScheduleDTO.GuestQuantity;
                        }
                    }
                }
            }
            log.LogMethodExit(quantity);
            return quantity;
        }
        /// <summary>
        /// GetAppliedDiscountCouponForReservation
        /// </summary>
        internal DiscountContainerDTO GetAppliedDiscountCouponForReservation()
        {
            log.LogMethodEntry();
            DiscountContainerDTO discountContainerDTO = null;
            // Returns null when there is no discount history.
            if (DiscountApplicationHistoryDTOList != null)
            {
                // Takes the first history entry that has a non-blank coupon number; later coupon
                // entries are ignored.
                DiscountApplicationHistoryDTO couponDiscountApplicationHistoryDTO = DiscountApplicationHistoryDTOList.Where(x => !String.IsNullOrWhiteSpace(x.CouponNumber)).FirstOrDefault();
                if (couponDiscountApplicationHistoryDTO != null)
                {
                    discountContainerDTO = DiscountContainerList.GetDiscountContainerDTO(Utilities.ExecutionContext, couponDiscountApplicationHistoryDTO.DiscountId);
                }
            }
            log.LogMethodExit(discountContainerDTO);
            return discountContainerDTO;
        }
        /// <summary>
        /// Get applied Discount for Reservation
        /// </summary>
        /// <returns>DiscountContainerDTO</returns>
        internal DiscountContainerDTO GetAppliedDiscountForReservation()
        {
            log.LogMethodEntry();
            DiscountContainerDTO discountContainerDTO = null;
            if (DiscountApplicationHistoryDTOList != null)
            {
                // The first history entry without a TransactionLineBL, meaning one not tied to a
                // particular line, decides the result, whether or not it carries a coupon.
                DiscountApplicationHistoryDTO discountApplicationDTO = DiscountApplicationHistoryDTOList.Where(x => x.TransactionLineBL == null).FirstOrDefault();
                if (discountApplicationDTO != null)
                {
                    discountContainerDTO = DiscountContainerList.GetDiscountContainerDTO(Utilities.ExecutionContext, discountApplicationDTO.DiscountId);
                }
            }
            log.LogMethodExit(discountContainerDTO);
            return discountContainerDTO;
        }
        #endregion

        /// <summary>
        /// Marks lines as not yet receipt-printed when they are valid, flagged for KOT, already
        /// receipt-printed, have no KOT print count above zero, and whose product
        /// POSPrinterListBL.EligibleForKOTPrint accepts for the given printer list. Other lines
        /// keep their flag.
        /// </summary>
        public void ResetReceiptPrintFlagForKOTItemsToBePrinted(List<POSPrinterDTO> posPrintersDTOList)
        {
            log.LogMethodEntry(posPrintersDTOList);
            if (TrxLines != null && TrxLines.Count > 0)
            {
                foreach (TransactionLine transactionLine in TrxLines)
                {
                    // KOTPrintCount holds a database value, so DBNull and a value converting to 0
                    // both count as not yet KOT-printed.
                    if (transactionLine.LineValid
                          && transactionLine.PrintKOT
                          && transactionLine.ReceiptPrinted
                          && (transactionLine.KOTPrintCount == DBNull.Value || (transactionLine.KOTPrintCount != DBNull.Value && Convert.ToInt32(transactionLine.KOTPrintCount) == 0))
                          && POSPrinterListBL.EligibleForKOTPrint(transactionLine.ProductID, posPrintersDTOList))
                    {
                        log.LogVariableState("lineItem before reseting ReceiptPrinted", transactionLine);
                        transactionLine.ReceiptPrinted = false;
                    }
                }
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Rejects a null customer, and any customer for which ValidateCustomer reports errors,
        /// with a ValidationException that carries those errors. Only a customer with no errors
        /// replaces the stored customerDTO.
        /// </summary>
        internal void AddCustomer(CustomerDTO customerDTO)
        {
            log.LogMethodEntry(customerDTO);
            if (customerDTO == null)
            {
                throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, "Customer details are missing"));
            }

            List<ValidationError> validationErrors = ValidateCustomer(customerDTO);
            if (validationErrors != null && validationErrors.Count > 0)
            {
                throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, 2157), validationErrors);
            }
            this.customerDTO = customerDTO;
            log.LogMethodExit();
        }

        /// <summary>
        /// A null card, or one whose card_id is -1, is rejected with a ValidationException; any
        /// other card replaces the current primary card.
        /// </summary>
        internal void SetPrimaryCard(Card card)
        {
            log.LogMethodEntry(card);
            if (card == null ||
                card.card_id == -1)
            {
                throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, "Card details are missing"));
            }
            PrimaryCard = card;
            log.LogMethodExit();
        }
        /// <summary>
        /// Clears the primary card if one is set; calling it with none set just logs.
        /// </summary>
        internal void ResetPrimaryCard()
        {
            log.LogMethodEntry();
            log.LogVariableState("this.PrimaryCard", PrimaryCard);
            if (PrimaryCard != null)
            {
                PrimaryCard = null;
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// lineId is 1-based, so lineId 3 writes TrxLines[2], and the guard requires at least 3
        /// lines. The given values overwrite the line's credits, courtesy, bonus, tickets and
        /// loyalty points rather than adding to them, and a lineId beyond the list is ignored.
        /// </summary>
        public void UpdateTransactionLine(int lineId, double credits, double courtesy, double bonus, int tickets,double loyaltyPoints)
        {
            log.LogMethodEntry(lineId, credits, courtesy, bonus, tickets, loyaltyPoints);
            if (TrxLines != null && TrxLines.Count >= lineId)
            {
                int index = lineId - 1;
                TrxLines[index].Credits = credits;
                TrxLines[index].Courtesy = courtesy;
                TrxLines[index].Bonus = bonus;
                TrxLines[index].Tickets = tickets;
                TrxLines[index].LoyaltyPoints = loyaltyPoints;
            }
            log.LogMethodExit();
        }
    }
}
