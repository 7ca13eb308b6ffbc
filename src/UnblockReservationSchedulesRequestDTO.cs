using System;



namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Unblock Reservation Schedules Request DTO class
    /// </summary>
    public class UnblockReservationSchedulesRequestDTO
    {
        /// <summary>
        /// One logger per type, named from the declaring type found by reflection, so it follows
        /// renames.
        /// </summary>
        private static readonly Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
		/// business day
		/// </summary>
        private DateTime businessDay;

        /// <summary>
		/// schedule Start Time
		/// </summary>
        private DateTime? scheduleStartTime;

        /// <summary>
		/// schedule End Time
		/// </summary>
        private DateTime? scheduleEndTime;

        /// <summary>
		///Gets the business day
		/// </summary>
        public DateTime BusinessDay { get => businessDay; set => businessDay = value; }

        /// <summary>
        ///  Gets the schedule Start Time
        /// </summary>
        public DateTime? ScheduleStartTime { get => scheduleStartTime; set => scheduleStartTime = value; }

        /// <summary>
        ///  Gets the schedule EndTime
        /// </summary>
        public DateTime? ScheduleEndTime { get => scheduleEndTime; set => scheduleEndTime = value; }

        /// <summary>
        /// Unblock Reservation Schedules Request DTO default constructor
        /// </summary>
        public UnblockReservationSchedulesRequestDTO()
        {
            log.LogMethodEntry();
            // Nullable fields already default to null; setting them states that a new request has
            // no schedule window until one is given. businessDay keeps default(DateTime),
            // DateTime.MinValue.
            scheduleStartTime = null;
            scheduleEndTime = null;
            log.LogMethodExit();
        }

        /// <summary>
        /// Unblock Reservation Schedules Request DTO parameterized constructor
        /// </summary>
        public UnblockReservationSchedulesRequestDTO(DateTime businessDay,
                                                     DateTime? scheduleStartTime,
                                                     DateTime? scheduleEndTime )
        {
            // Values are stored as given: nothing checks that the start precedes the end, that
            // either falls on businessDay, or that only one bound is set.
            log.LogMethodEntry(businessDay, scheduleStartTime, scheduleEndTime);
            this.businessDay = businessDay;
            this.scheduleStartTime = scheduleStartTime;
            this.scheduleEndTime = scheduleEndTime;
            log.LogMethodExit();
        }

        /// <summary>
        /// Unblock Reservation Schedules Request DTO copy constructor
        /// </summary>
        public UnblockReservationSchedulesRequestDTO(UnblockReservationSchedulesRequestDTO dto)
        {
            // Reads the fields of dto directly, so a null dto throws NullReferenceException here.
            // DateTime and DateTime? are value types, so the copy shares no state with the source.
            log.LogMethodEntry(dto);
            this.businessDay = dto.businessDay;
            this.scheduleStartTime = dto.scheduleStartTime;
            this.scheduleEndTime = dto.scheduleEndTime;
            log.LogMethodExit();
        }
    }
}
