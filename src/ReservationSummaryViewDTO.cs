/*
 * Holds one reservation summary row: booking, transaction, card, customer contact, booking
 * product, facility, amount and waiver data. Each value sits behind a plain get/set property over
 * a protected field. The full constructor, the copy constructor (by chaining) and the
 * BookingProductColorCode setter pass the color through GetProductColorCode. That method turns a
 * comma-separated red, green and blue value into a '#RRGGBB' string and keeps values that already
 * start with '#'. The default constructor sets the ids to -1 and the amounts to zero.
 */
using System;
using Meldavel.Fennetix.logging;
using System.Drawing;
using Meldavel.Fennetix.Device.PaymentGateway;
using Meldavel.Fennetix.Languages;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Customer;

namespace Meldavel.Fennetix.Transaction
{
    public class ReservationSummaryViewDTO
    {
        private static readonly Logger log = new Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// SITE_ID
        /// RESERVATION_FROM_DATE
        /// RESERVATION_TO_DATE
        /// FACILITY_MAP_ID
        /// FACILITY_ID
        /// BOOKING_PRODUCT_ID
        /// RESERVATION_STATUS
        /// POS_MACHINE_ID
        /// RESERVATION_STATUS_LIST
        /// </summary>
        public enum SearchByParameters
        {
            /// <summary>
            /// The members take the values 0 to 8 in the order written, so reordering or inserting
            /// one changes the number behind every later member.
            /// </summary>
            SITE_ID,
            RESERVATION_FROM_DATE,
            RESERVATION_TO_DATE,
            FACILITY_MAP_ID,
            FACILITY_ID,
            BOOKING_PRODUCT_ID,
            RESERVATION_STATUS,
            POS_MACHINE_ID,
            RESERVATION_STATUS_LIST
        }
        /// <summary>
        /// The fields are protected, so a derived class can write them directly. Writing
        /// bookingProductColorCode that way skips the color conversion the property and
        /// constructors apply.
        /// </summary>
        protected int bookingId;
        protected string bookingName;
        protected string reservationCode;
        /// <summary>
        /// After the default constructor these DateTime fields, like transactionDate, stay at
        /// DateTime.MinValue until they are set.
        /// </summary>
        protected DateTime fromDateTime;
        protected DateTime toDateTime;
        protected string bookingStatus;
        protected string bookingRemarks;
        protected int transactionId;
        protected string transactionNo;
        protected DateTime transactionDate;
        protected string transactionOTP;
        protected int bookingGuestQuantity;
        protected int cardId;
        protected string cardNumber;
        protected int customerId;
        protected string customerName;
        protected string contactNumber;
        protected string emailId;
        protected string address1;
        protected string city;
        protected string state;
        protected string country;
        protected int bookingProductId;
        protected string bookingProductName;
        /// <summary>
        /// Holds a '#RRGGBB' string, a value that started with '#', or an empty string once it is
        /// set through the property or a constructor. It stays null only after the default
        /// constructor.
        /// </summary>
        protected string bookingProductColorCode;
        protected int facilityId;
        protected string facilityName;
        protected int siteId;
        /// <summary>
        /// Exposed as TransactionRemarks and filled from the constructor's transactionRemarks
        /// parameter.
        /// </summary>
        protected string trxRemarks;
        protected decimal transactionAmount;
        protected decimal transactionNetAmount;
        protected decimal transactionPaidAmount;
        /// <summary>
        /// The waiver count and hasWaivers are stored independently; nothing here keeps them
        /// consistent with each other.
        /// </summary>
        protected int waiverSignedCustomerCount;
        protected bool hasWaivers;

        /// <summary>
        /// Property BookingId
        /// </summary>
        public int BookingId { get { return bookingId; } set { bookingId = value; } }

        /// <summary>
        /// Property BookingName
        /// </summary>
        public string BookingName { get { return bookingName; } set { bookingName = value; } }

        /// <summary>
        /// Property ReservationCode
        /// </summary>
        public string ReservationCode { get { return reservationCode; } set { reservationCode = value; } }

        /// <summary>
        /// Property FromDateTime
        /// </summary>
        public DateTime FromDateTime { get { return fromDateTime; } set { fromDateTime = value; } }

        /// <summary>
        /// Property ToDateTime
        /// </summary>
        public DateTime ToDateTime { get { return toDateTime; } set { toDateTime = value; } }

        /// <summary>
        /// Property BookingStatus
        /// </summary>
        public string BookingStatus { get { return bookingStatus; } set { bookingStatus = value; } }

        /// <summary>
        /// Property BookingRemarks
        /// </summary>
        public string BookingRemarks { get { return bookingRemarks; } set { bookingRemarks = value; } }

        /// <summary>
        /// Property TransactionId
        /// </summary>
        public int TransactionId { get { return transactionId; } set { transactionId = value; } }

        /// <summary>
        /// Property TransactionNo
        /// </summary>
        public string TransactionNo { get { return transactionNo; } set { transactionNo = value; } }

        /// <summary>
        /// Property TransactionDate
        /// </summary>
        public DateTime TransactionDate { get { return transactionDate; } set { transactionDate = value; } }

        /// <summary>
        /// Property TransactionOTP
        /// </summary>
        public string TransactionOTP { get { return transactionOTP; } set { transactionOTP = value; } }

        /// <summary>
        /// Reads and writes trxRemarks, the same field the full constructor and the copy
        /// constructor fill.
        /// </summary>
        public string TransactionRemarks { get { return trxRemarks; } set { trxRemarks = value; } }

        /// <summary>
        /// Property BookingGuestQuantity
        /// </summary>
        public int BookingGuestQuantity { get { return bookingGuestQuantity; } set { bookingGuestQuantity = value; } }

        /// <summary>
        /// Property CardId
        /// </summary>
        public int CardId { get { return cardId; } set { cardId = value; } }

        /// <summary>
        /// Property CardNumber
        /// </summary>
        public string CardNumber { get { return cardNumber; } set { cardNumber = value; } }

        /// <summary>
        /// Property CustomerId
        /// </summary>
        public int CustomerId { get { return customerId; } set { customerId = value; } }

        /// <summary>
        /// Property CustomerName
        /// </summary>
        public string CustomerName { get { return customerName; } set { customerName = value; } }

        /// <summary>
        /// Property ContactNumber
        /// </summary>
        public string ContactNumber { get { return contactNumber; } set { contactNumber = value; } }

        /// <summary>
        /// Property EmailId
        /// </summary>
        public string EmailId { get { return emailId; } set { emailId = value; } }

        /// <summary>
        /// Property Address1
        /// </summary>
        public string Address1 { get { return address1; } set { address1 = value; } }

        /// <summary>
        /// Property City
        /// </summary>
        public string City { get { return city; } set { city = value; } }

        /// <summary>
        /// Property State
        /// </summary>
        public string State { get { return state; } set { state = value; } }

        /// <summary>
        /// Property Country
        /// </summary>
        public string Country { get { return country; } set { country = value; } }

        /// <summary>
        /// Property BookingProductId
        /// </summary>
        public int BookingProductId { get { return bookingProductId; } set { bookingProductId = value; } }

        /// <summary>
        /// Property BookingProductName
        /// </summary>
        public string BookingProductName { get { return bookingProductName; } set { bookingProductName = value; } }

        /// <summary>
        /// Property BookingProductColorCode
        /// </summary>
        public string BookingProductColorCode { get { return bookingProductColorCode; } set { bookingProductColorCode = GetProductColorCode(value); } }

        /// <summary>
        /// Property FacilityId
        /// </summary>
        public int FacilityId { get { return facilityId; } set { facilityId = value; } }

        /// <summary>
        /// Property FacilityName
        /// </summary>
        public string FacilityName { get { return facilityName; } set { facilityName = value; } }

        /// <summary>
        /// Property SiteId
        /// </summary>
        public int SiteId { get { return siteId; } set { siteId = value; } }

        /// <summary>
        /// Property TransactionAmount
        /// </summary>
        public decimal TransactionAmount { get { return transactionAmount; } set { transactionAmount = value; } }

        /// <summary>
        /// Property TransactionNetAmount
        /// </summary>
        public decimal TransactionNetAmount { get { return transactionNetAmount; } set { transactionNetAmount = value; } }

        /// <summary>
        /// Property TransactionPaidAmount
        /// </summary>
        public decimal TransactionPaidAmount { get { return transactionPaidAmount; } set { transactionPaidAmount = value; } }

        /// <summary>
        /// Property WaiverSignedCustomerCount
        /// </summary>
        public int WaiverSignedCustomerCount { get { return waiverSignedCustomerCount; } set { waiverSignedCustomerCount = value; } }

        /// <summary>
        /// Property HasWaivers
        /// </summary>
        public bool HasWaivers { get { return hasWaivers; } set { hasWaivers = value; } }


        /// <summary>
        /// Default constructor
        /// </summary>
        public ReservationSummaryViewDTO()
        {
            log.LogMethodEntry();
            // The id fields start at -1 rather than 0, while bookingGuestQuantity is left at 0.
            // The strings, including the color code, stay null.
            bookingId = -1;
            transactionId = -1;
            cardId = -1;
            customerId = -1;
            bookingProductId = -1;
            facilityId = -1;
            siteId = -1;
            // default(decimal) is 0, so all three amounts start at zero.
            transactionAmount = default(decimal);
            transactionNetAmount = default(decimal);
            transactionPaidAmount = default(decimal);
            waiverSignedCustomerCount = 0;
            hasWaivers = false;
            log.LogMethodExit();
        }
        /// <summary>
        /// Parameterized Constructor
        /// </summary>
        public ReservationSummaryViewDTO(int bookingId, string bookingName, string reservationCode, DateTime fromDateTime,
                                    DateTime toDateTime, string bookingStatus, string bookingRemarks, int transactionId, string transactionNo, DateTime transactionDate, string transactionOTP,
                                    string transactionRemarks, int bookingGuestQuantity, int cardId, string cardNumber, int customerId, string customerName, string contactNumber,
                                    string emailId, string address1, string city, string state, string country,
                                    int bookingProductId, string bookingProductName, string bookingProductColorCode,
                                    int facilityId, string facilityName, int siteId, decimal transactionAmount,
                                    decimal transactionNetAmount, decimal transactionPaidAmount, int waiverSignedCustomerCount, bool hasWaivers)
        {
            log.LogMethodEntry(bookingId, bookingName, reservationCode, fromDateTime,
                                     toDateTime, bookingStatus, bookingRemarks, transactionId, transactionNo, transactionDate, transactionOTP, transactionRemarks,
                                     bookingGuestQuantity,  cardId, cardNumber, customerId, customerName, contactNumber, emailId, address1, city, state, country,
                                     bookingProductId, bookingProductName, bookingProductColorCode,
                                     facilityId, facilityName, siteId, transactionAmount, transactionNetAmount, transactionPaidAmount, waiverSignedCustomerCount, hasWaivers);
            // The arguments are stored exactly as given, with no null or range checks. Only the
            // color code is transformed.
            this.bookingId = bookingId;
            this.bookingName = bookingName;
            this.reservationCode = reservationCode;
            this.fromDateTime = fromDateTime;
            this.toDateTime = toDateTime;
            this.bookingStatus = bookingStatus;
            this.bookingRemarks = bookingRemarks;
            this.transactionId = transactionId;
            this.transactionNo = transactionNo;
            this.transactionDate = transactionDate;
            this.transactionOTP = transactionOTP;
            this.trxRemarks = transactionRemarks;
            this.bookingGuestQuantity = bookingGuestQuantity;
            this.cardId = cardId;
            this.cardNumber = cardNumber;
            this.customerId = customerId;
            this.customerName = customerName;
            this.contactNumber = contactNumber;
            this.emailId = emailId;
            this.address1 = address1;
            this.city = city;
            this.state = state;
            this.country = country;
            this.bookingProductId = bookingProductId;
            this.bookingProductName = bookingProductName;
            // The conversion can throw on a malformed color, so this constructor can fail on the
            // color alone.
            this.bookingProductColorCode = GetProductColorCode(bookingProductColorCode);
            this.facilityId = facilityId;
            this.facilityName = facilityName;
            this.siteId = siteId;
            this.transactionAmount = transactionAmount;
            this.transactionNetAmount = transactionNetAmount;
            this.transactionPaidAmount = transactionPaidAmount;
            this.waiverSignedCustomerCount = waiverSignedCustomerCount;
            this.hasWaivers = hasWaivers;
            log.LogMethodExit();
        }

        /// <summary>
        /// Turns a product color into a '#RRGGBB' hex string. It is called by the property setter
        /// and by the full constructor, so the stored value is already in this form.
        /// </summary>
        private string GetProductColorCode(string bookingProductColorCode)
        {
            log.LogMethodEntry(bookingProductColorCode);
            string result = string.Empty;
            // A null, empty or whitespace-only value yields an empty string.
            if (!string.IsNullOrWhiteSpace(bookingProductColorCode))
            {
                // A value starting with '#' is returned as written, without further checks.
                // Reading the first character is safe because the blank check above guarantees at
                // least one character.
                if (bookingProductColorCode[0] == '#')
                {
                    log.LogMethodExit(bookingProductColorCode);
                    return bookingProductColorCode;
                }
                // Fewer than three comma-separated parts yield an empty string, for example
                // '10,20'. A fourth or later part is ignored, so '10,20,30,40' uses only 10, 20
                // and 30.
                string[] colorCodeList = bookingProductColorCode.Split(',');
                if (colorCodeList != null && colorCodeList.Length >= 3)
                {
                    // Convert.ToInt32 accepts surrounding spaces, so '10, 20, 30' works. A
                    // non-numeric part throws FormatException, and a value outside 0 to 255 makes
                    // Color.FromArgb throw ArgumentException. The three-argument FromArgb sets
                    // alpha to 255, and only R, G and B are read back.
                    Color productColor = System.Drawing.Color.FromArgb(Convert.ToInt32(colorCodeList[0]),
                                                                       Convert.ToInt32(colorCodeList[1]),
                                                                       Convert.ToInt32(colorCodeList[2]));
                    // "X2" gives two uppercase hex digits with a leading zero. For '255,128,5', R,
                    // G and B give FF, 80 and 05, and the result is '#FF8005'.
                    string hexaCode = 
                                productColor.R.ToString("X2") +
                                productColor.G.ToString("X2") +
                                productColor.B.ToString("X2");
                    result = "#" + hexaCode;
                }
            }
            log.LogMethodExit(result);
            return result;
        }

        /// <summary>
        /// Copy Constructor
        /// </summary>
        public ReservationSummaryViewDTO(ReservationSummaryViewDTO dto)
            :this(dto.bookingId, dto.bookingName, dto.reservationCode, dto.fromDateTime, dto.toDateTime, dto.bookingStatus, dto.bookingRemarks, dto.transactionId,
                                                      dto.transactionNo, dto.transactionDate, dto.transactionOTP, dto.trxRemarks, dto.bookingGuestQuantity, dto.cardId, dto.cardNumber, 
                                                      dto.customerId, dto.customerName, dto.contactNumber, dto.emailId, dto.address1, dto.city, dto.state, dto.country,
                                                      dto.bookingProductId, dto.bookingProductName, dto.bookingProductColorCode, dto.facilityId, dto.facilityName,
                                                      dto.siteId, dto.transactionAmount, dto.transactionNetAmount, dto.transactionPaidAmount, dto.waiverSignedCustomerCount, dto.hasWaivers)
        {
            // The chained constructor has already copied every field by the time this body runs.
            // The color passes through GetProductColorCode again, but a '#' value or an empty
            // string comes back unchanged. A null dto throws NullReferenceException while the
            // arguments are read.
            log.LogMethodEntry(dto);
            log.LogMethodExit();
        }
        
    }
}
