/*
 * Holds one attraction schedule occurrence. It carries the schedule fields inherited from
 * FacilityMapScheduleContainerDTO plus the day schedule id, booked units, status text and blocking
 * details. The data handler wraps each container schedule through the container constructor and
 * then overwrites the booking and status fields from database rows. The BL may later replace the
 * status with FULLY BOOKED. The default and container constructors start with status OPEN, ids of
 * -1 and BookedUnits null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Meldavel.Fennetix.Product;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// This is the FacilityMapAttractionScheduleViewDTO data object class. This acts as data holder for the FacilityMapAttractionScheduleViewDTO business object
    /// </summary>
    public class FacilityMapAttractionScheduleViewDTO : FacilityMapScheduleContainerDTO
    {
        private static readonly logging.Logger log = new logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// ScheduleStatus stores these names as strings compared by text. It can also hold FULLY
        /// BOOKED, which is not a member.
        /// </summary>
        public enum AttractionScheduleStatus { OPEN, BLOCKED };
        /// <summary>
        /// Keys of the data handler's DBSearchParameters dictionary, each mapped to a column of the
        /// dayattractionschedule alias ds.
        /// </summary>
        public enum SearchByParameters
        {
            SCHEDULE_DATE,
            FACILITY_ID,
            MASTER_SCHEDULE_ID,
            SCHEDULE_ID
        }
        /// <summary>
        /// Stays -1 until a matching day schedule row is merged in by the data handler.
        /// </summary>
        private int dayAttractionScheduleId;
        /// <summary>
        /// Nullable because the handler turns a database null into 0, so null here means no day
        /// schedule row matched this schedule.
        /// </summary>
        private int? bookedUnits;
        /// <summary>
        /// Holds OPEN, BLOCKED, a status read from the database, or FULLY BOOKED set by the BL.
        /// </summary>
        private string scheduleStatus;
        /// <summary>
        /// The data handler does not read this value, so it keeps -1 unless the parameterized
        /// constructor supplies one.
        /// </summary>
        private int blockedReasonId;
        private string blockedReason;
        private string blockedRemarks;
        /// <summary>
        /// Day Attraction Schedule Id
        /// </summary>
        public int DayAttractionScheduleId { get { return dayAttractionScheduleId; } set { dayAttractionScheduleId = value; } }

        /// <summary>
        /// BookedUnits
        /// </summary>
        public int? BookedUnits { get { return bookedUnits; } set { bookedUnits = value; } }

        /// <summary>
        /// scheduleStatus- OPEN or BLOCKED
        /// </summary>
        public string ScheduleStatus { get { return scheduleStatus; } set { scheduleStatus = value; } }

        /// <summary>
        /// blockedReasonId
        /// </summary>
        public int BlockedReasonId { get { return blockedReasonId; } set { blockedReasonId = value; } }

        /// <summary>
        /// blockedReason
        /// </summary>
        public string BlockedReason { get { return blockedReason; } set { blockedReason = value; } }

        /// <summary>
        /// blockedRemarks
        /// </summary>
        public string BlockedRemarks { get { return blockedRemarks; } set { blockedRemarks = value; } }


        /// <summary>
        /// Default constructor of FacilityMapAttractionScheduleViewDTO class
        /// </summary>
        public FacilityMapAttractionScheduleViewDTO():base()
        {
            // Leaves BookedUnits null so callers can tell that no booking data has been merged
            // yet.
            log.LogMethodEntry();
            scheduleStatus = AttractionScheduleStatus.OPEN.ToString();
            dayAttractionScheduleId = -1;
            blockedReasonId = -1;
            log.LogMethodExit();
        }
        /// <summary>
        /// The data handler calls this for each container schedule. The base constructor takes the
        /// inherited schedule fields from schContainerDTO, and the attraction fields get the same
        /// defaults as the default constructor.
        /// </summary>
        public FacilityMapAttractionScheduleViewDTO(FacilityMapScheduleContainerDTO schContainerDTO):base(schContainerDTO)
        {
            log.LogMethodEntry(schContainerDTO);
            scheduleStatus = AttractionScheduleStatus.OPEN.ToString();
            dayAttractionScheduleId = -1;
            blockedReasonId = -1;
            log.LogMethodExit();
        }

        /// <summary>
        /// Parameterized constructor of FacilityMapAttractionScheduleViewDTO class
        /// </summary>
        public FacilityMapAttractionScheduleViewDTO(DateTime scheduleDate, int facilityMapId,
                                                    string facilityMapName, int masterScheduleId, string masterScheduleName, int scheduleId, string scheduleName,
                                                    decimal scheduleTimeFrom, decimal scheduleTimeTo, DateTime scheduleDateFrom, DateTime scheduleDateTo, bool isFixed, int? scheduleCapacity, int? facilityCapacity,
                                                    int dayAttractionScheduleId, int? bookedUnits, string scheduleStatus,int blockedReasonId, string blockedReason,string blockedRemarks)
            : base(scheduleDate, facilityMapId,
                                                    facilityMapName, masterScheduleId, masterScheduleName, scheduleId, scheduleName,
                                                    scheduleTimeFrom, scheduleTimeTo, scheduleDateFrom, scheduleDateTo, isFixed, scheduleCapacity, facilityCapacity)
        {
            log.LogMethodEntry(scheduleDate, facilityMapId,
                                                    facilityMapName, masterScheduleId, masterScheduleName, scheduleId, scheduleName,
                                                    scheduleTimeFrom, scheduleTimeTo, scheduleDateFrom, scheduleDateTo, isFixed, scheduleCapacity, facilityCapacity,
                                                    dayAttractionScheduleId, bookedUnits, scheduleStatus, blockedReasonId, blockedReason, blockedRemarks);
            // Values are stored exactly as given, with no defaulting, so a null scheduleStatus
            // stays null here.
            this.dayAttractionScheduleId = dayAttractionScheduleId;
            this.bookedUnits = bookedUnits;
            this.scheduleStatus = scheduleStatus;
            this.blockedReasonId = blockedReasonId;
            this.blockedReason = blockedReason;
            this.blockedRemarks = blockedRemarks;
            log.LogMethodExit();
        }

        /// <summary>
        /// Copy constructor of FacilityMapAttractionScheduleViewDTO class
        /// </summary>
        public FacilityMapAttractionScheduleViewDTO(FacilityMapAttractionScheduleViewDTO viewDTO) :
            this(viewDTO.ScheduleDate,viewDTO.FacilityMapId,
            viewDTO.FacilityMapName, viewDTO.MasterScheduleId, viewDTO.MasterScheduleName, viewDTO.ScheduleId, viewDTO.ScheduleName,
            viewDTO.ScheduleTimeFrom, viewDTO.ScheduleTimeTo, viewDTO.ScheduleDateFrom, viewDTO.ScheduleDateTo, viewDTO.IsFixed, viewDTO.ScheduleCapacity, viewDTO.FacilityCapacity,
            viewDTO.dayAttractionScheduleId, viewDTO.bookedUnits, viewDTO.scheduleStatus, viewDTO.blockedReasonId, viewDTO.blockedReason, viewDTO.blockedRemarks)
        {
            log.LogMethodEntry(viewDTO);
            // Each detail entry is copied through its own copy constructor, so the new list holds
            // new objects rather than the source's. The list is never null afterwards and is empty
            // when the source list is null or empty.
            this.FacilityMapDetailsContainerDTOList = new List<FacilityMapDetailsContainerDTO>();
            if (viewDTO.FacilityMapDetailsContainerDTOList != null && viewDTO.FacilityMapDetailsContainerDTOList.Any())
            {
                foreach (FacilityMapDetailsContainerDTO detailsDTO in viewDTO.FacilityMapDetailsContainerDTOList)
                {
                    this.FacilityMapDetailsContainerDTOList.Add(new FacilityMapDetailsContainerDTO(detailsDTO));
                }
            }
            log.LogMethodExit();

        }
    }
}
