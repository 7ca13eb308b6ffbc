/*
 * Holds a request to block attraction schedules on one business day: the day, a reason id, remarks
 * and an ApprovalDTO. The fields are protected so that BlockAttractionSchedulesRequestDTO can read
 * them directly in its copy constructor.
 */
using System;
using Meldavel.Core.GenericUtilities;
using Meldavel.Fennetix.logging;

namespace Meldavel.Fennetix.Transaction
{
    public class BlockAttractionDayRequestDTO
    {
        protected DateTime businessDay;
        protected int blockReasonId;
        protected string blockRemarks;
        protected ApprovalDTO approvalDTO;

        private static readonly Logger log = new Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        ///  Default constructor
        /// </summary>
        public BlockAttractionDayRequestDTO()
        {
            log.LogMethodEntry();
            // MinValue and -1 mark the day and reason as unset; remarks and approval stay null.
            businessDay = DateTime.MinValue;
            blockReasonId = -1;
            log.LogMethodExit();
        }

        /// <summary>
        /// Constructor with all data field
        /// </summary>
        public BlockAttractionDayRequestDTO(DateTime businessDay, int blockReasonId,
                                            string blockRemarks, ApprovalDTO approvalDTO)
        {
            log.LogMethodEntry(businessDay, blockReasonId, blockRemarks, approvalDTO);
            this.businessDay = businessDay;
            this.blockReasonId = blockReasonId;
            this.blockRemarks = blockRemarks;
            this.approvalDTO = approvalDTO;
            log.LogMethodExit();
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        public BlockAttractionDayRequestDTO(BlockAttractionDayRequestDTO copyDTO) : this(copyDTO.businessDay, copyDTO.blockReasonId, copyDTO.blockRemarks,copyDTO.ApprovalDTO)
        {
            // All four values are copied by the chained constructor before this body runs; a null
            // copyDTO fails while those arguments are read.
            log.LogMethodEntry(copyDTO);
            log.LogMethodExit();
        }

        /// <summary>
        /// Plain accessors with no validation of reason id, remarks or day.
        /// </summary>
        public int BlockReasonId { get { return blockReasonId; } set { blockReasonId = value; } }
        public string BlockRemarks { get { return blockRemarks; } set { blockRemarks = value; } }
        public DateTime BusinessDay { get { return businessDay; } set { businessDay = value; } }
        public ApprovalDTO ApprovalDTO { get { return approvalDTO; } set { approvalDTO = value; } }
    }
}
