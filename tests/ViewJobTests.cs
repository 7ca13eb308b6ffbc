/*
 * Example points the data folder at the example's data, and ViewJobTests checks the views against
 * the counts that data holds. The calendar, facility-map and summary views are queried for
 * Example.Day and the days on each side of it. Every view is built with Site1.
 */
using System;
using System.IO;
using System.Linq;
using Meldavel.Core.GenericUtilities;
using Meldavel.Core.Utilities;
using Xunit;

namespace Meldavel.Fennetix.Transaction.Tests
{
    /// <summary>The example's records: its data folder and the database that the start script makes from it.</summary>
    internal static class Example
    {
        /// <summary>
        /// All example-data tests share this context. Unlike the other files' contexts, it passes 1
        /// as the fourth and fifth arguments and names POS-1.
        /// </summary>
        internal static readonly ExecutionContext Site1 = new ExecutionContext("test", 1, 1, 1, 1, false, -1, "", "", "POS-1");
        /// <summary>
        /// Every view query is based on this day; neighbouring days are reached with AddDays.
        /// </summary>
        internal static readonly DateTime Day = new DateTime(2030, 1, 18);

        internal static void Use()
        {
            // The path is resolved four levels above the test binaries' base directory and then
            // made absolute.
            Environment.SetEnvironmentVariable("FENNETIX_DATA_FOLDER", Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../example/data")));
        }
    }

    /// <summary>The calendar, facility-map and summary views on the example's schedules, bookings and reservations.</summary>
    public class ViewJobTests
    {
        public ViewJobTests()
        {
            Example.Use();
        }

        [Fact]
        public void AttractionCalendarsCountTheSlotsAndTheUnitsBookedOnThem()
        {
            var month = new AttractionCalendarMonthViewBL(Example.Site1).GetAttractionCalendarMonthViewDTOList(Example.Day);
            // For Day, the month view counts 40 slots in total and 4 units booked.
            Assert.Equal(new[] { 40, 4 }, new[] { month.Single(d => d.BusinessDay == Example.Day).AttractionTotalSlotCount, month.Single(d => d.BusinessDay == Example.Day).AttractionBookedCount });
            var week = new AttractionCalendarWeekViewBL(Example.Site1).GetAttractionCalendarWeekViewDTOList(Example.Day);
            Assert.Equal(7, week.Count);
            // The week view returns seven days, and the day before Day has 2 booked slots.
            Assert.Equal(2, week.Single(d => d.BusinessDay == Example.Day.AddDays(-1)).BookedSlotCount);
        }

        [Fact]
        public void AttractionDayViewPlacesEachScheduleOfTheDayWithItsBookedUnits()
        {
            var day = new AttractionCalendarDayViewBL(Example.Site1).GetAttractionCalendarDayViewDTOList(Example.Day, 30);
            // Ordered by start time, the earlier schedule has 4 booked units and the later one has
            // none.
            Assert.Equal(new int?[] { 4, 0 }, day.OrderBy(d => d.DisplayStartTime).Select(d => d.BookedUnits));
        }

        [Fact]
        public void FacilityMapAttractionViewListsAndCountsTheDaySchedules()
        {
            FacilityMapAttractionScheduleViewBL view = new FacilityMapAttractionScheduleViewBL(Example.Site1, null);
            var schedules = view.GetFacilityMapAttractionScheduleViewDTOList(Example.Day, null, -1, -1, true);
            Assert.Equal(new[] { "Morning jump", "Late jump" }, schedules.Select(s => s.ScheduleName));
            Assert.Equal(4, schedules[0].BookedUnits);
            // The count matches the two schedules listed.
            Assert.Equal(2, view.GetFacilityScheduleViewCount(Example.Day, null, -1, -1, true));
        }

        [Fact]
        public void FacilityMapReservationViewOffersOnlySlotsWithRoomLeft()
        {
            FacilityMapReservationScheduleViewBL view = new FacilityMapReservationScheduleViewBL(Example.Site1, null);
            // No reservation slot on Day has room left, so the list is empty. The next day offers
            // exactly one.
            Assert.Empty(view.GetFacilityMapReservationScheduleViewDTOList(Example.Day, null, -1, -1, true));
            Assert.Equal("Afternoon party", view.GetFacilityMapReservationScheduleViewDTOList(Example.Day.AddDays(1), null, -1, -1, true).Single().ScheduleName);
            Assert.Equal(1, view.GetFacilityScheduleViewCount(Example.Day.AddDays(1), null, -1, -1, true));
        }

        [Fact]
        public void ReservationCalendarsShowTheBookingOnItsDay()
        {
            var day = new ReservationCalendarDayViewBL(Example.Site1).GetReservationCalendarDayViewDTOList(Example.Day, 30);
            Assert.Equal("RSV-1002", day.Single().ReservationCode);
            var month = new ReservationCalendarMonthViewBL(Example.Site1).GetReservationCalendarMonthViewDTOList(Example.Day);
            // Comparing .Date ignores any time part of BusinessDay.
            var fifteenth = month.Single(d => d.BusinessDay.Date == Example.Day);
            // The day has one reservation with 12 guests and an amount of 165.
            Assert.Equal(new decimal[] { 1, 12, 165 }, new[] { fifteenth.ReservationCount, fifteenth.ReservationGuestQuantity, fifteenth.ReservationAmount });
        }

        [Fact]
        public void SummaryViewsListTheReservationAndTheAttractionBooking()
        {
            var search = new SearchParameterList<ReservationSummaryViewDTO.SearchByParameters>
            {
                { ReservationSummaryViewDTO.SearchByParameters.RESERVATION_FROM_DATE, "2030-01-18" }, { ReservationSummaryViewDTO.SearchByParameters.RESERVATION_TO_DATE, "2030-01-19" }
            };
            ReservationSummaryViewDTO reservation = new ReservationSummaryViewBL(Example.Site1).GetReservationSummaryViewDTOList(search, null).Single();
            Assert.Equal(new[] { "Ada birthday party", "1 Market Street" }, new[] { reservation.BookingName, reservation.Address1 });
            Assert.Equal(1, new ReservationSummaryViewBL(Example.Site1).GetReservationSummaryViewCount(search, null));
            var bookings = new SearchParameterList<AttractionBookingSummaryViewDTO.SearchByParameters> { { AttractionBookingSummaryViewDTO.SearchByParameters.SCHEDULE_DATE, "2030-01-18" } };
            AttractionBookingSummaryViewDTO booking = new AttractionBookingSummaryViewDataHandler(Example.Site1).GetAttractionBookingSummaryViewDTOList(bookings, null, 1, 10).Single();
            // The booking's 4 units match the 4 booked units the day and facility views show for
            // Morning jump.
            Assert.Equal(new object[] { 4, "Morning jump", 1001 }, new object[] { booking.BookedUnits, booking.ScheduleName, booking.TransactionId });
        }
    }
}
