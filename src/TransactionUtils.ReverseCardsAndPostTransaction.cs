using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Discounts;
using Meldavel.Fennetix.Languages;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Product details, card and booking reversal, post-transaction processing, coupon usage and
    /// the VIP card upgrade used by the Transaction class.
    /// </summary>
    public partial class TransactionUtils
    {
        /// <summary>
        /// Lookup that tells, per application, whether post-transaction processing runs isolated.
        /// </summary>
        private const string POST_TRANSACTION_PROCESSING_LOOKUP = "POST_TRANSACTION_PROCESSING";

        /// <summary>
        /// Setting holding the amount a card must have paid through the game card before it is
        /// upgraded to a VIP card; empty or 0 turns the upgrade off.
        /// </summary>
        private const string VIP_CARD_UPGRADE_AMOUNT = "VIP_CARD_UPGRADE_AMOUNT";

        /// <summary>
        /// Returns the catalogue row of a product: the product's own columns with its product type,
        /// tax name and percentage and locker zone settings. The row carries an empty
        /// CreditPlusConsumptionId column for the caller to fill when a card promotion applies.
        /// </summary>
        /// <param name="productId">product id</param>
        /// <param name="card">primary card of the transaction; card promotions are applied by the caller</param>
        /// <returns>data table with the product's row; a product that is not found or not active is refused (message 111)</returns>
        public DataTable getProductDetails(int productId, Card card)
        {
            log.LogMethodEntry(productId, card);
            string query = @"select p.product_id, p.product_name, p.price, p.tax_id, p.face_value,
                                    p.credits, p.courtesy, p.bonus, p.time, p.tickets, p.ticket_allowed, p.vip_card,
                                    p.CardSale, p.ManagerApprovalRequired, p.OrderTypeId, p.WaiverRequired, p.WaiverSetId,
                                    p.MaxQtyPerDay, p.MaxSellableQty, p.MaximumQuantity, p.MinimumUserPrice,
                                    p.TaxInclusivePrice, ISNULL(p.HsnSacCode, '') HsnSacCode, p.AllowPriceOverride,
                                    p.CategoryId, p.MembershipID, p.InventoryProductCode, p.AutoGenerateCardNumber,
                                    p.CardExpiryDate, isnull(p.CardValidFor, 0) CardValidFor, p.LockerExpiryDate,
                                    isnull(p.IssueNotificationDevice, 0) IssueNotificationDevice,
                                    isnull(p.NotificationTagProfileId, -1) NotificationTagProfileId,
                                    ISNULL(p.LinkChildCard, 0) LinkAsChildCard,
                                    ISNULL(p.LicenseType, '') LicenseType,
                                    pt.product_type, pt.description product_type_desc,
                                    t.tax_name, isnull(t.tax_percentage, 0) tax_percentage,
                                    lzn.LockerMode, lzn.LockerMake,
                                    convert(int, null) CreditPlusConsumptionId,
                                    (select null) UsedInDiscounts
                               from products p
                                    inner join product_type pt on pt.product_type_id = p.product_type_id
                                    left outer join tax t on t.tax_id = p.tax_id
                                    left outer join LockerZones lzn on lzn.ZoneId = p.ZoneId
                              where p.product_id = @productId
                                and isnull(p.active_flag, 'Y') = 'Y'";
            DataTable productDataTable = Utilities.executeDataTable(query, new SqlParameter("@productId", productId));
            log.LogVariableState("@productId", productId);
            if (productDataTable.Rows.Count == 0)
            {
                log.LogMethodExit(null, "Throwing ValidationException - Product not found");
                throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, 111));
            }
            log.LogMethodExit(productDataTable);
            return productDataTable;
        }

        /// <summary>
        /// Takes back what the lines of a saved transaction loaded on their cards: the credits,
        /// courtesy, bonus, time and tickets of the lines are deducted from each
        /// card, and the card games and credit plus the lines granted are ended. With validate set,
        /// a card that no longer holds what its lines loaded is refused and nothing is changed.
        /// </summary>
        /// <param name="trxId">transaction id</param>
        /// <param name="lineId">line id, or -1 for every line of the transaction</param>
        /// <param name="loginId">user who reverses</param>
        /// <param name="validate">check the card balances before reversing</param>
        /// <param name="message">the reason when false is returned</param>
        /// <param name="cardId">card id, or -1 for every card of the lines</param>
        /// <param name="sqlTrx">SQL transaction to run in</param>
        /// <param name="sqlConnection">connection of the SQL transaction</param>
        /// <returns>true when the cards were reversed</returns>
        public bool ReverseCard(int trxId, int lineId, string loginId, bool validate, ref string message, int cardId, SqlTransaction sqlTrx, SqlConnection sqlConnection)
        {
            log.LogMethodEntry(trxId, lineId, loginId, validate, message, cardId, sqlTrx, sqlConnection);
            string lineCardValues = @"select l.card_id, sum(isnull(l.credits, 0)) credits, sum(isnull(l.courtesy, 0)) courtesy,
                                             sum(isnull(l.bonus, 0)) bonus, sum(isnull(l.time, 0)) time,
                                             sum(isnull(l.tickets, 0)) tickets
                                        from trx_lines l
                                       where l.TrxId = @trxId
                                         and (@lineId = -1 or l.LineId = @lineId)
                                         and (@cardId = -1 or l.card_id = @cardId)
                                         and l.card_id is not null
                                         and l.CancelledTime is null
                                       group by l.card_id";
            try
            {
                if (validate)
                {
                    object usedCardNumber = Utilities.executeScalar(@"select top 1 c.card_number
                                                                        from cards c, (" + lineCardValues + @") v
                                                                       where c.card_id = v.card_id
                                                                         and (isnull(c.credits, 0) < v.credits or isnull(c.courtesy, 0) < v.courtesy
                                                                              or isnull(c.bonus, 0) < v.bonus or isnull(c.time, 0) < v.time
                                                                              or isnull(c.ticket_count, 0) < v.tickets)", sqlTrx,
                                                                    new SqlParameter("@trxId", trxId),
                                                                    new SqlParameter("@lineId", lineId),
                                                                    new SqlParameter("@cardId", cardId));
                    if (usedCardNumber != null && usedCardNumber != DBNull.Value)
                    {
                        message = MessageContainerList.GetMessage(Utilities.ExecutionContext, "Card &1 no longer holds the value loaded by this transaction", usedCardNumber.ToString());
                        log.LogVariableState("message", message);
                        log.LogMethodExit(false);
                        return false;
                    }
                }
                Utilities.executeNonQuery(@"update cards
                                               set credits = isnull(cards.credits, 0) - v.credits,
                                                   courtesy = isnull(cards.courtesy, 0) - v.courtesy,
                                                   bonus = isnull(cards.bonus, 0) - v.bonus,
                                                   time = isnull(cards.time, 0) - v.time,
                                                   ticket_count = isnull(cards.ticket_count, 0) - v.tickets,
                                                   last_update_time = getdate(), LastUpdatedBy = @user
                                              from (" + lineCardValues + @") v
                                             where cards.card_id = v.card_id;
                                            update CardGames
                                               set BalanceGames = 0, IsActive = 0, last_update_date = getdate(), LastUpdatedBy = @user
                                             where TrxId = @trxId
                                               and (@lineId = -1 or TrxLineId = @lineId)
                                               and (@cardId = -1 or Card_Id = @cardId);
                                            update CardCreditPlus
                                               set CreditPlusBalance = 0, IsActive = 0, LastupdatedDate = getdate(), LastUpdatedBy = @user
                                             where TrxId = @trxId
                                               and (@lineId = -1 or LineId = @lineId)
                                               and (@cardId = -1 or Card_Id = @cardId);", sqlTrx,
                                          new SqlParameter("@trxId", trxId),
                                          new SqlParameter("@lineId", lineId),
                                          new SqlParameter("@cardId", cardId),
                                          new SqlParameter("@user", loginId == null ? (object)DBNull.Value : loginId));
            }
            catch (Exception ex)
            {
                log.Error("Error while reversing the cards of transaction " + trxId, ex);
                message = ex.Message;
                log.LogMethodExit(false);
                return false;
            }
            log.LogVariableState("@trxId", trxId);
            log.LogVariableState("@lineId", lineId);
            log.LogMethodExit(true);
            return true;
        }

        /// <summary>
        /// Removes the attraction bookings of a transaction, or of one of its lines, with their
        /// seats, so the booked units are free again.
        /// </summary>
        /// <param name="trxId">transaction id</param>
        /// <param name="lineId">line id, or -1 for every line</param>
        /// <param name="sqlTrx">SQL transaction to run in</param>
        public void reverseAttractionBookings(int trxId, int lineId, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(trxId, lineId, sqlTrx);
            int deletedBookings = Utilities.executeNonQuery(@"delete from AttractionBookingSeats
                                                               where BookingId in (select BookingId
                                                                                     from AttractionBookings
                                                                                    where TrxId = @TrxId
                                                                                      and (@LineId = -1 or LineId = @LineId));
                                                              delete from AttractionBookings
                                                               where TrxId = @TrxId
                                                                 and (@LineId = -1 or LineId = @LineId);", sqlTrx,
                                                            new SqlParameter("@TrxId", trxId),
                                                            new SqlParameter("@LineId", lineId));
            log.LogVariableState("@TrxId", trxId);
            log.LogVariableState("@LineId", lineId);
            log.LogMethodExit(deletedBookings);
        }

        /// <summary>
        /// Tells whether the post-transaction processing of an application runs isolated, on its
        /// own after the sale is committed ("Y"), or inside the sale's SQL transaction ("N"). The
        /// POST_TRANSACTION_PROCESSING lookup holds one value per application with Y or N as its
        /// description; an application that is not listed is not isolated.
        /// </summary>
        /// <param name="application">application name, e.g. POSPlus</param>
        /// <returns>"Y" or "N"</returns>
        public string IsPostTransactionProcessIsolated(string application)
        {
            log.LogMethodEntry(application);
            string isolated = "N";
            LookupValuesList lookupValuesList = new LookupValuesList(Utilities.ExecutionContext);
            List<KeyValuePair<LookupValuesDTO.SearchByLookupValuesParameters, string>> searchParameters = new List<KeyValuePair<LookupValuesDTO.SearchByLookupValuesParameters, string>>();
            searchParameters.Add(new KeyValuePair<LookupValuesDTO.SearchByLookupValuesParameters, string>(LookupValuesDTO.SearchByLookupValuesParameters.LOOKUP_NAME, POST_TRANSACTION_PROCESSING_LOOKUP));
            searchParameters.Add(new KeyValuePair<LookupValuesDTO.SearchByLookupValuesParameters, string>(LookupValuesDTO.SearchByLookupValuesParameters.LOOKUP_VALUE, application));
            searchParameters.Add(new KeyValuePair<LookupValuesDTO.SearchByLookupValuesParameters, string>(LookupValuesDTO.SearchByLookupValuesParameters.SITE_ID, Utilities.ExecutionContext.GetSiteId().ToString()));
            List<LookupValuesDTO> lookupValuesDTOList = lookupValuesList.GetAllLookupValues(searchParameters);
            if (lookupValuesDTOList != null && lookupValuesDTOList.Any()
                && string.Equals(lookupValuesDTOList[0].Description, "Y", StringComparison.OrdinalIgnoreCase))
            {
                isolated = "Y";
            }
            log.LogMethodExit(isolated);
            return isolated;
        }

        /// <summary>
        /// Runs the site's post-transaction processing for a transaction inside the given SQL
        /// transaction, when the site has it. Returns false with the reason in message when it
        /// fails.
        /// </summary>
        /// <param name="sqlTrx">SQL transaction of the sale</param>
        /// <param name="sqlConnection">connection of the SQL transaction</param>
        /// <param name="message">the reason when false is returned</param>
        /// <param name="isReversal">true for a reversal</param>
        /// <param name="amount">transaction amount</param>
        /// <param name="trxId">transaction id</param>
        /// <param name="lineId">line id, or -1 for the whole transaction</param>
        /// <returns>true when the processing ran or there is none</returns>
        public bool CallPostTransaction(SqlTransaction sqlTrx, SqlConnection sqlConnection, ref string message, bool isReversal, double amount, int trxId, int lineId)
        {
            log.LogMethodEntry(sqlTrx, sqlConnection, message, isReversal, amount, trxId, lineId);
            if (!FennetixEnv.POSTTransactionProcessingExists)
            {
                log.LogMethodExit(true, "No post-transaction processing on this site");
                return true;
            }
            try
            {
                Utilities.executeNonQuery("exec SPPosttransactionprocessing @trxId", sqlTrx, new SqlParameter("@trxId", trxId));
            }
            catch (Exception ex)
            {
                log.Error("Post-transaction processing failed for transaction " + trxId, ex);
                message = ex.Message;
                log.LogMethodExit(false);
                return false;
            }
            log.LogVariableState("@trxId", trxId);
            log.LogMethodExit(true);
            return true;
        }

        /// <summary>
        /// Records a coupon given as payment as used by the transaction and counts one more use on
        /// its coupon set.
        /// </summary>
        /// <param name="couponSetId">coupon set id</param>
        /// <param name="couponNumber">coupon number</param>
        /// <param name="trxId">transaction id</param>
        /// <param name="sqlTrx">SQL transaction of the sale</param>
        /// <param name="amount">amount paid with the coupon</param>
        public void UpdateCouponUsedDetails(int couponSetId, string couponNumber, int trxId, SqlTransaction sqlTrx, double amount)
        {
            log.LogMethodEntry(couponSetId, couponNumber, trxId, sqlTrx, amount);
            DiscountCouponsBL discountCouponsBL = new DiscountCouponsBL(Utilities.ExecutionContext, couponSetId, sqlTrx);
            if (discountCouponsBL.DiscountCouponsDTO == null)
            {
                string message = MessageContainerList.GetMessage(Utilities.ExecutionContext, "Invalid coupon") + " " + couponNumber;
                log.LogMethodExit(null, "Throwing Exception - " + message);
                throw new ValidationException(message);
            }
            DiscountCouponsUsedDTO discountCouponsUsedDTO = new DiscountCouponsUsedDTO();
            discountCouponsUsedDTO.CouponSetId = couponSetId;
            discountCouponsUsedDTO.CouponNumber = couponNumber;
            discountCouponsUsedDTO.TransactionId = trxId;
            discountCouponsUsedDTO.SiteId = Utilities.ExecutionContext.GetSiteId();
            DiscountCouponsUsedBL discountCouponsUsedBL = new DiscountCouponsUsedBL(Utilities.ExecutionContext, discountCouponsUsedDTO);
            discountCouponsUsedBL.Save(sqlTrx);
            discountCouponsBL.DiscountCouponsDTO.UsedCount = discountCouponsBL.DiscountCouponsDTO.UsedCount + 1;
            discountCouponsBL.Save(sqlTrx);
            log.LogMethodExit(discountCouponsUsedDTO);
        }

        /// <summary>
        /// Upgrades a card to a VIP card once the payments made with it reach the
        /// VIP_CARD_UPGRADE_AMOUNT setting. A card that is already VIP, or a setting that is empty
        /// or not above 0, leaves the card as it is.
        /// </summary>
        /// <param name="cardId">card id</param>
        /// <param name="sqlTrx">SQL transaction of the sale</param>
        public void VIP_CardTypeUpgrade(int cardId, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(cardId, sqlTrx);
            double upgradeAmount = FennetixDefaultContainerList.GetFennetixDefault<double>(Utilities.ExecutionContext, VIP_CARD_UPGRADE_AMOUNT, 0);
            if (upgradeAmount <= 0)
            {
                log.LogMethodExit(null, "VIP card upgrade is not set up");
                return;
            }
            int upgradedCards = Utilities.executeNonQuery(@"update cards
                                                              set vip_customer = 'Y', last_update_time = getdate(), LastUpdatedBy = @user
                                                            where card_id = @cardId
                                                              and isnull(vip_customer, 'N') = 'N'
                                                              and (select isnull(sum(Amount), 0)
                                                                     from TrxPayments
                                                                    where CardId = @cardId) >= @upgradeAmount", sqlTrx,
                                                          new SqlParameter("@cardId", cardId),
                                                          new SqlParameter("@upgradeAmount", upgradeAmount),
                                                          new SqlParameter("@user", Utilities.FennetixEnv.LoginID == null ? (object)DBNull.Value : Utilities.FennetixEnv.LoginID));
            log.LogVariableState("@cardId", cardId);
            log.LogVariableState("@upgradeAmount", upgradeAmount);
            log.LogMethodExit(upgradedCards);
        }
    }
}
