/*
 * Holds one reservation as shown in the day calendar: every booking, transaction, customer and
 * facility value comes from the ReservationSummaryViewDTO base, and this class adds four layout
 * values. ReservationCalendarDayViewBL builds instances from summary rows with the layout values
 * zeroed, then its PopulateDisplayAttributes sets all four, facility by facility. The copy
 * constructor carries the layout values across, while the full-field constructor takes every value
 * except DisplayStartTime, which it leaves at its default.
 */
using System;
using System.Reflection;
using Meldavel.Fennetix.logging;
using Meldavel.Core.GenericUtilities;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Day view DTO
    /// </summary>
    public class ReservationCalendarDayViewDTO : ReservationSummaryViewDTO
    {
        private static readonly Logger log = new Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Start of the time slot the reservation falls in: FromDateTime rounded down to a whole
        /// multiple of the slot length, counted from the business day start. With 15-minute slots,
        /// a day starting 06:00 and a 10:05 start, the 245-minute offset leaves 5, so this becomes
        /// 10:00.
        /// </summary>
        private DateTime displayStartTime;
        /// <summary>
        /// Zero-based row within the facility's column; rows are chosen so that reservations
        /// overlapping in time land on different rows.
        /// </summary>
        private int displayOrder;
        /// <summary>
        /// Offset of FromDateTime inside its slot, in slot units rounded to two places; the 10:05
        /// example gives 5/15 = 0.33.
        /// </summary>
        private decimal displayStartPosition;
        /// <summary>
        /// Length of the reservation in slot units rounded to two places; 10:05 to 11:20 with
        /// 15-minute slots gives 75/15 = 5.00.
        /// </summary>
        private decimal displayWidth;

        /// <summary>
        /// Default - DisplayStartTime
        /// </summary>
        public DateTime DisplayStartTime
        {
            get { return displayStartTime; }
            set { displayStartTime = value; }
        }
        /// <summary>
        /// Default - DisplayOrder
        /// </summary>
        public int DisplayOrder
        {
            // While rows are assigned, the day-view business layer reads DisplayOrder of other
            // entries of the same facility, so an entry not yet processed, still at 0, counts as
            // sitting on row 0.
            get { return displayOrder; }
            set { displayOrder = value; }
        }
        /// <summary>
        /// Default - DisplayStartPosition
        /// </summary>
        public decimal DisplayStartPosition
        {
            get { return displayStartPosition; }
            set { displayStartPosition = value; }
        }
        /// <summary>
        /// Default - DisplayWidth
        /// </summary>
        public decimal DisplayWidth
        {
            get { return displayWidth; }
            set { displayWidth = value; }
        }
        /// <summary>
        /// Starts with no layout: order, position and width are zero and DisplayStartTime keeps
        /// DateTime's default.
        /// </summary>
        public ReservationCalendarDayViewDTO()
        {
            log.LogMethodEntry();
            displayOrder = 0;
            displayStartPosition = 0m;
            displayWidth = 0m;
            log.LogMethodExit();
        }
        /// <summary>
        /// ReservationCalendarDayViewDTO
        /// </summary>
        /// <param name="dto">dto</param>
        public ReservationCalendarDayViewDTO(ReservationSummaryViewDTO dto):base(dto)
        {
            log.LogMethodEntry(dto);
            // The layout values are reset here and filled in later by the day-view business layer;
            // DisplayStartTime stays at DateTime's default until then.
            displayOrder = 0;
            displayStartPosition = 0m;
            displayWidth = 0m;
            log.LogMethodExit();
        }

        /// <summary>
        /// ReservationCalendarDayViewDTO
        /// </summary>
        public ReservationCalendarDayViewDTO(int bookingId, string bookingName, string reservationCode, DateTime fromDateTime, DateTime toDateTime, 
                                                string bookingStatus, string bookingRemarks, int transactionId,
                                                string transactionNo, DateTime transactionDate, string transactionOTP, string transactionRemarks,
                                                int bookingGuestQuantity, int cardId, String cardNumber, int customerId, String customerName,
                                                String contactNumber, String emailId, string address1, string city,
                                                string state, string country, int bookingProductId,String bookingProductName,
                                                string bookingProductColorCode, int facilityId, string facilityName,int siteId,
                                                decimal transactionAmount, decimal transactionNetAmount, decimal transactionPaidAmount,
                                                int waiverSignedCustomerCount, bool hasWaivers, int displayOrder, Decimal displayStartPosition, decimal displayWidth) :
            base(bookingId, bookingName, reservationCode, fromDateTime, toDateTime, bookingStatus, bookingRemarks, transactionId, transactionNo, transactionDate, transactionOTP, transactionRemarks,
                bookingGuestQuantity, cardId, cardNumber, customerId, customerName, contactNumber, emailId, address1,city,state,country,
                bookingProductId, bookingProductName, bookingProductColorCode, facilityId, facilityName, siteId, transactionAmount, transactionNetAmount, transactionPaidAmount, waiverSignedCustomerCount, hasWaivers)
        {
            log.LogMethodEntry(bookingId, bookingName, reservationCode, fromDateTime, toDateTime, bookingStatus, bookingRemarks, transactionId, transactionNo, transactionDate, transactionOTP,
                bookingGuestQuantity, cardId, cardNumber, customerId, customerName, contactNumber, emailId, address1, city, state, country,
                bookingProductId, bookingProductName, bookingProductColorCode, facilityId, facilityName, siteId, displayOrder, displayStartPosition, displayWidth);
            // Layout values come straight from the arguments with no check; DisplayStartTime is
            // not among them and stays at its default.
            this.displayOrder = displayOrder;
            this.displayStartPosition = displayStartPosition;
            this.displayWidth = displayWidth;
            log.LogMethodExit();
        }
        /// <summary>
        ///  ReservationCalendarDayViewDTO
        /// </summary>
        public ReservationCalendarDayViewDTO(ReservationCalendarDayViewDTO copyDTO):base(copyDTO.bookingId, copyDTO.bookingName, copyDTO.reservationCode, copyDTO.fromDateTime, copyDTO.toDateTime,
                                                copyDTO.bookingStatus, copyDTO.bookingRemarks, copyDTO.transactionId,
                                                copyDTO.transactionNo, copyDTO.transactionDate, copyDTO.transactionOTP, copyDTO.trxRemarks,
                                                copyDTO.bookingGuestQuantity, copyDTO.cardId, copyDTO.cardNumber, copyDTO.customerId, copyDTO.customerName,
                                                copyDTO.contactNumber, copyDTO.emailId, copyDTO.address1, copyDTO.city,
                                                copyDTO.state, copyDTO.country, copyDTO.bookingProductId,copyDTO.bookingProductName,
                                                copyDTO.bookingProductColorCode, copyDTO.facilityId, copyDTO.facilityName, copyDTO.siteId,
                                                copyDTO.transactionAmount, copyDTO.transactionNetAmount, copyDTO.transactionPaidAmount,
                                                copyDTO.waiverSignedCustomerCount, copyDTO.hasWaivers)
        {
            // The base part is rebuilt from copyDTO's base fields, passing its trxRemarks as the
            // transaction remarks argument; here all four layout values are copied as well.
            log.LogMethodEntry(copyDTO);
            displayStartTime = copyDTO.displayStartTime;
            displayOrder = copyDTO.displayOrder;
            displayStartPosition = copyDTO.displayStartPosition;
            displayWidth = copyDTO.displayWidth;
            log.LogMethodExit();
        }
    }
}
