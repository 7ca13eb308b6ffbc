/*
 * Records the entitlements a transaction line grants to a card, inside the caller's
 * SqlTransaction. CreateCreditPlusLine turns a product credit-plus definition row into
 * CardCreditPlus rows. When count is positive it writes one row per period and then calls itself
 * once with count 0 to cover any time left before PeriodTo. It also copies the product's
 * consumption rules and override dates onto each new row. CreateCardDiscounts adds each active
 * product discount the card does not already hold, with an expiry worked out from an entitlement
 * date. Both methods read BUSINESS_DAY_START_TIME as an hour offset for expiry boundaries. Both
 * choose a hold or date-range validity from LOAD_CARD_ENTITLEMENT_ON_TRANSACTION_COMPLETE,
 * reservation flag and subscription state, and CreateCreditPlusLine writes PeriodFrom, PeriodTo
 * and ValidForDays back into the dataRow it receives.
 */
using System;
using System.Data;
using Meldavel.Fennetix.logging;
using System.Data.SqlClient;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.CardCore;
using Meldavel.Fennetix.Printer;
using System.Collections.Generic;

using Meldavel.Core.GenericUtilities;
using Meldavel.Fennetix.Customer;
using System.Windows.Forms;
using Meldavel.Fennetix.Product;
using System.Drawing.Printing;
using Meldavel.Fennetix.Discounts;

using Meldavel.Fennetix.DeliveryIntegration;
using Meldavel.Fennetix.Game;
using Meldavel.Fennetix.Maintenance;


namespace Meldavel.Fennetix.Transaction
{
    public partial class Transaction
    {
        /// <summary>
        /// Inserts credit-plus entitlements for one card from a product credit-plus row. With count
        /// &lt;= 0 the loop runs once and writes a single row spanning PeriodFrom to PeriodTo. With
        /// count &gt; 0 it writes one row per daily, weekly, monthly, yearly, anniversary or
        /// birthday period, depending on the Frequency column. The caller's dataRow is modified in
        /// place: PeriodFrom, PeriodTo and ValidForDays hold the last values written when the
        /// method returns.
        /// </summary>
        private void CreateCreditPlusLine(DataRow dataRow, Card card, int ProductId, int TrxId, int LineId, int count, TransactionLine Line, SqlTransaction SQLTrx, bool reservationTransaction)
        {
            log.LogMethodEntry(dataRow, card, ProductId, TrxId, LineId, count, Line, SQLTrx, reservationTransaction);
            int offSetForCreditPlusExpDateValue;

            // The setting is parsed as whole hours past midnight and added to every computed
            // period boundary. For example, "4" makes daily periods end at 04:00 the next day; an
            // empty or non-numeric value leaves the fallback below.
            if (!int.TryParse(FennetixDefaultContainerList.GetFennetixDefault(Utilities.ExecutionContext, "BUSINESS_DAY_START_TIME"), out offSetForCreditPlusExpDateValue))
            {
                offSetForCreditPlusExpDateValue = 6; // 6 hrs after midnight, as expiry date
            }

            //First add creditplus & credits to the card.
            int count1 = count > 0 ? count : 1;
            // Grace minutes are later subtracted from the stored PeriodFrom and added to the
            // stored PeriodTo, widening every inserted window on both sides.
            int graceTime = GetGraceTime(SQLTrx, TrxId, Line);
            // The amount is 0 when the column is absent or null. It is parsed from its string
            // form, so a numeric column and a text column holding a number both work.
            double creditPlus = dataRow.Table.Columns.Contains("CreditPlus") ? dataRow["CreditPlus"] != DBNull.Value ? Convert.ToDouble(dataRow["CreditPlus"].ToString()) : 0 : 0;
            // Variable-value card products ignore the definition row and use the amount carried on
            // the transaction line.
            if (Line.ProductTypeCode == "VARIABLECARD")
            {
                creditPlus = Line.VariableCreditPlusCredits;
            }

            // Both commands are bound to SQLTrx, so every insert commits or rolls back with the
            // caller's work. They are reused across loop iterations, which is why each iteration
            // clears their parameters first.
            SqlCommand cmdCreditPlus = Utilities.getCommand(SQLTrx);
            SqlCommand cmdCreditPlusConsumption = Utilities.getCommand(SQLTrx);

            // CreditPlusBalance starts equal to CreditPlus, the row is created active, and the
            // trailing select @@identity returns the new CardCreditPlusId to ExecuteScalar.
            cmdCreditPlus.CommandText = @"insert into CardCreditPlus (Card_Id, CreditPlus, CreditPlusBalance, Refundable, Remarks, 
                                            TrxId, LineId, CreditPlusType, PeriodFrom, PeriodTo, NumberOfDays, ExtendOnReload
                                            ,[TimeFrom]
                                            ,[TimeTo]
                                            ,[Monday]
                                            ,[Tuesday]
                                            ,[Wednesday]
                                            ,[Thursday]
                                            ,[Friday]
                                            ,[Saturday]
                                            ,[Sunday]
                                            ,CreationDate, LastupdatedDate, LastUpdatedBy
                                            ,TicketAllowed, site_id, ForMembershipOnly
                                            ,ExpireWithMembership,  MembershipId, MembershipRewardsId
                                            ,PauseAllowed
                                            ,CreatedBy, IsActive, ValidityStatus, SubscriptionBillingScheduleId)
                                          values (@cardId, @CreditPlus, @CreditPlus, @Refundable, @Remarks, 
                                            @TrxId, @LineId, @CreditPlusType, @PeriodFrom, @PeriodTo, @NumberOfDays, @ExtendOnReload
                                            ,@TimeFrom
                                            ,@TimeTo
                                            ,@Monday
                                            ,@Tuesday
                                            ,@Wednesday
                                            ,@Thursday
                                            ,@Friday
                                            ,@Saturday
                                            ,@Sunday
                                            ,getdate(), getdate(), @user, @TicketAllowed, @SiteId
                                            ,@ForMembershipOnly,@ExpireWithMembership, @MembershipId
                                            ,@MembershipRewardsId 
                                            ,@pauseAllowed
                                            ,@user, 1, @ValidityStatus, @SubscriptionBillingScheduleId); select @@identity";

            // Two statements run as one batch. The first copies every consumption rule of the
            // product credit plus to the new card row. Discount percentage, amount, price and
            // quantity are kept only when the rule names a product or category and the credit-plus
            // amount is 0; otherwise they are null. For example, with CreditPlusAmount 10 a
            // product rule still gets null DiscountPercentage. The second statement copies the
            // product credit plus's EntityOverrideDates onto the new row's Guid.
            cmdCreditPlusConsumption.CommandText = "insert into CardCreditPlusConsumption (CardCreditPlusId, POSTypeId, CategoryId, GameId, GameProfileId, ExpiryDate, Productid, OrderTypeId, DiscountPercentage, DiscountAmount, DiscountedPrice, ConsumptionBalance, QuantityLimit, site_id, ConsumptionQty) select @CardCreditPlusId, POSTypeId, CategoryId, GameId, GameProfileId, ExpiryDate, product_id, OrderTypeId, case when product_id is null and CategoryId is null then null else case when @CreditPlusAmount = 0 then DiscountPercentage else null end end, case when product_id is null and CategoryId is null then null else case when @CreditPlusAmount = 0 then DiscountAmount else null end end, case when product_id is null and CategoryId is null then null else case when @CreditPlusAmount = 0 then DiscountedPrice else null end end, case when product_id is null and CategoryId is null then null else case when @CreditPlusAmount = 0 then isnull(Quantity, 1) else null end end, QuantityLimit , @SiteId , case when product_id is null and CategoryId is null then null else case when @CreditPlusAmount = 0 then isnull(Quantity, 1) else null end end from ProductCreditPlusConsumption where ProductCreditPlusId = @ProductCreditPlusId INSERT INTO EntityOverrideDates (EntityName, EntityGuid, OverrideDate, IncludeExcludeFlag, Day, Remarks, LastUpdatedBy, LastUpdatedDate, site_id) SELECT 'CARDCREDITPLUS',(SELECT Guid from CardCreditPlus WHERE CardCreditPlusId = @CardCreditPlusId), OverrideDate, IncludeExcludeFlag, Day, Remarks, @lastUpdatedBy, GetDate(), site_id FROM EntityOverrideDates WHERE EntityGuid = (SELECT Guid from ProductCreditPlus where ProductCreditPlusId = @ProductCreditPlusId)";

            // PeriodFrom is required here; it seeds the start of the first period, and each later
            // period starts where the previous one ended.
            DateTime startFrom = Convert.ToDateTime(dataRow["PeriodFrom"]);
            // validTill keeps the overall end of validity for the whole loop. It stays
            // DateTime.MinValue when PeriodTo is null, while endDate is recomputed per period.
            DateTime endDate = DateTime.MinValue;
            DateTime validTill = endDate;
            if (dataRow["PeriodTo"] != DBNull.Value)
            {
                validTill = endDate = Convert.ToDateTime(dataRow["PeriodTo"]);
            }

            // The loop count is forced to at least 1, so a count of 0 or a negative count still
            // inserts exactly one row.
            for (int loop = 0; loop < count1; loop++)
            {
                cmdCreditPlus.Parameters.Clear();
                cmdCreditPlus.Parameters.AddWithValue("@cardId", card.card_id);
                // TrxId and LineId are stored as null when they are -1, or when the row belongs to
                // a subscription schedule whose billedSubscriptionCycle is "0". These checks
                // compare strings, so the columns must render exactly "-1" and "0".
                cmdCreditPlus.Parameters.AddWithValue("@TrxId", TrxId == -1 || (dataRow["SubscriptionBillingScheduleId"].ToString() != "-1" && dataRow["billedSubscriptionCycle"].ToString() == "0") ? DBNull.Value : (object)TrxId);
                cmdCreditPlus.Parameters.AddWithValue("@LineId", LineId == -1 || (dataRow["SubscriptionBillingScheduleId"].ToString() != "-1" && dataRow["billedSubscriptionCycle"].ToString() == "0") ? DBNull.Value : (object)LineId);
                cmdCreditPlus.Parameters.AddWithValue("@user", FennetixEnv.LoginID);
                cmdCreditPlus.Parameters.AddWithValue("@CreditPlus", creditPlus);
                cmdCreditPlus.Parameters.AddWithValue("@Refundable", dataRow["Refundable"]);
                cmdCreditPlus.Parameters.AddWithValue("@Remarks", dataRow["Remarks"]);
                cmdCreditPlus.Parameters.AddWithValue("@CreditPlusType", dataRow["CreditPlusType"]);

                // Rows get ValidityStatus 'H' (hold) when the setting is "Y" or the row is an
                // unbilled subscription cycle, unless this is a reservation transaction. Every
                // other case stores null.
                if (FennetixDefaultContainerList.GetFennetixDefault(Utilities.ExecutionContext, "LOAD_CARD_ENTITLEMENT_ON_TRANSACTION_COMPLETE").Equals("Y") || (dataRow["SubscriptionBillingScheduleId"].ToString() != "-1" && dataRow["billedSubscriptionCycle"].ToString() == "0"))
                {
                    if (reservationTransaction == false)
                    {
                        cmdCreditPlus.Parameters.AddWithValue("@ValidityStatus", 'H');
                    }
                    else
                    {
                        cmdCreditPlus.Parameters.AddWithValue("@ValidityStatus", DBNull.Value);
                    }
                }
                else
                {
                    cmdCreditPlus.Parameters.AddWithValue("@ValidityStatus", DBNull.Value);
                }

                log.LogVariableState("@cardId", card.card_id);
                log.LogVariableState("@TrxId", TrxId == -1 ? DBNull.Value : (object)TrxId);
                log.LogVariableState("@LineId", LineId == -1 ? DBNull.Value : (object)LineId);
                log.LogVariableState("@user", FennetixEnv.LoginID);
                log.LogVariableState("@CreditPlus", creditPlus);
                log.LogVariableState("@Refundable", dataRow["Refundable"]);
                log.LogVariableState("@Remarks", dataRow["Remarks"]);
                log.LogVariableState("@CreditPlusType", dataRow["CreditPlusType"]);
                log.LogVariableState("LOAD_CARD_ENTITLEMENT_ON_TRANSACTION_COMPLETE: ", FennetixDefaultContainerList.GetFennetixDefault(Utilities.ExecutionContext, "LOAD_CARD_ENTITLEMENT_ON_TRANSACTION_COMPLETE"));
                log.LogVariableState("@Remarks", dataRow["Remarks"]);
                // A site id is written only for a corporate setup with a positive SiteId;
                // otherwise site_id is null.
                if (Utilities.FennetixEnv.IsCorporate && (Utilities.FennetixEnv.SiteId > 0))
                {
                    cmdCreditPlus.Parameters.AddWithValue("@SiteId", Utilities.FennetixEnv.SiteId);
                    log.LogVariableState("@SiteId", Utilities.FennetixEnv.SiteId);
                }
                else
                {
                    cmdCreditPlus.Parameters.AddWithValue("@SiteId", DBNull.Value);
                    log.LogVariableState("@SiteId", DBNull.Value);
                }
                // A MembershipId or MembershipRewardsId of -1 means none and is stored as null.
                cmdCreditPlus.Parameters.AddWithValue("@MembershipId", Line.MembershipId == -1 ? DBNull.Value : (object)Line.MembershipId);
                log.LogVariableState("MembershipId", Line.MembershipId == -1 ? DBNull.Value : (object)Line.MembershipId);
                cmdCreditPlus.Parameters.AddWithValue("@MembershipRewardsId", Line.MembershipRewardsId == -1 ? DBNull.Value : (object)Line.MembershipRewardsId);
                log.LogVariableState("MembershipRewardsId", Line.MembershipRewardsId == -1 ? DBNull.Value : (object)Line.MembershipRewardsId);
                // Only the exact value "Y" is stored; null, empty or any other text becomes a
                // database null.
                if (string.IsNullOrEmpty(Line.ForMembershipOnly) == false && Line.ForMembershipOnly == "Y")
                    cmdCreditPlus.Parameters.AddWithValue("@ForMembershipOnly", Line.ForMembershipOnly);
                else
                    cmdCreditPlus.Parameters.AddWithValue("@ForMembershipOnly", DBNull.Value);
                log.LogVariableState("ForMembershipOnly", Line.ForMembershipOnly);
                if (string.IsNullOrEmpty(Line.ExpireWithMembership) == false && Line.ExpireWithMembership == "Y")
                    cmdCreditPlus.Parameters.AddWithValue("@ExpireWithMembership", Line.ExpireWithMembership);
                else
                    cmdCreditPlus.Parameters.AddWithValue("@ExpireWithMembership", DBNull.Value);
                log.LogVariableState("ExpireWithMembership", Line.ExpireWithMembership);
                // A null PauseAllowed on the definition defaults to allowing pause.
                if (dataRow["PauseAllowed"] != DBNull.Value)
                {
                    cmdCreditPlus.Parameters.AddWithValue("@pauseAllowed", dataRow["PauseAllowed"]);
                }
                else
                {
                    cmdCreditPlus.Parameters.AddWithValue("@pauseAllowed", true);
                }
                log.LogVariableState("@pauseAllowed", dataRow["pauseAllowed"]);
                // Period splitting happens only for count > 0. Each pass computes endDate for the
                // current period, and the anniversary and birthday cases also move PeriodFrom.
                if (count > 0)
                {
                    // PeriodFrom is reset to the current period start each pass, because the
                    // anniversary/birthday branch overwrites it with the matched day.
                    dataRow["PeriodFrom"] = startFrom;
                    // Daily periods end at the offset hour of the next day, and the last pass ends
                    // at validTill. For example, a start of 10 March 14:00 with offset 6 ends on
                    // 11 March 06:00.
                    if (dataRow["Frequency"].ToString() == "D")
                    {
                        if ((count1 - 1) == loop)
                        {
                            endDate = validTill;
                        }
                        else
                        {
                            endDate = startFrom.Date.AddDays(1).AddHours(offSetForCreditPlusExpDateValue);
                        }
                    }
                    else if (dataRow["Frequency"].ToString() == "W")
                    {
                        // Weekly periods end on a Sunday at the offset hour, since DayOfWeek
                        // counts Sunday as 0. A Wednesday start adds 7 - 3 = 4 days to reach
                        // Sunday, and a Sunday start runs a full 7 days, capped at validTill. Any
                        // time left after the last week is covered by the recursive call after the
                        // insert.
                        if (startFrom.DayOfWeek == DayOfWeek.Sunday)
                        {
                            endDate = startFrom.Date.AddDays(7).AddHours(offSetForCreditPlusExpDateValue);

                            if (endDate > validTill)
                                endDate = validTill;
                        }
                        else
                            endDate = startFrom.Date.AddDays(7 - (int)startFrom.Date.DayOfWeek).AddHours(offSetForCreditPlusExpDateValue);
                    }
                    else if (dataRow["Frequency"].ToString() == "M")
                    {
                        // On the first pass, the month runs to the 1st of the next month at the
                        // offset hour; later passes add one month to the previous end, and the
                        // last pass ends at validTill. For example, a start of 15 March gives 1
                        // April 06:00, then 1 May 06:00.
                        if ((count1 - 1) == loop)
                        {
                            endDate = validTill;
                        }
                        else if (loop == 0)
                        {
                            DateTime expDate = new DateTime(startFrom.Year, startFrom.Month, 1);
                            endDate = expDate.AddMonths(1).AddHours(offSetForCreditPlusExpDateValue);
                        }
                        else
                        {
                            endDate = endDate.AddMonths(1);
                        }
                    }
                    else if (dataRow["Frequency"].ToString() == "Y")
                    {
                        // On the first pass, the year ends on 1 January of the following year at
                        // the offset hour. Later passes take the date of the previous end, add one
                        // year and add the offset again; the last pass ends at validTill.
                        if ((count1 - 1) == loop)
                        {
                            endDate = validTill;
                        }
                        else if (loop == 0)
                        {
                            endDate = new DateTime(startFrom.Year, 12, 31).AddDays(1).AddHours(offSetForCreditPlusExpDateValue);
                        }
                        else
                        {
                            endDate = startFrom.Date.AddYears(1).AddHours(offSetForCreditPlusExpDateValue);
                        }
                    }
                    else if (dataRow["Frequency"].ToString() == "A" || dataRow["Frequency"].ToString() == "B")
                    {
                        //anniversary & birthday
                        List<DateTime> dates;
                        // GetBetweenDates is given the window and the customer's anniversary or
                        // birth date, with DateTime.MinValue when unset; card.customerDTO is
                        // dereferenced, so the card must carry a customer. The first returned date
                        // is used. When none is returned, continue skips this pass entirely,
                        // including the insert, the startFrom update and the trailing recursion
                        // check.
                        if (dataRow["Frequency"].ToString() == "A")
                        {
                            dates = GenericUtils.GetBetweenDates(startFrom, validTill, card.customerDTO.Anniversary == null ? DateTime.MinValue : (DateTime)card.customerDTO.Anniversary);
                        }
                        else
                        {
                            dates = GenericUtils.GetBetweenDates(startFrom, validTill, card.customerDTO.DateOfBirth == null ? DateTime.MinValue : (DateTime)card.customerDTO.DateOfBirth);
                        }
                        if (dates.Count > 0)
                        {
                            endDate = dates[0];
                        }
                        else
                            continue; //date not present

                        // The entitlement covers one business day: it starts at the offset hour of
                        // the matched date and ends at the same hour the day after.
                        dataRow["PeriodFrom"] = endDate.AddHours(offSetForCreditPlusExpDateValue);
                        endDate = endDate.Date.AddDays(1).AddHours(offSetForCreditPlusExpDateValue);
                    }
                }
                // The stored start moves earlier by graceTime minutes and shifts by offSetDuration
                // seconds; the stored end below moves later by the grace time with the same
                // seconds shift.
                cmdCreditPlus.Parameters.AddWithValue("@PeriodFrom", Convert.ToDateTime(dataRow["PeriodFrom"]).AddMinutes(-graceTime).AddSeconds(offSetDuration));
                // A null PeriodTo renders as "" here. Without splitting, it stays null, meaning
                // open-ended; with splitting, the computed period end is used.
                if (dataRow["PeriodTo"].ToString() == "")
                {
                    if (count > 0)
                    {
                        cmdCreditPlus.Parameters.AddWithValue("@PeriodTo", endDate.AddMinutes(graceTime).AddSeconds(offSetDuration));
                    }
                    else
                        cmdCreditPlus.Parameters.AddWithValue("@PeriodTo", DBNull.Value);
                }
                else
                    cmdCreditPlus.Parameters.AddWithValue("@PeriodTo", count > 0 ? endDate.AddMinutes(graceTime).AddSeconds(offSetDuration) : (dataRow["PeriodTo"] == DBNull.Value ? dataRow["PeriodTo"] : Convert.ToDateTime(dataRow["PeriodTo"]).AddMinutes(graceTime).AddSeconds(offSetDuration)));

                log.LogVariableState("@PeriodFrom", dataRow["PeriodFrom"]);
                log.LogVariableState("@PeriodTo", count > 0 ? endDate : dataRow["PeriodTo"]);
                // ValidForDays is recalculated from whole calendar dates only when PeriodTo is
                // set; otherwise the row's existing value is passed through. For example, from 10
                // March 14:00 to an end of 11 March 06:00 gives 1.
                if (dataRow["PeriodTo"] != DBNull.Value)
                {
                    if (count > 0)
                        dataRow["ValidForDays"] = (endDate.Date - Convert.ToDateTime(dataRow["PeriodFrom"]).Date).Days;
                    else
                        dataRow["ValidForDays"] = (Convert.ToDateTime(dataRow["PeriodTo"]).Date - Convert.ToDateTime(dataRow["PeriodFrom"]).Date).Days;
                }
                cmdCreditPlus.Parameters.AddWithValue("@NumberOfDays", dataRow["ValidForDays"]);
                cmdCreditPlus.Parameters.AddWithValue("@ExtendOnReload", dataRow["ExtendOnReload"]);
                cmdCreditPlus.Parameters.AddWithValue("@TimeFrom", dataRow["TimeFrom"]);
                cmdCreditPlus.Parameters.AddWithValue("@TimeTo", dataRow["TimeTo"]);
                // Weekday flags become 'N' only for a boolean false; true, null or any other value
                // stores 'Y'.
                cmdCreditPlus.Parameters.AddWithValue("@Monday", dataRow["Monday"].Equals(false) ? 'N' : 'Y');
                cmdCreditPlus.Parameters.AddWithValue("@Tuesday", dataRow["Tuesday"].Equals(false) ? 'N' : 'Y');
                cmdCreditPlus.Parameters.AddWithValue("@Wednesday", dataRow["Wednesday"].Equals(false) ? 'N' : 'Y');
                cmdCreditPlus.Parameters.AddWithValue("@Thursday", dataRow["Thursday"].Equals(false) ? 'N' : 'Y');
                cmdCreditPlus.Parameters.AddWithValue("@Friday", dataRow["Friday"].Equals(false) ? 'N' : 'Y');
                cmdCreditPlus.Parameters.AddWithValue("@Saturday", dataRow["Saturday"].Equals(false) ? 'N' : 'Y');
                cmdCreditPlus.Parameters.AddWithValue("@Sunday", dataRow["Sunday"].Equals(false) ? 'N' : 'Y');
                cmdCreditPlus.Parameters.AddWithValue("@TicketAllowed", dataRow["TicketAllowed"]);
                // A schedule id of -1 means the row is not part of a subscription and is stored as
                // null.
                cmdCreditPlus.Parameters.AddWithValue("@SubscriptionBillingScheduleId", dataRow["SubscriptionBillingScheduleId"].ToString() == "-1" ? DBNull.Value : dataRow["SubscriptionBillingScheduleId"]);

                // The scalar is the @@identity of the new CardCreditPlus row and keys the
                // consumption and override-date copy.
                long CardCreditPlusId = Convert.ToInt64(cmdCreditPlus.ExecuteScalar());
                cmdCreditPlusConsumption.Parameters.Clear();
                cmdCreditPlusConsumption.Parameters.AddWithValue("@CardCreditPlusId", CardCreditPlusId);
                cmdCreditPlusConsumption.Parameters.AddWithValue("@ProductCreditPlusId", dataRow["ProductCreditPlusId"]);
                // The amount is passed so the SQL CASE expressions can decide whether to copy
                // discount and quantity columns.
                cmdCreditPlusConsumption.Parameters.AddWithValue("@CreditPlusAmount", creditPlus);
                cmdCreditPlusConsumption.Parameters.AddWithValue("@lastUpdatedBy", Utilities.FennetixEnv.Username);
                log.LogVariableState("@NumberOfDays", dataRow["ValidForDays"]);
                log.LogVariableState("@ExtendOnReload", dataRow["ExtendOnReload"]);
                log.LogVariableState("@TimeFrom", dataRow["TimeFrom"]);
                log.LogVariableState("@TimeTo", dataRow["TimeTo"]);
                log.LogVariableState("@Monday", dataRow["Monday"].Equals(false) ? 'N' : 'Y');
                log.LogVariableState("@Tuesday", dataRow["Tuesday"].Equals(false) ? 'N' : 'Y');
                log.LogVariableState("@Wednesday", dataRow["Wednesday"].Equals(false) ? 'N' : 'Y');
                log.LogVariableState("@Thursday", dataRow["Thursday"].Equals(false) ? 'N' : 'Y');
                log.LogVariableState("@Friday", dataRow["Friday"].Equals(false) ? 'N' : 'Y');
                log.LogVariableState("@Saturday", dataRow["Saturday"].Equals(false) ? 'N' : 'Y');
                log.LogVariableState("@Sunday", dataRow["Sunday"].Equals(false) ? 'N' : 'Y');
                log.LogVariableState("@TicketAllowed", dataRow["TicketAllowed"]);
                log.LogVariableState("@CardCreditPlusId", CardCreditPlusId);
                log.LogVariableState("@ProductCreditPlusId", dataRow["ProductCreditPlusId"]);
                log.LogVariableState("@CreditPlusAmount", creditPlus);
                log.LogVariableState("@lastUpdatedBy", Utilities.FennetixEnv.Username);
                log.LogVariableState("@SubscriptionBillingScheduleId", dataRow["SubscriptionBillingScheduleId"]);

                if ((Utilities.FennetixEnv.IsCorporate && (Utilities.FennetixEnv.SiteId > 0)))
                {
                    cmdCreditPlusConsumption.Parameters.AddWithValue("@SiteId", Utilities.FennetixEnv.SiteId);
                    log.LogVariableState("@SiteId", Utilities.FennetixEnv.SiteId);
                }
                else
                {
                    cmdCreditPlusConsumption.Parameters.AddWithValue("@SiteId", DBNull.Value);
                    log.LogVariableState("@SiteId", DBNull.Value);
                }
                // Runs both INSERT statements of the consumption batch in one round trip.
                cmdCreditPlusConsumption.ExecuteNonQuery();

                // The next period starts where this one ended, which is what makes the weekly and
                // daily boundaries chain.
                startFrom = endDate;
                // After the last split period, any time still left before validTill is written as
                // one extra row by recursing with count 0. That call's loop runs once and cannot
                // recurse again. Anniversary and birthday rows are skipped, since each of them
                // covers only a single day.
                if (count > 0)
                    if ((count1 - 1) == loop)
                    {
                        if (validTill > endDate && (dataRow["Frequency"].ToString() != "B" && dataRow["Frequency"].ToString() != "A"))
                        {
                            dataRow["PeriodFrom"] = endDate;
                            dataRow["PeriodTo"] = validTill;
                            CreateCreditPlusLine(dataRow, card, ProductId, TrxId, LineId, 0, Line, SQLTrx, reservationTransaction);
                        }
                    }
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Adds a card discount for each active discount linked to ProductId and valid at server
        /// time, skipping discounts the card already holds actively. Every save uses SQLTrx.
        /// subscriptionBillingScheduleDTO is null for ordinary sales; when set, its BillFromDate
        /// and TransactionId drive the dates, ids and validity status.
        /// </summary>
        public void CreateCardDiscounts(SqlTransaction SQLTrx, int transactionId, int lineId, long CardId, int ProductId, TransactionLine Line, SubscriptionBillingScheduleDTO subscriptionBillingScheduleDTO, bool reservationTransaction)
        {
            log.LogMethodEntry(SQLTrx, transactionId, lineId, CardId, ProductId, Line, subscriptionBillingScheduleDTO, reservationTransaction);
            int offSetForCreditPlusExpDateValue;

            if (!int.TryParse(FennetixDefaultContainerList.GetFennetixDefault(Utilities.ExecutionContext, "BUSINESS_DAY_START_TIME"), out offSetForCreditPlusExpDateValue))
            {
                offSetForCreditPlusExpDateValue = 6; // 6 hrs after midnight, as expiry date
            }
            ProductDiscountsListBL productDiscountsListBL = new ProductDiscountsListBL(Utilities.ExecutionContext);
            List<KeyValuePair<ProductDiscountsDTO.SearchByParameters, string>> productDiscountsSearchParams = new List<KeyValuePair<ProductDiscountsDTO.SearchByParameters, string>>();
            productDiscountsSearchParams.Add(new KeyValuePair<ProductDiscountsDTO.SearchByParameters, string>(ProductDiscountsDTO.SearchByParameters.PRODUCT_ID, ProductId.ToString()));
            productDiscountsSearchParams.Add(new KeyValuePair<ProductDiscountsDTO.SearchByParameters, string>(ProductDiscountsDTO.SearchByParameters.ACTIVE_FLAG, "Y"));
            // The site filter is -1 when the setup is not corporate, and validity is checked
            // against server time in an invariant format.
            productDiscountsSearchParams.Add(new KeyValuePair<ProductDiscountsDTO.SearchByParameters, string>(ProductDiscountsDTO.SearchByParameters.SITE_ID, (Utilities.FennetixEnv.IsCorporate ? Utilities.FennetixEnv.SiteId : -1).ToString()));
            productDiscountsSearchParams.Add(new KeyValuePair<ProductDiscountsDTO.SearchByParameters, string>(ProductDiscountsDTO.SearchByParameters.VALID_FROM, Utilities.getServerTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)));
            // Product discounts are read without the transaction, whereas the card check below
            // reads within SQLTrx.
            List<ProductDiscountsDTO> productDiscountsDTOList = productDiscountsListBL.GetProductDiscountsDTOList(productDiscountsSearchParams, null);

            if (productDiscountsDTOList != null)
            {
                // Each product discount is checked on its own, so a product with several discounts
                // can add several card discounts in one call.
                foreach (ProductDiscountsDTO ProductDiscountsDTO in productDiscountsDTOList)
                {
                    //check if card already has the discount
                    CardDiscountsListBL cardDiscountsListBL = new CardDiscountsListBL();
                    List<KeyValuePair<CardDiscountsDTO.SearchByParameters, string>> cardDiscountsSearchParams = new List<KeyValuePair<CardDiscountsDTO.SearchByParameters, string>>();
                    cardDiscountsSearchParams.Add(new KeyValuePair<CardDiscountsDTO.SearchByParameters, string>(CardDiscountsDTO.SearchByParameters.DISCOUNT_ID, ProductDiscountsDTO.DiscountId.ToString()));
                    cardDiscountsSearchParams.Add(new KeyValuePair<CardDiscountsDTO.SearchByParameters, string>(CardDiscountsDTO.SearchByParameters.CARD_ID, CardId.ToString()));
                    cardDiscountsSearchParams.Add(new KeyValuePair<CardDiscountsDTO.SearchByParameters, string>(CardDiscountsDTO.SearchByParameters.ACTIVE_FLAG, "Y"));
                    cardDiscountsSearchParams.Add(new KeyValuePair<CardDiscountsDTO.SearchByParameters, string>(CardDiscountsDTO.SearchByParameters.SITE_ID, (Utilities.FennetixEnv.IsCorporate ? Utilities.FennetixEnv.SiteId : -1).ToString()));
                    cardDiscountsSearchParams.Add(new KeyValuePair<CardDiscountsDTO.SearchByParameters, string>(CardDiscountsDTO.SearchByParameters.VALID_FROM, Utilities.getServerTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)));
                    List<CardDiscountsDTO> cardDiscounts = cardDiscountsListBL.GetCardDiscountsDTOList(cardDiscountsSearchParams, SQLTrx);
                    // An existing active card discount for the same discount leaves everything
                    // unchanged, so its expiry is not extended.
                    if (cardDiscounts != null && cardDiscounts.Count > 0)
                    {

                    }
                    else
                    {
                        // The discount definition must be present in the container and active;
                        // otherwise no card discount is created for it.
                        DiscountContainerDTO discountContainer = DiscountContainerList.GetDiscountContainerDTO(Utilities.ExecutionContext, ProductDiscountsDTO.DiscountId);
                        if (discountContainer == null || !discountContainer.IsActive)
                            continue;
                        CardDiscountsDTO CardDiscountsDTO = new CardDiscountsDTO();
                        CardDiscountsDTO.CardId = Convert.ToInt32(CardId);
                        CardDiscountsDTO.DiscountId = ProductDiscountsDTO.DiscountId;
                        // A subscription schedule whose TransactionId is -1 stores -1 for both
                        // transaction and line; otherwise the passed ids are used.
                        CardDiscountsDTO.TransactionId = (subscriptionBillingScheduleDTO == null) ? transactionId : ((subscriptionBillingScheduleDTO.TransactionId == -1) ? -1 : transactionId);
                        CardDiscountsDTO.LineId = (subscriptionBillingScheduleDTO == null) ? lineId : ((subscriptionBillingScheduleDTO.TransactionId == -1) ? -1 : lineId);
                        // The entitlement date is the date part of BillFromDate for subscriptions,
                        // otherwise the date part of EntitlementReferenceDate.
                        DateTime entitlementDateTime = (subscriptionBillingScheduleDTO != null) ? new DateTime(subscriptionBillingScheduleDTO.BillFromDate.Year, subscriptionBillingScheduleDTO.BillFromDate.Month, subscriptionBillingScheduleDTO.BillFromDate.Day) : new DateTime(EntitlementReferenceDate.Year, EntitlementReferenceDate.Month, EntitlementReferenceDate.Day);
                        // ValidFor counts days when ValidForDaysMonths is "D" and months for any
                        // other value, with the offset hours added. For example, 30 days from 1
                        // March with offset 6 gives 31 March 06:00.
                        if (ProductDiscountsDTO.ValidFor != null)
                        {
                            if (ProductDiscountsDTO.ValidForDaysMonths == "D")
                                CardDiscountsDTO.ExpiryDate = entitlementDateTime.AddDays(Convert.ToInt32(ProductDiscountsDTO.ValidFor)).AddHours(offSetForCreditPlusExpDateValue);
                            else
                                CardDiscountsDTO.ExpiryDate = entitlementDateTime.AddMonths(Convert.ToInt32(ProductDiscountsDTO.ValidFor)).AddHours(offSetForCreditPlusExpDateValue);
                        }
                        // The product's fixed expiry date caps the computed one, so the earlier of
                        // the two wins. For example, a computed 31 March with a fixed 20 March
                        // stores 20 March 06:00. With no ValidFor, the fixed date alone applies.
                        if (ProductDiscountsDTO.ExpiryDate != null)
                        {
                            DateTime expiryDate = new DateTime(ProductDiscountsDTO.ExpiryDate.Value.Year, ProductDiscountsDTO.ExpiryDate.Value.Month, ProductDiscountsDTO.ExpiryDate.Value.Day).AddHours(offSetForCreditPlusExpDateValue);
                            if (CardDiscountsDTO.ExpiryDate == null || CardDiscountsDTO.ExpiryDate > expiryDate)
                            {
                                CardDiscountsDTO.ExpiryDate = expiryDate;
                            }
                        }
                        // Membership values are copied as they are, so -1 stays -1 here, while the
                        // credit-plus path stores null for -1.
                        CardDiscountsDTO.MembershipId = Line.MembershipId;
                        CardDiscountsDTO.MembershipRewardsId = Line.MembershipRewardsId;
                        CardDiscountsDTO.ExpireWithMembership = Line.ExpireWithMembership;

                        // With the setting on, an ordinary sale is put on hold and a reservation
                        // gets a date-range status. With it off, the status is date-range unless a
                        // subscription schedule has no transaction yet, in which case it is put on
                        // hold.
                        if ((FennetixDefaultContainerList.GetFennetixDefault(Utilities.ExecutionContext, "LOAD_CARD_ENTITLEMENT_ON_TRANSACTION_COMPLETE").Equals("Y")))
                        {
                            if (reservationTransaction == false)
                            {
                                CardDiscountsDTO.ValidityStatus = CardCoreDTO.CardValidityStatus.HOLD;
                            }
                            else
                            {
                                CardDiscountsDTO.ValidityStatus = CardCoreDTO.CardValidityStatus.DATE_RANGE;
                            }
                        }
                        else
                        {
                            if (subscriptionBillingScheduleDTO == null || (subscriptionBillingScheduleDTO != null && subscriptionBillingScheduleDTO.TransactionId > -1))
                            {
                                CardDiscountsDTO.ValidityStatus = CardCoreDTO.CardValidityStatus.DATE_RANGE;
                            }
                            else
                            {
                                CardDiscountsDTO.ValidityStatus = CardCoreDTO.CardValidityStatus.HOLD;
                            }
                        }

                        // -1 marks a discount that did not come from a subscription schedule.
                        CardDiscountsDTO.SubscriptionBillingScheduleId = (subscriptionBillingScheduleDTO == null) ? -1 : subscriptionBillingScheduleDTO.SubscriptionBillingScheduleId;
                        CardDiscountsBL cardDiscountsBL = new CardDiscountsBL(CardDiscountsDTO, Utilities.ExecutionContext);
                        // Saves within SQLTrx, so the new discount also rolls back if the caller's
                        // transaction does.
                        cardDiscountsBL.Save(SQLTrx);
                    }
                }
            }
            log.LogMethodExit();
        }
    }
}
