/*
 * Builds the transaction lines for a combo product. One parent line is created per unit of
 * quantity, and child lines are then attached to each parent in a fixed order: category products,
 * then manual children, then card-based children, then attraction and check-in lines. A group meal
 * is the exception: it keeps a single parent and splits each manual child's quantity into
 * fractions that add up to one. A parent price of -1 sets the shared applyProductPrice field,
 * which decides how child prices are passed. Any child failure cancels the combo through
 * cancelTransactionLine and returns -1. On success the field is cleared and the transaction
 * amounts are recalculated.
 */
using Meldavel.Core.Utilities;
using Meldavel.Core.GenericUtilities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Meldavel.Fennetix.Languages;
using Meldavel.Fennetix.Product;
using Meldavel.Fennetix.Game;
using Meldavel.Fennetix.Discounts;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace Meldavel.Fennetix.Transaction
{
    public partial class Transaction
    {
        /// <summary>
        /// Creates combo product from given parent line product id.
        /// </summary>
        /// <param name="ProductId">Parent product Id.</param>
        /// <param name="Price">Price of parent product.</param>
        /// <param name="Quantity">Quanntity of parent product.</param>
        /// <param name="message">Error message in case of itemization failure.</param>
        /// <param name="ComboParentLine">Parent transaction line.</param>
        /// <param name="CardProducts">Card based products which are part of the combo</param>
        /// <param name="CategoryProducts">Category based children</param>
        /// <param name="CreateChildLines">Whether all possible child lines should be created?</param>
        /// <returns>Success - 0, Failure - -1</returns>
        public int CreateComboProduct(int ProductId, double Price, decimal Quantity,
                                             ref string message,
                                             TransactionLine ComboParentLine,
                                             List<ComboCardProduct> CardProducts,
                                             List<KeyValuePair<int, int>> CategoryProducts, bool CreateChildLines,
                                             bool isGroupMeal = false, int comboProductId = -1,
                                             TransactionLine parentTrxLine = null, List<KeyValuePair<int, Meldavel.Fennetix.Product.PurchasedProducts>> purchasedProductList = null,
                                             List<AttractionBooking> atbList = null, CheckInDTO checkInDTO = null, List<ComboCheckInDetailDTO> customCheckInDetailDTOList = null,
                                             List<ComboManualProduct> comboManualProductsList = null)
        {
            log.LogMethodEntry(ProductId, Price, Quantity, message, ComboParentLine, CardProducts, CategoryProducts, CreateChildLines, comboProductId, parentTrxLine,
                purchasedProductList, atbList, checkInDTO, comboManualProductsList);
            // Stays 1 unless this is a group meal. In that case it holds the number of diners, and
            // the manual-child loop uses it to split each child unit across them.
            decimal groupMealQuantity = 1;
            // Callers may pass no parent line, so an empty one is made here and
            // createTransactionLine fills it in.
            if (ComboParentLine == null)
            {
                ComboParentLine = new TransactionLine();
            }

            // A group meal creates a single parent line whose children are divided by
            // groupMealQuantity. For example, Quantity 3 becomes groupMealQuantity 3 with one
            // parent line.
            if (isGroupMeal)
            {
                groupMealQuantity = Quantity;
                Quantity = 1;
            }
            List<TransactionLine> lstParentLines = new List<TransactionLine>();
            bool success = true;
            // This truncated count is used only for the progress messages; the loop below compares
            // against the decimal Quantity itself.
            int nQty = (int)Quantity;
            int cnt = 1;
            string quantityOf = MessageContainerList.GetMessage(Utilities.ExecutionContext, "of");

            // Each pass creates one parent line of quantity 1, so Quantity 3 gives three separate
            // parent lines, each of which gets its own set of children below. For a fractional
            // quantity such as 2.5, the loop runs for i = 1 and 2 only.
            for (decimal i = 1; i <= Quantity; i++)
            {
                // This fills ComboParentLine in place. If it fails, nothing has been added for the
                // children yet, so the method returns -1 without cancelling anything.
                if (this.createTransactionLine(null, ProductId, Price, 1, ref message, ComboParentLine, false, null, comboProductId) != 0)
                {
                    log.LogVariableState("message ", message);
                    log.LogMethodExit(-1);
                    return -1;
                }
                // Nests the combo under an outer transaction line when this combo is itself
                // created as part of another line.
                if (parentTrxLine != null)
                {
                    ComboParentLine.ParentLine = parentTrxLine;
                }
                lstParentLines.Add(ComboParentLine);

                // A fresh TransactionLine is needed for each further unit, because the previous
                // object is now held in lstParentLines. After the last unit, ComboParentLine is
                // left pointing at the final parent line.
                if (Quantity > 1)
                {
                    if (i != Quantity)
                        ComboParentLine = new TransactionLine();
                }
                // Progress text uses message 4478 with the current unit and the total count, for
                // example 2 of 3.
                string strCreatingProduct = MessageContainerList.GetMessage(Utilities.ExecutionContext, 4478, cnt, nQty);
                SendMessageToStatusMsgQueue(strCreatingProduct, nQty, cnt);
                cnt++;
            }

            // A parent price of -1 switches on applyProductPrice for the rest of this call and
            // sets the parent price to 0. The children created below are then priced by the -1 and
            // stored-price paths instead of being forced to zero.
            if (Quantity > 0 && lstParentLines.Count > 0)
            {
                foreach (TransactionLine tl in lstParentLines)
                {
                    int lineId = this.TrxLines.IndexOf(tl);
                    if (this.TrxLines[lineId].Price == -1)
                    {
                        applyProductPrice = true;
                        this.TrxLines[lineId].Price = 0;
                    }
                }
            }

            success = true;
            // This is the index of the last parent line created. Every failure path below passes
            // it to cancelTransactionLine so the combo is undone.
            int comboLineId = TrxLines.IndexOf(ComboParentLine);
            // CategoryProducts pairs each product id with a count. Every pair is repeated for each
            // parent line, so the pair (id, 2) with three parent lines yields six child lines.
            if (CategoryProducts != null && CategoryProducts.Count > 0)
            {
                int lrc = lstParentLines != null ? lstParentLines.Count : 0;
                int lcl = 1;
                string addingProd = MessageContainerList.GetMessage(Utilities.ExecutionContext, 4479);

                // Looping through each quantity of the combo meal. Get the category products count, 
                // then create a line per quantity of the combo meal
                foreach (TransactionLine cmbPrnt in lstParentLines)
                {
                    int status = 0;

                    foreach (KeyValuePair<int, int> prod in CategoryProducts)
                    {
                        TransactionLine cl = new TransactionLine();
                        cl.ComboChildLine = true;
                        // The product_type and AutoGenerateCardNumber columns of this row decide
                        // whether each child needs a card of its own.
                        DataRow rowParent = this.getProductDetails(prod.Key);
                        int j = Convert.ToInt32(prod.Value);
                        // Card-type products (NEW, CARDSALE, RECHARGE, GAMETIME) can be combo
                        // children only when they generate their own card numbers; otherwise
                        // message 2258 is returned after cancelling the combo.
                        if (rowParent["product_type"].ToString() == "NEW" ||
                            rowParent["product_type"].ToString() == "CARDSALE" ||
                            rowParent["product_type"].ToString() == "RECHARGE" || rowParent["product_type"].ToString() == "GAMETIME")
                        {
                            if (rowParent["AutoGenerateCardNumber"].ToString() == "Y")
                            {
                                //Quantity of the product should multiple with combo quantity.
                                while (j-- > 0)
                                {
                                    // Each unit of the pair's count gets its own line and its own
                                    // card.
                                    cl = new TransactionLine();
                                    cl.ComboChildLine = true;
                                    RandomTagNumber randomNumber = new RandomTagNumber(Utilities.ExecutionContext);
                                    Products products = new Products(prod.Key);
                                    ProductsDTO productsDTO = products.GetProductsDTO;
                                    Products parentProduct = new Products(ComboParentLine.ProductID);
                                    ProductsDTO parentProductsDTO = parentProduct.GetProductsDTO;
                                    string cardNumber = null;
                                    // Card number choice: if the parent product loads to a single
                                    // card, an existing consolidated card in the transaction is
                                    // reused. Otherwise, if the child loads to a single card, a
                                    // consolidated card is looked up using the parent's product
                                    // id. A random number is used when neither applies or when the
                                    // lookup returns null.
                                    if (parentProductsDTO.LoadToSingleCard)
                                    {
                                        cardNumber = GetConsolidateCardFromTransaction(parentProductsDTO, -1, false);
                                        if (cardNumber == null)
                                        {
                                            cardNumber = randomNumber.Value;
                                        }
                                    }
                                    else if (productsDTO.LoadToSingleCard)
                                    {
                                        cardNumber = GetConsolidateCardFromTransaction(productsDTO, parentProductsDTO.ProductId, false);
                                        if (cardNumber == null)
                                        {
                                            cardNumber = randomNumber.Value;
                                        }
                                    }
                                    else
                                    {
                                        cardNumber = randomNumber.Value;
                                    }
                                    // The card is built here for whichever number was chosen and
                                    // is then attached to the child line by createTransactionLine.
                                    Fennetix.Transaction.Card autoCreatedCard = new Fennetix.Transaction.Card(cardNumber, Utilities.FennetixEnv.LoginID, Utilities);

                                    // The child is sent price -1 when applyProductPrice is set and
                                    // price 0 otherwise, with quantity 1 per line.
                                    status = createTransactionLine(autoCreatedCard, prod.Key, applyProductPrice ? -1 : 0, 1, ref message,
                                                                        cl, true, null, -1);
                                    if (status != 0)
                                    {
                                        cancelTransactionLine(comboLineId, null, true);
                                        log.LogVariableState("message ", message);
                                        log.LogMethodExit(-1);
                                        return -1;
                                    }
                                    // The parent is set only after a successful create. The price
                                    // is then forced to 0 and locked against override unless
                                    // product pricing is being applied.
                                    cl.ParentLine = cmbPrnt;
                                    cl.UserPrice = false;
                                    if (!applyProductPrice)
                                    {
                                        cl.AllowPriceOverride = false;
                                        cl.Price = 0;
                                    }
                                }
                            }
                            else
                            {
                                // Returns message 2258 when a card-type category product does not
                                // auto-generate card numbers, cancelling the combo before
                                // returning.
                                message = MessageContainerList.GetMessage(Utilities.ExecutionContext, 2258);
                                cancelTransactionLine(comboLineId, null, true);
                                log.LogVariableState("message ", message);
                                log.LogMethodExit(-1);
                                return -1;
                            }
                        }
                        else
                        {
                            // Non-card category products follow the same per-unit loop, without a
                            // card.
                            while (j-- > 0)
                            {
                                cl = new TransactionLine();
                                cl.ComboChildLine = true;
                                status = createTransactionLine(null, prod.Key, applyProductPrice ? -1 : 0, 1, ref message, cl, true, null, -1);
                                if (status != 0)
                                {
                                    cancelTransactionLine(comboLineId, null, true);
                                    log.LogVariableState("message ", message);
                                    log.LogMethodExit(-1);
                                    return -1;
                                }
                                // createTransactionLine may have set a parent already; in every
                                // case, a line still lacking one is attached to the current parent
                                // line cmbPrnt.
                                if (applyProductPrice && cl.ParentLine == null)
                                {
                                    cl.ParentLine = cmbPrnt;
                                }
                                if(cl.ParentLine == null)
                                {
                                    cl.ParentLine = cmbPrnt;
                                }
                                // Unlike the card branch, the price here is not reset to 0. The
                                // line keeps whatever createTransactionLine stored for price 0,
                                // and only price override is blocked.
                                if (!applyProductPrice)
                                {
                                    cl.AllowPriceOverride = false;
                                }
                                cl.UserPrice = false;
                            }
                        }
                        if (status != 0)
                        {
                            cancelTransactionLine(comboLineId, null, true);
                            log.LogVariableState("comboLineId", comboLineId);
                            log.LogVariableState("message ", message);
                            log.LogMethodExit(-1);
                            return -1;
                        }
                    }
                    // Reports progress once per parent line processed, using message 4479.
                    SendMessageToStatusMsgQueue(addingProd, lrc, lcl);
                    lcl++;
                }
            }

            // Manual children come either from the caller's explicit list or, when no list is
            // given, from the combo's definition in the database.
            if (CreateChildLines)
            {
                // An explicit list is handled entirely by CreateComboManualProductLines, which
                // performs its own cancel on failure.
                if (comboManualProductsList != null && comboManualProductsList.Any())
                {
                    if (CreateComboManualProductLines(lstParentLines, comboManualProductsList, comboLineId, ref message) != 0)
                    {
                        log.LogMethodExit(-1);
                        return -1;
                    }
                }
                else
                {
                    DataTable productData;

                    // Query results are cached per product id in comboManualChildDictionary, so
                    // repeated sales of the same combo reuse the first result.
                    if (comboManualChildDictionary.ContainsKey(ProductId))
                    {
                        productData = comboManualChildDictionary[ProductId];
                    }
                    else
                    {
                        // Selects active MANUAL children with a positive quantity, ordered by
                        // SortOrder, with a missing SortOrder treated as 1000 so those rows come
                        // last.
                        productData = Utilities.executeDataTable(@"select ChildProductId, cp.Quantity, pt.product_type, cp.Price
                                                                         from ComboProduct cp, products p, product_type pt
                                                                         where cp.Product_id = @productId
                                                                         and p.product_id = ChildProductId
                                                                         and cp.Quantity > 0
                                                                         and ISNULL(cp.IsActive, 1) = 1
                                                                         and pt.product_type = 'MANUAL'
                                                                         and p.product_type_id = pt.product_type_id
                                                                         ORDER BY  isnull(cp.SortOrder, 1000)
                                                                         ", new SqlParameter("@productId", ProductId));
                        comboManualChildDictionary.Add(ProductId, productData);
                    }
                    log.LogVariableState("@productId", ProductId);
                    int lrc = productData != null ? productData.Rows.Count : 0;
                    int lcl = 1;
                    string addingProd = MessageContainerList.GetMessage(Utilities.ExecutionContext, 4480);
                    // Rows are the outer loop and parent lines the inner one. All parents
                    // therefore receive a given child before the next child row is started.
                    foreach (DataRow row in productData.Rows)
                    {
                        if (lstParentLines != null)
                        {
                            for (int i = 0; i < lstParentLines.Count; i++)
                            {
                                int lclChildProduct = Convert.ToInt32(row["ChildProductId"]);
                                Meldavel.Fennetix.Product.PurchasedProducts sbp = null;

                                // If the caller supplied purchased products, the first entry keyed
                                // by this child id is passed to createTransactionLine with the
                                // line; otherwise null is passed.
                                if (purchasedProductList != null && purchasedProductList.Any())
                                {
                                    List<KeyValuePair<int, Meldavel.Fennetix.Product.PurchasedProducts>> childProductIdList =
                                        purchasedProductList.Where(keyItem => keyItem.Key == lclChildProduct).ToList();
                                    if (childProductIdList != null)
                                    {
                                        if (childProductIdList.Count > 0)
                                        {
                                            sbp = childProductIdList[0].Value;
                                        }

                                    }
                                }

                                // The query already limits rows to MANUAL, so this check passes
                                // for every row it returns.
                                if (row["product_type"].ToString().Equals("MANUAL"))
                                {
                                    // The row's quantity is the number of child units per parent
                                    // line. Each unit becomes groupMealQuantity lines, which is
                                    // just one line when this is not a group meal.
                                    decimal quantity = Convert.ToInt32(row["Quantity"]);
                                    decimal qty = groupMealQuantity;
                                    decimal splitQty = 0;
                                    while (quantity-- > 0)
                                    {
                                        // In a group meal each unit is split into
                                        // groupMealQuantity parts of 1/groupMealQuantity, rounded
                                        // to five decimals.
                                        if (isGroupMeal)
                                            splitQty = Math.Round(1 / groupMealQuantity, 5);
                                        qty = groupMealQuantity;
                                        while (qty-- > 0)
                                        {
                                            if (isGroupMeal)
                                            {
                                                splitQty = Math.Round(1 / groupMealQuantity, 5);
                                                // The first inner pass, where qty has just dropped
                                                // to groupMealQuantity - 1, takes the rounding
                                                // remainder so the parts add up to exactly 1. For
                                                // groupMealQuantity 3, splitQty is 0.33333, the
                                                // first part is 1 - 0.66666 = 0.33334, and the next
                                                // two are 0.33333 each.
                                                if(qty == (groupMealQuantity - 1))
                                                    splitQty = Math.Max(0M, (1 - (splitQty * (groupMealQuantity - 1M))));
                                            }
                                            TransactionLine cl = new TransactionLine();
                                            cl.ComboChildLine = true;
                                            // applyAgain records whether the line should still
                                            // allow a price override. It is false when a fixed
                                            // combo price is used.
                                            bool applyAgain = applyProductPrice;
                                            if (applyProductPrice)
                                            {
                                                // A stored child price is used when it converts to a
                                                // nonzero integer. Convert.ToInt32 rounds, so a
                                                // stored 0.4 counts as zero and the line goes
                                                // through the -1 path instead.
                                                if (!DBNull.Value.Equals(row["Price"]) && Convert.ToInt32(row["Price"]) != 0)
                                                {
                                                    success = this.createTransactionLine(null,
                                                                                lclChildProduct,
                                                                                Convert.ToDouble(row["Price"]),
                                                                                isGroupMeal ? splitQty : 1,
                                                                                ref message, cl, true, null, -1, sbp) == 0;
                                                    applyAgain = false;
                                                }
                                                else
                                                {

                                                    success = this.createTransactionLine(null,
                                                                                lclChildProduct,
                                                                                -1,
                                                                                isGroupMeal ? splitQty : 1,
                                                                                ref message, cl, true, null, -1, sbp) == 0;
                                                    applyAgain = true;
                                                }
                                            }
                                            else
                                            {
                                                // Without product pricing, the child is created at
                                                // price 0. applyAgain stays false, so price override
                                                // is blocked below.
                                                success = this.createTransactionLine(null,
                                                                                lclChildProduct,
                                                                                0,
                                                                                isGroupMeal ? splitQty : 1,
                                                                                ref message, cl, true, null, -1, sbp) == 0;

                                            }
                                            if (success)
                                            {
                                                // Children are attached to the parent line of index
                                                // i of the outer loop, so each parent gets its own
                                                // copy.
                                                cl.ParentLine = lstParentLines[i];
                                                if (!applyAgain)
                                                {
                                                    cl.AllowPriceOverride = false;
                                                }
                                                cl.UserPrice = false;
                                                // Group-meal children cannot be cancelled one by
                                                // one. The transaction is flagged as a group meal,
                                                // and the diner count is written to Remarks when
                                                // Remarks is empty.
                                                if (isGroupMeal)
                                                {
                                                    cl.AllowCancel = false;
                                                    IsGroupMeal = true;
                                                    if (String.IsNullOrEmpty(Remarks)) Remarks = groupMealQuantity.ToString();
                                                }
                                            }
                                            else
                                            {
                                                // A failed child cancels the combo via the last
                                                // parent's index and ends the method with -1.
                                                cancelTransactionLine(comboLineId, null, true);
                                                log.LogVariableState("message ", message);
                                                log.LogMethodExit(-1);
                                                return -1;
                                            }
                                        }
                                    }

                                }
                            }
                        }
                        // Progress uses message 4480 and advances once per child row, not once per
                        // line created.
                        SendMessageToStatusMsgQueue(addingProd, lrc, lcl);
                        lcl++;
                    }
                }
            }
            // Card-based children need one supplied card number per line created, taken in order
            // from cp.CardNumbers.
            if (CardProducts != null)
            {
                int lrc = CardProducts.Count;
                int lcl = 1;
                string addingFaceProd = MessageContainerList.GetMessage(Utilities.ExecutionContext, 4481);
                foreach (ComboCardProduct cp in CardProducts)
                {
                    if (lstParentLines != null)
                    {
                        // i is declared with j but is never reset, so card numbers are consumed
                        // across all parent lines. With two parent lines and cp.Quantity 2, parent
                        // one uses cards 0 and 1, parent two uses cards 2 and 3, and four numbers
                        // are required.
                        for (int i = 0, j = 0; j < lstParentLines.Count; j++)
                        {
                            int q = cp.Quantity;
                            while (q-- > 0)
                            {
                                // Runs out of card numbers? The combo is cancelled and a fixed
                                // English message is returned.
                                if (cp.CardNumbers == null || !(cp.CardNumbers.Count > i))
                                {
                                    message = "Please provide required number of Cards";
                                    cancelTransactionLine(comboLineId, null, true);
                                    log.LogVariableState("message ", message);
                                    log.LogMethodExit(-1);
                                    return -1;
                                }

                                TransactionLine cl = new TransactionLine();
                                cl.ComboChildLine = true;
                                bool applyAgain = applyProductPrice;
                                if (applyProductPrice)
                                {
                                    // Same price rule as the manual children: a nonzero integer
                                    // value of cp.Price is charged as a fixed price, otherwise -1
                                    // is passed, or 0 when product pricing is off. The
                                    // subscription header travels with each line.
                                    if (!DBNull.Value.Equals(cp.Price) && Convert.ToInt32(cp.Price) != 0)
                                    {
                                        success = this.createTransactionLine(new Fennetix.Transaction.Card(cp.CardNumbers[i],
                                                                           FennetixEnv.LoginID, Utilities),
                                                                           cp.ChildProductId,
                                                                           Convert.ToDouble(cp.Price),
                                                                           1,
                                                                           ref message, cl, true, null, -1, null, cp.SubscriptionHeaderDTO) == 0;
                                        applyAgain = false;
                                    }
                                    else
                                    {
                                        success = this.createTransactionLine(new Fennetix.Transaction.Card(cp.CardNumbers[i],
                                                                           FennetixEnv.LoginID, Utilities),
                                                                           cp.ChildProductId,
                                                                           -1,
                                                                           1,
                                                                           ref message, cl, true, null, -1, null, cp.SubscriptionHeaderDTO) == 0;
                                        applyAgain = true;
                                    }
                                }
                                else
                                {
                                    success = this.createTransactionLine(new Fennetix.Transaction.Card(cp.CardNumbers[i],
                                                                           FennetixEnv.LoginID, Utilities),
                                                                           cp.ChildProductId,
                                                                           0,
                                                                           1,
                                                                           ref message, cl, true, null, -1, null, cp.SubscriptionHeaderDTO) == 0;

                                }
                                if (success)
                                {
                                    cl.ParentLine = lstParentLines[j];
                                    if (!applyAgain)
                                    {
                                        cl.AllowPriceOverride = false;
                                    }
                                    cl.UserPrice = false;
                                    // Without product pricing, the card child's price is forced to
                                    // 0 after creation, as in the category card branch.
                                    if (!applyProductPrice)
                                        cl.Price = 0;
                                    // The card index advances only after a line succeeds, so the
                                    // next line takes the next card number.
                                    i++;
                                }
                                else
                                {
                                    cancelTransactionLine(comboLineId, null, true);
                                    log.LogVariableState("comboLineId", comboLineId);
                                    log.LogVariableState("message ", message);
                                    log.LogMethodExit(-1);
                                    return -1;
                                }
                            }
                        }
                    }
                    SendMessageToStatusMsgQueue(addingFaceProd, lrc, lcl);
                    lcl++;
                }
            }
            // Attraction lines are added for every call, using the parent lines and the current
            // applyProductPrice value. They are added before that value is reset below.
            CreateComboAttractionLines(ProductId, atbList, lstParentLines, applyProductPrice, Price);
            // Check-in lines are created only when custom check-in details were passed.
            if (customCheckInDetailDTOList != null && customCheckInDetailDTOList.Any())
            {
                CreateComboCheckInLines(ProductId, checkInDTO, customCheckInDetailDTOList, lstParentLines);
            }
            // applyProductPrice is a field rather than a local, so it is cleared here to keep it
            // from carrying into the next product added to the transaction.
            applyProductPrice = false;
            // Totals are recomputed once, after every parent and child line exists.
            this.updateAmounts(true, null, true);
            log.LogVariableState("message ", message);
            log.LogMethodExit(0);
            return 0;
        }

        /// <summary>
        /// Creates Combo Manual Product Lines
        /// </summary>
        /// <param name="parentTrxLines"></param>
        /// <param name="comboManualProductsList"></param>
        /// <param name="comboLineId"></param>
        /// <param name="message"></param>
        /// <returns>Success - 0, Failure - -1</returns>
        private int CreateComboManualProductLines(List<TransactionLine> parentTrxLines, List<ComboManualProduct> comboManualProductsList, int comboLineId, ref string message)
        {
            // Creates manual child lines from an explicit list, using the stored combo definition
            // to find which children are MANUAL and which combo record each line belongs to.
            // Called by CreateComboProduct only when the list has at least one entry.
            log.LogMethodEntry(parentTrxLines, comboManualProductsList, comboLineId);
            // The combo id is taken from the first entry, so every entry is assumed to belong to
            // the same combo definition.
            int comboProductId = comboManualProductsList.First().ComboProductId;
            ComboProductList comboProductListBL = new ComboProductList(Utilities.ExecutionContext);
            List<KeyValuePair<ComboProductDTO.SearchByParameters, string>> comboProductSearchParams = new List<KeyValuePair<ComboProductDTO.SearchByParameters, string>>();
            comboProductSearchParams.Add(new KeyValuePair<ComboProductDTO.SearchByParameters, string>(ComboProductDTO.SearchByParameters.ID, comboProductId.ToString()));
            comboProductSearchParams.Add(new KeyValuePair<ComboProductDTO.SearchByParameters, string>(ComboProductDTO.SearchByParameters.SITE_ID, Utilities.ExecutionContext.GetSiteId().ToString()));
            comboProductSearchParams.Add(new KeyValuePair<ComboProductDTO.SearchByParameters, string>(ComboProductDTO.SearchByParameters.ISACTIVE, "1"));
            List<ComboProductDTO> comboManualProductDTOList = comboProductListBL.GetComboProductDTOList(comboProductSearchParams);
            List<ComboProductDTO> comboProductDTOManualList = null;
            // If the lookup returns no MANUAL children, no lines are created and 0 is still
            // returned.
            if (comboManualProductDTOList != null && comboManualProductDTOList.Any() && comboManualProductDTOList.Exists(combo => combo.ChildProductType == "MANUAL"))
            {
                comboProductDTOManualList = comboManualProductDTOList.Where(x => x.ChildProductType == "MANUAL").ToList();
                foreach (ComboManualProduct comboManualProduct in comboManualProductsList)
                {
                    bool success = false;
                    // The product container supplies MinimumQuantity, which is used when the list
                    // entry gives no positive quantity.
                    ProductsContainerDTO productsContainerDTO = ProductsContainerList.GetProductsContainerDTO(Utilities.ExecutionContext, comboManualProduct.ChildProductId);
                    if (parentTrxLines != null)
                    {
                        for (int i = 0; i < parentTrxLines.Count; i++)
                        {
                            int noOfTimes = 1;
                            int lclChildProduct = comboManualProduct.ChildProductId;
                            // Count per parent line: the quantity of the first list entry with
                            // this child id if it is positive, else the product's MinimumQuantity
                            // if positive, else this entry's own quantity. For example, an entry
                            // with Quantity 0 and MinimumQuantity 2 yields two lines per parent.
                            ComboManualProduct saleComboProduct = comboManualProductsList.Where(x => x.ChildProductId == lclChildProduct).FirstOrDefault();
                            if(saleComboProduct != null && saleComboProduct.Quantity > 0)
                            {
                                noOfTimes = saleComboProduct.Quantity;
                            }
                            else if (productsContainerDTO != null && productsContainerDTO.MinimumQuantity > 0)
                            {
                                noOfTimes = productsContainerDTO.MinimumQuantity;
                            }
                            else
                            {
                                noOfTimes = comboManualProduct.Quantity;
                            }
                            // Each unit becomes one line of quantity 1 under parent line i. With
                            // three parent lines and a count of 2, six lines are created for this
                            // child.
                            while (noOfTimes-- > 0)
                            {
                                TransactionLine cl = new TransactionLine();
                                cl.ComboChildLine = true;
                                bool applyAgain = applyProductPrice;
                                if (applyProductPrice)
                                {
                                    // With product pricing on, a positive list price is charged as
                                    // fixed and locks override; otherwise -1 is passed and
                                    // override stays allowed.
                                    if (saleComboProduct.Price > 0)
                                    {
                                        success = this.createTransactionLine(null,
                                                                    lclChildProduct,
                                                                    Convert.ToDouble(saleComboProduct.Price),
                                                                    1,
                                                                    ref message, cl, true, null, -1) == 0;
                                        applyAgain = false;
                                    }
                                    else
                                    {

                                        success = this.createTransactionLine(null,
                                                                    lclChildProduct,
                                                                    -1,
                                                                    1,
                                                                    ref message, cl, true, null, -1) == 0;
                                        applyAgain = true;
                                    }
                                }
                                else
                                {
                                    success = this.createTransactionLine(null,
                                                                    lclChildProduct,
                                                                    0,
                                                                    1,
                                                                    ref message, cl, true, null, -1) == 0;
                                }
                                // On failure the combo is cancelled and -1 is returned to
                                // CreateComboProduct.
                                if (success)
                                {
                                    cl.ParentLine = parentTrxLines[i];
                                    // Tags the line with the id of the matching stored combo
                                    // record, so the line can be tied back to its combo
                                    // definition.
                                    ComboProductDTO productDTO = comboProductDTOManualList.Where(cp => cp.ChildProductId == comboManualProduct.ChildProductId).FirstOrDefault();
                                    if (productDTO != null)
                                    {
                                        cl.ComboproductId = productDTO.ComboProductId;
                                    }
                                    if (!applyAgain)
                                    {
                                        cl.AllowPriceOverride = false;
                                    }
                                    cl.UserPrice = false;
                                }
                                else
                                {
                                    cancelTransactionLine(comboLineId, null, true);
                                    log.LogVariableState("message ", message);
                                    log.LogMethodExit(-1);
                                    return -1;
                                }
                            }
                        }
                    }

                }
            }
            // Reached after all entries are processed, or directly when the stored combo has no
            // MANUAL children.
            log.LogMethodExit(0);
            return 0;
        }
    }
}
