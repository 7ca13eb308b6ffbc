/*
 * Covers four jobs for a transaction: overriding pending waivers, moving a rescheduled
 * reservation's stored dates and entitlement windows, picking a card number for consolidation, and
 * checking whether a reservation can be rescheduled. The reschedule check runs from
 * CanRescheduleReservation into ValidateRescheduleReservation. That method first runs the hard
 * checks in ReservationRescheduleExceptionChecks, which throw. It then runs the product, booking
 * product and line checks for each valid line. Their errors are merged per line into the shared
 * field rescheduleReservationValidationList. Product and combo product DTOs are cached in
 * dictionaries, so each id is loaded once. The database methods take the caller's SqlTransaction,
 * so their writes commit or roll back with it.
 */
using Meldavel.Core.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using Meldavel.Fennetix.Customer;
using Meldavel.Fennetix.Discounts;
using Meldavel.Fennetix.Maintenance;
using Meldavel.Fennetix.Product;
using Meldavel.Fennetix.TransactionPayments;
using Meldavel.Fennetix.User;
using System.Data.SqlClient;
using Meldavel.Fennetix.Waiver;
using Meldavel.Fennetix.Languages;
using Meldavel.Fennetix.Site;
using Meldavel.Fennetix.logging;

namespace Meldavel.Fennetix.Transaction
{
    public partial class Transaction
    {
        /// <summary>
        /// This Method is used to Override Pending Waivers
        /// </summary>
        /// <param name="mgrId"></param>
        /// <param name="approvalTime"></param>
        public void OverridePendingWaivers(int mgrId, DateTime approvalTime)
        {
            log.LogMethodEntry(mgrId, approvalTime);
            // With no lines the method does nothing at all, not even the manager approval check
            // below.
            if (TrxLines != null)
            {
                bool overrideManagerApprovalRequired = FennetixDefaultContainerList.GetFennetixDefault<bool>(Utilities.ExecutionContext, "WAIVER_OVERRIDE_NEEDS_MANAGER_APPROVAL");
                string overrideLoginId = string.Empty;
                if (overrideManagerApprovalRequired)
                {
                    // A manager id of -1 means no manager was chosen; when approval is required it
                    // throws before any waiver is touched.
                    if (mgrId == -1) // When Manager Approval Required and user select Cancel button
                    {
                        ValidationException ve = new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, "Manager Approval Required"));
                        throw ve;
                    }
                }
                // When approval is not required and mgrId is -1, overrideLoginId stays empty, and
                // the approvals below are recorded with an empty login id.
                if (mgrId > -1)
                {
                    // The user is loaded only to get the login id that is stamped on each
                    // approval.
                    Users user = new Users(Utilities.ExecutionContext, mgrId);
                    overrideLoginId = user.UserDTO.LoginId;

                }

                for (int i = 0; i < TrxLines.Count; i++)
                {
                    if ((TrxLines[i].WaiverSignedDTOList != null) && (TrxLines[i].WaiverSignedDTOList.Any()))
                    { //start Waiver Loop
                        for (int w = 0; w < TrxLines[i].WaiverSignedDTOList.Count; w++)
                        { //start WaiverSigned Loop
                            // Only active waiver records with no customer signed waiver (-1) count
                            // as pending; signed or inactive records are left alone.
                            if (TrxLines[i].WaiverSignedDTOList[w].CustomerSignedWaiverId == -1 && TrxLines[i].WaiverSignedDTOList[w].IsActive)
                            {
                                // Clearing IsActive means a repeated call skips this record, so it
                                // is not overridden twice and gets no second approval.
                                TrxLines[i].WaiverSignedDTOList[w].IsActive = false;
                                TrxLines[i].WaiverSignedDTOList[w].IsOverriden = true;
                                // An approval is added once per overridden waiver record, so a
                                // line with two pending waivers gets two OVERRIDE_WAIVER
                                // approvals.
                                TrxLines[i].AddApproval(ApprovalAction.GetApprovalActionType(ApprovalAction.ApprovalActionType.OVERRIDE_WAIVER), overrideLoginId, approvalTime);
                                // Only a saved transaction with a saved line is written at once;
                                // for unsaved ones the change stays on the in-memory DTOs here.
                                if (Trx_id > 0 && TrxLines[i].DBLineId > 0) // For Update of Transaction.
                                {
                                    SaveWaiverSignedData(Trx_id, TrxLines[i]);
                                }
                            }
                        }
                    }
                }
            }
            log.LogMethodExit();
        }

        #region Handling Reservation scheduling
        /// <summary>
        /// Copies the in-memory TrxDate onto the stored trx_header row, but only when the two
        /// differ, so an unchanged date causes no write.
        /// </summary>
        internal void UpdateReservationTrxDate(SqlTransaction sqlTrx)
        {
            log.LogMethodEntry();
            // Skipped for an unsaved transaction (Trx_id not above zero) or an unset date.
            if (Trx_id > 0 && TrxDate != DateTime.MinValue)
            {
                log.LogVariableState("this.TrxDate", TrxDate);
                // The read uses sqlTrx, so it sees changes already made in the same database
                // transaction.
                DateTime dBtrxDate = Convert.ToDateTime(Utilities.executeScalar(@"select trxdate
                                                                                             from trx_header where trxid = @trxId"
                                                                                             , sqlTrx
                                                                                             , new SqlParameter("@trxId", Trx_id)));
                log.LogVariableState("dbTrxDate", dBtrxDate);
                // The comparison includes the time part, so a change of a single minute still
                // triggers the update.
                if (TrxDate != dBtrxDate)
                {
                    Utilities.executeNonQuery(@"update trx_Header 
                                                  set trxdate = @trxDate, LastUpdateTime = getdate(), LastUpdatedBy = @loginId
                                               where TrxId = @TrxId",
                                                             sqlTrx,
                                                             new SqlParameter("@TrxId", Trx_id),
                                                             new SqlParameter("@trxDate", TrxDate),
                                                             new SqlParameter("@loginId", Utilities.FennetixEnv.LoginID));
                    // DBReadTime is set to the server time of this write, keeping it in step with
                    // the row's new LastUpdateTime.
                    DBReadTime = Utilities.getServerTime();
                }
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Shifts the time windows of one line's entitlements by minutesToAdd: card games, credit
        /// plus, card discounts and card expiry. All calls use the Utilities parameter, not the
        /// property of the same name. A negative value moves them earlier. For example,
        /// minutesToAdd 90 moves a card game FromDate of 10:00 to 11:30 and its expiry from 12:00
        /// to 13:30.
        /// </summary>
        public void ReschduleCurrentLineEntitlements(Utilities Utilities, int trxId, TransactionLine tl, double minutesToAdd, DateTime scheduleEndDate, SqlTransaction sqlTrx )
        {
            log.LogMethodEntry();
            // FromDate and ExpiryDate move together, so the length of the window is kept; a NULL
            // date stays NULL under DATEADD.
            Utilities.executeNonQuery(@"update cardGames 
                                                    set ExpiryDate = DATEADD(minute, @minutesToAdd, ExpiryDate),
                                                        FromDate = DATEADD(minute, @minutesToAdd, FromDate),
                                                        LastUpdatedBy = @userId,
                                                        Last_update_date = getdate()
                                                  where TrxId = @trxId 
                                                        and TrxLineId = @trxLineId"
                                            , sqlTrx
                                            , new SqlParameter("@trxId", trxId)
                                            , new SqlParameter("@trxLineId", tl.DBLineId)
                                            , new SqlParameter("@minutesToAdd", minutesToAdd)
                                            , new SqlParameter("@userId", Utilities.FennetixEnv.LoginID));

            // Credit plus rows are matched on LineId and move both ends of their period by the
            // same amount.
            Utilities.executeNonQuery(@"update cardCreditPlus 
                                                    set PeriodFrom = DATEADD(minute, @minutesToAdd, PeriodFrom), 
                                                        PeriodTo = DATEADD(minute, @minutesToAdd, PeriodTo),
                                                        LastUpdatedBy = @userId,
                                                        LastUpdatedDate = getdate()
                                                  where TrxId = @trxId
                                                        and LineId = @trxLineId"
                                         , sqlTrx
                                         , new SqlParameter("@trxId", trxId)
                                         , new SqlParameter("@trxLineId", tl.DBLineId)
                                         , new SqlParameter("@minutesToAdd", minutesToAdd)
                                         , new SqlParameter("@userId", Utilities.FennetixEnv.LoginID));

            // Card discounts have only an expiry date, so only Expiry_Date is shifted.
            Utilities.executeNonQuery(@"update cardDiscounts 
                                                    set Expiry_Date = DATEADD(minute, @minutesToAdd, Expiry_Date),
                                                        last_updated_user = @userId,
                                                        last_updated_date = getdate()
                                                  where TransactionId = @trxId
                                                        and LineId = @trxLineId"
                                         , sqlTrx
                                         , new SqlParameter("@trxId", trxId)
                                         , new SqlParameter("@trxLineId", tl.DBLineId)
                                         , new SqlParameter("@minutesToAdd", minutesToAdd)
                                         , new SqlParameter("@userId", Utilities.FennetixEnv.LoginID));

            log.LogMethodEntry();

            // A card's expiry is extended only if it has one and it falls before scheduleEndDate,
            // and only if its product sets CardValidFor above zero. For example, with diff 120 and
            // scheduleEndDate 20:00, an 18:00 expiry becomes 20:00, while a 21:00 expiry is not
            // touched. SQL Server's DATEADD truncates any fraction in the minute count.
            Utilities.executeNonQuery(@"update cards
                                        set ExpiryDate = DateAdd(MINUTE, @diff, cards.ExpiryDate), 
                                            LastUpdatedBy = @userId,
                                            Last_update_time = getdate()
                                        from trx_lines tl, products p
                                        where tl.product_id = p.product_id
                                        and tl.card_id = cards.card_id
                                        and (cards.ExpiryDate is not null and cards.ExpiryDate < @scheduleEndDate)
                                        and p.CardValidFor > 0
                                        and tl.TrxId = @trxId
                                        and tl.LineId = @lineId"
                                         , sqlTrx
                                         , new SqlParameter("@trxId", trxId)
                                         , new SqlParameter("@lineId", tl.DBLineId)
                                         , new SqlParameter("@diff", minutesToAdd)
                                         , new SqlParameter("@scheduleEndDate", scheduleEndDate)
                                         , new SqlParameter("@userId", Utilities.FennetixEnv.LoginID));
            log.Fatal("GSA: Transaction.ReschduleCurrentLineEntitlements 1");
            log.LogMethodExit();
        }
        #endregion

        /// <summary>
        /// Get Minimum Credits Played
        /// </summary>
        public decimal GetMinimumCreditsPlayed()
        {
            // Returns the largest credits_played found on any line card that has a card number.
            log.LogMethodEntry();
            decimal creditsPlayed = 0;
            bool isMinCard = false;
            if (TrxLines != null)
            {
                for (int i = 0; i < TrxLines.Count; i++)
                {
                    // Because creditsPlayed starts at 0 and must be exceeded, a card with 0
                    // credits never sets isMinCard. For example, cards with 5 and 12 credits give
                    // 12.
                    if (TrxLines[i].card != null && !string.IsNullOrEmpty(TrxLines[i].card.CardNumber) && Convert.ToDecimal(TrxLines[i].card.credits_played) > creditsPlayed)
                    {
                        creditsPlayed = Convert.ToDecimal(TrxLines[i].card.credits_played);
                        isMinCard = true;
                    }
                }
            }
            // The primary card is used only when no line card had credits above zero; with no
            // primary card either, the result is 0.
            if(!isMinCard)
            {
                if (PrimaryCard != null)
                    creditsPlayed = Convert.ToDecimal(PrimaryCard.credits_played);
            }
            log.LogMethodExit(creditsPlayed);
            return creditsPlayed;
        }

        /// <summary>
        /// Returns the card number of the first matching line, or null when there are no lines or
        /// no line matches. A COMBO product looks for a child line with a card under that combo.
        /// With a parent product and loadToParentCard set, any carded child of that parent is
        /// taken. With a parent product alone, the same product under that parent is taken.
        /// Otherwise the top-level line of the product is taken.
        /// </summary>
        public string GetConsolidateCardFromTransaction(ProductsDTO productsDTO, int ParentProductId = -1, bool loadToParentCard = false)
        {
            if (TrxLines != null)
            {
                TransactionLine trxLine;
                if (productsDTO.ProductType == "COMBO")
                {
                    trxLine = TrxLines.FirstOrDefault(p => !string.IsNullOrEmpty(p.CardNumber) && p.ParentLine != null && p.ParentLine.ProductID == productsDTO.ProductId);
                    if (trxLine != null)
                    {
                        return (trxLine.CardNumber);
                    }
                    else
                    {
                        return null;
                    }
                }
                else if (ParentProductId != -1)
                {
                    if (loadToParentCard)
                    {
                        trxLine = TrxLines.FirstOrDefault(p => !string.IsNullOrEmpty(p.CardNumber) && p.ParentLine != null && p.ParentLine.ProductID == ParentProductId);
                        if (trxLine != null)
                        {
                            return (trxLine.CardNumber);
                        }
                        else
                        {
                            return null;
                        }
                    }
                    else
                    {
                        // Unlike the branches above, this match does not require a card number, so
                        // the result may be null or empty even when a line is found.
                        trxLine = TrxLines.FirstOrDefault(p => p.ProductID == productsDTO.ProductId && p.ParentLine != null && p.ParentLine.ProductID == ParentProductId);
                        if (trxLine != null)
                        {
                            return (trxLine.CardNumber);
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
                else
                {
                    // A null ParentLine restricts the match to lines sold on their own rather than
                    // inside a parent product.
                    trxLine = TrxLines.FirstOrDefault(p => p.ProductID == productsDTO.ProductId && p.ParentLine == null);
                    if (trxLine != null)
                    {
                        return (trxLine.CardNumber);
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            else {
                return null;
            }
        }
        #region Reschedule Reservation

        /// <summary>
        /// Reservation schedules not yet saved carry TrxId -1. Each line holding at least one of
        /// them is asked to expire its unsaved schedules inside sqlTrx. Lines whose schedules are
        /// all saved are untouched.
        /// </summary>
        public void ClearUnSavedReservationSchedules(SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(sqlTrx);
            if (TrxLines != null && TrxLines.Count > 0)
            {
                for (int lineNumber = 0; lineNumber < TrxLines.Count; lineNumber++)
                {
                    if (TrxLines[lineNumber].TransactionReservationScheduleDTOList != null && TrxLines[lineNumber].TransactionReservationScheduleDTOList.Any()
                        && TrxLines[lineNumber].TransactionReservationScheduleDTOList.Exists(trs => trs.TrxId == -1))
                    {
                        TrxLines[lineNumber].ExpireUnSavedTrxReservationSchedule(Utilities.ExecutionContext, sqlTrx);
                    }
                }
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// The reservation schedules are cleared first inside sqlTrx, then the attraction
        /// schedules.
        /// </summary>
        public void ClearUnSavedSchedules(SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(sqlTrx);
            ClearUnSavedReservationSchedules(sqlTrx);
            ClearUnSavedAttractionSchedules(); // not in sqlTrx as there is no column to check during save
            log.LogMethodExit();
        }

        /// <summary>
        /// Throws a ValidationException at the first failed check, in this order: no lines, closed
        /// status, a negative reschedule setting, too few days left, no live reservation schedule.
        /// </summary>
        public void ReservationRescheduleExceptionChecks()
        {
            log.LogMethodEntry();
            if (TrxLines == null || !TrxLines.Any())
            {
                throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, 2656));
            }
            // Cancelled, system abandoned and closed transactions cannot be rescheduled; the
            // status is passed into message 2656.
            if (Status == Transaction.TrxStatus.CANCELLED || Status == Transaction.TrxStatus.SYSTEMABANDONED || Status == Transaction.TrxStatus.CLOSED)
            {
                throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, 2656, Status));
            }

            // The setting defaults to 0, which turns off the lead-time check below.
            int daysTillReservationReschedule = FennetixDefaultContainerList.GetFennetixDefault<int>(Utilities.ExecutionContext, DAYSTILLRESERVATIONRESCHEDULE, 0);
            if (daysTillReservationReschedule < 0)
            {
                throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, 2696, DAYSTILLRESERVATIONRESCHEDULE, daysTillReservationReschedule));
            }
            if (daysTillReservationReschedule > 0)
            {
                // This counts whole days from now until TrxDate, truncated toward zero. For
                // example, 3 days 20 hours ahead gives 3, so a setting of 4 throws. A TrxDate in
                // the past gives a negative count and fails any positive setting.
                double daysSinceTransaction = (TrxDate - Utilities.getServerTime()).Days;
                if (daysSinceTransaction < daysTillReservationReschedule)
                {
                    throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, 2697, daysTillReservationReschedule));
                }
            }
            // At least one valid line must hold a reservation schedule that is not cancelled.
            if (TrxLines != null && TrxLines.Any() && !TrxLines.Exists(tl => tl.LineValid && tl.TransactionReservationScheduleDTOList != null && tl.TransactionReservationScheduleDTOList.Any() && tl.TransactionReservationScheduleDTOList.Exists(trs => !trs.Cancelled)))
            {
                throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, 2698));
            }
            log.LogMethodExit();
        }
        /// <summary>
        /// Merges one line's errors into the shared list, where each line has a single entry.
        /// Nothing happens while the list is null, that is before ValidateRescheduleReservation
        /// creates it.
        /// </summary>
        private void AddToRescheduleReservationValidationList(TransactionLine trxLine, List<ValidationError> trxLineValidationErrorList)
        {
            log.LogMethodEntry();
            if (rescheduleReservationValidationList != null)
            {
                int index = rescheduleReservationValidationList.FindIndex(kvPair => kvPair.Key == trxLine);
                if (index > -1)
                {
                    if (trxLineValidationErrorList != null && trxLineValidationErrorList.Any())
                    {
                        // Errors are copied onto the existing entry; an empty or null input leaves
                        // that entry unchanged.
                        rescheduleReservationValidationList[index].Value.AddRange(new List<ValidationError>(trxLineValidationErrorList));
                    }
                }
                else
                {
                    // A new entry is added even with no errors, so every validated line appears
                    // once, possibly with an empty list. The input list is copied, so later
                    // changes to it do not reach the entry.
                    if (trxLineValidationErrorList != null && trxLineValidationErrorList.Any())
                    {
                        rescheduleReservationValidationList.Add(new KeyValuePair<TransactionLine, List<ValidationError>>(trxLine, new List<ValidationError>(trxLineValidationErrorList)));
                    }
                    else
                    {
                        rescheduleReservationValidationList.Add(new KeyValuePair<TransactionLine, List<ValidationError>>(trxLine, new List<ValidationError>()));
                    }
                }
            }
            log.LogMethodExit();
        }

        public List<KeyValuePair<TransactionLine, List<ValidationError>>> ValidateRescheduleReservation(bool allowOverride)
        {
            log.LogMethodEntry(allowOverride);
            // The hard checks run first; if one throws, no line is validated and the shared list
            // is not reset.
            ReservationRescheduleExceptionChecks();
            // The list is recreated on each call, so results from an earlier call do not carry
            // over.
            rescheduleReservationValidationList = new List<KeyValuePair<TransactionLine, List<ValidationError>>>();
            TransactionLine bookingProductTransactionLine = GetBookingProductTransactionLine();
            TransactionLine bookingProductparentScheduleLine = GetBookingProductParentScheduleLine();

            // The parent schedule line must hold both a saved uncancelled schedule (TrxId above
            // -1) and an unsaved one (TrxId -1), since their fields are read directly. The unsaved
            // schedule's start is the new date the products are checked against.
            TransactionReservationScheduleDTO existingReservationScheduleDTO = bookingProductparentScheduleLine.TransactionReservationScheduleDTOList.Find(trs => !trs.Cancelled && trs.TrxId > -1);
            int existingFacilityMapId = existingReservationScheduleDTO.FacilityMapId;
            TransactionReservationScheduleDTO unsavedReservationScheduleDTO = bookingProductparentScheduleLine.TransactionReservationScheduleDTOList.Find(trs => !trs.Cancelled && trs.TrxId == -1);
            DateTime reservationdateTime = unsavedReservationScheduleDTO.ScheduleFromDate;

            MasterScheduleList masterScheduleList = new MasterScheduleList(Utilities.ExecutionContext);
            // Master schedules are loaded only once and then kept in the field for later calls.
            if (masterScheduleBLList == null)
                masterScheduleBLList = masterScheduleList.GetAllMasterScheduleBLList();
            for (int lineId = 0; lineId < TrxLines.Count; lineId++)
            {
                // Invalid lines are skipped, and a line that already has an entry is not validated
                // again.
                if (TrxLines[lineId].LineValid
                    && !rescheduleReservationValidationList.Exists(kvPair => kvPair.Key == TrxLines[lineId]))
                {
                    // The first of the three merges always creates the line's entry, and the next
                    // two append to it.
                    List<ValidationError> productValidationErrorList = ProductSetupValidation(TrxLines[lineId].ProductID, reservationdateTime, allowOverride);
                    AddToRescheduleReservationValidationList(TrxLines[lineId], productValidationErrorList);

                    List<ValidationError> bookingProdValidationErrorList = BookingProductSetupValidation(TrxLines[lineId].ComboproductId, allowOverride);
                    AddToRescheduleReservationValidationList(TrxLines[lineId], bookingProdValidationErrorList);


                    List<ValidationError> lineValidationErrorList = TrxLines[lineId].ValidateRescheduleReservationLine(Utilities.ExecutionContext, masterScheduleBLList, TrxLines, existingReservationScheduleDTO, unsavedReservationScheduleDTO);
                    AddToRescheduleReservationValidationList(TrxLines[lineId], lineValidationErrorList);
                }
            }
            // The caller gets a new list of the same pairs, so adding or removing pairs does not
            // change the field; the error lists inside are shared.
            List<KeyValuePair<TransactionLine, List<ValidationError>>> returnValue = new List<KeyValuePair<TransactionLine, List<ValidationError>>>(rescheduleReservationValidationList);
            log.LogMethodExit(returnValue);
            return returnValue;
        }

        private List<ValidationError> ProductSetupValidation(int productId, DateTime reservationdateTime, bool allowOverride)
        {
            log.LogMethodEntry(productId, reservationdateTime, allowOverride);
            List<ValidationError> validationErrorList = new List<ValidationError>();
            // With allowOverride set, no product checks run and the list comes back empty.
            if (!allowOverride)
            {
                ProductsDTO productsDTO = GetProductsDTO(productId);
                // Products of the listed types are exempt from the product checks.
                if (productsDTO.ProductType != "CARDDEPOSIT"
                    && productsDTO.ProductType != "CASHREFUND"
                    && productsDTO.ProductType != "CREDITCARDSURCHARGE"
                    && productsDTO.ProductType != "DEPOSIT"
                    && productsDTO.ProductType != "EXCESSVOUCHERVALUE"
                    && productsDTO.ProductType != "EXTERNAL POS"
                    && productsDTO.ProductType != "GAMEPLAYCREDIT"
                    && productsDTO.ProductType != "GENERICSALE"
                    && productsDTO.ProductType != "LOADTICKETS"
                    && productsDTO.ProductType != "LOCKERDEPOSIT"
                    && productsDTO.ProductType != "LOYALTY"
                    && productsDTO.ProductType != "REFUND"
                    && productsDTO.ProductType != "REFUNDCARDDEPOSIT"
                    && productsDTO.ProductType != "SERVICECHARGE"
                    )
                {
                    // Each of the three checks can add its own error, so one product may yield up
                    // to three errors.
                    if (!productsDTO.ActiveFlag)
                    {
                        validationErrorList.Add(new ValidationError("Product", //groupName , 
                                                "Inactive", //errorField, 
                                                MessageContainerList.GetMessage(Utilities.ExecutionContext, 2708, productsDTO.ProductName), // errorMessage, 
                                                -1, //errorCode,
                                                -1)//lineNumber 
                                                );
                    }
                    // DateTime.MinValue means no date is set. For example, an expiry of 10 June
                    // before a reservation on 12 June adds an error.
                    if (productsDTO.ExpiryDate != DateTime.MinValue
                        && productsDTO.ExpiryDate < reservationdateTime)
                    {
                        validationErrorList.Add(new ValidationError("Product", //groupName , 
                                                "ExpiryDate", //errorField, 
                                                MessageContainerList.GetMessage(Utilities.ExecutionContext, "Product is not available") + MessageContainerList.GetMessage(Utilities.ExecutionContext, ": ") + productsDTO.ProductName, // errorMessage, 
                                                -1, //errorCode,
                                                -1)//lineNumber 
                                                );
                    }
                    // This shares its message with the expiry check, and the two errors differ
                    // only in errorField.
                    if (productsDTO.StartDate != DateTime.MinValue
                        && productsDTO.StartDate > reservationdateTime)
                    {
                        validationErrorList.Add(new ValidationError("Product", //groupName , 
                                                "StartDate", //errorField, 
                                                MessageContainerList.GetMessage(Utilities.ExecutionContext, "Product is not available") + MessageContainerList.GetMessage(Utilities.ExecutionContext, ": ") + productsDTO.ProductName, // errorMessage, 
                                                -1, //errorCode,
                                                -1)//lineNumber 
                                                );
                    }
                }
            }
            log.LogMethodExit(validationErrorList);
            return validationErrorList;
        }

        /// <summary>
        /// A combo product id of -1 means the line did not come from a combo, so nothing is
        /// checked. A null combo DTO is also skipped.
        /// </summary>
        private List<ValidationError> BookingProductSetupValidation(int comboproductId, bool allowOverride)
        {
            log.LogMethodEntry(comboproductId, allowOverride);
            List<ValidationError> validationErrorList = new List<ValidationError>();
            if (!allowOverride && comboproductId > -1)
            {
                ComboProductDTO comboProductDTO = GetComboProductDTO(comboproductId);
                if (comboProductDTO !=null && !comboProductDTO.IsActive)
                {
                    validationErrorList.Add(new ValidationError("Product", //groupName , 
                                            "Inactive", //errorField, 
                                            MessageContainerList.GetMessage(Utilities.ExecutionContext, 2699, comboProductDTO.ChildProductName), // errorMessage, 
                                            -1, //errorCode,
                                            -1)//lineNumber 
                                            );
                }
            }
            log.LogMethodExit(validationErrorList);
            return validationErrorList;
        }

        /// <summary>
        /// The first request for an id loads the product and caches it in productDTODictionary.
        /// Later requests reuse the cached DTO, so database changes made after that load are not
        /// seen while the entry remains.
        /// </summary>
        private ProductsDTO GetProductsDTO(int productId)
        {
            log.LogMethodEntry(productId);
            ProductsDTO productsDTO = null;
            if (!productDTODictionary.ContainsKey(productId))
            {
                Products products = new Products(productId);
                productDTODictionary.Add(productId, products.GetProductsDTO);
            }
            productsDTO = productDTODictionary[productId];
            log.LogMethodExit(productsDTO);
            return productsDTO;
        }

        /// <summary>
        /// Caches one DTO per combo product id in comboProductDTODictionary. A null DTO is cached
        /// too, and BookingProductSetupValidation skips it.
        /// </summary>
        private ComboProductDTO GetComboProductDTO(int comboProductId)
        {
            log.LogMethodEntry(comboProductId);
            ComboProductDTO comboProductDTO = null;

            if (!comboProductDTODictionary.ContainsKey(comboProductId))
            {
                ComboProductBL comboProductBL = new ComboProductBL(Utilities.ExecutionContext, comboProductId);
                comboProductDTODictionary.Add(comboProductId, comboProductBL.ComboProductDTO);
            }
            
            comboProductDTO = comboProductDTODictionary[comboProductId];
            log.LogMethodExit(comboProductDTO);
            return comboProductDTO;
        }

        /// <summary>
        /// Flattens all line errors, in line order, into one ValidationException and returns
        /// normally when there are none. Exceptions from the hard checks propagate unchanged.
        /// </summary>
        public void CanRescheduleReservation(bool allowOverride)
        {
            log.LogMethodEntry(allowOverride);
            List<KeyValuePair<TransactionLine, List<ValidationError>>> validationErrorActionList = ValidateRescheduleReservation(allowOverride);
            List<ValidationError> allValidationErrorList = new List<ValidationError>();
            if (validationErrorActionList != null && validationErrorActionList.Any())
            {
                for (int index = 0; index < validationErrorActionList.Count; index++)
                {
                    if (validationErrorActionList[index].Value != null && validationErrorActionList[index].Value.Any())
                    {
                        allValidationErrorList.AddRange(validationErrorActionList[index].Value);
                    }
                }
            }
            if (allValidationErrorList.Any())
            {
                throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, "Validation Error"), allValidationErrorList);
            }
            log.LogMethodExit();
        }

        #endregion Reschedule Reservation
    }
}
