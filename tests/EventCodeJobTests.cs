/*
 * Tests the event-code lookups, which find a sale either by booking reference or by its
 * transaction's OTP. They then check the waiver sets the code needs and whether a given list of
 * customers can be added to it. An empty code and an unknown code each end in a
 * `ValidationException` with its own message. The last test maps a signed waiver onto a line, then
 * removes the mapping, and reads the line's pending state each time.
 */
using System.Collections.Generic;
using System.Linq;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Customer;
using Xunit;

namespace Meldavel.Fennetix.Transaction.Tests
{
    /// <summary>
    /// The jobs event-code and event-code-waiver: a booking found by its booking reference (RSV-1002 of transaction 1002, RSV-3001 of the
    /// reservation 3001 whose jumps need waiver set 3001) or by its
    /// transaction's OTP (92019201 of the online sale 9201: two climbing passes pending the waiver 9201 of waiver set 9201).
    /// </summary>
    public class EventCodeJobTests
    {
        private readonly TransactionUtils utils;

        public EventCodeJobTests()
        {
            Example.Use();
            utils = new TransactionUtils(new Utilities(Example.Site1));
        }

        /// <summary>
        /// Each id is loaded as a CustomerDTO for site 1, in the order given.
        /// </summary>
        private static List<CustomerDTO> Customers(params int[] ids)
        {
            return ids.Select(id => new CustomerBL(Example.Site1, id).CustomerDTO).ToList();
        }

        [Fact]
        public void TheBookingReferenceFindsItsReservationAndTheWaiverSetsOfItsProducts()
        {
            Assert.Equal(1002, utils.GetEventCodeTransaction("RSV-1002").Trx_id);
            Assert.Empty(utils.GetEventCodeWaiverSetDTOList("RSV-1002"));
            // RSV-1002 needs no waiver set, so customer 3001 cannot be added.
            Assert.False(utils.CanAddToEventCode("RSV-1002", Customers(3001)));
            Assert.Equal(3001, utils.GetEventCodeWaiverSetDTOList("RSV-3001").Single().WaiverSetId);
        }

        [Fact]
        public void TheOtpFindsItsSaleWithItsWaiverSetAndAddsNoMoreCustomersThanPassesPending()
        {
            Transaction trx = utils.GetEventCodeTransaction("92019201");
            Assert.Equal(9201, trx.Trx_id);
            Assert.Equal(9201, utils.GetEventCodeWaiverSetDTOList("92019201").Single().WaiverSetId);
            // Two passes are pending waiver set 9201. Two customers fit (true), but three exceed
            // that count (false).
            Assert.Equal(2, trx.GetCountOfParticipantsRequireWiaverSigning(9201));
            Assert.True(utils.CanAddToEventCode("92019201", Customers(3001, 3002)));
            Assert.False(utils.CanAddToEventCode("92019201", Customers(1, 3001, 3002)));
        }

        [Fact]
        public void AnEmptyOrUnknownCodeEndsInTheCodesMessages()
        {
            // The empty code and the unknown code give different messages. The unknown code gives
            // the same message from both lookups.
            Assert.Equal("Message 2339", Assert.Throws<ValidationException>(() => utils.GetEventCodeWaiverSetDTOList("")).Message);
            Assert.Equal("Message 2604", Assert.Throws<ValidationException>(() => utils.GetEventCodeWaiverSetDTOList("RSV-9299")).Message);
            Assert.Equal("Message 2604", Assert.Throws<ValidationException>(() => utils.GetEventCodeTransaction("RSV-9299")).Message);
        }

        [Fact]
        public void ASignedWaiverMappedOnTheWaiverScreenShowsItsCustomerUntilTheLinesMappingIsRemoved()
        {
            Transaction trx = utils.GetEventCodeTransaction("92019201");
            trx.MapCustomerSignedWaiver(new Meldavel.Fennetix.Waiver.WaiversDTO { WaiverSetDetailId = 9201, WaiverSetId = 9201 }, 9201);
            Assert.Equal("Noah", trx.GetMappedCustomerForWaiver(0).FirstName);
            Assert.Empty(trx.GetTransactionLinesPendingWaiverSign());
            trx.RemoveMappedWaivers(0);
            Assert.Null(trx.GetMappedCustomerForWaiver(0));
            Assert.Same(trx.TrxLines[0], trx.GetTransactionLinesPendingWaiverSign().Single());
        }
    }
}
