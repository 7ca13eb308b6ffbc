/*
 * Tests the calendar and facility-map views against a small data folder that each test instance
 * writes before it runs. The data holds two facility maps for site 1 (map 1 ATTRACTION on facility
 * 11, map 2 BOOKINGS on facility 21) and one schedule for each on 2020-01-06. The tests check
 * which dates and display gaps the views reject, and which results come back empty. The folder is
 * published through a process-wide environment variable, and test parallelization is disabled for
 * the assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Meldavel.Core.GenericUtilities;
using Meldavel.Core.Utilities;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Meldavel.Fennetix.Transaction.Tests
{
    /// <summary>Calendar and facility-map views: their checks of the request and the schedules they leave out.</summary>
    public class CalendarViewTests
    {
        /// <summary>
        /// Site 1 owns both facility maps in the data; site 2 owns none.
        /// </summary>
        private static readonly ExecutionContext site1 = new ExecutionContext("test", 1, 1, -1, -1, false, -1);
        private static readonly ExecutionContext site2 = new ExecutionContext("test", 2, 2, -1, -1, false, -1);
        /// <summary>
        /// Both schedules in the data fall on this day, so it is a day in the past when the tests
        /// run.
        /// </summary>
        private static readonly DateTime pastDay = new DateTime(2020, 1, 6);

        public CalendarViewTests()
        {
            // xUnit builds the class once per test, so the GUID gives every test a fresh folder.
            string folder = Path.Combine(Path.GetTempPath(), "fennetix-views-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "FacilityMapDTO.json"), @"[
                { 'FacilityMapId': 1, 'SiteId': 1, 'ActivityType': 'ATTRACTION', 'FacilityMapDetailsDTOList': [ { 'FacilityMapId': 1, 'FacilityId': 11 } ] },
                { 'FacilityMapId': 2, 'SiteId': 1, 'ActivityType': 'BOOKINGS', 'FacilityMapDetailsDTOList': [ { 'FacilityMapId': 2, 'FacilityId': 21 } ] } ]");
            File.WriteAllText(Path.Combine(folder, "FacilityMapScheduleContainerDTO.json"), @"[
                { 'ScheduleDate': '2020-01-06', 'FacilityMapId': 1, 'ScheduleId': 1, 'ScheduleDateFrom': '2020-01-06T10:00', 'ScheduleDateTo': '2020-01-06T11:00',
                  'FacilityMapDetailsContainerDTOList': [ { 'FacilityMapId': 1, 'FacilityId': 11 } ] },
                { 'ScheduleDate': '2020-01-06', 'FacilityMapId': 2, 'ScheduleId': 2, 'ScheduleDateFrom': '2020-01-06T14:00', 'ScheduleDateTo': '2020-01-06T16:00',
                  'FacilityMapDetailsContainerDTOList': [ { 'FacilityMapId': 2, 'FacilityId': 21 } ] } ]");
            // This is set after both files are written, so the views never see a half-built
            // folder.
            Environment.SetEnvironmentVariable("FENNETIX_DATA_FOLDER", folder);
        }

        [Fact]
        public void AttractionMonthViewRejectsNoDateAndIsEmptyWithoutAttractionMap()
        {
            Assert.Throws<ValidationException>(() => new AttractionCalendarMonthViewBL(site1).GetAttractionCalendarMonthViewDTOList(DateTime.MinValue));
            // Site 2 has no facility map in the data, so the month view has nothing to list.
            Assert.Empty(new AttractionCalendarMonthViewBL(site2).GetAttractionCalendarMonthViewDTOList(pastDay));
        }

        [Fact]
        public void AttractionWeekViewRejectsNoDate()
        {
            Assert.Throws<ValidationException>(() => new AttractionCalendarWeekViewBL(site1).GetAttractionCalendarWeekViewDTOList(DateTime.MaxValue));
        }

        [Fact]
        public void AttractionDayViewRejectsADisplayGapOutOfRange()
        {
            Assert.Throws<ValidationException>(() => new AttractionCalendarDayViewBL(site1).GetAttractionCalendarDayViewDTOList(pastDay, 4));
        }

        [Fact]
        public void FacilityMapViewsLeavePastSchedulesOut()
        {
            // Both schedules lie on a past day, so the attraction list is empty and the
            // reservation count is zero.
            Assert.Empty(new FacilityMapAttractionScheduleViewBL(site1, null).GetFacilityMapAttractionScheduleViewDTOList(pastDay));
            Assert.Equal(0, new FacilityMapReservationScheduleViewBL(site1, null).GetFacilityScheduleViewCount(pastDay));
        }

        [Fact]
        public void ReservationCalendarViewsRejectNoDate()
        {
            Assert.Throws<ValidationException>(() => new ReservationCalendarDayViewBL(site1).GetReservationCalendarDayViewDTOList(DateTime.MinValue, 30));
            Assert.Throws<ValidationException>(() => new ReservationCalendarMonthViewBL(site1).GetReservationCalendarMonthViewDTOList(DateTime.MinValue));
        }

        [Fact]
        public void BlockedReservationDayViewCutsTheBusinessDayIntoOpenSlots()
        {
            // Slots are 25 minutes long. Fifty-eight of them from 06:00 span 1450 minutes, so the
            // last slot starts at 05:45 the next day.
            var slots = new BlockedReservationSchedulesDayViewBL(site1).GetBlockedReservationSchedulesDayViewDTOList(pastDay, 25);
            Assert.Equal(58, slots.Count);
            Assert.All(slots, s => Assert.Equal("OPEN", s.RoomStatus));
            Assert.Equal(pastDay.AddHours(6), slots.First().DisplayDateTime);
        }
    }
}
