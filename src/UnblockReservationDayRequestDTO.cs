using System;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Request to reopen the blocked reservation schedules of a whole business day.
    /// </summary>
    public class UnblockReservationDayRequestDTO
    {
        private static readonly logging.Logger log = new logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private DateTime businessDay;

        /// <summary>
        /// Gets or sets the business day
        /// </summary>
        public DateTime BusinessDay { get { return businessDay; } set { businessDay = value; } }

        /// <summary>
        /// Default constructor
        /// </summary>
        public UnblockReservationDayRequestDTO()
        {
            log.LogMethodEntry();
            businessDay = DateTime.MinValue;
            log.LogMethodExit();
        }

        /// <summary>
        /// Constructor with all data fields
        /// </summary>
        public UnblockReservationDayRequestDTO(DateTime businessDay)
        {
            log.LogMethodEntry(businessDay);
            this.businessDay = businessDay;
            log.LogMethodExit();
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        public UnblockReservationDayRequestDTO(UnblockReservationDayRequestDTO dto)
            : this(dto.businessDay)
        {
            log.LogMethodEntry(dto);
            log.LogMethodExit();
        }
    }
}
