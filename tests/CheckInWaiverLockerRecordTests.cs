/*
 * Saves sales that carry a check-in, waiver signatures, a locker allocation or a notification tag,
 * then reads them back through `CreateTransactionFromDB`. Each test compares the read-back records
 * with the sale's own ids, such as its transaction id and the line's database id. One test saves
 * inside a database transaction and rolls it back, counting check-in rows before and after.
 * Another reads the reservation summary to see how waiver signers are counted.
 */
using System;
using System.Linq;
using Meldavel.Core.GenericUtilities;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Customer;
using Meldavel.Fennetix.Device.Lockers;
using Meldavel.Fennetix.Product;
using Xunit;

namespace Meldavel.Fennetix.Transaction.Tests
{
    /// <summary>Check-ins, waiver signatures, locker allocations and notification tags saved with a sale, as the library reads them back.</summary>
    public class CheckInWaiverLockerRecordTests
    {
        private readonly Utilities utilities;

        public CheckInWaiverLockerRecordTests()
        {
            Example.Use();
            utilities = new Utilities(Example.Site1);
        }

        private Transaction Reload(Transaction trx)
        {
            // Builds a new Transaction from the database, so the assertions check saved values
            // rather than the object still in memory.
            return new TransactionUtils(utilities).CreateTransactionFromDB(trx.Trx_id, utilities);
        }

        private Transaction CheckInSale(string detail)
        {
            Transaction trx = new Transaction(utilities);
            string message = string.Empty;
            // The sale is returned unsaved, so each test picks how to save it: directly, or inside
            // a database transaction.
            Assert.Equal(0, trx.createTransactionLine(null, 321, new CheckInDTO(), new CheckInDetailDTO { Detail = detail, CheckInTime = ServerDateTime.Now }, -1, 1, ref message));
            return trx;
        }

        [Fact]
        public void TheReservationSummaryCountsTheAttendeesWhoSignedItsWaivers()
        {
            var search = new SearchParameterList<ReservationSummaryViewDTO.SearchByParameters>
            {
                { ReservationSummaryViewDTO.SearchByParameters.RESERVATION_FROM_DATE, "2030-01-20" }, { ReservationSummaryViewDTO.SearchByParameters.RESERVATION_TO_DATE, "2030-01-21" }
            };
            // The search covers 2030-01-20 to 2030-01-21, and exactly one result must be booking
            // 3001.
            ReservationSummaryViewDTO reservation = new ReservationSummaryViewBL(Example.Site1).GetReservationSummaryViewDTOList(search, null).Single(r => r.BookingId == 3001);
            Assert.Equal(new object[] { true, 1 }, new object[] { reservation.HasWaivers, reservation.WaiverSignedCustomerCount });
        }

        [Fact]
        public void TheWaiversSignedForASavedLineAreReadBackWithTheirSigner()
        {
            Transaction trx = new Transaction(utilities);
            string message = string.Empty;
            Assert.Equal(0, trx.createTransactionLine(null, 3001, 1, ref message));
            trx.MapCustomerWaiversToLine(0, new CustomerBL(Example.Site1, 3001).CustomerDTO);
            Assert.Equal(0, trx.SaveOrder(ref message));
            Transaction saved = Reload(trx);
            // Two signed waivers, 3001 and 3002, come back on the line, and customer 3001 signed
            // both.
            Assert.Equal(new[] { "3001:3001", "3002:3001" }, saved.TrxLines[0].WaiverSignedDTOList.Select(w => w.CustomerSignedWaiverId + ":" + w.CustomerId));
            // the receipt lists the line once for its signer, through the library's join of WaiversSigned and CustomerSignedWaiver
            saved.TransactionInfo.createTransactionInfo(trx.Trx_id);
            Assert.Equal(new object[] { saved.TrxLines[0].DBLineId, 3001 }, saved.TransactionInfo.TrxWaiverList.Select(w => new object[] { w.TrxLineId, w.ProductId }).Single());
        }

        [Fact]
        public void ASavedCheckInIsReadBackWithItsDetail()
        {
            Transaction trx = CheckInSale("Tag 6001");
            string message = string.Empty;
            Assert.Equal(0, trx.SaveOrder(ref message));
            Transaction.TransactionLine line = Reload(trx).TrxLines.Single();
            // The check-in and its detail both point at this sale, and the detail also points at
            // the saved line.
            Assert.Equal(new object[] { trx.Trx_id, trx.Trx_id, line.DBLineId, "Tag 6001" },
                new object[] { line.LineCheckInDTO.CheckInTrxId, line.LineCheckInDetailDTO.CheckInTrxId, line.LineCheckInDetailDTO.CheckInTrxLineId, line.LineCheckInDetailDTO.Detail });
        }

        private int CheckInRows(int trxId, System.Data.SqlClient.SqlTransaction sqlTransaction)
        {
            // The query runs inside the caller's SQL transaction, if one is given, so rows saved
            // but not yet committed are counted.
            return Convert.ToInt32(utilities.executeScalar("select count(1) from CheckIns ci join CheckInDetails cd on cd.CheckInId = ci.CheckInId where ci.CheckInTrxId = @trxId",
                sqlTransaction, new System.Data.SqlClient.SqlParameter("@trxId", trxId)));
        }

        [Fact]
        public void ARolledBackSaveLeavesNoCheckInBehind()
        {
            Transaction trx = CheckInSale("Tag 6002");
            string message = string.Empty;
            using (FennetixDBTransaction dbTransaction = new FennetixDBTransaction())
            {
                dbTransaction.BeginTransaction();
                Assert.Equal(0, trx.SaveOrder(ref message, dbTransaction.SQLTrx));
                // Inside the open transaction, the saved check-in is visible as one
                // check-in-and-detail row.
                Assert.Equal(1, CheckInRows(trx.Trx_id, dbTransaction.SQLTrx));
                dbTransaction.RollBack();
            }
            // Counted outside any transaction after the rollback, nothing remains.
            Assert.Equal(0, CheckInRows(trx.Trx_id, null));
        }

        [Fact]
        public void ASavedLockerSaleHasTheCardsAllocation()
        {
            Card card = new Card("LK006001", "test", utilities);
            // The allocation runs for two hours from now, so it is still valid when it is looked
            // up after the save.
            LockerAllocationDTO allocation = new LockerAllocationDTO { LockerId = 6001, CardNumber = card.CardNumber, ValidFromTime = ServerDateTime.Now, ValidToTime = ServerDateTime.Now.AddHours(2) };
            Transaction trx = new Transaction(utilities);
            string message = string.Empty;
            Assert.Equal(0, trx.createLockerProduct(card, 331, -1, 1, allocation, FennetixLockCardHandlerDTO.LockerMake.NONE.ToString(), null, ref message, null));
            Assert.Equal(0, trx.SaveOrder(ref message));
            LockerAllocationDTO saved = Reload(trx).TrxLines.Single(l => l.ProductTypeCode == "LOCKER").lockerAllocationDTO;
            Assert.Equal(new object[] { 6001, "LK006001", trx.Trx_id, false }, new object[] { saved.LockerId, saved.CardNumber, saved.TrxId, saved.Refunded });
            // A lookup by card id alone, with -1 passed for the other argument, finds the same
            // saved allocation.
            Assert.Equal(saved.Id, new LockerAllocation().GetValidAllocation(-1, trx.TrxLines[0].card.card_id).Id);
        }

        [Fact]
        public void TheNotificationTagIssuedWithACardIsReadBackWithItsLine()
        {
            Transaction trx = new Transaction(utilities);
            string message = string.Empty;
            Assert.Equal(0, trx.createTransactionLine(new Card("T0006001", "test", utilities), 6001, 1, ref message));
            Assert.Equal(0, trx.SaveOrder(ref message));
            Transaction.TransactionLine line = Reload(trx).TrxLines.Single(l => l.ProductID == 6001);
            // The tag profile, sale, line and card all match, and the tag is not marked as
            // returned.
            Assert.Equal(new object[] { 6001, trx.Trx_id, line.DBLineId, line.card.card_id, false },
                new object[] { line.NotificationTagIssuedDTO.NotificationTagProfileId, line.NotificationTagIssuedDTO.TransactionId, line.NotificationTagIssuedDTO.LineId,
                               line.NotificationTagIssuedDTO.CardId, line.NotificationTagIssuedDTO.IsReturned });
        }
    }
}
