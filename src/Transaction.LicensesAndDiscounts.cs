/*
 * Decides whether a customer or card holds a current license credit plus for a line's product,
 * caches combo child quantities and inventory product checks, and rebuilds transaction discounts.
 * ValidateCustomerLicense works out the card, customer and reference date and passes them to
 * CheckLicenseForCustomerAndCard, which gathers the customer's accounts and filters their credit
 * plus entries by type and period. CalculateDiscounts first empties every line's discounts through
 * ClearTransactionDiscounts, replays the recorded discount application history, then applies the
 * automatic discounts from GetApplicableAutomaticDiscounts. UpdateDiscountsSummary then folds the
 * per-line discounts into one summary per discount id, kept in both discountsSummaryDTOList and
 * discountsSummaryDTODictionary. DeleteTransactionDiscounts removes the stored discount and coupon
 * rows for this transaction and marks the in-memory ones as unsaved.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Globalization;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Customer;
using Meldavel.Fennetix.DBSynch;
using Meldavel.Fennetix.Device;
using Meldavel.Fennetix.Discounts;
using Meldavel.Fennetix.Game.GameSetup;
using Meldavel.Fennetix.Languages;
using Meldavel.Fennetix.logging;
using Meldavel.Fennetix.POS;
using Meldavel.Fennetix.Printer;
using Meldavel.Fennetix.Product;
using Meldavel.Fennetix.Site;
using Meldavel.Fennetix.Ticketing;
using Meldavel.Fennetix.Vouchers;
using Meldavel.Fennetix.Discounts.UOW;

namespace Meldavel.Fennetix.Transaction
{
    public partial class Transaction
    {
        /// <summary>
        /// Returns true only when CheckLicenseForCustomerAndCard returns an empty string. On "N" or
        /// "E" it returns false and may set message. If the result is "" or the product being sold
        /// is itself the license product, message is left as it came in. An exception from the
        /// check, such as a missing license product, is not caught here.
        /// </summary>
        private bool ValidateCustomerLicense(Card inCard, TransactionLine TrxLine, DataRow Product, ref string message, SqlTransaction sqlTrx = null)
        {
            log.LogMethodEntry(inCard, TrxLine, Product);

            string licenseResult = "N";
            bool hasLicense = false;

            // A card attached to the line takes precedence over the card passed in, so each line
            // is checked against its own card.
            Card custCard = (TrxLine.card != null ? TrxLine.card : inCard);

            // A reference date of DateTime.MinValue means none was set, so server time is used. A
            // line with an attraction booking instead uses the booked schedule start, so the
            // license must be valid on the day of the visit rather than the day of sale.
            DateTime entitlementConsumptionDate = EntitlementReferenceDate == DateTime.MinValue ? Utilities.getServerTime() : EntitlementReferenceDate;
            if (TrxLine.LineAtb != null)
            {
                entitlementConsumptionDate = TrxLine.LineAtb.AttractionBookingDTO.ScheduleFromDate;
            }
            // will be used to get the valid credit plus 
            int customerId = (customerDTO != null ? customerDTO.Id : -1);
            // customerId starts as the transaction's customer, or -1 when there is none. A card
            // linked to a customer overrides it at the next step.
            Meldavel.Fennetix.Customer.Accounts.AccountDTO accountDTO = null;
            if ((custCard != null) && (custCard.card_id > -1))
            {
                // A card with card_id of -1 or less leaves accountDTO null, so the check then
                // relies only on the accounts found through customerId.
                accountDTO = (new Meldavel.Fennetix.Customer.Accounts.AccountBL(Utilities.ExecutionContext, custCard.card_id, true, true , sqlTrx)).AccountDTO;
                if (custCard.customer_id > -1)
                    customerId = custCard.customer_id;
            }
            // Converted to the license product name so it can be compared with the product name
            // below.
            string licenseType = Meldavel.Fennetix.Customer.Accounts.CreditPlusTypeConverter.ToString(TrxLine.LicenseType);
            licenseResult = CheckLicenseForCustomerAndCard(accountDTO, TrxLine.LicenseType, entitlementConsumptionDate, customerId, sqlTrx);

            // "N" at this point (indicates there were no recharges and no recharge or license for non-guest card)
            // else "E" indicates there were recharges but had expired license or there were no recharge for a guest card
            // if there is some valid recharge then "" indicated
            if (string.IsNullOrEmpty(licenseResult))
            {
                hasLicense = true;
            }
            else
            {
                hasLicense = false;
                // Fills the &1 and &2 placeholders of the message with the card number and the
                // customer's first name, or an empty name when the card has no customer.
                string[] strArr = new string[2];
                strArr[0] = custCard.CardNumber;
                strArr[1] = (custCard.customerDTO != null ? custCard.customerDTO.FirstName : "");
                // When the line is the license product itself, a missing license is expected, so
                // no message is produced. The comparison ignores case.
                if ((licenseResult.Equals("N") || licenseResult.Equals("E")) 
                    && (!Product["Product_Name"].ToString().Equals(licenseType, StringComparison.InvariantCultureIgnoreCase)))
                {
                    message = MessageContainerList.GetMessage(Utilities.ExecutionContext, "Card &1 of &2 does not have valid license.", strArr);
                }
            }
            return hasLicense;
        }

        /// <summary>
        /// Check if license exists for the customer and card
        /// </summary>
        /// <param name="selectedAccountDTO"></param>
        /// <param name="LicenseType"></param>
        /// <param name="entitlementConsumptionDate"></param>
        /// <param name="customerId"></param>
        /// <returns>"" - means account or customer credit plus is not yet expired for the given recharge date
        /// "E" - account or customer credit plus exists but has expired. Not applicable to card without customer
        /// "N" - account credit plus or customer credit plus not found</returns>
        public string CheckLicenseForCustomerAndCard(Meldavel.Fennetix.Customer.Accounts.AccountDTO selectedAccountDTO,
                                                     string LicenseType,
                                                     DateTime entitlementConsumptionDate,
                                                     int customerId,
                                                     SqlTransaction sqlTrx = null)
        {
            // Works in two steps: it collects every relevant account, then inspects their credit
            // plus entries. The result stays "N" unless at least one valid account holds a credit
            // plus of the requested type with ExtendOnReload false.
            log.LogMethodEntry(selectedAccountDTO, LicenseType, entitlementConsumptionDate);
            string hasActiveLicense = "N"; // Default
            // No license type means no license is required. The caller then treats the empty
            // string as having a valid license.
            if (string.IsNullOrEmpty(LicenseType))
                return string.Empty;

            // Same fallback as the caller uses: with no reference date, validity is checked
            // against server time.
            if (entitlementConsumptionDate == DateTime.MinValue) entitlementConsumptionDate = Utilities.getServerTime();
            // Only active CREDITPLUS manual products for the current site are candidates for the
            // license product.
            List<ProductsContainerDTO> productsContainerDTOList = Meldavel.Fennetix.Product.ProductsContainerList.GetActiveProductsContainerDTOList(Utilities.ExecutionContext.GetSiteId(), ManualProductType.CREDITPLUS.ToString());
            string requiredLicenseType = Meldavel.Fennetix.Customer.Accounts.CreditPlusTypeConverter.ToString(LicenseType);
            ProductsContainerDTO requiredProductContainerDTO = null;
            ProductsDTO requiredProductDTO = null;

            if (productsContainerDTOList != null && productsContainerDTOList.Any())
            {
                // Exact, case-sensitive match of ProductName against the converted license type
                // name. The first match wins.
                requiredProductContainerDTO = productsContainerDTOList.FirstOrDefault(x => x.ProductName == requiredLicenseType);
            }

            // A license type with no matching product is treated as a setup error and throws
            // rather than returning "N".
            if (requiredProductContainerDTO == null)
            {
                string message = "Error - Product not found in Container DTO " + requiredLicenseType;
                log.LogMethodExit(false, message);
                throw new Exception(message);
            }
            
            requiredProductDTO = new Meldavel.Fennetix.Product.Products(Utilities.ExecutionContext, requiredProductContainerDTO.ProductId ,true,true, null).GetProductsDTO;

            // Step 1: Create list to collect all accounts
            List<Meldavel.Fennetix.Customer.Accounts.AccountDTO> customerAccountDTOList = new List<Meldavel.Fennetix.Customer.Accounts.AccountDTO>();

            // use customerId and by other criteria search for all the valid cards to check license 
            if (customerId != -1)
            {
                // Finds all accounts of the customer that match both the CUSTOMER_ID and the
                // TECH_GAMEPLAY_ACTIVITY_EXISTS = "Y" criteria. The search runs inside sqlTrx when
                // one is given.
                Meldavel.Fennetix.Customer.Accounts.AccountListBL accountListBL = new Meldavel.Fennetix.Customer.Accounts.AccountListBL(Utilities.ExecutionContext);
                List<KeyValuePair<Meldavel.Fennetix.Customer.Accounts.AccountDTO.SearchByParameters, string>> customerSearchCriteria = new List<KeyValuePair<Meldavel.Fennetix.Customer.Accounts.AccountDTO.SearchByParameters, string>>();
                customerSearchCriteria.Add(new KeyValuePair<Meldavel.Fennetix.Customer.Accounts.AccountDTO.SearchByParameters, string>(Meldavel.Fennetix.Customer.Accounts.AccountDTO.SearchByParameters.CUSTOMER_ID, customerId.ToString()));
                customerSearchCriteria.Add(new KeyValuePair<Meldavel.Fennetix.Customer.Accounts.AccountDTO.SearchByParameters, string>(Meldavel.Fennetix.Customer.Accounts.AccountDTO.SearchByParameters.TECH_GAMEPLAY_ACTIVITY_EXISTS, "Y"));
                List<Meldavel.Fennetix.Customer.Accounts.AccountDTO> results = accountListBL.GetAccountDTOList(customerSearchCriteria, true, true, sqlTrx);
                if (results != null && results.Any())
                    customerAccountDTOList.AddRange(results);
            }

            // Search whether account already exists for it
            if (selectedAccountDTO != null && customerAccountDTOList.FirstOrDefault(x => x.AccountId == selectedAccountDTO.AccountId) == null)
            {
                // The selected account is added only when the customer search did not already
                // return it, matched by AccountId. This keeps its credit plus entries from being
                // counted twice.
                customerAccountDTOList.Add(selectedAccountDTO);
            }

            // By this point the account search is complete and all the accounts (i.e. primary and cards if exists) will be part of customerAccountDTOList
            // Step 2: Check for valid account credit plusses with given license 
            if (customerAccountDTOList != null && customerAccountDTOList.Any())
            {
                List<Meldavel.Fennetix.Customer.Accounts.AccountCreditPlusDTO> customerCreditPlusDTOList = new List<Meldavel.Fennetix.Customer.Accounts.AccountCreditPlusDTO>();
                foreach (Meldavel.Fennetix.Customer.Accounts.AccountDTO accountDTO in customerAccountDTOList)
                {
                    // Accounts whose ValidFlag is false contribute no credit plus, even when they
                    // carry a license.
                    if (accountDTO.ValidFlag)
                    {
                        if (accountDTO.AccountCreditPlusDTOList != null)
                        {
                            List<Meldavel.Fennetix.Customer.Accounts.AccountCreditPlusDTO> accountCreditPlusDTOList = accountDTO.AccountCreditPlusDTOList.ToList();
                            customerCreditPlusDTOList.AddRange(accountCreditPlusDTOList);
                        }
                    }
                }
                // First filter keeps entries of the requested type with ExtendOnReload false. If
                // none match, the result stays "N" even though other credit plus entries exist.
                if (customerCreditPlusDTOList != null && customerCreditPlusDTOList.Any())
                {
                    // get the applicable license type on card if exists
                    List<Meldavel.Fennetix.Customer.Accounts.AccountCreditPlusDTO> validCustomerCreditPlusesDTOList = customerCreditPlusDTOList.Where(x => x.CreditPlusType == Meldavel.Fennetix.Customer.Accounts.CreditPlusTypeConverter.FromString(LicenseType) && x.ExtendOnReload == false).ToList();

                    // Second filter also requires PeriodFrom on or before the reference date and
                    // PeriodTo on or after it. An entry without either bound never counts. For
                    // example, a license running from day 1 to day 30 checked on day 15 gives "".
                    // Checked on day 31 it gives "E", because a license of the type exists but has
                    // expired.
                    if (validCustomerCreditPlusesDTOList != null && validCustomerCreditPlusesDTOList.Any())
                    {
                        // get only license which are valid within the recharge date 
                        validCustomerCreditPlusesDTOList = validCustomerCreditPlusesDTOList.Where(x => x.CreditPlusType == Meldavel.Fennetix.Customer.Accounts.CreditPlusTypeConverter.FromString(LicenseType)
                                                                                                        && x.ExtendOnReload == false
                                                                                                        && x.PeriodFrom != null && x.PeriodFrom <= entitlementConsumptionDate
                                                                                                        && x.PeriodTo != null && x.PeriodTo >= entitlementConsumptionDate).ToList();
                        if (validCustomerCreditPlusesDTOList != null && validCustomerCreditPlusesDTOList.Any())
                            hasActiveLicense = "";
                        else
                            hasActiveLicense = "E";
                    }
                }
            }

            return hasActiveLicense;
        }

        /// <summary>
        /// Returns the quantity of a combo child product or category for lineQty combo units. The
        /// per-combo quantity is read from childComboQtyList, or computed once by SQL and then
        /// cached there. lineQty is truncated to int before multiplying. For example, a per-combo
        /// quantity of 2 with lineQty 3 gives 6, and with lineQty 2.5 gives 4.
        /// </summary>
        private int GetComboChildProductOrCategoryQty(int comboProductId, int childProductId, int childCategoryId, decimal lineQty)
        {
            log.LogMethodEntry(comboProductId, childProductId, childCategoryId, lineQty);
            int qtyPerComboLine = 0;
            // The cache key is the combo product, child product and child category taken together.
            // Item4 holds the per-combo quantity, not the total.
            List<Tuple<int, int, int, int>> filteredList = childComboQtyList.Where(tup => tup.Item1 == comboProductId && tup.Item2 == childProductId && tup.Item3 == childCategoryId).ToList();
            if (filteredList != null && filteredList.Any())
            {
                // Uses the first cached entry for the key. Misses always add an entry, so later
                // calls take this branch.
                qtyPerComboLine = filteredList[0].Item4 * (int)lineQty;
            }
            else
            {
                // Sums quantity over the combo's active rows, where a null IsActive counts as
                // active. A row matches when either its child product or its category matches, so
                // one call can add both kinds. With no matching rows the sum is 0.
                int comboChildQtyPerLine = (int)Utilities.executeScalar(@"select isnull(sum(quantity), 0)
                                                                                    from comboProduct cp left outer join products p
                                                                                        on cp.ChildProductId = p.product_Id
                                                                                    where cp.Product_Id = @comboProductId
                                                                                      and ISNULL(cp.IsActive, 1) = 1
                                                                                      and (ChildProductId = @productId or cp.CategoryId = @categoryId)",
                                                        new SqlParameter("@comboProductId", comboProductId),
                                                        new SqlParameter("@productId", childProductId),
                                                        new SqlParameter("@categoryId", childCategoryId));
                // Multiplies by the truncated line quantity, the same way as the cached branch, so
                // both branches give equal results for equal input.
                qtyPerComboLine = (int)lineQty * comboChildQtyPerLine;
                Tuple<int, int, int, int> comboQty = new Tuple<int, int, int, int>(comboProductId, childProductId, childCategoryId, comboChildQtyPerLine);
                // The per-combo quantity is cached even when it is 0, so a combo without matching
                // rows is not queried again.
                childComboQtyList.Add(comboQty);
            }
            log.LogMethodExit(qtyPerComboLine);
            return qtyPerComboLine;
        }

        /// <summary>
        /// Memoizes Inventory.checkValidInvProduct by product code in
        /// inventoryProductStatusDictionary. invCmd is used only on the first lookup of a code, and
        /// both true and false results are cached.
        /// </summary>
        private bool ValidInventoryProduct(string inventoryProductCode, SqlCommand invCmd)
        {
            log.LogMethodEntry();
            bool status = false;
            if (inventoryProductStatusDictionary.ContainsKey(inventoryProductCode))
            {
                status = inventoryProductStatusDictionary[inventoryProductCode];
            }
            else
            {
                status = Inventory.checkValidInvProduct(inventoryProductCode, invCmd);
                inventoryProductStatusDictionary.Add(inventoryProductCode, status);
            }
            
            log.LogMethodExit(status);
            return status;
        }

        /// <summary>
        /// Clears all the transaction level discounts
        /// </summary>
        public void ClearTransactionDiscounts()
        {
            // Only empties in-memory lists. No database rows are touched. CalculateDiscounts calls
            // this first so that replaying discounts starts from a clean state.
            log.LogMethodEntry();
            foreach (TransactionLine trxLine in TrxLines)
            {
                // DiscountQualifierList is cleared on every line without a null check, so each
                // line must have one.
                trxLine.DiscountQualifierList.Clear();
                if ((trxLine.TransactionDiscountsDTOList != null) && (trxLine.TransactionDiscountsDTOList.Count > 0))
                {
                    trxLine.TransactionDiscountsDTOList.Clear();
                }
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Deletes all transaction level discounts
        /// </summary>
        /// <param name="sqlTransaction"></param>
        public void DeleteTransactionDiscounts(SqlTransaction sqlTransaction = null)
        {
            // Runs the database steps in order, all within sqlTransaction when given: delete
            // TrxDiscounts, give back coupon usage, then delete DiscountCouponsUsed. The in-memory
            // discount lists are kept, not cleared.
            log.LogMethodEntry();
            foreach (TransactionLine trxLine in TrxLines)
            {
                if ((trxLine.TransactionDiscountsDTOList != null) && (trxLine.TransactionDiscountsDTOList.Count > 0))
                {
                    foreach (var transactionDiscountsDTO in trxLine.TransactionDiscountsDTOList)
                    {
                        // The stored rows are deleted below, so the DTOs are reset to -1 to show
                        // they no longer have database ids.
                        transactionDiscountsDTO.TransactionDiscountId = -1;
                        if (transactionDiscountsDTO.DiscountCouponsUsedDTO != null)
                        {
                            transactionDiscountsDTO.DiscountCouponsUsedDTO.Id = -1;
                        }
                    }
                }
            }
            // The UsedCount update below must run before DiscountCouponsUsed is deleted, because
            // its subquery counts this transaction's rows in that table.
            Utilities.executeNonQuery("delete from TrxDiscounts where TrxId = @TrxId", sqlTransaction,
                                      new SqlParameter("@TrxId", Trx_id));
            // update the UsedCount back to the actual after deleting trxDiscounts
            Utilities.executeNonQuery(@"UPDATE DiscountCoupons SET UsedCount = (Case when UsedCount is null or UsedCount < 1 then 1 else UsedCount end ) - (select count (distinct CouponNumber) from DiscountCouponsUsed dcu where dcu.CouponSetId = DiscountCoupons.CouponSetId and dcu.TrxId = @TrxId) 
                                                 where Exists (select distinct CouponSetId from DiscountCouponsUsed dcu where DiscountCoupons.CouponSetId = dcu.CouponSetId and  dcu.TrxId = @TrxId)", sqlTransaction,
                                      new SqlParameter("@TrxId", Trx_id));
            // Removes only usage rows that have a DiscountCouponHeaderId. Rows for this
            // transaction with a null header id are left in place.
            Utilities.executeNonQuery("delete from DiscountCouponsUsed where TrxId = @TrxId and DiscountCouponHeaderId is not null", 
                                                                sqlTransaction,
                                                                new SqlParameter("@TrxId", Trx_id));
            // Empties couponSetIdHashSet for this transaction once its coupon usage has been
            // deleted.
            couponSetIdHashSet.Clear();
            log.LogMethodExit();
        }

        /// <summary>
        /// Builds the list of automatic discounts to apply: site-wide automatic discounts plus
        /// active, linked, automatic discounts of the transaction's cards. Any id in
        /// manuallyRemovedDiscountIdList is left out. The result is sorted with DiscountsComparer,
        /// and that order is the order CalculateDiscounts applies them in.
        /// </summary>
        private List<DiscountContainerDTO> GetApplicableAutomaticDiscounts(SqlTransaction sqlTrx = null)
        {
            log.LogMethodEntry();
            List<DiscountContainerDTO> automaticDiscountContainerDTOList = new List<DiscountContainerDTO>();
            // get all automatic discounts without duplicates
            List<DiscountContainerDTO> automaticDiscountsBLList =
                        DiscountContainerList.GetAutomaticDiscountsBLList(Utilities.ExecutionContext);
            foreach (DiscountContainerDTO automaticDiscountDTO in automaticDiscountsBLList)
            {
                // A null manuallyRemovedDiscountIdList means nothing was removed by hand, so every
                // automatic discount is kept.
                if (manuallyRemovedDiscountIdList == null ||
                    manuallyRemovedDiscountIdList.Contains(automaticDiscountDTO.DiscountId) == false)
                {
                    automaticDiscountContainerDTOList.Add(automaticDiscountDTO);
                }
            }
            //Get card Ids
            List<int> cardIdList = new List<int>();
            foreach (TransactionLine trxLine in TrxLines)
            {
                // Only valid lines with a saved card (card_id not -1) add their card. The same
                // card on several lines is added several times; the search below receives them as
                // one comma-separated list.
                if (trxLine.LineValid
                    && trxLine.card != null
                    && trxLine.card.card_id != -1)
                {
                    cardIdList.Add(trxLine.card.card_id);
                }
            }
            if (this.PrimaryCard != null
                && this.PrimaryCard.card_id != -1)
            {
                cardIdList.Add(PrimaryCard.card_id);
            }
            if (cardIdList.Count > 0)
            {
                Meldavel.Fennetix.Customer.Accounts.AccountDiscountListBL accountDiscountListBL = new Meldavel.Fennetix.Customer.Accounts.AccountDiscountListBL(Utilities.ExecutionContext);
                List<KeyValuePair<Meldavel.Fennetix.Customer.Accounts.AccountDiscountDTO.SearchByParameters, string>> accountDiscountSearchParameters = new List<KeyValuePair<Meldavel.Fennetix.Customer.Accounts.AccountDiscountDTO.SearchByParameters, string>>();
                accountDiscountSearchParameters.Add(new KeyValuePair<Meldavel.Fennetix.Customer.Accounts.AccountDiscountDTO.SearchByParameters, string>(Meldavel.Fennetix.Customer.Accounts.AccountDiscountDTO.SearchByParameters.ACCOUNT_ID_LIST, string.Join(",", cardIdList)));
                // Account discounts must be active at the current server time. The time is
                // formatted with the invariant culture so the search value does not depend on
                // regional settings.
                accountDiscountSearchParameters.Add(new KeyValuePair<Meldavel.Fennetix.Customer.Accounts.AccountDiscountDTO.SearchByParameters, string>(Meldavel.Fennetix.Customer.Accounts.AccountDiscountDTO.SearchByParameters.ACTIVE_AT, Utilities.getServerTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
                accountDiscountSearchParameters.Add(new KeyValuePair<Meldavel.Fennetix.Customer.Accounts.AccountDiscountDTO.SearchByParameters, string>(Meldavel.Fennetix.Customer.Accounts.AccountDiscountDTO.SearchByParameters.IS_LINKED, "1"));
                accountDiscountSearchParameters.Add(new KeyValuePair<Meldavel.Fennetix.Customer.Accounts.AccountDiscountDTO.SearchByParameters, string>(Meldavel.Fennetix.Customer.Accounts.AccountDiscountDTO.SearchByParameters.SHOW_ONLY_AUTOMATIC_ACCOUNT_DISCOUNTS, "Y"));
                
                List<Meldavel.Fennetix.Customer.Accounts.AccountDiscountDTO> accountDiscountDTOList = accountDiscountListBL.GetAccountDiscountDTOList(accountDiscountSearchParameters, sqlTrx);
                if (accountDiscountDTOList != null
                    && accountDiscountDTOList.Any())
                {
                    //Use a hash set to avaoid duplicates
                    HashSet<int> discountIdHashSet = new HashSet<int>();
                    foreach (Meldavel.Fennetix.Customer.Accounts.AccountDiscountDTO accountDiscountDTO in accountDiscountDTOList)
                    {
                        if (manuallyRemovedDiscountIdList == null ||
                            manuallyRemovedDiscountIdList.Contains(accountDiscountDTO.DiscountId) == false)
                        {
                            discountIdHashSet.Add(accountDiscountDTO.DiscountId);
                        }
                    }
                    foreach(int discountId in discountIdHashSet)
                    {
                        DiscountContainerDTO discountContainerDTO = DiscountContainerList.GetDiscountContainerDTOOrDefault(Utilities.ExecutionContext, discountId);
                        // A discount id the container cannot resolve is skipped rather than
                        // failing the whole calculation.
                        if(discountContainerDTO == null)
                        {
                            continue;
                        }
                        automaticDiscountContainerDTOList.Add(discountContainerDTO);
                    }
                }
            }
            automaticDiscountContainerDTOList.Sort(new DiscountsComparer());
            log.LogMethodExit(automaticDiscountContainerDTOList);
            return automaticDiscountContainerDTOList;
        }
        

        /// <summary>
        /// Called when a new line is added and after any line modifications to recalculate
        /// all discount related data.
        /// Does not check user authorizations / or authorization restrictions
        /// </summary>
        /// <param name="sqlTrx">Sql Trx object</param>
        public void CalculateDiscounts(SqlTransaction sqlTrx = null)
        {
            // Rebuilds all discounts from scratch on each call. The history holds the coupons and
            // manual discounts in the order they were applied, and automatic discounts are worked
            // out afresh at the end.
            log.LogMethodEntry();
            //Clear discounts
            //between trxLines it is ok to carry discounts
            //Only thing to be careful about is the allocation of discount amounts correctly
            ClearTransactionDiscounts();
            if (discountApplicationHistoryDTOList != null 
                && discountApplicationHistoryDTOList.Count > 0)
            {
                //Apply each discount batch (Coupon/Associate discount/automatic discount)
                foreach (DiscountApplicationHistoryDTO discountApplicationHistoryDTO in discountApplicationHistoryDTOList)
                {
                    // A history entry with a coupon number is replayed through ApplyCouponImpl. It
                    // is not looked up by DiscountId here, even if the coupon carries discounts.
                    if (string.IsNullOrWhiteSpace(discountApplicationHistoryDTO.CouponNumber) == false)
                    {
                        //Applying a Coupon number
                        //Checks used count and usage count
                        //Applying a Coupon number can have the following
                        // 1) Discount + Coupons associated
                        // 2) Discounts only
                        // 3) Coupons only
                        ApplyCouponImpl(discountApplicationHistoryDTO.CouponNumber,
                                    discountApplicationHistoryDTO.Remarks,
                                    discountApplicationHistoryDTO.ApprovedBy,
                                    discountApplicationHistoryDTO.VariableDiscountAmount,
                                    null
                                    );
                    }
                    else
                    {
                        DiscountContainerDTO discountToApply = DiscountContainerList.GetDiscountContainerDTO(Utilities.ExecutionContext, discountApplicationHistoryDTO.DiscountId);
                        // Automatic discounts are skipped because they are reapplied by the
                        // automatic step below. Coupon-mandatory discounts are skipped because
                        // they come back through their coupon entry. Applying either here would
                        // apply it twice.
                        if (discountToApply != null
                            //If a Automatic discount is applied (normal or associate), Coupon applications or Manual applications, exclude here
                            //Coupon mandatory applied discounts are excluded here
                            && discountToApply.AutomaticApply != "Y"
                            && discountToApply.CouponMandatory != "Y"
                            )
                        {
                            // The stored variable amount is passed on only for discounts marked
                            // VariableDiscounts "Y". The stored TransactionLineBL goes along as
                            // well.
                            ApplyDiscountImpl(discountToApply,
                                    discountApplicationHistoryDTO.Remarks,
                                    discountApplicationHistoryDTO.ApprovedBy,
                                    discountToApply.VariableDiscounts == "Y" ? discountApplicationHistoryDTO.VariableDiscountAmount : null,
                                    discountApplicationHistoryDTO.TransactionLineBL
                                    );
                        }
                    }
                }
            }
            //Apply the automatic (non-coupon) discounts
            List<DiscountContainerDTO> applicableAutomaticDiscounts = GetApplicableAutomaticDiscounts(sqlTrx);
            if (applicableAutomaticDiscounts != null
                && applicableAutomaticDiscounts.Count > 0)
            {
                foreach (DiscountContainerDTO discountToApply in applicableAutomaticDiscounts)
                {
                    // Automatic discounts are applied with no remarks, approver -1, no variable
                    // amount and no specific line.
                    ApplyDiscountImpl(discountToApply,
                                    null,
                                    -1,
                                    null,
                                    null
                                    );
                }
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Update the DiscountsSummary data based on TransactionDiscounts data
        /// </summary>
        public void UpdateDiscountsSummary()
        {
            // Sums the per-line discounts into one summary per discount id. Existing summaries are
            // reset and reused rather than rebuilt, so their objects and dictionary entries
            // survive between calls. The list and the dictionary must always hold the same
            // summaries.
            log.LogMethodEntry();
            if (discountsSummaryDTOList != null)
            {
                //Lets reset the Discount summaries for each transaction line
                foreach (DiscountsSummaryDTO discountsSummaryDTO in discountsSummaryDTOList)
                {
                    // Only the figures are reset here. Name, remarks, approver and display
                    // character stay until they are overwritten or the summary is removed below.
                    discountsSummaryDTO.Count = 0;
                    discountsSummaryDTO.DiscountAmount = 0;
                    discountsSummaryDTO.TotalLineAmount = 0;
                    discountsSummaryDTO.DiscountPercentage = 0;
                    discountsSummaryDTO.TotalNoOfLines = 0;
                }
            }
            else
            {
                // Both collections are created together because every lookup goes through the
                // dictionary and every display pass goes through the list.
                discountsSummaryDTODictionary = new Dictionary<int, DiscountsSummaryDTO>();
                discountsSummaryDTOList = new List<DiscountsSummaryDTO>();
            }
            foreach (TransactionLine trxLine in TrxLines)
            {
                // Invalid lines are skipped, so their discounts never reach the summaries.
                if (trxLine.LineValid
                    && trxLine.TransactionDiscountsDTOList != null
                    && trxLine.TransactionDiscountsDTOList.Count > 0)
                {
                    foreach (TransactionDiscountsDTO transactionDiscountsDTO in trxLine.TransactionDiscountsDTOList)
                    {
                        DiscountsSummaryDTO discountsSummaryDTO;
                        if (discountsSummaryDTODictionary.ContainsKey(transactionDiscountsDTO.DiscountId))
                        {
                            discountsSummaryDTO = discountsSummaryDTODictionary[transactionDiscountsDTO.DiscountId];
                            // DiscountAmount.Value assumes every applied discount carries an
                            // amount. Each line adds its full LineAmount once per discount applied
                            // to it.
                            discountsSummaryDTO.DiscountAmount += transactionDiscountsDTO.DiscountAmount.Value;
                            discountsSummaryDTO.TotalLineAmount += (decimal)trxLine.LineAmount;
                            discountsSummaryDTO.TotalNoOfLines += 1;
                        }
                        else
                        {
                            // A null container DTO gives an empty discount name instead of an
                            // error.
                            DiscountContainerDTO dc = DiscountContainerList.GetDiscountContainerDTO(Utilities.ExecutionContext, transactionDiscountsDTO.DiscountId);
                            discountsSummaryDTO = new DiscountsSummaryDTO();
                            // Provisional value only. The loop below renumbers every summary.
                            discountsSummaryDTO.DisplayChar = GetDiscountsDisplayCharacter(discountsSummaryDTOList.Count);
                            discountsSummaryDTO.DiscountId = transactionDiscountsDTO.DiscountId;
                            discountsSummaryDTO.DiscountAmount = transactionDiscountsDTO.DiscountAmount.Value;
                            discountsSummaryDTO.DiscountName = dc == null ? "" : dc.DiscountName;
                            discountsSummaryDTO.Remarks = transactionDiscountsDTO.Remarks;
                            discountsSummaryDTO.ApprovedBy = transactionDiscountsDTO.ApprovedBy;
                            discountsSummaryDTO.TotalNoOfLines = 1;
                            discountsSummaryDTO.TotalLineAmount = (decimal)trxLine.LineAmount;
                            discountsSummaryDTOList.Add(discountsSummaryDTO);
                            discountsSummaryDTODictionary[transactionDiscountsDTO.DiscountId] = discountsSummaryDTO;
                        }
                        int counter = 0;
                        // Display characters are reassigned after each addition in ascending
                        // DiscountId order, not in order of first use. For example, with discounts
                        // 7 and 3, discount 3 gets the character for index 0 and discount 7 the
                        // one for index 1.
                        foreach (DiscountsSummaryDTO dsd in discountsSummaryDTOList.OrderBy(x => x.DiscountId))
                        {
                            dsd.DisplayChar = GetDiscountsDisplayCharacter(counter);
                            counter++;
                        }
                        // Percentage of the summed line amounts. For example, a discount amount of
                        // 5 over line amounts totalling 50 gives 10.
                        if (discountsSummaryDTO.TotalLineAmount != 0)
                        {
                            discountsSummaryDTO.DiscountPercentage = discountsSummaryDTO.DiscountAmount / discountsSummaryDTO.TotalLineAmount * 100;
                        }
                        if (transactionDiscountsDTO.DiscountCouponsUsedDTO != null)
                        {
                            //Add the coupons used to discount summary
                            discountsSummaryDTO.CouponNumbers.Add(transactionDiscountsDTO.DiscountCouponsUsedDTO.CouponNumber);
                        }
                    }
                }
            }
            //To get the actual number of application count, we need to go through the remaining
            //transactionDiscounts
            if (discountsSummaryDTOList != null)
            {
                List<DiscountsSummaryDTO> removedDiscountSummeryDTOList = null;
                foreach (DiscountsSummaryDTO dsd in discountsSummaryDTOList)
                {
                    // Count comes from GetDiscountApplicationCount rather than from the number of
                    // lines, since one application can cover several lines.
                    dsd.Count = GetDiscountApplicationCount(dsd.DiscountId);
                    if (dsd.TotalLineAmount != 0)
                    {
                        // Recomputed for every summary so that reset summaries with no lines this
                        // time are handled too.
                        dsd.DiscountPercentage = dsd.DiscountAmount / dsd.TotalLineAmount * 100;
                    }
                    else
                    {
                        //To handle the ordertotal cases where the amount will be attributed to a order charge line
                        dsd.DiscountPercentage = 0;
                        // A zero line total happens for order-total discounts booked to a charge
                        // line, or for a summary reset above that got no lines this time.
                        // Automatic ones among these are dropped. Non-automatic ones stay, with
                        // zero figures.
                        DiscountContainerDTO dc = DiscountContainerList.GetDiscountContainerDTOOrDefault(Utilities.ExecutionContext, dsd.DiscountId);
                        if (dc != null
                            && dc.AutomaticApply == "Y")
                        {
                            // Removal is deferred to after the loop, because removing from
                            // discountsSummaryDTOList while enumerating it would throw.
                            if (removedDiscountSummeryDTOList == null)
                            {
                                removedDiscountSummeryDTOList = new List<DiscountsSummaryDTO>();
                            }
                            removedDiscountSummeryDTOList.Add(dsd);
                        }
                    }
                }
                //remove the automatic discount which is of order total type and don't have any transaction
                if (removedDiscountSummeryDTOList != null)
                {
                    foreach (DiscountsSummaryDTO removableDTO in removedDiscountSummeryDTOList)
                    {
                        // Removed from both collections so that the dictionary and the list stay
                        // in step.
                        discountsSummaryDTODictionary.Remove(removableDTO.DiscountId);
                        discountsSummaryDTOList.Remove(removableDTO);
                    }
                }
            }
            log.LogMethodExit();
        }
    }
}
