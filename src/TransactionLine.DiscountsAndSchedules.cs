/*
 * Tracks the discounts applied to one transaction line, and manages that line's reservation
 * schedules when they expire, are saved or are moved to a new time. On the discount side,
 * GetDiscountAmount sums the recorded discount amounts. GetDiscountableAmount subtracts that sum
 * from LineAmount. CanBeDiscounted and ApplyDiscountAmount use the remainder to decide whether a
 * discount is allowed and to cap how much is recorded. The fraction-adjust pair only ever touches
 * the most recently added discount record. On the schedule side, ValidateRescheduleReservationLine
 * sends RENTAL and ATTRACTION lines to their own validators. Each validator shifts the line's slot
 * by the same offsets it had from the old booking, then checks eligible schedules and remaining
 * capacity.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Meldavel.Fennetix.Product;
using System.Data;
using System.Linq;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Discounts;
using Meldavel.Fennetix.Languages;
using Meldavel.Fennetix.Transaction.KDS;

#region Other class
namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Class to handle Transaction, its methods and non persistent data.
    /// </summary>
    public partial class Transaction
    {
        public partial class TransactionLine
        {
            /// <summary>
            /// Plain accessor over the kDSOrderLineDTOList backing field with no null handling, so
            /// assigning null stores null and the getter then returns null.
            /// </summary>
            public List<KDSOrderLineDTO> KDSOrderLineDTOList
            {
                get
                {
                    return kDSOrderLineDTOList;
                }

                set
                {
                    kDSOrderLineDTOList = value;
                }
            }

            // For combo solution - final product Id
            public int ComboproductId
            {
                // Returns the comboproductId backing field unchanged; the setter below stores any
                // value without validation.
                get
                {
                    return comboproductId;
                }

                set
                {
                    comboproductId = value;
                }
            }
            /// <summary>
            /// Check if any discounts has already been applied to the line.
            /// </summary>
            /// <returns></returns>
            public decimal GetDiscountAmount()
            {
                log.LogMethodEntry();
                // Adds up every record's DiscountAmount, skipping records whose amount is null; a
                // null or empty list gives 0. Example: records of 2.50, null and 1.00 give 3.50.
                // GetDiscountableAmount builds on this total.
                decimal discountAmount = 0;
                if (TransactionDiscountsDTOList != null)
                {
                    foreach (TransactionDiscountsDTO transactionDiscountsDTO in TransactionDiscountsDTOList)
                    {
                        if (transactionDiscountsDTO.DiscountAmount != null)
                        {
                            discountAmount += transactionDiscountsDTO.DiscountAmount.Value;
                        }
                    }
                }
                log.LogMethodExit(discountAmount);
                return discountAmount;
            }
            /// <summary>
            /// Are discounts applicable to the line
            /// </summary>
            /// <param name="executionContext">execution context</param>
            /// <param name="discountContainerDTO">discount container</param>
            /// <returns></returns>
            public bool CanBeDiscounted(ExecutionContext executionContext, DiscountContainerDTO discountContainerDTO)
            {
                log.LogMethodEntry(discountContainerDTO);
                // Each id in DiscountQualifierList is resolved to its discount container, reusing
                // the candidate itself when the ids match so no lookup is needed. An id whose
                // container lookup returns null is skipped. Otherwise the line is refused unless
                // both that discount and the candidate allow multiple application.
                if (DiscountQualifierList.Any())
                {
                    foreach (int discountId in DiscountQualifierList)
                    {
                        DiscountContainerDTO currentDiscount = (discountId == discountContainerDTO.DiscountId ? discountContainerDTO : DiscountContainerList.GetDiscountContainerDTOOrDefault(executionContext, discountId));
                        if (currentDiscount != null
                            && (!currentDiscount.AllowMultipleApplication || !discountContainerDTO.AllowMultipleApplication))
                        {
                            string message = "Line is used as a criteria for another discount " + discountId;
                            log.LogMethodExit(false, message);
                            return false;
                        }
                    }
                }
                // A line with a zero or negative amount can never take a discount; this is checked
                // before the container lookups below.
                if (LineAmount <= 0)
                {
                    log.LogMethodExit(false, "Line amount is less than or equal to 0. " + LineAmount);
                    return false;
                }

                // The candidate discount must name this product either as a criteria product or as
                // a discounted product; a product that is neither is refused.
                if (!DiscountContainerList.IsCriteria(executionContext, discountContainerDTO.DiscountId, ProductID) &&
                    !DiscountContainerList.IsDiscounted(executionContext, discountContainerDTO.DiscountId, ProductID))
                {
                    log.LogMethodExit(false, "Line is neither a criteria nor a discounted product.");
                    return false;
                }

                // These checks run only when discounts are already on the line. Example:
                // LineAmount 10 with 10 already discounted leaves 0 discountable, so the line is
                // refused. Otherwise every applied discount must allow multiple application
                // together with the candidate.
                if (TransactionDiscountsDTOList != null && TransactionDiscountsDTOList.Any())
                {
                    decimal discountableAmount = GetDiscountableAmount();
                    if (discountableAmount <= 0)
                    {
                        log.LogMethodExit(false, "Line is fully discounted. Line amount : " + LineAmount + " discountable amount: " + discountableAmount);
                        return false;
                    }
                    foreach (TransactionDiscountsDTO transactionDiscountsDTO in TransactionDiscountsDTOList)
                    {
                        DiscountContainerDTO currentDiscount = (transactionDiscountsDTO.DiscountId == discountContainerDTO.DiscountId ? discountContainerDTO : DiscountContainerList.GetDiscountContainerDTOOrDefault(executionContext, transactionDiscountsDTO.DiscountId));
                        if (currentDiscount != null
                            && (!currentDiscount.AllowMultipleApplication || !discountContainerDTO.AllowMultipleApplication))
                        {
                            string message = String.Format("Line is already discounted with discount {0} ({1}).", currentDiscount.DiscountName, currentDiscount.DiscountId);
                            log.LogMethodExit(false, message);
                            return false;
                        }
                    }
                }
                log.LogMethodExit(true);
                return true;
            }

            /// <summary>
            /// Get discountable amount
            /// </summary>
            /// <returns></returns>
            public decimal GetDiscountableAmount()
            {
                log.LogMethodEntry();
                // The result is never negative. Example: LineAmount 10 with 3.50 applied gives
                // 6.50. With 12 applied, 10 - 12 = -2, which is clamped to 0. A non-positive
                // LineAmount returns 0 before the discounts are summed at all.
                if (LineAmount <= 0)
                {
                    log.LogMethodExit(0, "Line amount is " + LineAmount + " which is <= 0");
                    return 0;
                }
                decimal discountableAmount = (decimal)LineAmount - GetDiscountAmount();
                if (discountableAmount <= 0)
                {
                    log.LogMethodExit(0, "Discountable amount is " + discountableAmount + " which is <= 0");
                    return 0;
                }
                log.LogMethodExit(discountableAmount);
                return discountableAmount;
            }

            /// <summary>
            /// Applies discount to the line
            /// </summary>
            /// <param name="discountId">discount id</param>
            /// <param name="discountAmount">discount amount</param>
            /// <param name="remarks">remarks</param>
            /// <param name="approvedBy">approved user</param>
            /// <param name="discountApplicability">discount applicability like wholeline or amount split</param>
            public void ApplyDiscountAmount(int discountId, decimal discountAmount, string remarks, int approvedBy, DiscountApplicability discountApplicability)
            {
                log.LogMethodEntry(discountAmount, remarks, approvedBy, discountApplicability);
                // The requested amount is capped at what is still discountable. Example: 6.50
                // discountable and 8 requested records 6.50. A request of 0 or less returns
                // without adding any record.
                decimal discountableAmount = GetDiscountableAmount();
                if (discountableAmount == 0)
                {
                    log.LogMethodExit(null, "Unable to apply discount to line as discountable amount is 0.");
                    return;
                }
                decimal currentDiscountAmount = discountAmount;
                if (discountAmount > discountableAmount)
                {
                    currentDiscountAmount = discountableAmount;
                }
                if (currentDiscountAmount <= 0)
                {
                    log.LogMethodExit("Unable to apply discount final discount amount is 0");
                    return;
                }
                
                TransactionDiscountsDTO transactionDiscountsDTO = new TransactionDiscountsDTO
                {
                    DiscountId = discountId,
                    Remarks = remarks,
                    ApprovedBy = approvedBy,
                    Applicability = discountApplicability,
                    DiscountAmount = currentDiscountAmount,
                    DiscountPercentage = currentDiscountAmount / (decimal)LineAmount * 100
                };
                // The new record is passed to AddTransactionDiscountsDTO; nothing is recorded on
                // the early returns above.
                AddTransactionDiscountsDTO(transactionDiscountsDTO);
                log.LogMethodExit();
            }

            /// <summary>
            /// lReturns if fraction amount can be applied to the transaction 
            /// </summary>
            /// <param name="discountId">discount id</param>
            /// <returns></returns>
            public bool CanAdjustFractionDiscountAmount(int discountId)
            {
                log.LogMethodEntry(discountId);
                // Fraction adjustment is allowed only on the most recently added record, only when
                // it belongs to the given discount, and only while the line still has a positive
                // discountable amount. Example: records for discounts 4 then 7 allow adjustment
                // for 7 but not for 4.
                if (TransactionDiscountsDTOList == null || TransactionDiscountsDTOList.Count == 0)
                {
                    log.LogMethodExit(false, "No discount is applied to the line");
                    return false;
                }
                TransactionDiscountsDTO transactionDiscountsDTO = TransactionDiscountsDTOList[TransactionDiscountsDTOList.Count - 1];
                if (transactionDiscountsDTO.DiscountId != discountId)
                {
                    log.LogMethodExit(false, "Last applied discount is different " + transactionDiscountsDTO.DiscountId);
                    return false;
                }
                bool isDiscountableAmountAvailable = GetDiscountableAmount() > 0;
                log.LogMethodExit(isDiscountableAmountAvailable);
                return isDiscountableAmountAvailable;
            }

            /// <summary>
            /// Adjust fraction discount amount
            /// </summary>
            /// <param name="discountId">discount id</param>
            /// <param name="discountAmount">discount amount</param>
            public void AdjustFractionDiscountAmount(int discountId, decimal discountAmount)
            {
                log.LogMethodEntry(discountId, discountAmount);
                // Takes the last record without checking the list, so callers are expected to
                // confirm with CanAdjustFractionDiscountAmount first. A null or empty list here
                // would fail on the index.
                TransactionDiscountsDTO transactionDiscountsDTO = TransactionDiscountsDTOList[TransactionDiscountsDTOList.Count - 1];
                // The amount is added as given and the percentage is recomputed from the new
                // total. Example: 6.50 + 0.01 on a line of 10 gives 6.51 and 65.1 percent.
                transactionDiscountsDTO.DiscountAmount += discountAmount;
                transactionDiscountsDTO.DiscountPercentage = transactionDiscountsDTO.DiscountAmount / (decimal)(LineAmount) * 100;
                log.LogMethodExit();

            }

            /// <summary>
            /// Returns the number of times a discount is applied to a line
            /// </summary>
            /// <param name="discountId">discount id</param>
            /// <returns></returns>
            public int GetDiscountApplicationCount(int discountId)
            {
                log.LogMethodEntry(discountId);
                int discountApplicationCount = 0;
                // Reads the backing field directly and counts records with a matching DiscountId.
                // A null list counts as 0, and a discount applied twice counts 2.
                if (transactionDiscountsDTOList != null)
                {
                    discountApplicationCount = transactionDiscountsDTOList.Count(x => x.DiscountId == discountId);
                }
                log.LogMethodExit(discountApplicationCount);
                return discountApplicationCount;
            }

            /// <summary>
            /// Expire transaction Reservation Schedule.
            /// </summary>
            public void ExpireTrxReservationSchedule(ExecutionContext executionContext, SqlTransaction sqlTrx)
            {
                log.LogMethodEntry(sqlTrx);
                // Every non-cancelled schedule is expired, whether it is saved or unsaved, each
                // through its own TransactionReservationScheduleBL inside the caller's
                // SqlTransaction. Unlike ExpireUnSavedTrxReservationSchedule, the expired entries
                // stay in the line's list.
                if (transactionReservationScheduleDTOList != null && transactionReservationScheduleDTOList.Any())
                {
                    List<TransactionReservationScheduleDTO> transactionReservationScheduleDTOListToBeExpired = transactionReservationScheduleDTOList.Where(trs => trs.Cancelled == false).ToList();
                    if (transactionReservationScheduleDTOListToBeExpired != null && transactionReservationScheduleDTOListToBeExpired.Any())
                    {
                        for (int i = 0; i < transactionReservationScheduleDTOListToBeExpired.Count; i++)
                        {
                            int itemIndex = transactionReservationScheduleDTOList.IndexOf(transactionReservationScheduleDTOListToBeExpired[i]);
                            TransactionReservationScheduleDTO transactionReservationScheduleDTO = transactionReservationScheduleDTOListToBeExpired[i];
                            TransactionReservationScheduleBL transactionReservationScheduleBL = new TransactionReservationScheduleBL(executionContext, transactionReservationScheduleDTO);
                            transactionReservationScheduleBL.ExpireSchedule(sqlTrx);
                        }
                    }
                }
                log.LogMethodExit();
            }

            /// <summary>
            /// Expires only non-cancelled schedules whose TrxId is -1, then removes each one from
            /// the line's list.
            /// </summary>
            public void ExpireUnSavedTrxReservationSchedule(ExecutionContext executionContext, SqlTransaction sqlTrx)
            {
                log.LogMethodEntry(sqlTrx);
                if (transactionReservationScheduleDTOList != null && transactionReservationScheduleDTOList.Any())
                {
                    // The loop walks this filtered copy, so removing entries from
                    // transactionReservationScheduleDTOList inside it does not shift the items
                    // still to be visited.
                    List<TransactionReservationScheduleDTO> transactionReservationScheduleDTOListToBeExpired = transactionReservationScheduleDTOList.Where(trs => trs.Cancelled == false && trs.TrxId == -1).ToList();
                    if (transactionReservationScheduleDTOListToBeExpired != null && transactionReservationScheduleDTOListToBeExpired.Any())
                    {
                        for (int i = 0; i < transactionReservationScheduleDTOListToBeExpired.Count; i++)
                        {
                            // The index is looked up in the original list just before the entry is
                            // removed, so it stays correct even after earlier removals have moved
                            // later entries down.
                            int itemIndex = transactionReservationScheduleDTOList.IndexOf(transactionReservationScheduleDTOListToBeExpired[i]);
                            TransactionReservationScheduleDTO transactionReservationScheduleDTO = transactionReservationScheduleDTOListToBeExpired[i];
                            TransactionReservationScheduleBL transactionReservationScheduleBL = new TransactionReservationScheduleBL(executionContext, transactionReservationScheduleDTO);
                            transactionReservationScheduleBL.ExpireSchedule(sqlTrx);
                            transactionReservationScheduleDTOList.RemoveAt(itemIndex);
                        }
                    }
                }
                log.LogMethodExit();
            }

            /// <summary>
            /// Save TransactionReservationSchedule
            /// </summary>
            /// <param name="trxId"></param>
            /// <param name="sqlTrx"></param>
            /// <param name="executionContext"></param>
            internal void SaveTransactionReservationSchedule(ExecutionContext executionContext, int trxId, SqlTransaction sqlTrx)
            {
                log.LogMethodEntry(trxId, sqlTrx);
                // Every schedule is stamped with the given trxId and this line's DBLineId before
                // saving, so persisted rows point at the right transaction and line. The
                // assignments only happen when a value differs.
                for (int i = 0; i < TransactionReservationScheduleDTOList.Count; i++)
                {
                    if (TransactionReservationScheduleDTOList[i].TrxId != trxId)
                    {
                        TransactionReservationScheduleDTOList[i].TrxId = trxId;
                    }
                    if (TransactionReservationScheduleDTOList[i].LineId != DBLineId)
                    {
                        TransactionReservationScheduleDTOList[i].LineId = DBLineId;
                    }
                    // Only schedules flagged as changed, or new ones with TrxReservationScheduleId
                    // -1, are saved; all others are left untouched.
                    if (TransactionReservationScheduleDTOList[i].IsChanged || TransactionReservationScheduleDTOList[i].TrxReservationScheduleId == -1)
                    {
                        TransactionReservationScheduleBL transactionReservationScheduleBL = new TransactionReservationScheduleBL(executionContext, TransactionReservationScheduleDTOList[i]);
                        transactionReservationScheduleBL.Save(sqlTrx);
                    }
                }
                log.LogMethodExit();
            }

            /// <summary>
            /// Validate Transaction line for reschedule.
            /// </summary>
            /// <param name="executionContext">executionContext</param>
            /// <param name="masterScheduleBLList">MasterScheduleBL list</param>
            /// <param name="trxLineList">List of Transaction Lines</param>
            /// <param name="oldTRSDTO">oldTRSDTO</param>
            /// <param name="newTRSDTO">newTRSDTO</param>
            /// <returns>Returns List of validation error</returns>
            internal List<ValidationError> ValidateRescheduleReservationLine(ExecutionContext executionContext, List<MasterScheduleBL> masterScheduleBLList, List<TransactionLine> trxLineList,
                                                            TransactionReservationScheduleDTO oldTRSDTO, TransactionReservationScheduleDTO newTRSDTO)
            {
                log.LogMethodEntry(executionContext, masterScheduleBLList, trxLineList, oldTRSDTO, newTRSDTO);
                List<ValidationError> validationErrorList = new List<ValidationError>();
                // Only valid lines are checked. RENTAL lines get the additional-time-slot check
                // and ATTRACTION lines get the attraction schedule check. Every other line returns
                // an empty, non-null list.
                if (LineValid && ProductTypeCode == "RENTAL")
                {
                    //Check for the lines where additional time slot is added in POS while updating booking.
                    List<ValidationError> additionalTimeSlotErrorList = AdditionalTimeSlotValidation(executionContext, masterScheduleBLList, trxLineList, oldTRSDTO, newTRSDTO);
                    if (additionalTimeSlotErrorList != null && additionalTimeSlotErrorList.Any())
                    {
                        validationErrorList.AddRange(additionalTimeSlotErrorList);
                    }
                }
                else if (LineValid && ProductTypeCode == "ATTRACTION")
                {
                    //Check for existing attraction bookings it shouldn't be 0 slots or overbooked.
                    List<ValidationError> attractionScheduleErrorList = AttractionProductScheduleValidation(executionContext, masterScheduleBLList, trxLineList, oldTRSDTO, newTRSDTO);
                    if (attractionScheduleErrorList != null && attractionScheduleErrorList.Any())
                    {
                        validationErrorList.AddRange(attractionScheduleErrorList);
                    }
                }
                log.LogMethodExit(validationErrorList);
                return validationErrorList;
            }

            /// <summary>
            /// Validates Additional Time Slot Schedule Line and is valid schedule
            /// </summary>
            /// <param name="executionContext">executionContext</param>
            /// <param name="masterScheduleBLList">masterScheduleBLList</param>
            /// <param name="trxLineList">trxLineList</param>
            /// <param name="oldBookingProductTRSDTO">booking product TRSDTO</param>
            /// <param name="newBookingProductTRSDTO">booking product TRSDTO</param>
            /// <returns>Returns List of validation error</returns>
            private List<ValidationError> AdditionalTimeSlotValidation(ExecutionContext executionContext, List<MasterScheduleBL> masterScheduleBLList, List<TransactionLine> trxLineList,
                                                            TransactionReservationScheduleDTO oldBookingProductTRSDTO, TransactionReservationScheduleDTO newBookingProductTRSDTO)
            {
                log.LogMethodEntry(executionContext, masterScheduleBLList, trxLineList, oldBookingProductTRSDTO, newBookingProductTRSDTO);
                List<ValidationError> validationErrorList = new List<ValidationError>();
                // Lines that are not additional time slots return an empty list without any of the
                // checks below.
                if (IsAdditionalTimeSlotScheduleLineForReservation(trxLineList))
                {
                    // The line's saved schedule is the first non-cancelled one with a TrxId above
                    // -1; a line without one throws below instead of returning errors.
                    TransactionReservationScheduleDTO newTransactionReservationScheduleDTO = this.TransactionReservationScheduleDTOList.Find(trs => trs.Cancelled == false && trs.TrxId > -1);
                    if (newTransactionReservationScheduleDTO != null)
                    {
                        //Calculate time gap duration to have same distance from reservation hours.
                        TimeSpan fromTimeSpan = newTransactionReservationScheduleDTO.ScheduleFromDate - oldBookingProductTRSDTO.ScheduleFromDate;
                        // The slot keeps its offsets from the booking. Example: old booking
                        // 18:00-20:00 with this slot at 20:00-21:00 gives offsets of +2h and +1h.
                        // A new booking of 15:00-17:00 then moves the slot to 17:00-18:00.
                        TimeSpan toTimeSpan = newTransactionReservationScheduleDTO.ScheduleToDate - oldBookingProductTRSDTO.ScheduleToDate;
                        DateTime newSlotFromTime = newBookingProductTRSDTO.ScheduleFromDate.Add(fromTimeSpan);
                        DateTime newSlotToTime = newBookingProductTRSDTO.ScheduleToDate.Add(toTimeSpan);
                        log.LogVariableState("fromTimeSpan", fromTimeSpan);
                        log.LogVariableState("toTimeSpan", toTimeSpan);
                        log.LogVariableState("newSlotFromTime", newSlotFromTime);
                        log.LogVariableState("newSlotToTime", newSlotToTime);

                        // Availability is checked only when there is no unsaved schedule, or when
                        // the unsaved one's ExpiryDate is before the server time. An unexpired
                        // unsaved schedule skips the check and leaves the list empty.
                        TransactionReservationScheduleDTO unSavedTransactionReservationScheduleDTO = this.TransactionReservationScheduleDTOList.Find(trs => trs.Cancelled == false && trs.TrxId == -1);
                        LookupValuesList lookupValuesList = new LookupValuesList(executionContext);
                        if (unSavedTransactionReservationScheduleDTO == null || (unSavedTransactionReservationScheduleDTO.ExpiryDate != null && unSavedTransactionReservationScheduleDTO.ExpiryDate < lookupValuesList.GetServerDateTime()))
                        {

                            validationErrorList = ValidateReservationScheduleSlotAvailablity(executionContext, masterScheduleBLList, -1, newSlotFromTime, newSlotToTime);
                        }
                    }
                    else
                    {
                        // Reached when an additional-slot line has no saved, non-cancelled
                        // schedule to measure the offsets from.
                        throw new ValidationException(MessageContainerList.GetMessage(executionContext, 2701));
                    }
                }
                log.LogMethodExit(validationErrorList);
                return validationErrorList;

            }

            /// <summary>
            /// Check is this Additional Schedule Line For Reservation.
            /// </summary>
            /// <param name="trxLineList">List of Transaction Lines</param>
            /// <returns>true or false</returns>
            private bool IsAdditionalTimeSlotScheduleLineForReservation(List<TransactionLine> trxLineList)
            {
                log.LogMethodEntry();
                bool isAdditionalTimeSlotScheduleLineForReservation = false;
                if (TransactionReservationScheduleDTOList != null && TransactionReservationScheduleDTOList.Any())
                {
                    // The line counts as an additional slot when it has reservation schedules and
                    // no valid BOOKINGS line has it as its parent line. A line with no schedules
                    // is never treated as one.
                    isAdditionalTimeSlotScheduleLineForReservation = !(trxLineList.Exists(tl => tl.LineValid == true && tl.ParentLine == this && tl.ProductTypeCode == "BOOKINGS"));
                }
                log.LogMethodExit(isAdditionalTimeSlotScheduleLineForReservation);
                return isAdditionalTimeSlotScheduleLineForReservation;
            }

            /// <summary>
            /// Validates Reservation Schedule Slot Available
            /// </summary>
            /// <param name="executionContext">executionContext</param>
            /// <param name="masterScheduleBLList">masterScheduleBLList</param>
            /// <param name="trxReservationScheduleId">trxReservationScheduleId</param>
            /// <param name="newScheduleFromDate">newScheduleFromDate</param>
            /// <param name="newScheduleToDate">newScheduleToDate</param>
            /// <returns>Returns List of validation error</returns>
            private List<ValidationError> ValidateReservationScheduleSlotAvailablity(ExecutionContext executionContext, List<MasterScheduleBL> masterScheduleBLList, int trxReservationScheduleId, DateTime newScheduleFromDate, DateTime newScheduleToDate)
            {
                log.LogMethodEntry(masterScheduleBLList, trxReservationScheduleId, newScheduleFromDate, newScheduleToDate);

                List<ValidationError> validationErrorList = new List<ValidationError>();
                // With a null or empty schedule list nothing is checked and an empty list is
                // returned.
                if (masterScheduleBLList != null && masterScheduleBLList.Any())
                {
                    MasterScheduleList masterScheduleList = new MasterScheduleList(executionContext);
                    // Times are encoded as hour plus minutes divided by 100. Example: 17:05
                    // becomes 17.05 and 17:30 becomes 17.30, not 17.5.
                    decimal fromTime = newScheduleFromDate.Hour + Math.Round((decimal)newScheduleFromDate.Minute / 100, 2);
                    decimal toTime = newScheduleToDate.Hour + Math.Round((decimal)newScheduleToDate.Minute / 100, 2);
                    // The facility map and guest quantity come from this line's saved,
                    // non-cancelled schedule; AdditionalTimeSlotValidation only calls this after
                    // confirming that schedule exists.
                    TransactionReservationScheduleDTO transactionReservationScheduleDTO = this.TransactionReservationScheduleDTOList.Find(trs => trs.Cancelled == false && trs.TrxId > -1);
                    List<ScheduleDetailsDTO> scheduleDetailsDTOList = masterScheduleList.GetEligibleSchedules(masterScheduleBLList, newScheduleFromDate.Date, fromTime, toTime, transactionReservationScheduleDTO.FacilityMapId, -1, "BOOKINGS");
                    //No Eligible Schedules
                    if (scheduleDetailsDTOList == null || scheduleDetailsDTOList.Any() == false)
                    {
                        //Eligible schedules are zero. The Additional slot with Start time (FromDate) and End time (to Date) added in the reservation bookings is not eligible.
                        validationErrorList.Add(new ValidationError("ReservationSchedule", "schedule", MessageContainerList.GetMessage(executionContext, 2700, newScheduleFromDate, newScheduleToDate), -1, -1));
                    }
                    else
                    {
                        // Only the first eligible schedule is used for the capacity check.
                        FacilityMapBL facilityMapBL = new FacilityMapBL(executionContext, scheduleDetailsDTOList[0].FacilityMapDTO);
                        int totalBookedUnits = facilityMapBL.GetTotalBookedUnitsForReservation(newScheduleFromDate, newScheduleToDate, transactionReservationScheduleDTO.TrxId, trxReservationScheduleId);
                        // RuleUnits, when present, takes precedence over TotalUnits. Example:
                        // RuleUnits null, TotalUnits 20 and 15 booked leaves 5. A GuestQuantity of
                        // 6 then adds message 326 with 6 and 5.
                        int maxPeoplePerSlot = scheduleDetailsDTOList[0].RuleUnits == null ? (int)scheduleDetailsDTOList[0].TotalUnits : (int)scheduleDetailsDTOList[0].RuleUnits;
                        if (transactionReservationScheduleDTO.GuestQuantity > maxPeoplePerSlot - totalBookedUnits)
                        {
                            //Requested quantity (Var1) is more than the available quantity (Var2).
                            validationErrorList.Add(new ValidationError("ReservationSchedule", "schedule", MessageContainerList.GetMessage(executionContext, 326, transactionReservationScheduleDTO.GuestQuantity, maxPeoplePerSlot - totalBookedUnits), -1, -1));
                        }
                    }
                }
                log.LogMethodExit(validationErrorList);
                return validationErrorList;
            }

            /// <summary>
            /// Validates Attraction Product Schedule
            /// </summary>
            /// <param name="executionContext">executionContext</param>
            /// <param name="trxLineList">trxLineList</param>
            /// <param name="oldTRSDTO">oldTRSDTO</param>
            /// <param name="newTRSDTO">newTRSDTO</param>
            /// <returns>Returns List of validation error</returns>
            private List<ValidationError> AttractionProductScheduleValidation(ExecutionContext executionContext, List<MasterScheduleBL> masterScheduleBLList, List<TransactionLine> trxLineList, TransactionReservationScheduleDTO oldTRSDTO, TransactionReservationScheduleDTO newTRSDTO)
            {
                log.LogMethodEntry(executionContext, masterScheduleBLList, trxLineList, oldTRSDTO, newTRSDTO);
                List<ValidationError> validationErrorList = new List<ValidationError>();
                // The ATTRACTION check is repeated here, and a line with no attraction booking
                // returns an empty list.
                if (ProductTypeCode == "ATTRACTION" && LineAtb != null && LineAtb.AttractionBookingDTO != null)
                {

                    //Calculate time gap duration to have same distance from reservation hours.
                    TimeSpan fromTimeSpan = LineAtb.AttractionBookingDTO.ScheduleFromDate - oldTRSDTO.ScheduleFromDate;
                    TimeSpan toTimeSpan = LineAtb.AttractionBookingDTO.ScheduleToDate - oldTRSDTO.ScheduleToDate;
                    DateTime newSlotFromTime = newTRSDTO.ScheduleFromDate.Add(fromTimeSpan);
                    // The booking's slot is shifted by its offsets from the old reservation.
                    // Example: old reservation 10:00-12:00 with the attraction at 10:30-11:00
                    // gives +30m and -1h. A new reservation of 14:00-16:00 then moves it to
                    // 14:30-15:00.
                    DateTime newSlotToTime = newTRSDTO.ScheduleToDate.Add(toTimeSpan);
                    log.LogVariableState("fromTimeSpan", fromTimeSpan);
                    log.LogVariableState("toTimeSpan", toTimeSpan);
                    log.LogVariableState("newSlotFromTime", newSlotFromTime);
                    log.LogVariableState("newSlotToTime", newSlotToTime);
                    
                    MasterScheduleList masterScheduleList = new MasterScheduleList(executionContext);
                    //Get Eligible Schedules
                    if (masterScheduleBLList != null && masterScheduleBLList.Any())
                    {
                        decimal fromTime = newSlotFromTime.Hour + Math.Round((decimal)newSlotFromTime.Minute / 100, 2);
                        decimal toTime = newSlotToTime.Hour + Math.Round((decimal)newSlotToTime.Minute / 100, 2);
                        // Eligible schedules are looked up on the shifted date and times for the
                        // booking's own facility map.
                        List<ScheduleDetailsDTO> scheduleDetailsDTOList = masterScheduleList.GetEligibleSchedules(masterScheduleBLList, newSlotFromTime.Date, fromTime, toTime,
                                                                                                                                           LineAtb.AttractionBookingDTO.FacilityMapId, -1, "ATTRACTION");
                        //No Eligible Schedules
                        if (scheduleDetailsDTOList == null || scheduleDetailsDTOList.Any() == false)
                        {
                            //Eligible schedules are zero. The Additional slot with Start time (FromDate) and End time (to Date) added in the reservation bookings is not eligible.
                            validationErrorList.Add(new ValidationError("AttractionSchedule", "schedule", MessageContainerList.GetMessage(executionContext, 2700, newSlotFromTime, newSlotToTime), -1, -1));
                        }
                        else
                        {
                            //Calculated Attraction seat and Transaction line seat validation.
                            FacilityMapBL facilityMapBL = new FacilityMapBL(executionContext, scheduleDetailsDTOList[0].FacilityMapDTO);
                            // Booked units are counted over the first eligible schedule's date
                            // range, and its RuleUnits-or-TotalUnits value gives the slot
                            // capacity.
                            int totalBookedUnits = facilityMapBL.GetTotalBookedUnitsForAttraction(scheduleDetailsDTOList[0].ScheduleFromDate, scheduleDetailsDTOList[0].ScheduleToDate, -1);
                            int maxPeoplePerSlot = scheduleDetailsDTOList[0].RuleUnits == null ? (int)scheduleDetailsDTOList[0].TotalUnits : (int)scheduleDetailsDTOList[0].RuleUnits;
                            //Total Requested Seat Quantity with available quantity.
                            int totalRequestedQuantity = trxLineList.Where(tl => tl.LineValid == true && tl.LineAtb != null && tl.LineAtb.AttractionBookingDTO != null && tl.LineAtb.AttractionBookingDTO.FacilityMapId == LineAtb.AttractionBookingDTO.FacilityMapId
                                                                            && tl.LineAtb.AttractionBookingDTO.AttractionScheduleId == LineAtb.AttractionBookingDTO.AttractionScheduleId
                                                                            && tl.LineAtb.AttractionBookingDTO.ScheduleFromDate == LineAtb.AttractionBookingDTO.ScheduleFromDate
                                                                            && tl.LineAtb.AttractionBookingDTO.ScheduleToDate == LineAtb.AttractionBookingDTO.ScheduleToDate)
                                                                    .Sum(tl => tl.LineAtb.AttractionBookingDTO.BookedUnits);
                            // The requested total sums BookedUnits over valid lines that share
                            // this booking's facility map, attraction schedule and original from
                            // and to dates, this line included. The larger of that sum and this
                            // line's units is compared with the remaining capacity. Example:
                            // capacity 30 with 26 booked leaves 4, so two lines of 3 each (6) add
                            // message 326 with 6 and 4.
                            if (Math.Max(totalRequestedQuantity, LineAtb.AttractionBookingDTO.BookedUnits) > (maxPeoplePerSlot - totalBookedUnits))
                            {
                                //Requested quantity (Var1) is more than the available quantity (Var2).
                                validationErrorList.Add(new ValidationError("AttractionSchedule", "schedule", MessageContainerList.GetMessage(executionContext, 326, Math.Max(totalRequestedQuantity, LineAtb.AttractionBookingDTO.BookedUnits), maxPeoplePerSlot - totalBookedUnits), -1, -1));
                            }
                            //Verify on the payment mode Seat Validation
                            else
                            {
                                try
                                {
                                    // When DBLineId is 0, the line's 1-based position in
                                    // trxLineList is used as the probe booking's line id.
                                    int index = trxLineList.IndexOf(this);
                                    // A probe booking with id -1 is built on the first eligible
                                    // schedule's id, dates, play and facility map. It carries this
                                    // line's units, transaction, price, promotion, expiry and
                                    // identifier, so the day-level booking rules can be tested at
                                    // the new slot.
                                    AttractionBookingDTO attractionBookingDTO = new AttractionBookingDTO(-1, scheduleDetailsDTOList[0].ScheduleId, scheduleDetailsDTOList[0].ScheduleFromDate, scheduleDetailsDTOList[0].AttractionPlayId,
                                                                                                                                 LineAtb.AttractionBookingDTO.TrxId, DBLineId == 0 ? (index + 1) : DBLineId, LineAtb.AttractionBookingDTO.BookedUnits,
                                                                                                                                 LineAtb.AttractionBookingDTO.ExpiryDate, null, executionContext.GetSiteId(), false, -1, null, ServerDateTime.Now, null, ServerDateTime.Now,
                                                                                                                                 LineAtb.AttractionBookingDTO.AttractionPlayName, LineAtb.AttractionBookingDTO.Price, LineAtb.AttractionBookingDTO.PromotionId, scheduleDetailsDTOList[0].ScheduleFromTime,
                                                                                                                                 scheduleDetailsDTOList[0].ScheduleToTime, LineAtb.AttractionBookingDTO.Identifier, scheduleDetailsDTOList[0].ScheduleName,
                                                                                                                                 LineAtb.AttractionBookingDTO.AttractionProductId, scheduleDetailsDTOList[0].FacilityMapId, scheduleDetailsDTOList[0].ScheduleToDate, LineAtb.AttractionBookingDTO.ExternalSystemReference,
                                                                                                                                 -1, LineAtb.AttractionBookingDTO.Source.ToString());
                                    AttractionBooking attractionBooking = new AttractionBooking(executionContext, attractionBookingDTO);
                                    attractionBooking.ValidateDayAttractionBooking(null);
                                    // Seat checks compare the old reservation's FacilityMapId
                                    // against the first eligible schedule; any errors they return
                                    // are added to the result.
                                    List<ValidationError> attractionSeatsValidationList = AttractionSeatsValidation(executionContext, oldTRSDTO.FacilityMapId, scheduleDetailsDTOList[0]);
                                    if (attractionSeatsValidationList != null && attractionSeatsValidationList.Any())
                                    {
                                        validationErrorList.AddRange(attractionSeatsValidationList);
                                    }
                                }
                                catch (RowNotInTableException rowNotInTableException)
                                {
                                    // A RowNotInTableException is only logged, and the seat checks
                                    // still run, so this exception does not on its own block the
                                    // reschedule.
                                    log.Error(rowNotInTableException);
                                    List<ValidationError> attractionSeatsValidationList = AttractionSeatsValidation(executionContext, oldTRSDTO.FacilityMapId,
                                                                                                                    scheduleDetailsDTOList[0]);
                                    if (attractionSeatsValidationList != null && attractionSeatsValidationList.Any())
                                    {
                                        validationErrorList.AddRange(attractionSeatsValidationList);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Any other exception becomes a single AttractionSchedule
                                    // error carrying its message, and the seat checks are skipped.
                                    log.Error(ex);
                                    validationErrorList.Add(new ValidationError("AttractionSchedule", "schedule", ex.Message, -1, -1));
                                }
                            }
                        }
                    }
                }
                // The list is empty when the line passes. Errors are returned rather than thrown,
                // except for the missing-schedule case in AdditionalTimeSlotValidation.
                log.LogMethodExit(validationErrorList);
                return validationErrorList;
            }
        }
    
    }
}
#endregion Other
