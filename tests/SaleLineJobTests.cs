/*
 * Exercises reservation blocking for facility 21 and the rental sale flow against the example data
 * that Example.Use prepares before each test. The blocking tests drive the local or remote use
 * cases and read the outcome back through RoomStatus, which condenses the hour 14 and 15 slots of
 * the shared day into their distinct statuses. The rental tests chain Rent or Return, which build
 * a Transaction, with Save, which pays its net amount in cash and stores it. The results are then
 * checked against the RentalAllocation rows read by Allocations and against the CASTLE stock read
 * by Castles. Stock is compared as before and after values, never as absolute counts.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Device.PaymentGateway;
using Xunit;

namespace Meldavel.Fennetix.Transaction.Tests
{
    /// <summary>
    /// The party room's schedules blocked and reopened for one facility (2030-01-17, which no other test blocks), locally and
    /// through the web server, and the rental of the bouncy castle (product 9001) with its deposit, returned in a later sale.
    /// </summary>
    public class SaleLineJobTests
    {
        /// <summary>
        /// Shared by the three blocking tests, each of which has the room back at OPEN before its
        /// last check.
        /// </summary>
        private static readonly DateTime day = new DateTime(2030, 1, 17);
        private readonly Utilities utilities;

        /// <summary>
        /// xUnit builds a new instance for each test, so Example.Use runs before every test, and
        /// the Utilities used by Rent, Return and Allocations are bound to Site1.
        /// </summary>
        public SaleLineJobTests()
        {
            Example.Use();
            utilities = new Utilities(Example.Site1);
        }

        private static string[] RoomStatus()
        {
            // Reads the day view with argument 30 and keeps only slots starting at hour 14 or 15,
            // the window the blocks below cover. Distinct collapses them, so a single
            // FULLY_BLOCKED means every slot in the window has that status, and a mixed window
            // yields more than one entry and fails the assertion.
            return new BlockedReservationSchedulesDayViewBL(Example.Site1).GetBlockedReservationSchedulesDayViewDTOList(day, 30)
                .Where(s => s.DisplayDateTime.Hour == 14 || s.DisplayDateTime.Hour == 15).Select(s => s.RoomStatus).Distinct().ToArray();
        }

        [Fact]
        public async Task BlockingTheRoomsDayForItsFacilityShowsItBlockedUntilUnblocked()
        {
            LocalTransactionReservationScheduleUseCases reservations = new LocalTransactionReservationScheduleUseCases(Example.Site1);
            // Blocks the whole day for facility 21 with reason 2; the use cases answer the string
            // Success when they complete.
            Assert.Equal("Success", await reservations.BlockDayForFacility(21, new BlockReservationDayRequestDTO(day, 2, "private", null)));
            Assert.Equal(new[] { "FULLY_BLOCKED" }, RoomStatus());
            Assert.Equal("Success", await reservations.UnblockDayForFacility(21, new UnblockReservationDayRequestDTO(day)));
            Assert.Equal(new[] { "OPEN" }, RoomStatus());
            // Unblocking a day that is already open is rejected with a ValidationException whose
            // message carries code 5562 followed by the current status OPEN.
            ValidationException e = await Assert.ThrowsAsync<ValidationException>(() => reservations.UnblockDayForFacility(21, new UnblockReservationDayRequestDTO(day)));
            Assert.Equal("Message 5562: OPEN", e.Message);
        }

        [Fact]
        public async Task UnblockingTheBlockedSchedulesOfTheRoomReopensThem()
        {
            LocalTransactionReservationScheduleUseCases reservations = new LocalTransactionReservationScheduleUseCases(Example.Site1);
            // Schedule 2 of facility 21 is blocked from hour 14 to hour 16 of the day.
            Assert.Equal("Success", await reservations.BlockSchedulesForFacility(21, 2, new BlockReservationSchedulesRequestDTO(day, 2, "private", null, day.AddHours(14), day.AddHours(16))));
            Assert.Equal(new[] { "FULLY_BLOCKED" }, RoomStatus());
            // From and to are swapped here (16, then 14). The request is refused with code 4887
            // among the validation messages, and the block stays, as the successful unblock that
            // follows shows.
            ValidationException e = await Assert.ThrowsAsync<ValidationException>(() => reservations.UnblockSchedulesForFacility(21, 2, new UnblockReservationSchedulesRequestDTO(day, day.AddHours(16), day.AddHours(14))));
            Assert.Contains("Message 4887", e.GetAllValidationErrorMessages());
            Assert.Equal("Success", await reservations.UnblockSchedulesForFacility(21, 2, new UnblockReservationSchedulesRequestDTO(day, day.AddHours(14), day.AddHours(16))));
            Assert.Equal(new[] { "OPEN" }, RoomStatus());
        }

        [Fact]
        public async Task TheRemoteFacilityBlocksRunOnTheWebServer()
        {
            // Same sequence as the local tests, but through the remote use cases; the resulting
            // rows are still read by RoomStatus.
            RemoteTransactionReservationScheduleUseCases reservations = new RemoteTransactionReservationScheduleUseCases(Example.Site1);
            Assert.Equal("Success", await reservations.BlockDayForFacility(21, new BlockReservationDayRequestDTO(day, 2, "remote", null)));
            Assert.Equal(new[] { "FULLY_BLOCKED" }, RoomStatus());
            // A day block can be lifted by a schedule unblock over the 14 to 16 window, after
            // which the view reports OPEN again.
            Assert.Equal("Success", await reservations.UnblockSchedulesForFacility(21, 2, new UnblockReservationSchedulesRequestDTO(day, day.AddHours(14), day.AddHours(16))));
            Assert.Equal(new[] { "OPEN" }, RoomStatus());
            Assert.Equal("Success", await reservations.BlockDayForFacility(21, new BlockReservationDayRequestDTO(day, 2, "remote", null)));
            Assert.Equal("Success", await reservations.UnblockDayForFacility(21, new UnblockReservationDayRequestDTO(day)));
            Assert.Equal(new[] { "OPEN" }, RoomStatus());
            // Any exception type is accepted here, and its message only has to contain the text
            // the local use case raises for the same case.
            Exception e = await Assert.ThrowsAnyAsync<Exception>(() => reservations.UnblockDayForFacility(21, new UnblockReservationDayRequestDTO(day)));
            Assert.Contains("Message 5562: OPEN", e.Message);
        }

        private static decimal Castles()
        {
            // Current CASTLE stock as read for POS-1.
            return Inventory.getStock("CASTLE", null, "POS-1", 1);
        }

        /// <summary>Pays the sale's net amount in cash and saves it; the message of the save.</summary>
        private static int Save(Transaction trx, ref string message)
        {
            // updateAmounts must run first so that Net_Transaction_Amount is current when the
            // payment copies it.
            trx.updateAmounts();
            PaymentModeDTO cash = new PaymentMode(trx.Utilities.ExecutionContext, 1, null, false, false).GetPaymentModeDTO;
            // Amount and tendered amount both equal the net, so no change is due. For a return the
            // net is negative, for example -20, and so is the payment.
            trx.TransactionPaymentsDTOList.Add(new TransactionPaymentsDTO { PaymentModeId = 1, paymentModeDTO = cash, Amount = trx.Net_Transaction_Amount,
                TenderedAmount = trx.Net_Transaction_Amount, PaymentDate = ServerDateTime.Now });
            // Returns the save status, which these tests treat as success when it is 0, and leaves
            // the save's text in message.
            return trx.SaveTransacation(ref message);
        }

        private Transaction Rent()
        {
            Transaction trx = new Transaction(utilities);
            string message = string.Empty;
            // One unit of product 9001; status 0 means the line was added.
            Assert.Equal(0, trx.createTransactionLine(null, 9001, 1, ref message));
            // The save message is shown if the status is not 0.
            Assert.True(Save(trx, ref message) == 0, message);
            return trx;
        }

        private DataTable Allocations(int trxId)
        {
            // RentalAllocation rows of the given transaction, with the id passed as a SQL
            // parameter.
            return utilities.executeDataTable("select TrxLineId, DepositAmount, Refunded, ReturnTrxId from RentalAllocation where TrxId = @trxId", new SqlParameter("@trxId", trxId));
        }

        /// <summary>The return sale of the rental transaction as the POS makes it: a RENTAL_RETURN line at the deposit of its allocation.</summary>
        private Transaction Return(int rentalTrxId, ref string message, out int status)
        {
            Transaction trx = new Transaction(utilities);
            // The save status is handed back through status instead of being asserted, so that the
            // second return can check its failure.
            Assert.Equal(0, trx.createTransactionLine(null, 9003, 20, 1, ref message));
            // These two fields tie the return line to the rental sale and the rented product. They
            // must be set before Save, because the save is what updates the allocation.
            trx.TrxLines.Last().OrigRentalTrxId = rentalTrxId;
            trx.TrxLines.Last().RentalProductId = 9001;
            status = Save(trx, ref message);
            return trx;
        }

        [Fact]
        public void ARentalIsSoldWithItsDepositAndItsAllocationSaved()
        {
            decimal stock = Castles();
            Transaction trx = Rent();
            // Renting one castle yields two lines: 9002 at 20, matching the DepositAmount checked
            // below, followed by 9001 at 44.
            Assert.Equal(new[] { "9002:20", "9001:44" }, trx.TrxLines.Select(l => l.ProductID + ":" + l.LineAmount));
            DataRow allocation = Allocations(trx.Trx_id).Rows.Cast<DataRow>().Single();
            // Exactly one allocation row exists: TrxLineId 2, deposit 20, not yet refunded.
            Assert.Equal(new object[] { 2, 20m, false }, new[] { allocation["TrxLineId"], allocation["DepositAmount"], allocation["Refunded"] });
            // The rental takes one castle out of stock.
            Assert.Equal(stock - 1, Castles());
            string message = string.Empty;
            // Asking for one more castle than is in stock makes createTransactionLine return 7
            // with a message quoting the stock. For example, with 5 in stock a quantity of 6 gives
            // "Stock is 5".
            Assert.Equal(7, new Transaction(utilities).createTransactionLine(null, 9001, Castles() + 1, ref message));
            Assert.Equal("Bouncy castle rental (CASTLE) Stock is " + Castles(), message);
        }

        [Fact]
        public void ARentalReturnedInALaterSaleRefundsTheDepositAndPutsTheStockBack()
        {
            decimal stock = Castles();
            int rentalTrxId = Rent().Trx_id;
            string message = string.Empty;
            int status;
            Transaction returned = Return(rentalTrxId, ref message, out status);
            Assert.True(status == 0, message);
            // The return sale nets -20, refunding the 20 deposit.
            Assert.Equal(-20, returned.Net_Transaction_Amount);
            Assert.Equal(1, returned.TrxLines.Single(l => l.ProductTypeCode == "RENTAL_RETURN").quantity);
            // The allocation is now marked refunded and points to the return transaction.
            Assert.Equal(new object[] { true, returned.Trx_id }, Allocations(rentalTrxId).Rows.Cast<DataRow>().Select(r => new[] { r["Refunded"], r["ReturnTrxId"] }).Single());
            // Stock is back at its level before the rental.
            Assert.Equal(stock, Castles());
            message = string.Empty;
            // A second return of the same rental fails with a non-zero status and the message
            // below, and stock does not move.
            Return(rentalTrxId, ref message, out status);
            Assert.NotEqual(0, status);
            Assert.Equal("Rental Product already refunded", message);
            Assert.Equal(stock, Castles());
        }
    }
}
