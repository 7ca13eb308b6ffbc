/*
 * Carries one slot of the blocked-schedules day view: the facility, the slot's start time, and its
 * status as a string.
 */
using System;
using Meldavel.Fennetix.logging;

namespace Meldavel.Fennetix.Transaction
{
    public class BlockedReservationSchedulesDayViewDTO
    {
        private int facilityId;
        private DateTime displayDateTime;
        private string roomStatus;

        private static readonly Logger log = new Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Status names for a slot; roomStatus stores their string form, not the enum value.
        /// </summary>
        public enum OccupancyStatus { OPEN, FULLY_BLOCKED, PARTIALY_BLOCKED }

        /// <summary>
        /// Default Constructor
        /// </summary>
        public BlockedReservationSchedulesDayViewDTO()
        {
            log.LogMethodEntry();
            // -1 marks no facility and OPEN is the starting status; displayDateTime stays
            // DateTime.MinValue.
            facilityId = -1; 
            roomStatus = BlockedReservationSchedulesDayViewDTO.OccupancyStatus.OPEN.ToString();
            log.LogMethodExit();
        }

        /// <summary>
        /// Constructor with all data field
        /// </summary>
        public BlockedReservationSchedulesDayViewDTO(int facilityId, DateTime displayDateTime, string roomStatus)
        : this()
        {
            // The default constructor runs first through this(), and then every field is
            // overwritten, so any roomStatus string, including null, is kept as given.
            log.LogMethodEntry(facilityId, displayDateTime, roomStatus);
            this.facilityId = facilityId;
            this.displayDateTime = displayDateTime;
            this.roomStatus = roomStatus;
            log.LogMethodExit();
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        public BlockedReservationSchedulesDayViewDTO(BlockedReservationSchedulesDayViewDTO copyDTO) :
                                this(copyDTO.facilityId, copyDTO.displayDateTime, copyDTO.roomStatus)
        {
            // Values are copied by the chained constructor before this body runs.
            log.LogMethodEntry(copyDTO);
            log.LogMethodExit();
        }

        public int FacilityId { get { return facilityId; } set { facilityId = value; } }
        public DateTime DisplayDateTime { get { return displayDateTime; } set { displayDateTime = value; } }
        public string RoomStatus { get { return roomStatus; } set { roomStatus = value; } }
    }
}
