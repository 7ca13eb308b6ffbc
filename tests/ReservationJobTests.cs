/*
 * Covers waivers, rescheduling, cancellation charges, attendees, schedule slots, customer saving
 * with guest contact, and membership reward lines. Most tests work on reservation 3001 as loaded
 * through CreateTransactionFromDB. MovedTo attaches a new unsaved schedule to that reservation's
 * parent schedule line. Reserved builds a rental line holding the day's single free slot, taken
 * from Slots, the facility map schedule view. Tests that change the stored reservation or
 * attendees run inside a FennetixDBTransaction and roll back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Customer;
using Meldavel.Fennetix.Device.PaymentGateway;
using Xunit;

namespace Meldavel.Fennetix.Transaction.Tests
{
    /// <summary>Waivers on lines, the reservation 3001 of the example (party room, 2030-01-20 14:00), customers and reward lines.</summary>
    public class ReservationJobTests
    {
        private readonly Utilities utilities;

        public ReservationJobTests()
        {
            Example.Use();
            // Set per test after Example.Use, as xUnit builds a new instance for each test.
            utilities = new Utilities(Example.Site1);
        }

        private Transaction WaiverLine()
        {
            Transaction trx = new Transaction(utilities);
            string message = string.Empty;
            // The unsaved line of product 3001 at index 0 is the one the waiver tests work on.
            Assert.Equal(0, trx.createTransactionLine(null, 3001, 1, ref message));
            return trx;
        }

        [Fact]
        public void TheCustomersSignedWaiversAreMappedToTheLineThatNeedsThem()
        {
            Transaction trx = WaiverLine();
            Assert.True(trx.WaiverSignatureRequired());
            // Before mapping, waiver set details 3001 and 3002 are pending.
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
            // Customer 3002's signed waiver has expired. Validation returns one entry whose coded
            // message names the customer and the file, and mapping then leaves the signature
            // pending.
            Assert.StartsWith("Message 2615: Mia, jump-rules-mia.pdf, ", trx.ValidateCustomerSignedWaiverExpiryDate(customer, 0).Single().Message);
            trx.MapCustomerWaiversToLine(0, customer);
            Assert.True(trx.IsWaiverSignaturePending());
        }

        /// <summary>Reservation 3001 with the same party room schedule asked for on another day (the unsaved schedule the POS adds).</summary>
        private Transaction MovedTo(DateTime day)
        {
            Transaction trx = new TransactionUtils(utilities).CreateTransactionFromDB(3001, utilities);
            // The new schedule goes onto the booking product's parent schedule line: 14:00 to
            // 16:00 of the given day, ten guests, schedule 2 and facility map 2.
            Transaction.TransactionLine scheduleLine = trx.GetBookingProductParentScheduleLine();
            scheduleLine.SetTransactionReservationScheduleDTO(Example.Site1, new TransactionReservationScheduleDTO { GuestQuantity = 10, SchedulesId = 2, FacilityMapId = 2,
                ScheduleFromDate = day.AddHours(14), ScheduleToDate = day.AddHours(16), ScheduleStatus = "OPEN" });
            return trx;
        }

        [Fact]
        public void AReservationMovesWithItsJumpsToAnotherDay()
        {
            Transaction trx = MovedTo(Example.Day.AddDays(1));
            // Every entry of the validation result has an empty value, so nothing is reported.
            Assert.All(trx.ValidateRescheduleReservation(false), l => Assert.Empty(l.Value));
            using (FennetixDBTransaction dbTransaction = new FennetixDBTransaction())
            {
                // rolled back: the view tests offer the party room of 2030-01-19
                dbTransaction.BeginTransaction();
                trx.RescheduleReservation(false, dbTransaction.SQLTrx);
                Assert.Equal(Example.Day.AddDays(1).AddHours(14), trx.TrxDate);
                // The jump line at index 2 moves with the reservation, starting at 10:00 on the
                // new day.
                Assert.Equal(Example.Day.AddDays(1).AddHours(10), trx.TrxLines[2].LineAtb.AttractionBookingDTO.ScheduleFromDate);
                Assert.Equal(Example.Day.AddDays(1).AddHours(14), Convert.ToDateTime(utilities.executeScalar("select ScheduleFromDate from TrxReservationSchedule where TrxId = 3001 and Cancelled = 0",
                    dbTransaction.SQLTrx)));
                dbTransaction.RollBack();
            }
        }

        [Fact]
        public void AReservationDoesNotMoveToADayWhereItsJumpsDoNotFit()
        {
            // Moving to Example.Day itself fails, and the single validation error carries two
            // numbers in its coded message.
            ValidationException e = Assert.Throws<ValidationException>(() => MovedTo(Example.Day).RescheduleReservation(false, null));
            Assert.Equal("Message 326: 17, 16", e.ValidationErrorList.Single().Message);
        }

        [Fact]
        public void TheCancellationFeeOfThePartyRoomIsTheChargeOfTheReservation()
        {
            Transaction trx = new TransactionUtils(utilities).CreateTransactionFromDB(3001, utilities);
            // A freshly loaded reservation has no cancellation charge line.
            Assert.False(trx.HasBookingCancellationCharge(null));
            // Exactly one cancellation fee product is offered. Adding its line makes the check
            // true and gives a line amount of 27.5.
            Meldavel.Fennetix.Product.ProductsDTO fee = trx.GetBookingCancellationChargeProducts(null).Single();
            string message = string.Empty;
            Assert.Equal(0, trx.createTransactionLine(null, fee.ProductId, 1, ref message));
            Assert.True(trx.HasBookingCancellationCharge(null));
            Assert.Equal(27.5, trx.GetBookingCancellationChargeLines(null).Single().LineAmount);
        }

        [Fact]
        public void AReservationWithoutScheduleHasNoCancellationCharge()
        {
            // Reservation 3002 has no schedule, so even asking whether it has a charge throws.
            Transaction trx = new TransactionUtils(utilities).CreateTransactionFromDB(3002, utilities);
            Assert.Equal("Transaction is not having any reservation schedule details", Assert.Throws<ValidationException>(() => trx.HasBookingCancellationCharge(null)).Message);
        }

        [Fact]
        public void ACustomerBecomesAnAttendeeOfTheReservationsBooking()
        {
            Transaction trx = new TransactionUtils(utilities).CreateTransactionFromDB(3001, utilities);
            trx.AddUpdateCustomerAsTransactionAttendees(new CustomerBL(Example.Site1, 3002).CustomerDTO);
            // Saving with booking id 3001 writes the attendee. A search by transaction id then
            // finds the added customer with that booking id, name and gender.
            Assert.True(trx.SaveTransactionAttendees(null, 3001));
            BookingAttendeeDTO attendee = new BookingAttendeeList(Example.Site1).GetAllBookingAttendeeList(new List<KeyValuePair<BookingAttendeeDTO.SearchByParameters, string>>
                { new KeyValuePair<BookingAttendeeDTO.SearchByParameters, string>(BookingAttendeeDTO.SearchByParameters.TRX_ID, "3001") }).Single(a => a.CustomerId == 3002);
            Assert.Equal(new object[] { 3001, "Mia", "Female" }, new object[] { attendee.BookingId, attendee.Name, attendee.Gender });
        }

        [Fact]
        public void ARemovedAttendeeIsKeptInactiveAndIsNoLongerAnAttendeeCustomer()
        {
            Transaction trx = new TransactionUtils(utilities).CreateTransactionFromDB(3001, utilities);
            trx.AddUpdateCustomerAsTransactionAttendees(new CustomerBL(Example.Site1, 3002).CustomerDTO);
            using (FennetixDBTransaction dbTransaction = new FennetixDBTransaction())
            {
                // rolled back: Mia stays as the test above leaves her
                dbTransaction.BeginTransaction();
                trx.SaveTransactionAttendees(dbTransaction.SQLTrx, 3001);
                Assert.Equal(new[] { 3001, 3002 }, trx.GetAttendeeCustomers().Select(c => c.Id));
                // Removal keeps the record: after saving, the customer drops out of the attendee
                // ids while the row stays with IsActive false.
                trx.RemoveReservationAttendees(trx.BookingAttendeeList.Single(a => a.CustomerId == 3002));
                Assert.True(trx.SaveTransactionAttendees(dbTransaction.SQLTrx, 3001));
                Assert.Equal(new[] { 3001 }, trx.GetAttendeeCustomerIds());
                Assert.False(Convert.ToBoolean(utilities.executeScalar("select IsActive from BookingAttendees where TrxId = 3001 and CustomerId = 3002", dbTransaction.SQLTrx)));
                dbTransaction.RollBack();
            }
        }

        [Fact]
        public void AnAttendeeMappedToTheReservationsWaiversIsNotRemoved()
        {
            Transaction trx = new TransactionUtils(utilities).CreateTransactionFromDB(3001, utilities);
            // Customer 3001's attendee record is mapped to the reservation's waivers, so removing
            // it throws a coded ValidationException.
            Assert.Equal("Message 2358", Assert.Throws<ValidationException>(() => trx.RemoveReservationAttendees(trx.BookingAttendeeList.Single(a => a.CustomerId == 3001))).Message);
        }

        private static List<FacilityMapReservationScheduleViewDTO> Slots(DateTime day)
        {
            // The tests rely only on the list being empty when the party room is taken on the day
            // and holding one entry when it is free.
            return new FacilityMapReservationScheduleViewBL(Example.Site1, null).GetFacilityMapReservationScheduleViewDTOList(day, null, -1, -1, true);
        }

        /// <summary>A line of the party room rental (3011) holding the party room's free slot of the day for ten guests.</summary>
        private Transaction Reserved(DateTime day)
        {
            // Single requires exactly one free slot on the day and throws otherwise, so callers
            // must choose a day where the party room is free.
            FacilityMapReservationScheduleViewDTO slot = Slots(day).Single();
            Transaction trx = new Transaction(utilities);
            string message = string.Empty;
            // The rental line takes the slot's schedule, facility map and times for ten guests.
            Assert.Equal(0, trx.createTransactionLine(null, 3011, new TransactionReservationScheduleDTO { GuestQuantity = 10, SchedulesId = slot.ScheduleId, FacilityMapId = slot.FacilityMapId,
                ScheduleFromDate = slot.ScheduleDateFrom, ScheduleToDate = slot.ScheduleDateTo, ScheduleStatus = "OPEN" }, null, -1, 1, ref message));
            return trx;
        }

        [Fact]
        public void AReservedSlotIsSavedWithTheRentalLineAndNoLongerOffered()
        {
            // 2030-01-14, where no other test needs the party room
            DateTime day = new DateTime(2030, 1, 14);
            Transaction trx = Reserved(day);
            string message = string.Empty;
            trx.updateAmounts();
            trx.TransactionPaymentsDTOList.Add(new TransactionPaymentsDTO { PaymentModeId = 1, paymentModeDTO = new PaymentMode(Example.Site1, 1, null, false, false).GetPaymentModeDTO,
                Amount = trx.Net_Transaction_Amount, TenderedAmount = trx.Net_Transaction_Amount, PaymentDate = ServerDateTime.Now });
            Assert.True(trx.SaveTransacation(ref message) == 0, message);
            // Reloaded from the database to check what was stored, not the in-memory line.
            Transaction.TransactionLine line = new TransactionUtils(utilities).CreateTransactionFromDB(trx.Trx_id, utilities).TrxLines.Single();
            TransactionReservationScheduleDTO saved = line.GetCurrentTransactionReservationScheduleDTO();
            // The stored schedule carries the new Trx_id, schedule 2, a 14:00 start and 10 guests.
            Assert.Equal(new object[] { trx.Trx_id, 2, day.AddHours(14), 10m }, new object[] { saved.TrxId, saved.SchedulesId, saved.ScheduleFromDate, line.GetLineReservationGuestQuantity() });
            Assert.Empty(Slots(day));
        }

        [Fact]
        public void ClearingTheUnsavedScheduleOfADroppedLineOffersTheSlotAgain()
        {
            DateTime day = Example.Day.AddDays(1);
            Transaction trx = Reserved(day);
            // An unsaved line already holds the slot, so the view offers nothing until
            // ClearUnSavedSchedules releases it.
            Assert.Empty(Slots(day));
            trx.ClearUnSavedSchedules(null);
            Assert.Single(Slots(day));
        }

        [Fact]
        public void ANewCustomerIsSavedWithTheOrderAndTheGuestContactIsStoredOnIt()
        {
            Transaction trx = new Transaction(utilities);
            string message = string.Empty;
            Assert.Equal(0, trx.createTransactionLine(null, 301, 1, ref message));
            trx.customerDTO = new CustomerDTO { FirstName = "Lea", Email = "lea@example.com" };
            // The customer is saved first, so it has an id before the order stores it on the
            // header.
            trx.SaveCustomer(null);
            Assert.True(trx.customerDTO.Id > 0);
            Assert.Equal(0, trx.SaveOrder(ref message));
            // Called after the save. Decrypted, the header's identifier holds the e-mail and the
            // phone joined by a vertical bar, and the phone is also kept in GuestContactNumber.
            trx.SetGuestContactInfo("lea@example.com", "+1 4155553003");
            System.Data.DataRow header = utilities.executeDataTable("select CustomerId, CustomerIdentifier, convert(nvarchar(max), decryptbypassphrase(@pass, GuestContactNumber)) Phone from trx_header where TrxId = @trxId",
                new System.Data.SqlClient.SqlParameter("@pass", "example-passphrase"), new System.Data.SqlClient.SqlParameter("@trxId", trx.Trx_id)).Rows[0];
            Assert.Equal(new object[] { trx.customerDTO.Id, "lea@example.com|+1 4155553003", "+1 4155553003" },
                new object[] { Convert.ToInt32(header["CustomerId"]), Encryption.Decrypt(header["CustomerIdentifier"].ToString()), header["Phone"] });
        }

        [Fact]
        public void AGuestContactWithoutAValidEmailIsRefused()
        {
            // A string that is not a valid e-mail is refused with a coded ValidationException.
            Assert.Equal("Message 572", Assert.Throws<ValidationException>(() => new Transaction(utilities).SetGuestContactInfo("lea-at-example", null)).Message);
        }

        [Fact]
        public void AMembershipRewardIsAFreeLineWhoseGamesCarryTheMembership()
        {
            Transaction trx = new Transaction(utilities);
            string message = string.Empty;
            Assert.Equal(0, trx.CreateMembershipRewardTransactionLine(3001, 3015, 3001, 3002, "Y", "N", 8, Example.Day, null));
            Assert.Equal(new object[] { 0.0, "Noah", 3002 }, new object[] { trx.Net_Transaction_Amount, trx.customerDTO.FirstName, trx.TrxLines[0].MembershipRewardsId });
            Assert.True(trx.SaveTransacation(ref message) == 0, message);
            // After saving, the card games written for the transaction carry the same
            // MembershipRewardsId.
            Assert.Equal(3002, Convert.ToInt32(utilities.executeScalar("select MembershipRewardsId from cardGames where TrxId = @trxId", new System.Data.SqlClient.SqlParameter("@trxId", trx.Trx_id))));
        }

        [Fact]
        public void AMembershipRewardForACardWithoutAccountEndsInTheCodesMessage()
        {
            // Card 3999 has no account, so the call throws a plain Exception with a coded message.
            Assert.Equal("Message 365", Assert.Throws<Exception>(() => new Transaction(utilities).CreateMembershipRewardTransactionLine(3999, 3015, 3001, 3002, "Y", "N", 8, Example.Day, null)).Message);
        }
    }
}
