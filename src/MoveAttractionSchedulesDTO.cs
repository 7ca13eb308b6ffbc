using System;
using Meldavel.Core.GenericUtilities;


namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Request to move an attraction booking to another slot on the given date, with optional
    /// manager approval.
    /// </summary>
    public class MoveAttractionSchedulesDTO
    {
        private static readonly logging.Logger log = new logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);   
        private DateTime scheduleDate;
        private int destinationAttractionScheduleId;
        private int facilityMapId;
        protected ApprovalDTO approvalDTO;
        /// <summary>
        /// Gets or sets the ScheduleDate field
        /// </summary>
        public DateTime ScheduleDate { get { return scheduleDate; } set { scheduleDate = value; } }
        /// <summary>
        /// Gets or sets the DestinationAttractionScheduleId field
        /// </summary>
        public int DestinationAttractionScheduleId { get { return destinationAttractionScheduleId; } set { destinationAttractionScheduleId = value; } }
        /// <summary>
        /// Gets or sets the FacilityMapId
        /// </summary>
        public int FacilityMapId { get { return facilityMapId; } set { facilityMapId = value; } }
        /// <summary>
        /// Gets or Sets the Approval Details
        /// </summary>
        public ApprovalDTO ApprovalDTO { get { return approvalDTO; } set { approvalDTO = value; } }



        /// <summary>
        /// Default constructor
        /// </summary>
        public MoveAttractionSchedulesDTO()
        {
            log.LogMethodEntry();
            // -1 means no slot or facility map has been chosen, so check for -1 rather than 0.
            // ScheduleDate stays DateTime.MinValue and ApprovalDTO stays null.
            destinationAttractionScheduleId = -1;
            facilityMapId = -1;
            log.LogMethodExit();
        }

        /// <summary>
        /// Constructor with all the data fields
        /// </summary>
        public MoveAttractionSchedulesDTO(DateTime scheduleDate, int destinationAttractionScheduleId, int facilityMapId, ApprovalDTO approvalDTO)
        {
            // No defaults are applied here, so pass -1 for no slot or facility map.
            log.LogMethodEntry(scheduleDate,destinationAttractionScheduleId, facilityMapId, approvalDTO);
            this.scheduleDate = scheduleDate;
            this.destinationAttractionScheduleId = destinationAttractionScheduleId;
            this.facilityMapId = facilityMapId;
            this.approvalDTO = approvalDTO;
            log.LogMethodExit();
        }
        /// <summary>
        /// Copy Constructor
        /// </summary>
        public MoveAttractionSchedulesDTO(MoveAttractionSchedulesDTO copyDTO) : this(copyDTO.scheduleDate,copyDTO.destinationAttractionScheduleId,copyDTO.facilityMapId, copyDTO.approvalDTO)
        {
            // The chained constructor runs first, so a null copyDTO throws NullReferenceException
            // before anything is logged.
            log.LogMethodEntry(copyDTO);
            log.LogMethodExit();
        }

    }
}
