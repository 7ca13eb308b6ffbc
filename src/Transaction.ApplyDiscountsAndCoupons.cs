/*
 * Checks whether a tag may be issued and applies discounts and coupons to this transaction through
 * a shared list of discount application history entries. ValidateNotificationTag either returns
 * true or throws with a localized message: it checks the tag's inventory status, its latest
 * battery reading for the current business day and any open issue record for the line's card. The
 * public ApplyDiscount(int) and ApplyCoupon methods add an entry to
 * discountApplicationHistoryDTOList, call updateAmounts, and on failure cancel the discount lines
 * before rethrowing. ApplyDiscountImpl does the line-level work: it groups eligible lines into
 * DiscountedLineCollection objects and applies the complete ones. ApplyCouponImpl runs
 * ApplyDiscountImpl and then attaches coupon-usage records to the resulting line discounts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using Meldavel.Fennetix.Tags;
using MessageContainerList = Meldavel.Fennetix.Languages.MessageContainerList;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Discounts;

namespace Meldavel.Fennetix.Transaction
{
    public partial class Transaction 
    {
        /// <summary>
        /// Runs three checks in order and throws at the first one that fails. First, a tag with
        /// this number must exist, be active and be in inventory status. Second, it needs a battery
        /// reading taken since the start of the current business day, at or above the threshold.
        /// Third, when the line has a card, that card must have no open issue record.
        /// </summary>
        private bool ValidateNotificationTag(TransactionLine line, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(line, sqlTrx);
            string msg = string.Empty;
            List<KeyValuePair<Meldavel.Fennetix.Tags.NotificationTagsDTO.SearchByParameters, string>> notiTagSearchParams = new List<KeyValuePair<Meldavel.Fennetix.Tags.NotificationTagsDTO.SearchByParameters, string>>();
            // Non-corporate sites search with -1 in place of a site id, and the status and issue
            // lookups below do the same.
            notiTagSearchParams.Add(new KeyValuePair<Meldavel.Fennetix.Tags.NotificationTagsDTO.SearchByParameters, string>(Meldavel.Fennetix.Tags.NotificationTagsDTO.SearchByParameters.SITE_ID, (Utilities.FennetixEnv.IsCorporate ? Utilities.FennetixEnv.SiteId : -1).ToString()));
            notiTagSearchParams.Add(new KeyValuePair<Meldavel.Fennetix.Tags.NotificationTagsDTO.SearchByParameters, string>(NotificationTagsDTO.SearchByParameters.ACTIVE_FLAG, '1'.ToString()));
            notiTagSearchParams.Add(new KeyValuePair<Meldavel.Fennetix.Tags.NotificationTagsDTO.SearchByParameters, string>(NotificationTagsDTO.SearchByParameters.TAG_NUMBER, line.CardNumber));
            NotificationTagsListBL notiTagListBL = new NotificationTagsListBL(Utilities.ExecutionContext);
            // The lookup runs inside the caller's SqlTransaction, so it sees rows that the
            // transaction has not committed yet.
            List<NotificationTagsDTO> notiTagDTOList = notiTagListBL.GetAllNotificationTagsList(notiTagSearchParams, false, true, sqlTrx);
            // The Count test short-circuits first, so an empty result never reaches the index.
            // When several tags match, only the first one's status is checked.
            if ((notiTagDTOList.Count == 0) || (notiTagDTOList[0].TagNotificationStatus != TagNotificationStatusConverter.ToString(TagNotificationStatus.Inventory)))
            {
                msg = MessageContainerList.GetMessage(Utilities.ExecutionContext, 2959);
                log.LogVariableState("Radian Tag Status", "Radian Tag cannot be issued. Radian Tag is not in Inventory or has an incorrect status.");
                throw new Exception(msg);
            }
            DateTime serverTime = ServerDateTime.Now;
            // Date drops the time of day, so the start hour is added to midnight of the server
            // date.
            DateTime currentTime = serverTime.Date;
            int bussinessDayStartHourSetting;
            if (!(int.TryParse(Meldavel.Core.Utilities.FennetixDefaultContainerList.GetFennetixDefault(Utilities.ExecutionContext, "BUSINESS_DAY_START_TIME"), out bussinessDayStartHourSetting)))
            {
                // A setting that is missing or not an integer falls back to a 6 o'clock
                // business-day start.
                bussinessDayStartHourSetting = 6;
            }
            // Moves the start of the lookup to the business-day start hour. Example: with the
            // default of 6, the status search covers readings newer than 06:00 of the current
            // business day.
            currentTime = currentTime.AddHours(bussinessDayStartHourSetting);
            // Before the start hour the business day began on the previous date, so the lookup
            // steps back by one day.
            if (serverTime.Hour < bussinessDayStartHourSetting)
            {
                // At 03:00 with start hour 6, the lookup starts at 06:00 of the previous date. At
                // 14:00 it starts at 06:00 of the same date.
                currentTime = currentTime.AddDays(-1);
            }
            List<KeyValuePair<NotificationTagStatusDTO.SearchByParameters, string>> notiTagStatusSearchParams = new List<KeyValuePair<NotificationTagStatusDTO.SearchByParameters, string>>();
            notiTagStatusSearchParams.Add(new KeyValuePair<NotificationTagStatusDTO.SearchByParameters, string>(NotificationTagStatusDTO.SearchByParameters.SITE_ID, (Utilities.FennetixEnv.IsCorporate ? Utilities.FennetixEnv.SiteId : -1).ToString()));
            notiTagStatusSearchParams.Add(new KeyValuePair<NotificationTagStatusDTO.SearchByParameters, string>(NotificationTagStatusDTO.SearchByParameters.ACTIVE_FLAG, '1'.ToString()));
            notiTagStatusSearchParams.Add(new KeyValuePair<NotificationTagStatusDTO.SearchByParameters, string>(NotificationTagStatusDTO.SearchByParameters.NOTIFICATION_TAG_ID, notiTagDTOList[0].NotificationTagId.ToString()));
            // The invariant culture fixes the date text to this pattern whatever the thread
            // culture is.
            notiTagStatusSearchParams.Add(new KeyValuePair<NotificationTagStatusDTO.SearchByParameters, string>(NotificationTagStatusDTO.SearchByParameters.TIME_STAMP_GREATER, currentTime.ToString("yyyy-MM-dd HH:mm:ss",System.Globalization.CultureInfo.InvariantCulture)));
            NotificationTagStatusListBL notiTagStatusList = new NotificationTagStatusListBL(Utilities.ExecutionContext);
            List<NotificationTagStatusDTO> notiTagStatusListDTO = notiTagStatusList.GetAllNotificationTagStatusDTOList(notiTagStatusSearchParams, sqlTrx);
            if (notiTagStatusListDTO.Count == 0)
            {
                // Having no reading since the business-day start uses the same message, 2960, as a
                // low battery.
                msg = MessageContainerList.GetMessage(Utilities.ExecutionContext, 2960);
                log.LogVariableState("Radian Tag Status", "Radian Tag communication status could not be retrieved or has low battery. Tag cannot be issued.");
                throw new Exception(msg);
            }
            // Sorting newest first puts the latest reading at index 0. The battery check looks
            // only at that reading.
            notiTagStatusListDTO = notiTagStatusListDTO.OrderByDescending(x => x.TimeStamp).ToList();
            int thresoldBatteryStatus;
            if (!(int.TryParse(Meldavel.Core.Utilities.FennetixDefaultContainerList.GetFennetixDefault(Utilities.ExecutionContext, "BATTERY_STATUS_THRESHOLD_FOR_SALE"), out thresoldBatteryStatus)))
            {
                // A setting that is missing or not an integer falls back to 30. Example: a latest
                // reading of 25 fails, and a reading of 30 passes because the test is strictly
                // less than.
                thresoldBatteryStatus = 30;
            }
            if (notiTagStatusListDTO[0].BatteryStatusPercentage < thresoldBatteryStatus)
            {
                msg = MessageContainerList.GetMessage(Utilities.ExecutionContext, 2960);
                log.LogVariableState("Radian Tag Status", "Radian Tag communication status could not be retrieved or has low battery. Tag cannot be issued.");
                throw new Exception(msg);
            }
            // The issue check runs only when the line has a card with an id above -1. Lines
            // without a card skip it.
            if (line.card != null && line.card.card_id > -1)
            {
                List<KeyValuePair<NotificationTagIssuedDTO.SearchByParameters, string>> searchNotiTagParam = new List<KeyValuePair<NotificationTagIssuedDTO.SearchByParameters, string>>();
                searchNotiTagParam.Add(new KeyValuePair<NotificationTagIssuedDTO.SearchByParameters, string>(NotificationTagIssuedDTO.SearchByParameters.SITE_ID, (Utilities.FennetixEnv.IsCorporate ? Utilities.FennetixEnv.SiteId : -1).ToString()));
                searchNotiTagParam.Add(new KeyValuePair<NotificationTagIssuedDTO.SearchByParameters, string>(NotificationTagIssuedDTO.SearchByParameters.CARDID, line.card.card_id.ToString()));
                searchNotiTagParam.Add(new KeyValuePair<NotificationTagIssuedDTO.SearchByParameters, string>(NotificationTagIssuedDTO.SearchByParameters.ISRETURNED, '0'.ToString()));
                // The filter asks for issue records of this card that are not returned, with the
                // expiry filter evaluated at the current server time.
                searchNotiTagParam.Add(new KeyValuePair<NotificationTagIssuedDTO.SearchByParameters, string>(NotificationTagIssuedDTO.SearchByParameters.EXPIRY_DATE_NULL_AFTER, Utilities.getServerTime().ToString("yyyy-MM-dd HH:mm:ss",System.Globalization.CultureInfo.InvariantCulture)));
                NotificationTagIssuedListBL notiTagIssuedListBL = new NotificationTagIssuedListBL(Utilities.ExecutionContext);
                List<NotificationTagIssuedDTO> notificationTagIssuedDTOList = notiTagIssuedListBL.GetAllNotificationTagIssuedDTOList(searchNotiTagParam, null);
                if (notificationTagIssuedDTOList != null && notificationTagIssuedDTOList.Count > 0)
                {
                    // Message 2961 is looked up with a default text, which is used if the message
                    // is not found.
                    msg = MessageContainerList.GetMessage(Utilities.ExecutionContext, 2961, "Tag is already issued and active.");
                    log.LogVariableState("Radian Tag Issued", "Tag is already issued and is in active state. Tag cannot be re-issued.");
                    throw new Exception(msg);
                }
            }
            log.LogMethodExit(true);
            return true;
        }



        /// <summary>
        /// Handles only discounts of type "T". First it checks availability at the entitlement
        /// date, the minimum sale amount and the minimum credits played. Then it filters the lines
        /// that can take the discount, limited to transactionLineBL when one is given. It packs
        /// those lines into collections and applies every complete collection up to
        /// ApplicationLimit. It returns true only if at least one collection was applied.
        /// </summary>
        private bool ApplyDiscountImpl(DiscountContainerDTO discountContainerDTO, string remarks = null, int approvedBy = -1,
                                                                                        decimal? variableAmount = null, TransactionLine transactionLineBL = null)
        {
            log.LogMethodEntry(remarks, approvedBy, variableAmount, transactionLineBL);
            // Any other discount type returns false before availability or any line is examined.
            if(discountContainerDTO.DiscountType != "T")
            {
                log.LogMethodExit(false);
                return false;
            }
            // A DateTime.MinValue reference date means no entitlement date is set, so the current
            // server time is used. The && chain stops at the first failed check, so later checks
            // are skipped.
            bool returnValue = DiscountContainerList.IsDiscountAvailable(Utilities.ExecutionContext, discountContainerDTO.DiscountId, EntitlementReferenceDate == DateTime.MinValue ? Meldavel.Core.Utilities.ServerDateTime.Now :EntitlementReferenceDate)
                            && DiscountContainerList.CheckMinimumSaleAmount(Utilities.ExecutionContext, discountContainerDTO.DiscountId, Convert.ToDecimal(Transaction_Amount))
                            && DiscountContainerList.CheckMinimumCreditsPlayed(Utilities.ExecutionContext, discountContainerDTO.DiscountId, GetMinimumCreditsPlayed());

            if(returnValue == false)
            {
                log.LogMethodExit(returnValue);
                return returnValue;
            }
            // From here on, returnValue means that at least one collection was applied, not that
            // the preconditions passed.
            returnValue = false;
            
            // Get list of lines that can be discounted
            List<TransactionLine> transactionLineList = TransactionLineList;
            List<TransactionLine> eligibleTransactionLineList = new List<TransactionLine>();
            foreach (TransactionLine transactionLine in transactionLineList)
            {
                // The target line is compared by reference. A null target lets every discountable
                // line through.
                if ((transactionLineBL == null || transactionLineBL == transactionLine)
                    && transactionLine.CanBeDiscounted(Utilities.ExecutionContext, discountContainerDTO))
                {
                    eligibleTransactionLineList.Add(transactionLine);
                }
            }
            if (eligibleTransactionLineList.Count == 0)
            {
                log.LogMethodExit(false);
                return false;
            }
            List<DiscountedLineCollection> discountedLineCollectionList = new List<DiscountedLineCollection>();
            // The list starts with one empty collection, which every line is offered to first.
            discountedLineCollectionList.Add(new DiscountedLineCollection(Utilities.ExecutionContext, discountContainerDTO));

            // Check if discount criteria matches for any line
            var lineDiscountList = eligibleTransactionLineList.OrderBy(x => x.LineAmount);
            foreach (TransactionLine lineI in lineDiscountList)
            {
                log.Info("Trying to add line productId : " + lineI.ProductID + " categoryId : " + lineI.CategoryId + " Amount :" + lineI.LineAmount);
                TransactionLine checkLineInHand = lineI;
                TransactionLine lineForDisc = lineI;
                foreach (DiscountedLineCollection discountedLineCollection in discountedLineCollectionList)
                {
                    // The loop follows what Add returns. Null means the line was taken, and the
                    // search for this line ends. The same line moves on to the next collection. A
                    // different line comes back in its place and is offered to this same
                    // collection.
                    while (true)
                    {
                        // There could be lines grouped together that do not match all the criteria individually
                        // e.g. 10% off for a combo that is 50$ or above and includes Cake in the category Special - 
                        // Apply to the Cake lines even if the combos they belong to do not 
                        lineForDisc = checkLineInHand;
                        lineForDisc = discountedLineCollection.Add(checkLineInHand);
                        if (lineForDisc != null && lineForDisc != checkLineInHand)
                        {
                            foreach (DiscountedLineCollection discolinecoll in discountedLineCollectionList)
                            {
                                log.Info(discolinecoll.ToString());
                            }
                            checkLineInHand = lineForDisc;
                        }
                        else
                        {
                            break;
                        }
                    }
                    // Found a collection to add this line to
                    if (lineForDisc == null)
                    {
                        // The line has been placed, so the remaining collections are not tried.
                        break;
                    }
                }
                // A line that no collection accepted starts a new collection, but only when the
                // discount has purchase criteria. Otherwise the line stays undiscounted. The new
                // collection is added after the inner foreach has finished, so the list is not
                // changed while it is being enumerated.
                if (lineForDisc != null && discountContainerDTO.DiscountPurchaseCriteriaCount > 0)
                {
                    DiscountedLineCollection discountedLineCollection = new DiscountedLineCollection(Utilities.ExecutionContext, discountContainerDTO);
                    discountedLineCollection.Add(lineForDisc);
                    discountedLineCollectionList.Add(discountedLineCollection);
                }
                foreach (DiscountedLineCollection dlc in discountedLineCollectionList)
                {
                    log.Info(dlc.ToString());
                }
            }
            decimal discountAmount = 0;
            // A variable amount is used only for a variable discount and only when it is above
            // zero. Otherwise the fixed DiscountAmount is used if it is positive, and otherwise
            // the amount is 0. Example: for a variable discount, 15 passed in gives 15, while null
            // with a DiscountAmount of 10 gives 10.
            if (discountContainerDTO.VariableDiscounts == "Y" && 
                variableAmount.HasValue &&
                variableAmount > 0)
            {
                discountAmount = variableAmount.Value;
            }
            else if(discountContainerDTO.DiscountAmount > 0)
            {
                discountAmount = (decimal)discountContainerDTO.DiscountAmount;
            }
            log.Info("Final Discount DiscountedLineCollection");
            int discountApplicationCount = 0;
            foreach (DiscountedLineCollection discountedLineCollection in discountedLineCollectionList)
            {
                // An ApplicationLimit that is null or zero or below means no limit. Example: with
                // a limit of 2 and three complete collections, only the first two in list order
                // are applied. Incomplete collections are skipped and do not count toward the
                // limit.
                if (discountedLineCollection.IsComplete() && 
                    (discountContainerDTO.ApplicationLimit == null || discountContainerDTO.ApplicationLimit <= 0 || discountApplicationCount < discountContainerDTO.ApplicationLimit))
                {
                    log.Info(discountedLineCollection.ToString());
                    returnValue = true;
                    discountedLineCollection.Apply(discountAmount, remarks, approvedBy, 
                        transactionLineBL != null ? DiscountApplicability.TransactionLine : DiscountApplicability.Order);
                    discountApplicationCount++;
                }
            }
            log.LogMethodExit(returnValue);
            return returnValue;
        }

        /// <summary>
        /// Validates the coupon for the entitlement date and this transaction inside
        /// sqlTransaction, then applies its discount across all lines. Afterwards, every line
        /// discount record of that discount id that has no coupon-usage record yet gets one for
        /// this coupon.
        /// </summary>
        private void ApplyCouponImpl(string couponNumber, string remarks = null, int approvedBy = -1,
            decimal? variableAmount = null, SqlTransaction sqlTransaction = null)
        {
            log.LogMethodEntry(couponNumber, remarks, approvedBy, variableAmount, sqlTransaction);
            DiscountCouponsBL discountCoupon = new DiscountCouponsBL(Utilities.ExecutionContext, couponNumber, null);
            discountCoupon.ValidateCouponApplication(EntitlementReferenceDate == DateTime.MinValue ? Meldavel.Core.Utilities.ServerDateTime.Now : EntitlementReferenceDate, Trx_id, sqlTransaction);
            DiscountContainerDTO discountContainerDTO = DiscountContainerList.GetDiscountContainerDTO(Utilities.ExecutionContext, discountCoupon.DiscountCouponsDTO.DiscountId);
            // The variable amount is passed on only for variable discounts. The boolean result is
            // not checked, so coupon records are attached only where line discounts of this id
            // exist.
            ApplyDiscountImpl(discountContainerDTO, remarks, approvedBy, discountContainerDTO.VariableDiscounts == "Y" ? variableAmount : null);
            foreach (TransactionLine trxLine in TrxLines)
            {
                if (trxLine.TransactionDiscountsDTOList != null)
                {
                    foreach (TransactionDiscountsDTO transactionDiscountsDTO in trxLine.TransactionDiscountsDTOList)
                    {
                        // The null test keeps a discount record that already carries a coupon from
                        // being linked to a second coupon.
                        if (transactionDiscountsDTO.DiscountId == discountCoupon.DiscountCouponsDTO.DiscountId && transactionDiscountsDTO.DiscountCouponsUsedDTO == null)
                        {
                            DiscountCouponsUsedDTO discountCouponsUsedDTO = new DiscountCouponsUsedDTO();
                            discountCouponsUsedDTO.CouponNumber = couponNumber;
                            discountCouponsUsedDTO.DiscountCouponHeaderId = discountCoupon.DiscountCouponsDTO.DiscountCouponHeaderId;
                            // The usage record takes the line's database id, DBLineId, together
                            // with Trx_id.
                            discountCouponsUsedDTO.LineId = trxLine.DBLineId;
                            discountCouponsUsedDTO.CouponSetId = discountCoupon.DiscountCouponsDTO.CouponSetId;
                            discountCouponsUsedDTO.TransactionId = Trx_id;
                            transactionDiscountsDTO.DiscountCouponsUsedDTO = discountCouponsUsedDTO;
                        }
                    }
                }
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Cycles through five marker symbols by count modulo 5. Example: 7 % 5 is 2, which gives
        /// "#". A negative count gives a negative remainder in C#, reaches the default case and
        /// keeps "*".
        /// </summary>
        public string GetDiscountsDisplayCharacter(int count)
        {
            log.LogMethodEntry(count);
            string displayCharacter = "*";
            switch (count % 5)
            {
                case 0:
                    displayCharacter = "*";
                    break;
                case 1:
                    displayCharacter = "^";
                    break;
                case 2:
                    displayCharacter = "#";
                    break;
                case 3:
                    displayCharacter = "@";
                    break;
                case 4:
                    displayCharacter = "$";
                    break;
                default:
                    break;
            }
            log.LogMethodExit(displayCharacter);
            return displayCharacter;
        }

        /// <summary>
        /// Applies the discount straight away through ApplyDiscountImpl and returns its result. It
        /// adds no history entry and does not call updateAmounts.
        /// </summary>
        public bool ApplyDiscount(DiscountContainerDTO discountContainerDTO, string remarks = null, int approvedBy = -1, 
                                                                    decimal? variableAmount = null, TransactionLine transactionLineBL = null, bool saveOrder = true)
        {
            log.LogMethodEntry(discountContainerDTO, remarks, approvedBy, variableAmount, transactionLineBL);
            bool appliedUsingNormalDiscount = ApplyDiscountImpl(discountContainerDTO, remarks, approvedBy, variableAmount, transactionLineBL);
            log.LogMethodExit(appliedUsingNormalDiscount);
            return appliedUsingNormalDiscount;
        }

        /// <summary>
        /// Returns the highest per-line application count among valid lines, not their sum.
        /// Example: counts of 1, 3 and 2 give 3. Invalid lines are skipped, and no valid lines give
        /// 0.
        /// </summary>
        private int GetDiscountApplicationCount(int discountId)
        {
            log.LogMethodEntry(discountId);
            int returnCount = 0;
            foreach (TransactionLine transactionLine in TrxLines)
            {
                if (transactionLine.LineValid == false)
                {
                    continue;
                }
                int count = transactionLine.GetDiscountApplicationCount(discountId);
                if (count > returnCount)
                {
                    returnCount = count;
                }
            }
            log.LogMethodExit(returnCount);
            return returnCount;
        }

        /// <summary>
        /// Records the request in the history list, then recalculates amounts and compares the
        /// highest application count of this discount before and after. It returns true only when
        /// that count went up. Example: 1 before and 2 after gives true, and an unchanged count
        /// gives false.
        /// </summary>
        public bool ApplyDiscount(int discountId, string remarks = null, int approvedBy = -1, decimal? variableAmount = null, TransactionLine transactionLineBL = null, bool saveOrder = true)
        {
            log.LogMethodEntry(discountId, remarks, approvedBy, variableAmount, transactionLineBL);
            // The history list is created on first use, so both public entry points can add to it.
            if (discountApplicationHistoryDTOList == null)
            {
                discountApplicationHistoryDTOList = new List<DiscountApplicationHistoryDTO>();
            }
            DiscountContainerDTO discountContainerDTO = DiscountContainerList.GetDiscountContainerDTO(Utilities.ExecutionContext, discountId);
            // When ApplicationLimit is positive, a second request for the same discount and the
            // same target line is refused. Lines are compared by reference, and a null target
            // matches a null target.
            if(discountContainerDTO.ApplicationLimit != null && discountContainerDTO.ApplicationLimit > 0)
            {
                foreach (DiscountApplicationHistoryDTO discountApplicationHistoryDTO in discountApplicationHistoryDTOList)
                {
                    if (discountApplicationHistoryDTO.DiscountId == discountId
                        && discountApplicationHistoryDTO.TransactionLineBL == transactionLineBL)
                    {
                        log.LogMethodExit(false, "Discount already applied. This discount can be appied only once.");
                        return false;
                    }
                }
            }
            int applicationCount = 0;
            int appliedCount = 0;
            DiscountApplicationHistoryDTO discountApplicationHistoryDTO1 = new DiscountApplicationHistoryDTO();
            discountApplicationHistoryDTO1.DiscountId = discountId;
            discountApplicationHistoryDTO1.VariableDiscountAmount = variableAmount;
            discountApplicationHistoryDTO1.Remarks = remarks;
            discountApplicationHistoryDTO1.ApprovedBy = approvedBy;
            discountApplicationHistoryDTO1.TransactionLineBL = transactionLineBL;
            // The entry is added before the counts are taken, and it stays in the list even when
            // the method returns false.
            discountApplicationHistoryDTOList.Add(discountApplicationHistoryDTO1);
            try
            {
                applicationCount = GetDiscountApplicationCount(discountId);
                updateAmounts(true, null, saveOrder);
                appliedCount = GetDiscountApplicationCount(discountId);
            }
            catch (Exception ex)
            {
                log.Error("Unable to Update the amount", ex);
                // On failure, this discount's lines are cancelled and the exception is rethrown
                // with "throw;", which keeps the original stack trace.
                cancelDiscountLine(discountId);
                log.LogMethodExit(null, "Throwing Exception " + ex);
                throw;
            }
            return applicationCount < appliedCount;
        }

        /// <summary>
        /// Rejects a blank coupon number and validates the coupon. It adds a history entry and
        /// recalculates amounts only if the coupon is not already in the history. It returns true
        /// when any discount summary lists the coupon, which can be true for a coupon that was
        /// already in use.
        /// </summary>
        public bool ApplyCoupon(string couponNumber, string remarks = null, int approvedBy = -1,
            decimal? variableAmount = null)
        {
            log.LogMethodEntry(couponNumber, remarks, approvedBy, variableAmount);
            if (string.IsNullOrWhiteSpace(couponNumber))
            {
                log.LogMethodExit(null, "Throwing CouponMandatoryException - Coupon number mandatory");
                throw new CouponMandatoryException("Coupon number mandatory");
            }

            DiscountCouponsBL discountCouponsBL = new DiscountCouponsBL(Utilities.ExecutionContext, couponNumber, null);
            discountCouponsBL.ValidateCouponApplication(-1, null);
            bool isDiscountCouponAlreadyInUseInTransaction = false;
            if (discountApplicationHistoryDTOList == null)
            {
                discountApplicationHistoryDTOList = new List<DiscountApplicationHistoryDTO>();
            }
            else
            {
                foreach (DiscountApplicationHistoryDTO discountApplicationHistory in discountApplicationHistoryDTOList)
                {
                    // Coupon numbers are compared ignoring case, so "ab12" and "AB12" count as the
                    // same coupon.
                    if (string.Equals(discountApplicationHistory.CouponNumber, couponNumber, StringComparison.OrdinalIgnoreCase))
                    {
                        isDiscountCouponAlreadyInUseInTransaction = true;
                        break;
                    }
                }
            }

            if (isDiscountCouponAlreadyInUseInTransaction == false)
            {
                DiscountApplicationHistoryDTO discountApplicationHistoryDTO = new DiscountApplicationHistoryDTO();
                discountApplicationHistoryDTO.DiscountId = discountCouponsBL.DiscountCouponsDTO.DiscountId;
                discountApplicationHistoryDTO.VariableDiscountAmount = variableAmount;
                discountApplicationHistoryDTO.ApprovedBy = approvedBy;
                discountApplicationHistoryDTO.Remarks = remarks;
                discountApplicationHistoryDTO.CouponNumber = couponNumber;
                discountApplicationHistoryDTOList.Add(discountApplicationHistoryDTO);
                try
                {
                    updateAmounts(true, null, true);
                }
                catch (Exception ex)
                {
                    log.Error("Unable to update the Amount", ex);
                    cancelDiscountLine(discountCouponsBL.DiscountCouponsDTO.DiscountId);
                    // The failed coupon's history entries are removed, ignoring case, so a later
                    // retry is not treated as already in use.
                    discountApplicationHistoryDTOList.RemoveAll(x => string.Equals(x.CouponNumber, couponNumber, StringComparison.OrdinalIgnoreCase));
                    log.LogMethodExit(null, "Throwing Exception " + ex);
                    throw;
                }
            }
            // The answer comes from discountsSummaryDTOList, which is read after the recalculation
            // above. Each summary's CouponNumbers are matched ignoring case.
            bool returnValue = discountsSummaryDTOList.Any(x => x.CouponNumbers.Any(y => string.Equals(y, couponNumber, StringComparison.OrdinalIgnoreCase)));
            log.LogMethodExit(returnValue);
            return returnValue;
        }

        public int CreateComboProduct(int ProductId, double Price, decimal Quantity, ref string message, TransactionLine ComboParentLine, List<ComboCardProduct> CardProducts, List<KeyValuePair<int, int>> CategoryProducts)
        {
            log.LogMethodEntry(ProductId, Price, Quantity, message, ComboParentLine, CardProducts, CategoryProducts);
            log.LogVariableState("message ", message);
            // Forwards to the full overload with fixed values for the remaining parameters: true,
            // false, -1 and six nulls. It returns that overload's count, and message may be
            // changed through ref.
            int count = CreateComboProduct(ProductId, Price, Quantity, ref message, ComboParentLine, CardProducts, CategoryProducts,
                             true, false, -1, null, null, null, null, null, null);
            log.LogMethodExit(count);
            return count;
        }

    }
}
