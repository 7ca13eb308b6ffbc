/*
 * Holds one row of the attraction booking summary that AttractionBookingSummaryViewDataHandler
 * reads. A row covers a booking on a day schedule with its schedule, facility map and facility,
 * the product and transaction line it was sold on, and the card and customer. It also carries an
 * optional seat and whether a party booking exists for the transaction. The class is a mutable
 * holder with no validation. The parameterless constructor marks absent ids with -1, and
 * SearchByParameters supplies the keys the data handler maps to SQL columns for filtering and
 * sorting.
 */
using Meldavel.Fennetix.logging;
using System;
using System.Reflection;

namespace Meldavel.Fennetix.Transaction
{
    public class AttractionBookingSummaryViewDTO
    {
        /// <summary>
        /// Keys the data handler accepts for both filtering and ordering; a key without an entry in
        /// its DBSearchParameters map makes the handler throw. The eight id keys are compared as
        /// integers, CARD_NUMBER and TRX_NO as exact strings, STATUS through an IN clause built
        /// from the value, and SCHEDULE_DATE as a date.
        /// </summary>
        public enum SearchByParameters
        {
            BOOKING_ID,
            DAY_ATTRACTION_SCHEDULE_ID,
            /// <summary>
            /// Filters on da.scheduledate, a column the summary query does not select;
            /// ScheduleFromDate is filled from da.ScheduleDateTime instead, so the two can differ
            /// in what they hold.
            /// </summary>
            SCHEDULE_DATE,
            SCHEDULE_ID,
            PRODUCT_ID,
            FACILITY_ID,
            CARD_ID,
            /// <summary>
            /// Matched exactly against the transaction line's card number, with a null column
            /// treated as an empty string.
            /// </summary>
            CARD_NUMBER,
            CUSTOMER_ID,
            STATUS,
            TRX_ID,
            TRX_NO,
        }
        /// <summary>
        /// Shared by all instances; GetCurrentMethod inside a static field initializer resolves to
        /// the type initializer, so DeclaringType is this DTO class.
        /// </summary>
        private static readonly Logger log = new Logger(MethodInfo.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// -1 means no booking id; the default constructor and the data handler's DBNull mapping
        /// both use it.
        /// </summary>
        private int bookingId;
        /// <summary>
        /// The from and to date-times come from the day schedule row; they stay DateTime.MinValue
        /// when unset or when the column is DBNull.
        /// </summary>
        private DateTime scheduleFromDate;
        private DateTime scheduleToDate;
        /// <summary>
        /// A quantity rather than an id, so unlike the id fields it defaults to 0 instead of -1,
        /// both here and in the data handler.
        /// </summary>
        private int bookedUnits;
        private int scheduleId;
        private string scheduleName;
        /// <summary>
        /// Id of the DayAttractionSchedule row the booking belongs to; scheduleId is that row's
        /// AttractionScheduleId, joined to AttractionSchedules for the schedule name.
        /// </summary>
        private int dayAttractionScheduleId;
        private int facilityMapId;
        private string facilityMapName;
        /// <summary>
        /// One facility of the facility map; a map with several active facilities yields one
        /// summary per facility for the same booking, and -1 when the map has no active facility.
        /// </summary>
        private int facilityId;
        private string facilityName;
        /// <summary>
        /// Filled from the transaction line's product id, with the name looked up from the products
        /// table for that id.
        /// </summary>
        private int attractionProductId;
        private string attractionProductName;
        private int transactionId;
        private string transactionNumber;
        /// <summary>
        /// -1 when the transaction line carries no card id.
        /// </summary>
        private int cardId;
        private string cardNumber;
        private int transactionLineId;
        /// <summary>
        /// Taken from the card's customer, so it is -1 whenever the line has no matching card or
        /// the card has no customer.
        /// </summary>
        private int customerId;
        private string customerName;
        /// <summary>
        /// Booking seat and seat ids stay -1 for bookings with no seat rows; a booking with several
        /// seat rows produces one summary per seat.
        /// </summary>
        private int bookingSeatId;
        private int seatId;
        private string seatName;
        /// <summary>
        /// True when the transaction has a matching Bookings row that passed the query's status and
        /// expiry filters.
        /// </summary>
        private bool isPartyBooking;

        /// <summary>
        /// Booking Id
        /// </summary>
        public int BookingId { get { return bookingId; } set { bookingId = value; } }
        /// <summary>
        /// Schedule From Date
        /// </summary>
        public DateTime ScheduleFromDate
        {
            get { return scheduleFromDate; }
            set { scheduleFromDate = value; }
        }
        /// <summary>
        /// Schedule To Date
        /// </summary>
        public DateTime ScheduleToDate { get { return scheduleToDate; } set { scheduleToDate = value; } }
        /// <summary>
        /// Booked Units
        /// </summary>
        public int BookedUnits { get { return bookedUnits; } set { bookedUnits = value; } }
        /// <summary>
        /// Schedule Id
        /// </summary>
        public int ScheduleId { get { return scheduleId; } set { scheduleId = value; } }
        /// <summary>
        /// Schedule Name
        /// </summary>
        public string ScheduleName { get { return scheduleName; } set { scheduleName = value; } }
        /// <summary>
        /// Day Attraction Schedule Id
        /// </summary>
        public int DayAttractionScheduleId { get { return dayAttractionScheduleId; } set { dayAttractionScheduleId = value; } }
        /// <summary>
        /// FacilityMap Id
        /// </summary>
        public int FacilityMapId { get { return facilityMapId; } set { facilityMapId = value; } }
        /// <summary>
        /// FacilityMap Name
        /// </summary>
        public string FacilityMapName { get { return facilityMapName; } set { facilityMapName = value; } }
        /// <summary>
        /// Facility Id
        /// </summary>       
        public int FacilityId { get { return facilityId; } set { facilityId = value; } }
        /// <summary>
        /// Facility Name
        /// </summary>
        public string FacilityName { get { return facilityName; } set { facilityName = value; } }
        /// <summary>
        /// Attraction Product Id
        /// </summary>       
        public int AttractionProductId { get { return attractionProductId; } set { attractionProductId = value; } }
        /// <summary>
        /// Attraction Product Name
        /// </summary>
        public string AttractionProductName { get { return attractionProductName; } set { attractionProductName = value; } }
        /// <summary>
        /// Transaction Id
        /// </summary>
        public int TransactionId { get { return transactionId; } set { transactionId = value; } }
        /// <summary>
        /// Transaction Number
        /// </summary>
        public string TransactionNumber { get { return transactionNumber; } set { transactionNumber = value; } }
        /// <summary>
        /// Card Id
        /// </summary>
        public int CardId { get { return cardId; } set { cardId = value; } }
        /// <summary>
        /// Card Number
        /// </summary>
        public string CardNumber { get { return cardNumber; } set { cardNumber = value; } }
        /// <summary>
        /// Transaction Line Id
        /// </summary>
        public int TransactionLineId { get { return transactionLineId; } set { transactionLineId = value; } }
        /// <summary>
        /// Customer Id
        /// </summary>
        public int CustomerId { get { return customerId; } set { customerId = value; } }
        /// <summary>
        /// Customer Name
        /// </summary>
        public string CustomerName { get { return customerName; } set { customerName = value; } }
        /// <summary>
        /// Booking Seat Id
        /// </summary>
        public int BookingSeatId { get { return bookingSeatId; } set { bookingSeatId = value; } }
        /// <summary>
        /// Seat Id
        /// </summary>
        public int SeatId { get { return seatId; } set { seatId = value; } }
        /// <summary>
        /// Seat Name
        /// </summary>
        public string SeatName { get { return seatName; } set { seatName = value; } }
        /// <summary>
        /// Is Party Booking
        /// </summary>
        public bool IsPartyBooking { get { return isPartyBooking; } set { isPartyBooking = value; } }

        /// <summary>
        /// Default constructor
        /// </summary>
        public AttractionBookingSummaryViewDTO()
        {
            log.LogMethodEntry();
            // Ids start at -1 to mark them unset, while strings stay null and dates
            // DateTime.MinValue; the data handler fills DBNull strings with string.Empty instead,
            // so a DTO built here differs from a loaded one with empty columns.
            bookingId = -1;
            bookedUnits = 0;
            scheduleId = -1;
            dayAttractionScheduleId = -1;
            facilityMapId = -1;
            facilityId = -1;
            attractionProductId = -1;           
            transactionId = -1;
            cardId = -1;
            transactionLineId = -1;
            customerId = -1;
            bookingSeatId = -1;
            seatId = -1;
            isPartyBooking = false;
            log.LogMethodExit();
        }

        /// <summary>
        /// Parameterized constructor
        /// </summary>
        public AttractionBookingSummaryViewDTO(int bookingId,
                                               DateTime scheduleFromDate,
                                               DateTime scheduleToDate,
                                               int bookedUnits,
                                               int scheduleId,
                                               string scheduleName,
                                               int dayAttractionScheduleId,
                                               int facilityMapId,
                                               string facilityMapName,
                                               int facilityId,
                                               string facilityName,
                                               int attractionProductId,
                                               string attractionProductName,
                                               int transactionId,
                                               string transactionNumber,
                                               int cardId,
                                               string cardNumber,
                                               int transactionLineId,
                                               int customerId,
                                               string customerName,
                                               int bookingSeatId,
                                               int seatId,
                                               string seatName,
                                               bool isPartyBooking)
        {
            log.LogMethodEntry(bookingId, scheduleFromDate, scheduleToDate, bookedUnits, scheduleId, scheduleName, dayAttractionScheduleId, facilityMapId,
                        facilityMapName, facilityId, facilityName, attractionProductId, attractionProductName, transactionId,transactionNumber, cardId, cardNumber,
                        transactionLineId, customerId, customerName, bookingSeatId, seatId, seatName, isPartyBooking);
                        
            // Values are stored as given with no range, null or date-order checks, so the -1 and
            // empty-string conventions are the caller's to keep.
            this.bookingId = bookingId;
            this.scheduleFromDate = scheduleFromDate;
            this.scheduleToDate = scheduleToDate;
            this.bookedUnits = bookedUnits;
            this.scheduleId = scheduleId;
            this.scheduleName = scheduleName;
            this.dayAttractionScheduleId = dayAttractionScheduleId;
            this.facilityMapId = facilityMapId;
            this.facilityMapName = facilityMapName;
            this.facilityId = facilityId;
            this.facilityName = facilityName;
            this.attractionProductId = attractionProductId;
            this.attractionProductName = attractionProductName;
            this.transactionId = transactionId;
            this.transactionNumber = transactionNumber;
            this.cardId = cardId;
            this.cardNumber = cardNumber;
            this.transactionLineId = transactionLineId;
            this.customerId = customerId;
            this.customerName = customerName;
            this.bookingSeatId = bookingSeatId;
            this.seatId = seatId;
            this.seatName = seatName;
            this.isPartyBooking = isPartyBooking;
            log.LogMethodExit();

        }
        /// <summary>
        /// copy Constructor
        /// </summary>
        /// <param name="copyDTO"></param>
        public AttractionBookingSummaryViewDTO(AttractionBookingSummaryViewDTO copyDTO) :
                     this(copyDTO.bookingId, copyDTO.scheduleFromDate, copyDTO.scheduleToDate, copyDTO.bookedUnits, copyDTO.scheduleId,
                        copyDTO.scheduleName, copyDTO.dayAttractionScheduleId, copyDTO.facilityMapId, copyDTO.facilityMapName, copyDTO.facilityId,
                        copyDTO.facilityName, copyDTO.attractionProductId, copyDTO.attractionProductName, copyDTO.transactionId, copyDTO.transactionNumber,
                        copyDTO.cardId, copyDTO.cardNumber, copyDTO.transactionLineId, copyDTO.customerId, copyDTO.customerName, copyDTO.bookingSeatId,
                        copyDTO.seatId, copyDTO.seatName, copyDTO.isPartyBooking)
        {
            // The chained constructor has already copied every field when this body runs, so its
            // entry and exit are logged before this one; a null copyDTO throws
            // NullReferenceException while the arguments are read, before either body runs.
            log.LogMethodEntry(copyDTO);
            log.LogMethodExit();
        }
    }
}
