/*
 * Tests the transaction files' helper classes on paths that need no database.
 * TransactionWebDataHandler's HTTP post is answered by a local HttpListener, and printer override
 * rules are checked for validation and template lookup. Rider assignment and check-in status
 * updates are checked for refusal. Every test builds its own inputs and shares only the site1
 * context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.POS;
using Meldavel.Fennetix.Product;
using Xunit;

namespace Meldavel.Fennetix.Transaction.Tests
{
    /// <summary>The transaction files' own helper classes on the paths that run without SQL Server.</summary>
    public class TransactionOwnClassesTests
    {
        private static readonly ExecutionContext site1 = new ExecutionContext("test", 1, 1, -1, -1, false, -1);

        [Fact]
        public async Task WebDataHandlerPostsTheTransactionToTheVirtualSiteAndReturnsTheServersAnswer()
        {
            // Binding to port 0 lets the operating system choose a free port. The probe is stopped
            // at once so that HttpListener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            // The previous value is kept so that finally can put it back for other tests.
            string serverUrl = Environment.GetEnvironmentVariable("FENNETIX_SERVER_URL");
            Environment.SetEnvironmentVariable("FENNETIX_SERVER_URL", "http://127.0.0.1:" + port);
            try
            {
                TransactionDTO transactionDTO = new TransactionDTO() { TransactionId = 41, SaveTransaction = true };
                // UpdateTransaction waits for the server's answer, so it runs on another task
                // while the test acts as the server below.
                Task<TransactionDTO> call = Task.Run(() => new TransactionWebDataHandler(site1, 7).UpdateTransaction(transactionDTO));
                HttpListenerContext context = await listener.GetContextAsync();
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                // The site id 7 passed to the handler's constructor appears as the siteId query
                // value.
                Assert.Equal("/api/Transaction/Transactions?siteId=7", context.Request.RawUrl);
                Assert.Contains("\"TransactionId\":41", body);
                Assert.Contains("\"SaveTransaction\":true", body);
                // The answer wraps the transaction in a "data" array. Its Status reaching the
                // returned DTO shows the handler reads the object from there.
                byte[] answer = System.Text.Encoding.UTF8.GetBytes("{\"data\":[{\"TransactionId\":41,\"Status\":\"OPEN\"}]}");
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                // Closing the response sends it, which lets the pending call finish.
                context.Response.Close();
                Assert.Equal("OPEN", (await call).Status);
            }
            finally
            {
                listener.Stop();
                Environment.SetEnvironmentVariable("FENNETIX_SERVER_URL", serverUrl);
            }
        }

        [Fact]
        public void PrinterOverrideRuleMustComeFromAPOSPrinterRule()
        {
            // The fourth argument is the POS printer rule id. With -1 validation throws; once it
            // is set to 2, Validate passes.
            TrxPOSPrinterOverrideRulesDTO rule = new TrxPOSPrinterOverrideRulesDTO(-1, 41, 3, -1, 5, POSPrinterOverrideOptionItemCode.Sequence, "g", true, 9);
            Assert.Throws<ValidationException>(() => new TrxPOSPrinterOverrideRulesBL(site1, rule).Validate());
            rule.POSPrinterOverrideRuleId = 2;
            new TrxPOSPrinterOverrideRulesBL(site1, rule).Validate();
        }

        [Fact]
        public void PrinterKeepsItsTemplateWithoutATemplateRuleForTheTransactionsOption()
        {
            List<TrxPOSPrinterOverrideRulesDTO> rules = new List<TrxPOSPrinterOverrideRulesDTO>()
            {
                new TrxPOSPrinterOverrideRulesDTO(1, 41, 3, 2, 5, POSPrinterOverrideOptionItemCode.Sequence, "g", true, 9)
            };
            POSPrinterDTO printer = new POSPrinterDTO()
            {
                POSPrinterOverrideRulesDTOList = new List<POSPrinterOverrideRulesDTO>()
                {
                    new POSPrinterOverrideRulesDTO() { POSPrinterOverrideOptionId = 6, OptionItemCode = "Template", ItemSourceColumnGuid = "t" },
                    new POSPrinterOverrideRulesDTO() { POSPrinterOverrideOptionId = 5, OptionItemCode = "Sequence", ItemSourceColumnGuid = "s" }
                }
            };
            // The printer offers a Template option (id 6) and a Sequence option (id 5). The only
            // rule is for option 5, so no template rule applies and GetTemplateId returns -1.
            Assert.Equal(-1, new TrxPOSPrinterOverrideRulesListBL(site1).GetTemplateId(rules, printer));
        }

        [Fact]
        public void RiderIsAssignedOnlyByDetailsNamingARiderAndUnassignedOnlyFromItsOrder()
        {
            TransactionOrderDispensingBL dispensingBL = new TransactionOrderDispensingBL(site1, new TransactionOrderDispensingDTO(4, 41));
            // Delivery details with nothing set name no rider and are refused.
            Assert.Throws<ValidationException>(() => dispensingBL.AssignRider(new TransactionDeliveryDetailsDTO()));
            // Details built with other ids are refused when unassigning from dispensing record 4
            // of order 41.
            Assert.Throws<ValidationException>(() => dispensingBL.UnAssignRider(new TransactionDeliveryDetailsDTO(8, 5, 12, true)));
        }

        [Fact]
        public async Task CheckInStatusIsUpdatedOnlyForDetailsOfTheCheckIn()
        {
            ITransactionUseCases useCases = TransactionUseCaseFactory.GetTransactionUseCases(site1);
            List<CheckInDetailDTO> details = new List<CheckInDetailDTO>() { new CheckInDetailDTO() { CheckInDetailId = 3, CheckInId = 2 } };
            // The detail belongs to check-in 2 while the update targets check-in 1, so validation
            // throws.
            await Assert.ThrowsAsync<ValidationException>(() => useCases.UpdateCheckInStatus(1, details));
        }
    }
}
