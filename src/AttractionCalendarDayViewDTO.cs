/*
 * Holds one row of the attraction calendar day view: the schedule data inherited from
 * FacilityMapAttractionScheduleViewDTO, plus the single facility the row is shown for and the
 * layout values computed for it. AttractionCalendarDayViewBL creates rows with the constructor
 * that takes a schedule, then sets FacilityId and FacilityName from one facility map entry. It
 * later writes DisplayStartTime, DisplayStartPosition, DisplayWidth and DisplayOrder. The full
 * constructor sets every base value and every own value, and the copy constructor passes through
 * it and then rebuilds the facility map detail list.
 */
using Meldavel.Core.GenericUtilities;
using Meldavel.Fennetix.Product;
using Meldavel.Fennetix.Site;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Data transfer object for attraction calendar day view
    /// </summary>
    public class AttractionCalendarDayViewDTO : FacilityMapAttractionScheduleViewDTO
    {
        private static readonly Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Id of the one facility this row stands for, taken from one entry of the map details; it
        /// is -1 until a caller sets it.
        /// </summary>
        private int facilityId;
        private string facilityName;
        /// <summary>
        /// Start of the grid slot that the schedule begins in, not the schedule start itself; the
        /// two short constructors leave it at the DateTime default.
        /// </summary>
        private DateTime displayStartTime;
        /// <summary>
        /// Stacking index among rows of the same facility, chosen so that rows sharing a slot do
        /// not share an index; 0 by default.
        /// </summary>
        private int displayOrder;
        /// <summary>
        /// Offset of the schedule start from DisplayStartTime, measured in slots; for example, 0.33
        /// for a start 10 minutes into a 30-minute slot.
        /// </summary>
        private decimal displayStartPosition;
        /// <summary>
        /// Schedule length measured in slots; for example, 2.00 for one hour at a 30-minute gap.
        /// </summary>
        private decimal displayWidth;

        /// <summary>
        /// FacilityId values
        /// </summary>
        public int FacilityId
        {
            get
            {
                return facilityId;
            }
            set
            {
                facilityId = value;
            }
        }
        /// <summary>
        /// FacilityName values
        /// </summary>
        public string FacilityName
        {
            get
            {
                return facilityName;
            }
            set
            {
                facilityName = value;
            }
        }
        /// <summary>
        /// DisplayStartTime values
        /// </summary>
        public DateTime DisplayStartTime
        {
            get
            {
                return displayStartTime;
            }
            set
            {
                displayStartTime = value;
            }
        }
        /// <summary>
        /// DisplayOrder values
        /// </summary>
        public int DisplayOrder
        {
            get
            {
                return displayOrder;
            }
            set
            {
                displayOrder = value;
            }
        }
        /// <summary>
        /// DisplayStartPosition values
        /// </summary>
        public decimal DisplayStartPosition
        {
            get
            {
                return displayStartPosition;
            }
            set
            {
                displayStartPosition = value;
            }
        }
        /// <summary>
        /// DisplayWidth values
        /// </summary>
        public decimal DisplayWidth
        {
            get
            {
                return displayWidth;
            }
            set
            {
                displayWidth = value;
            }
        }
        /// <summary>
        /// Default constructor
        /// </summary>
        public AttractionCalendarDayViewDTO()
        {
            log.LogMethodEntry();
            // Defaults: -1 marks no facility, and the layout values are zero until the layout pass
            // computes them.
            facilityId = -1;
            displayOrder = 0;
            displayStartPosition = 0;
            displayWidth = 0;
            log.LogMethodExit();
        }
        /// <summary>
        /// Parameterized constructor
        /// </summary>
        public AttractionCalendarDayViewDTO(FacilityMapAttractionScheduleViewDTO scheduleViewDTO) : base(scheduleViewDTO)
        {
            log.LogMethodEntry();
            // The base constructor takes the schedule data, while the facility and layout values
            // start unset; the caller fills them from a facility map entry and from the layout
            // pass.
            facilityId = -1;
            displayOrder = 0;
            displayStartPosition = 0;
            displayWidth = 0;
            log.LogMethodExit();
        }
        /// <summary>
        /// Parameterized constructor
        /// </summary>
        public AttractionCalendarDayViewDTO(DateTime scheduleDate, int facilityMapId, string facilityMapName, int masterScheduleId,
                                            string masterScheduleName, int scheduleId, string scheduleName, decimal scheduleTimeFrom,
                                            decimal scheduleTimeTo, DateTime scheduleDateFrom, DateTime scheduleDateTo, bool isFixed,
                                            int? scheduleCapacity, int? facilityCapacity, int dayAttractionScheduleId, int? bookedUnits,
                                            string scheduleStatus, int blockedReasonId, string blockedReason, string blockedRemarks,
                                            int facilityId, string facilityName, DateTime displayStartTime, int displayOrder, decimal displayStartPosition, decimal displayWidth)
            : base(scheduleDate, facilityMapId, facilityMapName, masterScheduleId, masterScheduleName, scheduleId, scheduleName,
                  scheduleTimeFrom, scheduleTimeTo, scheduleDateFrom, scheduleDateTo, isFixed, scheduleCapacity, facilityCapacity,
                  dayAttractionScheduleId, bookedUnits, scheduleStatus, blockedReasonId, blockedReason, blockedRemarks)
        {
            log.LogMethodEntry(scheduleDate, facilityMapId, facilityMapName, masterScheduleId,
                                masterScheduleName, scheduleId, scheduleName, scheduleTimeFrom,
                                scheduleTimeTo, scheduleDateFrom, scheduleDateTo, isFixed,
                                scheduleCapacity, facilityCapacity, dayAttractionScheduleId, bookedUnits,
                                scheduleStatus, blockedReasonId, blockedReason, blockedRemarks,
                                facilityId, facilityName, displayStartTime, displayOrder, displayStartPosition,displayWidth);
            // Own values are assigned after the base constructor has already set every schedule
            // field.
            this.facilityId = facilityId;
            this.facilityName = facilityName;
            this.displayStartTime = displayStartTime;
            this.displayOrder = displayOrder;
            this.displayStartPosition = displayStartPosition;
            this.displayWidth = displayWidth;
            log.LogMethodExit();
        }
        /// <summary>
        /// Constructor for AttractionCalendarDayViewDTO
        /// </summary>
        /// <param name="viewDTO">AttractionCalendarDayViewDTO</param>
        public AttractionCalendarDayViewDTO(AttractionCalendarDayViewDTO viewDTO)  
        : this(viewDTO.ScheduleDate,viewDTO.FacilityMapId, viewDTO.FacilityMapName, viewDTO.MasterScheduleId,
                viewDTO.MasterScheduleName , viewDTO.ScheduleId, viewDTO.ScheduleName , viewDTO.ScheduleTimeFrom,
                viewDTO.ScheduleTimeTo , viewDTO.ScheduleDateFrom , viewDTO.ScheduleDateTo, viewDTO.IsFixed , 
                viewDTO.ScheduleCapacity , viewDTO.FacilityCapacity , viewDTO.DayAttractionScheduleId , viewDTO.BookedUnits , 
                viewDTO.ScheduleStatus , viewDTO.BlockedReasonId , viewDTO.BlockedReason , viewDTO.BlockedRemarks,
                viewDTO.facilityId , viewDTO.facilityName , viewDTO.displayStartTime , viewDTO.displayOrder,
                viewDTO.displayStartPosition, viewDTO.displayWidth)
        {
            log.LogMethodEntry(viewDTO);
            // The full constructor does not take the detail list, so the list is rebuilt here.
            // Each entry is wrapped in a new FacilityMapDetailsContainerDTO, making the copy's
            // list separate from the source's. A null or empty source list leaves an empty list,
            // never null.
            this.FacilityMapDetailsContainerDTOList = new List<FacilityMapDetailsContainerDTO>();
            if (viewDTO.FacilityMapDetailsContainerDTOList != null && viewDTO.FacilityMapDetailsContainerDTOList.Any())
            {
                foreach(var entry in viewDTO.FacilityMapDetailsContainerDTOList)
                {
                    this.FacilityMapDetailsContainerDTOList.Add(new FacilityMapDetailsContainerDTO(entry));
                }
            }
            log.LogMethodExit();
        }
    }
}
