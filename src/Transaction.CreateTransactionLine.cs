/*
 * Builds one transaction line for a product, adds it to TrxLines and returns 0, or returns a
 * nonzero code with the reason in message. It loads the product row, runs availability, cap,
 * order-type-group and card checks, prices the line by product type, applies promotions, then adds
 * the line's tax and amounts to the transaction totals. It calls itself to add deposit lines,
 * combo children and surplus combo quantities, so each nested line passes the same checks. It
 * reads shared fields such as ParentModifierProductId, isModifierPriceApplied, orderTypeIdSet,
 * lockerMakeType and applyProductPrice, and clears the first two after use.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using Meldavel.Fennetix.Product;
using Meldavel.Fennetix.Device.Printer;
using Meldavel.Fennetix.Languages;
using Meldavel.Fennetix.OrderManagement;
using Meldavel.Fennetix.Communication;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Site;
using Meldavel.Fennetix.DBSynchLog;
using Meldavel.CommonUtilities.Watchdog;
using Meldavel.Fennetix.Communication.EMail;
using Meldavel.Fennetix.Product.ProductModifier;
using Meldavel.Fennetix.JobUtils.ScheduledJob;
using Meldavel.Fennetix.User;
using Meldavel.Fennetix.Customer.Accounts;
using Meldavel.Fennetix.Device.Lockers;
using Meldavel.Fennetix.DeliveryIntegration;
using Meldavel.Fennetix.Reservation;
using Meldavel.Fennetix.Discounts;
using Meldavel.Fennetix.Game;
using Meldavel.Fennetix.OrderManagement.OrderRouter;

namespace Meldavel.Fennetix.Transaction
{
    public partial class Transaction
    {
        /// <summary>
        /// this method creates a transaction line
        /// </summary>
        /// <param name="inCard">Card object</param>
        /// <param name="productId">productId</param>
        /// <param name="in_price">price</param>
        /// <param name="in_quantity">quantity</param>
        /// <param name="message">message</param>
        /// <param name="outTrxLine">outTrxLine</param>
        /// <returns> Returns 0 on success; a positive error code otherwise</returns>
        public int createTransactionLine(Card inCard, int productId, double in_price, decimal in_quantity, ref string message, TransactionLine outTrxLine = null, bool CreateChildLines = true, SqlTransaction sqlTrx = null, int comboProductId = -1,
             PurchasedProducts productModiferInfo = null, SubscriptionHeaderDTO subscriptionHeaderDTO = null)
        {
            log.LogMethodEntry(inCard, productId, in_price, in_quantity, message, outTrxLine, CreateChildLines, sqlTrx, comboProductId, productModiferInfo, subscriptionHeaderDTO);
            // An order header is created on demand, so every later step can read and write
            // Order.OrderHeaderDTO directly; a new header takes the current user's id.
            if (Order == null || (Order != null && Order.OrderHeaderDTO == null))
            {
                Order = new OrderHeaderBL(Utilities.ExecutionContext, new OrderHeaderDTO());
                Order.OrderHeaderDTO.UserId = Utilities.FennetixEnv.User_Id;
            }

            // A TransactionOrderTypeId of -1 means unset; if the order type map has no "Sale"
            // entry, the id stays -1.
            if (Order.OrderHeaderDTO.TransactionOrderTypeId == -1)
            {//if code does not set transaction order type id then logic will auto set to sales
                if (TransactionOrderTypes.ContainsKey("Sale"))
                    Order.OrderHeaderDTO.TransactionOrderTypeId = TransactionOrderTypes["Sale"];
            }

            // A caller may pass a prepared line, for example a combo child already flagged
            // ComboChildLine, and its flags then steer the checks below; with no line passed, a
            // fresh one is created.
            TransactionLine trxLine;
            if (outTrxLine == null)
                trxLine = outTrxLine = new TransactionLine();
            else
                trxLine = outTrxLine;
            trxLine.LineValid = true;
            // The incoming message becomes the line's remarks and is then cleared, so on return it
            // holds a refusal text, a notice such as an invalid inventory code, or an empty
            // string.
            trxLine.Remarks = message;
            message = "";

            trxLine.ProductID = productId;
            trxLine.quantity = in_quantity;
            // Only a combo product id of 0 or more is stored; the default -1 leaves ComboproductId
            // as the line already had it.
            if (comboProductId > -1)
            {
                trxLine.ComboproductId = comboProductId;
            }

            DataRow productDataRow;
            // checkForQueueProducts decides from the card, the product and the SQL transaction
            // whether the product may join; a false result stops with code 1 before any product
            // data is read.
            if (!checkForQueueProducts(inCard, productId, sqlTrx))
            {
                message = Utilities.MessageUtils.getMessage(495);
                log.LogMethodExit(1);
                return 1;
            }
            else if ((TrxLines != null && TrxLines.Count > 0
                      && TransactionOrderTypes.Count > 0
                      && (Order == null || (Order != null && Order.OrderHeaderDTO == null)
                            || (Order != null && Order.OrderHeaderDTO != null && Order.OrderHeaderDTO.TransactionOrderTypeId == -1 && TransactionOrderTypes.Count > 0)
                            || (Order != null && Order.OrderHeaderDTO != null && Order.OrderHeaderDTO.TransactionOrderTypeId != TransactionOrderTypes["Refund"]
                                && Order.OrderHeaderDTO.TransactionOrderTypeId != TransactionOrderTypes["Item Refund"])))
                    && in_price < -1)
            {
                // This refusal applies when the price is below -1, the transaction already has
                // lines, order types are loaded, and the order type is unset or is neither Refund
                // nor Item Refund; a price of exactly -1 is not caught, and an empty transaction
                // skips the check.
                message = Utilities.MessageUtils.getMessage("Transaction order type is not set.");
                log.LogMethodExit(1);
                return 1;
            }
            else
            {
                // The product row read here drives every later branch; several branches also write
                // into its price column, and later reads in this call see the changed value.
                productDataRow = getProductDetails(productId);

                // For products flagged for manager approval the line records an ADD approval,
                // using the approver id when one is set and not "-1", and the manager id
                // otherwise, with the environment's approval time.
                if (productDataRow["ManagerApprovalRequired"].ToString().Equals("Y"))
                {
                    if (!string.IsNullOrEmpty(Utilities.FennetixEnv.ApproverId) && !Utilities.FennetixEnv.ApproverId.Equals("-1"))
                    {
                        trxLine.AddApproval(ApprovalAction.GetApprovalActionType(ApprovalAction.ApprovalActionType.ADD), Utilities.FennetixEnv.ApproverId, Utilities.FennetixEnv.ApprovalTime);
                    }
                    else
                    {
                        trxLine.AddApproval(ApprovalAction.GetApprovalActionType(ApprovalAction.ApprovalActionType.ADD), Utilities.FennetixEnv.ManagerId.ToString(), Utilities.FennetixEnv.ApprovalTime);
                    }
                }

                // The availability check runs only when the ALLOW_PRODUCTS_TOBE_MARKED_UNAVAILABLE
                // default is on and the product is MANUAL or COMBO.
                if (FennetixDefaultContainerList.GetFennetixDefault<bool>(Utilities.ExecutionContext, "ALLOW_PRODUCTS_TOBE_MARKED_UNAVAILABLE") 
                    && (productDataRow["product_type"].ToString() == "MANUAL" || productDataRow["product_type"].ToString() == "COMBO"))
                {
                    // Sums this product's quantity on valid lines not yet saved (DBLineId 0), so
                    // repeated adds within one transaction count against the available quantity.
                    decimal productQtyInTrx = 0;
                    if (TrxLines != null && TrxLines.Count > 0)
                    {
                        for (int c = 0; c < TrxLines.Count; c++)
                        {
                            if (TrxLines[c].DBLineId == 0 && TrxLines[c].ProductID == productId && TrxLines[c].LineValid)
                            {
                                productQtyInTrx += TrxLines[c].quantity;
                            }
                        }
                    }
                    ProductsAvailabilityListBL productsAvailabilityListBL = new ProductsAvailabilityListBL(Utilities.ExecutionContext);
                    ProductsAvailabilityDTO productsAvailabilityDTO = productsAvailabilityListBL.SearchUnavailableProductByProductId(productId);
                    // All three must hold to refuse: the product is marked unavailable, the
                    // remaining available quantity cannot cover pending plus requested, and the
                    // unavailable period has not ended. With 2 available, 1 pending and 2
                    // requested, 2 - 3 < 0 and the line is refused with code 1.
                    if (productsAvailabilityDTO.IsAvailable == false && productsAvailabilityDTO.AvailableQty - (productQtyInTrx + in_quantity) < 0 && productsAvailabilityDTO.UnavailableTill > Utilities.getServerTime())
                    {
                        message = Utilities.MessageUtils.getMessage(2049, new object[] { Decimal.ToInt32(productsAvailabilityDTO.AvailableQty), productsAvailabilityDTO.ProductName });
                        log.LogVariableState("message ", message);
                        log.LogMethodExit(1);
                        return 1;
                    }
                }
                // A subscription may not be sold on a LOCKER product unless that product is also
                // set for card sale.
                if(subscriptionHeaderDTO != null && productDataRow["product_type"].ToString() == "LOCKER" && !productDataRow["CardSale"].ToString().Equals("Y"))
                {
                    message = MessageContainerList.GetMessage(Utilities.ExecutionContext, 2986, new object[] { productDataRow["product_type"].ToString() });
                    log.LogVariableState("message ", message);
                    log.LogMethodExit(1);
                    return 1;
                }
                // A null OrderTypeId becomes -1, the value the order type group step treats as no
                // order type.
                trxLine.OrderTypeId = Convert.ToInt32(productDataRow["OrderTypeId"] == DBNull.Value ? -1 : productDataRow["OrderTypeId"]);
                // LinkAsChildCard is stored as a number in the row and becomes true for any
                // nonzero value.
                trxLine.LinkAsChildCard = Convert.ToBoolean(Convert.ToInt32(productDataRow["LinkAsChildCard"]));
                //Combo child lines or Modifier lines are not considered
                if ((outTrxLine == null || !(outTrxLine.ComboChildLine
                    || outTrxLine.ModifierLine))
                    && (orderTypeIdSet == null || !orderTypeIdSet.Contains(trxLine.OrderTypeId)))
                {
                    // orderTypeIdSet is a field that lives across calls, so the group is looked up
                    // again only when a top-level line brings an order type not yet in the set; a
                    // line whose type is already present skips the lookup.
                    if (orderTypeIdSet == null)
                    {
                        orderTypeIdSet = new HashSet<int>();
                        //Existing transaction lines that are valid and not a combo child or modifier line
                        foreach (var item in TrxLines)
                        {
                            if (item.LineValid && item.ParentLine == null)
                            {
                                orderTypeIdSet.Add(item.OrderTypeId);
                            }
                        }
                    }
                    //New transaction lines are added to hashset
                    orderTypeIdSet.Add(trxLine.OrderTypeId);
                    // When every order type in the set is -1, the transaction has no group and
                    // OrderTypeGroupId becomes -1; otherwise GetOrderTypeGroup must find a group
                    // covering the whole set.
                    if (orderTypeIdSet.SetEquals(new HashSet<int>() { -1 }))
                    {
                        OrderTypeGroupId = -1;
                    }
                    else
                    {
                        OrderTypeGroupDTO orderTypeGroupDTO = GetOrderTypeGroup(orderTypeIdSet);
                        // With no matching group, the new line's order type is taken out of the
                        // field again so the refused line does not stay counted, and the call
                        // returns code 2.
                        if (orderTypeGroupDTO == null)
                        {
                            orderTypeIdSet.Remove(trxLine.OrderTypeId);
                            message = Utilities.MessageUtils.getMessage(1403);
                            log.LogVariableState("message ", message);
                            log.LogMethodExit(2);
                            return 2;
                        }
                        OrderTypeGroupId = orderTypeGroupDTO.Id;
                    }
                }

                // IsWaiverRequired keeps its prior value when the column is null, while
                // WaiverSetId defaults to -1; both decide the waiver step near the end.
                if (!DBNull.Value.Equals(productDataRow["WaiverRequired"]))
                {
                    trxLine.IsWaiverRequired = productDataRow["WaiverRequired"].ToString();
                }
                trxLine.WaiverSetId = Convert.ToInt32(productDataRow["WaiverSetId"] == DBNull.Value ? -1 : productDataRow["WaiverSetId"]);
                // The daily cap counts the quantities of unsaved lines and the requested quantity
                // on top of today's sold quantity. A cap of 5 with 3 sold and 2 pending is refused
                // for 1 more, because 5 < 3 + 2 + 1. Reaching the cap exactly is allowed.
                if (!DBNull.Value.Equals(productDataRow["MaxQtyPerDay"]) && Convert.ToInt32(productDataRow["MaxQtyPerDay"]) > 0)
                {
                    List<TransactionLine> transactionLines = new List<TransactionLine>();
                    // Valid lines of this product that are not yet saved (DBLineId not above 0)
                    // are summed on top of the sold count from GetProductQuantity for TrxDate.
                    transactionLines = TrxLines.FindAll(x => x.LineValid &&
                                                            x.ProductID == productId &&
                                                            !(x.DBLineId > 0));
                    int quantityProductSoldOnDay = GetProductQuantity(productId, TrxDate);
                    if (Convert.ToInt32(productDataRow["MaxQtyPerDay"]) < quantityProductSoldOnDay + transactionLines.Sum(x => x.quantity) + in_quantity)
                    {
                        message = Utilities.MessageUtils.getMessage(1158, Convert.ToInt32(productDataRow["MaxQtyPerDay"]), quantityProductSoldOnDay);
                        log.LogVariableState("message ", message);
                        log.LogMethodExit(1);
                        return 1;
                    }
                }
                // The same rule as the daily cap, but against the all-time quantity sold.
                if (!DBNull.Value.Equals(productDataRow["MaxSellableQty"]) && Convert.ToInt32(productDataRow["MaxSellableQty"]) > 0)
                {
                    log.Debug("MaxSellableQty check " + Convert.ToInt32(productDataRow["MaxSellableQty"]));
                    List<TransactionLine> transactionLines = new List<TransactionLine>();
                    transactionLines = TrxLines.FindAll(x => x.LineValid &&
                                                            x.ProductID == productId &&
                                                            !(x.DBLineId > 0));
                    // GetProductQuantity without a date supplies the count used for the all-time
                    // cap.
                    int quantityProductSold = GetProductQuantity(productId);
                    if (Convert.ToInt32(productDataRow["MaxSellableQty"]) < quantityProductSold + transactionLines.Sum(x => x.quantity) + in_quantity)
                    {
                        log.Error("MaxSellableQty check failed " + Convert.ToInt32(productDataRow["MaxSellableQty"]) + 
                                    " available vs demanded " + (quantityProductSold + transactionLines.Sum(x => x.quantity) + in_quantity));
                        message = Utilities.MessageUtils.getMessage(1158, Convert.ToInt32(productDataRow["MaxSellableQty"]), quantityProductSold);
                        log.LogVariableState("message ", message);
                        log.LogMethodExit(1);
                        return 1;
                    }
                }
                // MaximumQuantity is checked exactly like MaxSellableQty, against the same
                // GetProductQuantity(productId) count; a null or 0 value turns this cap off.
                if (!DBNull.Value.Equals(productDataRow["MaximumQuantity"]) && Convert.ToInt32(productDataRow["MaximumQuantity"]) > 0)
                {
                    List<TransactionLine> transactionLines = new List<TransactionLine>();
                    transactionLines = TrxLines.FindAll(x => x.LineValid &&
                                                            x.ProductID == productId &&
                                                            !(x.DBLineId > 0));
                    int quantityProductSold = GetProductQuantity(productId);
                    if (Convert.ToInt32(productDataRow["MaximumQuantity"]) < quantityProductSold + transactionLines.Sum(x => x.quantity) + in_quantity)
                    {
                        message = Utilities.MessageUtils.getMessage(1158, Convert.ToInt32(productDataRow["MaximumQuantity"]), quantityProductSold);
                        log.LogVariableState("message ", message);
                        log.LogMethodExit(1);
                        return 1;
                    }
                }

                // ParentModifierProductId, ParentModifierName, ParentModifierProductPrice and
                // ParentModifierSetId are fields set before the call when a MANUAL product is
                // added under a parent modifier; the line name then reads "parent - product".
                if (ParentModifierProductId > 0 && productDataRow["product_type"].ToString() == "MANUAL")
                {
                    trxLine.ProductName = ParentModifierName.ToString() + " - " + productDataRow["product_name"].ToString();
                    trxLine.ParentModifierProductId = ParentModifierProductId;
                    trxLine.ParentModifierPrice = Convert.ToDouble(ParentModifierProductPrice);
                    trxLine.ParentModifierName = ParentModifierName;
                    trxLine.ParentModifierSetId = ParentModifierSetId;

                    //get parent modifier tax details
                    DataRow parentModiferDataRow = getProductDetails(ParentModifierProductId);

                    // The parent's tax settings are kept on the line so the modifier price step
                    // near the end can blend both tax rates; a null tax id gives -1 and a null
                    // percentage gives 0.
                    if (parentModiferDataRow != null)
                    {
                        trxLine.ParentModiferTaxInclusive = parentModiferDataRow["TaxInclusivePrice"].ToString();
                        trxLine.ParentModifierTaxId = parentModiferDataRow["tax_id"] == DBNull.Value ? -1 : Convert.ToInt32(parentModiferDataRow["tax_id"]);
                        trxLine.ParentModiferTaxPercent = parentModiferDataRow["tax_percentage"] == DBNull.Value ? 0 : Convert.ToDouble(parentModiferDataRow["tax_percentage"]);
                    }
                }
                else
                    trxLine.ProductName = productDataRow["product_name"].ToString();

                // Resetting the field after every call, whichever branch ran, confines the parent
                // modifier context to one line; it must be set again for each modifier line.
                ParentModifierProductId = -1;

                // ProductTypeCode, the raw product_type value, selects every pricing and card
                // branch below; ProductType holds the description text.
                trxLine.ProductTypeCode = productDataRow["product_type"].ToString();
                trxLine.ProductType = productDataRow["product_type_desc"].ToString();
                trxLine.productHSNCode = productDataRow["HsnSacCode"].ToString();
                trxLine.TaxInclusivePrice = productDataRow["TaxInclusivePrice"].ToString();
                trxLine.AllowPriceOverride = productDataRow["AllowPriceOverride"].ToString() == "Y" ? true : false;
                // Under an Item Refund order every line allows price override, whatever the
                // product setting says.
                if (Order != null && Order.OrderHeaderDTO != null && TransactionOrderTypes.Count > 0 && Order.OrderHeaderDTO.TransactionOrderTypeId == TransactionOrderTypes["Item Refund"])
                    trxLine.AllowPriceOverride = true;

                // Credit plus consumption is attached only to a single-unit line; a quantity of 2
                // leaves CreditPlusConsumptionId as the line already had it.
                if (productDataRow["CreditPlusConsumptionId"] != DBNull.Value && trxLine.quantity == 1)
                {
                    trxLine.CreditPlusConsumptionId = Convert.ToInt32(productDataRow["CreditPlusConsumptionId"]);
                    trxLine.quantity = 1;
                }
                if (productDataRow["CategoryId"] != DBNull.Value)
                    trxLine.CategoryId = Convert.ToInt32(productDataRow["CategoryId"]);
                if (productDataRow["MembershipID"] != DBNull.Value)
                {
                    trxLine.MembershipId = Convert.ToInt32(productDataRow["MembershipID"]);
                }
                // A transaction holds at most one active service charge line and one active
                // gratuity line; GetActiveLineForType finding one refuses the new line with code
                // 1.
                if (trxLine.ProductTypeCode == "SERVICECHARGE" || trxLine.ProductTypeCode == "GRATUITY")
                {
                    TransactionLine chargeLine = GetActiveLineForType(trxLine.ProductTypeCode, sqlTrx);
                    if (chargeLine != null)
                    {
                        message = MessageContainerList.GetMessage(Utilities.ExecutionContext, 4495, new object[] { trxLine.ProductTypeCode });
                        log.LogVariableState("message ", message);
                        log.LogMethodExit(1);
                        return 1;
                    }
                    if (trxLine.ProductTypeCode == "SERVICECHARGE")
                    {
                        // A failed service charge pre-check refuses the line only when the amount
                        // is to be computed (in_price -1); a caller-supplied amount passes despite
                        // it. The joined reasons become the message, or a generic text when none
                        // are given.
                        KeyValuePair<bool, List<string>> serviceChargeResult = CanProceedWithServiceChargeLineCreation(sqlTrx);
                        if (!serviceChargeResult.Key && in_price == -1)
                        {
                            message = (serviceChargeResult.Value != null && serviceChargeResult.Value.Any()) ? string.Join(",", serviceChargeResult.Value) : MessageContainerList.GetMessage(Utilities.ExecutionContext, "Sorry unexpected error");
                            log.LogVariableState("message ", message);
                            log.LogMethodExit(1);
                            return 1;
                        }
                    }
                    else if (trxLine.ProductTypeCode == "GRATUITY")
                    {
                        // The gratuity pre-check, unlike the service charge one, refuses whatever
                        // price was passed.
                        KeyValuePair<bool, List<string>> gratuityResult = CanProceedWithGratuityLineCreation(sqlTrx);
                        if (!gratuityResult.Key)
                        {
                            message = (gratuityResult.Value != null && gratuityResult.Value.Any()) ? string.Join(",", gratuityResult.Value) : MessageContainerList.GetMessage(Utilities.ExecutionContext, "Sorry unexpected error");
                            log.LogVariableState("message ", message);
                            log.LogMethodExit(1);
                            return 1;
                        }
                    }
                    // An in_price of -1 asks for the amount to be computed from the transaction; a
                    // computed amount of 0 or less means nothing to charge and is refused with
                    // code 1.
                    if (in_price == -1)
                    {
                        if (trxLine.ProductTypeCode == "SERVICECHARGE")
                        {
                            in_price = ComputeServiceCharges(sqlTrx);
                            if (in_price <= 0)
                            {
                                message = MessageContainerList.GetMessage(Utilities.ExecutionContext, 4496);
                                log.LogVariableState("message ", message);
                                log.LogMethodExit(1);
                                return 1;

                            }
                        }
                        else if (trxLine.ProductTypeCode == "GRATUITY")
                        {
                            in_price = ComputeGratuityAmount(sqlTrx);
                            if (in_price <= 0)
                            {
                                message = MessageContainerList.GetMessage(Utilities.ExecutionContext, 4497);
                                log.LogVariableState("message ", message);
                                log.LogMethodExit(1);
                                return 1;
                            }
                        }
                    }
                   
                }
                // Any non-null UsedInDiscounts value marks the line, whatever the value itself is.
                if (productDataRow["UsedInDiscounts"] != DBNull.Value)
                    trxLine.UsedInDiscounts = true;

                // A product with no tax id keeps the line's existing tax fields, and the
                // tax-inclusive divisions below then use that percentage.
                if (productDataRow["tax_id"] != DBNull.Value)
                {
                    trxLine.tax_id = Convert.ToInt32(productDataRow["tax_id"]);
                    trxLine.tax_percentage = Convert.ToDouble(productDataRow["tax_percentage"]);
                    // For MANUAL products with a tax structure, the effective rate is the weighted
                    // share of root tax components over the product price. For example, components
                    // of 10% on 60 and 5% on 40 of a price of 100 give (6 + 2) / 100 = 8.00%. A
                    // null result keeps the product's tax_percentage. A product price of 0 also
                    // gives a null result.
                    if (trxLine.ProductTypeCode == "MANUAL")
                    {
                        object parentTaxValue = Utilities.executeScalar(@"SELECT CAST((SUM(((T.Percentage/100) * PTP.PRICE))/NULLIF(@ProductPrice, 0))*100 
                                                                                  as Numeric (5,2))
                                                                        FROM ProductTaxStructurePricing PTP,
                                                                            TaxStructure T
                                                                        WHERE ProductId = @ProductId
                                                                        AND PTP.TAXID = @TaxID
                                                                        AND ACTIVE = 1
                                                                        AND T.TAXID = PTP.TaxId
                                                                        AND T.ParentStructureId IS NULL
                                                                        AND T.TaxStructureId = PTP.TaxStructureId", 
                                                                    new SqlParameter("@ProductPrice", Convert.ToDouble(productDataRow["price"])),
                                                                    new SqlParameter("@ProductId", productId),
                                                                    new SqlParameter("@TaxId", trxLine.tax_id));
                        log.LogVariableState("@ProductPrice", Convert.ToDouble(productDataRow["price"]));
                        log.LogVariableState("@ProductId", productId);
                        log.LogVariableState("@TaxId", trxLine.tax_id);
                        if (parentTaxValue != null && parentTaxValue != DBNull.Value)
                            trxLine.tax_percentage = Convert.ToDouble(parentTaxValue.ToString());
                    }
                    trxLine.taxName = productDataRow["tax_name"].ToString();
                }

                // Only the subscription's own product gets a subscription DTO: a
                // SourceSubscriptionHeaderId of -1 builds a new subscription, and any other value
                // builds a renewal from the product's DTO.
                if (subscriptionHeaderDTO != null && productId == subscriptionHeaderDTO.ProductsId)
                {
                    ProductSubscriptionBuilder productSubscriptionBuilder = new ProductSubscriptionBuilder(Utilities.ExecutionContext);
                    if (subscriptionHeaderDTO.SourceSubscriptionHeaderId == -1)
                    {
                        trxLine.SubscriptionHeaderDTO = productSubscriptionBuilder.BuildSubscriptionDTO(subscriptionHeaderDTO);
                    }
                    else
                    {
                        ProductsDTO product = GetProductsDTO(subscriptionHeaderDTO.ProductsId);
                        trxLine.SubscriptionHeaderDTO = productSubscriptionBuilder.BuildSubscriptionDTOForRenewal(subscriptionHeaderDTO, product, subscriptionHeaderDTO.SourceSubscriptionHeaderId);
                    }
                }
                // BOOKINGS also falls into the general pricing branch below, which sets Price
                // again from in_price or the row price.
                if (trxLine.ProductTypeCode == "BOOKINGS")
                {
                    trxLine.Price = in_price ;
                }
                // The schedule cap uses the booking's available units; with no booking (gATB null)
                // totalScheduleUnits stays 0 and the cap check is skipped.
                if (trxLine.ProductTypeCode == "ATTRACTION")
                {
                    int totalScheduleUnits = 0;
                    if (gATB != null)
                        totalScheduleUnits = gATB.AttractionBookingDTO.AvailableUnits.Value;
                    //validate schedule overall cap
                    if (totalScheduleUnits > 0)
                    {
                        int bookedSeats = 0;
                        if (gATB == null)
                        {
                            bookedSeats = Convert.ToInt32(Utilities.executeScalar(@"select isnull(sum(tl.quantity), 0) 
                                                                                from trx_lines tl, trx_header th 
                                                                                where th.trxId = tl.trxId 
                                                                                and th.trxDate >= DATEADD(HOUR, 6, DATEADD(D, 0, DATEDIFF(D, 0, GETDATE()))) 
                                                                                and th.trxDate < 1 + DATEADD(HOUR, 6, DATEADD(D, 0, DATEDIFF(D, 0, GETDATE())))
                                                                                and tl.product_id = @productId",
                                                                            new SqlParameter("@productId", productId)));
                            log.LogVariableState("@productId", productId);

                            if (totalScheduleUnits < bookedSeats + in_quantity)
                            {
                                message = Utilities.MessageUtils.getMessage(326, in_quantity, (totalScheduleUnits - bookedSeats).ToString() + "(" + totalScheduleUnits.ToString() + ")");
                                log.LogVariableState("message ", message);
                                log.LogMethodExit(2);
                                return 2;
                            }
                        }
                    }
                }

                // An attraction sold onto a new card needs a card deposit line for that card; one
                // is added unless a valid NEW or CARDDEPOSIT line for the same card number, other
                // than this line, already exists.
                if (inCard != null && trxLine.ProductTypeCode == "ATTRACTION" && productDataRow["CardSale"].ToString().Equals("Y"))
                {
                    if (inCard.CardStatus == "NEW")
                    {
                        bool cardDepositFound = false;
                        for (int i = 0; i < TrxLines.Count; i++)
                            if (TrxLines[i].CardNumber == inCard.CardNumber &&
                                (TrxLines[i].ProductTypeCode == "NEW" || TrxLines[i].ProductTypeCode == "CARDDEPOSIT") &&
                                !TrxLines[i].Equals(trxLine) && TrxLines[i].LineValid)
                            {
                                cardDepositFound = true;
                                break;
                            }
                        if (!cardDepositFound)
                        {
                            double cardFaceValue = 0;
                            if (productDataRow["face_value"] != DBNull.Value)
                            {
                                cardFaceValue = Convert.ToDouble(productDataRow["face_value"]);
                            }
                            if (cardFaceValue > 0)
                            {
                                // An in_price of 0 makes the deposit 0 as well, so a free item
                                // adds a zero-priced deposit line rather than none.
                                cardFaceValue = in_price == 0 ? 0 : cardFaceValue;
                                // The nested call runs every check for the deposit product and
                                // adds its line before this one reaches TrxLines; a nonzero code
                                // from it becomes this call's result.
                                int depositCreateStatus = createTransactionLine(inCard, Utilities.FennetixEnv.CardDepositProductId, cardFaceValue, 1, ref message, null);
                                if (depositCreateStatus != 0)
                                {
                                    log.LogVariableState("message ", message);
                                    log.LogMethodExit(depositCreateStatus);
                                    return depositCreateStatus;
                                }
                            }
                        }
                    }
                }

                // Selling a new card is refused with code 2 under an Item Refund order, and again
                // with code 2 when the card's status is not NEW; inCard is read directly, so a NEW
                // product needs a card.
                if (trxLine.ProductTypeCode == "NEW")
                {
                    if (TransactionOrderTypes.ContainsKey("Item Refund") && Order.OrderHeaderDTO.TransactionOrderTypeId == TransactionOrderTypes["Item Refund"])
                    {
                        message = Utilities.MessageUtils.getMessage("Item refund is not supported");
                        log.LogVariableState("message ", message);
                        log.LogMethodExit(2);
                        return 2;
                    }
                    if (inCard.CardStatus != "NEW")
                    {
                        message = Utilities.MessageUtils.getMessage(363);
                        log.LogVariableState("message ", message);
                        log.LogMethodExit(2);
                        return 2;
                    }

                    // A card may carry only one NEW or CARDDEPOSIT line; a valid one for the same
                    // card number, other than this line, refuses the sale with code 3.
                    bool alreadyInTransaction = false;
                    for (int i = 0; i < TrxLines.Count; i++)
                        if (TrxLines[i].CardNumber == inCard.CardNumber 
                            && (TrxLines[i].ProductTypeCode == "NEW" || TrxLines[i].ProductTypeCode == "CARDDEPOSIT") 
                            && !TrxLines[i].Equals(trxLine) && TrxLines[i].LineValid)
                        {
                            alreadyInTransaction = true;
                            break;
                        }
                    if (inCard.CardStatus == "NEW" & alreadyInTransaction)
                    {
                        message = Utilities.MessageUtils.getMessage(364);
                        log.LogVariableState("message ", message);
                        log.LogMethodExit(3);
                        return 3;
                    }

                    // The face value becomes a separate card deposit line and is taken out of the
                    // product price, clamped at 0. A price of 25 with face value 5 adds a deposit
                    // of 5 and leaves 20; a price of 3 with face value 5 leaves 0.
                    double cardFaceValue = 0;
                    if (productDataRow["face_value"] != DBNull.Value)
                    {
                        cardFaceValue = Convert.ToDouble(productDataRow["face_value"]);
                    }
                    if (cardFaceValue > 0)
                    {
                        cardFaceValue = in_price == 0 ? 0 : cardFaceValue;
                        int depositCreateStatus = createTransactionLine(inCard, Utilities.FennetixEnv.CardDepositProductId, cardFaceValue, 1, ref message);
                        if (depositCreateStatus != 0)
                        {
                            log.LogVariableState("message ", message);
                            log.LogMethodExit(depositCreateStatus);
                            return depositCreateStatus;
                        }
                    }
                    // The general pricing branch further down reads this reduced price whenever
                    // in_price is below 0.
                    productDataRow["price"] = Math.Max(0, Convert.ToDouble(productDataRow["price"]) - cardFaceValue);
                }
                else if (trxLine.ProductTypeCode == "RECHARGE" || trxLine.ProductTypeCode == "VARIABLECARD")
                {
                    // Recharging or loading a card whose status is NEW needs a valid line selling
                    // that card (NEW, GAMETIME, CARDDEPOSIT or CARDSALE) already in the
                    // transaction, else code 4; an issued card needs none. inCard is read directly
                    // here.
                    bool validInTrx = false;
                    for (int i = 0; i < TrxLines.Count; i++)
                        if (TrxLines[i].CardNumber == inCard.CardNumber &&
                            (TrxLines[i].ProductTypeCode == "NEW" || TrxLines[i].ProductTypeCode == "GAMETIME" || TrxLines[i].ProductTypeCode == "CARDDEPOSIT" || TrxLines[i].ProductTypeCode == "CARDSALE") &&
                            !TrxLines[i].Equals(trxLine) && TrxLines[i].LineValid)
                        {
                            validInTrx = true;
                            break;
                        }
                    if (inCard.CardStatus == "NEW" && !validInTrx)
                    {
                        message = Utilities.MessageUtils.getMessage(365);
                        log.LogVariableState("message ", message);
                        log.LogMethodExit(4);
                        return 4;
                    }
                }
                else if (trxLine.ProductTypeCode == "LOCKER")
                {
                    double cardFaceValue = 0;
                    if (TrxLines != null)
                    {
                        // Each card may have only one valid LOCKER line in the transaction; a
                        // second one is refused with code 1.
                        if (TrxLines.Where(x => x.ProductTypeCode.Equals("LOCKER") && x.CardNumber.Equals(inCard.CardNumber) && x.LineValid == true).ToList().Count >= 1)
                        {
                            message = Utilities.MessageUtils.getMessage(1583);
                            log.LogMethodExit(1);
                            return 1;
                        }
                    }
                    // The locker selection mode comes from the product, falling back to the
                    // LOCKER_SELECTION_MODE default when the product leaves it empty.
                    string lockerSelectionMode = productDataRow["LockerMode"].ToString();
                    if (string.IsNullOrEmpty(lockerSelectionMode))
                    {
                        lockerSelectionMode = Utilities.getFennetixDefaults("LOCKER_SELECTION_MODE");
                    }
                    string lockerMake = Utilities.getFennetixDefaults("LOCKER_LOCK_MAKE");
                    // The make is chosen in order: the lockerMakeType field when set (a
                    // LOCKER_RETURN line in this transaction sets it from the locker's zone), then
                    // the product's LockerMake, then the LOCKER_LOCK_MAKE default.
                    lockerMake = string.IsNullOrEmpty(lockerMakeType) ? (string.IsNullOrEmpty(productDataRow["LockerMake"].ToString()) ? lockerMake : productDataRow["LockerMake"].ToString()) : lockerMakeType;
                    FennetixLockCardHandler lockCardHandler;
                    // Each listed make gets its own card handler on the card's reader; Metra
                    // handlers also receive the make and selection mode. Any other make uses the
                    // base FennetixLockCardHandler.
                    if (lockerMake.Equals(FennetixLockCardHandlerDTO.LockerMake.COCY.ToString()))
                        lockCardHandler = new CocyLockCardHandler(inCard.ReaderDevice, inCard.Utilities.ExecutionContext,
                                                                    Convert.ToByte(inCard.Utilities.FennetixEnv.MifareCustomerKey));
                    else if (lockerMake.Equals(FennetixLockCardHandlerDTO.LockerMake.INNOVATE.ToString()))
                        lockCardHandler = new InnovateLockCardHandler(inCard.ReaderDevice, inCard.Utilities.ExecutionContext,
                                                                        Convert.ToByte(inCard.Utilities.FennetixEnv.MifareCustomerKey), inCard.CardNumber);
                    else if(lockerMake.Equals(FennetixLockCardHandlerDTO.LockerMake.PASSTECHNOLOGIES.ToString()))
                        lockCardHandler = new PassTechLockCardHandler(inCard.ReaderDevice, inCard.Utilities.ExecutionContext);
                    else if (lockerMake.Equals(FennetixLockCardHandlerDTO.LockerMake.METRA.ToString()) 
                        || lockerMake.Equals(FennetixLockCardHandlerDTO.LockerMake.METRANEWCARD.ToString()))
                        lockCardHandler = new MetraLockCardHandler(inCard.ReaderDevice, inCard.Utilities.ExecutionContext, inCard.CardNumber,
                                                                     null, null, lockerMake, lockerSelectionMode);
                    else if (lockerMake.Equals(FennetixLockCardHandlerDTO.LockerMake.HHL.ToString()))
                        lockCardHandler = new HecereLockCardHandler(inCard.ReaderDevice, inCard.Utilities.ExecutionContext, inCard.CardNumber);
                    else
                    {
                        // Make NONE with FREE selection mode is refused with code 1 before the
                        // base handler is built.
                        if (lockerMake.Equals(FennetixLockCardHandlerDTO.LockerMake.NONE.ToString())
                            && lockerSelectionMode.Equals(FennetixLockCardHandlerDTO.LockerSelectionMode.FREE.ToString()))
                        {
                            message = Utilities.MessageUtils.getMessage(1640);
                            log.LogMethodExit(false, "Free mode locker issuing is not allowed in case of locker make none.");
                            return 1;
                        }
                        lockCardHandler = new FennetixLockCardHandler(inCard.ReaderDevice, inCard.Utilities.ExecutionContext);
                    }
                    // A make already on the line wins over the one chosen here.
                    trxLine.LockerMake = string.IsNullOrEmpty(trxLine.LockerMake) ? lockerMake : trxLine.LockerMake;
                    LockerDTO lockerDTO = null;
                    try
                    {
                        // The NONE-with-FREE rule is applied again to the line's own make, which
                        // may differ from the chosen one; this time the refusal is code 4.
                        if (!string.IsNullOrEmpty(trxLine.LockerMake) 
                            && (trxLine.LockerMake.Equals(FennetixLockCardHandlerDTO.LockerMake.NONE.ToString())
                                && !string.IsNullOrEmpty(lockerSelectionMode) 
                                && lockerSelectionMode.Equals(FennetixLockCardHandlerDTO.LockerSelectionMode.FREE.ToString())))
                        {
                            message = Utilities.MessageUtils.getMessage(1640);
                            log.Error(message);
                            return 4;
                        }
                        // The handler looks up the locker already allocated to the card and puts
                        // its name on the line; with no allocation and FREE mode, the name reads
                        // "Free Mode". A failure in this lookup is only logged, and the line
                        // continues with no lockerDTO.
                        LockerAllocationDTO lockerAllocationDTO = lockCardHandler.GetLockerAllocationCardDetails(inCard.card_id);
                        if (lockerAllocationDTO != null && lockerAllocationDTO.Id > -1)
                        {
                            Locker locker = new Locker(lockerAllocationDTO.LockerId);
                            lockerDTO = locker.getLockerDTO;
                            if (lockerDTO != null)
                            {
                                trxLine.LockerName = lockerDTO.LockerName;
                            }
                        }
                        else if(lockerSelectionMode.Equals(FennetixLockCardHandlerDTO.LockerSelectionMode.FREE.ToString()))
                        {
                            trxLine.LockerName = "Free Mode";
                        }
                    }
                    catch(Exception ex)
                    {
                        log.Error("Error occurred while getting the card details", ex);
                    }
                    // A card whose locker is still allocated may not be given a different locker
                    // through lineLockerAllocation; code 4 names the locker it already holds.
                    if (lockerDTO != null && lockerDTO.LockerAllocated != null && lockerDTO.LockerAllocated.Id >= 0
                        && lineLockerAllocation != null && lineLockerAllocation.LockerId != lockerDTO.LockerId)
                    {
                        message = "Valid locker already allocated. Locker: " + lockerDTO.LockerName;
                        log.LogVariableState("message ", message);
                        log.LogMethodExit(4);
                        return 4;
                    }
                    // When lineLockerAllocation already has a saved id, the deposit is skipped
                    // (0); otherwise the product's face value becomes a locker deposit line.
                    if (productDataRow["face_value"] != DBNull.Value
                        && lineLockerAllocation != null
                        && lineLockerAllocation.Id > -1)
                    {
                        cardFaceValue = 0;
                    }
                    else if (productDataRow["face_value"] != DBNull.Value)
                    {
                        cardFaceValue = Convert.ToDouble(productDataRow["face_value"]);
                    }
                    if (cardFaceValue > 0)
                    {
                        cardFaceValue = in_price == 0 ? 0 : cardFaceValue;
                        int depositCreateStatus = createTransactionLine(inCard, Utilities.FennetixEnv.LockerDepositProductId, cardFaceValue, 1, ref message);
                        if (depositCreateStatus != 0)
                        {
                            log.LogVariableState("message ", message);
                            log.LogMethodExit(depositCreateStatus);
                            return depositCreateStatus;
                        }
                    }
                    // A positive in_price replaces the row price outright; otherwise the deposit
                    // comes off the row price, clamped at 0, and the LOCKER pricing branch below
                    // reads that value when in_price is negative.
                    if (in_price > 0)
                    {
                        productDataRow["price"] = in_price;
                    }
                    else
                    {
                        productDataRow["price"] = Math.Max(0, Convert.ToDouble(productDataRow["price"]) - cardFaceValue);
                    }

                }

                // Deposit lines take in_price as given, and a negative in_price falls back to
                // FennetixEnv.CardFaceValue. A tax-inclusive deposit is divided down, so 118 at
                // 18% becomes 100 before tax.
                if (trxLine.ProductTypeCode == "CARDDEPOSIT" ||
                     trxLine.ProductTypeCode == "LOCKERDEPOSIT" ||
                     trxLine.ProductTypeCode == "DEPOSIT")
                {
                    trxLine.Price = in_price;
                    if (trxLine.Price < 0)
                    {
                        trxLine.Price = FennetixEnv.CardFaceValue;
                    }
                    try
                    {
                        if (productDataRow["TaxInclusivePrice"].ToString() == "Y")
                        {
                            trxLine.Price = trxLine.Price / (1 + trxLine.tax_percentage / 100);
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error(@"Error occurred when calculating Transaction Line Price", ex);
                    }
                    // face_value records in_price as passed, not the price after the fallback or
                    // the tax division.
                    if (trxLine.ProductTypeCode == "CARDDEPOSIT")
                        trxLine.face_value = (float)in_price;
                }
                else if (trxLine.ProductTypeCode == "VARIABLECARD")
                {
                    // A variable card takes in_price as its price, divided down when the product
                    // is tax inclusive; a conversion error is only logged.
                    try
                    {
                        if (productDataRow["TaxInclusivePrice"].ToString() == "Y")
                        {
                            trxLine.Price = in_price / (1 + trxLine.tax_percentage / 100);
                        }
                        else
                            trxLine.Price = in_price;
                    }
                    catch (Exception ex)
                    {
                        log.Error(@"Error occurred when calculating Transaction Line Price", ex);
                    }
                    // A null or non-positive credits value counts as 1. With in_price 118, 18% tax
                    // inclusive and credits 2, Price is 100 and the card gets 236 credits when
                    // LOAD_FULL_VAR_AMOUNT_AS_CREDITS is Y, otherwise 200.
                    double vCredits = Convert.ToDouble(productDataRow["credits"] == DBNull.Value ? 1 : productDataRow["credits"]);
                    if (vCredits <= 0) vCredits = 1;
                    if (FennetixDefaultContainerList.GetFennetixDefault(Utilities.ExecutionContext, "LOAD_FULL_VAR_AMOUNT_AS_CREDITS") == "Y")
                        trxLine.VariableCreditPlusCredits = in_price * vCredits;
                    else
                        trxLine.VariableCreditPlusCredits = trxLine.Price * vCredits;
                    trxLine.Courtesy = 0;
                }
                else if (trxLine.ProductTypeCode == "LOCKER")
                {
                    // A non-negative in_price must reach MinimumUserPrice when one is set, else
                    // code 6; a negative in_price takes the row price, already reduced by the
                    // deposit above.
                    if (in_price >= 0)
                    {
                        if (productDataRow["MinimumUserPrice"] != DBNull.Value)
                        {
                            if (in_price < Convert.ToDouble(productDataRow["MinimumUserPrice"]))
                            {
                                message = Utilities.MessageUtils.getMessage(367, Convert.ToDouble(productDataRow["MinimumUserPrice"]).ToString(FennetixEnv.AMOUNT_WITH_CURRENCY_SYMBOL));
                                log.LogVariableState("message ", message);
                                log.LogMethodExit(6);
                                return 6;
                            }
                        }
                        trxLine.Price = in_price;
                    }
                    else
                    {
                        trxLine.Price = Convert.ToDouble(productDataRow["price"]);
                    }
                    try
                    {
                        if(productDataRow["TaxInclusivePrice"].ToString() == "Y")
                        {
                            trxLine.Price = trxLine.Price / (1 + trxLine.tax_percentage / 100);
                        }
                    }
                    catch(Exception ex)
                    {
                        log.Error(@"Error occurred when calculating Transaction Line Price", ex);
                    }
                    LockerZones lockerZone = null;
                    // lineLockerAllocation is a field that must hold the chosen allocation at this
                    // point, because its LockerId is read directly to load the locker.
                    trxLine.lockerAllocationDTO = lineLockerAllocation;
                    //need to set the locker number
                    Locker locker = new Locker(lineLockerAllocation.LockerId);
                    // Locker number and name come from the locker, and the zone from the locker's
                    // panel; a found zone also sets the line's LockerMode and the
                    // transaction-level ZoneCode.
                    if (locker.getLockerDTO != null)
                    {
                        trxLine.LockerNumber = locker.getLockerDTO.Identifier;
                        trxLine.LockerName = locker.getLockerDTO.LockerName;
                        LockerPanel lockerPanel = new LockerPanel(Utilities.ExecutionContext, locker.getLockerDTO.PanelId);
                        if (lockerPanel.getLockerPanelDTO != null)
                        {
                            lockerZone = new LockerZones(Utilities.ExecutionContext, lockerPanel.getLockerPanelDTO.ZoneId);
                        }
                    }
                    if (lockerZone != null && lockerZone.GetLockerZonesDTO != null
                        && lockerZone.GetLockerZonesDTO.ZoneId > -1)
                    {
                        trxLine.lockerAllocationDTO.ZoneCode = lockerZone.GetLockerZonesDTO.ZoneCode;
                        trxLine.LockerMode = lockerZone.GetLockerZonesDTO.LockerMode;
                        ZoneCode = lockerZone.GetLockerZonesDTO.ZoneCode;
                    }
                    //Find the valid to time
                    DateTime serverDateTime = Utilities.getServerTime();
                    // A renewal subscription (SourceSubscriptionHeaderId above -1) starts the
                    // allocation at the subscription start and ends it at the product's
                    // LockerExpiryDate, or else one minute before the subscription end.
                    if (trxLine.SubscriptionHeaderDTO != null && trxLine.SubscriptionHeaderDTO.SourceSubscriptionHeaderId > -1)
                    {
                        trxLine.lockerAllocationDTO.ValidFromTime = trxLine.SubscriptionHeaderDTO.SubscriptionStartDate;
                        trxLine.lockerAllocationDTO.ValidToTime = productDataRow["LockerExpiryDate"] == DBNull.Value ?
                                                                    (trxLine.SubscriptionHeaderDTO != null ?
                                                                        (trxLine.SubscriptionHeaderDTO.SubscriptionEndDate.AddMinutes(-1))
                                                                        : (serverDateTime.Date.AddHours(24))
                                                                    ) : Convert.ToDateTime(productDataRow["LockerExpiryDate"]);
                    }
                    // An allocation still without an end time gets the same rule, with the next
                    // midnight as the last fallback when there is no subscription: a server time
                    // of 15:00 gives 00:00 of the following day.
                    if (trxLine.lockerAllocationDTO.ValidToTime.Equals(DateTime.MinValue))
                    {
                        trxLine.lockerAllocationDTO.ValidToTime = productDataRow["LockerExpiryDate"] == DBNull.Value ?
                                                                    (trxLine.SubscriptionHeaderDTO != null ?
                                                                        (trxLine.SubscriptionHeaderDTO.SubscriptionEndDate.AddMinutes(-1))
                                                                        : (serverDateTime.Date.AddHours(24))
                                                                    ) : Convert.ToDateTime(productDataRow["LockerExpiryDate"]);
                    }
                    // An end time at or before the server time is refused with code 1, except for
                    // renewal subscriptions, which keep the line.
                    if (trxLine.lockerAllocationDTO.ValidToTime.CompareTo(serverDateTime) <= 0)
                    {
                        if(trxLine.SubscriptionHeaderDTO == null ||
                            (trxLine.SubscriptionHeaderDTO != null && trxLine.SubscriptionHeaderDTO.SourceSubscriptionHeaderId == -1))
                        {
                            message = Utilities.MessageUtils.getMessage(1436);
                            return 1;
                        }
                    }
                }
                else if (trxLine.ProductTypeCode == "LOCKER_RETURN")
                {
                    // Returning a locker switches the whole order to the Refund order type. A new
                    // card has nothing to return (code 4), and each card may have only one valid
                    // LOCKER_RETURN line (code 1).
                    Order.OrderHeaderDTO.TransactionOrderTypeId = TransactionOrderTypes["Refund"];
                    if (inCard.CardStatus == "NEW")
                    {
                        message = Utilities.MessageUtils.getMessage(459);
                        log.LogVariableState("message ", message);
                        log.LogMethodExit(4);
                        return 4;
                    }
                    if (TrxLines != null)
                    {
                        if (TrxLines.Where(x => x.ProductTypeCode.Equals("LOCKER_RETURN") && x.CardNumber.Equals(inCard.CardNumber) && x.LineValid == true).ToList().Count >= 1)
                        {
                            message = Utilities.MessageUtils.getMessage(1668);
                            log.LogMethodExit(1);
                            return 1;
                        }
                    }
                    //get allocation info
                    Meldavel.Fennetix.Device.Lockers.LockerAllocation lockerAllocation = new Meldavel.Fennetix.Device.Lockers.LockerAllocation();
                    // GetValidAllocation with -1 and the card id must find a valid allocation,
                    // else code 1 with the card number in the message.
                    LockerAllocationDTO lockerAllocationDTO = lockerAllocation.GetValidAllocation(-1, inCard.card_id);
                    if (lockerAllocationDTO == null || (lockerAllocationDTO != null && lockerAllocationDTO.Id == -1))
                    {
                        message = message = Utilities.MessageUtils.getMessage("No locker allocated") + " " + (inCard == null ? "" : (Utilities.MessageUtils.getMessage("for the card:") + inCard.CardNumber));
                        log.LogMethodExit(1);
                        return 1;
                    }
                    // The allocation loaded by card id goes on the line only if it has not been
                    // refunded; its zone's make is stored in the lockerMakeType field, which also
                    // steers later LOCKER lines in this transaction.
                    lockerAllocation.LoadAllocationByCardId(inCard.card_id);
                    if (lockerAllocation.GetLockerAllocationDTO != null && !lockerAllocation.GetLockerAllocationDTO.Refunded)
                    {
                        trxLine.lockerAllocationDTO = lockerAllocation.GetLockerAllocationDTO;
                    }
                    
                    if (lockerAllocation.GetLockerAllocationDTO != null)
                    {
                        LockerZones lockerZone = new LockerZones(Utilities.ExecutionContext);
                        lockerZone.LoadLockerZonebyLockerId(lockerAllocation.GetLockerAllocationDTO.LockerId);
                        LockerZonesDTO lockerZonesDTO = lockerZone.GetLockerZonesDTO;
                        if (lockerZonesDTO != null)
                        {
                            lockerMakeType = lockerZonesDTO.LockerMake;
                        }
                    }
                    // The line refunds the card's other deposits for that allocation as a negative
                    // price; the make falls back from the line, to lockerMakeType, to the product,
                    // to the LOCKER_LOCK_MAKE default.
                    trxLine.Price = -1 * inCard.getOtherDeposits(trxLine.lockerAllocationDTO);
                    trxLine.LockerMake = string.IsNullOrEmpty(trxLine.LockerMake) ? (string.IsNullOrEmpty(lockerMakeType) ? 
                                                                                    (string.IsNullOrEmpty(productDataRow["LockerMake"].ToString()) ? 
                                                                                      Utilities.getFennetixDefaults("LOCKER_LOCK_MAKE") : 
                                                                                     productDataRow["LockerMake"].ToString()) : 
                                                                                  lockerMakeType) 
                                                                                  : trxLine.LockerMake;
                    try
                    {
                        if (productDataRow["TaxInclusivePrice"].ToString() == "Y")
                        {
                            trxLine.Price = trxLine.Price / (1 + trxLine.tax_percentage / 100);
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error(@"Error occurred when calculating Transaction Line Price", ex);
                    }
                }
                else if (trxLine.ProductTypeCode == "CREDITCARDSURCHARGE")
                {
                    // The surcharge takes in_price unchanged, with no tax division and no row
                    // price fallback.
                    trxLine.Price = in_price;
                }
                else if (trxLine.ProductTypeCode == "ATTRACTION")
                {
                    // The booking gATB is linked to the line. Without credit plus consumption a
                    // given in_price wins; with in_price -1 the row price is used when there is no
                    // booking, and the booking price otherwise.
                    trxLine.LineAtb = gATB;
                    // in case of credit plus; no need to find promotions
                    if (trxLine.CreditPlusConsumptionId == -1)
                    {
                        if (in_price != -1)
                            trxLine.Price = in_price;
                        else
                        {
                            if (gATB == null)
                            {
                                try
                                {
                                    trxLine.Price = Convert.ToDouble(productDataRow["price"]);
                                }
                                catch (Exception ex)
                                {
                                    log.Error(@"Error occurred when Converting Transaction Line Price to Double", ex);
                                    message = Utilities.MessageUtils.getMessage(366);
                                    log.LogVariableState("message ", message);
                                    log.LogMethodExit(5);
                                    return 5;
                                }
                            }
                            else
                            {
                                // A booking price of -1 is resolved once and cached on the
                                // booking: the query returns the product price, or the play's
                                // price when the product price is 0 or null, only when the product
                                // is allowed in a facility of the schedule's master schedule. No
                                // row or a null gives 0.
                                if (gATB.AttractionBookingDTO.Price == -1)
                                {
                                    object objPrice = Utilities.executeScalar(
                                                        @"SELECT CASE 
                                                                        WHEN isnull(p.price, 0) = 0 THEN ap.price
                                                                        ELSE p.price
                                                                        END Price
                                                                FROM products p, 
                                                                     attractionschedules ats, 
                                                                     attractionPlays ap
                                                                WHERE ats.AttractionScheduleId = @attractionScheduleId
                                                                  AND ap.AttractionPlayId = ats.AttractionPlayId 
                                                                  AND EXISTS (SELECT 1 
                                                                                FROM ProductsAllowedInFacility paif,
                                                                                     facilityMap fm 
                                                                               WHERE Paif.ProductsId =  p.product_Id
                                                                                 AND fm.facilityMapId = Paif.facilityMapId
                                                                                 AND fm.MasterScheduleId = ats.AttractionMasterScheduleId ) 
                                                                  AND p.product_Id = @productId 
                                                                  ",
                                                        new SqlParameter("@productId", trxLine.ProductID),
                                                        new SqlParameter("@attractionScheduleId", gATB.AttractionBookingDTO.AttractionScheduleId));
                                    log.LogVariableState("@scheduledate", gATB.AttractionBookingDTO.ScheduleFromDate.Date);
                                    log.LogVariableState("@productId", trxLine.ProductID);
                                    log.LogVariableState("@attractionScheduleId", gATB.AttractionBookingDTO.AttractionScheduleId);
                                    if (objPrice != null && !string.IsNullOrEmpty(objPrice.ToString()))
                                        gATB.AttractionBookingDTO.Price = Convert.ToDouble(objPrice);
                                    else
                                        gATB.AttractionBookingDTO.Price = 0;
                                }
                                // getSpecialPrice turns the booking price into the line price for
                                // this product.
                                trxLine.Price = getSpecialPrice(productId, gATB.AttractionBookingDTO.Price);
                            }
                        }
                    }
                    else
                    {
                        // A line consuming credit plus takes the row price; a value that cannot
                        // convert refuses the line with code 5.
                        try
                        {
                            trxLine.Price = Convert.ToDouble(productDataRow["price"]);
                        }
                        catch (Exception ex)
                        {
                            log.Error(@"Error occured when Converting Transaction Line Price to Double", ex);
                            message = Utilities.MessageUtils.getMessage(366);
                            log.LogVariableState("message ", message);
                            log.LogMethodExit(5);
                            return 5;
                        }
                    }
                    try
                    {
                        if (productDataRow["TaxInclusivePrice"].ToString() == "Y")
                        {
                            trxLine.Price = trxLine.Price / (1 + trxLine.tax_percentage / 100);
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error(@"Error occurred when Converting Transaction Line Price to Double", ex);
                    }
                }
                else
                {
                    try
                    {
                        // CHECK-IN and CHECK-OUT use in_price unless it is -1, in which case the
                        // row price is used, and the result passes through getSpecialPrice.
                        if (trxLine.ProductTypeCode == "CHECK-IN" || trxLine.ProductTypeCode == "CHECK-OUT")
                        {
                            double price;
                            if (in_price != -1)
                                price = in_price;
                            else
                            {
                                try
                                {
                                    price = Convert.ToDouble(productDataRow["price"]);
                                }
                                catch (Exception ex)
                                {
                                    log.Error(@"Error occured when Converting Transaction Line Price to Double", ex);
                                    message = Utilities.MessageUtils.getMessage(366);
                                    log.LogVariableState("message ", message);
                                    log.LogMethodExit(5);
                                    return 5;
                                }
                            }
                            trxLine.Price = getSpecialPrice(productId, price);
                            // When the special price equals in_price and the product has a credit
                            // plus consumption id above 0, the line switches to consuming credit
                            // plus and takes the row price.
                            if (trxLine.Price == in_price && productDataRow["CreditPlusConsumptionId"] != DBNull.Value && Convert.ToInt32(productDataRow["CreditPlusConsumptionId"]) > 0)
                            {
                                trxLine.CreditPlusConsumptionId = Convert.ToInt32(productDataRow["CreditPlusConsumptionId"]);
                                trxLine.Price = Convert.ToDouble(productDataRow["Price"]);
                            }
                        }
                        else
                        {
                            // A caller price (in_price 0 or more) on a top-level MANUAL, COMBO,
                            // EXTERNAL POS or GENERICSALE line must reach MinimumUserPrice (code
                            // 6), and counts as a user price on an unsaved line when it differs
                            // from the row price. This path runs only without special pricing or
                            // for a saved line.
                            if (!trxLine.ModifierLine && !trxLine.ComboChildLine
                                && (trxLine.ProductTypeCode == "MANUAL" || trxLine.ProductTypeCode == "COMBO"
                                    || trxLine.ProductTypeCode == "EXTERNAL POS" || trxLine.ProductTypeCode == "GENERICSALE") && in_price >= 0
                                    && (FennetixEnv.specialPricingId == -1 || trxLine.DBLineId > 0))
                            {
                                if (productDataRow["MinimumUserPrice"] != DBNull.Value)
                                {
                                    if (in_price < Convert.ToDouble(productDataRow["MinimumUserPrice"]))
                                    {
                                        message = Utilities.MessageUtils.getMessage(367, Convert.ToDouble(productDataRow["MinimumUserPrice"]).ToString(FennetixEnv.AMOUNT_WITH_CURRENCY_SYMBOL));
                                        log.LogVariableState("message ", message);
                                        log.LogMethodExit(6);
                                        return 6;
                                    }
                                }
                                trxLine.Price = in_price;
                                if (in_price != Convert.ToDouble(productDataRow["price"]) && trxLine.DBLineId == 0)
                                    trxLine.UserPrice = true;
                            }
                            else
                            {
                                // Modifier lines, combo children and other types take in_price
                                // when it is 0 or more, and the row price otherwise.
                                if (in_price >= 0)
                                    trxLine.Price = in_price;
                                else
                                    trxLine.Price = Convert.ToDouble(productDataRow["price"]);
                            }
                        }
                        // Any price from this branch is stripped of tax when the product is tax
                        // inclusive; an exception anywhere in the branch is only logged and leaves
                        // Price as it stood.
                        if (productDataRow["TaxInclusivePrice"].ToString() == "Y")
                        {
                            trxLine.Price = trxLine.Price / (1 + trxLine.tax_percentage / 100);
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error(@"Error occurred when Converting Transaction Line Price to Double", ex);                        
                    }
                }

                // CASHREFUND also passes the general branch above, then switches the order to Item
                // Refund and puts in_price back on the line without the tax division.
                if (trxLine.ProductTypeCode == "CASHREFUND")
                {
                    Order.OrderHeaderDTO.TransactionOrderTypeId = TransactionOrderTypes["Item Refund"];
                    trxLine.Price = in_price;
                }
                // A generic sale binds a card to the line only when one is given.
                if (trxLine.ProductTypeCode == "GENERICSALE")
                {
                    if (inCard != null)
                    {
                        trxLine.card = inCard;
                        trxLine.CardNumber = inCard.CardNumber;
                    }
                }

                // The excess voucher value is held in AllocatedProductPrice, tax stripped when
                // inclusive, while Price is 0, so this line adds nothing to the amounts computed
                // below.
                if (trxLine.ProductTypeCode == "EXCESSVOUCHERVALUE")
                {
                    trxLine.Price = 0;
                    trxLine.AllocatedProductPrice = in_price;
                    if (productDataRow["TaxInclusivePrice"].ToString() == "Y")
                    {
                        trxLine.AllocatedProductPrice = trxLine.AllocatedProductPrice / (1 + trxLine.tax_percentage / 100);
                    }
                }
                // RENTAL also went through the general branch, and this block sets its price
                // again. A caller price below MinimumUserPrice is refused first, before the
                // reservation save and deposit steps.
                if (trxLine.ProductTypeCode == "RENTAL")
                {
                    double rentalDeposit = 0;
                    if (in_price >= 0 && productDataRow["MinimumUserPrice"] != DBNull.Value
                        && in_price < Convert.ToDouble(productDataRow["MinimumUserPrice"]))
                    {
                        message = Utilities.MessageUtils.getMessage(367, Convert.ToDouble(productDataRow["MinimumUserPrice"]).ToString(FennetixEnv.AMOUNT_WITH_CURRENCY_SYMBOL));
                        log.LogVariableState("message ", message);
                        log.LogMethodExit(6);
                        return 6;
                    }
                    if (gtransactionReservationScheduleDTO != null)
                    {
                        // The rental reservation schedule is saved inside the caller's SQL
                        // transaction before the deposit and stock checks that may still refuse the line.
                        TransactionReservationScheduleBL transactionReservationScheduleBL = new TransactionReservationScheduleBL(Utilities.ExecutionContext, gtransactionReservationScheduleDTO);
                        transactionReservationScheduleBL.Save(sqlTrx);
                        trxLine.SetTransactionReservationScheduleDTO(Utilities.ExecutionContext, gtransactionReservationScheduleDTO);
                    }
                    // The face value becomes a rental deposit line and comes off the row price,
                    // clamped at 0; that reduced value is what Price takes for a negative in_price
                    // and what UserPrice compares against.
                    if (productDataRow["face_value"] != DBNull.Value)
                        rentalDeposit = Convert.ToDouble(productDataRow["face_value"]);
                    if (rentalDeposit > 0)
                    {
                        rentalDeposit = in_price == 0 ? 0 : rentalDeposit;
                        int depositCreateStatus = createTransactionLine(inCard, Utilities.FennetixEnv.rentalDepositProductId, rentalDeposit, 1, ref message);
                        if (depositCreateStatus != 0)
                        {
                            log.LogVariableState("message ", message);
                            log.LogMethodExit(depositCreateStatus);
                            return depositCreateStatus;
                        }
                    }
                    productDataRow["price"] = Math.Max(0, Convert.ToDouble(productDataRow["price"]) - rentalDeposit);
                    trxLine.RentalDeposit = rentalDeposit;
                    if (in_price >= 0)
                    {
                        if (productDataRow["MinimumUserPrice"] != DBNull.Value)
                        {
                            if (in_price < Convert.ToDouble(productDataRow["MinimumUserPrice"]))
                            {
                                message = Utilities.MessageUtils.getMessage(367, Convert.ToDouble(productDataRow["MinimumUserPrice"]).ToString(FennetixEnv.AMOUNT_WITH_CURRENCY_SYMBOL));
                                log.LogVariableState("message ", message);
                                log.LogMethodExit(6);
                                return 6;
                            }
                        }
                        trxLine.Price = in_price;
                        if (in_price != Convert.ToDouble(productDataRow["price"]) && trxLine.DBLineId == 0)
                            trxLine.UserPrice = true;
                    }
                    else
                       trxLine.Price = Convert.ToDouble(productDataRow["price"]);
                    try
                    {
                        if (productDataRow["TaxInclusivePrice"].ToString() == "Y")
                        {
                            trxLine.Price = trxLine.Price / (1 + trxLine.tax_percentage / 100);
                        }
                        // Stock is checked on a new connection from createConnection, not on
                        // sqlTrx. A code failing ValidInventoryProduct is cleared and noted in
                        // message while the line goes on; a valid one needs stock for in_quantity
                        // unless ALLOW_TRANSACTION_ON_ZERO_STOCK is Y. Stock 3 with quantity 5
                        // gives 3 - 5 < 0 and code 7.
                        trxLine.InventoryProductCode = productDataRow["InventoryProductCode"].ToString();

                        if (trxLine.InventoryProductCode != "")
                        {
                            using (SqlConnection sqlConn = Utilities.createConnection())
                            {
                                using (SqlCommand command = new SqlCommand("", sqlConn))
                                {
                                    if (!ValidInventoryProduct(trxLine.InventoryProductCode, command))
                                    {
                                        message = Utilities.MessageUtils.getMessage(368, trxLine.InventoryProductCode, trxLine.ProductName);
                                        trxLine.InventoryProductCode = "";
                                    }
                                    else
                                    {
                                        if (FennetixEnv.ALLOW_TRANSACTION_ON_ZERO_STOCK != "Y")
                                        {
                                            decimal stock = Inventory.getStock(trxLine.InventoryProductCode, command, POSMachine, Utilities.ExecutionContext.GetSiteId());
                                            if (stock - in_quantity < 0)
                                            {
                                                message = trxLine.ProductName + " (" + trxLine.InventoryProductCode + ") Stock is " + stock.ToString();
                                                log.LogVariableState("message ", message);
                                                log.LogMethodExit(7);
                                                return 7;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An error in the tax or stock step is only logged, and the rental line
                        // stays.
                        log.Error(@"Error occurred while checking inventory for valid products", ex);                        
                    }
                }
                if (trxLine.ProductTypeCode == "RENTAL_RETURN")
                {
                    // A rental return switches the order to Refund and carries a negative price,
                    // so in_price 20 gives -20; the minimum user price check still compares the
                    // positive in_price, and the stock check mirrors RENTAL.
                    Order.OrderHeaderDTO.TransactionOrderTypeId = TransactionOrderTypes["Refund"];
                    if (in_price >= 0)
                    {
                        if (productDataRow["MinimumUserPrice"] != DBNull.Value)
                        {
                            if (in_price < Convert.ToDouble(productDataRow["MinimumUserPrice"]))
                            {
                                message = Utilities.MessageUtils.getMessage(367, Convert.ToDouble(productDataRow["MinimumUserPrice"]).ToString(FennetixEnv.AMOUNT_WITH_CURRENCY_SYMBOL));
                                log.LogVariableState("message ", message);
                                log.LogMethodExit(6);
                                return 6;
                            }
                        }
                        trxLine.Price = -1 * in_price;
                        if (in_price != Convert.ToDouble(productDataRow["price"]) && trxLine.DBLineId == 0)
                            trxLine.UserPrice = true;
                    }
                    else
                        trxLine.Price = -1 * Convert.ToDouble(productDataRow["price"]);
                    try
                    {
                        if (productDataRow["TaxInclusivePrice"].ToString() == "Y")
                        {
                            trxLine.Price = trxLine.Price / (1 + trxLine.tax_percentage / 100);
                        }
                        trxLine.InventoryProductCode = productDataRow["InventoryProductCode"].ToString();

                        if (trxLine.InventoryProductCode != "")
                        {
                            using (SqlConnection sqlConn = Utilities.createConnection())
                            {
                                using (SqlCommand command = new SqlCommand("", sqlConn))
                                {
                                    if (!ValidInventoryProduct(trxLine.InventoryProductCode, command))
                                    {
                                        message = Utilities.MessageUtils.getMessage(368, trxLine.InventoryProductCode, trxLine.ProductName);
                                        trxLine.InventoryProductCode = "";
                                    }
                                    else
                                    {
                                        if (FennetixEnv.ALLOW_TRANSACTION_ON_ZERO_STOCK != "Y")
                                        {
                                            decimal stock = Inventory.getStock(trxLine.InventoryProductCode, command, POSMachine, Utilities.ExecutionContext.GetSiteId());
                                            if (stock - in_quantity < 0)
                                            {
                                                message = trxLine.ProductName + " (" + trxLine.InventoryProductCode + ") Stock is " + stock.ToString();
                                                log.LogVariableState("message ", message);
                                                log.LogMethodExit(7);
                                                return 7;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error(@"Error occurred while checking inventory for valid RENTAL_RETURN products", ex);                        
                    }
                }
                // These types bind the card to the line, so inCard must be given. For a new card
                // with no NEW or CARDDEPOSIT line yet, any nonzero face value adds a deposit line,
                // unlike the greater-than-zero test used by the other types.
                if (trxLine.ProductTypeCode == "CARDSALE" || trxLine.ProductTypeCode == "GAMETIME")
                {
                    trxLine.card = inCard;
                    trxLine.CardNumber = inCard.CardNumber;

                    if (inCard.CardStatus == "NEW")
                    {
                        bool cardDepositFound = false;
                        for (int i = 0; i < TrxLines.Count; i++)
                            if (TrxLines[i].CardNumber == inCard.CardNumber &&
                                (TrxLines[i].ProductTypeCode == "NEW" || TrxLines[i].ProductTypeCode == "CARDDEPOSIT") &&
                                !TrxLines[i].Equals(trxLine) && TrxLines[i].LineValid)
                            {
                                cardDepositFound = true;
                                break;
                            }
                        if (!cardDepositFound)
                        {
                            double cardFaceValue = 0;
                            if (productDataRow["face_value"] != DBNull.Value)
                            {
                                cardFaceValue = Convert.ToDouble(productDataRow["face_value"]);
                            }
                            if (cardFaceValue != 0)
                            {
                                cardFaceValue = in_price == 0 ? 0 : cardFaceValue;
                                int depositCreateStatus = createTransactionLine(inCard, Utilities.FennetixEnv.CardDepositProductId, cardFaceValue, 1, ref message);
                                if (depositCreateStatus != 0)
                                {
                                    log.LogVariableState("message ", message);
                                    log.LogMethodExit(depositCreateStatus);
                                    return depositCreateStatus;
                                }
                            }
                        }
                    }
                }

                if (trxLine.ProductTypeCode == "MANUAL")
                {
                    //If this is a child of a combo, make sure combo rule is met. If not, start a new child of the appropriate combo
                    for (int i = 0; i < TrxLines.Count; i++)
                    {
                        if (TrxLines[i].ProductTypeCode == "COMBO" && TrxLines[i].LineValid)
                        {
                            // GetComboChildProductOrCategoryQty gives how many of this product or
                            // its category the combo allows for its quantity; quantities already
                            // on the combo's valid child lines with the same product or category
                            // are subtracted.
                            int comboChildQty = GetComboChildProductOrCategoryQty(TrxLines[i].ProductID, trxLine.ProductID, trxLine.CategoryId, TrxLines[i].quantity);
                            decimal availableCount = 0;
                            for (int j = 0; j < TrxLines.Count; j++)
                            {
                                if (!(TrxLines[j].LineValid))
                                    continue;
                                if (TrxLines[i].Equals (TrxLines[j].ParentLine) &&
                                    (TrxLines[j].ProductID.Equals(trxLine.ProductID) || TrxLines[j].CategoryId == trxLine.CategoryId))
                                {
                                    availableCount += TrxLines[j].quantity;
                                }
                            }
                  
                            decimal availableChildQty = comboChildQty - availableCount;
                            // Remaining room attaches the line to this combo unless it already has
                            // a different parent. With 2 allowed and 1 used, a new quantity of 3
                            // keeps 1 on this line and passes the surplus 2 to another
                            // createTransactionLine overload with no card.
                            if (availableChildQty > 0 && (trxLine.ParentLine == null || trxLine.ParentLine.Equals(TrxLines[i])))
                            { //combo child needs to be added. But the "type" of quantity is just an allocation. So lets handled that later
                                // The child is made free and locked against price override when
                                // the combo's own price was set (OriginalPrice not -1) and is
                                // nonzero; otherwise it keeps the price computed above.
                                if (TrxLines[i].OriginalPrice != -1 && TrxLines[i].Price != 0)
                                {
                                    trxLine.Price = 0;
                                    trxLine.AllowPriceOverride = false;
                                }

                                trxLine.ParentLine = TrxLines[i];
                                trxLine.UserPrice = false;
                                trxLine.ComboChildLine = true;
                                // The line enters TrxLines here, before the general add near the
                                // end, which then skips it because the list already contains it.
                                TrxLines.Add(trxLine);

                                decimal additionalQty = 0;
                                if (trxLine.quantity > availableChildQty)
                                {
                                    additionalQty = trxLine.quantity - availableChildQty;
                                    trxLine.quantity = availableChildQty;
                                }

                                if (additionalQty > 0)
                                {
                                    // A nonzero result from the surplus call becomes this call's
                                    // result.
                                    int retValue = createTransactionLine(null, trxLine.ProductID, additionalQty, ref message);
                                    if (retValue != 0)
                                    {
                                        log.LogVariableState("message ", message);
                                        log.LogMethodExit(retValue);
                                        return retValue;
                                    }
                                }
                                // Only the first valid combo with room takes the line.
                                break;
                            }
                        }
                    }
                }

                int selfRetVal;
                if (trxLine.ProductTypeCode == "CHECK-IN")
                {
                    // The check-in DTOs set on the transaction (gCheckInDTO and its detail, plus
                    // any check-out detail) are attached; a product Time above 0 sets the allowed
                    // minutes on the check-in.
                    trxLine.LineCheckInDTO = gCheckInDTO;
                    trxLine.LineCheckInDetailDTO = gCheckInDetailDTO;
                    if (gCheckOutDetailDTO != null)
                        trxLine.LineCheckOutDetailDTO = gCheckOutDetailDTO;
                    if (gCheckInDTO != null)
                    {
                        int allowedTimeInMinutes;
                        allowedTimeInMinutes = Convert.ToInt32(productDataRow["Time"] == DBNull.Value ? 0 : productDataRow["Time"]);
                        if (allowedTimeInMinutes > 0)
                            trxLine.LineCheckInDTO.AllowedTimeInMinutes = allowedTimeInMinutes;
                    }

                    if (inCard != null)
                    {
                        trxLine.card = inCard;
                        trxLine.CardNumber = inCard.CardNumber;
                        trxLine.ticket_allowed = productDataRow["ticket_allowed"] == DBNull.Value ? "N" : productDataRow["ticket_allowed"].ToString();
                        trxLine.vip_card = productDataRow["vip_card"] == DBNull.Value ? "N" : productDataRow["vip_card"].ToString();

                        // A new card checking in with a positive face value gets a card deposit
                        // line unless a valid CARDDEPOSIT line for that card exists; in_price 0
                        // makes that deposit zero-priced.
                        if (inCard.CardStatus == "NEW" && productDataRow["face_value"] != DBNull.Value
                            && Convert.ToDouble(productDataRow["face_value"]) > 0)
                        {
                            bool addFaceValue = true;
                            if (TrxLines != null && TrxLines.Exists(tl => tl.LineValid && tl.CardNumber == inCard.CardNumber && tl.ProductTypeCode == "CARDDEPOSIT"))
                            {
                                addFaceValue = false;
                            }
                            if (addFaceValue)
                            {
                                double faceValue = in_price == 0 ? 0 : Convert.ToDouble(productDataRow["face_value"]);
                                selfRetVal = createTransactionLine(inCard, Utilities.FennetixEnv.CardDepositProductId, faceValue, 1, ref message);
                                if (selfRetVal != 0)
                                {
                                    log.LogVariableState("message ", message);
                                    log.LogMethodExit(selfRetVal);
                                    return selfRetVal;
                                }
                            }


                        }
                    }
                }
                else if (trxLine.ProductTypeCode == "CHECK-OUT")
                {
                    trxLine.LineCheckInDTO = gCheckInDTO;
                    trxLine.LineCheckOutDetailDTO = gCheckOutDetailDTO;

                    if (inCard != null)
                    {
                        trxLine.card = inCard;
                        trxLine.CardNumber = inCard.CardNumber;
                    }
                }
                else if (trxLine.ProductTypeCode != "MANUAL"
                        && trxLine.ProductTypeCode != "ATTRACTION"
                        && trxLine.ProductTypeCode != "VOUCHER"
                        && trxLine.ProductTypeCode != "COMBO"
                        && trxLine.ProductTypeCode != "GENERICSALE"
                        && trxLine.ProductTypeCode != "BOOKINGS"
                        && trxLine.ProductTypeCode != "RENTAL"
                        && trxLine.ProductTypeCode != "RENTAL_RETURN"
                        && trxLine.ProductTypeCode != "DEPOSIT"
                        && trxLine.ProductTypeCode != "EXCESSVOUCHERVALUE"
                        && trxLine.ProductTypeCode != "CASHREFUND"
                        && trxLine.ProductTypeCode != "INVENTORYINTERSTORE"
                        && trxLine.ProductTypeCode != "SERVICECHARGE"
                        && trxLine.ProductTypeCode != "GRATUITY")
                {
                    // Card products not named in the list above bind the card directly, so inCard
                    // must be given; null ticket_allowed and vip_card values read as "N".
                    trxLine.card = inCard;
                    trxLine.CardNumber = inCard.CardNumber;
                    trxLine.ticket_allowed = productDataRow["ticket_allowed"] == DBNull.Value ? "N" : productDataRow["ticket_allowed"].ToString();
                    trxLine.vip_card = productDataRow["vip_card"] == DBNull.Value ? "N" : productDataRow["vip_card"].ToString();
                }
                // A fixed CardExpiryDate on a NEW or CARDSALE product is set only on a new card
                // still without an expiry; a date already past refuses with code 1, and a value
                // that cannot convert is only logged. Running first, it takes precedence over
                // CardValidFor below.
                if ((productDataRow["product_type"].ToString() == "NEW" || productDataRow["product_type"].ToString() == "CARDSALE")
                    && !string.IsNullOrEmpty(productDataRow["CardExpiryDate"].ToString()))
                {
                    if (trxLine.card != null && trxLine.card.CardStatus == "NEW" && trxLine.card.ExpiryDate == DateTime.MinValue)
                    {
                        try
                        {
                            DateTime cardExpiryDate = Convert.ToDateTime(productDataRow["CardExpiryDate"]);
                            if (cardExpiryDate < Meldavel.Core.Utilities.ServerDateTime.Now)
                            {
                                message = Utilities.MessageUtils.getMessage(1109);
                                log.LogVariableState("message ", message);
                                log.LogMethodExit(1);
                                return 1;
                            }
                            trxLine.card.ExpiryDate = cardExpiryDate;
                        }
                        catch (Exception ex)
                        {
                            log.Error("Error occurred when calculating the card expiry date", ex);
                        }
                    }
                }
                    // Card-value products copy credits, courtesy, bonus, time, tickets and face
                    // value from the row, reading null as 0; a conversion error is logged and
                    // leaves any fields already set.
                    if (trxLine.ProductTypeCode == "NEW" ||
                        trxLine.ProductTypeCode == "RECHARGE" ||
                        trxLine.ProductTypeCode == "CARDSALE" ||
                        trxLine.ProductTypeCode == "GAMETIME" ||
                        trxLine.ProductTypeCode == "VOUCHER"
                        || trxLine.ProductTypeCode == "LOCKER")
                {
                    try
                    {
                        trxLine.Credits = Convert.ToDouble(productDataRow["credits"] == DBNull.Value ? 0 : productDataRow["credits"]);
                        trxLine.Courtesy = Convert.ToDouble(productDataRow["courtesy"] == DBNull.Value ? 0 : productDataRow["courtesy"]);
                        trxLine.Bonus = Convert.ToDouble(productDataRow["bonus"] == DBNull.Value ? 0 : productDataRow["bonus"]);
                        trxLine.Time = Convert.ToDouble(productDataRow["time"] == DBNull.Value ? 0 : productDataRow["time"]);
                        trxLine.Tickets = Convert.ToInt32(productDataRow["tickets"] == DBNull.Value ? 0 : productDataRow["tickets"]);
                        trxLine.face_value = (float)Convert.ToDouble(productDataRow["face_value"] == DBNull.Value ? 0 : productDataRow["face_value"]);
                    }
                    catch (Exception ex)
                    {
                        log.Error(@"Error occurred when calculating card details like Credits, Courtesy etc.", ex);                        
                    }
                }
                else if (trxLine.ProductTypeCode == "MANUAL")
                {
                    // MANUAL lines follow the same inventory rule as RENTAL, but a shortfall also
                    // removes the line from TrxLines, where the combo step may already have placed
                    // it, before returning code 7.
                    trxLine.InventoryProductCode = productDataRow["InventoryProductCode"].ToString();

                    if (trxLine.InventoryProductCode != "")
                    {
                        using (SqlConnection sqlConn = Utilities.createConnection())
                        {
                            using (SqlCommand command = new SqlCommand("", sqlConn))
                            {
                                if (!ValidInventoryProduct(trxLine.InventoryProductCode, command))
                                {
                                    message = Utilities.MessageUtils.getMessage(368, trxLine.InventoryProductCode, trxLine.ProductName);
                                    trxLine.InventoryProductCode = "";
                                }
                                else
                                {
                                    if (FennetixEnv.ALLOW_TRANSACTION_ON_ZERO_STOCK != "Y")
                                    {
                                        decimal stock = Inventory.getStock(trxLine.InventoryProductCode, command, POSMachine, Utilities.ExecutionContext.GetSiteId());
                                        if (stock - in_quantity < 0)
                                        {
                                            TrxLines.Remove(trxLine);
                                            message = trxLine.ProductName + " (" + trxLine.InventoryProductCode + ") Stock is " + stock.ToString();
                                            log.LogVariableState("message ", message);
                                            log.LogMethodExit(7);
                                            return 7;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else if (trxLine.ProductTypeCode == "ATTRACTION")
                {
                    if (gATB != null)
                    {
                        // AttractionDetails reads the play name and the schedule start in
                        // d-MMM-yyyy h:mm tt form, then, when seats were chosen, their names
                        // joined by commas, each part separated by a colon.
                        if (gATB.AttractionBookingDTO != null && gATB.AttractionBookingDTO.AttractionBookingSeatsDTOList != null && gATB.AttractionBookingDTO.AttractionBookingSeatsDTOList.Count > 0)
                        {
                            string seatNumbers = "";
                            foreach (var seablockedseats in gATB.AttractionBookingDTO.AttractionBookingSeatsDTOList)
                            {
                                seatNumbers = seatNumbers + seablockedseats.SeatName + ",";
                            }
                            seatNumbers = seatNumbers.TrimEnd(',');
                            trxLine.AttractionDetails = gATB.AttractionBookingDTO.AttractionPlayName + ":"
                                + gATB.AttractionBookingDTO.ScheduleFromDate.ToString("d-MMM-yyyy h:mm tt") + ":" + seatNumbers;
                        }
                        else
                        {
                            trxLine.AttractionDetails = gATB.AttractionBookingDTO.AttractionPlayName + ":"
                                + gATB.AttractionBookingDTO.ScheduleFromDate.ToString("d-MMM-yyyy h:mm tt");
                        }
                    }

                    // When the attraction is also a card sale and a card is given, the line binds
                    // the card and copies credits, courtesy, bonus, tickets and face value, but
                    // not time.
                    if (productDataRow["CardSale"].ToString().Equals("Y") && inCard != null)
                    {
                        trxLine.card = inCard;
                        trxLine.CardNumber = inCard.CardNumber;
                        trxLine.ticket_allowed = productDataRow["ticket_allowed"] == DBNull.Value ? "N" : productDataRow["ticket_allowed"].ToString();
                        trxLine.vip_card = productDataRow["vip_card"] == DBNull.Value ? "N" : productDataRow["vip_card"].ToString();

                        try
                        {
                            trxLine.Credits = Convert.ToDouble(productDataRow["credits"] == DBNull.Value ? 0 : productDataRow["credits"]);
                            trxLine.Courtesy = Convert.ToDouble(productDataRow["courtesy"] == DBNull.Value ? 0 : productDataRow["courtesy"]);
                            trxLine.Bonus = Convert.ToDouble(productDataRow["bonus"] == DBNull.Value ? 0 : productDataRow["bonus"]);
                            trxLine.Tickets = Convert.ToInt32(productDataRow["tickets"] == DBNull.Value ? 0 : productDataRow["tickets"]);
                            trxLine.face_value = (float)Convert.ToDouble(productDataRow["face_value"] == DBNull.Value ? 0 : productDataRow["face_value"]);
                        }
                        catch (Exception ex)
                        {
                            log.Error(@"Error occurred when calculating card details like Credits, Courtesy etc.", ex);
                        }
                    }
                }
                else if (trxLine.ProductTypeCode == "CHECK-IN")
                {
                    // Check-in lines cannot be cancelled and, when a check-in is set, show the
                    // server time after the product name.
                    if (gCheckInDTO != null)
                        trxLine.ProductName = trxLine.ProductName + Utilities.getServerTime().ToString(" - h:mm tt");
                    try
                    {
                        trxLine.Credits = Convert.ToDouble(productDataRow["credits"] == DBNull.Value ? 0 : productDataRow["credits"]);
                        trxLine.Courtesy = Convert.ToDouble(productDataRow["courtesy"] == DBNull.Value ? 0 : productDataRow["courtesy"]);
                        trxLine.Bonus = Convert.ToDouble(productDataRow["bonus"] == DBNull.Value ? 0 : productDataRow["bonus"]);
                        trxLine.Tickets = Convert.ToInt32(productDataRow["tickets"] == DBNull.Value ? 0 : productDataRow["tickets"]);
                        trxLine.face_value = (float)Convert.ToDouble(productDataRow["face_value"] == DBNull.Value ? 0 : productDataRow["face_value"]);
                        trxLine.AllowCancel = false;
                    }
                    catch (Exception ex)
                    {
                        log.Error(@"Error occurred when calculating card details like Credits, Courtesy etc.", ex);                        
                    }
                }
                else if (trxLine.ProductTypeCode == "CHECK-OUT")
                {
                    // Check-out lines with a detail show the server time and the detail in
                    // brackets, and cannot be cancelled.
                    if (gCheckOutDetailDTO != null)
                    {
                        trxLine.ProductName = trxLine.ProductName + Utilities.getServerTime().ToString(" - h:mm tt") + " [" + gCheckOutDetailDTO.Detail + "]";
                        trxLine.AllowCancel = false;

                        List<KeyValuePair<NotificationTagIssuedDTO.SearchByParameters, string>> searchParameters = new List<KeyValuePair<NotificationTagIssuedDTO.SearchByParameters, string>>();
                        // Searches unreturned notification tags issued on the check-in transaction
                        // and line; the site filter is the site id in a corporate setup and -1
                        // otherwise.
                        searchParameters.Add(new KeyValuePair<NotificationTagIssuedDTO.SearchByParameters, string>(NotificationTagIssuedDTO.SearchByParameters.SITE_ID, (Utilities.FennetixEnv.IsCorporate ? Utilities.FennetixEnv.SiteId : -1).ToString()));
                        searchParameters.Add(new KeyValuePair<NotificationTagIssuedDTO.SearchByParameters, string>(NotificationTagIssuedDTO.SearchByParameters.IS_RETURNED, 0.ToString()));
                        searchParameters.Add(new KeyValuePair<NotificationTagIssuedDTO.SearchByParameters, string>(NotificationTagIssuedDTO.SearchByParameters.CHECK_IN_TRANSACTION_ID, (gCheckOutDetailDTO.CheckInTrxId).ToString()));
                        searchParameters.Add(new KeyValuePair<NotificationTagIssuedDTO.SearchByParameters, string>(NotificationTagIssuedDTO.SearchByParameters.CHECK_IN_TRANSACTION_LINE_ID, (gCheckOutDetailDTO.CheckInTrxLineId).ToString()));
                        NotificationTagIssuedListBL notificationTagIssuedListBL = new NotificationTagIssuedListBL(Utilities.ExecutionContext);
                        List<NotificationTagIssuedDTO> notificationTagIssuedDTOList = notificationTagIssuedListBL.GetAllNotificationTagIssuedDTOList(searchParameters);
                        // When the line already carries a tag DTO, it is marked returned with the
                        // found id and the server time; otherwise a new DTO is built from the
                        // first match's fields.
                        if (notificationTagIssuedDTOList.Count > 0 && trxLine.NotificationTagIssuedDTO != null)
                        {
                            trxLine.NotificationTagIssuedDTO.IsReturned = true;
                            trxLine.NotificationTagIssuedDTO.NotificationTagIssuedId = notificationTagIssuedDTOList[0].NotificationTagIssuedId;
                            trxLine.NotificationTagIssuedDTO.ReturnDate = Utilities.getServerTime();
                        }
                        else if (notificationTagIssuedDTOList.Count > 0)
                        {
                            NotificationTagIssuedDTO notificationTagIssuedDTO = new NotificationTagIssuedDTO(notificationTagIssuedDTOList[0].NotificationTagIssuedId, notificationTagIssuedDTOList[0].CardId
                                                                                                                , notificationTagIssuedDTOList[0].IssueDate, notificationTagIssuedDTOList[0].StartDate
                                                                                                                , notificationTagIssuedDTOList[0].ExpiryDate, notificationTagIssuedDTOList[0].TransactionId
                                                                                                                , notificationTagIssuedDTOList[0].LineId, false, DateTime.MinValue, notificationTagIssuedDTOList[0].NotificationTagProfileId
                                                                                                                , notificationTagIssuedDTOList[0].LastSessionAlertTime, notificationTagIssuedDTOList[0].LastAlertTimeBeforeExpiry
                                                                                                                , notificationTagIssuedDTOList[0].LastAlertTimeOnExpiry, true);
                            trxLine.NotificationTagIssuedDTO = notificationTagIssuedDTO;
                        }
                    }
                }
                // A subscription line's default price is GetSubscriptionProductPurchasePrice for
                // its tax rate; a non-negative in_price must reach MinimumUserPrice (code 6) and
                // counts as a user price on an unsaved line when it differs from that purchase
                // price.
                if (trxLine.SubscriptionHeaderDTO != null && productId == trxLine.SubscriptionHeaderDTO.ProductsId)
                {
                    ProductSubscriptionBuilder productSubscriptionBuilder = new ProductSubscriptionBuilder(Utilities.ExecutionContext);
                    double productPurchasePrice = productSubscriptionBuilder.GetSubscriptionProductPurchasePrice(trxLine.SubscriptionHeaderDTO, trxLine.tax_percentage);
                    if (in_price >= 0)
                    {
                        if (productDataRow["MinimumUserPrice"] != DBNull.Value)
                        {
                            if (in_price < Convert.ToDouble(productDataRow["MinimumUserPrice"]))
                            {
                                message = Utilities.MessageUtils.getMessage(367, Convert.ToDouble(productDataRow["MinimumUserPrice"]).ToString(FennetixEnv.AMOUNT_WITH_CURRENCY_SYMBOL));
                                log.LogVariableState("message ", message);
                                log.LogMethodExit(6);
                                return 6;
                            }
                        }
                        trxLine.Price = in_price;
                        if (in_price != productPurchasePrice && trxLine.DBLineId == 0)
                            trxLine.UserPrice = true;
                    }
                    else
                        trxLine.Price = Convert.ToDouble(productPurchasePrice);
                }
                if (trxLine.card != null && trxLine.card.CardStatus == "NEW" && Convert.ToDouble(productDataRow["CardValidFor"]) > 0
                    && trxLine.card.ExpiryDate == DateTime.MinValue)
                {
                    int businessDayStartTime;
                    // A BUSINESS_DAY_START_TIME that does not parse as a whole number falls back
                    // to hour 6.
                    if (!int.TryParse(FennetixDefaultContainerList.GetFennetixDefault(Utilities.ExecutionContext, "BUSINESS_DAY_START_TIME"), out businessDayStartTime))
                    {
                        businessDayStartTime = 6;
                    }

                    // Expiry is the reference date (EntitlementReferenceDate when set, else server
                    // time) plus CardValidFor days, cut to midnight and moved to the business day
                    // start: 15:30 on day D with 30 days and start hour 6 gives 06:00 on day D+30.
                    trxLine.card.ExpiryDate = (EntitlementReferenceDate == DateTime.MinValue
                                                ? Utilities.getServerTime() : EntitlementReferenceDate).AddDays(Convert.ToDouble(productDataRow["CardValidFor"])).Date.AddHours(businessDayStartTime);
                }

                // OriginalPrice keeps the price before promotions; the combo step reads it on
                // later lines to tell whether a combo was priced.
                trxLine.OriginalPrice = trxLine.Price;
                // Promotions apply only to unsaved, editable lines the user has not priced, with
                // no special pricing, and not to the listed types; ATTRACTION has its own
                // promotion step below.
                if (!trxLine.UserPrice && Utilities.FennetixEnv.specialPricingId == -1 && trxLine.AllowEdit && trxLine.DBLineId == 0
                    && trxLine.ProductTypeCode != "CARDDEPOSIT"
                    && trxLine.ProductTypeCode != "CREDITCARDSURCHARGE"
                    && trxLine.ProductTypeCode != "ATTRACTION"
                    && trxLine.ProductTypeCode != "GENERICSALE"
                    && trxLine.ProductTypeCode != "VARIABLECARD"
                    && trxLine.ProductTypeCode != "EXCESSVOUCHERVALUE"
                    && trxLine.ProductTypeCode != "CASHREFUND"
                    && trxLine.ProductTypeCode != "INVENTORYINTERSTORE")
                {
                    double price = trxLine.Price;
                    int promotionId = -1;
                    Customer.CustomerDTO customer = PrimaryCard != null && PrimaryCard.customerDTO != null ? PrimaryCard.customerDTO : customerDTO != null ? customerDTO : null;

                    // The customer is the primary card's customer when there is one, else the
                    // transaction's customerDTO; with ApplyBookingDatePromotionPrice the promotion
                    // is looked up for TrxDate, otherwise without a date.
                    if (ApplyBookingDatePromotionPrice)
                        promotionId = Promotions.getProductPromotionPrice(
                                                                        customer,
                                                                        productId,
                                                                        productDataRow["CateGoryId"],
                                                                        productDataRow["TaxInclusivePrice"].ToString(),
                                                                        trxLine.tax_percentage,
                                                                        ref price, Utilities, TrxDate);
                    else
                        promotionId = Promotions.getProductPromotionPrice(
                                                                        customer,
                                                                        productId,
                                                                        productDataRow["CateGoryId"],
                                                                        productDataRow["TaxInclusivePrice"].ToString(),
                                                                        trxLine.tax_percentage,
                                                                        ref price, Utilities);
                    if (promotionId != -1)
                    {
                        // A found promotion replaces the price and clears credit plus consumption,
                        // but on a credit plus line only when the promotion price is below the
                        // current price.
                        if (trxLine.CreditPlusConsumptionId == -1 ||
                            (trxLine.CreditPlusConsumptionId != -1 && trxLine.Price > price))
                        {
                            trxLine.PromotionId = promotionId;
                            trxLine.Price = price;
                            trxLine.CreditPlusConsumptionId = -1;
                            trxLine.CreditPlusConsumptionApplied = false;
                        }
                    }
                }
                // A product that issues a notification device needs a card on the line, else code
                // 1. Card numbers starting with "T" skip ValidateNotificationTag, and any
                // exception it throws becomes the message with code 1; a fresh issued-tag DTO then
                // carries the product's profile id.
                if (Convert.ToBoolean(productDataRow["IssueNotificationDevice"]) && Convert.ToInt32(productDataRow["NotificationTagProfileId"]) > -1)
                {
                    if (trxLine.card == null)
                    {
                        message = MessageContainerList.GetMessage(Utilities.ExecutionContext, 2958);
                        //Radian product set up issue - Card not present for notification tag profile Enabled
                        log.LogVariableState("Radian product set up", "Card is not present but product is assigned Notification Tag Profile");
                        return 1;
                    }
                    if (trxLine.card != null && !trxLine.card.CardNumber.StartsWith("T"))
                    {
                        try
                        {
                            ValidateNotificationTag(trxLine, sqlTrx);
                        }
                        catch (Exception ex)
                        {
                            message = ex.Message;
                            return 1;
                        }
                    }
                    NotificationTagIssuedDTO notificationTagIssuedDTO = new NotificationTagIssuedDTO(-1, -1, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, -1, -1, false, DateTime.MinValue
                                                                                                    , Convert.ToInt32(productDataRow["NotificationTagProfileId"]), DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, true);
                    trxLine.NotificationTagIssuedDTO = notificationTagIssuedDTO;
                }
                if (trxLine.ProductTypeCode == "ATTRACTION" && gATB != null)
                {
                    log.LogVariableState("gATB.AttractionBookingDTO.PromotionId", gATB.AttractionBookingDTO.PromotionId);
                    // For a booked attraction on a card whose schedule has a notification tag
                    // profile, the schedule's profile replaces the one on an existing tag DTO, or
                    // a new DTO is built after the same card validation.
                    if (trxLine.card != null && trxLine.LineAtb.AttractionBookingDTO != null && trxLine.LineAtb.AttractionBookingDTO.AttractionScheduleId > -1
                        && Convert.ToBoolean(productDataRow["IssueNotificationDevice"]))
                    {
                        SchedulesDTO schedulesDTO = new SchedulesBL(Utilities.ExecutionContext, trxLine.LineAtb.AttractionBookingDTO.AttractionScheduleId, sqlTrx, false).ScheduleDTO;
                        if (schedulesDTO != null && schedulesDTO.NotificationTagProfileId > -1)
                        {
                            if (trxLine.NotificationTagIssuedDTO != null)
                            {
                                trxLine.NotificationTagIssuedDTO.NotificationTagProfileId = schedulesDTO.NotificationTagProfileId;
                            }
                            else
                            {
                                if (!trxLine.card.CardNumber.StartsWith("T"))
                                {
                                    try
                                    {
                                        ValidateNotificationTag(trxLine, sqlTrx);
                                    }
                                    catch (Exception ex)
                                    {
                                        message = ex.Message;
                                        return 1;
                                    }
                                }
                                NotificationTagIssuedDTO notificationTagIssuedDTO = new NotificationTagIssuedDTO(-1, -1, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, -1, -1, false, DateTime.MinValue
                                                                                                                , schedulesDTO.NotificationTagProfileId, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, true);
                                trxLine.NotificationTagIssuedDTO = notificationTagIssuedDTO;
                            }
                        }
                    }
                    // A promotion id on the booking is copied without changing the price;
                    // otherwise a promotion is looked up for the schedule start, passing the row's
                    // tax percentage only when in_price is above -1 and 0 otherwise.
                    if (gATB.AttractionBookingDTO.PromotionId > -1)
                    {
                        trxLine.PromotionId = gATB.AttractionBookingDTO.PromotionId;
                    }
                    else
                    {
                        double price = trxLine.Price;
                        int promotionId = -1;
                        Customer.CustomerDTO customer = PrimaryCard != null && PrimaryCard.customerDTO != null ? PrimaryCard.customerDTO : customerDTO != null ? customerDTO : null;

                        promotionId = Promotions.getProductPromotionPrice(
                                                                        customer,
                                                                        productId,
                                                                        productDataRow["CateGoryId"],
                                                                        productDataRow["TaxInclusivePrice"].ToString(),
                                                                        in_price > -1 ? Convert.ToDouble(productDataRow["tax_percentage"]) : 0,
                                                                        ref price, Utilities, gATB.AttractionBookingDTO.ScheduleFromDate);
                        log.LogVariableState("promotionId", promotionId);
                        log.LogVariableState("promotionPrice", price);
                        if (promotionId > -1)
                        {
                            trxLine.PromotionId = promotionId;
                            trxLine.Price = price;
                        }
                    }
                }
                // Only a MANUAL line with isModifierPriceApplied set folds in the parent modifier
                // price; the field is cleared right after this step, so it covers one call.
                if (isModifierPriceApplied && trxLine.ProductTypeCode == "MANUAL")
                {
                    if (trxLine.ParentModifierPrice != 0)
                    {
                        //The below formula is required to split the parent product total tax amount including modifiers
                        //Without the below formula the Modifier Tax was getting double count
                        //Example: For a Product Rate 50 with tax 28% and price of the product 30 and modifier price 10
                        //50 * 28% = 14 where as the correct tax should have been 16.8 since only the cost of a product is changed 
                        //but the Tax percentage is the same. 

                        if (in_price != 0)
                        {
                            // With a product price of 30 at 28% (8.4 tax) and a parent modifier
                            // price of 10 at 5% (0.5 tax), Price becomes 40 and the blended rate
                            // is 100 * 8.9 / 40 = 22.25%.
                            double productTaxAmount = trxLine.Price * trxLine.tax_percentage / 100;
                            double parentModifierTaxAmount = trxLine.ParentModifierPrice * trxLine.ParentModiferTaxPercent / 100;
                            trxLine.Price += trxLine.ParentModifierPrice; 
                            trxLine.tax_percentage = 100 * (productTaxAmount + parentModifierTaxAmount) / trxLine.Price;
                        }
                        else
                        {
                            // With in_price 0 the line adds the parent modifier price and takes
                            // the parent modifier's tax rate outright.
                            trxLine.Price += trxLine.ParentModifierPrice;
                            trxLine.tax_percentage = trxLine.ParentModiferTaxPercent;
                        }

                    }
                }
                // if the user is re-entering modifiers after the cart screen is launched.
                isModifierPriceApplied = false;

                // Price 100, quantity 2 and 10% tax give a pre-tax 200 added to Pre_TaxAmount, tax
                // 20 and a LineAmount of 220, which then feed Transaction_Amount, Tax_Amount and
                // Net_Transaction_Amount.
                trxLine.LineAmount = trxLine.Price * (double)trxLine.quantity;
                this.Pre_TaxAmount += trxLine.LineAmount;
                trxLine.tax_amount = trxLine.LineAmount * trxLine.tax_percentage / 100;
                trxLine.LineAmount += trxLine.tax_amount;

                Transaction_Amount += trxLine.LineAmount;
                Tax_Amount += trxLine.tax_amount;
                Net_Transaction_Amount = Transaction_Amount - Discount_Amount;

                // Lines already added by the combo step are not added a second time.
                if (!TrxLines.Contains(trxLine))
                    TrxLines.Add(trxLine);

                int modifierRetval = -1;
                try
                {
                    // CreateProductModifiers returning false puts the line's remarks into message;
                    // an exception it throws is only logged and does not fail the line.
                    if (!CreateProductModifiers(trxLine, true, productModiferInfo))
                    {
                        message = trxLine.Remarks;
                        modifierRetval = 1;
                    }
                }
                catch (Exception ex)
                {
                    log.Error(Utilities.MessageUtils.getMessage(1715) + ex.Message.ToString());
                }
                // The index of the line just added, so the rollback below cancels this line even
                // when modifier or other lines were appended after it.
                int _prodIndex = TrxLines.IndexOf(trxLine);

                // A modifier failure cancels the line at its index and returns code 8.
                if (modifierRetval == 1)
                {
                    cancelTransactionLine(_prodIndex);
                    log.LogVariableState("message ", message);
                    log.LogMethodExit(8);
                    return 8;
                }
                // The limit is compared after this line's amounts are already added, so the new
                // total is what counts; exceeding it cancels the line with code 8.
                if (Net_Transaction_Amount > FennetixEnv.TRANSACTION_AMOUNT_LIMIT)
                {
                    cancelTransactionLine(_prodIndex);
                    message = Utilities.MessageUtils.getMessage(369, FennetixEnv.TRANSACTION_AMOUNT_LIMIT.ToString(FennetixEnv.AMOUNT_WITH_CURRENCY_SYMBOL));
                    log.LogVariableState("message ", message);
                    log.LogMethodExit(8);
                    return 8;
                }

                //Add all combo child products automatically
                if (trxLine.ProductTypeCode == "COMBO" && CreateChildLines)
                {
                    bool allComboChildrenAdded = true;
                    // p is the last index in TrxLines, used as the combo's position for the price
                    // check and for a cancel.
                    int p = TrxLines.Count - 1;
                    // A combo priced -1 is set to 0 and turns on the applyProductPrice field, so
                    // its children are priced from their combo or product prices instead of 0.
                    if (TrxLines[p].Price == -1)
                    {
                        applyProductPrice = true;
                        TrxLines[p].Price = 0;
                    }

                    DataTable dtC;
                    // Children come from ComboProduct rows of MANUAL products with quantity above
                    // 0 and not inactive, ordered by SortOrder with a null order placed at 1000,
                    // and are cached by combo product id in comboManualChildDictionary.
                    if (comboManualChildDictionary.ContainsKey(productId))
                    {
                        dtC = comboManualChildDictionary[productId];
                    }
                    else
                    {
                        //get all the manual child products of the combo product

                        dtC = Utilities.executeDataTable(" select ChildProductId, cp.Quantity, product_type, cp.Price\n"
                                                      + "  from ComboProduct cp, products p, product_type pt\n"
                                                      + " where cp.Product_id = @productId\n"
                                                      + "   and p.product_id = ChildProductId\n"
                                                      + "   and pt.product_type = 'MANUAL'\n"
                                                      + "   and cp.Quantity > 0\n"
                                                      + "   and ISNULL(cp.IsActive, 1) = 1\n"
                                                      + "   and p.product_type_id = pt.product_type_id\n"
                                                      + "ORDER BY isnull(cp.SortOrder, 1000)",
                                                      new SqlParameter("@productId", productId));
                        comboManualChildDictionary.Add(productId, dtC);
                    }
                    log.LogVariableState("isModifierPriceApplied", isModifierPriceApplied);
                    log.LogVariableState("@productId", productId);
                    foreach (DataRow currentRow in dtC.Rows)
                    {
                        int childProductId = Convert.ToInt32(currentRow["ChildProductId"]);
                        // Each child is created with ComboChildLine already set, so the nested
                        // call skips the order type group check and the top-level user price
                        // rules.
                        TransactionLine trxLineChild = new TransactionLine();
                        trxLineChild.ComboChildLine = true;
                        bool tempApplyProductPrice = applyProductPrice;
                        // Under applyProductPrice, a child with its own combo price other than 0
                        // is added at that price with quantity 1, whatever the combo quantity;
                        // Convert.ToInt32 rounds, so a price of 0.4 counts as 0. Other children
                        // take the product price (-1) for combo quantity times child quantity.
                        if (applyProductPrice)
                        {
                            if (!DBNull.Value.Equals(currentRow["Price"]) && Convert.ToInt32(currentRow["Price"]) != 0)
                            {
                                int retValue = createTransactionLine(null, childProductId, Convert.ToDouble(currentRow["Price"]),
                                                                     1, ref message, trxLineChild);
                                if (retValue != 0)
                                {
                                    log.LogVariableState("message ", message);
                                    allComboChildrenAdded = false;
                                    log.LogMethodExit(retValue);
                                    return retValue;
                                }
                                else
                                {
                                    allComboChildrenAdded = true;
                                    tempApplyProductPrice = false;
                                }
                            }
                            else
                            {
                                int retValue = createTransactionLine(null, childProductId, -1,
                                                                    in_quantity * Convert.ToInt32(currentRow["Quantity"]),
                                                                    ref message, trxLineChild);
                                if (retValue != 0)
                                {
                                    log.LogVariableState("message ", message);
                                    allComboChildrenAdded = false;
                                    log.LogMethodExit(retValue);
                                    return retValue;
                                }
                                else
                                {
                                    allComboChildrenAdded = true;
                                    tempApplyProductPrice = true;
                                }
                            }
                        }
                        else
                        {
                            // Without applyProductPrice each child is free, at combo quantity
                            // times child quantity: a combo of 2 with a child quantity of 3 gives
                            // 6.
                            int retValue = createTransactionLine(null, childProductId, 0,
                                                               in_quantity * Convert.ToInt32(currentRow["Quantity"]), ref message, trxLineChild);
                            if (retValue != 0)
                            {
                                log.LogVariableState("message ", message);
                                allComboChildrenAdded = false;
                                log.LogMethodExit(retValue);
                                return retValue;
                            }
                            else
                                allComboChildrenAdded = true;
                        }
                        if (allComboChildrenAdded)
                        {
                            // An added child is linked to this combo and marked not user priced,
                            // and is locked against override unless it took the product price.
                            trxLineChild.ParentLine = trxLine;
                            if (!tempApplyProductPrice)
                            {
                                trxLineChild.AllowPriceOverride = false;
                            }
                            trxLineChild.UserPrice = false;
                        }
                        else
                        {
                            cancelTransactionLine(p);
                            break;
                        }
                    }
                }

                if (productDataRow["LicenseType"] != DBNull.Value && !string.IsNullOrWhiteSpace(Convert.ToString(productDataRow["LicenseType"])))
                {
                    trxLine.LicenseType = productDataRow["LicenseType"].ToString();
                    bool validLicenseFound = true;
                    // The product counts as its license's credit plus type when its name equals
                    // that type's text, ignoring case.
                    bool productIsCreditPlusType = productDataRow["Product_Name"].ToString().Equals(CreditPlusTypeConverter.ToString(trxLine.LicenseType), StringComparison.InvariantCultureIgnoreCase);
                    try
                    {
                        // A missing valid license cancels the line and returns code 8, except for
                        // the credit plus type product, which stays; a valid license makes that
                        // product free. Any exception cancels the line with the exception text as
                        // message.
                        validLicenseFound = ValidateCustomerLicense(PrimaryCard, trxLine, productDataRow, ref message, sqlTrx);
                        if (!validLicenseFound)
                        {
                            //rollback line
                            if (!productIsCreditPlusType)
                            {
                                // The rollback cancels this line, wherever combo expansion has
                                // placed it in TrxLines.
                                cancelTransactionLine(TrxLines.IndexOf(trxLine));
                                if(string.IsNullOrEmpty(message))
                                    message = Utilities.MessageUtils.getMessage("Selected customer or card does not have a valid License.", new List<object>().ToArray());
                                log.LogVariableState("message ", message);
                                log.LogMethodExit(8);
                                return 8;
                            }
                        }
                        else 
                        {
                            if (productIsCreditPlusType)
                                trxLine.Price = 0;
                        }
                    }
                    catch (Exception ex)
                    {
                        cancelTransactionLine(TrxLines.IndexOf(trxLine));
                        message = Utilities.MessageUtils.getMessage(ex.Message, new List<object>().ToArray());
                        log.LogVariableState("message ", message);
                        log.LogMethodExit(8);
                        return 8;
                    }
                    log.LogMethodExit(validLicenseFound);
                }
                // Waiver data is created when the product names a waiver set or requires a waiver.
                if (trxLine.WaiverSetId != -1 || trxLine.IsWaiverRequired == "Y")
                    CreateWaiverSetLineData(trxLine, trxLine.WaiverSetId);


                // updateAmounts runs last, once every line from this call, nested ones included,
                // is in TrxLines.
                updateAmounts(true, sqlTrx);
                outTrxLine = trxLine;
                log.LogVariableState("message ", message);
                log.LogMethodExit(0);
                return 0;


            }
        }

    }
}
