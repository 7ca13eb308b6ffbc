// Stand-in for the platform's web server (host): an HttpListener on FENNETIX_SERVER_URL (default http://localhost:5000/)
// that answers the POSTs of RemoteDayAttractionScheduleUseCases and RemoteTransactionReservationScheduleUseCases. It takes
// the ids from the path (between the literal braces the Remote classes put around them), the request DTO from the JSON
// body, runs the matching Local use case for the site FENNETIX_SITE_ID (default 1) and writes {"data": <result>}. A
// ValidationException answers 400, a body that is not JSON of the DTO 400, any other exception 500, each with the message
// in a JSON body; other paths answer 404 and other methods 405.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Transaction;
using Newtonsoft.Json;

namespace Meldavel.StandIn.WebServer
{
    public static class Program
    {
        private const string ATTRACTIONS = "api/Transaction/DayAttractionSchedule/";
        private const string ATTRACTION_MOVES = "api/Transaction/DayAttractionSchedules/";
        private const string RESERVATIONS = "api/Transaction/TransactionReservationSchedules/";
        private static ExecutionContext executionContext;
        private static string basePath;

        /// <summary>Route (path after the server URL, "{id}" for an id between literal braces) to the Local use case it runs.</summary>
        private static readonly List<KeyValuePair<Regex, Func<int[], string, Task<string>>>> routes = new List<KeyValuePair<Regex, Func<int[], string, Task<string>>>>
        {
            Route(ATTRACTIONS + "BlockDay", (i, b) => Attractions().BlockDay(Body<BlockAttractionDayRequestDTO>(b))),
            Route(ATTRACTIONS + "UnblockDay", (i, b) => Attractions().UnblockDay(Body<UnblockAttractionDayRequestDTO>(b))),
            Route(ATTRACTIONS + "BlockDay/{id}", (i, b) => Attractions().BlockDayForFacility(i[0], Body<BlockAttractionDayRequestDTO>(b))),
            Route(ATTRACTIONS + "UnblockDay/{id}", (i, b) => Attractions().UnblockDayForFacility(i[0], Body<UnblockAttractionDayRequestDTO>(b))),
            Route(ATTRACTIONS + "BlockSchedules/{id}/Block/{id}", (i, b) => Attractions().BlockSchedulesForFacility(i[0], i[1], Body<BlockAttractionSchedulesRequestDTO>(b))),
            Route(ATTRACTIONS + "UnblockSchedules/{id}/Unblock/{id}", (i, b) => Attractions().UnblockSchedulesForFacility(i[0], i[1], Body<UnblockAttractionSchedulesRequestDTO>(b))),
            Route(ATTRACTION_MOVES + "ShiftSchedules/{id}", (i, b) => Attractions().ShiftSchedulesForFacility(i[0], Body<MoveAttractionSchedulesDTO>(b))),
            Route(ATTRACTION_MOVES + "MoveBookings/{id}", (i, b) => Attractions().MoveBookingsForFacility(i[0], Body<MoveAttractionSchedulesDTO>(b))),
            Route(RESERVATIONS + "BlockDay", (i, b) => Reservations().BlockDay(Body<BlockReservationDayRequestDTO>(b))),
            Route(RESERVATIONS + "UnblockDay", (i, b) => Reservations().UnblockDay(Body<UnblockReservationDayRequestDTO>(b))),
            Route(RESERVATIONS + "BlockDay/{id}", (i, b) => Reservations().BlockDayForFacility(i[0], Body<BlockReservationDayRequestDTO>(b))),
            Route(RESERVATIONS + "UnblockDay/{id}", (i, b) => Reservations().UnblockDayForFacility(i[0], Body<UnblockReservationDayRequestDTO>(b))),
            Route(RESERVATIONS + "BlockSchedules/{id}/Block/{id}", (i, b) => Reservations().BlockSchedulesForFacility(i[0], i[1], Body<BlockReservationSchedulesRequestDTO>(b))),
            Route(RESERVATIONS + "UnblockSchedules/{id}/Unblock/{id}", (i, b) => Reservations().UnblockSchedulesForFacility(i[0], i[1], Body<UnblockReservationSchedulesRequestDTO>(b))),
        };

        public static int Main(string[] args)
        {
            int siteId = int.Parse(Environment.GetEnvironmentVariable("FENNETIX_SITE_ID") ?? "1");
            executionContext = new ExecutionContext("webserver", siteId, siteId, -1, -1, false, -1);
            ExecutionContext.SetExecutionContext(executionContext);
            string prefix = RemoteUseCases.ServerUrl;
            basePath = Uri.UnescapeDataString(new Uri(prefix).AbsolutePath);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Web server stand-in on " + prefix + " for site " + siteId);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                Task.Run(() => Handle(context));
            }
        }

        private static KeyValuePair<Regex, Func<int[], string, Task<string>>> Route(string template, Func<int[], string, Task<string>> run)
        {
            string pattern = string.Join(@"\{(-?[0-9]+)}", template.Split(new[] { "{id}" }, StringSplitOptions.None).Select(Regex.Escape));
            return new KeyValuePair<Regex, Func<int[], string, Task<string>>>(new Regex("^" + pattern + "$", RegexOptions.CultureInvariant), run);
        }

        private static IDayAttractionScheduleUseCases Attractions() { return new LocalDayAttractionScheduleUseCases(executionContext); }

        private static ITransactionReservationScheduleUseCases Reservations() { return new LocalTransactionReservationScheduleUseCases(executionContext); }

        private static T Body<T>(string body) { return JsonConvert.DeserializeObject<T>(body); }

        private static void Handle(HttpListenerContext context)
        {
            int status = 200;
            object answer;
            try
            {
                // RawUrl is the path as sent (braces as %7B %7D); decoded, it is the path the Remote class built.
                string path = Uri.UnescapeDataString(context.Request.RawUrl.Split('?')[0]);
                path = path.StartsWith(basePath, StringComparison.Ordinal) ? path.Substring(basePath.Length) : null;
                int[] ids = null;
                Func<int[], string, Task<string>> run = null;
                foreach (KeyValuePair<Regex, Func<int[], string, Task<string>>> route in routes)
                {
                    Match match = route.Key.Match(path ?? "");
                    if (!match.Success) { continue; }
                    int[] values = new int[match.Groups.Count - 1];
                    bool parsed = true;
                    for (int g = 1; g < match.Groups.Count; g++)
                    {
                        parsed &= int.TryParse(match.Groups[g].Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out values[g - 1]);
                    }
                    if (parsed) { ids = values; run = route.Value; break; }
                }
                if (run == null)
                {
                    status = 404;
                    answer = new { message = "No route for " + context.Request.HttpMethod + " " + context.Request.RawUrl };
                }
                else if (context.Request.HttpMethod != "POST")
                {
                    status = 405;
                    answer = new { message = "Only POST is answered on " + context.Request.RawUrl };
                }
                else
                {
                    string body;
                    using (StreamReader reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding ?? Encoding.UTF8)) { body = reader.ReadToEnd(); }
                    answer = new { data = run(ids, body).GetAwaiter().GetResult() };
                }
            }
            catch (ValidationException ex)
            {
                status = 400;
                answer = new { message = ex.Message, validationErrors = ex.ValidationErrorList.Select(e => e.Message).ToList() };
            }
            catch (JsonException ex)
            {
                status = 400;
                answer = new { message = ex.Message };
            }
            catch (Exception ex)
            {
                status = 500;
                answer = new { message = ex.Message };
            }
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Could not answer " + context.Request.RawUrl + ": " + ex.Message);
            }
        }
    }
}
