/*
 * Holds a request to block one business day: the day, a reason id, free-text remarks and an
 * approval record. The default constructor marks unset values with sentinels. The copy constructor
 * goes through the four-argument constructor, so every field is assigned in one place.
 */
using System;
using Meldavel.Core.GenericUtilities;

namespace Meldavel.Fennetix.Transaction
{
    public class BlockReservationDayRequestDTO
    {
        /// <summary>
        /// Fields are protected so the schedules subclass can read them directly when copying.
        /// </summary>
        protected DateTime businessDay;
        protected int blockReasonId;
        protected string blockRemarks;
        protected ApprovalDTO approvalDTO;
        private readonly static logging.Logger log = new logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public DateTime BusinessDay { get { return businessDay; } set { businessDay = value; } }
        public int BlockReasonId { get { return blockReasonId; } set { blockReasonId = value; } }
        public string BlockRemarks { get { return blockRemarks; } set { blockRemarks = value; } }
        public ApprovalDTO ApprovalDTO { get { return approvalDTO; } set { approvalDTO = value; } }

        public BlockReservationDayRequestDTO()
        {
            log.LogMethodEntry();
            // DateTime.MinValue and -1 mark the day and reason as not yet chosen, while remarks
            // and approval stay null.
            businessDay = DateTime.MinValue;
            blockReasonId = -1;
            log.LogMethodExit();
        }

        public BlockReservationDayRequestDTO(DateTime businessDay, int blockReasonId, string blockRemarks, ApprovalDTO approvalDTO)
        {
            log.LogMethodEntry(businessDay, blockReasonId, blockRemarks, approvalDTO);
            this.businessDay = businessDay;
            this.blockReasonId = blockReasonId;
            this.blockRemarks = blockRemarks;
            this.approvalDTO = approvalDTO;
            log.LogMethodExit();
        }

        /// <summary>
        /// A null dto throws NullReferenceException while the chained call reads its fields, before
        /// this body runs.
        /// </summary>
        public BlockReservationDayRequestDTO(BlockReservationDayRequestDTO dto)
            :this(dto.businessDay, dto.blockReasonId, dto.blockRemarks, dto.approvalDTO)
        {
            log.LogMethodEntry(dto);
            log.LogMethodExit();
        }
    }
}
