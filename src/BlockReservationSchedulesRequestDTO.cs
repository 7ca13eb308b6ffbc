/*
 * Extends the day block request with optional schedule start and end times, where null means no
 * time was given. Each constructor chains to the base, so the inherited day, reason, remarks and
 * approval are set before the two times.
 */
using System;
using Meldavel.Core.GenericUtilities;

namespace Meldavel.Fennetix.Transaction
{
    public class BlockReservationSchedulesRequestDTO : BlockReservationDayRequestDTO
    {
        /// <summary>
        /// These are nullable so a request can carry the day alone, and nothing here checks that
        /// start comes before end.
        /// </summary>
        private DateTime? scheduleStartTime;
        private DateTime? scheduleEndTime;

        private readonly static logging.Logger log = new logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public DateTime? ScheduleStartTime { get { return scheduleStartTime; } set { scheduleStartTime = value; } }
        public DateTime? ScheduleEndTime { get { return scheduleEndTime; } set { scheduleEndTime = value; } }

        /// <summary>
        /// The base default constructor supplies the MinValue day and the -1 reason.
        /// </summary>
        public BlockReservationSchedulesRequestDTO()
            :base()
        {
            log.LogMethodEntry();
            scheduleStartTime = null;
            scheduleEndTime = null;
            log.LogMethodExit();
        }

        public BlockReservationSchedulesRequestDTO(DateTime businessDay, int blockReasonId, string blockRemarks, ApprovalDTO approvalDTO, DateTime? scheduleStartTime, DateTime? scheduleEndTime)
            : base(businessDay, blockReasonId, blockRemarks, approvalDTO)
        {
            log.LogMethodEntry(businessDay, blockReasonId, blockRemarks, approvalDTO, scheduleStartTime, scheduleEndTime);
            this.scheduleStartTime = scheduleStartTime;
            this.scheduleEndTime = scheduleEndTime;
            log.LogMethodExit();
        }

        /// <summary>
        /// Reads the base's protected fields directly, so a null dto throws NullReferenceException
        /// in the chained call.
        /// </summary>
        public BlockReservationSchedulesRequestDTO(BlockReservationSchedulesRequestDTO dto)
            : this(dto.businessDay, dto.blockReasonId, dto.blockRemarks, dto.approvalDTO, dto.scheduleStartTime, dto.scheduleEndTime)
        {
            log.LogMethodEntry(dto);
            log.LogMethodExit();
        }
    }
}
