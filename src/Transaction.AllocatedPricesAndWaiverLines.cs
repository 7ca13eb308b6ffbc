/*
 * Works out per-line allocated prices and amounts from line discounts and combo child setups,
 * copies a printer's override rules onto the transaction, links customers' signed waivers to
 * lines, and builds the booking text blocks for reservation transactions. Everything reads shared
 * transaction state: the TrxLines list, PrimaryCard, the transaction-level customerDTO, and the
 * TrxDate and TransactionDate fields. SetAllocatedPriceAndAmount is the entry point for allocation
 * and sends children of combo parents to SetComboChildAllocatedPriceAndAmount. Both fall back to
 * GetDiscountedLinePrice and GetDiscountedLineAmount. AutomaticWaiverMapping uses
 * GetLineCustomerId to pick a customer for each pending line and then hands each line to
 * MapCustomerWaiversToLine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Customer;
using Meldavel.Fennetix.Discounts;
using Meldavel.Fennetix.Game;
using Meldavel.Fennetix.logging;
using Meldavel.Fennetix.POS;
using Meldavel.Fennetix.Printer;
using Meldavel.Fennetix.Product;
using Meldavel.Fennetix.Site;
using Meldavel.Fennetix.Waiver;
using System.Data.SqlClient;
using Meldavel.Fennetix.Device.PaymentGateway;
using Meldavel.Fennetix.Languages;
using Meldavel.Fennetix.Customer.Accounts;
using System.Threading;
using Meldavel.Fennetix.Inventory;
using Meldavel.Fennetix.DeliveryIntegration;
using Meldavel.Fennetix.Reports;

namespace Meldavel.Fennetix.Transaction
{
    public partial class Transaction
    {
        /// <summary>
        /// Copies the printer's override rules that match the selected rule onto this transaction
        /// as new transaction-level rule records, inside the caller's SQL transaction.
        /// </summary>
        private void SetOverrideOption(POSPrinterDTO posPrinterDTO, POSPrinterOverrideRulesDTO pOSSelectedPrinterOverrideRulesDTO, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(posPrinterDTO, pOSSelectedPrinterOverrideRulesDTO, sqlTrx);
            try
            {
                // Nothing is copied when the selected rule or the printer is null, or when the
                // printer has no rule list.
                if (pOSSelectedPrinterOverrideRulesDTO != null && posPrinterDTO != null &&
                    posPrinterDTO.POSPrinterOverrideRulesDTOList != null)
                {

                    // A rule matches only if it is active and has the same override option id and
                    // printer id as the selected rule. More than one rule can match, and each one
                    // is copied.
                    List<POSPrinterOverrideRulesDTO> popList = posPrinterDTO.POSPrinterOverrideRulesDTOList.Where(ppor => ppor.IsActive == true
                                                                                   && ppor.POSPrinterOverrideOptionId == pOSSelectedPrinterOverrideRulesDTO.POSPrinterOverrideOptionId
                                                                                   && ppor.POSPrinterId == pOSSelectedPrinterOverrideRulesDTO.POSPrinterId).ToList();
                    if (popList != null && popList.Any())
                    {
                        for (int i = 0; i < popList.Count; i++)
                        {
                            POSPrinterOverrideRulesDTO pop = popList[i];
                            // The id of -1 marks a new record tied to the current Trx_id.
                            // Enum.Parse throws an ArgumentException when OptionItemCode names no
                            // POSPrinterOverrideOptionItemCode member, and that exception reaches
                            // the catch below.
                            TrxPOSPrinterOverrideRulesDTO trxPop = new TrxPOSPrinterOverrideRulesDTO(-1, Trx_id, pop.POSPrinterId,
                                                                                                    pop.POSPrinterOverrideRuleId, pop.POSPrinterOverrideOptionId,
                                                                                                    (POSPrinterOverrideOptionItemCode)Enum.Parse(typeof(POSPrinterOverrideOptionItemCode), pop.OptionItemCode), pop.ItemSourceColumnGuid, true, pop.PrinterId);
                            // Passes the same sqlTrx so that every copied rule is saved in the
                            // caller's database transaction.
                            AddTrxPOSPrinterOverrideRulesDTO(trxPop, sqlTrx);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
                // A bare throw rethrows the logged exception with its original stack trace, so the
                // caller sees the failure.
                throw;
            }
            log.LogMethodExit();
        }
        /// <summary>
        /// This method sets the allocatedProductPrice at the time of Getting the Transaction header
        /// </summary>
        /// <param name="i">Transaction line Serial Number</param>
        private void SetAllocatedPriceAndAmount(int i)
        {
            log.LogMethodEntry();
            // Top-level lines and children of non-combo parents take this branch. Children of a
            // COMBO parent take the else branch and get a share of the combo price.
            if (TrxLines[i].ParentLine == null || (TrxLines[i].ParentLine != null && TrxLines[i].ParentLine.ProductTypeCode != "COMBO"))
            {
                ProductsContainerDTO productsContainerDTO = ProductsContainerList.GetProductsContainerDTO(Utilities.ExecutionContext, TrxLines[i].ProductID);
                List<ComboProductContainerDTO> priceList = new List<ComboProductContainerDTO>();
                List<ComboProductContainerDTO> percentageList = new List<ComboProductContainerDTO>();
                // For a COMBO line, the loop stops at the first child entry that has a fixed Price
                // or else an AllocatedPricePercentage. Each list therefore ends up with at most
                // one entry.
                if (TrxLines[i].ProductTypeCode == "COMBO" && productsContainerDTO.ComboProductContainerDTOList != null)
                {
                    foreach (ComboProductContainerDTO comboProduct in productsContainerDTO.ComboProductContainerDTOList)
                    {
                        if ((comboProduct.Price != null))
                        {
                            priceList.Add(comboProduct);
                            break;
                        }
                        else if (comboProduct.AllocatedPricePercentage != null)
                        {
                            percentageList.Add(comboProduct);
                            break;
                        }
                    }
                }
                // The discounted price and amount are written only when no combo child entry
                // carried a price or a percentage. If one did, AllocatedProductPrice and
                // AllocatedProductAmount on this combo line are left as they were.
                if (priceList.Count == 0 && percentageList.Count == 0)
                {
                    TrxLines[i].AllocatedProductPrice = GetDiscountedLinePrice(TrxLines[i]);
                    TrxLines[i].AllocatedProductAmount = GetDiscountedLineAmount(TrxLines[i]);
                }
            }
            else if (TrxLines[i].ParentLine != null && TrxLines[i].ParentLine.ProductTypeCode == "COMBO")
            {
                SetComboChildAllocatedPriceAndAmount(i);
            }
            log.LogMethodExit();
        }
        /// <summary>
        /// This method sets the allocatedProductPrice and the allocated prodouct Amount for the Childs for Combo
        /// </summary>
        /// <param name="i"></param>
        private void SetComboChildAllocatedPriceAndAmount(int i)
        {
            log.LogMethodEntry("TrxLines[" + i + "]");
            // Reads the parent combo's product setup, because the child's share comes from the
            // combo's configuration and not from the child's own product.
            ProductsContainerDTO comboProductsContainerDTO = ProductsContainerList.GetProductsContainerDTO(Utilities.ExecutionContext, TrxLines[i].ParentLine.ProductID);
            // A combo container Price of -1 leads to the child's own discounted price and amount
            // being used instead of a share of the combo.
            if (comboProductsContainerDTO != null && comboProductsContainerDTO.Price == -1)
            {
                TrxLines[i].AllocatedProductPrice = GetDiscountedLinePrice(TrxLines[i]);
                TrxLines[i].AllocatedProductAmount = GetDiscountedLineAmount(TrxLines[i]);
            }
            else if (TrxLines[i].ParentLine.Price != Convert.ToDouble(0) && TrxLines[i].ParentLine.LineAmount != Convert.ToDouble(0))
            {
                // The setup check decides below whether the last child entry takes the remainder
                // of the combo's price or percentage.
                bool isValidSetup = ComboProductList.IsValidComboChildPriceAndPercentageSetup(comboProductsContainerDTO);
                ComboProductContainerDTO comboProductDTO = null;
                if (comboProductsContainerDTO.ComboProductContainerDTOList != null)
                {
                    // Takes the first entry whose child product id equals this line's product.
                    // Failing that, it takes an entry with the same category, but only when the
                    // line has a category id above -1.
                    comboProductDTO = comboProductsContainerDTO.ComboProductContainerDTOList
                                                   .FirstOrDefault(x => x.ChildProductId == TrxLines[i].ProductID || (TrxLines[i].CategoryId > -1 && x.CategoryId == TrxLines[i].CategoryId));
                }
                if (comboProductDTO != null)
                {
                    // A configured quantity of zero or less is treated as 1, so the divisions
                    // below never divide by zero.
                    decimal childQuantity = comboProductDTO.Quantity <= 0 ? 1 : comboProductDTO.Quantity;
                    // This remainder branch runs only when the setup check fails and the matched
                    // entry is the last one in the combo's list. Any other entry uses its own
                    // configured value in the else branch.
                    if (!isValidSetup && comboProductDTO == comboProductsContainerDTO.ComboProductContainerDTOList[comboProductsContainerDTO.ComboProductContainerDTOList.Count - 1])
                    {
                        List<ComboProductContainerDTO> priceList = ComboProductList.GetComboChildPriceList(comboProductsContainerDTO);
                        List<ComboProductContainerDTO> percentageList = ComboProductList.GetComboChildAllocatedPricePercentageList(comboProductsContainerDTO);
                        // Percentage setups are checked before price setups. When any entry
                        // carries a percentage, the price branch is not tried.
                        if (percentageList.Count > 0)
                        {
                            // No share is set when the percentages already reach 100 or more, or
                            // when their sum is negative.
                            decimal percentageTotal = ComboProductList.GetSumOfPercentages(comboProductsContainerDTO);
                            if (percentageTotal >= Convert.ToDecimal(0)
                                && percentageTotal < 100)
                            {
                                // Worked example: other percentages sum to 70 and childQuantity is
                                // 2, so (100 - 70) / 2 = 15. An own percentage of 20 then gives
                                // 35.
                                double allocatedPrice = (double)((Convert.ToDecimal(100) - percentageTotal) / childQuantity);
                                if (comboProductDTO.AllocatedPricePercentage != null)
                                {
                                    allocatedPrice += Convert.ToDouble(comboProductDTO.AllocatedPricePercentage);
                                }
                                SetComboChildTrxLineAllocatedPriceAndAmountForPercentageSetup(allocatedPrice, i);
                            }
                        }
                        else if (priceList.Count > 0)
                        {
                            // No share is set when the configured child prices already reach the
                            // combo price, or when their sum is negative.
                            decimal priceTotal = ComboProductList.GetSumOfPrices(comboProductsContainerDTO);
                            if (priceTotal >= Convert.ToDecimal(0)
                                && priceTotal < comboProductsContainerDTO.Price)
                            {

                                // Worked example: combo price 100, child prices summing to 80,
                                // childQuantity 2, so (100 - 80) / 2 = 10. An own price of 30 then
                                // gives 40.
                                double allocatedPrice = Convert.ToDouble(comboProductsContainerDTO.Price - priceTotal) / Convert.ToDouble(childQuantity);
                                if (comboProductDTO.Price != null)
                                {
                                    allocatedPrice += Convert.ToDouble(comboProductDTO.Price);
                                }
                                SetComboChildTrxLineAllocatedPriceAndAmountForPriceSetup(allocatedPrice, i);
                            }
                        }
                    }
                    else
                    {
                        // A percentage on the entry takes priority over a fixed price. If the
                        // entry has neither, no share is set.
                        if (comboProductDTO.AllocatedPricePercentage != null)
                        {
                            // The configured percentage is spread over the child quantity. For
                            // example, 40 with a quantity of 2 gives 20 per unit.
                            double allocatedPrice = Convert.ToDouble(comboProductDTO.AllocatedPricePercentage / childQuantity);
                            SetComboChildTrxLineAllocatedPriceAndAmountForPercentageSetup(allocatedPrice, i);
                        }
                        else if (comboProductDTO.Price != null)
                        {
                            // The fixed child price is spread the same way. For example, 30 with a
                            // quantity of 3 gives 10 per unit.
                            double allocatedPrice = Convert.ToDouble(comboProductDTO.Price) / Convert.ToDouble(childQuantity);
                            SetComboChildTrxLineAllocatedPriceAndAmountForPriceSetup(allocatedPrice, i);
                        }
                    }
                }
            }
            log.LogMethodExit();
        }
        /// <summary>
        /// Returns the line amount minus the sum of all discount percentages on the line, as a
        /// float. Fixed-amount discounts are ignored here.
        /// </summary>
        private float GetDiscountedLineAmount(TransactionLine trxLine)
        {
            log.LogMethodEntry(trxLine);
            float result = 0;
            decimal discountPercentage = new decimal();
            // With no discounts the amount is returned unchanged.
            decimal discountedAmount = (decimal)trxLine.LineAmount;
            if (trxLine.TransactionDiscountsDTOList != null
                && trxLine.TransactionDiscountsDTOList.Any())
            {
                foreach (TransactionDiscountsDTO transactionDiscountsDTO in trxLine.TransactionDiscountsDTOList)
                {
                    discountPercentage += transactionDiscountsDTO.DiscountPercentage.Value;
                }
                // Worked example: LineAmount 200 with discounts of 10% and 5% gives 200 - 200 * 15
                // / 100 = 170.
                discountedAmount = Convert.ToDecimal(trxLine.LineAmount)
                                    - Convert.ToDecimal(trxLine.LineAmount) * discountPercentage / 100;
            }
            result = (float)discountedAmount;
            log.LogMethodExit(result);
            return result;
        }
        /// <summary>
        /// Returns the unit price after line discounts. Fixed-amount discounts are taken off net of
        /// tax and percentage discounts off the full price.
        /// </summary>
        private double GetDiscountedLinePrice(TransactionLine trxLine)
        {
            log.LogMethodEntry(trxLine);
            decimal allocatedPrice = (decimal)trxLine.Price;
            decimal discountAmount = new decimal();
            decimal discountPercentage = new decimal();
            double result = 0;
            if (trxLine.TransactionDiscountsDTOList != null
                && trxLine.TransactionDiscountsDTOList.Any())
            {
                foreach (TransactionDiscountsDTO transactionDiscountsDTO in trxLine.TransactionDiscountsDTOList)
                {
                    // Only discounts with an id above -1 are counted. Others do not change the
                    // price.
                    if (transactionDiscountsDTO.DiscountId > -1)
                    {
                        DiscountContainerDTO discountedContainerDTO = DiscountContainerList.GetDiscountContainerDTOOrDefault(Utilities.ExecutionContext, transactionDiscountsDTO.DiscountId);
                        // A discount whose setup carries a DiscountAmount adds the line's recorded
                        // amount. Any other discount, including one with no setup found, adds its
                        // percentage instead.
                        if (discountedContainerDTO != null && discountedContainerDTO.DiscountAmount != null)
                        {
                            discountAmount = discountAmount + transactionDiscountsDTO.DiscountAmount.Value;
                        }
                        else
                        {
                            discountPercentage = discountPercentage + transactionDiscountsDTO.DiscountPercentage.Value;
                        }
                    }
                }
                // Fixed amounts are divided by (1 + tax rate) to strip tax before subtracting. At
                // a tax rate of 10%, a fixed amount of 11 becomes 10.
                decimal amount = trxLine.tax_percentage > 0 ? discountAmount / (1 + (decimal)(trxLine.tax_percentage / 100)) : discountAmount;
                // Worked example: Price 100, a 20% discount and a fixed 11 at 10% tax give 100 -
                // 20 - 10 = 70.
                allocatedPrice = Convert.ToDecimal(trxLine.Price)
                                    - Convert.ToDecimal(trxLine.Price) * discountPercentage / 100
                                    - amount;
            }
            result = (double)allocatedPrice;
            log.LogMethodExit(result);
            return result;
        }
        /// <summary>
        /// Sums the discount percentages of every discount on the line. Returns zero when the line
        /// has none.
        /// </summary>
        private decimal GetDiscountPercentage(TransactionLine trxLine)
        {
            log.LogMethodEntry(trxLine);
            decimal discountPercentage = new decimal();
            if (trxLine.TransactionDiscountsDTOList != null
                && trxLine.TransactionDiscountsDTOList.Any())
            {
                foreach (TransactionDiscountsDTO transactionDiscountsDTO in trxLine.TransactionDiscountsDTOList)
                {
                    discountPercentage += transactionDiscountsDTO.DiscountPercentage.Value;
                }
            }
            log.LogMethodExit(discountPercentage);
            return discountPercentage;
        }

        /// <summary>
        /// Links each line still waiting for a waiver to the signed waivers of the customer found
        /// for that line. This runs only when the ENABLE_AUTOMATIC_WAIVER_MAPPING default is on and
        /// a signature is still pending.
        /// </summary>
        public void AutomaticWaiverMapping(SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(sqlTrx);
            // Without a configured value the default is false, so mapping is off.
            bool autoWaiverSigningEnabled = FennetixDefaultContainerList.GetFennetixDefault(Utilities.ExecutionContext, "ENABLE_AUTOMATIC_WAIVER_MAPPING", false);
            if (autoWaiverSigningEnabled)
            {
                if (IsWaiverSignaturePending())
                {
                    // Each pair holds the index of the line in TrxLines as its key and the chosen
                    // customer id as its value.
                    List<KeyValuePair<int, int>> transactionLineIdCustomerIdKeyValuePairList = new List<KeyValuePair<int, int>>();
                    for (int i = 0; i < TrxLines.Count; i++)
                    {
                        TransactionLine trxLine = TrxLines[i];
                        // A line qualifies when it is valid and has at least one active waiver
                        // entry with no customer-signed waiver linked yet (CustomerSignedWaiverId
                        // of -1).
                        if (trxLine.LineValid && trxLine.WaiverSignedDTOList != null && trxLine.WaiverSignedDTOList.Exists(ws => ws.CustomerSignedWaiverId == -1 && ws.IsActive == true))
                        {
                            // Lines for which no customer can be found, with -1 returned, are
                            // skipped.
                            int customerId = GetLineCustomerId(trxLine);
                            if (customerId != -1)
                            {
                                transactionLineIdCustomerIdKeyValuePairList.Add(new KeyValuePair<int, int>(i, customerId));
                            }
                        }
                    }
                    if (transactionLineIdCustomerIdKeyValuePairList != null && transactionLineIdCustomerIdKeyValuePairList.Any())
                    {
                        // Removes repeated customer ids so that each customer is loaded only once,
                        // even when several lines share them.
                        List<int> customerIdList = new List<int>();
                        foreach (KeyValuePair<int, int> item in transactionLineIdCustomerIdKeyValuePairList)
                        {
                            if (!customerIdList.Exists(id => id == item.Value))
                            {
                                customerIdList.Add(item.Value);
                            }
                        }
                        if (customerIdList != null && customerIdList.Any())
                        {
                            CustomerListBL customerListBl = new CustomerListBL(Utilities.ExecutionContext);
                            // Loads profiles and full addresses along with the customers in one
                            // call for the whole id list.
                            List<CustomerDTO> customerDTOList = customerListBl.GetCustomerDTOList(customerIdList, loadProfile: true, loadCompleteCustomerAddresses: true);
                            if (customerDTOList != null && customerDTOList.Any())
                            {
                                foreach (KeyValuePair<int, int> item in transactionLineIdCustomerIdKeyValuePairList)
                                {
                                    // Find gives null for a customer id that is missing from the
                                    // loaded list, and that value is passed on as it is.
                                    CustomerDTO customerDTO = customerDTOList.Find(c => c.Id == item.Value);
                                    MapCustomerWaiversToLine(item.Key, customerDTO);
                                }
                            }
                        }
                    }
                }
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Picks a customer for the line in a fixed order and returns -1 when none is found. The
        /// order is the line's attraction booking cards, the line's own card, the transaction's
        /// primary card, and then the transaction customer.
        /// </summary>
        private int GetLineCustomerId(TransactionLine trxLine)
        {
            log.LogMethodEntry(trxLine);
            int customerId = -1;
            if (trxLine != null
                && trxLine.LineAtb != null
                && trxLine.LineAtb.cardList != null)
            {
                // The first card in the booking's card list with a customer id above -1 wins.
                // Later cards are not checked.
                foreach (Card lineCard in trxLine.LineAtb.cardList)
                {
                    if (lineCard.customer_id > -1)
                    {
                        customerId = lineCard.customer_id;
                        break;
                    }
                }
            }
            // Each later source is tried only while no customer has been found yet.
            if (customerId == -1
                && trxLine != null
                && trxLine.card != null
                && trxLine.card.customer_id > -1)
            {
                customerId = trxLine.card.customer_id;
            }
            if (customerId == -1
                && PrimaryCard != null
                && PrimaryCard.customer_id > -1)
            {
                customerId = PrimaryCard.customer_id;
            }
            // The transaction-level customer is the last resort.
            if (customerId == -1
                && customerDTO != null
                && customerDTO.Id > -1)
            {
                customerId = customerDTO.Id;
            }
            log.LogMethodExit(customerId);
            return customerId;
        }

        /// <summary>
        /// Resolves the date to use for the line at this index in TrxLines.
        /// </summary>
        private DateTime GetTrxDate(int lineId)
        {
            log.LogMethodEntry(lineId);
            DateTime lineScheduleDate = DateTime.MinValue;
            // An index outside TrxLines, or a line without an attraction booking, leaves the
            // schedule date unset. The transaction dates are used instead.
            if (lineId > -1
                && TrxLines != null
                && TrxLines.Count > lineId)
            {
                if (TrxLines[lineId].LineAtb != null
                    && TrxLines[lineId].LineAtb.AttractionBookingDTO != null)
                {
                    lineScheduleDate = TrxLines[lineId].LineAtb.AttractionBookingDTO.ScheduleFromDate;
                }
            }
            log.LogVariableState("lineScheduleDate", lineScheduleDate);
            log.LogVariableState("this.transaction.TrxDate", TrxDate);
            // Fallback order: the booking's schedule start, then TrxDate, then TransactionDate,
            // then the server time. DateTime.MinValue marks a date as unset.
            DateTime transactionDate = lineScheduleDate == DateTime.MinValue ? TrxDate == DateTime.MinValue ?
                                        TransactionDate == DateTime.MinValue ? Utilities.getServerTime() : TransactionDate
                                        : TrxDate : lineScheduleDate;
            log.LogMethodExit(transactionDate);
            return transactionDate;
        }

        /// <summary>
        /// Builds a text block listing the booking package products of a reservation, with quantity
        /// totals and remarks. Returns an empty string for other transactions or when no such lines
        /// exist.
        /// </summary>
        public string GenerateBookingPkgProductContent()
        {
            log.LogMethodEntry();
            string content = "";
            if (IsReservationTransaction())
            {
                List<TransactionLine> purchasedBookingPackageProducts = GetPurchasedBookingPackageProducts();
                if (purchasedBookingPackageProducts != null && purchasedBookingPackageProducts.Count > 0)
                {
                    // Keeps only valid lines that belong to a combo, with a ComboproductId other
                    // than -1.
                    purchasedBookingPackageProducts = purchasedBookingPackageProducts.Where(tl => tl.LineValid && tl.ComboproductId != -1).ToList();
                    if (purchasedBookingPackageProducts != null && purchasedBookingPackageProducts.Count > 0)
                    {
                        // Sorting by name and then by remarks fixes the output order and puts
                        // equal remarks next to each other.
                        purchasedBookingPackageProducts = purchasedBookingPackageProducts.OrderBy(tl => tl.ProductName).ThenBy(tl => tl.Remarks).ToList();
                    }
                }
                if (purchasedBookingPackageProducts != null && purchasedBookingPackageProducts.Count > 0)
                {
                    // Products are listed once each, in the order they first appear after sorting.
                    List<int> purchasedPackageProdIdList = purchasedBookingPackageProducts.Select(tl => tl.ProductID).Distinct().ToList();
                    foreach (int purchasedPkgProductId in purchasedPackageProdIdList)
                    {
                        // Worked example: two lines of one product with quantities 2 and 3 print
                        // as "[Qty.: 5]".
                        decimal prodSum = purchasedBookingPackageProducts.Where(tl => tl.ProductID == purchasedPkgProductId)
                                                  .Sum(tlin => tlin.quantity);

                        // The name comes from the first line of the product.
                        TransactionLine pkgTransLine = purchasedBookingPackageProducts.Find(tl => tl.ProductID == purchasedPkgProductId);
                        content += "\t\t " + pkgTransLine.ProductName + " [Qty.: " + prodSum.ToString() + "]" + Environment.NewLine;
                        string remarks = "";
                        foreach (TransactionLine tl in purchasedBookingPackageProducts.Where(tl => tl.ProductID == purchasedPkgProductId))
                        {
                            // Empty remarks are skipped. A remark is appended, after a space, only
                            // when it differs from the one appended just before, so a run of equal
                            // remarks shows once.
                            if (!string.IsNullOrEmpty(tl.Remarks))
                            {
                                if (remarks != tl.Remarks)
                                {
                                    remarks = tl.Remarks;
                                    content = content + " " + remarks;
                                }
                            }
                        }
                        content += Environment.NewLine;
                    }
                }
            }
            log.LogMethodExit();
            return content;
        }

        /// <summary>
        /// Works like the package block but lists additional products of the reservation. Under
        /// each product it adds one line per distinct unit price.
        /// </summary>
        public string GenerateBookingAdditionalProductContent()
        {
            log.LogMethodEntry();
            string content = "";
            if (IsReservationTransaction())
            {
                List<TransactionLine> purchasedAdditionalProducts = GetPurchasedAdditionalProductsForBooking();
                if (purchasedAdditionalProducts != null && purchasedAdditionalProducts.Count > 0)
                {
                    purchasedAdditionalProducts = purchasedAdditionalProducts.Where(tl => tl.LineValid && tl.ComboproductId != -1).ToList();
                    if (purchasedAdditionalProducts != null && purchasedAdditionalProducts.Count > 0)
                    {
                        purchasedAdditionalProducts = purchasedAdditionalProducts.OrderBy(tl => tl.ProductName).ThenBy(tl => tl.Remarks).ToList();
                    }
                }
                if (purchasedAdditionalProducts != null && purchasedAdditionalProducts.Count > 0)
                {
                    List<int> additionalPurchasedProdIdList = purchasedAdditionalProducts.Select(tl => tl.ProductID).Distinct().ToList();
                    foreach (int purchasedAdditionalProductId in additionalPurchasedProdIdList)
                    {
                        decimal prodSum = purchasedAdditionalProducts.Where(tl => tl.ProductID == purchasedAdditionalProductId)
                                                  .Sum(tlin => tlin.quantity);

                        // Distinct prices let lines of one product that were sold at different
                        // prices each get their own price line.
                        List<double> purchasedProdPriceList = purchasedAdditionalProducts.Where(tl => tl.ProductID == purchasedAdditionalProductId)
                                                  .Select(tl => tl.Price).Distinct().ToList();
                        TransactionLine addtnlPurch = purchasedAdditionalProducts.Find(tl => tl.ProductID == purchasedAdditionalProductId);
                        content += "\t\t " + addtnlPurch.ProductName + " [Qty.: " + prodSum.ToString() + "]" + Environment.NewLine;
                        foreach (double price in purchasedProdPriceList)
                        {
                            decimal price1 = (decimal)price;
                            // Each price line shows the product's total quantity, not the quantity
                            // sold at that price. Prices use the AMOUNT_WITH_CURRENCY_SYMBOL
                            // format.
                            content += "\t " + addtnlPurch.ProductName + " [Price: " + price1.ToString(Utilities.FennetixEnv.AMOUNT_WITH_CURRENCY_SYMBOL) + "] [QTY.:" + prodSum.ToString() + "]" + Environment.NewLine;
                        }
                        string remarks = "";
                        // Remarks follow the same rule as in the package block: non-empty remarks,
                        // each appended only when it differs from the previous one.
                        foreach (TransactionLine tl in purchasedAdditionalProducts.Where(tl => tl.ProductID == purchasedAdditionalProductId))
                        {
                            if (!string.IsNullOrEmpty(tl.Remarks))
                            {
                                if (remarks != tl.Remarks)
                                {
                                    remarks = tl.Remarks;
                                    content = content + " " + remarks;
                                }
                            }
                        }
                        content += Environment.NewLine;
                    }
                }
            }
            log.LogMethodExit();
            return content;
        }

        /// <summary>
        /// Checks whether waiver signing is required for the product
        /// </summary>
        /// <param name="productId">Product Id to be checked</param>
        /// <returns></returns>
        public bool IsWaiverSigningIsRequiredForTheProduct(int productId)
        {
            log.LogMethodEntry(productId, "kioskTransaction");
            // Returns true as soon as a valid line of the product has an active waiver entry with
            // no customer-signed waiver linked.
            bool waiverSigningRequired = false;

            //validate each trx lines products for signed Waivers which have no customer signed waivers yet to be assigned
            if (TrxLines.Exists(t => t.LineValid && t.ProductID == productId
                                                 && t.WaiverSignedDTOList != null && t.WaiverSignedDTOList.Any()
                                                 && t.WaiverSignedDTOList.Exists(tw => tw.IsActive == true && tw.CustomerSignedWaiverId == -1)))
            {
                waiverSigningRequired = true;
            }
            log.LogMethodExit(waiverSigningRequired);
            return waiverSigningRequired;
        }
        /// <summary>
        /// Gets the number of lines that require the waiver signing
        /// </summary>
        /// <param name="productId">product Id</param>
        /// <returns></returns>
        public int GetCountOfParticipantsRequireWiaverSigning(int productId)
        {
            log.LogMethodEntry(productId);
            // The -1 result marks a transaction with no lines at all. A count of 0 means lines
            // exist but none of this product are waiting for a waiver.
            int waiverSignedCount = -1;
            if (TrxLines != null && TrxLines.Any())
            {
                // Counts only valid lines of the product that still have an active waiver entry
                // with CustomerSignedWaiverId -1.
                waiverSignedCount = TrxLines.Count(tl => tl.ProductID == productId
                                                 && (tl.LineValid && tl.WaiverSignedDTOList != null && tl.WaiverSignedDTOList.Any()
                                                                  && tl.WaiverSignedDTOList.Exists(ws => ws.CustomerSignedWaiverId == -1 && ws.IsActive == true)));
            }
            log.LogMethodExit(waiverSignedCount);
            return waiverSignedCount;
        }

        /// <summary>
        /// Gets the transaction date time
        /// </summary>
        public DateTime GetTrxDate()
        {
            log.LogMethodEntry();
            // Fallback order: TrxDate, then TransactionDate, then ServerDateTime.Now. The
            // line-based overload adds a booking schedule date first and uses
            // Utilities.getServerTime as its last resort.
            DateTime transactionDate = TrxDate == DateTime.MinValue ? 
                                       TransactionDate == DateTime.MinValue ? ServerDateTime.Now 
                                       : TransactionDate : TrxDate;
            log.LogMethodExit(transactionDate);
            return transactionDate;
        }
        public List<TransactionLine> WaiverRequiredLines()
        {
            log.LogMethodEntry();
            List<TransactionLine> trxLineList = null;
            // Uses the same pending-waiver test as the product-specific queries but across all
            // products. The result is an empty list when no line is pending.
            trxLineList = TrxLines.Where(tl => tl.LineValid
                                           && tl.WaiverSignedDTOList != null && tl.WaiverSignedDTOList.Any()
                                           && tl.WaiverSignedDTOList.Exists(ws => ws.CustomerSignedWaiverId == -1 && ws.IsActive == true)).ToList();
            log.LogMethodExit(trxLineList);
            return trxLineList;
        }
        /// <summary>
        /// Gets the waiver pending lines of the provided product
        /// </summary>
        /// <param name="productId">product id</param>
        /// <returns></returns>
        public List<TransactionLine> GetWaiverPendingLinesForTheProduct(int productId)
        {
            log.LogMethodEntry();
            // Returns the lines for which IsWaiverSigningIsRequiredForTheProduct would report
            // true, so that method is equivalent to checking this list for any entry.
            List<TransactionLine> trxLineList = TrxLines.Where(t => t.LineValid && t.ProductID == productId
                                                && t.WaiverSignedDTOList != null && t.WaiverSignedDTOList.Any()
                                                && t.WaiverSignedDTOList.Exists(tw => tw.IsActive == true && tw.CustomerSignedWaiverId == -1)).ToList();
            log.LogMethodExit(trxLineList);
            return trxLineList;
        }
        /// <summary>
        /// Check if License entitlement exists for the current line's license type, for the Customer
        /// </summary>
        /// <param name="trxLineEntry"></param>
        /// <param name="selectedCustomerDTO"></param>
        /// <returns></returns>
        public bool ValidateLicenseTypeInWaiver(TransactionLine trxLineEntry, CustomerDTO selectedCustomerDTO)
        {
            log.LogMethodEntry();
            bool entitlementExists = false;

            if (trxLineEntry != null)
            {
                // Entitlement is checked against the transaction's reference date unless the line
                // has an attraction booking.
                DateTime checkDateTime = EntitlementReferenceDate;

                // A booked attraction's schedule start replaces the reference date, so the license
                // must be valid on the day of the visit.
                if (trxLineEntry.LineAtb != null && trxLineEntry.LineAtb.AttractionBookingDTO != null)
                {
                    checkDateTime = trxLineEntry.LineAtb.AttractionBookingDTO.ScheduleFromDate;
                }

                if (!String.IsNullOrEmpty(trxLineEntry.LicenseType))
                {
                    // The line's license type is converted to the credit-plus type string that the
                    // license check expects.
                    String creditPlusType = CreditPlusTypeConverter.ToString(trxLineEntry.LicenseType);

                    if (selectedCustomerDTO != null && selectedCustomerDTO.Id > -1)
                    {
                        // No card is passed, so only the customer is checked. A customer id of -1
                        // or less skips the check and leaves the result false.
                        String completedRemarks = CheckLicenseForCustomerAndCard(null, creditPlusType, checkDateTime, selectedCustomerDTO.Id);
                        // The check returns remarks that explain what is missing. An empty or null
                        // result means the entitlement exists.
                        entitlementExists = string.IsNullOrEmpty(completedRemarks) ? true : false;
                    }
                }
            }
            log.LogMethodExit(entitlementExists);
            return entitlementExists;
        }
    }
}
