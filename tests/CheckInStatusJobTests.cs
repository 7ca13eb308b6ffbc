using System.Linq;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Device.PaymentGateway;
using Meldavel.Fennetix.Product;
using Xunit;

namespace Meldavel.Fennetix.Transaction.Tests
{
    /// <summary>
    /// A guest checked in by a sale of the play zone check-in (321), then checked out (product 9501), or paused (9502) and resumed (9503)
    /// by later sales, as the POS makes their lines from the guest's check-in detail; each test checks in a guest of its own.
    /// </summary>
    public class CheckInStatusJobTests
    {
        private readonly Utilities utilities;

        public CheckInStatusJobTests()
        {
            Example.Use();
            utilities = new Utilities(Example.Site1);
        }

        /// <summary>A sale of one line for the check-in and detail given, paid in cash and saved; the save's result.</summary>
        private int Sell(int productId, CheckInDTO checkInDTO, CheckInDetailDTO checkInDetailDTO, ref string message)
        {
            Transaction trx = new Transaction(utilities);
            Assert.Equal(0, trx.createTransactionLine(null, productId, checkInDTO, checkInDetailDTO, -1, 1, ref message));
            trx.updateAmounts();
            PaymentModeDTO cash = new PaymentMode(Example.Site1, 1, null, false, false).GetPaymentModeDTO;
            trx.TransactionPaymentsDTOList.Add(new TransactionPaymentsDTO { PaymentModeId = 1, paymentModeDTO = cash, Amount = trx.Net_Transaction_Amount,
                TenderedAmount = trx.Net_Transaction_Amount, PaymentDate = ServerDateTime.Now });
            return trx.SaveTransacation(ref message);
        }

        /// <summary>The guest checked in by a sale, as the POS reads the detail back for a later line; its id.</summary>
        private int CheckIn(string tag)
        {
            string message = string.Empty;
            CheckInDetailDTO detail = new CheckInDetailDTO { Detail = tag, CheckInTime = ServerDateTime.Now };
            Assert.True(Sell(321, new CheckInDTO(), detail, ref message) == 0, message);
            return detail.CheckInDetailId;
        }

        /// <summary>A line of the product for the guest, made from the detail and its check-in as saved; the save's result.</summary>
        private int Line(int productId, int checkInDetailId, ref string message)
        {
            CheckInDetailDTO detail = Detail(checkInDetailId);
            return Sell(productId, new CheckInBL(Example.Site1, detail.CheckInId, true, true, null).CheckInDTO, detail, ref message);
        }

        private static CheckInDetailDTO Detail(int checkInDetailId)
        {
            return new CheckInDetailBL(Example.Site1, checkInDetailId, false, false, null).CheckInDetailDTO;
        }

        [Fact]
        public void ACheckedInGuestIsCheckedOutOnceByALaterSale()
        {
            int detailId = CheckIn("Tag 9601");
            Assert.Equal(CheckInStatus.CHECKEDIN, Detail(detailId).Status);
            string message = string.Empty;
            Assert.True(Line(9501, detailId, ref message) == 0, message);
            CheckInDetailDTO saved = Detail(detailId);
            Assert.Equal(CheckInStatus.CHECKEDOUT, saved.Status);
            Assert.NotNull(saved.CheckOutTime);
            int checkOutTrxId = saved.CheckOutTrxId;
            // the check-out sale read back has its line's check-out detail
            Assert.Equal(detailId, new TransactionUtils(utilities).CreateTransactionFromDB(checkOutTrxId, utilities).TrxLines.Single().LineCheckOutDetailDTO.CheckInDetailId);
            Assert.Equal(1, Line(9501, detailId, ref message));
            Assert.Equal("Check-in detail " + detailId + " is not checked in", message);
            Assert.Equal(checkOutTrxId, Detail(detailId).CheckOutTrxId);
        }

        [Fact]
        public void ACheckInIsPausedAndResumedAndOnlyAPausedOneIsResumed()
        {
            int detailId = CheckIn("Tag 9602");
            string message = string.Empty;
            Assert.Equal(1, Line(9503, detailId, ref message));
            Assert.Equal("Check-in detail " + detailId + " is CHECKEDIN; it can't be set CHECKEDIN", message);
            Assert.True(Line(9502, detailId, ref message) == 0, message);
            Assert.Equal(CheckInStatus.PAUSED, Detail(detailId).Status);
            Assert.True(Line(9503, detailId, ref message) == 0, message);
            Assert.Equal(CheckInStatus.CHECKEDIN, Detail(detailId).Status);
        }
    }
}
