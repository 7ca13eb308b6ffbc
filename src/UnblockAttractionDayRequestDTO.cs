using System;
using Meldavel.Fennetix.logging;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Request to reopen the blocked attractions of a whole business day.
    /// </summary>
    public class UnblockAttractionDayRequestDTO
    {
        /// <summary>
        /// Protected so the derived request's copy constructor can read it directly.
        /// </summary>
        protected DateTime businessDay;

        private static readonly Logger log = new Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Default constructor
        /// </summary>
        public UnblockAttractionDayRequestDTO()
        {
            log.LogMethodEntry();
            businessDay = DateTime.MinValue;
            log.LogMethodExit();
        }

        /// <summary>
        /// Constructor with all data fields
        /// </summary>
        public UnblockAttractionDayRequestDTO(DateTime businessDay)
        {
            log.LogMethodEntry(businessDay);
            this.businessDay = businessDay;
            log.LogMethodExit();
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        public UnblockAttractionDayRequestDTO(UnblockAttractionDayRequestDTO copyDTO) : this(copyDTO.businessDay)
        {
            log.LogMethodEntry(copyDTO);
            log.LogMethodExit();
        }

        /// <summary>
        /// Gets or sets the business day
        /// </summary>
        public DateTime BusinessDay { get { return businessDay; } set { businessDay = value; } }
    }
}
