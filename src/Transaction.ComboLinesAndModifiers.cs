/*
 * Builds the child transaction lines that a combo product or a modifier selection adds under a
 * parent line. Check-in children of a combo are read from active combo setup, priced through
 * check-in rules and created once per check-in detail. Attraction children come from
 * fixed-quantity setup plus category setup, are matched against bookings and created under every
 * parent line. Modifier lines come either from a modifier dialog, in client-server mode with no
 * supplied selection, or from purchased modifier sets walked set by set. Combo setup and category
 * products are cached per instance in two dictionaries, and progress is posted to the status
 * message queue.
 */
using Meldavel.Fennetix.Communication; //3.0
using Meldavel.Fennetix.CreditPlusDatabase;
using Meldavel.Fennetix.Customer;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.logging;
using Meldavel.Fennetix.Printer;
using Meldavel.Fennetix.Site;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Forms;
using Meldavel.Fennetix.Promotions;
using Meldavel.Fennetix.Discounts;
using Meldavel.Fennetix.User;
using Meldavel.Fennetix.TransactionalIntegrations;
using Meldavel.Fennetix.DeliveryIntegration;
using Fennetix_POS;
using Meldavel.Fennetix.Maintenance;
using System.Web.Script.Serialization;
using Meldavel.Fennetix.Game;
using Meldavel.Fennetix.Device.Printer;
using Meldavel.Fennetix.Transaction.Language;
using Meldavel.Fennetix.Authentication;
using Meldavel.Fennetix.Tags;
using Meldavel.Fennetix.Product;
using Meldavel.Fennetix.Languages;
using static Meldavel.Fennetix.Device.POSCustomTagView;
using Meldavel.Fennetix.ViewContainer;
using Meldavel.Fennetix.TransactionPayment;
using Meldavel.Fennetix.POS;
using Meldavel.Core.GenericUtilities;
using KioskCore;

namespace Meldavel.Fennetix.Transaction
{
    public partial class Transaction
    {
        /// <summary> 
        /// CreateComboCheckInLines
        /// </summary>
        /// <param name="comboProductId"></param>
        /// <param name="checkInDTO"></param>
        /// <param name="customCheckInDTOList"></param>
        /// <param name="parentTrxLineList"></param>
        //					f. Check-In Product - Create TransactionLines for child combo products that are check-ins. 
        private void CreateComboCheckInLines(int comboProductId, CheckInDTO checkInDTO, List<ComboCheckInDetailDTO> customCheckInDTOList, List<TransactionLine> parentTrxLineList)
        {
            log.LogMethodEntry(comboProductId, checkInDTO, parentTrxLineList, applyProductPrice);
            // Active combo setup rows for this product at the current site are read straight from
            // the data layer here, not through the cached GetComboProductDTOList.
            ComboProductList comboProductList = new ComboProductList(Utilities.ExecutionContext);
            List<KeyValuePair<ComboProductDTO.SearchByParameters, string>> searchParameters = new List<KeyValuePair<ComboProductDTO.SearchByParameters, string>>();

            searchParameters.Add(new KeyValuePair<ComboProductDTO.SearchByParameters, string>(ComboProductDTO.SearchByParameters.PRODUCT_ID, comboProductId.ToString()));
            searchParameters.Add(new KeyValuePair<ComboProductDTO.SearchByParameters, string>(ComboProductDTO.SearchByParameters.SITE_ID, Utilities.ExecutionContext.GetSiteId().ToString()));
            searchParameters.Add(new KeyValuePair<ComboProductDTO.SearchByParameters, string>(ComboProductDTO.SearchByParameters.IS_ACTIVE, "1"));
            List<ComboProductDTO> comboProductDTOList = comboProductList.GetComboProductDTOList(searchParameters);
            // Nothing is created unless at least one child row of the combo is of type CHECK-IN;
            // other child types are handled elsewhere.
            if (comboProductDTOList != null && comboProductDTOList.Any() &&
                        comboProductDTOList.Exists(combo => combo.ChildProductType == "CHECK-IN"))
            {
                // One CheckInBL is built around the supplied check-in and reused to price every
                // check-in child of this combo.
                CheckInBL checkInBL = new CheckInBL(Utilities.ExecutionContext, checkInDTO);
                List<ComboProductDTO> checkInComboList = comboProductDTOList.Where(combo => combo.ChildProductType == "CHECK-IN").ToList();
                foreach (ComboProductDTO comboProductDTO in checkInComboList)
                {
                    ProductsDTO productsDTO = new Meldavel.Fennetix.Product.Products(Utilities.ExecutionContext, comboProductDTO.ChildProductId).GetProductsDTO;
                    decimal unitPrice = checkInBL.GetCheckInPrice(productsDTO, productsDTO.AvailableUnits, 0);
                    // A price of -1 from GetCheckInPrice becomes 0 for the line; for example -1
                    // gives 0, while 12.50 stays 12.50.
                    decimal comboPrice = unitPrice == -1 ? 0 : unitPrice;
                    // Lines are only created when a check-in and a non-empty list of custom
                    // check-in details are supplied; otherwise this child gets no line at all.
                    if (checkInDTO != null && customCheckInDTOList != null && customCheckInDTOList.Any())
                    {
                        // Only the first custom entry whose CheckInProductId equals this child
                        // product is used; later entries for the same product are ignored.
                        ComboCheckInDetailDTO comboCheckInDetailDTO = customCheckInDTOList.Where(x => x.CheckInProductId == comboProductDTO.ChildProductId).FirstOrDefault();
                        if (comboCheckInDetailDTO != null)
                        {
                            List<CheckInDetailDTO> checkInDetailDTOList = comboCheckInDetailDTO.CheckInDetailDTOList;
                            bool createLinesWithCheckInDetails = comboCheckInDetailDTO.CreateLinesWithCheckInDetails;
                            if (checkInDetailDTOList != null && checkInDetailDTOList.Any())
                            {
                                // One transaction line is created for each check-in detail entry,
                                // so three details give three lines for this child product.
                                for (int i = 0; i < checkInDetailDTOList.Count; i++)
                                {
                                    string message = string.Empty;
                                    Card card = null;
                                    CheckInDetailDTO c = checkInDetailDTOList[i];
                                    TransactionLine matchingTrxLine = null;
                                    // With exactly one custom entry the primary card is the
                                    // default; an account number on the detail then replaces it
                                    // with a card loaded for that number.
                                    if (customCheckInDTOList.Count == 1)
                                    {
                                        card = PrimaryCard;
                                    }

                                    if (!string.IsNullOrEmpty(c.AccountNumber))
                                    {
                                        card = new Card(c.AccountNumber, Utilities.FennetixEnv.LoginID, Utilities);

                                    }
                                    if (TrxLines.Exists(x => x.LineCheckInDTO != null))
                                    {
                                        matchingTrxLine = TrxLines.Where(x => x.LineCheckInDTO != null && x.LineCheckInDetailDTO != null).FirstOrDefault();
                                    }
                                    // When CreateLinesWithCheckInDetails is false the detail is
                                    // dropped for this line only, but the loop still runs once per
                                    // detail, so the line count is unchanged.
                                    if (!createLinesWithCheckInDetails)
                                    {
                                        c = null;
                                    }
                                    // Only the first detail, and only when no line in the
                                    // transaction carries a check-in yet, passes the check-in
                                    // itself to createTransactionLine; every other line passes
                                    // null.
                                    if (i == 0 && !TrxLines.Exists(x => x.LineCheckInDTO != null))
                                    {
                                        // A return value of 0 is treated as success; on any other
                                        // value no parent link or combo flags are set for this
                                        // detail.
                                        if (createTransactionLine(card, comboProductDTO.ChildProductId, checkInDTO, c, (double)comboPrice, 1, ref message) == 0)
                                        {
                                            if (parentTrxLineList != null && parentTrxLineList.Any())
                                            {
                                                // The last entry of TrxLines is taken as the line
                                                // just created and is tied to the first parent line
                                                // as a combo child of this combo setup row.
                                                matchingTrxLine = TrxLines[TrxLines.Count - 1];
                                                TrxLines[TrxLines.Count - 1].ParentLine = parentTrxLineList.FirstOrDefault();
                                                TrxLines[TrxLines.Count - 1].ComboChildLine = true;
                                                TrxLines[TrxLines.Count - 1].ComboproductId = comboProductDTO.ComboProductId;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Later lines are created without the check-in, and the
                                        // product name from the child product record is written
                                        // onto them as well.
                                        if (createTransactionLine(card, comboProductDTO.ChildProductId, null, c, (double)comboPrice, 1, ref message) == 0)
                                        {
                                            TrxLines[TrxLines.Count - 1].ParentLine = parentTrxLineList.FirstOrDefault();
                                            TrxLines[TrxLines.Count - 1].ProductName = productsDTO.ProductName;
                                            TrxLines[TrxLines.Count - 1].ComboChildLine = true;
                                            TrxLines[TrxLines.Count - 1].ComboproductId = comboProductDTO.ComboProductId;
                                        }

                                    }

                                }
                            }
                        }
                    }
                }
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Creates attraction child lines for each parent combo line from the booking list, and
        /// throws ApplicationException after invalidating unsaved lines when a creation fails.
        /// comboPrice only acts as a switch: zero makes every child free. applyProductPrice selects
        /// the setup price.
        /// </summary>
        private void CreateComboAttractionLines(int comboProductId, List<AttractionBooking> atbList, List<TransactionLine> parentTrxLineList, bool applyProductPrice, double comboPrice )
        {
            log.LogMethodEntry(comboProductId, atbList, parentTrxLineList, applyProductPrice, comboPrice);
            // Holds the index of the last line before each creation, so the lines added by that
            // creation can be found afterwards.
            int i = -1;
            string defMessage = "";

            // A null or empty booking list creates nothing and returns normally.
            if (atbList != null && atbList.Any())
            {
                //Get Entire Attraction Product's ComboProduct Setup from DB
                List<ComboProductDTO> comboProductDTOList = GetComboProductDTOList(comboProductId);
                List<ComboProductDTO> comboProductDTOSetupList = new List<ComboProductDTO>();
                // The setup list is built from two sources: fixed attraction rows that have a
                // positive quantity, and rows expanded from category setup.
                if (comboProductDTOList != null && comboProductDTOList.Count > 0)
                {
                    //Get only fixed child products from parent product's Combo product setup.
                    comboProductDTOSetupList = comboProductDTOList.Where(comboP => comboP.ChildProductType == "ATTRACTION" && comboP.Quantity.HasValue && comboP.Quantity.Value > 0).ToList();

                    //Get only Category setup in combo product setup
                    List<ComboProductDTO> comboDTOCategorySetupList = comboProductDTOList.Where(x => x.CategoryId != -1).ToList();
                    // Each category row is turned into one synthetic setup row per attraction
                    // product of that category that also appears in the booking list.
                    if (comboDTOCategorySetupList != null && comboDTOCategorySetupList.Any())
                    {
                        foreach (ComboProductDTO comboProductDTO in comboDTOCategorySetupList)
                        {
                            List<ProductsDTO> productsDTOList = GetAttractionComboCategoryProductList(comboProductDTO.CategoryId);
                            if (productsDTOList != null && productsDTOList.Any())
                            {
                                //From category setup, get products of type Attraction and matching the booking list
                                productsDTOList = productsDTOList.Where(x => atbList.Any(y => y.AttractionBookingDTO.AttractionProductId == x.ProductId)).ToList();
                                foreach (ProductsDTO productsDTO in productsDTOList)
                                {
                                    // The synthetic row keeps the combo setup id, parent product,
                                    // quantity, maximum quantity and allocated percentage of the
                                    // category row, and takes child id, name, type and site from
                                    // the product. Tax-inclusive is true only when
                                    // TaxInclusivePrice reads "Y".
                                    ComboProductDTO comboDTO = new ComboProductDTO(comboProductDTO.ComboProductId, comboProductDTO.ProductId, productsDTO.ProductId, comboProductDTO.Quantity, comboProductDTO.CategoryId, "", productsDTO.TaxInclusivePrice.ToString() == "Y" ? true : false, false, -1, -1, 1, productsDTO.SiteId, "", true, -1, "", ServerDateTime.Now, "", ServerDateTime.Now, productsDTO.ProductType, productsDTO.ProductName, productsDTO.AutoGenerateCardNumber, true, string.Empty, comboProductDTO.MaximumQuantity, comboProductDTO.AllocatedPricePercentage);
                                    comboProductDTOSetupList.Add(comboDTO);
                                }
                            }
                        }
                    }
                }
                

                //Create lines for each combo product setup

                int th = parentTrxLineList != null ? parentTrxLineList.Count : 0;
                int thCount = 1;
                // The status message text is read once and reused for every parent line.
                string message = MessageContainerList.GetMessage(Utilities.ExecutionContext, 4482);
                // Every parent line gets the full set of setup children, so two parent lines with
                // one child of quantity 2 create four units in total.
                for (int k = 0; k < parentTrxLineList.Count; k++)
                {

                    foreach (ComboProductDTO comboProductDTO in comboProductDTOSetupList)
                    {
                        // qty is how many units this setup row still needs under the current
                        // parent; it resets for each parent line.
                        int qty = comboProductDTO.Quantity.Value;
                        foreach (AttractionBooking atb in atbList)
                        {
                            // A booking is used only when its product is the child product, its
                            // Identifier equals this combo setup id, it still has booked units,
                            // and the row still needs units.
                            if (atb.AttractionBookingDTO.AttractionProductId == comboProductDTO.ChildProductId && atb.AttractionBookingDTO.Identifier == comboProductDTO.ComboProductId && atb.AttractionBookingDTO.BookedUnits > 0 && qty > 0)
                            {
                                // A booking whose card list exists but is empty is skipped; a null
                                // card list is allowed and creates lines without cards.
                                if (atb.cardList != null && !atb.cardList.Any())
                                {
                                    continue;
                                }

                                // Units are taken from successive bookings until qty is met; for
                                // example qty 3 with a booking of 2 units sells 2 here and leaves
                                // 1 for the next matching booking.
                                int unitsToSell = Math.Min(qty, atb.AttractionBookingDTO.BookedUnits);
                                qty -= unitsToSell;
                                // The parent's position is looked up again on every pass because
                                // TrxLines grows as lines are added.
                                int parentLineIndex = TrxLines.IndexOf(parentTrxLineList[k]);

                                double comboLinePrice = 0;
                                i = TrxLines.Count - 1;
                                // Price choice: comboPrice 0 gives 0; applyProductPrice with a
                                // non-zero setup price gives that price; applyProductPrice with no
                                // price gives -1; otherwise 0.
                                if (comboPrice == 0)
                                {
                                    comboLinePrice = 0;
                                }
                                else if (applyProductPrice)
                                {
                                    if (applyProductPrice && comboProductDTO.Price != 0 && comboProductDTO.Price != null)
                                    {
                                        comboLinePrice = (double)comboProductDTO.Price;
                                    }

                                    else
                                    {
                                        comboLinePrice = -1;
                                    }
                                }
                                else
                                {
                                    comboLinePrice = 0;
                                }

                                // A non-zero return from CreateAttractionProduct is treated as
                                // failure.
                                if (CreateAttractionProduct(atb.AttractionBookingDTO.AttractionProductId, comboLinePrice, unitsToSell, parentLineIndex, atb, atb.cardList, ref defMessage, -1) != 0)
                                {
                                    // On failure, every unsaved line (DBLineId <= 0) after the
                                    // recorded index is marked invalid. Amounts are then
                                    // recomputed before throwing, so the transaction totals leave
                                    // out the partial lines.
                                    i++;
                                    while (i < TrxLines.Count)
                                    {
                                        if (TrxLines[i].DBLineId <= 0)
                                            TrxLines[i].LineValid = false;
                                        i++;
                                    }

                                    updateAmounts(true, null, true);
                                    log.LogMethodExit(defMessage);
                                    throw new ApplicationException(defMessage);
                                }

                                // Cards used for these units are removed from the front so the
                                // next slice of the same booking starts with unused cards; the
                                // list must hold at least unitsToSell cards.
                                if (atb.cardList != null)
                                    atb.cardList.RemoveRange(0, unitsToSell);
                                // Every line added by this creation is marked as a combo child
                                // whose price is not user-set and which cannot be edited.
                                while (++i < TrxLines.Count)
                                {
                                    TrxLines[i].UserPrice = false;
                                    TrxLines[i].ComboChildLine = true;
                                    TrxLines[i].AllowEdit = false;
                                }
                            }
                        }
                    }
                    // Progress is posted once per parent line, after all its children are created.
                    SendMessageToStatusMsgQueue(message, th, thCount);
                    thCount++;
                }
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Returns the active ATTRACTION products of a category at the current site, loading them
        /// once per category and caching them for later calls.
        /// </summary>
        private List<ProductsDTO> GetAttractionComboCategoryProductList(int categoryId)
        {
            log.LogMethodEntry(categoryId);
            List<ProductsDTO> productsDTOList = null;
            if (attractionCategroyProductDictionary.ContainsKey(categoryId))
            {
                // On a hit the cached list itself is returned, not a copy; the attraction caller
                // reassigns the filtered result and does not change this list.
                productsDTOList = attractionCategroyProductDictionary[categoryId];
            }
            else
            {
                ProductsList productsList = new ProductsList(Utilities.ExecutionContext);
                List<KeyValuePair<ProductsDTO.SearchByProductParameters, string>> searchParameters = new List<KeyValuePair<ProductsDTO.SearchByProductParameters, string>>();
                searchParameters.Add(new KeyValuePair<ProductsDTO.SearchByProductParameters, string>(ProductsDTO.SearchByProductParameters.CATEGORY_ID, categoryId.ToString()));
                searchParameters.Add(new KeyValuePair<ProductsDTO.SearchByProductParameters, string>(ProductsDTO.SearchByProductParameters.SITE_ID, Utilities.ExecutionContext.GetSiteId().ToString()));
                searchParameters.Add(new KeyValuePair<ProductsDTO.SearchByProductParameters, string>(ProductsDTO.SearchByProductParameters.PRODUCTTYPE, "ATTRACTION"));
                searchParameters.Add(new KeyValuePair<ProductsDTO.SearchByProductParameters, string>(ProductsDTO.SearchByProductParameters.ACTIVE_FLAG, "Y"));
                productsDTOList = productsList.GetProductsDTOList(searchParameters);
                // Only non-null results are cached, as a copy; a null result returns a new empty
                // list and is not cached, so the next call for that category queries again.
                if (productsDTOList != null)
                    attractionCategroyProductDictionary.Add(categoryId, new List<ProductsDTO>(productsDTOList));
                else
                    productsDTOList = new List<ProductsDTO>();
            }
            log.LogMethodExit(productsDTOList);
            return productsDTOList;
        }

        /// <summary>
        /// Returns active combo setup rows for a product at the current site, caching them by
        /// product id for the life of this transaction.
        /// </summary>
        public List<ComboProductDTO> GetComboProductDTOList(int productId)
        {
            log.LogMethodEntry(productId);
            List<ComboProductDTO> comboProductDTOList = null;
            if (comboProductSetupDataDictionary.ContainsKey(productId))
            {
                // A cache hit returns a new list over the cached rows, so callers can add or
                // remove entries without changing the cache; the row objects themselves are
                // shared.
                comboProductDTOList = new List<ComboProductDTO>(comboProductSetupDataDictionary[productId]);
            }
            else
            {
                ComboProductList comboProductList = new ComboProductList(Utilities.ExecutionContext);
                List<KeyValuePair<ComboProductDTO.SearchByParameters, string>> searchParameters = new List<KeyValuePair<ComboProductDTO.SearchByParameters, string>>();
                searchParameters.Add(new KeyValuePair<ComboProductDTO.SearchByParameters, string>(ComboProductDTO.SearchByParameters.PRODUCT_ID, productId.ToString()));
                searchParameters.Add(new KeyValuePair<ComboProductDTO.SearchByParameters, string>(ComboProductDTO.SearchByParameters.SITE_ID, Utilities.ExecutionContext.GetSiteId().ToString()));
                searchParameters.Add(new KeyValuePair<ComboProductDTO.SearchByParameters, string>(ComboProductDTO.SearchByParameters.IS_ACTIVE, "1"));
                comboProductDTOList = comboProductList.GetComboProductDTOList(searchParameters);
                // The cache keeps its own copy of the list, while this first call returns the list
                // that was fetched.
                comboProductSetupDataDictionary.Add(productId, new List<ComboProductDTO>(comboProductDTOList));
            }
            log.LogMethodExit(comboProductDTOList);
            return comboProductDTOList;
        }


        /// <summary>
        /// Adds modifier lines under a parent line and returns false when the dialog is cancelled
        /// or a modifier line cannot be created. In client-server mode with no supplied selection
        /// it runs the modifier dialog; otherwise it builds lines from the supplied selection or
        /// the purchasedProduct field.
        /// </summary>
        public bool CreateProductModifiers(TransactionLine ParentTrxLine, bool ShowFormAuto = true, Meldavel.Fennetix.Product.PurchasedProducts productModiferInfo = null)
        {
            log.LogMethodEntry(ParentTrxLine, ShowFormAuto);
            bool result = true;
            if (Utilities.FennetixEnv.IsClientServer && productModiferInfo == null)
            {
                Meldavel.Fennetix.Product.PurchasedProducts purchasedProducts = null;
                Meldavel.Fennetix.Product.Products productsBL = new Meldavel.Fennetix.Product.Products(ParentTrxLine.ProductID);
                // Modifier data for the parent is loaded at its current index and then merged with
                // its existing valid child lines, so the dialog starts from earlier selections.
                purchasedProducts = productsBL.GetPurchasedProducts(TrxLines.IndexOf(ParentTrxLine));
                purchasedProducts = BuildProductModifiers(ParentTrxLine, purchasedProducts);
                   
                FrmProductModifier frmProductModifier = new FrmProductModifier(ParentTrxLine.ProductID, ParentTrxLine.ProductName, Utilities, purchasedProducts, ShowFormAuto);
                // The last clause reads as (no parent and not a combo) ? true : HasModifier, so
                // every top-level non-combo line enters; a top-level combo enters only when
                // HasModifier is already set, or through the earlier clauses.
                if ((ParentTrxLine.ParentLine != null && ParentTrxLine.ProductType == "Combo Product") || (frmProductModifier.ModifierExists && (ParentTrxLine.ParentLine != null && ParentTrxLine.ParentLine.ProductType == "Combo Product"))
                    || (frmProductModifier.ModifierExists && ParentTrxLine.HasModifier) || (ParentTrxLine.ParentLine == null && ParentTrxLine.ProductType != "Combo Product" ? true : ParentTrxLine.HasModifier))
                {
                    ParentTrxLine.HasModifier = true;
                    // The dialog is shown when the product auto-shows in POS or the caller passes
                    // ShowFormAuto as false; otherwise the method returns true without creating
                    // modifier lines.
                    if (frmProductModifier.AutoShowInPOS || !ShowFormAuto)
                    {
                        frmProductModifier.ShowDialog();
                        // The dialog's selections are reloaded against the parent line, and the
                        // form's modifier object then becomes the shared transactionModifier used
                        // below.
                        frmProductModifier.transactionModifier.ModifierSetDTO = LoadSelectedModifiers(frmProductModifier.transactionModifier.ModifierSetDTO, ParentTrxLine);
                        transactionModifier = frmProductModifier.transactionModifier;
                    }
                    else
                    {
                        log.LogMethodExit(result);
                        return result;
                    }
                }
                else
                {
                    // An item-sale child of a combo that has modifiers is flagged HasModifier even
                    // though the dialog is not shown on this path.
                    if (ParentTrxLine.ParentLine != null && ParentTrxLine.ProductType == "Item Sale" && ParentTrxLine.ParentLine.ProductType == "Combo Product"
                        && frmProductModifier.ModifierExists)
                    {
                        ParentTrxLine.HasModifier = true;
                    }
                }
                // A form that was never shown keeps DialogResult None, so it falls through to the
                // None branch, which uses the purchasedProduct field.
                if (frmProductModifier.DialogResult == DialogResult.Cancel)
                {
                    log.LogMethodExit(false);
                    return false;
                }
                else if (frmProductModifier.DialogResult == DialogResult.OK)
                {
                    // After OK, one line is created per purchased product in each non-empty set of
                    // the dialog's result; empty sets are skipped.
                    if (transactionModifier.purchasedProducts != null && transactionModifier.ModifierSetDTO != null)
                    {
                        foreach (Meldavel.Fennetix.Product.PurchasedModifierSet pms in transactionModifier.ModifierSetDTO)
                        {
                            if (pms != null && pms.PurchasedProductsList != null && pms.PurchasedProductsList.Count > 0)
                            {
                                ParentTrxLine.HasModifier = true;
                                // The first FreeQuantity products of the set are zero-priced
                                // before their lines are created.
                                if (pms.FreeQuantity > 0 && pms.PurchasedProductsList != null)
                                {
                                    UpdateFreeQuantityProductPrice(pms);
                                }

                                foreach (Meldavel.Fennetix.Product.PurchasedProducts pp in pms.PurchasedProductsList)
                                {
                                    // The first failed modifier line stops the method with false;
                                    // lines already created for earlier products stay in the
                                    // transaction.
                                    if (!CreateTransactionModifierLine(pp, pms, ParentTrxLine))
                                    {
                                        log.LogMethodExit(false);
                                        return false;
                                    }
                                }
                            }
                            else
                            {
                                continue;
                            }
                        }
                    }
                }
                else if (frmProductModifier.DialogResult == DialogResult.None)
                {
                    // Without a dialog result the selection comes from the purchasedProduct field,
                    // processed the same way as the OK branch.
                    if (purchasedProduct.PurchasedModifierSetDTOList != null)
                    {
                        foreach (Meldavel.Fennetix.Product.PurchasedModifierSet pms in purchasedProduct.PurchasedModifierSetDTOList)
                        {
                            if (pms != null && pms.PurchasedProductsList != null && pms.PurchasedProductsList.Count > 0)
                            {
                                ParentTrxLine.HasModifier = true;
                                if (pms.FreeQuantity > 0 && pms.PurchasedProductsList != null)
                                {
                                    UpdateFreeQuantityProductPrice(pms);
                                }
                                foreach (Meldavel.Fennetix.Product.PurchasedProducts pp in pms.PurchasedProductsList)
                                {
                                    if (!CreateTransactionModifierLine(pp, pms, ParentTrxLine))
                                    {
                                        log.LogMethodExit(false);
                                        return false;
                                    }
                                }
                            }
                            else
                            {
                                continue;
                            }
                        }
                    }
                }
            }
            else if (productModiferInfo != null || ((productModiferInfo == null) && purchasedProduct != null))
            {
                // Outside the dialog path the supplied selection wins, with the purchasedProduct
                // field as fallback; when both are null nothing is created and true is returned.
                if (productModiferInfo == null)
                {
                    productModiferInfo = purchasedProduct;
                }
                result = CreateModiferChildTrxLines(productModiferInfo, ParentTrxLine);
            }
            log.LogMethodExit(result);
            return result;
        }

        private bool CreateModiferChildTrxLines(Meldavel.Fennetix.Product.PurchasedProducts productModiferInfo, TransactionLine parentTrxLine)
        {
            log.LogMethodEntry(productModiferInfo, parentTrxLine);
            bool result = true;
            if (productModiferInfo.PurchasedModifierSetDTOList != null && productModiferInfo.PurchasedModifierSetDTOList.Any())
            {
                // Progress runs over the number of modifier sets, and the message carries the
                // product name or an empty string.
                int th = productModiferInfo.PurchasedModifierSetDTOList.Count;
                int thCount = 1;
                string message = MessageContainerList.GetMessage(Utilities.ExecutionContext, 4483, (string.IsNullOrWhiteSpace(productModiferInfo.ProductName) ? "" : productModiferInfo.ProductName));
                foreach (Meldavel.Fennetix.Product.PurchasedModifierSet pms in productModiferInfo.PurchasedModifierSetDTOList)
                {
                    if (pms != null && pms.PurchasedProductsList != null && pms.PurchasedProductsList.Count > 0)
                    {
                        parentTrxLine.HasModifier = true;
                        if (pms.FreeQuantity > 0 && pms.PurchasedProductsList != null)
                        {
                            UpdateFreeQuantityProductPrice(pms);
                        }
                        foreach (Meldavel.Fennetix.Product.PurchasedProducts pp in pms.PurchasedProductsList)
                        {
                            // The first failed line ends the walk with false; earlier lines are
                            // kept.
                            if (!CreateTransactionModifierLine(pp, pms, parentTrxLine))
                            {
                                log.LogMethodExit(false);
                                return false;
                            }
                        }
                    }
                    // Progress is posted for every set, including null or empty sets that created
                    // no lines.
                    SendMessageToStatusMsgQueue(message, th, thCount);
                    thCount++;
                }
            }
            log.LogMethodExit(true);
            return true;
        }

        /// <summary>
        /// Zeroes the price of the first FreeQuantity products of the set, in list order, changing
        /// the purchased products in place so the lines created next use price 0. For example,
        /// FreeQuantity 2 over three products zeroes the first two and leaves the third priced.
        /// </summary>
        private void UpdateFreeQuantityProductPrice(Meldavel.Fennetix.Product.PurchasedModifierSet purchasedModifierSet)
        {
            int freeQuantity = 0;
            foreach (Meldavel.Fennetix.Product.PurchasedProducts pp in purchasedModifierSet.PurchasedProductsList)
            {
                if (freeQuantity < purchasedModifierSet.FreeQuantity)
                {
                    pp.Price = 0;
                    freeQuantity++;
                }
                else
                {
                    break;
                }
            }
        }

        private bool CreateTransactionModifierLine(Meldavel.Fennetix.Product.PurchasedProducts localProductDTO, Meldavel.Fennetix.Product.ModifierSetDTO modifierSet, TransactionLine ParentTrxLine)
        {
            // These fields are shared instance state set just before the line is created; only
            // isModifierPriceApplied is reset each call, so the parent modifier fields keep
            // earlier values when this product has no parent modifier.
            purchasedProduct = localProductDTO;
            isModifierPriceApplied = false;
            bool isParentMofifierPriced = false;
            if (purchasedProduct.ParentModifierProduct != null)
            {
                isParentMofifierPriced = true;
                isModifierPriceApplied = true;
                ParentModifierProductId = purchasedProduct.ParentModifierProduct.ProductId;
                ParentModifierName = purchasedProduct.ParentModifierProduct.ProductName;
                ParentModifierProductPrice = Convert.ToDecimal(purchasedProduct.ParentModifierProduct.Price);
                ParentModifierSetId = Convert.ToInt32(modifierSet.ParentModifierSetId);
            }
            string ModifierLineExceptionMsg = "";
            // A new line with ParentLine already set is handed to createTransactionLine, so the
            // created modifier line is linked to its parent.
            TransactionLine trx = new TransactionLine();
          
            trx.ParentLine = ParentTrxLine;
            bool trxLineCreatedSuccessfully = createTransactionLine(null, localProductDTO.ProductId, (double)localProductDTO.Price, 1, ref ModifierLineExceptionMsg, trx) == 0 ? true : false;
            if (trxLineCreatedSuccessfully)
            {
                trx.ModifierSetId = modifierSet.ModifierSetId;
                // Price override is turned off when the product is priced under a parent modifier
                // or when TransactionUtils says override must stop for this line.
                if (isParentMofifierPriced || TransactionUtils.CanStopProductPriceOverRide(trx))
                {
                    trx.AllowPriceOverride = false;
                }
                trx.UserPrice = false;
                trx.AllowEdit = false;
                // Once a modifier line exists, the parent line also becomes non-editable.
                ParentTrxLine.AllowEdit = false;
                return true;
            }
            else
            {
                // On failure the error text is written onto the parent's Remarks, and false is
                // returned to stop the caller's walk.
                ParentTrxLine.Remarks = ModifierLineExceptionMsg;
                return false;
            }
        }

        private Meldavel.Fennetix.Product.PurchasedProducts BuildProductModifiers(TransactionLine ParentTrxLine, Meldavel.Fennetix.Product.PurchasedProducts purchasedProducts)
        {
            // Children are the valid lines whose ParentLine is this exact line object; invalid
            // lines are left out of the rebuilt selection.
            var modifierTrxLines = TrxLines.Where(x => x.LineValid && x.ParentLine != null && x.ParentLine == ParentTrxLine).ToList();
            if (modifierTrxLines != null && modifierTrxLines.Count > 0)
            {
                foreach(TransactionLine line in modifierTrxLines)
                {
                    Meldavel.Fennetix.Product.Products childProducts = new Meldavel.Fennetix.Product.Products(line.ProductID);
                    Meldavel.Fennetix.Product.PurchasedProducts childPurchasedProducts = childProducts.GetPurchasedProducts(TrxLines.IndexOf(line));
                    
                    // Each child's modifier set is loaded by its ModifierSetId and matched against
                    // the parent's purchased sets; a child whose set is not found is skipped
                    // together with all its descendants.
                    Meldavel.Fennetix.Product.ModifierSetBL modifierSetBL = new Meldavel.Fennetix.Product.ModifierSetBL(Convert.ToInt32(line.ModifierSetId), Utilities.ExecutionContext);
                    Meldavel.Fennetix.Product.PurchasedModifierSet purchasedModifierSet = purchasedProducts.PurchasedModifierSetDTOList.Where(x => x.ModifierSetId == modifierSetBL.GetModifierSetDTO.ModifierSetId).FirstOrDefault();
                    if (purchasedModifierSet != null)
                    {
                        if (purchasedModifierSet.PurchasedProductsList == null)
                            purchasedModifierSet.PurchasedProductsList = new List<Meldavel.Fennetix.Product.PurchasedProducts>();

                        //Find and set ParentModifierProduct
                        if (line.ParentModifierProductId > 0)
                        {
                            Meldavel.Fennetix.Product.Products ParentModifierProducts = new Meldavel.Fennetix.Product.Products(line.ParentModifierProductId);
                            // The parent modifier product is loaded with index -1 and attached to
                            // the child so its price source is restored.
                            Meldavel.Fennetix.Product.PurchasedProducts parentPurchasedProducts = ParentModifierProducts.GetPurchasedProducts(-1);

                            childPurchasedProducts.ParentModifierProduct = parentPurchasedProducts;
                        }

                        purchasedModifierSet.PurchasedProductsList.Add(childPurchasedProducts);
                        // Recursing with the child's own purchased product attaches nested
                        // modifiers under that product rather than under the top parent.
                        BuildProductModifiers(line, childPurchasedProducts);
                    }
                }
            }
            // The same object that was passed in is returned, now filled with the rebuilt
            // selections.
            return purchasedProducts;
        }
    }
}
