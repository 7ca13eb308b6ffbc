/*
 * Keeps auto-applied service charge and gratuity amounts on an in-memory transaction, and also
 * pulls an email address out of the encrypted customer identifier. Each charge is a percentage of
 * the net amount (line amount minus tax minus discounts) of eligible product lines, and is held as
 * one line of a system product whose type code is SERVICECHARGE or GRATUITY. SetServiceCharges and
 * SetAutoGratuityAmount recompute the charge, then create the line or reprice the latest active
 * one; they do nothing once a line of that type has been cancelled. ApplyServiceCharges and
 * ApplyAutoGratuityAmount add the line on request and throw when one already exists or the checks
 * fail. The Cancel methods remove the active line, and lookups for cancelled lines in the saved
 * transaction are cached per product type in dbHasCancelledLineForProductType.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using Meldavel.Core.GenericUtilities;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Customer;
using Meldavel.Fennetix.Device;
using Meldavel.Fennetix.DiscountCoupons;
using Meldavel.Fennetix.DiscountsList;
using Meldavel.Fennetix.Game;
using Meldavel.Fennetix.Languages;
using Meldavel.Fennetix.Printer;
using Meldavel.Fennetix.Product;
using Meldavel.Fennetix.Site;
using Meldavel.Fennetix.User;
using Meldavel.Fennetix.Tags;
using Meldavel.Fennetix.Promotions;
using Meldavel.Fennetix.TransactionPayments;
using Meldavel.Fennetix.DeliveryIntegration;
using Meldavel.Fennetix.Lockers;
using Meldavel.Fennetix.Waiver;
using Meldavel.Fennetix.Waiver.Utilities;
using System.Data;
using Meldavel.Fennetix.Communication;

namespace Meldavel.Fennetix.Transaction
{
    public partial class Transaction
    {
        public string GetEmailIdFromCustomerIdentifier()
        {

            // Decrypts customerIdentifier, splits it on '|' (dropping empty segments) and returns
            // the last segment that matches the email pattern, since the loop never breaks.
            // Returns an empty string when the identifier is null or empty, or when no segment
            // matches.
            log.LogMethodEntry();
            string emailAddress = string.Empty;
            if (!string.IsNullOrEmpty(customerIdentifier))
            {
                string str = Encryption.Decrypt(customerIdentifier);
                string[] splitEncString = str.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < splitEncString.Length; i++)
                {
                    string email = splitEncString[i];
                    if (Regex.IsMatch(email, @"^((([\w]+\.[\w]+)+)|([\w]+))@(([\w]+\.)+)([A-Za-z]{1,9})$"))
                    {
                        emailAddress = email;
                    }
                }
            }
            log.LogVariableState("emailAddress", emailAddress);
            log.LogMethodExit();
            return emailAddress;
        }

        /// <summary>
        /// checks if there are any service charge Line exists in the transaction and update the service charge amount
        /// If no existing Service Charge product found then creates a new service charge product line
        /// </summary>
        /// <param name="sqlTrx"></param>
        public void SetServiceCharges(SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(sqlTrx);
            // Only the Key of the check result is used here, so the refusal reasons are dropped
            // and the method simply does nothing when settings or guest count rule the charge out.
            if (CanProceedWithServiceChargeLineCreation(sqlTrx).Key)
            {
                // FindLast gives the most recently added valid SERVICECHARGE line, and that is the
                // line that gets repriced when one exists.
                TransactionLine lineForServiceCharge = GetActiveLineForType("SERVICECHARGE", sqlTrx);
                if (lineForServiceCharge == null)
                {
                    // The cancelled-line check runs only when no active line exists. A service
                    // charge that was cancelled, either in memory or in the saved transaction, is
                    // therefore never recreated by this automatic path.
                    if (TransactionHasCancelledLineForType("SERVICECHARGE", sqlTrx))
                    {
                        log.LogMethodExit("Found cancelled service charge lines. No action to be taken");
                        return;
                    }
                }
                // The amount can be 0. In that case an existing line is repriced to 0, while a
                // missing line is not created (see
                // CreateOrUpdateGratuityOrServiceChargeProductLine).
                double serviceChargeAmount = ComputeServiceCharges(sqlTrx);
                // The charge is booked against the site's system product of type SERVICECHARGE. If
                // that product is not configured, the method throws message 4498 before any line
                // is touched.
                ProductsContainerDTO productsContainerDTO = ProductsContainerList.GetSystemProductContainerDTO(Utilities.ExecutionContext.GetSiteId(), "SERVICECHARGE");
                if (productsContainerDTO == null)
                {
                    throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, 4498, "SERVICECHARGE"));
                }
                CreateOrUpdateGratuityOrServiceChargeProductLine(sqlTrx, lineForServiceCharge, serviceChargeAmount, productsContainerDTO);

            }
            log.LogMethodExit();
        }

        private KeyValuePair<bool, List<string>> CanProceedWithServiceChargeLineCreation(SqlTransaction sqlTrx)
        {
            // Returns Key true with an empty reason list when the charge may be applied. Otherwise
            // it returns Key false with exactly one localized reason, built by BuildMsgList. The
            // setting is checked first, so the guest-count rule is only evaluated when auto-apply
            // is on.
            log.LogMethodEntry(sqlTrx);
            KeyValuePair<bool, List<string>> returnValue = new KeyValuePair<bool, List<string>>(true, new List<string>());
            //If service charge setting is disabled then return false
            bool autoApplyServiceCharge = FennetixDefaultContainerList.GetFennetixDefault<bool>(Utilities.ExecutionContext, "AUTO_APPLY_SERVICE_CHARGE");
            if (!autoApplyServiceCharge)
            {
                string msg = MessageContainerList.GetMessage(Utilities.ExecutionContext, 4499);
                returnValue = BuildMsgList(msg);
                log.LogMethodExit("false - AUTO_APPLY_SERVICE_CHARGE is set as No");
                return returnValue;
            }
            bool isReservationTransation = IsReservationTransaction(sqlTrx);
            log.LogVariableState("isReservationTransation", isReservationTransation);
            // A minimum of 0 (the default) turns the guest-count rule off, because the comparison
            // further down requires minGuestQty > 0.
            int minGuestQty = FennetixDefaultContainerList.GetFennetixDefault<int>(Utilities.ExecutionContext, "MINIMUM_GUEST_QTY_FOR_SERVICE_CHARGE", 0);
            // With no order, no order header, or a recorded guest count of 0, the transaction
            // counts as one guest.
            int trxGuestQty = (Order != null && Order.OrderHeaderDTO != null) ? (Order.OrderHeaderDTO.GuestCount == 0 ? 1 : Order.OrderHeaderDTO.GuestCount) : 1;
            // Reservation transactions swap in both a separate minimum setting and a guest count
            // taken from the reservation, replacing the order-based count computed above.
            if (isReservationTransation)
            {
                minGuestQty = FennetixDefaultContainerList.GetFennetixDefault<int>(Utilities.ExecutionContext, "MINIMUM_GUEST_QTY_FOR_RESERVATION_SERVICE_CHARGE", 0);
                trxGuestQty = GetReservationTransactionGuestQuantity();
            }
            log.LogVariableState("minGuestQty", minGuestQty);
            log.LogVariableState("trxGuestQty", trxGuestQty);
            // Example: with a minimum of 6 and an order of 4 guests, 4 < 6, so the result is false
            // with message 4500(4, 6). With 6 guests the check passes.
            if (minGuestQty > 0 && trxGuestQty < minGuestQty)
            {
                string msg = MessageContainerList.GetMessage(Utilities.ExecutionContext, 4500, trxGuestQty, minGuestQty);
                returnValue = BuildMsgList(msg);
                log.LogMethodExit("false - Order guest count is less than minimum guest quantity then do nothing");
                return returnValue;
            }
            log.LogMethodExit(true);
            return returnValue;
        }

        private KeyValuePair<bool, List<string>> BuildMsgList(string msg)
        {
            // Wraps one message into the "refused" shape shared by both CanProceed checks: Key
            // false and a list holding just that message.
            log.LogMethodEntry(msg);
            KeyValuePair<bool, List<string>> returnValue;
            List<string> reasons = new List<string>();
            reasons.Add(msg);
            returnValue = new KeyValuePair<bool, List<string>>(false, reasons);
            log.LogMethodExit();
            return returnValue;
        }

        /// <summary>
        /// Get the transaction line which is active for the given product type
        /// </summary>
        /// <param name="productTypeValue"></param>
        /// <param name="sqlTrx"></param>
        /// <returns></returns>
        public TransactionLine GetActiveLineForType(string productTypeValue, SqlTransaction sqlTrx)
        {
            // Returns the last valid line in TrxLines whose ProductTypeCode equals
            // productTypeValue, or null when there is none or TrxLines is null or empty. Only
            // in-memory lines are searched.
            log.LogMethodEntry(productTypeValue, sqlTrx);
            TransactionLine lineForProductType = null;
            if (TrxLines != null && TrxLines.Any())
            {
                lineForProductType = TrxLines.FindLast(tl => tl.LineValid == true && tl.ProductTypeCode == productTypeValue);
            }
            log.LogVariableState("service charge Line", lineForProductType);
            log.LogMethodExit();
            return lineForProductType;
        }

        private bool TransactionHasCancelledLineForType(string productTypeValue, SqlTransaction sqlTrx)
        {
            // Returns false whenever an active line of the type exists, and also when TrxLines is
            // null or empty (in that case the database is not queried). Otherwise it returns true
            // if an invalid line of the type is in memory, and falls back to the database check
            // only when none is.
            log.LogMethodEntry(productTypeValue, sqlTrx);
            bool hasCancelledLineForProductType = false;
            if (TrxLines != null && TrxLines.Any())
            {
                TransactionLine lineForProductType = TrxLines.FindLast(tl => tl.LineValid == true && tl.ProductTypeCode == productTypeValue);
                if (lineForProductType != null)
                {
                    hasCancelledLineForProductType = false;
                }
                else
                {
                    // The in-memory search for invalid lines comes first, so the database is only
                    // queried when memory shows no cancelled line of this type.
                    if (lineForProductType == null && TrxLines.Exists(tl => tl.LineValid == false && tl.ProductTypeCode == productTypeValue))
                    {
                        hasCancelledLineForProductType = true;
                    }
                    if (hasCancelledLineForProductType == false)
                    {
                        hasCancelledLineForProductType = DoDBCheckForCancelledLineForProductType(productTypeValue, sqlTrx);
                    }
                }
            }
            log.LogVariableState("hasCancelledServiceChargeLine", hasCancelledLineForProductType);
            log.LogMethodExit();
            return hasCancelledLineForProductType;
        }

        private bool DoDBCheckForCancelledLineForProductType(string productTypeValue, SqlTransaction sqlTrx)
        {
            // Unsaved transactions (Trx_id of 0 or less) always yield false, because no stored
            // lines can exist for them.
            log.LogMethodEntry();
            bool returnValue = false;
            if (Trx_id > 0)
            {
                // The first query result for each product type is stored in
                // dbHasCancelledLineForProductType. Later calls for that type return the stored
                // value without hitting the database again, even if stored lines change in the
                // meantime.
                if (dbHasCancelledLineForProductType.ContainsKey(productTypeValue))
                {
                    returnValue = dbHasCancelledLineForProductType[productTypeValue];
                }
                else
                {
                    List<SqlParameter> parameters = new List<SqlParameter>();
                    // Joins lines to products and product types. It returns 1 when any line of
                    // this transaction with a non-null CancelledTime belongs to the given product
                    // type, and ISNULL turns "no row" into 0. Convert.ToBoolean then maps these to
                    // true and false.
                    string query = @"SELECT ISNULL((SELECT top 1 1 
                                                       FROM trx_lines tl, products p, product_type pt 
                                                      WHERE tl.TrxId = @trxId 
                                                        AND tl.CancelledTime is not null
                                                        AND tl.product_id = p.product_id 
                                                        AND p.product_type_id = pt.product_type_id 
                                                        AND pt.Product_Type = @productType), 0) ";
                    parameters.Add(new SqlParameter("@productType", productTypeValue));
                    parameters.Add(new SqlParameter("@trxId", Trx_id));
                    bool hasCancelledLineForProductType = Convert.ToBoolean(Utilities.executeScalar(query, sqlTrx, parameters.ToArray()));
                    dbHasCancelledLineForProductType.Add(productTypeValue, hasCancelledLineForProductType);
                    returnValue = dbHasCancelledLineForProductType[productTypeValue];
                }
            }

            log.LogMethodExit(returnValue);
            return returnValue;
        }

        private double ComputeServiceCharges(SqlTransaction sqlTrx)
        {
            // Sums, over each distinct product that has valid, uncancelled lines and has
            // ServiceChargeIsApplicable set, the product's percentage of its lines' net amounts.
            // Example: a product at 10% with two lines. Line one has LineAmount 110, tax 10 and
            // discount 20, giving 80. Line two has LineAmount 55, tax 5 and discount 60, giving
            // -10, which is clamped to 0. The result is 80 × 10 / 100 = 8. Returns 0 when there
            // are no lines or no eligible products.
            log.LogMethodEntry(sqlTrx);
            double totalServiceChargeAmount = 0;
            if (TrxLines != null && TrxLines.Any())
            {
                List<TransactionLine> linesForServiceCharge = TrxLines.Where(tl => tl.LineValid == true && tl.CancelledLine == false).ToList();
                if (linesForServiceCharge != null && linesForServiceCharge.Any())
                {
                    // Distinct product IDs ensure each product's lines are gathered and charged
                    // only once, however many lines it has.
                    List<int> productIdList = linesForServiceCharge.Select(tl => tl.ProductID).Distinct().ToList();
                    if (productIdList != null && productIdList.Any())
                    {
                        List<ProductsContainerDTO> prodForServiceChargeList = new List<ProductsContainerDTO>();
                        for (int i = 0; i < productIdList.Count; i++)
                        {
                            ProductsContainerDTO productsContainerDTO = ProductsContainerList.GetProductsContainerDTO(Utilities.ExecutionContext, productIdList[i]);
                            if (productsContainerDTO != null && productsContainerDTO.ServiceChargeIsApplicable)
                            {
                                prodForServiceChargeList.Add(productsContainerDTO);
                            }
                        }
                        if (prodForServiceChargeList != null && prodForServiceChargeList.Any())
                        {
                            // The site-wide SERVICE_CHARGE_PERCENTAGE (default 0) applies only to
                            // eligible products whose own ServiceChargePercentage is null.
                            double defaultServiceChargePercentage = FennetixDefaultContainerList.GetFennetixDefault<double>(Utilities.ExecutionContext, "SERVICE_CHARGE_PERCENTAGE", 0);
                            for (int i = 0; i < prodForServiceChargeList.Count; i++)
                            {
                                List<TransactionLine> linesForChargeList = TrxLines.Where(tl => tl.LineValid == true && tl.CancelledLine == false && prodForServiceChargeList[i].ProductId == tl.ProductID).ToList();
                                if (linesForChargeList != null && linesForChargeList.Any())
                                {
                                    double serviceChargeAmountForPrd = 0;
                                    double amountSumForCharge = 0;
                                    double serviceChargePercentageForProduct = prodForServiceChargeList[i].ServiceChargePercentage != null ? (double)prodForServiceChargeList[i].ServiceChargePercentage : defaultServiceChargePercentage;
                                    for (int k = 0; k < linesForChargeList.Count; k++)
                                    {
                                        // Each line is wrapped in a one-element list so the
                                        // list-based discount helper returns that line's discounts
                                        // alone.
                                        List<TransactionLine> currentLine = new List<TransactionLine>();
                                        currentLine.Add(linesForChargeList[k]);
                                        double discountAmountSumForCharge = GetLineDisountAmountSum(currentLine);
                                        // LineAmount includes tax (see MatchAndUpdateLineAmounts),
                                        // so subtracting tax_amount and discounts leaves the
                                        // pre-tax net. A negative net, from discounts larger than
                                        // the line, contributes 0 instead of reducing the charge
                                        // from other lines.
                                        double amountForCharge = linesForChargeList[k].LineAmount - linesForChargeList[k].tax_amount - discountAmountSumForCharge;
                                        amountSumForCharge += amountForCharge > 0 ? amountForCharge : 0;
                                    }
                                    // The percentage is stored as a whole number, so 12.5 means
                                    // 12.5% and is divided by 100 here.
                                    serviceChargeAmountForPrd = amountSumForCharge * (serviceChargePercentageForProduct / 100);
                                    log.LogVariableState("serviceChargeAmountForProduct", serviceChargeAmountForPrd);
                                    totalServiceChargeAmount += serviceChargeAmountForPrd;
                                }
                            }
                        }
                    }
                }
            }
            log.LogVariableState("service charge amount", totalServiceChargeAmount);
            log.LogMethodExit();
            return totalServiceChargeAmount;
        }

        private double GetLineDisountAmountSum(List<TransactionLine> linesForChargeList)
        {
            // Adds up DiscountAmount across every TransactionDiscountsDTO attached to the given
            // lines. Lines without discounts add nothing, and a null list gives 0.
            log.LogMethodEntry(linesForChargeList);
            double discountAmountSum = 0;
            if (linesForChargeList != null)
            {
                for (int i = 0; i < linesForChargeList.Count; i++)
                {
                    TransactionLine currLine = linesForChargeList[i];
                    if (currLine.TransactionDiscountsDTOList != null && currLine.TransactionDiscountsDTOList.Any())
                    {
                        discountAmountSum += (double)currLine.TransactionDiscountsDTOList.Sum(td => td.DiscountAmount).Value;
                    }
                }
            }
            log.LogMethodExit(discountAmountSum);
            return discountAmountSum;
        }

        /// <summary>
        /// 1. In transaction if service charge product line doesn't exist then creates new service charge product line with the given amount
        /// 2. If service charge product line exists then match the product line amount and if not equal then update the service charge product line with the given amount
        /// </summary>
        /// <param name="sqlTrx"></param>
        /// <param name="trxLine"></param>
        /// <param name="newAmount"></param>
        /// <param name="productDTO"></param>
        private void CreateOrUpdateGratuityOrServiceChargeProductLine(SqlTransaction sqlTrx, TransactionLine trxLine, double newAmount, ProductsContainerDTO productDTO)
        {
            // Reprices an existing line, or creates a new line only for a non-zero amount.
            // Creating a line and changing a line's price are each followed by updateAmounts, so
            // the transaction totals reflect the new charge.
            log.LogMethodEntry(sqlTrx, trxLine, newAmount, productDTO);
            if (trxLine != null)
            {
                trxLine = MatchAndUpdateLineAmounts(trxLine, newAmount, productDTO.TaxInclusivePrice, sqlTrx);
            }
            else
            {
                string errorMsg = string.Empty;
                // A zero amount never creates a line; it is only logged with message 4501. An
                // existing line, on the other hand, is repriced to zero by the branch above rather
                // than removed.
                if (newAmount != 0)
                {
                    // Adds one unit of the system product priced at newAmount. A non-zero result
                    // means creation failed, and errorMsg, filled by reference, becomes the
                    // exception text.
                    int result = createTransactionLine(null, productDTO.ProductId, newAmount, 1, ref errorMsg, null, true, sqlTrx);
                    if (result != 0)
                    {
                        log.Error(errorMsg);
                        throw new ValidationException(errorMsg);
                    }
                    updateAmounts(true, sqlTrx, true);
                }
                else
                {
                    log.Info(MessageContainerList.GetMessage(Utilities.ExecutionContext, 4501, productDTO.ProductName, newAmount));
                }
                
            }
            log.LogMethodExit();
        }

        private TransactionLine MatchAndUpdateLineAmounts(TransactionLine trxLine, double newAmount, string taxInclusiveProductPrice, SqlTransaction sqlTrx)
        {
            // Sets the line's unit price so that the line carries newAmount. When the product
            // price is tax-inclusive ("Y"), newAmount is treated as gross and the tax is backed
            // out. Otherwise newAmount is the net price and tax is added on top. Totals are
            // recomputed only when the price actually changes.
            log.LogMethodEntry(trxLine, newAmount, taxInclusiveProductPrice, sqlTrx);
            log.LogVariableState("Before update:", trxLine);
            // Example: a tax-inclusive amount of 11.5 at 15% tax gives a unit price of 11.5 / 1.15
            // = 10. A non-inclusive 11.5 stays 11.5.
            double newLineUnitAmount = taxInclusiveProductPrice == "Y" ? newAmount / (1 + (trxLine.tax_percentage / 100)) : newAmount;
            // Comparing at four decimals keeps floating-point noise from triggering a reprice and
            // a full amount recalculation on every call.
            if (Math.Round(trxLine.Price, 4) != Math.Round(newLineUnitAmount, 4))
            {
                log.LogVariableState("Amount miss match, update line amount", newLineUnitAmount);
                if (taxInclusiveProductPrice == "Y")
                {
                    trxLine.Price = newAmount / (1 + (trxLine.tax_percentage / 100));
                }
                else
                {
                    trxLine.Price = newAmount;
                }
                // The line amount is rebuilt as price × quantity plus tax. Example: price 10,
                // quantity 1, 15% tax gives tax_amount 1.5 and LineAmount 11.5, so a tax-inclusive
                // charge ends up equal to newAmount.
                trxLine.LineAmount = trxLine.Price * (double)trxLine.quantity;
                trxLine.tax_amount = trxLine.LineAmount * trxLine.tax_percentage / 100;
                trxLine.LineAmount += trxLine.tax_amount;
                updateAmounts(true, sqlTrx, true);
            }
            log.LogVariableState("After update:", trxLine);
            log.LogMethodExit();
            return trxLine;
        }

        /// <summary>
        /// Method checks and set the Gratuity Amount property
        /// </summary>
        public void SetAutoGratuityAmount(SqlTransaction sqlTrx)
        {
            // Same flow as SetServiceCharges, but for GRATUITY lines and the gratuity settings.
            // Here the cancelled-line check comes first; because that check returns false whenever
            // an active line exists, the outcome matches the service-charge order.
            log.LogMethodEntry();
            if (CanProceedWithGratuityLineCreation(sqlTrx).Key)
            {
                if (TransactionHasCancelledLineForType("GRATUITY", sqlTrx))
                {
                    log.LogMethodExit("Found cancelled Gratuity line. No action to be taken");
                    return;
                }

                TransactionLine lineForGratuity = GetActiveLineForType("GRATUITY", sqlTrx);
                // The amount is computed before the system product lookup, so a missing GRATUITY
                // product throws message 4498 only after this calculation has run.
                double gratuityAmount = ComputeGratuityAmount(sqlTrx);
                ProductsContainerDTO productsContainerDTO = ProductsContainerList.GetSystemProductContainerDTO(Utilities.ExecutionContext.GetSiteId(), "GRATUITY");

                if (productsContainerDTO == null)
                {
                    throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, 4498, "GRATUITY"));
                }
                CreateOrUpdateGratuityOrServiceChargeProductLine(sqlTrx, lineForGratuity, gratuityAmount, productsContainerDTO);

            }
            log.LogMethodExit();
        }

        private KeyValuePair<bool, List<string>> CanProceedWithGratuityLineCreation(SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(sqlTrx);
            // Mirrors CanProceedWithServiceChargeLineCreation, using the AUTO_APPLY_GRATUITY and
            // MINIMUM_GUEST_QTY_FOR_GRATUITY / MINIMUM_GUEST_QTY_FOR_RESERVATION_GRATUITY settings
            // and messages 4502 and 4503. A missing order or a guest count of 0 again counts as
            // one guest.
            KeyValuePair<bool, List<string>> returnValue = new KeyValuePair<bool, List<string>>(true, new List<string>());
            //If AUTO_APPLY_GRATUITY setting is disabled then return false
            bool autoApplyGratuity = FennetixDefaultContainerList.GetFennetixDefault<bool>(Utilities.ExecutionContext, "AUTO_APPLY_GRATUITY");
            if (!autoApplyGratuity)
            {
                string msg = MessageContainerList.GetMessage(Utilities.ExecutionContext, 4502);
                returnValue = BuildMsgList(msg);
                log.LogMethodExit("false - AUTO_APPLY_GRATUITY is set as No");
                return returnValue;
            }
            bool isReservationTransation = IsReservationTransaction(sqlTrx);
            log.LogVariableState("isReservationTransation", isReservationTransation);
            int minGuestQty = FennetixDefaultContainerList.GetFennetixDefault<int>(Utilities.ExecutionContext, "MINIMUM_GUEST_QTY_FOR_GRATUITY", 0);
            int trxGuestQty = (Order != null && Order.OrderHeaderDTO != null) ? (Order.OrderHeaderDTO.GuestCount == 0 ? 1 : Order.OrderHeaderDTO.GuestCount) : 1;
            if (isReservationTransation)
            {
                minGuestQty = FennetixDefaultContainerList.GetFennetixDefault<int>(Utilities.ExecutionContext, "MINIMUM_GUEST_QTY_FOR_RESERVATION_GRATUITY", 0);
                trxGuestQty = GetReservationTransactionGuestQuantity();
            }
            log.LogVariableState("minGuestQty", minGuestQty);
            log.LogVariableState("trxGuestQty", trxGuestQty);
            if (minGuestQty > 0 && trxGuestQty < minGuestQty)
            {
                string msg = MessageContainerList.GetMessage(Utilities.ExecutionContext, 4503, trxGuestQty, minGuestQty);
                returnValue = BuildMsgList(msg);
                log.LogMethodExit("false - Order guest count is less than minimum guest quantity then do nothing");
                return returnValue;
            }
            log.LogMethodExit(true);
            return returnValue;
        }

        private double ComputeGratuityAmount(SqlTransaction sqlTrx)
        {
            // Same calculation as ComputeServiceCharges, but filtered on GratuityIsApplicable and
            // using GratuityPercentage, falling back to GRATUITY_AMOUNT_PERCENTAGE. Example: a
            // product at 5% whose lines net to 200 contributes 10.
            log.LogMethodEntry();
            double totalGratuityAmount = 0;
            if (TrxLines != null && TrxLines.Any())
            {
                List<TransactionLine> linesForGratuity = TrxLines.Where(tl => tl.LineValid == true && tl.CancelledLine == false).ToList();
                if (linesForGratuity != null && linesForGratuity.Any())
                {
                    List<int> productIdList = linesForGratuity.Select(tl => tl.ProductID).Distinct().ToList();
                    if (productIdList != null && productIdList.Any())
                    {
                        List<ProductsContainerDTO> prodForGratuityList = new List<ProductsContainerDTO>();
                        for (int i = 0; i < productIdList.Count; i++)
                        {
                            ProductsContainerDTO productsContainerDTO = ProductsContainerList.GetProductsContainerDTO(Utilities.ExecutionContext, productIdList[i]);
                            if (productsContainerDTO != null && productsContainerDTO.GratuityIsApplicable)
                            {
                                prodForGratuityList.Add(productsContainerDTO);
                            }
                        }
                        if (prodForGratuityList != null && prodForGratuityList.Any())
                        {
                            double defaultGratuityPercentage = FennetixDefaultContainerList.GetFennetixDefault<double>(Utilities.ExecutionContext, "GRATUITY_AMOUNT_PERCENTAGE", 0);
                            for (int i = 0; i < prodForGratuityList.Count; i++)
                            {
                                List<TransactionLine> linesForChargeList = TrxLines.Where(tl => tl.LineValid == true && tl.CancelledLine == false && prodForGratuityList[i].ProductId == tl.ProductID).ToList();
                                if (linesForChargeList != null && linesForChargeList.Any())
                                {
                                    double gratuityAmountForPrd = 0;
                                    double serviceChargePercentageForProduct = prodForGratuityList[i].GratuityPercentage != null ? (double)prodForGratuityList[i].GratuityPercentage : defaultGratuityPercentage;
                                    for (int k = 0; k < linesForChargeList.Count; k++)
                                    {
                                        List<TransactionLine> currentLine = new List<TransactionLine>();
                                        currentLine.Add(linesForChargeList[k]);
                                        double discountAmountSumForCharge = GetLineDisountAmountSum(currentLine);
                                        double amountForCharge = linesForChargeList[k].LineAmount - linesForChargeList[k].tax_amount - discountAmountSumForCharge;
                                        // Negative per-line nets are clamped to 0 before they are
                                        // summed, matching the service-charge calculation.
                                        gratuityAmountForPrd += amountForCharge > 0 ? amountForCharge : 0;
                                    }
                                    // Scales the summed net of this product's lines by its
                                    // whole-number percentage, for example 200 × 5 / 100 = 10.
                                    gratuityAmountForPrd *= (double)(serviceChargePercentageForProduct / 100);
                                    log.LogVariableState("gratuityAmountForPrd", gratuityAmountForPrd);
                                    totalGratuityAmount += gratuityAmountForPrd;
                                }
                            }
                        }
                    }
                }
            }
            log.LogVariableState("Gratuity amount", totalGratuityAmount);
            log.LogMethodExit();
            return totalGratuityAmount;
        }

        /// <summary>
        /// Returns total service charge amount
        /// </summary>
        public double GetServiceChargeAmountForTransaction()
        {
            // Reports the LineAmount, which includes tax, of the latest active SERVICECHARGE line,
            // or 0 when there is none. It reads the stored line and does not recompute the charge.
            log.LogMethodEntry();
            double totalServiceChargeAmount = GetActiveLineAmount("SERVICECHARGE");
            log.LogMethodExit(totalServiceChargeAmount);
            return totalServiceChargeAmount;
        }

        /// <summary>
        /// Returns total auto gratuity amount
        /// </summary>
        public double GetGratuityAmountForTransaction()
        {
            log.LogMethodEntry();
            double totalGratuityAmount = GetActiveLineAmount("GRATUITY");
            log.LogMethodExit(totalGratuityAmount);
            return totalGratuityAmount;
        }

        private double GetActiveLineAmount(string productType)
        {
            // A null SqlTransaction is passed because GetActiveLineForType only searches in-memory
            // lines. The result is the tax-inclusive LineAmount, or 0 when no active line of the
            // type exists.
            log.LogMethodEntry();
            double active_line_Amount = 0;
            TransactionLine line = GetActiveLineForType(productType, null);
            if (line != null)
            {
                active_line_Amount = line.LineAmount;
            }
            log.LogMethodExit();
            return active_line_Amount;
        }
        
        /// <summary>
        /// Checks and adds the service charge item to transaction via NFC TAG
        /// </summary>
        /// <param name="sqlTrx"></param>
        public void ApplyServiceCharges(SqlTransaction sqlTrx)
        {
            // Manual counterpart of SetServiceCharges. It throws instead of returning silently:
            // refusal reasons are joined with commas into a ValidationException, and an existing
            // active line raises message 4504. It does not check for cancelled lines, so it can
            // add a charge again after a cancellation.
            log.LogMethodEntry(sqlTrx);
            KeyValuePair<bool, List<string>> result = CanProceedWithServiceChargeLineCreation(sqlTrx);
            if (result.Key)
            {
                TransactionLine lineForServiceCharge = GetActiveLineForType("SERVICECHARGE", sqlTrx);
                if (lineForServiceCharge != null)
                {
                    throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, 4504));
                }
                double serviceChargeAmount = ComputeServiceCharges(sqlTrx);
                ProductsContainerDTO productsContainerDTO = ProductsContainerList.GetSystemProductContainerDTO(Utilities.ExecutionContext.GetSiteId(), "SERVICECHARGE");
                if (productsContainerDTO == null)
                {
                    throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, 4498, "SERVICECHARGE"));
                }
                // The line argument is always null at this point, so this call either creates a
                // new line or, when the computed amount is 0, only logs.
                CreateOrUpdateGratuityOrServiceChargeProductLine(sqlTrx, lineForServiceCharge, serviceChargeAmount, productsContainerDTO);
            }
            else
            {
                // The joined reasons are used when present. The generic "Sorry unexpected error"
                // text is used only when the reason list is null or empty.
                string msg = (result.Value != null && result.Value.Any()) ? string.Join(",", result.Value) : MessageContainerList.GetMessage(Utilities.ExecutionContext, "Sorry unexpected error");
                throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, msg));
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Checks and adds the Auto gratuity item to transaction via NFC TAG
        /// </summary>
        /// <param name="sqlTrx"></param>
        public void ApplyAutoGratuityAmount(SqlTransaction sqlTrx)
        {
            // Gratuity version of ApplyServiceCharges. An existing active GRATUITY line raises
            // message 4505, refusal reasons are thrown joined with commas, and cancelled gratuity
            // lines do not block it.
            log.LogMethodEntry();
            KeyValuePair<bool, List<string>> result = CanProceedWithGratuityLineCreation(sqlTrx);
            if (result.Key)
            {
                TransactionLine lineForGratuity = GetActiveLineForType("GRATUITY", sqlTrx);
                if (lineForGratuity != null)
                {
                    throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, 4505));
                }
                double gratuityAmount = ComputeGratuityAmount(sqlTrx);
                ProductsContainerDTO productsContainerDTO = ProductsContainerList.GetSystemProductContainerDTO(Utilities.ExecutionContext.GetSiteId(), "GRATUITY");
                if (productsContainerDTO == null)
                {
                    throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, 4498, "GRATUITY"));
                }
                CreateOrUpdateGratuityOrServiceChargeProductLine(sqlTrx, lineForGratuity, gratuityAmount, productsContainerDTO);
            }
            else
            {
                string msg = (result.Value != null && result.Value.Any()) ? string.Join(",", result.Value) : MessageContainerList.GetMessage(Utilities.ExecutionContext, "Sorry unexpected error");
                throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, msg));
            }
            log.LogMethodExit();
        }


        public void CancelServiceChargeLine(SqlTransaction sqlTrx)
        {
            // Cancels the latest active SERVICECHARGE line. It throws 4506 when there is none,
            // 4507 when the line cannot be found in TrxLines, and 4508 when cancelTransactionLine
            // reports failure.
            log.LogMethodEntry(sqlTrx);
            try
            {
                TransactionLine lineForServiceCharge = GetActiveLineForType("SERVICECHARGE", sqlTrx);
                if (lineForServiceCharge == null)
                {
                    throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, 4506));

                }
                // cancelTransactionLine works on a position in TrxLines, so the found line is
                // converted to its index first.
                int serviceChargeLineIndex = TrxLines.IndexOf(lineForServiceCharge);
                if (serviceChargeLineIndex == -1)
                {
                    throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, 4507));
                }
                if (!cancelTransactionLine(serviceChargeLineIndex, sqlTrx, true))
                {

                    throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, 4508));
                }
            }
            catch (Exception ex)
            {
                // Every exception, including the method's own ValidationExceptions, is logged and
                // rethrown with "throw;" so the original stack trace is kept.
                log.Error(ex);
                throw;
            }

            log.LogMethodExit();
        }

        public void CancelAutoGratuityLine(SqlTransaction sqlTrx)
        {
            // Gratuity version of CancelServiceChargeLine. It uses messages 4509, 4510 and 4511
            // for a missing line, an index not found, and a failed cancellation.
            log.LogMethodEntry(sqlTrx);
            try
            {
                TransactionLine lineForGratuity = GetActiveLineForType("GRATUITY", sqlTrx);
                if (lineForGratuity == null)
                {
                    throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, 4509));
                }
                int gratuityLineIndex = TrxLines.IndexOf(lineForGratuity);
                if (gratuityLineIndex == -1)
                {
                    throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, 4510));
                }
                if (!cancelTransactionLine(gratuityLineIndex, sqlTrx, true))
                {
                    throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, 4511));
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
                throw;
            }

            log.LogMethodExit();
        }

        internal bool HasAutoGratuityAmount()
        {
            // Returns true whenever any valid GRATUITY line exists in memory, including one whose
            // amount is 0.
            log.LogMethodEntry();
            bool hasAutoGratuityAmount = false;
            TransactionLine gratuityLine = GetActiveLineForType("GRATUITY", null);
            if (gratuityLine != null)
            {
                hasAutoGratuityAmount = true;
            }
            log.LogMethodExit(hasAutoGratuityAmount);
            return hasAutoGratuityAmount;
        }
    }
}
