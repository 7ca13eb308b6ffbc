/*
 * Moves a transaction line's attraction booking and reservation slot to a new schedule, and
 * reports whether the booked seats can follow. RescheduleReservationAttraction drives the booking
 * move. It calls GetRescheduledATBDTO, which shifts the booking times by the same offset the
 * booking product slot moved, picks an eligible schedule, checks capacity and gets new seat rows
 * from GetRescheduledBookingSeatDTOList. The new booking is then saved and the old LineAtb expired
 * in one SqlTransaction. AttractionSeatsValidation runs the same seat rules but gathers errors
 * instead of throwing. SaveRescheduledReservationSlot swaps the old and new reservation slots held
 * in TransactionReservationScheduleDTOList.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Customer;
using Meldavel.Fennetix.Device;
using Meldavel.Fennetix.Languages;
using Meldavel.Fennetix.Product;
using System.Security.Cryptography;

namespace Meldavel.Fennetix.Transaction
{
    using TransactionUtils = Meldavel.Fennetix.Transaction.Utils;
    public partial class Transaction
    {
        public partial class TransactionLine
        {
            /// <summary>
            /// Checks whether every seat in this line's attraction booking can be carried to the
            /// target schedule, and returns one error per failing seat instead of stopping at the
            /// first. A line with no booking or no seats gets an empty list. The seat rules match
            /// GetRescheduledBookingSeatDTOList, so a change to one should be mirrored in the
            /// other.
            /// </summary>
            private List<ValidationError> AttractionSeatsValidation(ExecutionContext executionContext, int oldFacilityMapId, ScheduleDetailsDTO scheduleDetailsDTO)
            {
                log.LogMethodEntry(oldFacilityMapId, scheduleDetailsDTO);
                List<ValidationError> validationErrorList = new List<ValidationError>();
                if (this.LineAtb != null && this.LineAtb.AttractionBookingDTO != null && this.LineAtb.AttractionBookingDTO.AttractionBookingSeatsDTOList != null
                    && this.LineAtb.AttractionBookingDTO.AttractionBookingSeatsDTOList.Any())
                {

                    // Same map: the booking's own map equals the caller's old map, so seats are
                    // matched only against the target schedule's mapped facilities.
                    if (LineAtb.AttractionBookingDTO.FacilityMapId == oldFacilityMapId)
                    {
                        FacilityMapBL rescheduledFacilityMapBL = new FacilityMapBL(executionContext, scheduleDetailsDTO.FacilityMapDTO);
                        List<FacilityDTO> facilityDTOList = rescheduledFacilityMapBL.GetMappedFacilityDTOList();
                        FacilitySeatsBL facilitySeatsBL = new FacilitySeatsBL(executionContext);
                        List<FacilitySeatsDTO> rescheduledFacilitySeatsDTOList = new List<FacilitySeatsDTO>();
                        foreach (FacilityDTO facilityDTO in facilityDTOList)
                        {
                            // Seats are fetched per facility for the target schedule id and start
                            // date, so the BookedSeat values describe occupancy on the new slot
                            // rather than the old one.
                            List<FacilitySeatsDTO> rescheduledFacilitySeats = facilitySeatsBL.GetFacilitySeats(facilityDTO.FacilityId, scheduleDetailsDTO.ScheduleId, scheduleDetailsDTO.ScheduleFromDate);
                            if (rescheduledFacilitySeats != null && rescheduledFacilitySeats.Any())
                            {
                                rescheduledFacilitySeatsDTOList.AddRange(rescheduledFacilitySeats);
                            }
                        }
                        foreach (AttractionBookingSeatsDTO atbSeat in this.LineAtb.AttractionBookingDTO.AttractionBookingSeatsDTOList)
                        {
                            // A seat passes only if the target schedule has the same SeatId with
                            // BookedSeat equal to -1, the open state these checks rely on. A seat
                            // that is missing or taken gets message 2705 with the seat name and
                            // the new start date.
                            if (!rescheduledFacilitySeatsDTOList.Exists(facSeats => facSeats.SeatId == atbSeat.SeatId && facSeats.BookedSeat == -1))
                            {
                                validationErrorList.Add(new ValidationError("AttractionSchedule", "schedule", MessageContainerList.GetMessage(executionContext, 2705, atbSeat.SeatName, scheduleDetailsDTO.ScheduleFromDate.ToString())));
                            }
                        }
                    }
                    else
                    {
                        //check if seats can be mapped between both facilityMaps.
                        FacilityMapBL rescheduledFacilityMapBL = new FacilityMapBL(executionContext, scheduleDetailsDTO.FacilityMapDTO);
                        // Different maps: both maps' facility lists are loaded. Seats are first
                        // located through the old map's facilities and then checked for membership
                        // in the new map.
                        List<FacilityDTO> rescheduledFacilityDTOList = rescheduledFacilityMapBL.GetMappedFacilityDTOList();
                        FacilityMapBL oldBookingFacilityMapBL = new FacilityMapBL(executionContext, this.LineAtb.AttractionBookingDTO.FacilityMapId);
                        List<FacilityDTO> oldBookingFacilityDTOList = oldBookingFacilityMapBL.GetMappedFacilityDTOList();
                        FacilitySeatsBL facilitySeatsBL = new FacilitySeatsBL(executionContext);
                        List<FacilitySeatsDTO> rescheduledFacilitySeatsDTOList = new List<FacilitySeatsDTO>();
                        foreach (FacilityDTO facilityDTO in oldBookingFacilityDTOList)
                        {
                            // The old map's facilities are queried with the new schedule's id and
                            // date, so a seat is found here only if the old facilities hold it for
                            // the target slot.
                            List<FacilitySeatsDTO> rescheduledFacilitySeats = facilitySeatsBL.GetFacilitySeats(facilityDTO.FacilityId, scheduleDetailsDTO.ScheduleId, scheduleDetailsDTO.ScheduleFromDate);
                            if (rescheduledFacilitySeats != null && rescheduledFacilitySeats.Any())
                            {
                                rescheduledFacilitySeatsDTOList.AddRange(rescheduledFacilitySeats);
                            }
                        }
                        foreach (AttractionBookingSeatsDTO atbSeat in this.LineAtb.AttractionBookingDTO.AttractionBookingSeatsDTOList)
                        {
                            // Only SeatId is matched here, with no BookedSeat filter. This step
                            // checks where a seat lives, and availability is checked later.
                            FacilitySeatsDTO facilitySeatsDTO = rescheduledFacilitySeatsDTOList.Find(facSeat => facSeat.SeatId == atbSeat.SeatId);
                            if (facilitySeatsDTO != null)
                            {
                                // The seat exists but its facility is not among the new map's
                                // facilities, so it cannot move across; this is message 2706.
                                if (rescheduledFacilityDTOList != null && !rescheduledFacilityDTOList.Exists(facSeat => facSeat.FacilityId == facilitySeatsDTO.FacilityId))
                                {
                                    validationErrorList.Add(new ValidationError("AttractionSchedule", "schedule", MessageContainerList.GetMessage(executionContext, 2706, atbSeat.SeatName)));
                                }

                            }
                            else
                            {
                                // The seat was not found in any of the old map's facilities for
                                // the target slot; this is message 2707.
                                validationErrorList.Add(new ValidationError("AttractionSchedule", "schedule", MessageContainerList.GetMessage(executionContext, 2707, atbSeat.SeatName)));
                            }
                        }

                        // Availability in the new map is checked only when every seat mapped
                        // across. For example, a seat that already failed with 2707 is not also
                        // reported as 2705.
                        if (validationErrorList.Any() == false)
                        {
                            //check if all old seats are applicable as per current facility Group
                            rescheduledFacilitySeatsDTOList = new List<FacilitySeatsDTO>();
                            // The seat list is rebuilt from the new map's facilities so the
                            // open-seat test runs against the seats the rescheduled booking would
                            // actually use.
                            foreach (FacilityDTO facilityDTO in rescheduledFacilityDTOList)
                            {
                                List<FacilitySeatsDTO> rescheduledFacilitySeats = facilitySeatsBL.GetFacilitySeats(facilityDTO.FacilityId, scheduleDetailsDTO.ScheduleId, scheduleDetailsDTO.ScheduleFromDate);
                                if (rescheduledFacilitySeats != null && rescheduledFacilitySeats.Any())
                                {
                                    rescheduledFacilitySeatsDTOList.AddRange(rescheduledFacilitySeats);
                                }
                            }
                            foreach (AttractionBookingSeatsDTO atbSeat in this.LineAtb.AttractionBookingDTO.AttractionBookingSeatsDTOList)
                            {
                                if (!rescheduledFacilitySeatsDTOList.Exists(facSeats => facSeats.SeatId == atbSeat.SeatId && facSeats.BookedSeat == -1))
                                {
                                    validationErrorList.Add(new ValidationError("AttractionSchedule", "schedule", MessageContainerList.GetMessage(executionContext, 2705, atbSeat.SeatName, scheduleDetailsDTO.ScheduleFromDate.ToString())));
                                }
                            }
                        }
                    }
                }
                log.LogMethodExit(validationErrorList);
                return validationErrorList;
            }

            /// <summary>
            /// Returns the guest count from the line's current reservation schedule entry. Returns
            /// null when the line has no reservation schedules, or when that entry's GuestQuantity
            /// is itself null.
            /// </summary>
            public decimal? GetLineReservationGuestQuantity()
            {
                log.LogMethodEntry();
                decimal? guestQuantity = null;
                if (transactionReservationScheduleDTOList != null && transactionReservationScheduleDTOList.Any())
                {
                    // GetCurrentTransactionReservationScheduleDTO chooses which of the line's
                    // schedule entries counts as current. Only its GuestQuantity is read.
                    TransactionReservationScheduleDTO transactionReservationScheduleDTO = GetCurrentTransactionReservationScheduleDTO();
                    guestQuantity = transactionReservationScheduleDTO.GuestQuantity;
                }
                log.LogMethodExit(guestQuantity);
                return guestQuantity;
            }
            /// <summary>
            /// Replaces LineAtb with a booking on the new schedule. The new booking is built and
            /// saved first, and only then is the old one expired, both inside sqlTrx. A validation
            /// failure while building therefore leaves the old booking untouched.
            /// </summary>
            internal void RescheduleReservationAttraction(ExecutionContext executionContext,
                                                          List<MasterScheduleBL> masterScheduleBLList,
                                                          TransactionReservationScheduleDTO oldScheduleTRSDTOForBookingProduct,
                                                          TransactionReservationScheduleDTO rescheduledTRSDTOForBookingProduct,
                                                          int lineIndex, SqlTransaction sqlTrx)
            {
                log.LogMethodEntry(executionContext, masterScheduleBLList, oldScheduleTRSDTOForBookingProduct, rescheduledTRSDTOForBookingProduct, lineIndex, sqlTrx);
                //get attractionBookingDTO
                AttractionBookingDTO rescheduledAtbDTO = GetRescheduledATBDTO(executionContext, masterScheduleBLList, oldScheduleTRSDTOForBookingProduct, rescheduledTRSDTOForBookingProduct , lineIndex, sqlTrx);
                // GetRescheduledATBDTO reads LineAtb, so it has to run before LineAtb is
                // reassigned further down.
                AttractionBooking rescheduledBookingAtb = new AttractionBooking(executionContext, rescheduledAtbDTO);
                int cardId = -1;
                // The card id comes from the first seat of the old booking and is passed to Save
                // for the new one. With no seats it stays -1.
                if (LineAtb.AttractionBookingDTO.AttractionBookingSeatsDTOList != null && LineAtb.AttractionBookingDTO.AttractionBookingSeatsDTOList.Any())
                {
                    cardId = LineAtb.AttractionBookingDTO.AttractionBookingSeatsDTOList[0].CardId;
                }
                rescheduledBookingAtb.Save(cardId, sqlTrx);

                //Expire line atb
                LineAtb.Expire(sqlTrx);
                // From here on LineAtb refers to the saved rescheduled booking, which later calls
                // on this line will read.
                LineAtb = null;
                LineAtb = rescheduledBookingAtb;
                log.LogMethodExit();
            }

            /// <summary>
            /// Builds an unsaved booking DTO (id -1) for the new slot. It keeps the old booking's
            /// units, price, play, product, identifier and other carried fields. It returns null
            /// for non-attraction lines, for lines without a booking, and when masterScheduleBLList
            /// is null or empty. It throws ValidationException when no schedule fits, capacity is
            /// short, or a seat cannot move.
            /// </summary>
            private AttractionBookingDTO GetRescheduledATBDTO(ExecutionContext executionContext, List<MasterScheduleBL> masterScheduleBLList, TransactionReservationScheduleDTO oldScheduleTRSDTOForBookingProduct, TransactionReservationScheduleDTO rescheduledTRSDTOForBookingProduct, int lineIndex, SqlTransaction sqlTrx)
            {
                log.LogMethodEntry(executionContext, masterScheduleBLList, oldScheduleTRSDTOForBookingProduct, rescheduledTRSDTOForBookingProduct, lineIndex, sqlTrx);
                AttractionBookingDTO attractionBookingDTO = null;
                if (this.ProductTypeCode == ProductType_VALUES.ATTRACTION.ToString() 
                    && this.LineAtb != null
                    && this.LineAtb.AttractionBookingDTO != null)
                {
                    // The attraction keeps its position relative to the booking product slot.
                    // Example: old slot from 10:00, attraction from 11:00, so the offset is 1
                    // hour. With a new slot from 15:00 the attraction starts at 16:00. The end
                    // time is shifted the same way using the ToDate values.
                    TimeSpan scheduleFromTimeSpan = LineAtb.AttractionBookingDTO.ScheduleFromDate - oldScheduleTRSDTOForBookingProduct.ScheduleFromDate;
                    TimeSpan scheduleToTimeSpan = LineAtb.AttractionBookingDTO.ScheduleToDate - oldScheduleTRSDTOForBookingProduct.ScheduleToDate;
                    DateTime rescheduledAttractionFromTime = rescheduledTRSDTOForBookingProduct.ScheduleFromDate + scheduleFromTimeSpan;
                    DateTime rescheduledAttractionToTime = rescheduledTRSDTOForBookingProduct.ScheduleToDate + scheduleToTimeSpan;
                    log.LogVariableState("fromTimeSpan", scheduleFromTimeSpan);
                    log.LogVariableState("toTimeSpan", scheduleToTimeSpan);
                    log.LogVariableState("newSlotFromTime", rescheduledAttractionFromTime);
                    log.LogVariableState("newSlotToTime", rescheduledAttractionToTime);

                    MasterScheduleList masterScheduleList = new MasterScheduleList(executionContext);
                    if (masterScheduleBLList != null && masterScheduleBLList.Any())
                    {
                        // Times are encoded as hour plus minutes divided by 100, not as fractional
                        // hours. Example: 16:30 becomes 16 + Math.Round(0.30, 2) = 16.30, while
                        // 16:05 becomes 16.05.
                        decimal scheduleFrom = (decimal)(rescheduledAttractionFromTime.Hour + Math.Round(rescheduledAttractionFromTime.Minute / 100.00, 2));
                        decimal scheduleTo = (decimal)(rescheduledAttractionToTime.Hour + Math.Round(rescheduledAttractionToTime.Minute / 100.00, 2));
                        // Eligible schedules are searched for the new date and decimal time range,
                        // passing the booking's current facility map id and the ATTRACTION product
                        // type. Only the first result is used from here on.
                        List<ScheduleDetailsDTO> eligibleScheduleList = masterScheduleList.GetEligibleSchedules(masterScheduleBLList, rescheduledAttractionFromTime.Date, scheduleFrom, scheduleTo, LineAtb.AttractionBookingDTO.FacilityMapId,-1, PRODUCT_TYPE_ENUM.ATTRACTION.ToString());
                        if (eligibleScheduleList == null || !eligibleScheduleList.Any())
                        {
                            // Message 2700 reports the shifted from and to times that matched no
                            // schedule.
                            throw new ValidationException(MessageContainerList.GetMessage(executionContext, 2700, rescheduledAttractionFromTime, rescheduledAttractionToTime));
                        }

                        FacilityMapBL facilityMapBL = new FacilityMapBL(executionContext, eligibleScheduleList[0].FacilityMapDTO);
                        int bookedUnits = facilityMapBL.GetTotalBookedUnitsForAttraction(eligibleScheduleList[0].ScheduleFromDate, eligibleScheduleList[0].ScheduleToDate);
                        // RuleUnits, when present, overrides the schedule's TotalUnits as
                        // capacity. Example: 20 total and 15 booked leave 5 available. A line
                        // holding 6 units then fails with message 326 showing 6 and 5.
                        int totalUnits = eligibleScheduleList[0].RuleUnits.HasValue ? eligibleScheduleList[0].RuleUnits.Value : eligibleScheduleList[0].TotalUnits.Value;
                        int availableUnits = totalUnits - bookedUnits;
                        log.Info("bookedUnits: " + bookedUnits);
                        log.Info("totalUnits: " + totalUnits);
                        log.Info("availableUnits: " + availableUnits);
                        // bookedUnits counts every booking on the chosen map and slot. Units
                        // already held by this line are not subtracted unless the map's count
                        // leaves them out.
                        if (LineAtb.AttractionBookingDTO.BookedUnits > (totalUnits - bookedUnits))
                        {
                            throw new ValidationException(MessageContainerList.GetMessage(executionContext, 326, LineAtb.AttractionBookingDTO.BookedUnits, (totalUnits - bookedUnits)));
                        }
                        List<AttractionBookingSeatsDTO> attractionBookingSeatsDTOList = null;

                        if (LineAtb.AttractionBookingDTO != null
                        && LineAtb.AttractionBookingDTO.AttractionBookingSeatsDTOList != null
                        && LineAtb.AttractionBookingDTO.AttractionBookingSeatsDTOList.Any())
                        {
                            // The booking product slot's old map id is passed as oldFacilityMapId,
                            // so the same-map seat path runs only when the booking's map equals
                            // that slot's map.
                            attractionBookingSeatsDTOList = GetRescheduledBookingSeatDTOList(executionContext, oldScheduleTRSDTOForBookingProduct.FacilityMapId, eligibleScheduleList[0]);
                        }
                        // The new DTO takes schedule id, start date, play id, times, name, map id
                        // and end date from the chosen schedule. Ids that the save will assign are
                        // set to -1.
                        attractionBookingDTO = new AttractionBookingDTO(-1,
                                                                         eligibleScheduleList[0].ScheduleId,
                                                                         eligibleScheduleList[0].ScheduleFromDate,
                                                                         eligibleScheduleList[0].AttractionPlayId,
                                                                         LineAtb.AttractionBookingDTO.TrxId,
                                                                         DBLineId == 0 ? lineIndex + 1 : DBLineId,
                                                                         LineAtb.AttractionBookingDTO.BookedUnits,
                                                                         LineAtb.AttractionBookingDTO.ExpiryDate,
                                                                         null,
                                                                         executionContext.GetSiteId(),
                                                                         false,
                                                                         -1,
                                                                         null,
                                                                         ServerDateTime.Now,
                                                                         null,
                                                                         ServerDateTime.Now,
                                                                         LineAtb.AttractionBookingDTO.AttractionPlayName,
                                                                         LineAtb.AttractionBookingDTO.Price,
                                                                         LineAtb.AttractionBookingDTO.PromotionId,
                                                                         eligibleScheduleList[0].ScheduleFromTime,
                                                                         eligibleScheduleList[0].ScheduleToTime,
                                                                         LineAtb.AttractionBookingDTO.Identifier,
                                                                         eligibleScheduleList[0].ScheduleName,
                                                                         LineAtb.AttractionBookingDTO.AttractionProductId,
                                                                         eligibleScheduleList[0].FacilityMapId,
                                                                         eligibleScheduleList[0].ScheduleToDate,
                                                                         LineAtb.AttractionBookingDTO.ExternalSystemReference,
                                                                         -1,
                                                                         LineAtb.AttractionBookingDTO.ToString());
                        // The computed availability is attached so later steps can read it without
                        // querying again.
                        attractionBookingDTO.AvailableUnits = availableUnits;
                        if (attractionBookingSeatsDTOList != null && attractionBookingSeatsDTOList.Any())
                        {
                            // The seat rows are copied into a new list, so changes to the
                            // booking's list do not alter the list built here.
                            attractionBookingDTO.AttractionBookingSeatsDTOList = new List<AttractionBookingSeatsDTO>(attractionBookingSeatsDTOList);
                        }
                    }
                }
                log.LogMethodExit(attractionBookingDTO);
                return attractionBookingDTO;
            }

            /// <summary>
            /// Builds new, unsaved seat DTOs for the target schedule, one per seat of the current
            /// booking. It uses the same matching as AttractionSeatsValidation but throws
            /// ValidationException at the first failing seat. It returns an empty list when the
            /// booking has no seats.
            /// </summary>
            private List<AttractionBookingSeatsDTO> GetRescheduledBookingSeatDTOList(ExecutionContext executionContext, int oldFacilityMapId, ScheduleDetailsDTO scheduleDetailsDTO)
            {
                log.LogMethodEntry(executionContext, oldFacilityMapId, scheduleDetailsDTO);
                List<AttractionBookingSeatsDTO> attractionBookingSeatsDTOList = new List<AttractionBookingSeatsDTO>();

                if (this != null
                        && this.LineAtb != null
                        && this.LineAtb.AttractionBookingDTO != null && this.LineAtb.AttractionBookingDTO.AttractionBookingSeatsDTOList != null
                        && this.LineAtb.AttractionBookingDTO.AttractionBookingSeatsDTOList.Any())
                {

                    // The same-map check compares the booking's map with the map the caller
                    // passed, not with the target schedule's map.
                    if (LineAtb.AttractionBookingDTO.FacilityMapId == oldFacilityMapId)
                    {
                        FacilityMapBL rescheduledFacilityMapBL = new FacilityMapBL(executionContext, scheduleDetailsDTO.FacilityMapDTO);
                        List<FacilityDTO> facilityDTOList = rescheduledFacilityMapBL.GetMappedFacilityDTOList();
                        FacilitySeatsBL facilitySeatsBL = new FacilitySeatsBL(executionContext);
                        List<FacilitySeatsDTO> rescheduledFacilitySeatsDTOList = new List<FacilitySeatsDTO>();
                        foreach (FacilityDTO facilityDTO in facilityDTOList)
                        {
                            List<FacilitySeatsDTO> rescheduledFacilitySeats = facilitySeatsBL.GetFacilitySeats(facilityDTO.FacilityId, scheduleDetailsDTO.ScheduleId, scheduleDetailsDTO.ScheduleFromDate);
                            if (rescheduledFacilitySeats != null && rescheduledFacilitySeats.Any())
                            {
                                rescheduledFacilitySeatsDTOList.AddRange(rescheduledFacilitySeats);
                            }
                        }
                        foreach (AttractionBookingSeatsDTO atbSeat in this.LineAtb.AttractionBookingDTO.AttractionBookingSeatsDTOList)
                        {
                            // The seat must be present on the target schedule with BookedSeat
                            // equal to -1; otherwise message 2705 is thrown naming the seat and
                            // the new start date.
                            FacilitySeatsDTO facilitySeatsDTO = rescheduledFacilitySeatsDTOList.Find(facSeats => facSeats.SeatId == atbSeat.SeatId && facSeats.BookedSeat == -1);
                            if (facilitySeatsDTO == null)
                            {
                                throw new ValidationException(MessageContainerList.GetMessage(executionContext, 2705, atbSeat.SeatName, scheduleDetailsDTO.ScheduleFromDate.ToString()));
                            }
                            // Each new seat row keeps only the seat id and name from the old row.
                            // Ids and card are -1, the site comes from the execution context, and
                            // both timestamps are the server's current time.
                            AttractionBookingSeatsDTO attractionBookingSeatsDTO = new AttractionBookingSeatsDTO(-1,
                                                                                                                -1,
                                                                                                                atbSeat.SeatId,
                                                                                                                -1,
                                                                                                                string.Empty,
                                                                                                                false,
                                                                                                                executionContext.GetSiteId(),
                                                                                                                -1,
                                                                                                                string.Empty,
                                                                                                                ServerDateTime.Now,
                                                                                                                string.Empty,
                                                                                                                ServerDateTime.Now,
                                                                                                                atbSeat.SeatName);
                            attractionBookingSeatsDTOList.Add(attractionBookingSeatsDTO);
                        }
                    }
                    else
                    {
                        //check if seats can be mapped between both facilityMaps.
                        FacilityMapBL rescheduledFacilityMapBL = new FacilityMapBL(executionContext, scheduleDetailsDTO.FacilityMapDTO);
                        // Both maps are resolved so each seat can be traced from an old facility
                        // to one of the new map's facilities before availability is checked.
                        List<FacilityDTO> rescheduledFacilityDTOList = rescheduledFacilityMapBL.GetMappedFacilityDTOList();
                        FacilityMapBL oldBookingFacilityMapBL = new FacilityMapBL(executionContext, LineAtb.AttractionBookingDTO.FacilityMapId);
                        List<FacilityDTO> oldBookingFacilityDTOList = oldBookingFacilityMapBL.GetMappedFacilityDTOList();
                        FacilitySeatsBL facilitySeatsBL = new FacilitySeatsBL(executionContext);
                        List<FacilitySeatsDTO> rescheduledFacilitySeatsDTOList = new List<FacilitySeatsDTO>();
                        foreach (FacilityDTO facilityDTO in oldBookingFacilityDTOList)
                        {
                            List<FacilitySeatsDTO> rescheduledFacilitySeats = facilitySeatsBL.GetFacilitySeats(facilityDTO.FacilityId, scheduleDetailsDTO.ScheduleId, scheduleDetailsDTO.ScheduleFromDate);
                            if (rescheduledFacilitySeats != null && rescheduledFacilitySeats.Any())
                            {
                                rescheduledFacilitySeatsDTOList.AddRange(rescheduledFacilitySeats);
                            }
                        }
                        foreach (AttractionBookingSeatsDTO atbSeat in this.LineAtb.AttractionBookingDTO.AttractionBookingSeatsDTOList)
                        {
                            // Seats are located through the old map's facilities on the target
                            // slot using SeatId alone; availability is tested after the mapping
                            // succeeds.
                            FacilitySeatsDTO facilitySeatsDTO = rescheduledFacilitySeatsDTOList.Find(facSeat => facSeat.SeatId == atbSeat.SeatId);
                            if (facilitySeatsDTO != null)
                            {
                                // The seat's facility must belong to the new map, otherwise
                                // message 2706 is thrown.
                                if (rescheduledFacilityDTOList != null && !rescheduledFacilityDTOList.Exists(facSeat => facSeat.FacilityId == facilitySeatsDTO.FacilityId))
                                {
                                    throw new ValidationException(MessageContainerList.GetMessage(executionContext, 2706, atbSeat.SeatName));
                                }
                            }
                            else
                            {
                                // The seat was not found for the target slot under the old map, so
                                // message 2707 is thrown.
                                throw new ValidationException(MessageContainerList.GetMessage(executionContext, 2707, atbSeat.SeatName));
                            }
                        }

                        //check if all old seats are applicable as per current facility Group
                        rescheduledFacilitySeatsDTOList = new List<FacilitySeatsDTO>();
                        foreach (FacilityDTO facilityDTO in rescheduledFacilityDTOList)
                        {
                            List<FacilitySeatsDTO> rescheduledFacilitySeats = facilitySeatsBL.GetFacilitySeats(facilityDTO.FacilityId, scheduleDetailsDTO.ScheduleId, scheduleDetailsDTO.ScheduleFromDate);
                            if (rescheduledFacilitySeats != null && rescheduledFacilitySeats.Any())
                            {
                                rescheduledFacilitySeatsDTOList.AddRange(rescheduledFacilitySeats);
                            }
                        }
                        foreach (AttractionBookingSeatsDTO atbSeat in this.LineAtb.AttractionBookingDTO.AttractionBookingSeatsDTOList)
                        {
                            // This is the same open-seat rule as the same-map path, now checked
                            // against the new map's facilities.
                            FacilitySeatsDTO facilitySeatsDTO = rescheduledFacilitySeatsDTOList.Find(facSeats => facSeats.SeatId == atbSeat.SeatId && facSeats.BookedSeat == -1);
                            if (facilitySeatsDTO == null)
                            {
                                throw new ValidationException(MessageContainerList.GetMessage(executionContext, 2705, atbSeat.SeatName, scheduleDetailsDTO.ScheduleFromDate.ToString()));
                            }
                            AttractionBookingSeatsDTO attractionBookingSeatsDTO = new AttractionBookingSeatsDTO(-1,
                                                                                                                -1,
                                                                                                                atbSeat.SeatId,
                                                                                                                -1,
                                                                                                                string.Empty,
                                                                                                                false,
                                                                                                                executionContext.GetSiteId(),
                                                                                                                -1,
                                                                                                                string.Empty,
                                                                                                                ServerDateTime.Now,
                                                                                                                string.Empty,
                                                                                                                ServerDateTime.Now,
                                                                                                                atbSeat.SeatName);
                            attractionBookingSeatsDTOList.Add(attractionBookingSeatsDTO);
                        }
                    }
                }
                
                log.LogMethodExit(attractionBookingSeatsDTOList);
                return attractionBookingSeatsDTOList;
            }

            /// <summary>
            /// Swaps the reservation slots in TransactionReservationScheduleDTOList. It expects an
            /// uncancelled slot with TrxId -1, the new one not yet tied to a transaction, and an
            /// uncancelled slot with TrxId above -1, the current one. The new slot is saved and the
            /// old one expired within sqlTrx.
            /// </summary>
            internal void SaveRescheduledReservationSlot(ExecutionContext executionContext, SqlTransaction sqlTrx)
            {
                log.LogMethodEntry(executionContext, sqlTrx);
                
                // Both lookups run before the new slot takes the old TrxId. After that assignment
                // both slots would match TrxId > -1, and the second Find could return the wrong
                // entry.
                TransactionReservationScheduleDTO rescheduledReservationSlotDTO = TransactionReservationScheduleDTOList.Find(trs => trs.Cancelled == false && trs.TrxId == -1);
                TransactionReservationScheduleDTO oldReservationSlotDTO = TransactionReservationScheduleDTOList.Find(trs => trs.Cancelled == false && trs.TrxId > -1);
                // The positions are taken by reference now, so the list entries can be overwritten
                // in place after saving.
                int oldReservationSlotDTOIndex = TransactionReservationScheduleDTOList.IndexOf(oldReservationSlotDTO);
                int rescheduledReservationSlotDTOIndex = TransactionReservationScheduleDTOList.IndexOf(rescheduledReservationSlotDTO);
                TransactionReservationScheduleBL rescheduledReservationSlotBL = new TransactionReservationScheduleBL(executionContext, rescheduledReservationSlotDTO);
                // The new slot inherits the transaction id so it is saved against the same
                // transaction as the slot it replaces.
                rescheduledReservationSlotDTO.TrxId = oldReservationSlotDTO.TrxId; 
                rescheduledReservationSlotBL.Save(sqlTrx);
                TransactionReservationScheduleBL oldReservationSlotBL = new TransactionReservationScheduleBL(executionContext, oldReservationSlotDTO);
                // The old slot is expired only after the new one is saved, so within the
                // transaction a valid slot exists at each step.
                oldReservationSlotBL.ExpireSchedule(sqlTrx);
                // Both list entries are replaced with the DTOs held by the business objects, so
                // the list reflects whatever state Save and ExpireSchedule leave on them.
                TransactionReservationScheduleDTOList[rescheduledReservationSlotDTOIndex] = rescheduledReservationSlotBL.TransactionReservationScheduleDTO;
                TransactionReservationScheduleDTOList[oldReservationSlotDTOIndex] = oldReservationSlotBL.TransactionReservationScheduleDTO;
                log.LogMethodExit();
                
            }
            
        }
    }
}
