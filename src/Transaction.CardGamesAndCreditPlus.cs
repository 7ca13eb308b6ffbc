/*
 * Writes a sold product's game and credit plus entitlements onto a card, with every statement
 * using the SqlTransaction the caller passes in. CreateCardGames copies each ProductGames row of
 * the product into CardGames, working out start and expiry dates in SQL from the product settings,
 * the reference or booking dates, a grace time and an offset. It also copies the extended game and
 * override date rows, then keeps only the newest birthday and anniversary game rows on the card.
 * CreateCardCreditPlus reads the product's ProductCreditPlus rows, fills in missing periods,
 * counts how many periods each row covers by frequency, checks a license for user-defined types,
 * and hands each row to CreateCreditPlusLine. It then extends reload balances and refreshes the
 * card's update times. Both methods read EntitlementReferenceDate and Utilities from the class,
 * and GetBetweenDates lists the yearly dates in a range that share a given day and month.
 */
using System;
using System.Data;
using System.Linq;
using System.Diagnostics;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Windows.Forms;
using Meldavel.Fennetix.logging;
using Meldavel.Fennetix.User;
using Meldavel.Fennetix.Device.Printer;
using Meldavel.Fennetix.Product;
using Meldavel.Fennetix.Languages;
using Meldavel.Fennetix.Site;
using Meldavel.Fennetix.Discounts;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Customer;
using Meldavel.Fennetix.TagNumberParser;
using Meldavel.Fennetix.Device.Lockers;
using Meldavel.Fennetix.Customer.Waivers;
using Meldavel.Fennetix.DBSynch;
using Meldavel.Fennetix.Device;
using Meldavel.Fennetix.Tags;
using Meldavel.Fennetix.Maintenance;
using Meldavel.Fennetix.Device.NFCSDK;
using Meldavel.Core.GenericUtilities;
using Meldavel.Fennetix.Customer.Accounts;
using Meldavel.Fennetix.Customer.Attraction;
using Meldavel.Fennetix.DeliveryIntegration;
using Meldavel.CommonConstants;

namespace Meldavel.Fennetix.Transaction
{
    public partial class Transaction
    {
        /// <summary>
        /// Creates one CardGames row for each product game of ProductId on CardId, together with
        /// its extended game rows and copied override dates, then trims older birthday and
        /// anniversary rows on the card. Line supplies the booking dates, membership ids and the
        /// expire-with-membership flag. A non-null subscriptionBillingScheduleDTO ties the rows to
        /// a billing cycle and changes the reference date, the stored transaction ids and the
        /// validity status. reservationTransaction only matters when entitlements are loaded on
        /// transaction complete.
        /// </summary>
        public void CreateCardGames(SqlTransaction SQLTrx, int CardId, int ProductId, int TrxId, int LineId, TransactionLine Line, SubscriptionBillingScheduleDTO subscriptionBillingScheduleDTO, bool reservationTransaction)
        {
            log.LogMethodEntry(SQLTrx, CardId, ProductId, TrxId, LineId, Line, subscriptionBillingScheduleDTO, reservationTransaction);

            // Grace time is read once and applied to every product game of this line.
            int graceTime = GetGraceTime(SQLTrx, TrxId, Line);

            // One command serves every insert in the loop and, with its text replaced, the cleanup
            // after it. The insert batch adds a CardGames row from one ProductGames row and takes
            // the new id from @@identity. It then copies that product game's productGameExtended
            // rows into cardGameExtended, and its EntityOverrideDates rows under the new card
            // game's Guid. BalanceGames starts equal to Quantity, and a NULL weekday flag on the
            // product game becomes 'Y', so an unset day counts as allowed.
            SqlCommand cmdIns = Utilities.getCommand(SQLTrx);
            // ExpiryDate is picked in this order: the product's own ExpiryDate, then FromDate plus
            // EffectiveAfterDays, then the reference date at midnight, or the schedule end for
            // bookings. ExpiryTime holds hours and minutes in one decimal, so 14.30 gives 14*60 +
            // 30 = 870 minutes. Without ExpiryTime, a product ExpiryDate ends at 06:00 the next
            // day, and day-based rows without a booking add 360 minutes. Grace minutes and
            // @OffsetDuration seconds are added last. Example: no ExpiryDate or FromDate, 'D',
            // ValidFor 2, refDate 10 Mar 15:00, grace 0 gives 12 Mar 06:00.
            cmdIns.CommandText = @"declare @cardGameId int;
                insert into CardGames (Card_Id, game_profile_id, Game_Id, quantity, 
                                        ExpiryDate, FromDate, 
                                        Frequency, BalanceGames, TrxId, TrxLineId, 
                                        EntitlementType, OptionalAttribute, last_update_date, CustomDataSetId, TicketAllowed, site_id,
                                        Monday, Tuesday, Wednesday, Thursday, Friday, Saturday, Sunday, ExpireWithMembership, 
                                        MembershipId, MembershipRewardsId, CreatedBy, CreationDate, LastUpdatedBy, IsActive, ValidityStatus, SubscriptionBillingScheduleId) 
                select @cardId, game_profile_id, game_Id, quantity, 
                    case when ExpiryDate is not null then 
			            case when ExpiryTime is null 
				            then  dateadd(ss, @OffsetDuration, dateadd(MI, @graceTime, dateadd(MI, 360, dateadd(dd, 1, expirydate))))
				            else  dateadd(ss, @OffsetDuration, dateadd(MI, @graceTime, dateadd(mi, (FLOOR(ExpiryTime)*60 + (ExpiryTime - FLOOR(ExpiryTime))*100), expirydate)))
			            end
		            else
			            case when FromDate is not null 
                             then case ValidMinutesDays when 'D' 
					             then case when ExpiryTime is not null 
						                then dateadd(ss, @OffsetDuration, dateadd(MI, @graceTime, dateadd(MI, floor(ExpiryTime)*60 + (ExpiryTime - FLOOR(ExpiryTime))*100, 
							                                        dateadd(dd, isnull(EffectiveAfterDays, 0) + isnull(ValidFor, 0), FromDate))))
						                else dateadd(ss, @OffsetDuration, dateadd(MI, @graceTime, dateadd(MI, 360, dateadd(dd, isnull(EffectiveAfterDays, 0) + ValidFor, FromDate))))
					              end
					             else case when ExpiryTime is not null 
						            then dateadd(ss, @OffsetDuration, dateadd(MI, @graceTime, dateadd(MI, floor(ExpiryTime)*60 + (ExpiryTime - FLOOR(ExpiryTime))*100, 
							                                        dateadd(dd, isnull(EffectiveAfterDays, 0), FromDate))))
						            else dateadd(ss, @OffsetDuration, dateadd(MI, @graceTime, dateadd(MI, ValidFor + 360, dateadd(dd, isnull(EffectiveAfterDays, 0), FromDate))))
						                end					
				                end
			                else case ValidMinutesDays when 'D' 
					             then case when ExpiryTime is not null 
						               then dateadd(ss, @OffsetDuration, dateadd(MI, @graceTime, dateadd(MI, floor(ExpiryTime)*60 + (ExpiryTime - FLOOR(ExpiryTime))*100, 
										                        dateadd(dd, isnull(EffectiveAfterDays, 0) + isnull(ValidFor, 0), 
										                        DATEADD(D, 0, DATEDIFF(D, 0, case when @IsAttraction = 1 then @schTo else @refDate end))))))
						               else case when @IsAttraction = 0 
                                                    then dateadd(ss, @OffsetDuration, dateadd(MI, @graceTime, dateadd(MI, 360, dateadd(dd, isnull(EffectiveAfterDays, 0) + ValidFor, DATEADD(D, 0, DATEDIFF(D, 0, @refDate))))))
                                                    else dateadd(ss, @OffsetDuration, dateadd(MI, @graceTime, dateadd(dd, isnull(EffectiveAfterDays, 0) + isnull(ValidFor, 0), @schTo)))
                                                end
						                   end
					            else case when ExpiryTime is not null 
						              then dateadd(ss, @OffsetDuration, dateadd(MI, @graceTime, dateadd(MI, floor(ExpiryTime)*60 + (ExpiryTime - FLOOR(ExpiryTime))*100, dateadd(dd, isnull(EffectiveAfterDays, 0), DATEADD(D, 0, DATEDIFF(D, 0, case when @IsAttraction = 1 then @schTo else @refDate end))))))
						              else case when @IsAttraction = 0 
                                                    then dateadd(ss, @OffsetDuration, dateadd(MI, @graceTime, dateadd(MI, ValidFor, dateadd(dd, isnull(EffectiveAfterDays, 0), @refDate))))
                                                    else dateadd(ss, @OffsetDuration, dateadd(MI, @graceTime,  case when ValidFor is not null then dateadd(MI, ValidFor, dateadd(dd, isnull(EffectiveAfterDays, 0), @schFrom)) else dateadd(dd, isnull(EffectiveAfterDays, 0), @schTo) end))
                                               end
						                  end
				                end
                            end
		            end ExpiryDate,
                    case when Frequency not in ('B', 'A') then 
                            case when FromDate is not null then dateadd(ss, @OffsetDuration, dateadd(MI, -@graceTime, dateadd(DD, isnull(EffectiveAfterDays, 0), dateadd(HH, 6, FromDate))))
                                else case when isnull(EffectiveAfterDays, 0) > 0 then dateadd(ss, @OffsetDuration, dateadd(MI, -@graceTime, dateadd(HH, 6, dateadd(DD, EffectiveAfterDays, DATEADD(D, 0, DATEDIFF(D, 0, case when @IsAttraction = 1 then @schFrom else @refDate end))))))
                                        else dateadd(ss, @OffsetDuration, dateadd(MI, -@graceTime, case when @IsAttraction = 1 then @schFrom else @refDate end))
                                    end 
                            end 
                    else case when Frequency = 'B' then (select CONVERT(DateTime,CONVERT(NVARCHAR(MAX),DECRYPTBYPASSPHRASE(@passPhrase,prof.DateOfBirth))) birth_date
                                                                from cards c left outer join customers cu on cu.customer_id = c.customer_id left outer join Profile prof on cu.ProfileId = prof.id
                                                                where c.card_id = @cardId)
                                when Frequency = 'A' then (select  CONVERT(DateTime,CONVERT(NVARCHAR(MAX),DECRYPTBYPASSPHRASE(@passPhrase,prof.Anniversary))) anniversary
                                                                from cards c left outer join customers cu on cu.customer_id = c.customer_id left outer join Profile prof on cu.ProfileId = prof.id
                                                                where c.card_id = @cardId)
                                else NULL
                            end
                    end startDate, 
                    Frequency, Quantity, @TrxId, @TrxLineId,
                    EntitlementType, OptionalAttribute, getdate(), CustomDataSetId, TicketAllowed, @site_id,
                    CASE WHEN (Monday IS NULL OR Monday = 1) then 'Y' else 'N' end,
                    CASE WHEN (Tuesday IS NULL OR Tuesday = 1) then 'Y' else 'N' end,
                    CASE WHEN (Wednesday IS NULL OR Wednesday = 1) then 'Y' else 'N' end,
                    CASE WHEN (Thursday IS NULL OR Thursday = 1) then 'Y' else 'N' end,
                    CASE WHEN (Friday IS NULL OR Friday = 1) then 'Y' else 'N' end,
                    CASE WHEN (Saturday IS NULL OR Saturday = 1) then 'Y' else 'N' end,
                    CASE WHEN (Sunday IS NULL OR Sunday = 1) then 'Y' else 'N' end,
                    @ExpireWithMembership, @MembershipId, @MembershipRewardsId, @CreatedBy, 
                    GetDate(), @lastUpdatedBy, 1, @ValidityStatus, @SubscriptionBillingScheduleId
            from ProductGames
            where product_game_id = @productGameId; select @cardGameId = @@identity;
            insert into cardGameExtended (cardGameId, GameId, GameProfileId, Exclude, site_id, PlayLimitPerGame)
                select @cardGameId, GameId, GameProfileId, Exclude, site_id, PlayLimitPerGame 
                from productGameExtended
                where productGameId = @productGameId;
            INSERT INTO EntityOverrideDates (EntityName, EntityGuid, OverrideDate, IncludeExcludeFlag, Day, Remarks, LastUpdatedBy, LastUpdatedDate, site_id)
            SELECT 'CARDGAMES',(SELECT Guid from CARDGAMES WHERE card_game_id = @cardGameId), OverrideDate, IncludeExcludeFlag, Day, Remarks, @lastUpdatedBy, GetDate(), site_id 
            FROM EntityOverrideDates
            WHERE EntityGuid = (SELECT Guid from ProductGames where product_game_id = @productGameId); 
            ";

            // One insert runs per product game. With no rows nothing is inserted, but the birthday
            // and anniversary cleanup below still runs.
            DataTable dtGameProperties = Utilities.executeDataTable("Select product_game_id from productGames where product_id = @product_id", SQLTrx,
                                               new SqlParameter("@product_id", ProductId));
            // Each product game is handled on its own. An exception thrown by one insert leaves
            // out the later games and the cleanup, while earlier inserts stay in SQLTrx for the
            // caller to commit or roll back.
            foreach (DataRow drProperties in dtGameProperties.Rows)
            {
                // The same command is reused, so parameters are rebuilt for each row.
                cmdIns.Parameters.Clear();

                // The pass phrase decrypts the customer's DateOfBirth or Anniversary in Profile.
                // For Frequency 'B' or 'A' that decrypted value becomes the start date in place of
                // the computed one, without grace or offset. It is NULL when the card has no
                // customer or profile, because of the outer joins.
                cmdIns.Parameters.AddWithValue("@passPhrase", FennetixDefaultContainerList.GetFennetixDefault(Utilities.ExecutionContext, "CUSTOMER_ENCRYPTION_PASS_PHRASE"));
                cmdIns.Parameters.AddWithValue("@cardId", CardId);
                cmdIns.Parameters.AddWithValue("@site_id", site_id);
                // The reference date comes from the booking schedule start if there is one, then
                // the subscription bill-from date, then EntitlementReferenceDate.
                cmdIns.Parameters.AddWithValue("@refDate", Line.LineAtb != null && Line.LineAtb.AttractionBookingDTO != null
                                                                ? Line.LineAtb.AttractionBookingDTO.ScheduleFromDate
                                                                : (subscriptionBillingScheduleDTO == null ? EntitlementReferenceDate : subscriptionBillingScheduleDTO.BillFromDate));
                // drProperties[0] is the product_game_id selected above. The batch reads every
                // other product setting straight from ProductGames by this id.
                cmdIns.Parameters.AddWithValue("@productGameId", drProperties[0]);
                cmdIns.Parameters.AddWithValue("@lastUpdatedBy", FennetixEnv.LoginID);
                // TrxId is stored as NULL when it is -1, or when a billing schedule exists but has
                // no transaction yet. TrxLineId follows the same rule.
                cmdIns.Parameters.AddWithValue("@TrxId", TrxId == -1 ? DBNull.Value : subscriptionBillingScheduleDTO == null ? TrxId : subscriptionBillingScheduleDTO.TransactionId == -1 ? DBNull.Value : (object)TrxId);
                cmdIns.Parameters.AddWithValue("@TrxLineId", LineId == -1 ? DBNull.Value : subscriptionBillingScheduleDTO == null ? LineId : subscriptionBillingScheduleDTO.TransactionLineId == -1 ? DBNull.Value : (object)LineId);
                // The same grace minutes are subtracted from the start date and added to the
                // expiry date, so the window widens by the grace time at both ends. For example, a
                // 30-minute grace on a 06:00 to 06:00 window gives 05:30 to 06:30. Birthday and
                // anniversary starts are left as decrypted.
                cmdIns.Parameters.AddWithValue("@graceTime", graceTime);
                cmdIns.Parameters.AddWithValue("@CreatedBy", FennetixEnv.LoginID);
                // Membership and reward ids of -1 are stored as NULL, so rows not bought through a
                // membership carry no membership link.
                cmdIns.Parameters.AddWithValue("@MembershipId", Line.MembershipId == -1 ? DBNull.Value : (object)Line.MembershipId);
                cmdIns.Parameters.AddWithValue("@MembershipRewardsId", Line.MembershipRewardsId == -1 ? DBNull.Value : (object)Line.MembershipRewardsId);
                // Only the exact value "Y" is stored. Any other value, including null, becomes
                // NULL.
                if (Line.ExpireWithMembership == "Y")
                    cmdIns.Parameters.AddWithValue("@ExpireWithMembership", Line.ExpireWithMembership);
                else
                    cmdIns.Parameters.AddWithValue("@ExpireWithMembership", DBNull.Value);
                // Booking lines use the schedule dates. For subscriptions @schFrom falls back to
                // the bill-from date, and @schTo is NULL whenever there is no booking.
                cmdIns.Parameters.AddWithValue("@IsAttraction", Line.LineAtb == null ? 0 : 1);
                // In the SQL, @schFrom is the base for a booking's start date, and for its
                // minute-based expiry when ValidFor is set. @schTo is the base for a booking's
                // day-based expiry, or for its minute-based one when ValidFor is NULL. For a
                // booking line, @refDate is also the schedule start.
                cmdIns.Parameters.AddWithValue("@schFrom", Line.LineAtb == null ? (subscriptionBillingScheduleDTO == null ? (object)DBNull.Value : subscriptionBillingScheduleDTO.BillFromDate)
                                                : Line.LineAtb.AttractionBookingDTO.ScheduleFromDate);
                cmdIns.Parameters.AddWithValue("@schTo", Line.LineAtb == null ? DBNull.Value : (object)Line.LineAtb.AttractionBookingDTO.ScheduleToDate);
                // offSetDuration is a class field added in seconds to both start and expiry dates,
                // with birthday and anniversary starts as the only exception.
                cmdIns.Parameters.AddWithValue("@OffsetDuration", offSetDuration);

                // When the setting that loads entitlements on transaction complete is on,
                // non-reservation lines are inserted with status 'H'. Without that setting, only a
                // subscription cycle with no transaction yet gets 'H'.
                if (FennetixDefaultContainerList.GetFennetixDefault(Utilities.ExecutionContext, "LOAD_CARD_ENTITLEMENT_ON_TRANSACTION_COMPLETE").Equals("Y"))
                {
                    // A reservation line gets NULL here even though the setting is on.
                    if (!reservationTransaction)
                    {
                        cmdIns.Parameters.AddWithValue("@ValidityStatus", 'H');
                    }
                    else
                    {
                        cmdIns.Parameters.AddWithValue("@ValidityStatus", DBNull.Value);
                    }
                }
                else
                {
                    // For example, a cycle with TransactionId 57 gets NULL, and a cycle with
                    // TransactionId -1 gets 'H'.
                    if (subscriptionBillingScheduleDTO == null || (subscriptionBillingScheduleDTO != null && subscriptionBillingScheduleDTO.TransactionId > -1))
                    {
                        cmdIns.Parameters.AddWithValue("@ValidityStatus", DBNull.Value);
                    }
                    else
                    {
                        cmdIns.Parameters.AddWithValue("@ValidityStatus", 'H');
                    }
                }
                // The billing schedule id is stored on every row of a cycle, and is NULL when
                // there is no schedule.
                cmdIns.Parameters.AddWithValue("@SubscriptionBillingScheduleId", (subscriptionBillingScheduleDTO == null ? DBNull.Value : (object)subscriptionBillingScheduleDTO.SubscriptionBillingScheduleId));

                // The batch runs once for this product game and inserts one CardGames row plus
                // however many extended and override rows that game has.
                cmdIns.ExecuteNonQuery();
                log.LogVariableState("@productGameId", drProperties[0]);
                // The setting is read again here only to log it.
                log.LogVariableState("LOAD_CARD_ENTITLEMENT_ON_TRANSACTION_COMPLETE: ", FennetixDefaultContainerList.GetFennetixDefault(Utilities.ExecutionContext, "LOAD_CARD_ENTITLEMENT_ON_TRANSACTION_COMPLETE"));
            }

            // Keeps only the newest birthday and anniversary entitlement on the card. The
            // cardGameExtended rows are deleted first, while their CardGames rows still exist to
            // join on.
            cmdIns.CommandText = @"delete cardGameExtended
								from CardGames cg
								where cg.card_game_id < (select MAX(card_game_id)
														from cardGames
													where card_id = @cardId
													and Frequency = cg.Frequency)
								and cg.card_game_id = CardGameExtended.CardGameId
								and cg.card_id = @cardId
								and cg.Frequency in ('A', 'B');

                                delete from cardGames 
                                where card_game_id < (select MAX(card_game_id)
                                                    from cardGames pg
                                                    where pg.Frequency = cardGames.Frequency
                                                    and pg.card_id = cardGames.card_id)
                                and Frequency in ('A', 'B')
                                and card_id = @cardId";
            // The cleanup needs only @cardId, so the insert parameters are cleared first.
            cmdIns.Parameters.Clear();
            cmdIns.Parameters.AddWithValue("@cardId", CardId);
            // The cleanup runs once per call and covers every 'A' and 'B' game row on the card,
            // including rows from earlier products. It also runs when this product has no such
            // games. For example, with birthday rows 101 and 140, only 140 and its extended rows
            // remain.
            cmdIns.ExecuteNonQuery();
            log.LogVariableState("@cardId", CardId);
            log.LogVariableState("@site_id", site_id);
            log.LogVariableState("@refDate", EntitlementReferenceDate);
            log.LogVariableState("@lastUpdatedBy", FennetixEnv.LoginID);
            log.LogVariableState("@TrxId", TrxId == -1 ? DBNull.Value : (object)TrxId);
            log.LogVariableState("@TrxLineId", LineId == -1 ? DBNull.Value : (object)LineId);
            log.LogVariableState("@cardId", CardId);
            log.LogMethodExit();
        }

        /// <summary>
        /// Creates credit plus entitlements on CardId for each ProductCreditPlus row of ProductId
        /// by calling CreateCreditPlusLine, then lines up the end dates of extend-on-reload
        /// balances. A booking on Line supplies the period, and a subscriptionBillingScheduleDTO
        /// supplies the billing cycle dates and ids. reservationTransaction is passed on unchanged,
        /// and the card's and line's update times are refreshed at the end.
        /// </summary>
        public void CreateCardCreditPlus(SqlTransaction SQLTrx, int CardId, int ProductId, int TrxId, int LineId, TransactionLine Line, SubscriptionBillingScheduleDTO subscriptionBillingScheduleDTO, bool reservationTransaction)
        {
            log.LogMethodEntry(SQLTrx, CardId, ProductId, TrxId, LineId, Line, subscriptionBillingScheduleDTO, reservationTransaction);
            // This command is used only for the extend-on-reload update after the loop.
            SqlCommand cmdIns = Utilities.getCommand(SQLTrx);

            SqlCommand cmd = Utilities.getCommand(SQLTrx);
            // The extra columns let each row carry the billing schedule id and billed flag on to
            // CreateCreditPlusLine.
            cmd.CommandText = @"select pcp.*, -1 as subscriptionBillingScheduleId, 0 as billedSubscriptionCycle 
                                        from ProductCreditPlus pcp  
                                       where product_id = @product_id";
            cmd.Parameters.AddWithValue("@product_id", ProductId);
            log.LogVariableState("@product_id", ProductId);

            // startTime is the hour added to end dates that come from ValidForDays below.
            int startTime;
            // A missing or non-numeric setting falls back to 6, the same hour used for business
            // days elsewhere.
            if (!Int32.TryParse(FennetixDefaultContainerList.GetFennetixDefault(Utilities.ExecutionContext, "BUSINESS_DAY_START_TIME"), out startTime))
            {
                startTime = 6; // business day starts at 6am
            }

            SqlDataAdapter sqlDA = new SqlDataAdapter(cmd);
            DataTable dt = new DataTable();
            // The rows are filled into an in-memory table so the loop can overwrite period and
            // schedule columns before each row goes to CreateCreditPlusLine. Nothing is written
            // back through the adapter, so ProductCreditPlus itself is unchanged.
            sqlDA.Fill(dt);
            // With no credit plus rows, the method returns before loading the card and before the
            // extend-on-reload update.
            if (dt.Rows.Count == 0)
            {
                log.LogMethodExit();
                return;
            }

            // The card is loaded once for all rows. Its customer supplies birthday and anniversary
            // dates, and its card_id is used for the account lookup and the final update.
            Card card = new Card(Utilities);
            card.getCardDetails(CardId, SQLTrx);

            bool loadEntitlementsFlag = true;
            foreach (DataRow dr in dt.Rows)
            {
                // set subscriptionbillingscheduleid for each row
                if (subscriptionBillingScheduleDTO != null)
                {
                    dr["subscriptionBillingScheduleId"] = subscriptionBillingScheduleDTO.SubscriptionBillingScheduleId;
                    // Marks the cycle as billed only when the schedule already has a transaction.
                    dr["billedSubscriptionCycle"] = subscriptionBillingScheduleDTO.TransactionId == -1 ? 0 : 1;
                }
                // periodBetween is reset for each row and is set by frequency only on the path
                // that reaches the counting block.
                int periodBetween = 0;
                // A booking's schedule always replaces the product's period.
                if (Line.LineAtb != null && Line.LineAtb.AttractionBookingDTO != null)
                {
                    // Only the in-memory row changes, so the booking dates replace whatever period
                    // the product defined.
                    dr["PeriodFrom"] = Line.LineAtb.AttractionBookingDTO.ScheduleFromDate;
                    dr["PeriodTo"] = Line.LineAtb.AttractionBookingDTO.ScheduleToDate;
                }
                else
                {
                    if (dr["PeriodFrom"] == DBNull.Value)
                    {
                        log.Debug("Product credit plus Period From is NULL.");
                        // A missing start defaults to the bill-from or reference date, pushed
                        // forward by EffectiveAfterMinutes when that column holds a value.
                        dr["PeriodFrom"] = subscriptionBillingScheduleDTO != null ? subscriptionBillingScheduleDTO.BillFromDate : EntitlementReferenceDate;
                        // The Columns.Contains check lets the code run when the selected pcp.* has
                        // no EffectiveAfterMinutes column. Example: a reference time of 10 Mar
                        // 15:00 with 90 minutes gives PeriodFrom 10 Mar 16:30.
                        if (dr.Table.Columns.Contains("EffectiveAfterMinutes") && dr["EffectiveAfterMinutes"] != DBNull.Value)
                            dr["PeriodFrom"] = (subscriptionBillingScheduleDTO != null ? subscriptionBillingScheduleDTO.BillFromDate : EntitlementReferenceDate).AddMinutes(Convert.ToInt32(dr["EffectiveAfterMinutes"]));
                    }
                    if (dr["PeriodTo"] == DBNull.Value)
                    {
                        log.Debug("Product credit plus Period To is NULL.");
                        // MinValue marks that no default applied, so PeriodTo stays NULL and the
                        // row takes the single-line path below.
                        DateTime tempDate = DateTime.MinValue;
                        // PeriodTo is chosen in this order: ValidForDays, then Minutes, then
                        // frequency. With ValidForDays it is the reference day plus those days at
                        // the business start hour. For example, 10 Mar 15:00 with 2 days and start
                        // 6 gives 12 Mar 06:00. Daily, weekly and monthly rows default to the
                        // bill-to date or one year ahead. Yearly, anniversary and birthday rows
                        // default to the bill-to date or three years ahead. Any other frequency
                        // leaves PeriodTo NULL.
                        if (dr["ValidForDays"] != DBNull.Value)
                        {
                            // These end dates count from the reference or bill-from date, not from
                            // PeriodFrom, so EffectiveAfterMinutes does not push them forward.
                            tempDate = (subscriptionBillingScheduleDTO != null ? subscriptionBillingScheduleDTO.BillFromDate : EntitlementReferenceDate).Date;
                            tempDate = tempDate.AddDays(Convert.ToInt32(dr["ValidForDays"]));
                            tempDate = tempDate.AddHours(startTime);
                        }
                        else if (dr["Minutes"] != DBNull.Value)
                            tempDate = (subscriptionBillingScheduleDTO != null ? subscriptionBillingScheduleDTO.BillFromDate : EntitlementReferenceDate).AddMinutes(Convert.ToInt32(dr["Minutes"]));
                        else if (dr["Frequency"].ToString() == "D" || dr["Frequency"].ToString() == "W" || dr["Frequency"].ToString() == "M")
                        {
                            // Without a schedule, the end is one year from the reference time, so
                            // 10 Mar 2024 15:00 gives 10 Mar 2025 15:00.
                            tempDate = (subscriptionBillingScheduleDTO != null ? subscriptionBillingScheduleDTO.BillToDate : EntitlementReferenceDate.AddYears(1));
                        }
                        else if (dr["Frequency"].ToString() == "Y" || dr["Frequency"].ToString() == "A" || dr["Frequency"].ToString() == "B")
                        {
                            // Without a schedule, the end is three years from the reference time,
                            // so 10 Mar 2024 gives 10 Mar 2027.
                            tempDate = (subscriptionBillingScheduleDTO != null ? subscriptionBillingScheduleDTO.BillToDate : EntitlementReferenceDate.AddYears(3));
                        }
                        if (tempDate != DateTime.MinValue)
                            dr["PeriodTo"] = tempDate;
                    }
                }
                // For user-defined credit plus types, a failed license check clears
                // loadEntitlementsFlag. Nothing in the loop sets it back, so every later row for
                // this product is skipped too.
                if (dr["CreditPlusType"] != DBNull.Value && CreditPlusTypeConverter.IsUserDefinedCreditPlusType(dr["CreditPlusType"].ToString()))
                {
                    log.Debug("Product credit plus is user defined credit plus type: " + dr["CreditPlusType"].ToString());
                    // The license is checked on the booking's start date when there is a booking,
                    // and otherwise on the reference date.
                    DateTime licenseCheckDate = EntitlementReferenceDate;
                    if (Line.LineAtb != null && Line.LineAtb.AttractionBookingDTO != null)
                        licenseCheckDate = Line.LineAtb.AttractionBookingDTO.ScheduleFromDate;
                    // The account is loaded by the card's id and passed to the license check
                    // together with the transaction's customer id, or -1 when customerDTO is null.
                    AccountBL accountBL = new AccountBL(Utilities.ExecutionContext, card.card_id, true, true, SQLTrx);
                    AccountDTO accountDTO = accountBL.AccountDTO;
                    string waverPolicy = CheckLicenseForCustomerAndCard(accountDTO, dr["CreditPlusType"].ToString(), licenseCheckDate, (customerDTO == null ? -1 : customerDTO.Id), SQLTrx);
                    // A null or empty policy string from the check counts as a failed license for
                    // this row and the rows after it.
                    if (string.IsNullOrEmpty(waverPolicy))
                        loadEntitlementsFlag = false;
                }
                // Booking lines, one-off rows and rows without an end date are created once with
                // periodBetween 0.
                if (Line.LineAtb != null)
                {
                    if (!loadEntitlementsFlag)
                    {
                        continue;
                    }
                    // CreateCreditPlusLine receives the row with its updated period, schedule id
                    // and billed flag, plus the count of periods.
                    CreateCreditPlusLine(dr, card, ProductId, TrxId, LineId, periodBetween, Line, SQLTrx, reservationTransaction);
                    continue;
                }
                else if ((dr["Frequency"] == DBNull.Value || dr["Frequency"].ToString() == "N") || dr["PeriodTo"] == DBNull.Value)
                {
                    if (!loadEntitlementsFlag)
                    {
                        continue;
                    }
                    CreateCreditPlusLine(dr, card, ProductId, TrxId, LineId, periodBetween, Line, SQLTrx, reservationTransaction);
                    continue;
                }
                // PeriodFrom and PeriodTo are both set by this point. Convert keeps their time
                // parts, but the day count uses dates only, so 10 Mar 15:00 to 12 Mar 06:00 gives
                // 2.
                DateTime startdate = Convert.ToDateTime(dr["PeriodFrom"]);
                DateTime enddate = Convert.ToDateTime(dr["PeriodTo"]);
                int days = (enddate.Date - startdate.Date).Days;

                // periodBetween is the number of periods in the range. 'D' counts calendar days
                // between the two dates. 'W' counts Sundays inclusive. 'M' counts months
                // inclusive, so 15 Jan to 10 Mar gives 2 + 1 = 3. 'Y' counts years by the same
                // pattern.
                if (dr["Frequency"].ToString() == "D")
                {
                    periodBetween = days;
                }
                else if (dr["Frequency"].ToString() == "W")
                {
                    // The loop steps from startdate keeping its time of day, so a Sunday at the
                    // end counts only if that time is not past enddate. A Monday to the Sunday
                    // thirteen days later, at the same time, gives 2.
                    for (DateTime d = startdate; d <= enddate; d = d.AddDays(1))
                    {
                        if (d.DayOfWeek == DayOfWeek.Sunday)
                        {
                            periodBetween = periodBetween + 1;
                        }
                    }
                }
                else if (dr["Frequency"].ToString() == "M")
                {
                    // The +1 applies whenever the end is not before the start, so a range inside
                    // one month gives 1.
                    periodBetween = (enddate.Year * 12 + enddate.Month) - (startdate.Year * 12 + startdate.Month);
                    if (enddate >= startdate)
                        periodBetween = periodBetween + 1; // this is extra
                }
                else if (dr["Frequency"].ToString() == "Y")
                {
                    // Only the day of the month decides the extra year. 10 Mar 2023 to 12 Mar 2026
                    // gives 3 + 1 = 4, and 20 Jan 2023 to 5 Dec 2025 gives 2.
                    periodBetween = enddate.Year - startdate.Year;
                    if (enddate.Day >= startdate.Day)
                        periodBetween = periodBetween + 1; // this is extra
                }
                else if (dr["Frequency"].ToString() == "A" || dr["Frequency"].ToString() == "B")
                {
                    // A row with no anniversary or birth date on the customer is skipped entirely.
                    DateTime d;
                    if (dr["Frequency"].ToString() == "A") // anniversary
                    {
                        // The anniversary and birth date come from the customerDTO of the card
                        // loaded above.
                        if (card.customerDTO != null && card.customerDTO.Anniversary.HasValue)
                            d = card.customerDTO.Anniversary.Value;
                        else
                            continue;
                    }
                    else // dob
                    {
                        if (card.customerDTO != null && card.customerDTO.DateOfBirth.HasValue)
                            d = card.customerDTO.DateOfBirth.Value;
                        else
                            continue;
                    }
                    // Counts the anniversary or birthday dates that fall inside the period. A row
                    // with none creates no credit plus line.
                    periodBetween = GenericUtils.GetBetweenDates(startdate, enddate, d).Count;
                    if (periodBetween == 0)
                        continue;
                }
                // The flag is checked only after counting, so rows after a failed license still
                // run the period logic but create nothing.
                log.LogVariableState("loadEntitlements flag value: ", loadEntitlementsFlag);
                if (!loadEntitlementsFlag)
                {
                    continue;
                }
                // Reached for 'D', 'W', 'M', 'Y', 'A' and 'B' rows with a PeriodTo. Any other
                // frequency with a PeriodTo also reaches here, with periodBetween still 0.
                CreateCreditPlusLine(dr, card, ProductId, TrxId, LineId, periodBetween, Line, SQLTrx, reservationTransaction);
            }
            // For extend-on-reload types this product carries, every live row with a balance on
            // the card gets the latest PeriodTo of that type. A reload then extends older balances
            // to the new end date.
            cmdIns.CommandText = @"update CardCreditPlus 
                                        set PeriodTo = (select max(PeriodTo) 
                                                        from CardCreditPlus c 
                                                       where c.Card_Id = @cardId 
                                                        and c.ExtendOnReload = 'Y'
                                                        and c.CreditPlusType = CardCreditPlus.CreditPlusType),
                                        LastupdatedDate = getdate()
                                        where Card_Id = @cardId
                                          and ExtendOnReload = 'Y'
                                          and PeriodTo >= getdate()
                                          and CreditPlusBalance > 0
                                          and CreditPlusType in (select CreditPlusType
                                                                   from ProductCreditPlus
                                                                  where product_id = @product_id)";
            // Extension is limited to the credit plus types this product carries, but applies to
            // all matching live balances on the card, including ones from other products. Example:
            // rows of one type ending 31 Mar and 30 Jun both end 30 Jun afterwards, if the 31 Mar
            // row has not expired and still has balance.
            cmdIns.Parameters.AddWithValue("@product_id", ProductId);
            cmdIns.Parameters.AddWithValue("@cardId", card.card_id);
            cmdIns.ExecuteNonQuery();
            log.LogVariableState("@product_id", ProductId);
            log.LogVariableState("@cardId", card.card_id);

            // The card's update time is refreshed, and the line's card picks up the account's
            // latest update time.
            card.updateCardTime(SQLTrx);
            AccountBL accountBL1 = new AccountBL(Utilities.ExecutionContext, CardId, false, false, SQLTrx);
            // Line.card is assumed to be set, because its last_update_time is overwritten with the
            // account's newest update time.
            Line.card.last_update_time = accountBL1.GetLastAccountUpdateDateTime(CardId, SQLTrx);
            log.LogMethodExit();
        }

        /// <summary>
        /// Returns one date per year in the range whose day and month match betweenDate. A 29 Feb
        /// date only matches in leap years.
        /// </summary>
        private List<DateTime> GetBetweenDates(DateTime startDate, DateTime endDate, DateTime betweenDate)
        {
            // startDate and endDate are compared as dates, so times are ignored and the end day
            // itself is included.
            log.LogMethodEntry(startDate, endDate, betweenDate);
            List<DateTime> dt = new List<DateTime>();
            // Example: 1 Jan 2023 to 31 Dec 2025 with betweenDate 15 Jun 1990 returns 15 Jun of
            // 2023, 2024 and 2025.
            for (DateTime date = startDate.Date; date <= endDate.Date; date = date.AddDays(1))
                if (date.Day == betweenDate.Day && date.Month == betweenDate.Month)
                {
                    // For 29 Feb 2024, the jump lands on 27 Feb 2025 and the step reaches 28 Feb.
                    // The loop then goes day by day until 29 Feb 2028.
                    dt.Add(new DateTime(date.Year, date.Month, date.Day));
                    // After a match the loop jumps to the day before the same date next year, and
                    // the loop step then lands on that date. This gives at most one hit per year
                    // without checking every day in between.
                    date = date.AddYears(1).AddDays(-1);
                }
                    
            // An empty list comes back when the start date is after the end date or no day in the
            // range matches.
            log.LogMethodExit(dt);
            return dt;
        }
    }
}
