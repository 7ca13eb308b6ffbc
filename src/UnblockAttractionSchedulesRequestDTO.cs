using System;
using Meldavel.Fennetix.logging;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Narrows a day unblock request to a time range within that business day.
    /// </summary>
    public class UnblockAttractionSchedulesRequestDTO : UnblockAttractionDayRequestDTO
    {
        private DateTime? scheduleStartTime;
        private DateTime? scheduleEndTime;

        private static readonly Logger log = new Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Default constructor
        /// </summary>
        public UnblockAttractionSchedulesRequestDTO() : base()
        {
            log.LogMethodEntry();
            scheduleStartTime = null;
            scheduleEndTime = null;
            log.LogMethodExit();
        }

        /// <summary>
        /// Constructor with all data fields
        /// </summary>
        public UnblockAttractionSchedulesRequestDTO(DateTime businessDay, DateTime? scheduleStartTime, DateTime? scheduleEndTime)
            : base(businessDay)
        {
            log.LogMethodEntry(businessDay, scheduleStartTime, scheduleEndTime);
            this.scheduleStartTime = scheduleStartTime;
            this.scheduleEndTime = scheduleEndTime;
            log.LogMethodExit();
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        public UnblockAttractionSchedulesRequestDTO(UnblockAttractionSchedulesRequestDTO copyDTO)
            : this(copyDTO.businessDay, copyDTO.scheduleStartTime, copyDTO.scheduleEndTime)
        {
            log.LogMethodEntry(copyDTO);
            log.LogMethodExit();
        }

        /// <summary>
        /// Gets or sets the schedule start time
        /// </summary>
        public DateTime? ScheduleStartTime { get { return scheduleStartTime; } set { scheduleStartTime = value; } }
        /// <summary>
        /// Gets or sets the schedule end time
        /// </summary>
        public DateTime? ScheduleEndTime { get { return scheduleEndTime; } set { scheduleEndTime = value; } }
    }
}
