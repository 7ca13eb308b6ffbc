/*
 * Handles the promotion, voucher, pricing and cancel steps of a transaction, all working on the
 * shared TrxLines list. ValidatePromotions (for PrimaryCard) and ApplyVoucher (for a voucher card)
 * follow the same order. First, CanRedeemCardCreditPlusConsumptions runs a dry pass to check that
 * the resulting order types form a known group. Next, each qualifying line is repriced and tagged
 * with its CreditPlusConsumptionId and order type. Finally, UpdateOrderTypeGroupId and
 * updateAmounts refresh the group id and totals. getProductDetails prices a single product from a
 * cached row, applying special pricing or a card promotion and then any profile tax exemption.
 * CancelTransactionLine wraps cancelTransactionLine in a database transaction and picks one of
 * several cancel paths by card state.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using Meldavel.Core.Utilities;
using System.Windows.Forms;
using System.IO.Ports;
using Meldavel.Fennetix.Device.Printer;
using Meldavel.Fennetix.User;
using Meldavel.Fennetix.DeviceUtils;
using Meldavel.Fennetix.Product;
using Meldavel.Fennetix.Customer;
using Meldavel.Fennetix.Customer.Accounts;
using Meldavel.Fennetix.Discounts;
using Meldavel.Fennetix.Promotions;
using Meldavel.Fennetix.Site;
using Meldavel.Fennetix.Languages;
using Meldavel.Fennetix.Device.Bluetooth;
using Meldavel.Fennetix.logging;
using System.Linq;
using Meldavel.Fennetix.DataAccess;
using Meldavel.Fennetix.DeliveryIntegration.OnlineOrderFeedChannel;
using Meldavel.Fennetix.User.User;
using Meldavel.Fennetix.SqlDBWrapper;
using Meldavel.Fennetix.ReservationIntegration.Reservation;

namespace Meldavel.Fennetix.Transaction
{
    public partial class Transaction
    {
        /// <summary>
        /// Load modifiers selected by user
        /// </summary>
        /// <param name="purchasedModifierSetList"></param>
        /// <param name="ParentTrxLine"></param>
        /// <returns></returns>
        public List<PurchasedModifierSet> LoadSelectedModifiers(List<PurchasedModifierSet> purchasedModifierSetList, TransactionLine ParentTrxLine = null)
        {
            // A null or empty list is returned untouched. The method mutates the lists in place
            // and returns the same instance, so the caller sees the pruned result either way.
            if (purchasedModifierSetList != null && purchasedModifierSetList.Count > 0)
            {
                foreach (PurchasedModifierSet purchasedModifierSetDTO in purchasedModifierSetList)
                {
                    if (purchasedModifierSetDTO.PurchasedProductsList != null)
                    {
                        // The loop walks a ToList copy so that Remove calls on the real list do
                        // not break the enumeration.
                        foreach (PurchasedProducts productDTOChild in purchasedModifierSetDTO.PurchasedProductsList.ToList())
                        {
                            // A TrxLineId of -1 means no transaction line exists yet. After the
                            // branches below, each list keeps only products that are selected and
                            // still have no line, which are the ones left to be added. A selected
                            // product that already has a line is dropped here, and its own
                            // modifier sets are pruned.
                            if (productDTOChild.IsSelected == true && (productDTOChild.TrxLineId != -1))
                            {
                                purchasedModifierSetDTO.PurchasedProductsList.Remove(productDTOChild);
                                LoadSelectedModifiers(productDTOChild.PurchasedModifierSetDTOList, null);
                            }
                            else if (productDTOChild.IsSelected == false && (productDTOChild.TrxLineId != -1))
                            {
                                //This is case of unselecting a modifier product.
                                //We need to cancel this trxLine.
                                cancelLine(productDTOChild.TrxLineId, null);
                                // The line is cancelled before the product is dropped, so
                                // unselecting an existing modifier removes it from the transaction
                                // as well as from the list.
                                purchasedModifierSetDTO.PurchasedProductsList.Remove(productDTOChild);
                            }
                            else if (productDTOChild.IsSelected == false && productDTOChild.TrxLineId == -1)
                            {
                                // This product was never added to the transaction, so dropping it
                                // from the list is enough.
                                purchasedModifierSetDTO.PurchasedProductsList.Remove(productDTOChild);
                            }

                            //Changes made for Modifier product having sub modifierSets.
                            //Same logic as to consider a modifier product and recursively handle it from LoadSelectedModifiers
                            if (productDTOChild.PurchasedModifierSetDTOList != null && productDTOChild.PurchasedModifierSetDTOList.Count > 0)
                            {
                                // This runs after whichever branch above matched, so nested
                                // modifier sets of kept products are pruned the same way as the
                                // top level.
                                LoadSelectedModifiers(productDTOChild.PurchasedModifierSetDTOList, null);
                            }
                        }
                    }
                }
            }
            return purchasedModifierSetList;
        }

        /// <summary>
        /// The amounts are recalculated before promotions are evaluated, and ValidatePromotions
        /// recalculates them again after any repricing. The message is written only when the
        /// order-type-group check fails.
        /// </summary>
        public void applyCard(ref string message)
        {
            log.LogMethodEntry();
            updateAmounts(true, null, true);
            ValidatePromotions(ref message);
            log.LogMethodExit();
        }


        /// <summary>
        /// Validates possible promotions
        /// </summary>
        /// <param name="message"></param>
        public void ValidatePromotions(ref string message)
        {
            log.LogMethodEntry(message);
            // With no primary card, or a card still in NEW status, no line is repriced and the
            // message is left as it was.
            if (PrimaryCard != null && PrimaryCard.CardStatus != "NEW")
            {
                // The dry pass runs first. If the order types that would result form no known
                // group, the method returns with message 1535 and no line changed.
                if (!CanRedeemCardCreditPlusConsumptions(PrimaryCard))
                {
                    message = Utilities.MessageUtils.getMessage(1535);
                    log.LogMethodExit(null, "Card CreditPlus Consumptions can't be redeemed in the current transaction. Can't evaluate a valid order group");
                    return; 
                }
                // The count is read once. The loop only changes existing lines and never adds or
                // removes any.
                int cnt = TrxLines.Count;

                for (int i = 0; i < cnt; i++)
                {
                    string prodTypeCode = TrxLines[i].ProductTypeCode;
                    // Only single-quantity valid lines of the listed product types that have no
                    // consumption yet are priced. The -1 check makes repeat calls skip lines that
                    // an earlier pass already priced.
                    if (TrxLines[i].quantity == 1 
                        && TrxLines[i].LineValid
                        && TrxLines[i].CreditPlusConsumptionId == -1
                        && (prodTypeCode == "MANUAL" || prodTypeCode == "ATTRACTION" || prodTypeCode == "CARDSALE" || prodTypeCode == "COMBO" || prodTypeCode == "CHECK-IN" || prodTypeCode == "CHECK-OUT"))
                    {
                        int consumptionId = -1;
                        bool fullConsumption = false;
                        CreditPlus cp = new CreditPlus(Utilities);
                        int orderTypeId = -1;
                        // A return of -1 means the card has no promotion for this product.
                        // Otherwise the call also fills consumptionId and, when the promotion
                        // carries one, orderTypeId.
                        double promotionAmt = cp.getPromotionPriceForProduct(PrimaryCard.card_id, TrxLines[i].ProductID,
                                                                 POSTypeId,  this,  
                                                                ref consumptionId, ref fullConsumption, ref orderTypeId);
                        if (promotionAmt != -1)
                        {
                            // A tax-inclusive promotion amount is turned into the pre-tax price
                            // the line stores. For example, 110 at 10% tax gives 110 / 1.1 = 100.
                            if (TrxLines[i].TaxInclusivePrice == "Y")
                            {
                                TrxLines[i].Price = Convert.ToDouble(promotionAmt) / (1 + (Convert.ToDouble(TrxLines[i].tax_percentage) / 100));
                            }
                            else
                            {
                                TrxLines[i].Price = promotionAmt;
                            }
                            // Setting the consumption id ties the line to the card's CreditPlus
                            // entry. It also keeps the line out of later pricing passes.
                            TrxLines[i].CreditPlusConsumptionId = consumptionId;
                            // The line keeps its current order type unless the promotion supplies
                            // one.
                            if (orderTypeId != -1)
                            {
                                TrxLines[i].OrderTypeId = orderTypeId;
                            }
                        }
                    }
                }
                // The group id is refreshed from the new order types before totals are
                // recalculated.
                UpdateOrderTypeGroupId();
                updateAmounts(true, null, true);
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Simulates applying the card's promotions to find which order types the top-level lines
        /// would end up with, and checks whether those types form a known order type group.
        /// CreditPlusConsumptionId values are set temporarily during the simulation and restored in
        /// the finally block, so the lines are never left changed. With allValidLines every valid
        /// line is tried, as ApplyVoucher tries them, not only the lines ValidatePromotions prices.
        /// </summary>
        private bool CanRedeemCardCreditPlusConsumptions(Card card, bool allValidLines = false)
        {
            log.LogMethodEntry(card, allValidLines);
            bool result = false;
            Dictionary<int, int> creditPlusLineId = new Dictionary<int, int>();
            // The group list is loaded lazily on first use and reused afterwards.
            if (orderTypeGroupBLList == null)
            {
                PopulateOrderTypeGroupBLList();
            }
            // When no order type groups are configured, any mix of order types is accepted. This
            // return happens before the snapshot, so no line is touched.
            if (orderTypeGroupBLList.Count == 0)
            {
                return true;
            }

            var cnt = TrxLines.Count;

            // Each line's current consumption id is saved by index so the finally block can put it
            // back.
            for (int i = 0; i < cnt; i++)
            {
                creditPlusLineId.Add(i, TrxLines[i].CreditPlusConsumptionId);
            }
            try
            {
                // This collects the order types that the top-level lines would carry once the
                // card's promotions were applied.
                HashSet<int> identifiedOrderTypeIdList = new HashSet<int>();
                for (int i = 0; i < cnt; i++)
                {
                    string prodTypeCode = TrxLines[i].ProductTypeCode;
                    // Without allValidLines, the same quantity and product-type filter as
                    // ValidatePromotions is used. With it, any valid line without a consumption is
                    // tried, matching ApplyVoucher.
                    if ((allValidLines || TrxLines[i].quantity == 1) && TrxLines[i].LineValid
                        && TrxLines[i].CreditPlusConsumptionId == -1
                        && (allValidLines || prodTypeCode == "MANUAL" || prodTypeCode == "ATTRACTION" || prodTypeCode == "COMBO" || prodTypeCode == "CARDSALE" || prodTypeCode == "CHECK-IN" || prodTypeCode == "CHECK-OUT"))
                    {
                        int consumptionId = -1;
                        bool fullConsumption = false;
                        CreditPlus cp = new CreditPlus(Utilities);
                        int orderTypeId = -1;
                        // The transaction is passed to each lookup. Lines earlier in the loop
                        // already hold their temporary consumption id when later lines are priced,
                        // just as they would in the real pricing loop.
                        double promotionAmt = cp.getPromotionPriceForProduct(card.card_id, TrxLines[i].ProductID, POSTypeId,
                                                                             this,  
                                                                             ref consumptionId, ref fullConsumption, ref orderTypeId);
                        if (promotionAmt != -1)
                        {
                            // This assignment is temporary and is undone in the finally block.
                            TrxLines[i].CreditPlusConsumptionId = consumptionId;
                            // Only top-level lines add an order type. Child lines (those with a
                            // ParentLine) are priced but never counted.
                            if (TrxLines[i].ParentLine == null)
                            {
                                if (orderTypeId != -1)
                                {
                                    identifiedOrderTypeIdList.Add(orderTypeId);
                                }
                                else
                                {
                                    // When the promotion carries no order type, the line's
                                    // existing type is what it would keep.
                                    identifiedOrderTypeIdList.Add(TrxLines[i].OrderTypeId);
                                }
                            }
                        }
                        else
                        {
                            if (TrxLines[i].ParentLine == null)
                            {
                                // With no promotion, the line would keep its current order type.
                                identifiedOrderTypeIdList.Add(TrxLines[i].OrderTypeId);
                            }
                        }
                    }
                    else
                    {
                        // Lines skipped by the filter still count when they are valid and
                        // top-level. This includes lines that already hold a consumption, so their
                        // order types take part in the group check.
                        if (TrxLines[i].LineValid && TrxLines[i].ParentLine == null)
                        {
                            identifiedOrderTypeIdList.Add(TrxLines[i].OrderTypeId);
                        }
                    }
                }

                // An empty set, or a set holding only -1, needs no group match and passes.
                if (identifiedOrderTypeIdList.Count == 0
                    || identifiedOrderTypeIdList.SetEquals(new HashSet<int> { -1 }))
                {
                    result = true;
                }
                else
                {
                    // Otherwise a group must be found for the exact set. For example, top-level
                    // lines ending with types {3, 5} pass only if GetOrderTypeGroup returns a
                    // group for {3, 5}.
                    OrderTypeGroupDTO orderTypeGroupDTO = GetOrderTypeGroup(identifiedOrderTypeIdList);
                    if (orderTypeGroupDTO != null)
                    {
                        result = true;
                    }
                }
            }
            finally
            {
                // The saved consumption ids are restored even when an exception escapes the loop,
                // so the check never leaves lines changed.
                for (int idx = 0; idx < cnt; idx++)
                {
                    if (creditPlusLineId.ContainsKey(idx))
                    {
                        TrxLines[idx].CreditPlusConsumptionId = creditPlusLineId[idx];
                    }
                }
            }
            log.LogMethodExit(result);
            return result;
        }

        private void UpdateOrderTypeGroupId()
        {
            log.LogMethodEntry();
            // The set is rebuilt from scratch on each call, using valid top-level lines only.
            orderTypeIdSet = new HashSet<int>();
            foreach (var line in TrxLines)
            {
                if (line.LineValid && line.ParentLine == null)
                {
                    orderTypeIdSet.Add(line.OrderTypeId);
                }
            }
            // If every counted line has order type -1, the transaction has no order type group.
            if (orderTypeIdSet.SetEquals(new HashSet<int>{ -1 }))
            {
                OrderTypeGroupId = -1;
            }
            else
            {
                // When no group matches the set, OrderTypeGroupId keeps its previous value.
                OrderTypeGroupDTO orderTypeGroupDTO = GetOrderTypeGroup(orderTypeIdSet);
                if (orderTypeGroupDTO != null)
                {
                    OrderTypeGroupId = orderTypeGroupDTO.Id;
                }
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Apply Vouchers to Order
        /// </summary>
        /// <param name="Voucher"></param>
        /// <param name="message"></param>
        /// <returns>boolean.. true/false</returns>
        public bool ApplyVoucher(Card Voucher, ref string message)
        {
            log.LogMethodEntry(Voucher);
            bool voucherApplied = false;
            // A null voucher, or one in NEW status, returns false and changes nothing.
            if (Voucher != null)
            {
                // apply if card is not new
                if (Voucher.CardStatus != "NEW")
                {
                    // The dry pass runs with allValidLines set, so it covers the same lines the
                    // loop below will price.
                    if (!CanRedeemCardCreditPlusConsumptions(Voucher, true))
                    {
                        message = Utilities.MessageUtils.getMessage(1535);
                        log.LogMethodExit(false, "Card CreditPlus Consumptions can't be redeemed in the current transaction. Can't evaluate a valid order group");
                        return false;
                    }

                    // One CreditPlus instance is reused for every line of this voucher.
                    CreditPlus cp = new CreditPlus(Utilities);                    
                    foreach (TransactionLine orderLine in TrxLines)
                    {
                        // Every valid line without a consumption is tried, whatever its quantity,
                        // product type or parent. This is wider than ValidatePromotions.
                        if (orderLine.LineValid && orderLine.CreditPlusConsumptionId == -1)
                        {
                            int consumptionId = -1;
                            bool fullConsumption = false;
                            int orderTypeId = -1;
                            double promotionAmt = cp.getPromotionPriceForProduct(Voucher.card_id, orderLine.ProductID, POSTypeId,
                                                                                this, ref consumptionId, ref fullConsumption, ref orderTypeId);
                            if (promotionAmt != -1)
                            {
                                if (orderLine.TaxInclusivePrice == "Y")
                                {
                                    // This uses the same tax-inclusive conversion as
                                    // ValidatePromotions. For example, 55 at 10% tax becomes a
                                    // stored price of 50.
                                    orderLine.Price = Convert.ToDouble(promotionAmt) / (1 + (Convert.ToDouble(orderLine.tax_percentage) / 100));
                                }
                                else
                                {
                                    orderLine.Price = promotionAmt;
                                }
                                orderLine.CreditPlusConsumptionId = consumptionId;
                                // The method reports true if at least one line took a voucher
                                // promotion.
                                voucherApplied = true;
                                if (orderTypeId != -1)
                                {
                                    orderLine.OrderTypeId = orderTypeId;
                                }
                            }
                        }
                    }
                    // The group id and totals are refreshed even when no line was priced, as long
                    // as the voucher passed the checks above.
                    UpdateOrderTypeGroupId();
                    updateAmounts(true, null, true);
                }
            }
            log.LogMethodExit(voucherApplied);
            return voucherApplied;
        }

        public DataRow getProductDetails(int productId)
        {
            log.LogMethodEntry(productId);
            DataRow productRow = null;
            DataTable dtProduct;
            DataRow dr = null;
            // Product rows are cached by product id, so each product is fetched once per
            // transaction.
            if (productDictionary != null && productDictionary.ContainsKey(productId))
            {
                productRow = productDictionary[productId];
            }
            else
            {
                // Only the first row returned is cached. It is read again from the dictionary so
                // both paths continue with the same object.
                DataTable dt = TransactionUtils.getProductDetails(productId, PrimaryCard);
                productDictionary.Add(productId, dt.Rows[0]);
                productRow = productDictionary[productId];
            }
            dtProduct = new DataTable(productRow.Table.TableName);
            // The row is copied into a fresh one-row table. The price and tax edits below then
            // change only the returned row, never the cached one.
            dtProduct = productRow.Table.Clone();
            dtProduct.ImportRow(productRow);
            dr = dtProduct.Rows[0];


            // Special pricing, when set, takes precedence. In that case card promotions are not
            // evaluated for the product at all.
            if (Utilities.FennetixEnv.specialPricingId != -1)
            {
                // apply special pricing as applicable!
                object price = Utilities.executeScalar(@"select isnull(psp.price, isnull(sp.percentage/100 * pr.price, 0)) 
                                                      from products pr left outer join productSpecialPricing psp 
                                                      on pr.product_id = psp.productId 
                                                      and psp.pricingId = @pricingId, specialPricing sp 
                                                      where pr.product_id = @product_id 
                                                      and sp.pricingId = @pricingId", new SqlParameter("@product_id", productId),
                                                  new SqlParameter("@pricingId", Utilities.FennetixEnv.specialPricingId));
                log.LogVariableState("@product_id", productId);
                log.LogVariableState("@pricingId", Utilities.FennetixEnv.specialPricingId);
                // The query returns the product's own special price if one exists. Failing that,
                // it returns the pricing's percentage of the product's stored price (for example,
                // 80% of 50 gives 40), or else 0. If no value comes back, the row keeps its stored
                // price.
                if (price != null)
                {
                    decimal retValue = Convert.ToDecimal(price);
                    dr["price"] = retValue;
                }
            }
            else
            {
                // apply promotions as applicable!
                string prodTypeCode = dr["product_type"].ToString();
                // A promotion applies only for the listed product types and only when a primary
                // card is present and not in NEW status.
                if ((prodTypeCode == "MANUAL" || prodTypeCode == "ATTRACTION" || prodTypeCode == "COMBO"  || prodTypeCode == "CARDSALE" || prodTypeCode == "CHECK-IN" || prodTypeCode == "CHECK-OUT")
                    && PrimaryCard != null
                    && PrimaryCard.CardStatus != "NEW")
                {
                    int consumptionId = -1;
                    bool fullConsumption = false;
                    int orderTypeId = -1;
                    CreditPlus cp = new CreditPlus(Utilities);
                    double promotionAmt = cp.getPromotionPriceForProduct(PrimaryCard.card_id, productId, POSTypeId,
                                                                    this, 
                                                                    ref consumptionId, ref fullConsumption, ref orderTypeId);
                    if (promotionAmt != -1)
                    {
                        bool discount = false;
                        if (discount == false)
                        {
                            // The promotion amount is written to the copied row as is, together
                            // with the consumption id and, when present, the promotion's order
                            // type.
                            dr["price"] = promotionAmt;
                            dr["CreditPlusConsumptionId"] = consumptionId;
                            if (orderTypeId != -1)
                            {
                                dr["OrderTypeId"] = orderTypeId;
                            }
                        }
                    }
                }
            }
            
            // The tax exemption step only applies to products that have a tax and only when
            // TrxProfileId is zero or more.
            if (dr["tax_id"] != DBNull.Value)
            {
                if (TrxProfileId >= 0)
                {
                    // The profile's exempt percentage is looked up here and again on the
                    // adjustment line below, which means two separate database reads.
                    if (getProfileTaxExemptPercentage(productRow["tax_id"]) != 0)
                    {
                        if (dr["TaxInclusivePrice"].ToString() == "Y")
                        {
                            // A tax-inclusive price is first converted to pre-tax at the full
                            // rate, and only then is the rate lowered. For example, a price of 112
                            // at 12% with 12 exempt becomes 100 at 0%.
                            dr["Price"] = Convert.ToDouble(dr["Price"]) / (1 + (Convert.ToDouble(dr["tax_percentage"]) / 100));
                        }
                        dr["tax_percentage"] = Convert.ToDecimal(dr["tax_percentage"]) - getProfileTaxExemptPercentage(productRow["tax_id"]);
                    }
                }
            }
            log.LogMethodExit(dr);
            return dr;
        }

        /// <summary>
        /// Returns total tax percentage to be exempted for the trxprofile supplied/selected transaction profile
        /// </summary>
        /// <param name="TaxId"></param>
        /// <returns></returns>
        private decimal getProfileTaxExemptPercentage(object TaxId, object pTrxProfileId = null)
        {
            log.LogMethodEntry(TaxId, pTrxProfileId);
            // The query finds the profile's exempt rules that match the tax directly or match any
            // tax structure belonging to that tax. When pTrxProfileId is null, the transaction's
            // own TrxProfileId is used.
            DataTable dt = Utilities.executeDataTable(@"select TR.TaxId, TR.TaxStructureId, ST.ParentStructureId
                                                        from TrxProfileTaxRules  TR
                                                             LEFT OUTER JOIN TaxStructure St on TR.TaxStructureId = St.TaxStructureId
                                                       where TrxProfileId = @TrxProfileId 
                                                         and Exempt = 'Y'
                                                         and (TR.TaxId = @TaxId
                                                           or TR.TaxStructureId in (select TaxStructureId from TaxStructure where TaxId = @TaxId))", 
                                                        new SqlParameter("@TrxProfileId",pTrxProfileId== null ? TrxProfileId : pTrxProfileId), 
                                                        new SqlParameter("@TaxId", TaxId));
            log.LogVariableState("@TrxProfileId", pTrxProfileId == null ? TrxProfileId : pTrxProfileId);
            log.LogVariableState("@TaxId", TaxId);
            // The effective percentages of all matching rules are added together. With no matching
            // rules, the result is 0.
            decimal tax = 0;
            foreach (DataRow dr in dt.Rows)
            {
                // A rule that names a structure is priced through the structure tree. A rule that
                // names only a tax uses that tax's flat percentage.
                if (dr["TaxStructureId"] != DBNull.Value)
                {
                    object taxPercentage = DBNull.Value;
                    // A structure that has a parent is valued by walking up its parent chain.
                    if (dr["ParentStructureId"] != DBNull.Value)
                    {
                        // The query climbs from the structure to its ancestors, multiplying
                        // percentages at each step, and stops where a structure is its own parent.
                        // It returns the top level's product divided by 100 for each step. For
                        // example, 50 under a 10% parent gives 500 / 100 = 5.
                        taxPercentage = Utilities.executeScalar(@"WITH n(TaxStructureId, ParentStructureId, Percentage, effPercentage, level) AS 
                                                            (SELECT TaxStructureId, ParentStructureId, Percentage, convert(decimal(10, 4), Percentage) effPercentage, 1 as level
                                                            FROM TaxStructure
                                                            WHERE taxstructureId = @TaxStructureId
                                                            UNION ALL
                                                            SELECT nplus1.TaxStructureId, nplus1.ParentStructureId, nplus1.Percentage, Convert(decimal(10, 4), 
	                                                                nplus1.Percentage*n.effPercentage), n.level + 1
                                                            FROM TaxStructure as nplus1, n
                                                            WHERE n.ParentStructureId = nplus1.TaxStructureId
	                                                          and n.ParentStructureId != isnull(nplus1.ParentStructureId,-1))    
                                                            SELECT (effPercentage / (power(100, level-1)))
                                                             FROM n
                                                             WHERE level = (SELECT MAX(level) FROM n)", new SqlParameter("@TaxStructureId", dr["TaxStructureId"]));
                        log.LogVariableState("@TaxStructureId", dr["TaxStructureId"]);
                    }
                    else
                    {
                        // A structure with no parent is valued by walking down to all its
                        // descendants and summing each one's compounded percentage. For example,
                        // 10 with a 50% child gives 10 + 500 / 100 = 15.
                        taxPercentage = Utilities.executeScalar(@"WITH n(TaxStructureId, ParentStructureId, StructureName, Percentage, effPercentage, level) AS 
			                                                (SELECT TaxStructureId, ParentStructureId, StructureName, Percentage, convert(decimal(10, 4), Percentage) effPercentage, 1 as level
				                                            FROM TaxStructure
				                                            WHERE taxstructureId = @TaxStructureId 
					                                            UNION ALL
				                                            SELECT nplus1.TaxStructureId, nplus1.ParentStructureId, nplus1.StructureName, nplus1.Percentage, Convert(decimal(10, 4), n.effPercentage*nplus1.Percentage), n.level + 1
				                                            FROM TaxStructure as nplus1, n
				                                            WHERE n.TaxStructureId = nplus1.ParentStructureId)    
			                                                select SUM(effPercentage / (power(100, level-1))) tax_percentage
			                                                  FROM n", new SqlParameter("@TaxStructureId", dr["TaxStructureId"]));
                        log.LogVariableState("@TaxStructureId", dr["TaxStructureId"]);
                    }
                    if (taxPercentage != DBNull.Value)
                        tax = tax + Convert.ToDecimal(taxPercentage);
                }
                else if (dr["TaxId"] != DBNull.Value)
                {
                    // For a rule that names only a tax, the tax table's flat percentage is added
                    // as is.
                    object taxPercentage = Utilities.executeScalar("SELECT tax_Percentage from tax where tax_id = @taxId", new SqlParameter("@taxId", dr["taxId"]));
                    if (taxPercentage != DBNull.Value)
                        tax = tax + Convert.ToDecimal(taxPercentage);
                }
            }
            log.LogMethodExit(tax);
            return tax;
        }

        public bool TrxProfileVerificationRequired(object trxProfileId)
        {
            log.LogMethodEntry(trxProfileId);
            bool verificationRequired = false;
            // A stored null is read as 'N', so only an explicit 'Y' requires verification.
            object Required = Utilities.executeScalar("SELECT ISNULL(VerificationRequired,'N') VerificationRequired \r\n                                                                     FROM TrxProfiles WHERE TrxProfileId = @TrxProfileId", new SqlParameter("@TrxProfileId", trxProfileId));
            // If no profile row is found, the method reports that no verification is needed.
            if (Required == null)
            {
                verificationRequired = false;
                return verificationRequired;
            }
            verificationRequired = Required.ToString() == "Y";
            log.LogMethodExit(verificationRequired);
            return verificationRequired;
        }

        private double getSpecialPrice(int Product_ID, double price)
        {
            log.LogMethodEntry(Product_ID, price);
            // This is the same special pricing rule as in getProductDetails. The difference is
            // that the percentage applies to the price passed in, not the product's stored price.
            if (Utilities.FennetixEnv.specialPricingId != -1)
            {
                //// apply special pricing as applicable!
                object newprice = Utilities.executeScalar(@"select isnull(psp.price, isnull(sp.percentage/100 * @price, 0)) from products pr left outer join productSpecialPricing psp on pr.product_id = psp.productId and psp.pricingId = @pricingId, specialPricing sp where pr.product_id = @product_id and sp.pricingId = @pricingId", new SqlParameter("@pricingId", Utilities.FennetixEnv.specialPricingId), new SqlParameter("@product_id", Product_ID), new SqlParameter("@price", price));
                log.LogVariableState("@pricingId", Utilities.FennetixEnv.specialPricingId);
                log.LogVariableState("@product_id", Product_ID);
                log.LogVariableState("@price", price);
                // When the query yields nothing, the passed price is returned unchanged.
                if (newprice != null)
                {
                    double retValue = Convert.ToDouble(newprice);
                    log.LogMethodExit(retValue);
                    return retValue;
                }
                else
                {
                    log.LogMethodExit(price);
                    return price;
                }
            }
            else
            {
                log.LogMethodExit(price);
                return price;
            }
        }

        public bool CancelTransactionLine(int LineId, SqlTransaction sqlTrx = null, bool saveTrx = true)
        {
            log.LogMethodEntry(LineId, sqlTrx, saveTrx);
            FennetixDBTransaction fennetixDBTransaction = null;
            bool cancelTransactionStatus = false;
            try
            {
                // A database transaction is opened here only when the caller passes none. A
                // caller-supplied transaction is never committed or rolled back by this method.
                if (sqlTrx == null)
                {
                    fennetixDBTransaction = new FennetixDBTransaction();
                    fennetixDBTransaction.BeginTransaction();
                    sqlTrx = fennetixDBTransaction.SQLTrx;
                }
                cancelTransactionStatus = cancelTransactionLine(LineId, sqlTrx, saveTrx);
                log.Info(cancelTransactionStatus);
                // The locally opened transaction is committed only when the cancel reports
                // success.
                if (cancelTransactionStatus)
                {
                    log.Info("cancelTransactionLine: success");
                    if (fennetixDBTransaction != null)
                    {
                        fennetixDBTransaction.EndTransaction();
                        sqlTrx = null;
                        fennetixDBTransaction.Dispose();
                    }
                }
                else
                {
                    // A false result rolls back whatever the cancel wrote inside the local
                    // transaction.
                    log.Info("cancelTransactionLine: failed");
                    if (fennetixDBTransaction != null)
                    {
                        fennetixDBTransaction.RollBack();
                        fennetixDBTransaction.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and turned into a false result rather than rethrown.
                log.Error(ex);
                cancelTransactionStatus = false;
                if (fennetixDBTransaction != null)
                {
                    fennetixDBTransaction.RollBack();
                    fennetixDBTransaction.Dispose();
                }
            }

            log.LogMethodExit(cancelTransactionStatus);
            return cancelTransactionStatus;
        }

        private bool cancelTransactionLine(int LineId, SqlTransaction sqlTrx = null, bool saveTrx = true)
        {
            log.LogMethodEntry(LineId, sqlTrx, saveTrx);
            // LineId is an index into TrxLines, not a database line id. Lines with a card number
            // go through the card-aware paths below.
            if (TrxLines[LineId].CardNumber != null)
            {
                // A card still in NEW status has not been issued yet, so no card reversal is
                // needed.
                if (TrxLines[LineId].card.CardStatus == "NEW")
                {
                    // For these product types the whole card is cancelled. This path skips the
                    // amount update and save that the other paths perform.
                    if (TrxLines[LineId].ProductTypeCode == "NEW" || TrxLines[LineId].ProductTypeCode == "CARDDEPOSIT" || TrxLines[LineId].ProductTypeCode == "CHECK-IN" || TrxLines[LineId].ProductTypeCode == "CARDSALE")
                        cancelCard(LineId, sqlTrx);
                    else
                    {
                        cancelLine(LineId, sqlTrx);
                        updateAmounts(true, sqlTrx, true);

                        // The order is saved again only when the transaction is already saved and
                        // the caller allows saving.
                        if (isSavedTransaction(sqlTrx) && saveTrx)
                        {
                            string message = string.Empty;
                            SaveOrder(ref message, sqlTrx);
                        }
                    }

                    log.LogMethodExit(true);
                    return true;
                }
                else if (TrxLines[LineId].DBLineId <= 0 || (TrxLines[LineId].CardNumber != null && TrxLines[LineId].CardNumber.Substring(0, 1).ToLower().Equals("t")))// line cancel only
                {
                    // This path is reached for an issued card when the line was never written to
                    // the database, or when the card number begins with t in either case. Only the
                    // line is cancelled and the card is left linked.
                    cancelLine(LineId, sqlTrx);
                    updateAmounts(true, sqlTrx, true);
                    if (isSavedTransaction(sqlTrx) && saveTrx)
                    {
                        string message = string.Empty;
                        SaveOrder(ref message, sqlTrx);
                    }
                    // The game card read time is refreshed only on this path.
                    GameCardReadTime = Utilities.getServerTime();
                    log.Fatal("GSA Transaction.cancelTransactionLine() GameCardReadTime: " + GameCardReadTime.ToString());
                    log.LogMethodExit(true);
                    return true;
                }
                else // line cancel and card unlink
                {                    
                    FennetixDBTransaction fennetixDBTransaction = null;
                    try
                    {
                        // Card reversal needs a database transaction, so one is opened when the
                        // caller gave none.
                        if (sqlTrx == null)
                        {
                            fennetixDBTransaction = new FennetixDBTransaction();
                            fennetixDBTransaction.BeginTransaction();
                            sqlTrx = fennetixDBTransaction.SQLTrx;
                        }

                        string message = "";
                        bool validate = true;
                        // The reference time is TrxDate, then TransactionDate, then the server
                        // time, taking the first one that is set.
                        DateTime timeStamp = (TrxDate == DateTime.MinValue ? (TransactionDate == DateTime.MinValue ? Utilities.getServerTime() : TransactionDate) : TrxDate);
                        // For a saved transaction, a later update to linked reservations moves the
                        // reference time forward. This keeps those updates from counting as
                        // changes by another transaction.
                        if (Trx_id > 0)
                        {
                            TransactionDataHandler transactionDataHandler = new TransactionDataHandler(sqlTrx);
                            DateTime? lastUpdateTimeOfLinkedReservations = transactionDataHandler.GetLastUpdateTimeOfLinkedReservations(Trx_id, Utilities.ExecutionContext.GetSiteId());
                            if (lastUpdateTimeOfLinkedReservations.HasValue && lastUpdateTimeOfLinkedReservations > timeStamp)
                            {
                                timeStamp = (DateTime)lastUpdateTimeOfLinkedReservations;
                            }
                        }
                        AccountBL accountBL = new AccountBL(Utilities.ExecutionContext, TrxLines[LineId].card.card_id, false, false, sqlTrx);
                        // If the card's account changed after the reference time, the reversal is
                        // refused with message 360 naming the card's tag.
                        if (accountBL.IsAccountUpdatedByOtherTransactions(timeStamp, sqlTrx))
                        {
                            throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, 360, accountBL.AccountDTO.TagNumber));
                        }
                        // ReverseCard undoes the saved line's effect on the card in the database.
                        // A false result is turned into an exception so both failures share the
                        // rollback below.
                        if (!TransactionUtils.ReverseCard(Trx_id, Convert.ToInt32(TrxLines[LineId].DBLineId), Convert.ToString(Utilities.FennetixEnv.LoginID), validate, ref message, -1, sqlTrx, sqlTrx.Connection))
                        {
                            throw new ValidationException(message);
                        }

                        if (fennetixDBTransaction != null)
                        {
                            fennetixDBTransaction.EndTransaction();
                            // sqlTrx is cleared after commit, so the cancel, amount update and
                            // save below run without the disposed transaction.
                            sqlTrx = null;
                            fennetixDBTransaction.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        // On failure, the local transaction is rolled back and false is returned.
                        // The in-memory line is left as it was.
                        log.Error(ex);
                        if (fennetixDBTransaction != null)
                        {
                            fennetixDBTransaction.RollBack();
                            fennetixDBTransaction.Dispose();
                            sqlTrx = null;
                        }
                        log.LogMethodExit(false);
                        return false;
                    }

                    // A line with a parent line is cancelled together with its card. A top-level
                    // line is cancelled as a single line.
                    if (TrxLines[LineId].ParentLine != null)
                        cancelCard(LineId, sqlTrx);
                    else
                        cancelLine(LineId, sqlTrx);

                    log.LogMethodExit(true);
                    updateAmounts(true, sqlTrx, true);

                    if (isSavedTransaction(sqlTrx) && saveTrx)
                    {
                        string message = string.Empty;
                        SaveOrder(ref message, sqlTrx);
                    }

                    return true;
                }
            }
            else
            {
                // A line with no card number is simply cancelled, then totals are updated and the
                // order is saved as above.
                cancelLine(LineId, sqlTrx);
                updateAmounts(true, sqlTrx, true);

                if (isSavedTransaction(sqlTrx) && saveTrx)
                {
                    string message = string.Empty;
                    SaveOrder(ref message, sqlTrx);
                }

                log.LogMethodExit(true);
                return true;
            }
        }

    }
}
