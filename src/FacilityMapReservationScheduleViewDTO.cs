using System;
using System.Collections.Generic;
using System.Linq;
using Meldavel.Fennetix.logging;
using System.Reflection;
using Meldavel.Fennetix.Product;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Facility Map Reservation Schedule View DTO
    /// </summary>
    public class FacilityMapReservationScheduleViewDTO : FacilityMapScheduleContainerDTO
    {
        /// <summary>
        /// One logger for this type, named after the declaring class.
        /// </summary>
        private static readonly Logger log = new Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Nullable, and left null by the default and schedule-container constructors, so readers
        /// must allow for no value.
        /// </summary>
        private int? bookedUnits;
        /// <summary>
        /// Holds a ReservationScheduleStatus member name as text; comparisons elsewhere have to use
        /// the same spelling and case.
        /// </summary>
        private string status;
        private string reason;
        private string remarks;

        /// <summary>
        /// Facility Map ReservationSchedule View DTO Default constructor
        /// </summary>
        public FacilityMapReservationScheduleViewDTO()
        {
            log.LogMethodEntry();
            // Status is kept as the enum member's name, so a new record holds "OPEN" rather than
            // null or a number.
            status = ReservationScheduleStatus.OPEN.ToString();
            log.LogMethodExit();
        }
        /// <summary>
        /// Parameterized Constructor
        /// </summary>
        /// <param name="scheduleDate"></param>
        /// <param name="facilityMapId"></param>
        /// <param name="facilityMapName"></param>
        /// <param name="masterScheduleId"></param>
        /// <param name="masterScheduleName"></param>
        /// <param name="scheduleId"></param>
        /// <param name="scheduleName"></param>
        /// <param name="scheduleTimeFrom"></param>
        /// <param name="scheduleTimeTo">scheduleTimeTo</param>
        /// <param name="scheduleDateFrom"></param>
        /// <param name="scheduleDateTo"></param>
        /// <param name="isFixed"></param>
        /// <param name="scheduleCapacity"></param>
        /// <param name="facilityCapacity"></param>
        /// <param name="bookedUnits"></param>
        /// <param name="status"></param>
        /// <param name="reason"></param>
        /// <param name="remarks"></param>
        public FacilityMapReservationScheduleViewDTO(DateTime scheduleDate, 
                                                      int facilityMapId, 
                                                      string facilityMapName, 
                                                      int masterScheduleId,
                                                      string masterScheduleName, 
                                                      int scheduleId, 
                                                      string scheduleName, 
                                                      decimal scheduleTimeFrom, 
                                                      decimal scheduleTimeTo, 
                                                      DateTime scheduleDateFrom, 
                                                      DateTime scheduleDateTo, 
                                                      bool isFixed, 
                                                      int? scheduleCapacity, 
                                                      int? facilityCapacity,
                                                      int? bookedUnits, 
                                                      string status, 
                                                      string reason, 
                                                      string remarks)
            :base (scheduleDate, facilityMapId,  facilityMapName,  masterScheduleId, masterScheduleName,  scheduleId,  scheduleName,  scheduleTimeFrom, scheduleTimeTo, scheduleDateFrom, scheduleDateTo,  isFixed, scheduleCapacity, facilityCapacity)
        {
            log.LogMethodEntry(scheduleDate, facilityMapId, facilityMapName, masterScheduleId, masterScheduleName, scheduleId, scheduleName, scheduleTimeFrom, scheduleTimeTo, scheduleDateFrom, scheduleDateTo, isFixed, scheduleCapacity, facilityCapacity ,bookedUnits, status, reason, remarks);
            this.bookedUnits = bookedUnits;
            // The status is stored as given, with no check against ReservationScheduleStatus, so
            // any string passed in is kept.
            this.status = status;
            this.reason = reason;
            this.remarks = remarks;
            log.LogMethodExit();
        }
        /// <summary>
        /// Facility Map ReservationSchedule View DTO Copy Constructor
        /// </summary>
        /// <param name="schContainerDTO"></param>
        public FacilityMapReservationScheduleViewDTO(FacilityMapScheduleContainerDTO schContainerDTO)
             : base(schContainerDTO)
        {
            log.LogMethodEntry(schContainerDTO);
            // A slot built from a plain schedule container starts as OPEN, with no booked units,
            // reason or remarks; those stay null until set.
            status = ReservationScheduleStatus.OPEN.ToString();
            log.LogMethodExit();
        }
        /// <summary>
        /// Copy Constructor
        /// </summary>
        /// <param name="viewDTO"></param>
        public FacilityMapReservationScheduleViewDTO(FacilityMapReservationScheduleViewDTO viewDTO)
             : base(viewDTO.ScheduleDate, viewDTO.FacilityMapId, viewDTO.FacilityMapName, viewDTO.MasterScheduleId, viewDTO.MasterScheduleName, viewDTO.ScheduleId, viewDTO.ScheduleName, viewDTO.ScheduleTimeFrom, viewDTO.ScheduleTimeTo, viewDTO.ScheduleDateFrom, viewDTO.ScheduleDateTo, viewDTO.IsFixed, viewDTO.ScheduleCapacity, viewDTO.FacilityCapacity)
        {
            // The base call has already read the source's properties, so a null viewDTO throws
            // before this line runs.
            log.LogMethodEntry(viewDTO);
            // Reads the source's private fields directly, which C# allows between instances of the
            // same class.
            this.bookedUnits = viewDTO.bookedUnits;
            this.status = viewDTO.status;
            this.reason = viewDTO.reason;
            this.remarks = viewDTO.remarks;
            // A new list is always made, so the copy never shares its details list with the
            // source, and it ends up empty rather than null when the source has no details.
            this.FacilityMapDetailsContainerDTOList = new List<FacilityMapDetailsContainerDTO>();
            // Without the null check, a source with no details list would throw here.
            if (viewDTO.FacilityMapDetailsContainerDTOList != null && viewDTO.FacilityMapDetailsContainerDTOList.Any())
            {
                foreach (var item in viewDTO.FacilityMapDetailsContainerDTOList)
                {
                    // Each detail entry is rebuilt through its own constructor, so the new list
                    // does not hold the source's entry objects.
                    FacilityMapDetailsContainerDTOList.Add(new Product.FacilityMapDetailsContainerDTO(item));
                }
            }
            log.LogMethodExit();
        }
        /// <summary>
        /// Returns the value of the bookedUnits field
        /// </summary>
        public int? BookedUnits
        {
            get { return bookedUnits; }
            set { bookedUnits = value; }
        }
        /// <summary>
        /// Returns the status field
        /// </summary>
        public string Status { get { return status; } set { status = value; } }
        /// <summary>
        /// Returns the value of the reason field
        /// </summary>
        public string Reason { get { return reason; } set { reason = value; } }
        /// <summary>
        /// Returns the value of the remarks field
        /// </summary>
        public string Remarks { get { return remarks; } set { remarks = value; } }
        /// <summary>
        /// Reservation Status (OPEN/BLOCKED)
        /// </summary>
        public enum ReservationScheduleStatus
        {
            /// <summary>
            /// OPEN
            /// </summary>
            OPEN,
            /// <summary>
            /// BLOCKED
            /// </summary>
            BLOCKED
        }

        /// <summary>
        /// Keys for filtering schedule searches. Reordering or removing members changes the integer
        /// value of the members after them.
        /// </summary>
        public enum SearchByParameters
        {
            /// <summary>
            /// Schedule date
            /// </summary>
            SCHEDULE_DATE,
            /// <summary>
            /// Facility ID
            /// </summary>
            FACILITY_ID,
            /// <summary>
            /// FACILITY_ID_LIST
            /// </summary>
            FACILITY_ID_LIST,  
            /// <summary>
            /// Master Schedule ID
            /// </summary>
            MASTER_SCHEDULE_ID,
            /// <summary>
            /// MASTER_SCHEDULE_ID_LIST
            /// </summary>
            MASTER_SCHEDULE_ID_LIST,
            /// <summary>
            /// SCHEDULE_ID
            /// </summary>
            SCHEDULE_ID,
            /// <summary>
            /// SCHEDULE_ID_LIST
            /// </summary>
            SCHEDULE_ID_LIST
        }
    }
}
