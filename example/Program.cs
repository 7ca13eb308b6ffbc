using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Meldavel.Core.GenericUtilities;
using Meldavel.Core.Utilities;
using Newtonsoft.Json;

namespace Meldavel.Fennetix.Transaction.Example
{
    /// <summary>
    /// The start: runs the job named on the command line through the library's classes and prints the rows
    /// it returns, or the message it ends with. Records come from the data folder (FENNETIX_DATA_FOLDER).
    /// </summary>
    public static class Program
    {
        private static readonly Dictionary<string, Func<ExecutionContext, DateTime, object>> jobs = new Dictionary<string, Func<ExecutionContext, DateTime, object>>
        {
            { "attraction-month", (c, d) => new AttractionCalendarMonthViewBL(c).GetAttractionCalendarMonthViewDTOList(d) },
            { "attraction-week", (c, d) => new AttractionCalendarWeekViewBL(c).GetAttractionCalendarWeekViewDTOList(d) },
            { "attraction-day", (c, d) => new AttractionCalendarDayViewBL(c).GetAttractionCalendarDayViewDTOList(d, 30) },
            { "attraction-schedules", (c, d) => new FacilityMapAttractionScheduleViewBL(c, null).GetFacilityMapAttractionScheduleViewDTOList(d, null, -1, -1, true) },
            { "attraction-schedules-count", (c, d) => new FacilityMapAttractionScheduleViewBL(c, null).GetFacilityScheduleViewCount(d, null, -1, -1, true) },
            { "reservation-schedules", (c, d) => new FacilityMapReservationScheduleViewBL(c, null).GetFacilityMapReservationScheduleViewDTOList(d, null, -1, -1, true) },
            { "reservation-schedules-count", (c, d) => new FacilityMapReservationScheduleViewBL(c, null).GetFacilityScheduleViewCount(d, null, -1, -1, true) },
            { "reservation-day", (c, d) => new ReservationCalendarDayViewBL(c).GetReservationCalendarDayViewDTOList(d, 30) },
            { "reservation-month", (c, d) => new ReservationCalendarMonthViewBL(c).GetReservationCalendarMonthViewDTOList(d) },
            { "blocked-reservation-day", (c, d) => new BlockedReservationSchedulesDayViewBL(c).GetBlockedReservationSchedulesDayViewDTOList(d, 30) },
            { "blocked-reservation-week", (c, d) => new BlockedReservationSchedulesWeekViewBL(c).GetBlockedReservationSchedulesWeekViewDTOList(d) },
            { "reservation-summary", (c, d) => new ReservationSummaryViewBL(c).GetReservationSummaryViewDTOList(ReservationSearch(d), null) },
            { "reservation-summary-count", (c, d) => new ReservationSummaryViewBL(c).GetReservationSummaryViewCount(ReservationSearch(d), null) },
            { "attraction-booking-summary", (c, d) => new AttractionBookingSummaryViewDataHandler(c).GetAttractionBookingSummaryViewDTOList(
                  new SearchParameterList<AttractionBookingSummaryViewDTO.SearchByParameters> { { AttractionBookingSummaryViewDTO.SearchByParameters.SCHEDULE_DATE, d.ToString("yyyy-MM-dd") } }, null, 0, 50) },
        };

        public static int Main(string[] args)
        {
            if (args.Length < 1 || !jobs.ContainsKey(args[0]))
            {
                Console.WriteLine("Usage: Meldavel.Fennetix.Transaction.Example.exe <job> [yyyy-MM-dd] [siteId]");
                Console.WriteLine("Jobs: " + string.Join(", ", jobs.Keys));
                return 2;
            }
            DateTime date = args.Length > 1 ? DateTime.ParseExact(args[1], "yyyy-MM-dd", CultureInfo.InvariantCulture) : DateTime.Today;
            int siteId = args.Length > 2 ? int.Parse(args[2]) : 1;
            ExecutionContext executionContext = new ExecutionContext("example", siteId, siteId, -1, -1, false, -1);
            try
            {
                object result = jobs[args[0]](executionContext, date);
                IEnumerable rows = result as IEnumerable;
                if (rows == null)
                {
                    Console.WriteLine(result);
                    return 0;
                }
                int count = 0;
                foreach (object row in rows)
                {
                    Console.WriteLine(JsonConvert.SerializeObject(row));
                    count++;
                }
                Console.WriteLine(count + " row(s)");
                return 0;
            }
            catch (ValidationException ex)
            {
                Console.WriteLine("Validation: " + ex.GetAllValidationErrorMessages());
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.GetType().Name + ": " + ex.Message);
            }
            return 1;
        }

        private static List<KeyValuePair<ReservationSummaryViewDTO.SearchByParameters, string>> ReservationSearch(DateTime date)
        {
            return new SearchParameterList<ReservationSummaryViewDTO.SearchByParameters>
            {
                { ReservationSummaryViewDTO.SearchByParameters.RESERVATION_FROM_DATE, date.ToString("yyyy-MM-dd") },
                { ReservationSummaryViewDTO.SearchByParameters.RESERVATION_TO_DATE, date.AddDays(1).ToString("yyyy-MM-dd") }
            };
        }
    }
}
