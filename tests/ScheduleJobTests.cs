/*
 * Runs the attraction and reservation schedule use cases against the example data, blocking,
 * unblocking or moving and then reading the result back through the list and view BLs.
 * DaySchedules is the common read-back for attraction day schedules, and callers judge it by the
 * rows that are active. After an unblock, no row for the day stays active. The use case objects
 * are static and shared by all tests, while Example.Use runs in the constructor before each test.
 * The last test repeats a facility block through the remote use case and checks the outcome with
 * the same local read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Meldavel.Core.GenericUtilities;
using Meldavel.Core.Utilities;
using Xunit;

namespace Meldavel.Fennetix.Transaction.Tests
{
    /// <summary>Blocking, unblocking and moving the example's schedules, attendees and external attributes, on the database.</summary>
    public class ScheduleJobTests
    {
        /// <summary>
        /// Static, so these are built once when the class is first used and serve every test.
        /// </summary>
        private static readonly LocalDayAttractionScheduleUseCases attractions = new LocalDayAttractionScheduleUseCases(Example.Site1);
        private static readonly LocalTransactionReservationScheduleUseCases reservations = new LocalTransactionReservationScheduleUseCases(Example.Site1);

        public ScheduleJobTests()
        {
            Example.Use();
        }

        private static List<DayAttractionScheduleDTO> DaySchedules(DateTime day)
        {
            // Searches day schedules by date formatted as yyyy-MM-dd; callers filter on IsActive
            // themselves.
            return new DayAttractionScheduleListBL(Example.Site1).GetAllDayAttractionScheduleList(
                new SearchParameterList<DayAttractionScheduleDTO.SearchByParameters> { { DayAttractionScheduleDTO.SearchByParameters.SCHEDULE_DATE, day.ToString("yyyy-MM-dd") } });
        }

        [Fact]
        public async Task BlockingADayBlocksEachScheduleAndUnblockingEndsTheBlocks()
        {
            DateTime day = new DateTime(2030, 1, 14);
            // Reason 1 with remarks storm blocks every schedule of the day.
            Assert.Equal("Success", await attractions.BlockDay(new BlockAttractionDayRequestDTO(day, 1, "storm", null)));
            // The day has two schedules, and both are now active and BLOCKED.
            Assert.Equal(new[] { "BLOCKED", "BLOCKED" }, DaySchedules(day).Where(d => d.IsActive).Select(d => d.ScheduleStatus));
            Assert.Equal("Success", await attractions.UnblockDay(new UnblockAttractionDayRequestDTO(day)));
            // After the unblock, the check is that no active row remains, not that a status has
            // changed.
            Assert.DoesNotContain(DaySchedules(day), d => d.IsActive);
        }

        [Fact]
        public async Task BlockingOneFacilityAndOneScheduleBlocksOnlyThose()
        {
            DateTime day = new DateTime(2030, 1, 15);
            // Only facility 11 is blocked, and two of its schedules end up active and blocked.
            Assert.Equal("Success", await attractions.BlockDayForFacility(11, new BlockAttractionDayRequestDTO(day, 1, "repair", null)));
            Assert.Equal(2, DaySchedules(day).Count(d => d.IsActive && d.ScheduleStatus == "BLOCKED"));
            Assert.Equal("Success", await attractions.UnblockDayForFacility(11, new UnblockAttractionDayRequestDTO(day)));
            Assert.DoesNotContain(DaySchedules(day), d => d.IsActive);
            day = day.AddDays(1);
            // On the next day, schedule 3 with the 10 to 11 window is refused with code 5562 and
            // the status BLOCKED in the message.
            ValidationException outsideTheWindow = await Assert.ThrowsAsync<ValidationException>(() => attractions.BlockSchedulesForFacility(11, 3, new BlockAttractionSchedulesRequestDTO(day, 1, "repair", null, day.AddHours(10), day.AddHours(11))));
            Assert.Equal("Message 5562: BLOCKED", outsideTheWindow.Message);
            // The 11 to 12 window is accepted, and only schedule 3 gets an active row.
            Assert.Equal("Success", await attractions.BlockSchedulesForFacility(11, 3, new BlockAttractionSchedulesRequestDTO(day, 1, "repair", null, day.AddHours(11), day.AddHours(12))));
            Assert.Equal(new[] { 3 }, DaySchedules(day).Where(d => d.IsActive).Select(d => d.AttractionScheduleId));
            Assert.Equal("Success", await attractions.UnblockSchedulesForFacility(11, 3, new UnblockAttractionSchedulesRequestDTO(day, day.AddHours(11), day.AddHours(12))));
            Assert.DoesNotContain(DaySchedules(day), d => d.IsActive);
        }

        [Fact]
        public async Task ShiftingAndMovingTakeTheBookingsToTheDestinationSchedule()
        {
            DateTime day = new DateTime(2030, 1, 17);
            // After MoveBookingsForFacility with 3 as its first argument, the view shows 0 and 2
            // booked units for its two schedules.
            Assert.Equal("Success", await attractions.MoveBookingsForFacility(3, new MoveAttractionSchedulesDTO(day, 3, 1, null)));
            FacilityMapAttractionScheduleViewBL view = new FacilityMapAttractionScheduleViewBL(Example.Site1, null);
            Assert.Equal(new int?[] { 0, 2 }, view.GetFacilityMapAttractionScheduleViewDTOList(day, null, -1, -1, true).Select(s => s.BookedUnits));
            // The active day row of schedule 3 after the move is the source for the shift.
            int late = DaySchedules(day).Single(d => d.IsActive && d.AttractionScheduleId == 3).DayAttractionScheduleId;
            Assert.Equal("Success", await attractions.ShiftSchedulesForFacility(late, new MoveAttractionSchedulesDTO(day, 1, 1, null)));
            // After the shift, the first schedule in the view holds the 2 booked units.
            Assert.Equal(2, view.GetFacilityMapAttractionScheduleViewDTOList(day, null, -1, -1, true).First().BookedUnits);
        }

        [Fact]
        public async Task BlockedRoomsShowInTheBlockedReservationViewsUntilUnblocked()
        {
            DateTime day = new DateTime(2030, 1, 15);
            // Reservation day block with reason 2.
            Assert.Equal("Success", await reservations.BlockDay(new BlockReservationDayRequestDTO(day, 2, "private", null)));
            var slots = new BlockedReservationSchedulesDayViewBL(Example.Site1).GetBlockedReservationSchedulesDayViewDTOList(day, 30);
            // Two slots at hour 14 and two at hour 15 are fully blocked, and no other slot is.
            Assert.Equal(new[] { 14, 14, 15, 15 }, slots.Where(s => s.RoomStatus == "FULLY_BLOCKED").Select(s => s.DisplayDateTime.Hour));
            Assert.Equal("Success", await reservations.UnblockDay(new UnblockReservationDayRequestDTO(day)));
            // After the unblock, every slot of the day reads OPEN.
            Assert.All(new BlockedReservationSchedulesDayViewBL(Example.Site1).GetBlockedReservationSchedulesDayViewDTOList(day, 30), s => Assert.Equal("OPEN", s.RoomStatus));
            day = day.AddDays(1);
            // On the next day, schedule 2 of facility 21 is blocked from 14 to 16.
            Assert.Equal("Success", await reservations.BlockSchedulesForFacility(21, 2, new BlockReservationSchedulesRequestDTO(day, 2, "private", null, day.AddHours(14), day.AddHours(16))));
            var week = new BlockedReservationSchedulesWeekViewBL(Example.Site1).GetBlockedReservationSchedulesWeekViewDTOList(day);
            // The week view entries within one day of it read OPEN, FULLY_BLOCKED, OPEN, so only
            // the blocked day changes.
            Assert.Equal(new[] { "OPEN", "FULLY_BLOCKED", "OPEN" }, week.Where(d => Math.Abs((d.DisplayDateTime.Date - day).TotalDays) <= 1).Select(d => d.RoomStatus));
        }

        [Fact]
        public void AReservationTransactionListsItsScheduleAndAttendees()
        {
            var schedule = new TransactionReservationScheduleListBL(Example.Site1).GetTransactionReservationScheduleDTOList(
                new SearchParameterList<TransactionReservationScheduleDTO.SearchByParameters> { { TransactionReservationScheduleDTO.SearchByParameters.TRX_ID, "1002" } }).Single();
            // Transaction 1002 is on schedule 2 with 12 guests.
            Assert.Equal(new[] { 2, 12 }, new[] { schedule.SchedulesId, schedule.GuestQuantity });
            // A new attendee saved for 1002 is listed after the one already in the data.
            new BookingAttendeeList(Example.Site1, new List<BookingAttendeeDTO> { new BookingAttendeeDTO { TrxId = 1002, Name = "Bea" } }).Save();
            var attendees = new BookingAttendeeList(Example.Site1).GetAllBookingAttendeeList(
                new SearchParameterList<BookingAttendeeDTO.SearchByParameters> { { BookingAttendeeDTO.SearchByParameters.TRX_ID, "1002" } });
            Assert.Equal(new[] { "Ada Moreau", "Bea" }, attendees.Select(a => a.Name));
        }

        [Fact]
        public void SavedInvoiceHashIsThePreviousHashOfTheNextTransaction()
        {
            // Saving the hash of 1002 makes it the previous hash returned for transaction 1003.
            new TrxExternalAttributeListBL(Example.Site1, new List<TrxExternalAttributeDTO> { new TrxExternalAttributeDTO { TransactionId = 1002, InvoiceHash = "hash-1002" } }).Save();
            Assert.Equal("hash-1002", new TrxExternalAttributeListBL(Example.Site1).GetPreviousInvoiceHash(new TransactionDTO { TransactionId = 1003 }, null));
            var search = new SearchParameterList<TrxExternalAttributeDTO.SearchByParameters> { { TrxExternalAttributeDTO.SearchByParameters.TRANSACTION_ID, "1002" } };
            TrxExternalAttributeDTO saved = new TrxExternalAttributeListBL(Example.Site1).GetTrxExternalAttributeDTOList(search).Single();
            // Changing one field on the saved DTO and saving it again updates the row and keeps
            // InvoiceHash.
            saved.QRString = "qr-1002";
            new TrxExternalAttributeBL(Example.Site1, saved).Save();
            Assert.Equal(new[] { "hash-1002", "qr-1002" }, new TrxExternalAttributeListBL(Example.Site1).GetTrxExternalAttributeDTOList(search).Select(a => new[] { a.InvoiceHash, a.QRString }).Single());
        }

        [Fact]
        public async Task BadRequestsEndInTheUseCasesOwnMessages()
        {
            // Empty remarks with reason 1 are rejected; only the code before the first colon,
            // 5158, is checked.
            ValidationException e = await Assert.ThrowsAsync<ValidationException>(() => attractions.BlockDay(new BlockAttractionDayRequestDTO(new DateTime(2030, 1, 23), 1, "", null)));
            Assert.Equal("Message 5158", e.Message.Split(':')[0]);
            // Reason -1 is rejected with 5266 among the collected messages.
            e = await Assert.ThrowsAsync<ValidationException>(() => reservations.BlockDay(new BlockReservationDayRequestDTO(new DateTime(2030, 1, 21), -1, "", null)));
            Assert.Contains("Message 5266", e.GetAllValidationErrorMessages());
        }

        [Fact]
        public async Task RemoteUseCasesRunTheLocalOnesOnTheWebServer()
        {
            DateTime day = new DateTime(2030, 1, 19);
            // The call goes through the web server, and DaySchedules still finds two blocked
            // schedules for the day.
            Assert.Equal("Success", await new RemoteDayAttractionScheduleUseCases(Example.Site1).BlockDayForFacility(11, new BlockAttractionDayRequestDTO(day, 1, "remote", null)));
            Assert.Equal(2, DaySchedules(day).Count(d => d.IsActive && d.ScheduleStatus == "BLOCKED"));
        }
    }
}
