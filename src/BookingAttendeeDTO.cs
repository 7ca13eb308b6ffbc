using System;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// A guest attending a booking of a transaction (a BookingAttendees row).
    /// </summary>
    public class BookingAttendeeDTO
    {
        private static readonly logging.Logger log = new logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Search parameters
        /// </summary>
        public enum SearchByParameters
        {
            TRX_ID,
            SITE_ID
        }

        private int id;
        private int bookingId;
        private string name;
        private int? age;
        private string gender;
        private string specialRequest;
        private string phoneNumber;
        private string email;
        private bool partyHost;
        private DateTime? dateofBirth;
        private bool isActive;
        private string remarks;
        private int customerId;
        private int trxId;

        /// <summary>
        /// Default constructor
        /// </summary>
        public BookingAttendeeDTO()
        {
            log.LogMethodEntry();
            id = -1;
            bookingId = -1;
            isActive = true;
            customerId = -1;
            trxId = -1;
            log.LogMethodExit();
        }

        /// <summary>
        /// Constructor with all data fields
        /// </summary>
        public BookingAttendeeDTO(int id,
                                  int bookingId,
                                  string name,
                                  int? age,
                                  string gender,
                                  string specialRequest,
                                  string phoneNumber,
                                  string email,
                                  bool partyHost,
                                  DateTime? dateofBirth,
                                  bool isActive,
                                  string remarks,
                                  int customerId,
                                  int trxId)
            : this()
        {
            log.LogMethodEntry(id, bookingId, name, age, gender, specialRequest, phoneNumber, email, partyHost, dateofBirth, isActive, remarks, customerId, trxId);
            this.id = id;
            this.bookingId = bookingId;
            this.name = name;
            this.age = age;
            this.gender = gender;
            this.specialRequest = specialRequest;
            this.phoneNumber = phoneNumber;
            this.email = email;
            this.partyHost = partyHost;
            this.dateofBirth = dateofBirth;
            this.isActive = isActive;
            this.remarks = remarks;
            this.customerId = customerId;
            this.trxId = trxId;
            log.LogMethodExit();
        }

        /// <summary>
        /// Gets or sets the Id field
        /// </summary>
        public int Id { get { return id; } set { id = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the BookingId field
        /// </summary>
        public int BookingId { get { return bookingId; } set { bookingId = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the Name field
        /// </summary>
        public string Name { get { return name; } set { name = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the Age field
        /// </summary>
        public int? Age { get { return age; } set { age = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the Gender field
        /// </summary>
        public string Gender { get { return gender; } set { gender = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the SpecialRequest field
        /// </summary>
        public string SpecialRequest { get { return specialRequest; } set { specialRequest = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the PhoneNumber field
        /// </summary>
        public string PhoneNumber { get { return phoneNumber; } set { phoneNumber = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the Email field
        /// </summary>
        public string Email { get { return email; } set { email = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the PartyHost field
        /// </summary>
        public bool PartyHost { get { return partyHost; } set { partyHost = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the DateofBirth field
        /// </summary>
        public DateTime? DateofBirth { get { return dateofBirth; } set { dateofBirth = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the IsActive field
        /// </summary>
        public bool IsActive { get { return isActive; } set { isActive = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the Remarks field
        /// </summary>
        public string Remarks { get { return remarks; } set { remarks = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the CustomerId field
        /// </summary>
        public int CustomerId { get { return customerId; } set { customerId = value; IsChanged = true; } }
        /// <summary>
        /// Gets or sets the TrxId field
        /// </summary>
        public int TrxId { get { return trxId; } set { trxId = value; IsChanged = true; } }

        /// <summary>
        /// Gets or sets whether the record has to be saved. A record without an id always has.
        /// </summary>
        public bool IsChanged
        {
            get { return notifyingObjectIsChanged || id < 0; }
            set { notifyingObjectIsChanged = value; }
        }
        private bool notifyingObjectIsChanged;

        /// <summary>
        /// Sets the object IsChanged property to false.
        /// </summary>
        public void AcceptChanges()
        {
            log.LogMethodEntry();
            IsChanged = false;
            log.LogMethodExit();
        }
    }
}
