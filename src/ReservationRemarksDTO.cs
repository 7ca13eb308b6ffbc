/*
 * Holds two free-text remarks for a reservation, one meant for the customer and one kept internal,
 * as plain settable strings with no validation, so either may be null or empty. Both constructors
 * do nothing beyond logging and assigning the two fields.
 */
namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// ReservationRemarks
    /// </summary>
    public class ReservationRemarksDTO
    {
        /// <summary>
        /// Static, so one logger named after this class is shared by every instance.
        /// </summary>
        private static readonly Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private string customerRemarks;
        private string internalRemarks;

        /// <summary>
        /// Default constructor
        /// </summary>
        public ReservationRemarksDTO()
        {
            log.LogMethodEntry();
            log.LogMethodExit();
        }

        /// <summary>
        /// Parameterized constructor
        /// </summary>
        /// <param name="customerRemarks"></param>
        /// <param name="internalRemarks"></param>
        public ReservationRemarksDTO(string customerRemarks, string internalRemarks) : this()
        {
            // The chained default constructor has already run and logged its own entry and exit
            // before this line.
            log.LogMethodEntry(customerRemarks, internalRemarks);
            // Values are stored as given, including null, and the properties below can replace
            // them later.
            this.customerRemarks = customerRemarks;
            this.internalRemarks = internalRemarks;
            log.LogMethodExit();
        }

        /// <summary>
        /// Gets the CustomerRemarks field
        /// </summary>
        public string CustomerRemarks { get { return customerRemarks; } set { customerRemarks = value; } }

        /// <summary>
        /// Gets the InternalRemarks field
        /// </summary>
        public string InternalRemarks { get { return internalRemarks; } set { internalRemarks = value; } }
    }
}
