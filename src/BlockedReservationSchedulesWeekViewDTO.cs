/*
 * Describes one cell of the week view: a facility, a day, and that day's occupancy status stored
 * as the name of an OccupancyStatus member. The value constructor chains to the default one, so
 * the defaults are set first and then overwritten.
 */
using System;

namespace Meldavel.Fennetix.Transaction
{
    public class BlockedReservationSchedulesWeekViewDTO
    {
        /// <summary>
        /// Only the member names reach the DTO, via ToString, so renaming a member changes the
        /// stored status text.
        /// </summary>
        public enum OccupancyStatus
        {
            OPEN = 0,
            FULLY_BLOCKED,
            PARTIALY_BLOCKED
        }

        private int facilityId;
        private DateTime displayDateTime;
        private string roomStatus;

        private readonly static logging.Logger log = new logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Defaults are facility -1 and status OPEN, while displayDateTime keeps default(DateTime).
        /// </summary>
        public BlockedReservationSchedulesWeekViewDTO()
        {
            log.LogMethodEntry();
            facilityId = -1;
            roomStatus = OccupancyStatus.OPEN.ToString();
            log.LogMethodExit();
        }

        public BlockedReservationSchedulesWeekViewDTO(int facilityId, DateTime displayDateTime, string roomStatus) : this()
        {
            log.LogMethodEntry(facilityId, displayDateTime, roomStatus);
            this.facilityId = facilityId;
            this.displayDateTime = displayDateTime;
            this.roomStatus = roomStatus;
            log.LogMethodExit();
        }

        /// <summary>
        /// A null copyDTO throws NullReferenceException in the chained call.
        /// </summary>
        public BlockedReservationSchedulesWeekViewDTO(BlockedReservationSchedulesWeekViewDTO copyDTO) : this(copyDTO.facilityId, copyDTO.displayDateTime, copyDTO.roomStatus)
        {
            log.LogMethodEntry(copyDTO);
            log.LogMethodExit();
        }

        public int FacilityId { get { return facilityId; } set { facilityId = value; } }

        public DateTime DisplayDateTime { get { return displayDateTime; } set { displayDateTime = value; } }
        public string RoomStatus { get { return roomStatus; } set { roomStatus = value; } }
    }
}
