/*
 * Builds one table of named jobs from the date-based view jobs and the job tables of the other
 * example classes, runs the job named by the first command-line argument with the remaining
 * arguments, and prints what it returns. A string result prints as it is, an enumerable result
 * prints one JSON line per element followed by a row count, and any other result prints as a
 * single JSON line with enums written by name. The exit code is 0 on success, 1 when the job
 * throws, and 2 when the job name is missing or unknown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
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
        /// <summary>
        /// Jobs that need only a date; Main adapts each to the common signature, so they take an
        /// optional first argument in yyyy-MM-dd form and fall back to today.
        /// </summary>
        private static readonly Dictionary<string, Func<ExecutionContext, DateTime, object>> viewJobs = new Dictionary<string, Func<ExecutionContext, DateTime, object>>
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
                  new SearchParameterList<AttractionBookingSummaryViewDTO.SearchByParameters> { { AttractionBookingSummaryViewDTO.SearchByParameters.SCHEDULE_DATE, d.ToString("yyyy-MM-dd") } }, null, 1, 50) },
        };

        public static int Main(string[] args)
        {
            Dictionary<string, Func<ExecutionContext, string[], object>> jobs = new Dictionary<string, Func<ExecutionContext, string[], object>>();
            foreach (KeyValuePair<string, Func<ExecutionContext, DateTime, object>> viewJob in viewJobs)
            {
                // Each iteration's viewJob is a fresh variable under C# 5 and later, so every
                // wrapper calls its own view job. For example, attraction-month with no argument
                // calls the month view with DateTime.Today.
                jobs.Add(viewJob.Key, (c, a) => viewJob.Value(c, a.Length > 0 ? DateTime.ParseExact(a[0], "yyyy-MM-dd", CultureInfo.InvariantCulture) : DateTime.Today));
            }
            // Names must be unique across all tables: Dictionary.Add throws ArgumentException on a
            // repeated name, and because this runs before the try block that exception is not
            // caught by the handlers below.
            foreach (KeyValuePair<string, Func<ExecutionContext, string[], object>> job in ScheduleJobs.Jobs.Concat(TransactionJobs.Jobs).Concat(ReservationJobs.Jobs).Concat(ReceiptJobs.Jobs).Concat(PosJobs.Jobs))
            {
                jobs.Add(job.Key, job.Value);
            }
            if (args.Length < 1 || !jobs.ContainsKey(args[0]))
            {
                Console.WriteLine("Usage: Meldavel.Fennetix.Transaction.Example.exe <job> [arguments]");
                Console.WriteLine("Jobs: " + string.Join(", ", jobs.Keys));
                return 2;
            }
            // FENNETIX_SITE_ID defaults to 1 when it is unset; a value that is not an integer
            // makes int.Parse throw before the try block.
            int siteId = int.Parse(Environment.GetEnvironmentVariable("FENNETIX_SITE_ID") ?? "1");
            ExecutionContext executionContext = new ExecutionContext("example", siteId, siteId, 1, 1, false, -1, "", "", "POS-1");
            ExecutionContext.SetExecutionContext(executionContext);
            try
            {
                object result = jobs[args[0]](executionContext, args.Skip(1).ToArray());
                // A string is also IEnumerable (of char), so it is excluded here to keep it from
                // printing one line per character. A null result, or a DataTable, which is not
                // IEnumerable, also goes to the single-line branch; null serializes as the text
                // null.
                IEnumerable rows = result as IEnumerable;
                if (rows == null || result is string)
                {
                    Console.WriteLine(result is string ? result : JsonConvert.SerializeObject(result, new Newtonsoft.Json.Converters.StringEnumConverter()));
                    return 0;
                }
                int count = 0;
                // Any deferred LINQ query inside the result runs during serialization, which is
                // still inside the try block, so its exceptions reach the handlers below.
                foreach (object row in rows)
                {
                    Console.WriteLine(JsonConvert.SerializeObject(row, new Newtonsoft.Json.Converters.StringEnumConverter()));
                    count++;
                }
                Console.WriteLine(count + " row(s)");
                return 0;
            }
            catch (AggregateException ex)
            {
                // Only the first inner exception is reported; when it is a ValidationException,
                // all of its validation messages are joined into the line.
                ValidationException validation = ex.InnerException as ValidationException;
                Console.WriteLine("Error: " + ex.InnerException.GetType().Name + ": " + (validation != null ? validation.GetAllValidationErrorMessages() : ex.InnerException.Message));
            }
            catch (ValidationException ex)
            {
                Console.WriteLine("Validation: " + ex.GetAllValidationErrorMessages());
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.GetType().Name + ": " + ex.Message);
            }
            // Reached only after one of the handlers has printed its message.
            return 1;
        }

        private static List<KeyValuePair<ReservationSummaryViewDTO.SearchByParameters, string>> ReservationSearch(DateTime date)
        {
            // Covers one day: the search runs from the given day to the next day, with both dates
            // sent as yyyy-MM-dd text.
            return new SearchParameterList<ReservationSummaryViewDTO.SearchByParameters>
            {
                { ReservationSummaryViewDTO.SearchByParameters.RESERVATION_FROM_DATE, date.ToString("yyyy-MM-dd") },
                { ReservationSummaryViewDTO.SearchByParameters.RESERVATION_TO_DATE, date.AddDays(1).ToString("yyyy-MM-dd") }
            };
        }
    }
}
