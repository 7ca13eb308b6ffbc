/*
 * Extends Transaction with helpers for several jobs: splitting a combo line's price across its
 * children, dropping extra service-charge and gratuity lines, moving payments to another
 * transaction, and rebuilding attraction bookings after a reservation moves to a new time. The two
 * allocation methods write AllocatedProductPrice and AllocatedProductAmount on TrxLines[i],
 * working from that line's ParentLine. GetRescheduledATB shifts an old booking by the same offsets
 * it had from the old reservation schedule and picks an eligible schedule at the new time. It then
 * checks capacity, has GetRescheduledBookingSeatDTOList re-check the seats, and carries the cards
 * across. MapCards spreads converted cards from pending lines over pending bookings. Database work
 * runs on the SqlTransaction the caller passes in.
 */
using System;
using System.Data;
using System.Linq;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using Meldavel.Fennetix.Customer;
using Meldavel.Fennetix.Device.PaymentGateway;
using Meldavel.Fennetix.Discounts;
using Meldavel.Fennetix.Game;
using Meldavel.Fennetix.Languages;
using Meldavel.Fennetix.logging;
using Meldavel.Fennetix.Product;
using Meldavel.Fennetix.Timer;
using Meldavel.Fennetix.User;
using Meldavel.Fennetix.Site;
using Meldavel.Core.Utilities;
using System.Data.SqlClient;
using Meldavel.Fennetix.ViewContainer;
using Meldavel.Fennetix.Discounts.Price;

namespace Meldavel.Fennetix.Transaction
{
    public partial class Transaction
    {
        /// <summary>
        /// Gives combo child TrxLines[i] a share of its parent combo line's discounted price and
        /// amount. For example, a parent discounted price of 200 with productPercentage 25 yields
        /// an allocated price of 50. The parent's discount is already in the base values here, so
        /// no further discount step is needed. TrxLines[i].ParentLine must be set.
        /// </summary>
        private void SetComboChildTrxLineAllocatedPriceAndAmountForPercentageSetup(double productPercentage, int i)
        {
            log.LogMethodEntry(productPercentage, "TrxLines[" + i + "]");
            double comboPrice = GetDiscountedLinePrice(TrxLines[i].ParentLine);
            float comboAmount = GetDiscountedLineAmount(TrxLines[i].ParentLine);
            TrxLines[i].AllocatedProductPrice = comboPrice * productPercentage / 100;
            // Price is kept as a double and amount as a float. The amount product is cast to float
            // before it is divided by 100, so it carries float precision.
            TrxLines[i].AllocatedProductAmount = (float)(comboAmount * productPercentage) / 100;
            log.LogMethodExit();
        }

        /// <summary>
        /// Allocates a fixed child price to TrxLines[i]. The price is read as tax-inclusive or
        /// tax-exclusive according to the parent line's TaxInclusivePrice flag, and only then is
        /// the parent's discount percentage applied. Unlike the percentage setup, productPrice does
        /// not yet include any discount.
        /// </summary>
        private void SetComboChildTrxLineAllocatedPriceAndAmountForPriceSetup(double productPrice, int i)
        {
            log.LogMethodEntry(productPrice, "TrxLines[" + i + "]");
            decimal discountPercentage = GetDiscountPercentage(TrxLines[i].ParentLine);
            // Any TaxInclusivePrice value other than "Y" takes the tax-exclusive branch.
            if (TrxLines[i].ParentLine.TaxInclusivePrice == "Y")
            {
                // Inclusive case: the price has tax removed and the amount is the given price. For
                // example, productPrice 110 with tax_percentage 10 gives price 100 and amount 110.
                TrxLines[i].AllocatedProductPrice = productPrice / (1 + TrxLines[i].ParentLine.tax_percentage / 100);
                TrxLines[i].AllocatedProductAmount = (float)productPrice;
            }
            else
            {
                TrxLines[i].AllocatedProductPrice = productPrice;
                // Exclusive case: the price is taken as given and tax is added to the amount. For
                // example, 100 at 10 percent gives price 100 and amount 110.
                TrxLines[i].AllocatedProductAmount = (float)(productPrice + (TrxLines[i].ParentLine.tax_percentage * productPrice / 100));
            }
            // The discount comes after the tax split, so price and amount both fall by the same
            // percentage. For example, 20 percent turns 100/110 into 80/88. A zero or negative
            // percentage leaves both values untouched.
            if (discountPercentage > 0)
            {
                TrxLines[i].AllocatedProductPrice = TrxLines[i].AllocatedProductPrice - (TrxLines[i].AllocatedProductPrice * (double)discountPercentage / 100);
                TrxLines[i].AllocatedProductAmount = TrxLines[i].AllocatedProductAmount - (TrxLines[i].AllocatedProductAmount * (float)discountPercentage / 100);
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Keeps only the first valid SERVICECHARGE line and the first valid GRATUITY line, in
        /// TrxLines order, and cancels every later one of each type. Each cancelled line is written
        /// through sqlTransaction and gets a REMOVE log entry naming trxType, with the approver
        /// details passed through.
        /// </summary>
        public void RemoveDuplicateChargeLines(String trxType, SqlTransaction sqlTransaction, string approverId, DateTime? approvalTime)
        {
            log.LogMethodEntry(trxType, sqlTransaction, approverId, approvalTime);
            if (TrxLines != null && TrxLines.Any())
            {
                // Invalid lines are never counted or cancelled. If the transaction has no valid
                // charge lines, the method does nothing.
                bool hasChargeProductLines = TrxLines.Exists(tl => tl.LineValid && (tl.ProductTypeCode == "GRATUITY" || tl.ProductTypeCode == "SERVICECHARGE"));
                if (hasChargeProductLines)
                {
                    List<TransactionLine> serviceChargeLines = TrxLines.Where(tl => tl.LineValid && tl.ProductTypeCode == "SERVICECHARGE").ToList();
                    log.LogVariableState("serviceChargeLines", serviceChargeLines);
                    List<TransactionLine> gratuityLines = TrxLines.Where(tl => tl.LineValid && tl.ProductTypeCode == "GRATUITY").ToList();
                    log.LogVariableState("gratuityLines", gratuityLines);
                    List<TransactionLine> duplicateLines = new List<TransactionLine>();
                    // The Count() > 1 guard means a lone line of either type is never removed.
                    // Index 0 is skipped, so the earliest line stays and only later duplicates are
                    // collected.
                    if (serviceChargeLines != null && serviceChargeLines.Any() && serviceChargeLines.Count() > 1)
                    {
                        for (int i = 0; i < serviceChargeLines.Count; i++)
                        {
                            if (i == 0)
                            {
                                continue;
                            }
                            else
                            {
                                duplicateLines.Add(serviceChargeLines[i]);
                            }
                        }
                    }
                    // Gratuity lines are handled apart from service-charge lines. One of each type
                    // therefore survives even when both types exist.
                    if (gratuityLines != null && gratuityLines.Any() && gratuityLines.Count() > 1)
                    {
                        for (int i = 0; i < gratuityLines.Count; i++)
                        {
                            if (i == 0)
                            {
                                continue;
                            }
                            else
                            {
                                duplicateLines.Add(gratuityLines[i]);
                            }
                        }
                    }
                    log.LogVariableState("duplicateLines", duplicateLines);
                    if (duplicateLines != null && duplicateLines.Any())
                    {
                        foreach(var trxLine in duplicateLines)
                        {
                            // CancelTransactionLine works by position, so each duplicate's index
                            // in TrxLines is looked up before the call.
                            var trxLineIndex = TrxLines.IndexOf(trxLine);
                            // The line's database id is copied into OriginalLineID before the
                            // cancel. UpdateOriginalLineId then persists it on the same SQL
                            // transaction.
                            trxLine.OriginalLineID = trxLine.DBLineId;
                            CancelTransactionLine(trxLineIndex, sqlTransaction, true);
                            UpdateOriginalLineId(trxLine, sqlTransaction);
                            // The log is written per cancelled line, with that line's DBLineId and
                            // the current user from the execution context.
                            InsertTrxLogs(Trx_id, trxLine.DBLineId, Utilities.ExecutionContext.GetUserId(), "REMOVE", "Removed duplicate charge item for " + trxType, sqlTransaction, approverId, approvalTime);
                        }
                    }
                }
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Moves the selected payments from this transaction to destinationTransactionId. It
        /// changes each payment's TransactionId, saves it on sqlTrx, and writes a MOVE log entry on
        /// both transactions.
        /// </summary>
        internal void MovePaymentsTo(int destinationTransactionId, List<TransactionPaymentsDTO> selectedPaymentDTOList, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(destinationTransactionId, selectedPaymentDTOList, sqlTrx);

            // A null or empty selection is rejected before anything is read or saved.
            if (selectedPaymentDTOList == null || !selectedPaymentDTOList.Any())
            {
                throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, 1775) + ": " + MessageContainerList.GetMessage(Utilities.ExecutionContext, "Selected Payment Entries"));
            }

            foreach (TransactionPaymentsDTO paymentsDTO in selectedPaymentDTOList)
            {
                // Every selected payment must match a PaymentId in this transaction's loaded
                // payments, or message 4097 is thrown. When TransactionPaymentsDTOList is null
                // this check is skipped.
                if (TransactionPaymentsDTOList != null && !TransactionPaymentsDTOList.Exists(tp => tp.PaymentId == paymentsDTO.PaymentId))
                {
                    throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, 4097, Trx_id));
                }
            }

            
            // If this transaction has no payments loaded, nothing is moved and no error is raised.
            if (TransactionPaymentsDTOList != null && TransactionPaymentsDTOList.Any())
            {
                TransactionListBL transactionListBL = new TransactionListBL(Utilities.ExecutionContext);
                List<KeyValuePair<TransactionDTO.SearchByParameters, string>> searchParameters = new List<KeyValuePair<TransactionDTO.SearchByParameters, string>>();

                searchParameters.Add(new KeyValuePair<TransactionDTO.SearchByParameters, string>(TransactionDTO.SearchByParameters.TRANSACTION_ID, destinationTransactionId.ToString()));
                // The destination is read inside the same sqlTrx, so it sees changes that are not
                // yet committed.
                List<TransactionDTO> destinationTransactionDTOList = transactionListBL.GetTransactionDTOList(searchParameters, Utilities, sqlTrx);

                if (destinationTransactionDTOList != null && destinationTransactionDTOList.Any())
                {

                    // A cancelled, closed or system-abandoned destination is refused with message
                    // 5627, before any payment is changed.
                    if (destinationTransactionDTOList[0].Status == TrxStatus.CANCELLED.ToString()
                        || destinationTransactionDTOList[0].Status == TrxStatus.CLOSED.ToString()
                        || destinationTransactionDTOList[0].Status == TrxStatus.SYSTEMABANDONED.ToString())
                    {
                        throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, 5627, new Object[] { destinationTransactionId, destinationTransactionDTOList[0].Status }));
                    }

                    foreach (TransactionPaymentsDTO paymentsDTO in selectedPaymentDTOList)
                    {
                        // Only TransactionId is changed on the caller's DTO before the save, so
                        // the selected DTOs now point at the destination.
                        paymentsDTO.TransactionId = destinationTransactionId;
                        TransactionPaymentsBL transactionPaymentsBL = new TransactionPaymentsBL(Utilities.ExecutionContext, paymentsDTO);
                        transactionPaymentsBL.Save(sqlTrx);

                        // A log failure is only written to the error log and swallowed, so it
                        // cannot undo a payment that is already saved.
                        try
                        {
                            string transactioncomments = MessageContainerList.GetMessage(Utilities.ExecutionContext, 5630, paymentsDTO.PaymentId, Trx_id, destinationTransactionId);
                            InsertTrxLogs(Trx_id, -1, Utilities.FennetixEnv.LoginID, "MOVE", transactioncomments, sqlTrx);
                            InsertTrxLogs(destinationTransactionId, -1, Utilities.FennetixEnv.LoginID, "MOVE", transactioncomments, sqlTrx);
                        }
                        catch(Exception ex)
                        { 
                            log.Error(ex);
                        }


                    }
                }
                else
                {
                    // A destination id that finds no transaction raises message 2317.
                    throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, 2317, destinationTransactionId));
                }

            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Get the rescheduled attraction booking
        /// </summary>
        public AttractionBooking GetRescheduledATB(Meldavel.Core.Utilities.ExecutionContext executionContext,TransactionLine bookingProductScheduleTrxLine, TransactionLine oldAtbTrxLine, TransactionLine newBookingProdtrxLine, TransactionLine newTrxScheduleLine)
        {
            // Returns null unless the old line is an attraction with a booking DTO and
            // bookingProductScheduleTrxLine is given. newTrxScheduleLine must then supply the new
            // reservation schedule.
            log.LogMethodEntry(executionContext,"bookingProductScheduleTrxLine", oldAtbTrxLine, newBookingProdtrxLine, newTrxScheduleLine);

            AttractionBookingDTO attractionBookingDTO = null;
            AttractionBooking attractionBooking = null;
            if (oldAtbTrxLine.ProductTypeCode == "ATTRACTION"
                && oldAtbTrxLine.LineAtb != null
                && oldAtbTrxLine.LineAtb.AttractionBookingDTO != null)
            {
                if (bookingProductScheduleTrxLine != null)
                {
                    TransactionReservationScheduleDTO trxReservationScheduleDTO = bookingProductScheduleTrxLine.GetCurrentTransactionReservationScheduleDTO();
                    TransactionReservationScheduleDTO newTrxReservationScheduleDTO = newTrxScheduleLine.GetCurrentTransactionReservationScheduleDTO();
                    // The old booking's start and end offsets from the old reservation schedule
                    // are kept at the new time. For example, with a reservation of 10:00–12:00 and
                    // a booking of 10:30–11:00, the offsets are +30 and −60 minutes. A new
                    // reservation of 14:00–16:00 then gives a new slot of 14:30–15:00.
                    TimeSpan fromTimeSpan = oldAtbTrxLine.LineAtb.AttractionBookingDTO.ScheduleFromDate - trxReservationScheduleDTO.ScheduleFromDate;
                    TimeSpan toTimeSpan = oldAtbTrxLine.LineAtb.AttractionBookingDTO.ScheduleToDate - trxReservationScheduleDTO.ScheduleToDate;
                    DateTime newSlotFromTime = newTrxReservationScheduleDTO.ScheduleFromDate + fromTimeSpan;
                    DateTime newSlotToTime = newTrxReservationScheduleDTO.ScheduleToDate + toTimeSpan;
                    log.LogVariableState("fromTimeSpan", fromTimeSpan);
                    log.LogVariableState("toTimeSpan", toTimeSpan);
                    log.LogVariableState("newSlotFromTime", newSlotFromTime);
                    log.LogVariableState("newSlotToTime", newSlotToTime);

                    MasterScheduleList masterScheduleList = new MasterScheduleList(executionContext);
                    // masterScheduleBLList is a field, so all master schedules are loaded on the
                    // first call and reused by later calls on this transaction.
                    if (masterScheduleBLList == null)
                    {
                        masterScheduleBLList = masterScheduleList.GetAllMasterScheduleBLList();
                    }
                    if (masterScheduleBLList != null && masterScheduleBLList.Any())
                    {
                        // Times are encoded as hour plus minutes over 100. For example, 14:30
                        // becomes 14.30, not 14.5, and this value is passed to
                        // GetEligibleSchedules.
                        decimal currentScheduleFromTime = (decimal)(newSlotFromTime.Hour + Math.Round((newSlotFromTime.Minute / 100.00), 2));
                        decimal currentscheduleToTime = (decimal)(newSlotToTime.Hour + Math.Round((newSlotToTime.Minute / 100.00), 2));
                        // The search is limited to the old booking's facility map on the new
                        // slot's date.
                        List<ScheduleDetailsDTO> eligibleSchedulesDTOList = masterScheduleList.GetEligibleSchedules(masterScheduleBLList, newSlotFromTime.Date, currentScheduleFromTime, currentscheduleToTime, oldAtbTrxLine.LineAtb.AttractionBookingDTO.FacilityMapId, -1, "ATTRACTION");
                        if (eligibleSchedulesDTOList == null || eligibleSchedulesDTOList.Any() == false)
                        {
                            throw new ValidationException(MessageContainerList.GetMessage(executionContext, 2700,newSlotFromTime, newSlotToTime));
                        }
                        // Only the first eligible schedule is used for capacity, seats and the new
                        // booking.
                        FacilityMapBL facilityMapBL = new FacilityMapBL(executionContext, eligibleSchedulesDTOList[0].FacilityMapDTO);
                        int bookedUnits = facilityMapBL.GetTotalBookedUnitsForAttraction(eligibleSchedulesDTOList[0].ScheduleFromDate, eligibleSchedulesDTOList[0].ScheduleToDate);
                        // RuleUnits takes precedence over TotalUnits when it has a value.
                        int totalUnits = (eligibleSchedulesDTOList[0].RuleUnits.HasValue ? eligibleSchedulesDTOList[0].RuleUnits.Value : eligibleSchedulesDTOList[0].TotalUnits.Value);
                        int availableUnits = totalUnits - bookedUnits;
                        log.Info("bookedUnits: " + bookedUnits);
                        log.Info("totalUnits: " + totalUnits);
                        log.Info("availableUnits: " + availableUnits);

                        // The whole old booking must fit in the remaining capacity. For example,
                        // 20 total and 17 booked leaves 3, so a 4-unit booking throws message 326.
                        if (oldAtbTrxLine.LineAtb.AttractionBookingDTO.BookedUnits > (totalUnits - bookedUnits))
                        {
                            throw new ValidationException(MessageContainerList.GetMessage(executionContext, 326, oldAtbTrxLine.LineAtb.AttractionBookingDTO.BookedUnits, (totalUnits - bookedUnits)));
                        }

                        List<AttractionBookingSeatsDTO> attractionBookingSeats = null;
                        if (oldAtbTrxLine.LineAtb.AttractionBookingDTO != null
                            && oldAtbTrxLine.LineAtb.AttractionBookingDTO.AttractionBookingSeatsDTOList != null
                            && oldAtbTrxLine.LineAtb.AttractionBookingDTO.AttractionBookingSeatsDTOList.Any())
                        {
                            // Seats are re-checked only when the old booking had seats. The
                            // reservation schedule's facility map is passed as the map to compare
                            // against.
                            attractionBookingSeats = GetRescheduledBookingSeatDTOList(executionContext, oldAtbTrxLine, trxReservationScheduleDTO.FacilityMapId, eligibleSchedulesDTOList[0]);
                        }

                        // The new booking has id -1 and takes its schedule, play, times and
                        // facility map from the eligible schedule. Units, expiry, identifier,
                        // product, promotion, external reference and source are copied from the
                        // old booking.
                        attractionBookingDTO = new AttractionBookingDTO(-1, eligibleSchedulesDTOList[0].ScheduleId, eligibleSchedulesDTOList[0].ScheduleFromDate,
                                                                        eligibleSchedulesDTOList[0].AttractionPlayId, -1, -1,
                                                                        oldAtbTrxLine.LineAtb.AttractionBookingDTO.BookedUnits, oldAtbTrxLine.LineAtb.AttractionBookingDTO.ExpiryDate,
                                                                        null, executionContext.GetSiteId(), false, -1, null, ServerDateTime.Now, null, ServerDateTime.Now,
                                                                        oldAtbTrxLine.LineAtb.AttractionBookingDTO.AttractionPlayName, -1, oldAtbTrxLine.PromotionId,
                                                                        eligibleSchedulesDTOList[0].ScheduleFromTime, eligibleSchedulesDTOList[0].ScheduleToTime, oldAtbTrxLine.LineAtb.AttractionBookingDTO.Identifier,
                                                                        eligibleSchedulesDTOList[0].ScheduleName, oldAtbTrxLine.LineAtb.AttractionBookingDTO.AttractionProductId, eligibleSchedulesDTOList[0].FacilityMapId, eligibleSchedulesDTOList[0].ScheduleToDate, oldAtbTrxLine.LineAtb.AttractionBookingDTO.ExternalSystemReference, -1, oldAtbTrxLine.LineAtb.AttractionBookingDTO.Source.ToString());
                        // AvailableUnits records the capacity computed above, measured before this
                        // booking is added.
                        attractionBookingDTO.AvailableUnits = availableUnits;
                        //Begin : Identifier for combos
                        if (oldAtbTrxLine.ParentLine != null && oldAtbTrxLine.ParentLine.ProductTypeCode == "COMBO")
                        {
                            // For a combo child, Identifier is replaced by the ComboProductId of
                            // the combo row that matches the child's product or category. An
                            // active row is preferred; otherwise the first match is used.
                            List<ComboProductDTO> comboProductDTOList = GetComboProductDTOList(oldAtbTrxLine.ParentLine.ProductID);
                            if (comboProductDTOList != null && comboProductDTOList.Any())
                            {
                                var comboProducts = comboProductDTOList.FindAll(cp => cp.ProductId == oldAtbTrxLine.ParentLine.ProductID && (cp.ChildProductId == oldAtbTrxLine.ProductID || (cp.CategoryId > -1 && cp.CategoryId == oldAtbTrxLine.CategoryId)));
                                if (comboProducts != null && comboProducts.Any())
                                {
                                    var comboProduct = comboProducts.Find(cp => cp.IsActive == true);
                                    if (comboProduct == null)
                                    {
                                        comboProduct = comboProducts[0];
                                    }
                                    if (comboProduct != null)
                                    {
                                        attractionBookingDTO.Identifier = comboProduct.ComboProductId;
                                    }
                                }
                            }
                        }
                        //End : Identifier for combos
                        if (attractionBookingSeats != null && attractionBookingSeats.Any())
                        {
                            // A new list is built from the rebuilt seats, so the booking does not
                            // share the method's list.
                            attractionBookingDTO.AttractionBookingSeatsDTOList = new List<AttractionBookingSeatsDTO>(attractionBookingSeats);
                        }
                    }
                    if (attractionBookingDTO != null)
                    {
                        attractionBooking = new AttractionBooking(executionContext, attractionBookingDTO);
                        //Begin CardNumber mapping for attractions
                        attractionBooking.cardList = null;
                        if (oldAtbTrxLine.LineAtb.cardList != null && oldAtbTrxLine.LineAtb.cardList.Any())
                        {
                            attractionBooking.cardList = new List<Card>();
                            foreach (Card atbCard in oldAtbTrxLine.LineAtb.cardList)
                            {
                                Card card = GetNewCardInfo(executionContext, atbCard, oldAtbTrxLine.ProductID);
                                if (attractionBooking.cardList == null)
                                {
                                    attractionBooking.cardList = new List<Card>();
                                }

                                attractionBooking.cardList.Add(card);
                            }
                        }
                        // Card numbers are converted the same way. cardNumberList is created on
                        // the first number, so with no old numbers it keeps whatever the
                        // constructor set.
                        if (oldAtbTrxLine.LineAtb.cardNumberList != null && oldAtbTrxLine.LineAtb.cardNumberList.Any())
                        {
                            foreach (string atbCard in oldAtbTrxLine.LineAtb.cardNumberList)
                            {
                                string card = GetNewCardInfo(executionContext, atbCard);
                                if (attractionBooking.cardNumberList == null)
                                {
                                    attractionBooking.cardNumberList = new List<string>();
                                }

                                attractionBooking.cardNumberList.Add(card);
                            }
                        }
                        //End CardNumber mapping for attractions
                    }
                }
            }
            log.LogMethodExit(attractionBooking);
            return attractionBooking;
        }

        /// <summary>
        /// Builds new seat DTOs for the old booking's seats at the new schedule and throws if any
        /// seat cannot be kept. It returns an empty list when the old line has no seats.
        /// </summary>
        private List<AttractionBookingSeatsDTO> GetRescheduledBookingSeatDTOList(Meldavel.Core.Utilities.ExecutionContext executionContext, TransactionLine oldAtbTrxLine,
                                                                int oldFacilityMapId, ScheduleDetailsDTO scheduleDetailsDTO)
        {
            log.LogMethodEntry(executionContext, oldAtbTrxLine, oldFacilityMapId, scheduleDetailsDTO);
            List<AttractionBookingSeatsDTO> attractionBookingSeatsDTOList = new List<AttractionBookingSeatsDTO>();
            if (oldAtbTrxLine != null
                && oldAtbTrxLine.LineAtb != null
                && oldAtbTrxLine.LineAtb.AttractionBookingDTO != null
                && oldAtbTrxLine.LineAtb.AttractionBookingDTO.AttractionBookingSeatsDTOList != null
                && oldAtbTrxLine.LineAtb.AttractionBookingDTO.AttractionBookingSeatsDTOList.Any())
            {
                // Compares the old booking's facility map with the map id passed in. When they
                // match, only seat availability under the new schedule is checked.
                if (oldAtbTrxLine.LineAtb.AttractionBookingDTO.FacilityMapId == oldFacilityMapId)
                {
                    // Candidate seats are gathered from every facility mapped to the new
                    // schedule's facility map, for that schedule id and start date.
                    FacilityMapBL facilityMapBL = new FacilityMapBL(executionContext, scheduleDetailsDTO.FacilityMapDTO);
                    List<FacilityDTO> facilitiesDTOList = facilityMapBL.GetMappedFacilityDTOList();
                    FacilitySeatsBL facilitySeatsBL = new FacilitySeatsBL(executionContext);
                    List<FacilitySeatsDTO> facilitySeatsDTOList = new List<FacilitySeatsDTO>();
                    foreach (FacilityDTO facilityDTO in facilitiesDTOList)
                    {
                        List<FacilitySeatsDTO> facilitySeatDTOList = facilitySeatsBL.GetFacilitySeats(facilityDTO.FacilityId, scheduleDetailsDTO.ScheduleId, scheduleDetailsDTO.ScheduleFromDate);
                        if (facilitySeatDTOList != null && facilitySeatDTOList.Any())
                        {
                            facilitySeatsDTOList.AddRange(facilitySeatDTOList);
                        }
                    }
                    foreach (AttractionBookingSeatsDTO atbSeat in oldAtbTrxLine.LineAtb.AttractionBookingDTO.AttractionBookingSeatsDTOList)
                    {
                        // A seat is accepted only if it exists among those seats with BookedSeat
                        // equal to -1. Otherwise message 2705 names the seat and date.
                        FacilitySeatsDTO currentFacilitySeatsDTO = facilitySeatsDTOList.Find(facSeats => facSeats.SeatId == atbSeat.SeatId && facSeats.BookedSeat == -1);
                        if (currentFacilitySeatsDTO == null)
                        {
                            throw new ValidationException(MessageContainerList.GetMessage(executionContext, 2705, atbSeat.SeatName, scheduleDetailsDTO.ScheduleFromDate.ToString()));
                        }
                        // New seat rows have id -1 and keep only the old SeatId and SeatName, with
                        // the current site and time.
                        AttractionBookingSeatsDTO attractionBookingSeatsDTO = new AttractionBookingSeatsDTO(-1, -1, atbSeat.SeatId, -1, string.Empty, false, executionContext.GetSiteId(), -1, string.Empty, ServerDateTime.Now, string.Empty, ServerDateTime.Now, atbSeat.SeatName);
                        attractionBookingSeatsDTOList.Add(attractionBookingSeatsDTO);
                    }
                }
                else
                {
                    // Different maps: first check that each old seat belongs to a facility of the
                    // old map that is also mapped in the new map, then check availability the same
                    // way as the same-map branch.
                    FacilityMapBL facilityMapBL = new FacilityMapBL(executionContext, scheduleDetailsDTO.FacilityMapDTO);
                    List<FacilityDTO> newfacilitiesDTOList = facilityMapBL.GetMappedFacilityDTOList();
                    FacilityMapBL oldFacilityMapBL = new FacilityMapBL(executionContext, oldAtbTrxLine.LineAtb.AttractionBookingDTO.FacilityMapId,
                                                                                         true, true);
                    List<FacilityDTO> facilitiesDTOList = oldFacilityMapBL.GetMappedFacilityDTOList();
                    FacilitySeatsBL facilitySeatsBL = new FacilitySeatsBL(executionContext);
                    List<FacilitySeatsDTO> facilitySeatsDTOList = new List<FacilitySeatsDTO>();
                    foreach (FacilityDTO facilityDTO in facilitiesDTOList)
                    {
                        List<FacilitySeatsDTO> facilitySeatDTOList = facilitySeatsBL.GetFacilitySeats(facilityDTO.FacilityId, scheduleDetailsDTO.ScheduleId, scheduleDetailsDTO.ScheduleFromDate);
                        if (facilitySeatDTOList != null && facilitySeatDTOList.Any())
                        {
                            facilitySeatsDTOList.AddRange(facilitySeatDTOList);
                        }
                    }
                    foreach (AttractionBookingSeatsDTO atbSeat in oldAtbTrxLine.LineAtb.AttractionBookingDTO.AttractionBookingSeatsDTOList)
                    {
                        // A seat missing from the old map's seats raises message 2707. A seat
                        // whose facility is absent from the new map raises message 2706.
                        FacilitySeatsDTO facilitySeatsDTO = facilitySeatsDTOList.Find(facSeat => facSeat.SeatId == atbSeat.SeatId);
                        if (facilitySeatsDTO != null)
                        {
                            if (newfacilitiesDTOList != null && newfacilitiesDTOList.Exists(facSeat => facSeat.FacilityId == facilitySeatsDTO.FacilityId) == false)
                            {
                                throw new ValidationException(MessageContainerList.GetMessage(executionContext, 2706, atbSeat.SeatName));
                            }
                        }
                        else
                        {
                            throw new ValidationException(MessageContainerList.GetMessage(executionContext, 2707, atbSeat.SeatName));
                        }
                    }
                    // Availability is then checked against seats of the new map's facilities only,
                    // because the checks above have confirmed each seat's facility is mapped
                    // there.
                    List<FacilitySeatsDTO> newFacilitySeatsDTOList = new List<FacilitySeatsDTO>();
                    foreach (FacilityDTO facilityDTO in newfacilitiesDTOList)
                    {
                        List<FacilitySeatsDTO> facilitySeatDTOList = facilitySeatsBL.GetFacilitySeats(facilityDTO.FacilityId, scheduleDetailsDTO.ScheduleId, scheduleDetailsDTO.ScheduleFromDate);
                        if (facilitySeatDTOList != null && facilitySeatDTOList.Any())
                        {
                            newFacilitySeatsDTOList.AddRange(facilitySeatDTOList);
                        }
                    }

                    foreach (AttractionBookingSeatsDTO atbSeat in oldAtbTrxLine.LineAtb.AttractionBookingDTO.AttractionBookingSeatsDTOList)
                    {
                        FacilitySeatsDTO facilitySeatsDTO = newFacilitySeatsDTOList.Find(facSeats => facSeats.SeatId == atbSeat.SeatId && facSeats.BookedSeat == -1);
                        if (facilitySeatsDTO == null)
                        {
                            throw new ValidationException(MessageContainerList.GetMessage(executionContext, 2705, atbSeat.SeatName, scheduleDetailsDTO.ScheduleFromDate.ToString()));
                        }
                        AttractionBookingSeatsDTO attractionBookingSeatsDTO = new AttractionBookingSeatsDTO(-1, -1, atbSeat.SeatId, -1, string.Empty, false, executionContext.GetSiteId(), -1, string.Empty, ServerDateTime.Now, string.Empty, ServerDateTime.Now, atbSeat.SeatName);
                        attractionBookingSeatsDTOList.Add(attractionBookingSeatsDTO);
                    }

                }
            }
            log.LogMethodExit(attractionBookingSeatsDTOList);
            return attractionBookingSeatsDTOList;
        }

        /// <summary>
        /// Map cards to attractions
        /// </summary>
        public List<AttractionBooking> MapCards(Meldavel.Core.Utilities.ExecutionContext executionContext, List<TransactionLine> pendingList, List<AttractionBooking> pendingAtbList)
        {
            log.LogMethodEntry(pendingList, pendingAtbList);
            // Each pending line's cards are converted and placed into the first booking in
            // pendingAtbList whose list is still shorter than its BookedUnits. For example,
            // bookings of 2 and 1 units receiving 3 cards get two and one. A card left over after
            // every booking is full is not placed. Card objects and card numbers fill separately.
            // The same pendingAtbList is changed in place and returned, and every pending line
            // must have a LineAtb.
            foreach (TransactionLine trxLine in pendingList)
            {
                if (trxLine.LineAtb.cardList != null && trxLine.LineAtb.cardList.Any())
                {
                    foreach (Card card in trxLine.LineAtb.cardList)
                    {
                        Card newCard = GetNewCardInfo(executionContext, card, trxLine.ProductID);

                        foreach (AttractionBooking atb in pendingAtbList)
                        {
                            if (atb.cardList == null || atb.cardList.Count < atb.AttractionBookingDTO.BookedUnits)
                            {
                                if (atb.cardList == null)
                                {
                                    atb.cardList = new List<Card>();
                                }

                                atb.cardList.Add(newCard);
                                // break stops after the first booking with room, so one card is
                                // never added to two bookings.
                                break;
                            }
                        }
                    }
                }
                if (trxLine.LineAtb.cardNumberList != null && trxLine.LineAtb.cardNumberList.Any())
                {
                    foreach (string cardno in trxLine.LineAtb.cardNumberList)
                    {
                        string newCard = GetNewCardInfo(executionContext, cardno);

                        foreach (AttractionBooking atb in pendingAtbList)
                        {
                            // Card numbers use their own count against BookedUnits, independent of
                            // cardList.
                            if (atb.cardNumberList == null || atb.cardNumberList.Count < atb.AttractionBookingDTO.BookedUnits)
                            {
                                if (atb.cardNumberList == null)
                                {
                                    atb.cardNumberList = new List<string>();
                                }

                                atb.cardNumberList.Add(newCard);
                                break;
                            }
                        }
                    }
                }
            }
            log.LogMethodExit(pendingAtbList);
            return pendingAtbList;
        }
    }
}
