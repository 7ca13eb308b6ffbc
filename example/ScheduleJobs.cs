/*
 * A table of named jobs for day and schedule blocking, attendee and external-attribute data: each
 * job receives an ExecutionContext and positional string arguments, parses them with Date and Int,
 * and either calls a schedule use case or runs a list search, then returns the result. Attractions
 * and Reservations choose the local or remote use cases on every call by reading the environment,
 * so the choice can change between jobs in the same process. Each use-case call returns a task,
 * and the job blocks on its Result until it finishes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Meldavel.Core.GenericUtilities;
using Meldavel.Core.Utilities;

namespace Meldavel.Fennetix.Transaction.Example
{
    /// <summary>
    /// Jobs of the attraction day schedules, reservation schedules, booking attendees and external attributes.
    /// The schedule use cases are the local ones, or the remote ones (posting to FENNETIX_SERVER_URL) when the
    /// setting FENNETIX_USE_CASES is "remote".
    /// </summary>
    internal static class ScheduleJobs
    {
        /// <summary>
        /// Arguments are read by position, so a missing one throws IndexOutOfRangeException and a
        /// malformed one throws FormatException before any use case runs. In the schedules jobs,
        /// the hour arguments are offsets from midnight of the parsed date: for
        /// attraction-block-schedules, a[4] = 9 and a[5] = 17 give a window from 09:00 to 17:00 of
        /// the day in a[2]. The search jobs pass a[0] through unparsed as the filter value.
        /// </summary>
        internal static readonly Dictionary<string, Func<ExecutionContext, string[], object>> Jobs = new Dictionary<string, Func<ExecutionContext, string[], object>>
        {
            { "attraction-block-day", (c, a) => Attractions(c).BlockDay(new BlockAttractionDayRequestDTO(Date(a, 0), Int(a, 1), "example", null)).Result },
            { "attraction-unblock-day", (c, a) => Attractions(c).UnblockDay(new UnblockAttractionDayRequestDTO(Date(a, 0))).Result },
            { "attraction-block-facility-day", (c, a) => Attractions(c).BlockDayForFacility(Int(a, 0), new BlockAttractionDayRequestDTO(Date(a, 1), Int(a, 2), "example", null)).Result },
            { "attraction-unblock-facility-day", (c, a) => Attractions(c).UnblockDayForFacility(Int(a, 0), new UnblockAttractionDayRequestDTO(Date(a, 1))).Result },
            { "attraction-block-schedules", (c, a) => Attractions(c).BlockSchedulesForFacility(Int(a, 0), Int(a, 1),
                  new BlockAttractionSchedulesRequestDTO(Date(a, 2), Int(a, 3), "example", null, Date(a, 2).AddHours(Int(a, 4)), Date(a, 2).AddHours(Int(a, 5)))).Result },
            { "attraction-unblock-schedules", (c, a) => Attractions(c).UnblockSchedulesForFacility(Int(a, 0), Int(a, 1),
                  new UnblockAttractionSchedulesRequestDTO(Date(a, 2), Date(a, 2).AddHours(Int(a, 3)), Date(a, 2).AddHours(Int(a, 4)))).Result },
            { "attraction-shift-schedules", (c, a) => Attractions(c).ShiftSchedulesForFacility(Int(a, 0), new MoveAttractionSchedulesDTO(Date(a, 1), Int(a, 2), Int(a, 3), null)).Result },
            { "attraction-move-bookings", (c, a) => Attractions(c).MoveBookingsForFacility(Int(a, 0), new MoveAttractionSchedulesDTO(Date(a, 1), Int(a, 2), Int(a, 3), null)).Result },
            { "attraction-day-schedules", (c, a) => new DayAttractionScheduleListBL(c).GetAllDayAttractionScheduleList(
                  new SearchParameterList<DayAttractionScheduleDTO.SearchByParameters> { { DayAttractionScheduleDTO.SearchByParameters.SCHEDULE_DATE, a[0] } }) },
            { "reservation-block-day", (c, a) => Reservations(c).BlockDay(new BlockReservationDayRequestDTO(Date(a, 0), Int(a, 1), "example", null)).Result },
            { "reservation-unblock-day", (c, a) => Reservations(c).UnblockDay(new UnblockReservationDayRequestDTO(Date(a, 0))).Result },
            { "reservation-block-schedules", (c, a) => Reservations(c).BlockSchedulesForFacility(Int(a, 0), Int(a, 1),
                  new BlockReservationSchedulesRequestDTO(Date(a, 2), Int(a, 3), "example", null, Date(a, 2).AddHours(Int(a, 4)), Date(a, 2).AddHours(Int(a, 5)))).Result },
            { "reservation-schedules-of", (c, a) => new TransactionReservationScheduleListBL(c).GetTransactionReservationScheduleDTOList(
                  new SearchParameterList<TransactionReservationScheduleDTO.SearchByParameters> { { TransactionReservationScheduleDTO.SearchByParameters.TRX_ID, a[0] } }) },
            { "attendees", (c, a) => new BookingAttendeeList(c).GetAllBookingAttendeeList(
                  new SearchParameterList<BookingAttendeeDTO.SearchByParameters> { { BookingAttendeeDTO.SearchByParameters.TRX_ID, a[0] } }) },
            { "attendee-save", (c, a) => new BookingAttendeeList(c, new List<BookingAttendeeDTO> { new BookingAttendeeDTO { TrxId = Int(a, 0), Name = a[1] } }).Save() },
            { "external-attributes-save", (c, a) =>
                {
                    // The save runs first, and a new list object then reads the rows back by
                    // transaction id. The result therefore shows what the database holds after the
                    // save, not the list that was passed in.
                    new TrxExternalAttributeListBL(c, new List<TrxExternalAttributeDTO> { new TrxExternalAttributeDTO { TransactionId = Int(a, 0), InvoiceHash = a[1] } }).Save();
                    // The filter takes the raw a[0] string, while the saved DTO used its parsed
                    // value. For a plain integer such as 42, both point to the same transaction.
                    return new TrxExternalAttributeListBL(c).GetTrxExternalAttributeDTOList(
                        new SearchParameterList<TrxExternalAttributeDTO.SearchByParameters> { { TrxExternalAttributeDTO.SearchByParameters.TRANSACTION_ID, a[0] } });
                } },
            { "external-attributes-save-empty", (c, a) => { new TrxExternalAttributeListBL(c, new List<TrxExternalAttributeDTO>()).Save(); return "saved, nothing to write"; } },
            { "previous-invoice-hash", (c, a) => new TrxExternalAttributeListBL(c).GetPreviousInvoiceHash(new TransactionDTO { TransactionId = Int(a, 0) }, null) },
            { "reservation-block-facility-day", (c, a) => Reservations(c).BlockDayForFacility(Int(a, 0), new BlockReservationDayRequestDTO(Date(a, 1), Int(a, 2), "example", null)).Result },
            { "reservation-unblock-facility-day", (c, a) => Reservations(c).UnblockDayForFacility(Int(a, 0), new UnblockReservationDayRequestDTO(Date(a, 1))).Result },
            { "reservation-unblock-schedules", (c, a) => Reservations(c).UnblockSchedulesForFacility(Int(a, 0), Int(a, 1),
                  new UnblockReservationSchedulesRequestDTO(Date(a, 2), Date(a, 2).AddHours(Int(a, 3)), Date(a, 2).AddHours(Int(a, 4)))).Result },
        };

        /// <summary>
        /// The comparison is exact and case-sensitive. When the variable is unset, or holds any
        /// other value such as "Remote", the local use cases are used.
        /// </summary>
        private static bool Remote { get { return Environment.GetEnvironmentVariable("FENNETIX_USE_CASES") == "remote"; } }

        private static IDayAttractionScheduleUseCases Attractions(ExecutionContext c)
        {
            // The cast gives both branches of the conditional the interface type, so either
            // implementation can be returned.
            return Remote ? (IDayAttractionScheduleUseCases)new RemoteDayAttractionScheduleUseCases(c) : new LocalDayAttractionScheduleUseCases(c);
        }

        private static ITransactionReservationScheduleUseCases Reservations(ExecutionContext c)
        {
            // This works the same way as Attractions, for the reservation schedule use cases.
            return Remote ? (ITransactionReservationScheduleUseCases)new RemoteTransactionReservationScheduleUseCases(c) : new LocalTransactionReservationScheduleUseCases(c);
        }

        /// <summary>
        /// Only an exact four-digit year, two-digit month and two-digit day are accepted. The time
        /// part is midnight, which is why the AddHours offsets in the jobs count from the start of
        /// the day.
        /// </summary>
        private static DateTime Date(string[] args, int index) { return DateTime.ParseExact(args[index], "yyyy-MM-dd", CultureInfo.InvariantCulture); }

        /// <summary>
        /// This uses the current culture. It throws on text that is not an integer or is outside
        /// the int range.
        /// </summary>
        private static int Int(string[] args, int index) { return int.Parse(args[index]); }
    }
}
