using System;
using System.Collections.Generic;
using System.Linq;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Customer;
using Xunit;

namespace Meldavel.Fennetix.Transaction.Tests
{
    /// <summary>Waivers on lines, the reservation 3001 of the example (party room, 2027-01-17 14:00), customers and reward lines.</summary>
    public class ReservationJobTests
    {
        private readonly Utilities utilities;

        public ReservationJobTests()
        {
            Example.Use();
            utilities = new Utilities(Example.Site1);
        }

        private Transaction WaiverLine()
        {
            Transaction trx = new Transaction(utilities);
            string message = string.Empty;
            Assert.Equal(0, trx.createTransactionLine(null, 3001, 1, ref message));
            return trx;
        }

        [Fact]
        public void TheCustomersSignedWaiversAreMappedToTheLineThatNeedsThem()
        {
            Transaction trx = WaiverLine();
            Assert.True(trx.WaiverSignatureRequired());
            Assert.Equal(new[] { 3001, 3002 }, trx.GetPendingWaiversDTOList().Select(w => w.WaiverSetDetailId));
            trx.MapCustomerWaiversToLine(0, new CustomerBL(Example.Site1, 3001).CustomerDTO);
            Assert.Equal(new[] { 3001, 3002 }, trx.TrxLines[0].WaiverSignedDTOList.Select(w => w.CustomerSignedWaiverId));
            Assert.Empty(trx.GetPendingWaiversDTOList());
        }

        [Fact]
        public void AnExpiredSignedWaiverIsReportedAndNotMapped()
        {
            Transaction trx = WaiverLine();
            CustomerDTO customer = new CustomerBL(Example.Site1, 3002).CustomerDTO;
            Assert.StartsWith("Message 2615: Mia, jump-rules-mia.pdf, ", trx.ValidateCustomerSignedWaiverExpiryDate(customer, 0).Single().Message);
            trx.MapCustomerWaiversToLine(0, customer);
            Assert.True(trx.IsWaiverSignaturePending());
        }
    }
}
