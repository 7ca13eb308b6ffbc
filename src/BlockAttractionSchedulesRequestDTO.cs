/*
 * Adds an optional start and end time to the day-level block request. Each constructor first sets
 * the inherited day, reason, remarks and approval through the base class, and then the two times.
 */
using System;
using Meldavel.Core.GenericUtilities;
using Meldavel.Fennetix.logging;

namespace Meldavel.Fennetix.Transaction
{
    public class BlockAttractionSchedulesRequestDTO : BlockAttractionDayRequestDTO
    {
        /// <summary>
        /// Nullable, so a request without a time window keeps null here; null is the default.
        /// </summary>
        private DateTime? scheduleStartTime;
        private DateTime? scheduleEndTime;

        private static readonly Logger log = new Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Default constructor
        /// </summary>
        public BlockAttractionSchedulesRequestDTO() : base()
        {
            log.LogMethodEntry();
            // The base constructor has already set the day to MinValue and the reason to -1 before
            // these nulls are assigned.
            scheduleStartTime = null;
            scheduleEndTime = null;
            log.LogMethodExit();
        }

        /// <summary>
        /// Constructor with all data fields
        /// </summary>
        public BlockAttractionSchedulesRequestDTO(DateTime businessDay, int blockReasonId,
                                                  string blockRemarks, ApprovalDTO approvalDTO,
                                                  DateTime? scheduleStartTime,
                                                  DateTime? scheduleEndTime) : base(businessDay, blockReasonId, blockRemarks, approvalDTO)
        {
            log.LogMethodEntry(businessDay, blockReasonId, blockRemarks, approvalDTO, scheduleStartTime, scheduleEndTime);
            this.scheduleStartTime = scheduleStartTime;
            this.scheduleEndTime = scheduleEndTime;
            log.LogMethodExit();
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        public BlockAttractionSchedulesRequestDTO(BlockAttractionSchedulesRequestDTO copyDTO) : this(copyDTO.businessDay, copyDTO.blockReasonId, copyDTO.blockRemarks, copyDTO.approvalDTO, copyDTO.scheduleStartTime, copyDTO.scheduleEndTime)
        {
            // The chained constructor reads the protected base fields of copyDTO directly, so the
            // copy carries the inherited values as well as both times.
            log.LogMethodEntry(copyDTO);
            log.LogMethodExit();
        }

        /// <summary>
        /// No check that the start is before the end or that either time falls on BusinessDay.
        /// </summary>
        public DateTime? ScheduleStartTime { get { return scheduleStartTime; } set { scheduleStartTime = value; } }
        public DateTime? ScheduleEndTime { get { return scheduleEndTime; } set { scheduleEndTime = value; } }
    }
}
