/*
 * Checks the validation of the schedule use cases and list BLs, and the HTTP requests the remote
 * use cases send. The constructor writes a fresh folder of JSON lookups and task types and points
 * FENNETIX_DATA_FOLDER at it, so block reason 3 and the BLOCKATTRACTIONSCHEDULE task type come
 * from that data. Errors reduces a ValidationException to the code part of each message. The
 * remote test opens an HttpListener on a free loopback port and redirects FENNETIX_SERVER_URL to
 * it. Answer then checks and replies to each request while the use case call waits for it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Meldavel.Core.GenericUtilities;
using Meldavel.Core.Utilities;
using Xunit;

namespace Meldavel.Fennetix.Transaction.Tests
{
    /// <summary>Attraction day and reservation schedules: local and remote use cases, list BLs, attendees.</summary>
    public class ScheduleUseCaseTests
    {
        /// <summary>
        /// Context built directly here rather than taken from Example.
        /// </summary>
        private static readonly ExecutionContext site1 = new ExecutionContext("test", 1, 1, -1, -1, false, -1);

        public ScheduleUseCaseTests()
        {
            // A new Guid folder is made for each test instance. The environment variable is
            // process-wide, so the folder of the last constructor to run is the one in effect.
            string folder = Path.Combine(Path.GetTempPath(), "fennetix-schedules-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            // JSON written with single quotes; reason id 3 under ATTRACTIONS_BLOCK_REASONS is the
            // reason the tests below use.
            File.WriteAllText(Path.Combine(folder, "LookupsContainerDTO.json"),
                "[ { 'LookupName': 'ATTRACTIONS_BLOCK_REASONS', 'LookupValuesContainerDTOList': [ { 'LookupValueId': 3, 'Description': 'Repair' } ] } ]");
            // The block task type is marked as requiring manager approval.
            File.WriteAllText(Path.Combine(folder, "TaskTypesContainerDTO.json"), "[ { 'TaskType': 'BLOCKATTRACTIONSCHEDULE', 'RequiresManagerApproval': 'Y' } ]");
            Environment.SetEnvironmentVariable("FENNETIX_DATA_FOLDER", folder);
        }

        private static List<string> Errors(ValidationException e)
        {
            // Keeps the text before the first colon of each message, so "Message 5562: OPEN"
            // becomes "Message 5562"; a message without a colon is kept whole.
            return e.ValidationErrorList.Select(v => v.Message.Split(':')[0]).ToList();
        }

        [Fact]
        public async Task LocalUseCasesRejectAMissingRequestBeforeOpeningATransaction()
        {
            // A null request is rejected with a plain message naming the parameter.
            Exception e = await Assert.ThrowsAsync<ValidationException>(() => new LocalDayAttractionScheduleUseCases(site1).BlockDay(null));
            Assert.Equal("blockAttractionDayRequestDTO is empty", e.Message);
            // Source id -1 gives its own message.
            e = await Assert.ThrowsAsync<ValidationException>(() => new LocalDayAttractionScheduleUseCases(site1).ShiftSchedulesForFacility(-1, new MoveAttractionSchedulesDTO()));
            Assert.Equal("sourceDayAttractionScheduleId value is not provided", e.Message);
            e = await Assert.ThrowsAsync<ValidationException>(() => new LocalTransactionReservationScheduleUseCases(site1).UnblockDay(null));
            Assert.Equal("unblockReservationDayRequestDTO is empty", e.Message);
        }

        [Fact]
        public void DayListBLCollectsEveryErrorOfABlockRequest()
        {
            DayAttractionScheduleListBL listBL = new DayAttractionScheduleListBL(site1);
            ValidationException e = Assert.Throws<ValidationException>(() => listBL.BlockDay(new BlockAttractionDayRequestDTO(), null));
            // An empty request yields all five errors at once, in this order.
            Assert.Equal(new[] { "Message 4809 - Business Day", "Message 5561", "Message 5563", "Message 5266- blockReasonId", "Message 268" }, Errors(e));
            e = Assert.Throws<ValidationException>(() => listBL.BlockDayForFacility(1, new BlockAttractionDayRequestDTO(DateTime.Today, 3, "", null), null));
            // With a day and reason 3 from the lookup, only 268 is left.
            Assert.Equal(new[] { "Message 268" }, Errors(e));
            e = Assert.Throws<ValidationException>(() => listBL.MoveBookingsForFacility(-1, null, null));
            // Id -1 with a null DTO gives 1144 twice.
            Assert.Equal(new[] { "Message 1144", "Message 1144" }, Errors(e));
        }

        [Fact]
        public void ReservationListBLChecksTheTimeWindowAndTheReasonLookup()
        {
            TransactionReservationScheduleListBL listBL = new TransactionReservationScheduleListBL(site1);
            // From 12 and to 10 is refused with 4887 alone.
            ValidationException e = Assert.Throws<ValidationException>(() => listBL.UnblockSchedulesForFacility(1, 2,
                new UnblockReservationSchedulesRequestDTO(DateTime.Today, DateTime.Today.AddHours(12), DateTime.Today.AddHours(10)), null));
            Assert.Equal(new[] { "Message 4887" }, Errors(e));
            e = Assert.Throws<ValidationException>(() => listBL.BlockDay(new BlockReservationDayRequestDTO(DateTime.Today, 3, "", null), null));
            // Reason 3 appears only under the attraction lookup written above, and the reservation
            // block ends in 1620.
            Assert.Equal(new[] { "Message 1620" }, Errors(e));
        }

        [Fact]
        public async Task RemoteUseCasesPostTheRequestToTheUrlTheyBuild()
        {
            // Port 0 lets the system pick a free port, which is read and released so the
            // HttpListener can bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            // The previous value is kept and restored in finally, because the variable is
            // process-wide.
            string serverUrl = Environment.GetEnvironmentVariable("FENNETIX_SERVER_URL");
            Environment.SetEnvironmentVariable("FENNETIX_SERVER_URL", "http://127.0.0.1:" + port);
            try
            {
                // The call is started but not awaited yet; it completes only after Answer replies.
                Task<string> call = new RemoteDayAttractionScheduleUseCases(site1).BlockDayForFacility(12, new BlockAttractionDayRequestDTO(DateTime.Today, 3, "Repair", null));
                // The id appears in braces in the path, and the body begins with reason 3 and
                // remarks Repair. The reply data Blocked is what the call returns.
                Assert.Equal("/api/Transaction/DayAttractionSchedule/BlockDay/{12}", await Answer(listener, "{'BlockReasonId':3,'BlockRemarks':'Repair'", "Blocked"));
                Assert.Equal("Blocked", await call);
                Task<string> call2 = new RemoteTransactionReservationScheduleUseCases(site1).UnblockSchedulesForFacility(7, 12, new UnblockReservationSchedulesRequestDTO(new DateTime(2030, 1, 2), null, null));
                // 7 comes before 12 in the path, and the business day is serialised as an ISO
                // timestamp.
                Assert.Equal("/api/Transaction/TransactionReservationSchedules/UnblockSchedules/{7}/Unblock/{12}", await Answer(listener, "{'BusinessDay':'2030-01-02T00:00:00'", "Unblocked"));
                Assert.Equal("Unblocked", await call2);
            }
            finally
            {
                listener.Stop();
                Environment.SetEnvironmentVariable("FENNETIX_SERVER_URL", serverUrl);
            }
        }

        /// <summary>Checks that the next request is a JSON POST whose body starts as expected, answers with data, returns the path.</summary>
        private static async Task<string> Answer(HttpListener listener, string bodyStart, string data)
        {
            // Waits for the next request the listener receives.
            HttpListenerContext context = await listener.GetContextAsync();
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            Assert.Equal("POST", context.Request.HttpMethod);
            Assert.StartsWith("application/json", context.Request.ContentType);
            // Single quotes in the expected start become double quotes, so callers can write JSON
            // inline.
            Assert.StartsWith(bodyStart.Replace('\'', '"'), body);
            // The reply is an object with a data field, whose value the remote use case returns as
            // its result.
            byte[] answer = System.Text.Encoding.UTF8.GetBytes("{\"data\":\"" + data + "\"}");
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(answer, 0, answer.Length);
            context.Response.Close();
            // The path is unescaped so that encoded characters such as braces compare as written.
            return Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
        }
    }
}
