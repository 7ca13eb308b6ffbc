/*
 * Provides named reservation and waiver jobs for the program's job table, each taking the
 * command-line arguments after the job name as strings. A job either loads a saved transaction
 * through TransactionJobs.Load or builds a new one, then calls the library's transaction methods
 * in a fixed order. It returns an anonymous object of before-and-after snapshots, or a message
 * string when a step refuses. Database work that must succeed as a whole runs inside a
 * FennetixDBTransaction that is begun and ended around it. The entries share the Load, Slots and
 * Int helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Customer;
using Meldavel.Fennetix.Product;

namespace Meldavel.Fennetix.Transaction.Example
{
    /// <summary>
    /// Jobs of waivers on lines, reservations (reschedule, cancellation charges, attendees, a party room slot booked), the transaction's customer
    /// and membership reward lines, a booking found by its event code. The reservation of the data is transaction 3001 (party room, 2030-01-20 14:00).
    /// </summary>
    internal static class ReservationJobs
    {
        /// <summary>
        /// Keys are job names; values take the execution context and the arguments after the job
        /// name. Arguments are positional, and a missing one makes Int or the array index throw,
        /// which Program reports as an error with exit code 1.
        /// </summary>
        internal static readonly Dictionary<string, Func<ExecutionContext, string[], object>> Jobs = new Dictionary<string, Func<ExecutionContext, string[], object>>
        {
            { "trx-waivers", (c, a) =>
                {
                    // a line of a product that needs waivers, and the customer's signed waivers mapped to it as the POS maps them
                    Utilities u = new Utilities(c);
                    // Arguments: product id, then customer id. The sale is built in memory, and
                    // this job calls no save.
                    Transaction trx = new Transaction(u);
                    string message = string.Empty;
                    // createTransactionLine returns a non-zero code on failure and fills message,
                    // which the job then returns as its result.
                    if (trx.createTransactionLine(null, Int(a, 0), 1, ref message) != 0)
                    {
                        return message;
                    }
                    CustomerDTO customer = new CustomerBL(c, Int(a, 1)).CustomerDTO;
                    // Taken before the customer's waivers are mapped, so it can be compared with
                    // PendingAfter.
                    List<int> pending = trx.GetPendingWaiversDTOList().Select(w => w.WaiverSetDetailId).ToList();
                    // Any validation error stops the job before mapping; the errors are returned
                    // as their messages joined by semicolons.
                    List<ValidationError> expired = trx.ValidateCustomerSignedWaiverExpiryDate(customer, 0);
                    if (expired.Any())
                    {
                        return string.Join("; ", expired.Select(e => e.Message));
                    }
                    // Index 0 is the first transaction line of the sale, the one created for the
                    // product; Signed reads its WaiverSignedDTOList after this call.
                    trx.MapCustomerWaiversToLine(0, customer);
                    return new
                    {
                        Required = trx.WaiverSignatureRequired(), PendingBefore = pending,
                        Signed = trx.TrxLines[0].WaiverSignedDTOList.Select(w => new { w.WaiverSetDetailId, w.CustomerSignedWaiverId }),
                        PendingAfter = trx.GetPendingWaiversDTOList().Select(w => w.WaiverSetDetailId), StillPending = trx.IsWaiverSignaturePending()
                    };
                } },
            { "trx-reschedule", (c, a) =>
                {
                    // the reservation's schedule moved to the same schedule on another day, validated and saved in one database transaction
                    Utilities u = new Utilities(c);
                    // Arguments: transaction id, then the new day as yyyy-MM-dd.
                    Transaction trx = Load(u, Int(a, 0));
                    Transaction.TransactionLine scheduleLine = trx.GetBookingProductParentScheduleLine();
                    if (scheduleLine == null)
                    {
                        return "Transaction " + a[0] + " has no booking under a schedule line";
                    }
                    // The current schedule supplies the facility map, the schedule id and the
                    // guest quantity that the new slot must keep.
                    TransactionReservationScheduleDTO current = scheduleLine.GetCurrentTransactionReservationScheduleDTO();
                    DateTime day = DateTime.ParseExact(a[1], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    // The new slot must have the same facility map and schedule on the chosen day;
                    // for example, schedule 5 of map 2 is searched for as map 2, schedule 5 in the
                    // new day's list.
                    FacilityMapReservationScheduleViewDTO slot = new FacilityMapReservationScheduleViewBL(c, null).GetFacilityMapReservationScheduleViewDTOList(day, null, -1, -1, true, false)
                        .Find(s => s.FacilityMapId == current.FacilityMapId && s.ScheduleId == current.SchedulesId);
                    if (slot == null)
                    {
                        return "No schedule " + current.SchedulesId + " on " + a[1];
                    }
                    // Only the dates and the name come from the new slot; the guest quantity is
                    // carried over from the current schedule.
                    scheduleLine.SetTransactionReservationScheduleDTO(c, new TransactionReservationScheduleDTO { GuestQuantity = current.GuestQuantity, SchedulesId = slot.ScheduleId,
                        ScheduleName = slot.ScheduleName, ScheduleFromDate = slot.ScheduleDateFrom, ScheduleToDate = slot.ScheduleDateTo, FacilityMapId = slot.FacilityMapId, ScheduleStatus = "OPEN" });
                    // Validation returns errors grouped by line, which are flattened to "product
                    // name: message" text, so one refused line stops the whole reschedule before
                    // RescheduleReservation is called.
                    List<string> errors = trx.ValidateRescheduleReservation(false).SelectMany(l => l.Value.Select(e => l.Key.ProductName + ": " + e.Message)).ToList();
                    if (errors.Any())
                    {
                        return string.Join("; ", errors);
                    }
                    // RescheduleReservation runs on this scope's SQL transaction, so its writes
                    // share one database transaction, which EndTransaction then ends.
                    using (FennetixDBTransaction dbTransaction = new FennetixDBTransaction())
                    {
                        dbTransaction.BeginTransaction();
                        trx.RescheduleReservation(false, dbTransaction.SQLTrx);
                        dbTransaction.EndTransaction();
                    }
                    // Reloaded from the database, so the result shows what was saved rather than
                    // the in-memory state.
                    Transaction saved = Load(u, trx.Trx_id);
                    return new
                    {
                        saved.Trx_id, saved.TrxDate, Schedules = saved.TrxLines.Where(l => l.TransactionReservationScheduleDTOList != null).SelectMany(l => l.TransactionReservationScheduleDTOList)
                            .Select(s => new { s.TrxReservationScheduleId, s.ScheduleFromDate, s.ScheduleToDate, s.Cancelled }),
                        Attractions = saved.TrxLines.Where(l => l.LineAtb != null).Select(l => new { l.ProductName, l.LineAtb.AttractionBookingDTO.BookedUnits, l.LineAtb.AttractionBookingDTO.ScheduleFromDate })
                    };
                } },
            { "trx-cancellation-charge", (c, a) =>
                {
                    // before a reservation is cancelled, the POS adds the cancellation products of its facility maps that it lacks
                    Utilities u = new Utilities(c);
                    Transaction trx = Load(u, Int(a, 0));
                    // Argument: transaction id. Whether the charge already exists is read first,
                    // because a reservation that already has it gets no second set of lines.
                    bool hadCharge = trx.HasBookingCancellationCharge(null);
                    List<ProductsDTO> products = trx.GetBookingCancellationChargeProducts(null) ?? new List<ProductsDTO>();
                    string message = string.Empty;
                    // When a charge is present, the loop runs over an empty list and adds no
                    // lines, yet Products still lists what the facility maps offer. Otherwise each
                    // product is added at quantity 1. No save is called, so the lines stay on the
                    // loaded transaction in memory.
                    foreach (ProductsDTO product in hadCharge ? new List<ProductsDTO>() : products)
                    {
                        if (trx.createTransactionLine(null, product.ProductId, 1, ref message) != 0)
                        {
                            return message;
                        }
                    }
                    // HasCharge, read after the loop, shows whether the added lines now count as
                    // the cancellation charge.
                    return new
                    {
                        HadCharge = hadCharge, Products = products.Select(p => p.ProductName), HasCharge = trx.HasBookingCancellationCharge(null),
                        ChargeLines = (trx.GetBookingCancellationChargeLines(null) ?? new List<Transaction.TransactionLine>()).Select(l => new { l.ProductName, l.Price, l.LineAmount })
                    };
                } },
            { "trx-attendees", (c, a) =>
                {
                    // the customer added to the attendees of the reservation, or with "remove" the attendee of the customer removed (a saved
                    // one marked inactive), saved against its booking; the attendee customers before and after
                    Utilities u = new Utilities(c);
                    // Arguments: transaction id, customer id, and optionally the word remove.
                    Transaction trx = Load(u, Int(a, 0));
                    CustomerDTO customer = new CustomerBL(c, Int(a, 1)).CustomerDTO;
                    if (customer == null)
                    {
                        return "No customer " + a[1];
                    }
                    // ToList fixes the attendee list before the change; a deferred query would
                    // instead show the list after it.
                    var before = trx.GetAttendeeCustomers().Select(x => new { x.Id, x.FirstName }).ToList();
                    if (a.Length > 2 && a[2] == "remove")
                    {
                        // Only an active attendee of this customer can be removed; one that is
                        // already inactive counts as absent and yields the message below.
                        BookingAttendeeDTO attendee = trx.BookingAttendeeList.Find(b => b.IsActive && b.CustomerId == customer.Id);
                        if (attendee == null)
                        {
                            return "Customer " + a[1] + " is no attendee of transaction " + a[0];
                        }
                        trx.RemoveReservationAttendees(attendee);
                    }
                    else
                    {
                        trx.AddUpdateCustomerAsTransactionAttendees(customer);
                    }
                    // executeScalar gives null when the transaction has no Bookings row, and the
                    // attendees are then saved with booking id -1.
                    object bookingId = u.executeScalar("select BookingId from Bookings where TrxId = @trxId", new System.Data.SqlClient.SqlParameter("@trxId", trx.Trx_id));
                    // Attendees in the result is read back from storage by TRX_ID, while
                    // CustomersAfter comes from the in-memory list, so the two can be compared.
                    bool saved = trx.SaveTransactionAttendees(null, bookingId == null ? -1 : Convert.ToInt32(bookingId));
                    return new
                    {
                        Saved = saved, Active = trx.HasActiveAttendeeList(), CustomersBefore = before,
                        CustomersAfter = trx.GetAttendeeCustomers().Select(x => new { x.Id, x.FirstName }), CustomerIdsAfter = trx.GetAttendeeCustomerIds(),
                        Attendees = new BookingAttendeeList(c).GetAllBookingAttendeeList(new List<KeyValuePair<BookingAttendeeDTO.SearchByParameters, string>>
                            { new KeyValuePair<BookingAttendeeDTO.SearchByParameters, string>(BookingAttendeeDTO.SearchByParameters.TRX_ID, a[0]) })
                            .Select(b => new { b.Id, b.BookingId, b.Name, b.Gender, b.PhoneNumber, b.Email, b.CustomerId, b.IsActive })
                    };
                } },
            { "trx-reserve", (c, a) =>
                {
                    // a party room slot booked at the POS: a free slot of the facility map's reservation slots held by the line of the rental
                    // product, which saves its reservation schedule at once; paid in cash and saved, or with "drop" the line dropped before the
                    // save, its unsaved schedule cleared as the POS clears it
                    Utilities u = new Utilities(c);
                    // Arguments: rental product id, facility map id, schedule id, day as
                    // yyyy-MM-dd, guest quantity, and optionally the word drop.
                    DateTime day = DateTime.ParseExact(a[3], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    // Only a slot that Slots offers for that day can be booked; an unknown slot,
                    // or one without room, gives the message below.
                    FacilityMapReservationScheduleViewDTO slot = Slots(c, day).Find(s => s.FacilityMapId == Int(a, 1) && s.ScheduleId == Int(a, 2));
                    if (slot == null)
                    {
                        return "Facility map " + a[1] + " offers no schedule " + a[2] + " on " + a[3];
                    }
                    // The schedule copies the slot's dates and name, is marked OPEN, and carries
                    // the guest quantity given on the command line.
                    TransactionReservationScheduleDTO schedule = new TransactionReservationScheduleDTO { GuestQuantity = Int(a, 4), SchedulesId = slot.ScheduleId, ScheduleName = slot.ScheduleName,
                        ScheduleFromDate = slot.ScheduleDateFrom, ScheduleToDate = slot.ScheduleDateTo, FacilityMapId = slot.FacilityMapId, ScheduleStatus = "OPEN" };
                    Transaction trx = new Transaction(u);
                    string message = string.Empty;
                    if (trx.createTransactionLine(null, Int(a, 0), schedule, null, -1, 1, ref message) != 0)
                    {
                        return message;
                    }
                    if (a.Length > 5 && a[5] == "drop")
                    {
                        // The offering while the slot is held is materialized with ToList, so it
                        // is not re-evaluated after ClearUnSavedSchedules.
                        IEnumerable<object> held = Slots(c, day).Select(s => new { s.FacilityMapId, s.ScheduleId, s.ScheduleDateFrom }).ToList();
                        trx.ClearUnSavedSchedules(null);
                        // Dropped shows the schedule object that was passed to
                        // createTransactionLine, as it stands after the clear; OfferedAfter calls
                        // Slots again to get the fresh offering.
                        return new
                        {
                            OfferedWhileHeld = held, Dropped = new { schedule.TrxReservationScheduleId, schedule.TrxId, schedule.Cancelled, schedule.ExpiryDate },
                            OfferedAfter = Slots(c, day).Select(s => new { s.FacilityMapId, s.ScheduleId, s.ScheduleDateFrom })
                        };
                    }
                    // A non-zero result from TransactionJobs.Pay stops the job with its message;
                    // on success, message is handed to the summary.
                    if (TransactionJobs.Pay(trx, 1, ref message) != 0)
                    {
                        return message;
                    }
                    // The reservation is read from a fresh load of the saved sale, not from the
                    // in-memory lines.
                    return new
                    {
                        Sale = TransactionJobs.Summary(trx, message),
                        Reservation = Load(u, trx.Trx_id).TrxLines.Where(l => l.TransactionReservationScheduleDTOList != null).Select(l => new
                        {
                            l.ProductName, GuestQuantity = l.GetLineReservationGuestQuantity(), Schedules = l.TransactionReservationScheduleDTOList.Select(s => new { s.TrxReservationScheduleId, s.TrxId,
                                s.LineId, s.FacilityMapId, s.SchedulesId, s.ScheduleName, s.ScheduleFromDate, s.ScheduleToDate, s.GuestQuantity, s.Cancelled })
                        })
                    };
                } },
            { "trx-customer", (c, a) =>
                {
                    // a sale for a customer registered at the POS: the customer saved, the order saved for them, the guest contact stored on it
                    Utilities u = new Utilities(c);
                    // Arguments: product id, first name, e-mail, and optionally a phone number.
                    Transaction trx = new Transaction(u);
                    string message = string.Empty;
                    if (trx.createTransactionLine(null, Int(a, 0), 1, ref message) != 0)
                    {
                        return message;
                    }
                    trx.customerDTO = new CustomerDTO { FirstName = a[1], Email = a[2], PhoneNumber = a.Length > 3 ? a[3] : null };
                    // SavedCustomerId in the result reads back the customer id written on the
                    // header, so it can be compared with the id the saved customer received.
                    trx.SaveCustomer(null);
                    if (trx.SaveOrder(ref message) != 0)
                    {
                        return message;
                    }
                    // Runs after SaveOrder; the read below then finds the header by the sale's
                    // Trx_id.
                    trx.SetGuestContactInfo(a[2], a.Length > 3 ? a[3] : null);
                    // The guest contact columns are decrypted in SQL with DECRYPTBYPASSPHRASE and
                    // the CUSTOMER_ENCRYPTION_PASS_PHRASE default, while CustomerIdentifier is
                    // decrypted in C# by Encryption.Decrypt. Rows[0] throws when no header row is
                    // found.
                    System.Data.DataRow header = u.executeDataTable(@"select CustomerId, CustomerIdentifier, convert(nvarchar(max), decryptbypassphrase(@passPhrase, GuestContactEmail)) GuestContactEmail,
                            convert(nvarchar(max), decryptbypassphrase(@passPhrase, GuestContactNumber)) GuestContactNumber from trx_header where TrxId = @trxId",
                        new System.Data.SqlClient.SqlParameter("@passPhrase", FennetixDefaultContainerList.GetFennetixDefault(c, "CUSTOMER_ENCRYPTION_PASS_PHRASE")),
                        new System.Data.SqlClient.SqlParameter("@trxId", trx.Trx_id)).Rows[0];
                    return new
                    {
                        trx.Trx_id, CustomerId = trx.customerDTO.Id, SavedCustomerId = header["CustomerId"], CustomerIdentifier = Encryption.Decrypt(header["CustomerIdentifier"].ToString()),
                        GuestContactEmail = header["GuestContactEmail"], GuestContactNumber = header["GuestContactNumber"]
                    };
                } },
            { "trx-membership-reward", (c, a) =>
                {
                    // the reward product of a membership given to the member's card at no charge and saved, as the membership job runs it
                    Utilities u = new Utilities(c);
                    // Arguments: four integers and a number parsed with the invariant culture,
                    // passed in order to CreateMembershipRewardTransactionLine together with the
                    // flags Y and N and the server's current date.
                    Transaction trx = new Transaction(u);
                    string message = string.Empty;
                    using (FennetixDBTransaction dbTransaction = new FennetixDBTransaction())
                    {
                        dbTransaction.BeginTransaction();
                        trx.CreateMembershipRewardTransactionLine(Int(a, 0), Int(a, 1), Int(a, 2), Int(a, 3), "Y", "N", double.Parse(a[4], CultureInfo.InvariantCulture), ServerDateTime.Now.Date, dbTransaction.SQLTrx);
                        // Creating the line and saving the sale share one SQL transaction: a
                        // non-zero save code rolls both back and returns message; otherwise
                        // EndTransaction ends the transaction.
                        if (trx.SaveTransacation(dbTransaction.SQLTrx, ref message) != 0)
                        {
                            dbTransaction.RollBack();
                            return message;
                        }
                        dbTransaction.EndTransaction();
                    }
                    // Games lists the cardGames rows written with this transaction's id, showing
                    // the reward as it was recorded.
                    return new
                    {
                        trx.Trx_id, Status = trx.Status.ToString(), trx.Net_Transaction_Amount, trx.Remarks, Customer = trx.customerDTO == null ? null : trx.customerDTO.FirstName,
                        Lines = trx.TrxLines.Select(l => new { l.ProductName, l.Price, l.LineAmount, l.MembershipId, l.MembershipRewardsId }),
                        Games = u.executeDataTable("select game_id, quantity, BalanceGames, MembershipId, MembershipRewardsId, ExpireWithMembership from cardGames where TrxId = @trxId",
                            new System.Data.SqlClient.SqlParameter("@trxId", trx.Trx_id))
                    };
                } },
            { "event-code", (c, a) =>
                {
                    // a booking found by its booking reference or its transaction's OTP: its waiver sets, the participants still to sign
                    // for each of its products, and whether the customers given can be added to it
                    TransactionUtils utils = new TransactionUtils(new Utilities(c));
                    // Argument: a booking reference or OTP, then any number of customer ids. The
                    // waiver sets and the transaction are both looked up by that same code.
                    List<Meldavel.Fennetix.Waiver.WaiverSetDTO> waiverSets = utils.GetEventCodeWaiverSetDTOList(a[0]);
                    Transaction trx = utils.GetEventCodeTransaction(a[0]);
                    List<CustomerDTO> customers = a.Skip(1).Select(id => new CustomerBL(c, int.Parse(id)).CustomerDTO).ToList();
                    // CanAdd is null when no customer ids follow the code, so CanAddToEventCode
                    // runs only when there are customers to check. PendingSigning has one entry
                    // per distinct product id; for example, three lines of two products yield two
                    // entries.
                    return new
                    {
                        trx.Trx_id, trx.Trx_No, trx.TrxDate, Status = trx.Status.ToString(),
                        WaiverSets = waiverSets.Select(s => new { s.WaiverSetId, s.Name, Waivers = s.WaiverSetDetailDTOList.Select(d => d.WaiverSetDetailId) }),
                        PendingSigning = trx.TrxLines.Select(l => l.ProductID).Distinct().Select(p => new { ProductId = p, Participants = trx.GetCountOfParticipantsRequireWiaverSigning(p),
                            Lines = trx.GetWaiverPendingLinesForTheProduct(p).Select(l => new { l.DBLineId, l.ProductName }) }),
                        CanAdd = customers.Any() ? utils.CanAddToEventCode(a[0], customers) : (bool?)null
                    };
                } },
            { "event-code-waiver", (c, a) =>
                {
                    // the waiver screen on a line of the booking: a customer's signed waiver mapped, the line's customer shown, the mapping removed
                    Transaction trx = new TransactionUtils(new Utilities(c)).GetEventCodeTransaction(a[0]);
                    // Arguments: event code, index of the transaction line, then the customer
                    // signed waiver id.
                    int line = Int(a, 1);
                    Meldavel.Fennetix.Customer.Waivers.CustomerSignedWaiverDTO signed = new Meldavel.Fennetix.Customer.Waivers.CustomerSignedWaiverBL(c, Int(a, 2)).GetCustomerSignedWaiverDTO;
                    if (signed == null)
                    {
                        return "No signed waiver " + a[2];
                    }
                    // The waiver is found by the signed waiver's set detail id; Single throws
                    // unless exactly one waiver matches.
                    Meldavel.Fennetix.Waiver.WaiversDTO waiver = new Meldavel.Fennetix.Waiver.WaiversListBL(c).GetWaiversDTOList(new List<KeyValuePair<Meldavel.Fennetix.Waiver.WaiversDTO.SearchByWaivers, string>>
                        { new KeyValuePair<Meldavel.Fennetix.Waiver.WaiversDTO.SearchByWaivers, string>(Meldavel.Fennetix.Waiver.WaiversDTO.SearchByWaivers.WAIVER_SET_DETAIL_ID_LIST, signed.WaiverSetDetailId.ToString()) }).Single();
                    // Kept as a function so that each call takes a snapshot of the lines at that
                    // moment: once after mapping and once after removal. ToList forces the
                    // evaluation at that point.
                    Func<object> lines = () => trx.TrxLines.Select((l, i) => new { Line = i, Customer = trx.GetMappedCustomerForWaiver(i) == null ? null : trx.GetMappedCustomerForWaiver(i).FirstName,
                        Pending = trx.GetTransactionLinesPendingWaiverSign().Contains(l) }).ToList();
                    trx.MapCustomerSignedWaiver(waiver, signed.CustomerSignedWaiverId);
                    object mapped = lines();
                    // The mapped customer is read before RemoveMappedWaivers clears the mapping of
                    // that line.
                    CustomerDTO customer = trx.GetMappedCustomerForWaiver(line);
                    trx.RemoveMappedWaivers(line);
                    return new { trx.Trx_id, waiver.WaiverSetDetailId, MappedCustomer = customer == null ? null : customer.FirstName, Mapped = mapped, AfterRemove = lines() };
                } },
        };

        /// <summary>
        /// Reuses TransactionJobs' loading of a saved transaction by id.
        /// </summary>
        private static Transaction Load(Utilities utilities, int trxId) { return TransactionJobs.Load(utilities, trxId); }

        /// <summary>The reservation slots with room left that day, as the job reservation-schedules lists them.</summary>
        private static List<FacilityMapReservationScheduleViewDTO> Slots(ExecutionContext c, DateTime day)
        {
            // Queried afresh on each call, so the drop branch of trx-reserve sees the offering
            // both while the line holds its slot and again after the clear.
            return new FacilityMapReservationScheduleViewBL(c, null).GetFacilityMapReservationScheduleViewDTOList(day, null, -1, -1, true);
        }

        /// <summary>
        /// int.Parse throws FormatException on non-numeric text, and a missing argument throws
        /// IndexOutOfRangeException; Program prints either one as an error.
        /// </summary>
        private static int Int(string[] args, int index) { return int.Parse(args[index]); }
    }
}
