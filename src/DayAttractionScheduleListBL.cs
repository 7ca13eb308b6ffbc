/*
 * Blocks, unblocks and moves attraction schedules for a business day, and saves or lists day
 * attraction schedule records. Each public block or unblock entry point validates its request,
 * fetches the day's schedule view rows through GetSchedulesForTheDay, may narrow them to one
 * schedule and a time window, and then hands them to PerformBlockSchedule or UpdateStatusAsOpen.
 * Those two write through DayAttractionScheduleDataHandler on the caller's SqlTransaction. The
 * move methods instead build an OPEN destination record from a matching view row and pass the
 * source and destination records to RescheduleAttractionBookingsBL. Validation problems are
 * gathered into ValidationError lists and thrown together as one ValidationException before
 * anything is written.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data.SqlClient;
using Meldavel.Core.Utilities;
using Meldavel.Core.GenericUtilities;
using Meldavel.Fennetix.logging;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Works on many day attraction schedule records at once. It holds only an execution context
    /// and an optional list for saving, so each public method is independent and takes any
    /// transaction it needs as an argument.
    /// </summary>
    public class DayAttractionScheduleListBL
    {
        /// <summary>
        /// The list that SaveDayAttractionSchedule walks. It stays null when the one-argument
        /// constructor is used, and then saving does nothing. The other methods declare their own
        /// locals of the same name, which hide this field, so only the save method reads it.
        /// </summary>
        List<DayAttractionScheduleDTO> dayAttractionScheduleDTOList;
        /// <summary>
        /// Supplies the site id for container and business-day lookups, the user and site ids for
        /// every insert and update, and the context for every translated message built in this
        /// class.
        /// </summary>
        Meldavel.Core.Utilities.ExecutionContext executionContext;
        private static readonly Logger log = new Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// These strings have two roles: they are the entity and field names recorded in each
        /// ValidationError, and they are keys passed to MessageContainerList.GetMessage to get a
        /// translated label that is put into the message text.
        /// </summary>
        private const string BLOCK_ATTRACTION = "Block Attraction";
        private const string BLOCK_ATTRACTION_SCHEDULE = "Block Attraction Schedule";
        private const string UN_BLOCK_ATTRACTION = "Unblock Attraction";
        private const string UN_BLOCK_ATTRACTION_SCHEDULE = "Unblock Attraction Schedule";
        private const string BUSINESS_DAY = "Business Day";
        private const string BLOCK_DAY = "Block Day";
        private const string UN_BLOCK_DAY = "Unblock Day";
        private const string APPROVALDTO = "ApprovalDTO";
        private const string BLOCK_DAY_FOR_FACILITY = "Block Day For A Facility";
        private const string UN_BLOCK_DAY_FOR_FACILITY = "Unblock Day For A Facility";
        private const string BLOCK_SCHEDULE_FOR_FACILITY = "Block Schedule For A Facility";
        private const string UN_BLOCK_SCHEDULE_FOR_FACILITY = "Unblock Schedule For A Facility";
        private const string SCHEDULE_START_TIME = "Schedule Start Time";
        private const string SCHEDULE_END_TIME = "Schedule End Time";
        private const string SCHEDULE_DATES = "Schedule Dates";
        /// <summary>
        /// Name of the lookup whose values are the allowed block reasons. ValidateBlockReason
        /// checks an id against it and GetBlockReason reads a value's description from it, both for
        /// the current site.
        /// </summary>
        private const string ATTRACTIONS_BLOCK_REASONS = "ATTRACTIONS_BLOCK_REASONS";
        private const string SCHEDULE = "Schedule";
        /// <summary>
        /// Task type codes looked up by GetTaskTypeContainerDTO. When the matching task type has
        /// RequiresManagerApproval set to "Y", the block or move request must carry an ApprovalDTO
        /// with an ApproverId above -1, or an approval error is added.
        /// </summary>
        private const string BLOCKATTRACTIONSCHEDULE = "BLOCKATTRACTIONSCHEDULE";
        private const string MOVEATTRACTIONSCHEDULE = "MOVEATTRACTIONSCHEDULE";
        private const string MOVESCHEDULESFORFACILITY = "MoveSchedulesForFacility";
        private const string SOURCEDAYATTRACTIONSCHEDULEID = "sourceDayAttractionScheduleId";
        private const string MOVEATTRACTIONSCHEDULESDTO = "moveAttractionSchedulesDTO";
        private const string DESTINATIONATTRACTIONSCHEDULEID = "DestinationAttractionScheduleId";
        private const string BLOCKRESERVATIONSCHEDULE = "RESERVATIONCALENDARFUNCTIONS";
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="executionContext">ExecutionContext</param>
        public DayAttractionScheduleListBL(Meldavel.Core.Utilities.ExecutionContext executionContext)
        {
            log.LogMethodEntry(executionContext);
            this.executionContext = executionContext;
            // Leaving the list null makes SaveDayAttractionSchedule skip its loop for instances
            // built this way; use the two-argument constructor when records need saving.
            this.dayAttractionScheduleDTOList = null;
            log.LogMethodExit();
        }

        /// <summary>
        /// Parameterized constructor 
        /// </summary>
        /// <param name="dayAttractionScheduleDTOList">List of DayAttractionScheduleDTO</param>
        /// <param name="executionContext">ExecutionContext</param>
        public DayAttractionScheduleListBL(Meldavel.Core.Utilities.ExecutionContext executionContext, List<DayAttractionScheduleDTO> dayAttractionScheduleDTOList)
        {
            log.LogMethodEntry(dayAttractionScheduleDTOList, executionContext);
            this.executionContext = executionContext;
            // The list is kept by reference, so whatever the caller adds to or changes in it
            // before calling SaveDayAttractionSchedule is what gets saved.
            this.dayAttractionScheduleDTOList = dayAttractionScheduleDTOList;
            log.LogMethodExit();
        }

        /// <summary>
        /// Save day attraction schedule list
        /// </summary>
        public void SaveDayAttractionSchedule()
        {
            try
            {
                log.LogMethodEntry();
                // A null list is skipped without error. Otherwise each DTO gets its own
                // DayAttractionScheduleBL and is saved with a null transaction argument, one at a
                // time in list order.
                if (dayAttractionScheduleDTOList != null)
                {
                    foreach (DayAttractionScheduleDTO dayAttractionScheduleDTO in dayAttractionScheduleDTOList)
                    {
                        DayAttractionScheduleBL dayAttractionScheduleBL = new DayAttractionScheduleBL(executionContext, dayAttractionScheduleDTO);
                        dayAttractionScheduleBL.Save(null);
                    }
                }
                log.LogMethodExit();
            }
            catch (Exception ex)
            {
                // An exception from any item ends the loop at that item; it is logged, and the
                // bare throw rethrows the same exception with its stack trace kept.
                log.Error(ex.Message);
                log.LogMethodExit(null, "Throwing Exception : " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns DayAttractionScheduleDTO list
        /// </summary>
        public List<DayAttractionScheduleDTO> GetAllDayAttractionScheduleList(List<KeyValuePair<DayAttractionScheduleDTO.SearchByParameters, string>> searchParameters, SqlTransaction sqlTransaction = null, bool buildChildRecords = false)
        {
            log.LogMethodEntry(searchParameters);

            DayAttractionScheduleDataHandler dayAttractionScheduleDataHandler = new DayAttractionScheduleDataHandler(sqlTransaction);
            // The search parameters pass straight to the data handler; this method adds no
            // filtering of its own.
            List<DayAttractionScheduleDTO> returnValue = dayAttractionScheduleDataHandler.GetDayAttractionScheduleDTOList(searchParameters);
            log.LogMethodExit(returnValue);
            // Child building runs only when asked for and only for a non-null, non-empty result.
            // For each row a FacilityMapBL is built from its FacilityMapId, and the row's
            // FacilityDTO is set to the first facility of the map's first detail. A map with no
            // details, or a first detail with no facilities, makes the list indexer throw
            // ArgumentOutOfRangeException.
            if (buildChildRecords && returnValue != null && returnValue.Any())
            {
                foreach (DayAttractionScheduleDTO dayAttractionScheduleDTO in returnValue)
                {
                    Product.FacilityMapBL facilityMapBL = new Product.FacilityMapBL(executionContext, dayAttractionScheduleDTO.FacilityMapId, buildChildRecords, true, sqlTransaction);
                    dayAttractionScheduleDTO.FacilityDTO = facilityMapBL.FacilityMapDTO.FacilityMapDetailsDTOList[0].FacilityDTOList[0];
                }
            }
            log.LogMethodExit(returnValue);
            return returnValue;
        }

        /// <summary>
        /// Block Day
        /// </summary>
        /// <param name="blockAttractionDayRequestDTO"></param>
        /// <param name="sqlTrx"></param>
        public void BlockDay(BlockAttractionDayRequestDTO blockAttractionDayRequestDTO, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(blockAttractionDayRequestDTO, sqlTrx);
            // Validation runs before any read, so a bad request touches no data. Every problem
            // found is thrown together under the Block Day entity name rather than one at a time.
            List<ValidationError> validationErrorList = ValidateBlockAttractionRequestDTO(blockAttractionDayRequestDTO);
            if (validationErrorList != null && validationErrorList.Any())
            {
                throw new ValidationException(BLOCK_DAY, validationErrorList);
            }
            // A facility id of -1 is passed here, where BlockDayForFacility passes the caller's
            // id; apart from that and the error name, the two paths are the same.
            int facilityId = -1;
            // True here makes GetSchedulesForTheDay send the status flag pair used for blocking,
            // and PerformBlockSchedule later requires at least one OPEN row among the results.
            bool isBlockAction = true;
            List<FacilityMapAttractionScheduleViewDTO> facilityMapAttractionScheduleViewDTOList = GetSchedulesForTheDay(blockAttractionDayRequestDTO.BusinessDay, facilityId, isBlockAction, sqlTrx);
            // Reason, remarks and approver come from the day request. Rows that already have a day
            // record are set to BLOCKED, and rows without one get a new BLOCKED record inserted.
            BlockOpenSchedules(blockAttractionDayRequestDTO, facilityMapAttractionScheduleViewDTOList, sqlTrx);
            log.LogMethodExit();
        }

        /// <summary>
        /// Unblock Day
        /// </summary>
        /// <param name="unblockAttractionDayRequestDTO"></param>
        /// <param name="sqlTrx"></param>
        public void UnblockDay(UnblockAttractionDayRequestDTO unblockAttractionDayRequestDTO, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(unblockAttractionDayRequestDTO, sqlTrx);
            // The unblock validator checks only that the request is present and that the business
            // day is usable and not too old. No block reason and no approval are needed to
            // unblock.
            List<ValidationError> validationErrorList = ValidateUnblockAttractionRequestDTO(unblockAttractionDayRequestDTO);
            if (validationErrorList != null && validationErrorList.Any())
            {
                throw new ValidationException(UN_BLOCK_DAY, validationErrorList);
            }
            int facilityId = -1;
            bool isBlockAction = false;
            List<FacilityMapAttractionScheduleViewDTO> facilityMapAttractionScheduleViewDTOList = GetSchedulesForTheDay(unblockAttractionDayRequestDTO.BusinessDay, facilityId, isBlockAction, sqlTrx);
            // OpenBlockedSchedule needs at least one BLOCKED row among those fetched, or it throws
            // before any update; only rows that already have a day record can be reopened.
            OpenBlockedSchedule(unblockAttractionDayRequestDTO.BusinessDay, facilityMapAttractionScheduleViewDTOList, sqlTrx);
            log.LogMethodExit();
        }
        /// <summary>
        /// Block Day For Facility
        /// </summary>
        /// <param name="blockAttractionDayRequestDTO"></param>
        /// <param name="sqlTrx"></param>
        public void BlockDayForFacility(int facilityId, BlockAttractionDayRequestDTO blockAttractionDayRequestDTO, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(facilityId, blockAttractionDayRequestDTO, sqlTrx);
            // The same day-request validator as BlockDay is used, so the block reason and any
            // required approval are checked here too; only the error entity name differs.
            List<ValidationError> validationErrorList = ValidateBlockAttractionRequestDTO(blockAttractionDayRequestDTO);
            if (validationErrorList != null && validationErrorList.Any())
            {
                throw new ValidationException(BLOCK_DAY_FOR_FACILITY, validationErrorList);
            }
            bool isBlockAction = true;
            // The caller's facility id narrows the view query, so only that facility's schedules
            // for the day are blocked.
            List<FacilityMapAttractionScheduleViewDTO> facilityMapAttractionScheduleViewDTOList = GetSchedulesForTheDay(blockAttractionDayRequestDTO.BusinessDay, facilityId, isBlockAction, sqlTrx);
            BlockOpenSchedules(blockAttractionDayRequestDTO, facilityMapAttractionScheduleViewDTOList, sqlTrx);
            log.LogMethodExit();
        }

        /// <summary>
        /// UnblockForFacility
        /// </summary>
        /// <param name="unBlockAttractionDayRequestDTO"></param>
        /// <param name="sqlTrx"></param>
        public void UnblockForFacility(int facilityId, UnblockAttractionDayRequestDTO unBlockAttractionDayRequestDTO, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(facilityId, unBlockAttractionDayRequestDTO, sqlTrx);
            // Validated exactly like UnblockDay; only the facility id given to the view query and
            // the error entity name differ.
            List<ValidationError> validationErrorList = ValidateUnblockAttractionRequestDTO(unBlockAttractionDayRequestDTO);
            if (validationErrorList != null && validationErrorList.Any())
            {
                throw new ValidationException(UN_BLOCK_DAY_FOR_FACILITY, validationErrorList);
            }
            bool isBlockAction = false;
            List<FacilityMapAttractionScheduleViewDTO> facilityMapAttractionScheduleViewDTOList = GetSchedulesForTheDay(unBlockAttractionDayRequestDTO.BusinessDay, facilityId, isBlockAction, sqlTrx);
            OpenBlockedSchedule(unBlockAttractionDayRequestDTO.BusinessDay, facilityMapAttractionScheduleViewDTOList, sqlTrx);
            log.LogMethodExit();
        }

        /// <summary>
        /// Block Schedule For Facility
        /// </summary>
        /// <param name="facilityId"></param>
        /// <param name="blockAttractionSchedulesRequestDTO"></param>
        /// <param name="sqlTrx"></param>
        public void BlockSchedulesForFacility(int facilityId, int scheduleId, BlockAttractionSchedulesRequestDTO blockAttractionSchedulesRequestDTO, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(facilityId, scheduleId, blockAttractionSchedulesRequestDTO, sqlTrx);
            // The schedules validator also checks the optional time window: both bounds must be
            // given together, neither may be a min or max sentinel, and the start must be before
            // the end.
            List<ValidationError> validationErrorList = ValidateBlockAttractionSchedulesRequestDTO(blockAttractionSchedulesRequestDTO);
            if (validationErrorList != null && validationErrorList.Any())
            {
                throw new ValidationException(BLOCK_SCHEDULE_FOR_FACILITY, validationErrorList);
            }
            bool isBlockAction = true;
            List<FacilityMapAttractionScheduleViewDTO> facilityMapAttractionScheduleViewDTOList = GetSchedulesForTheDay(blockAttractionSchedulesRequestDTO.BusinessDay, facilityId, isBlockAction, sqlTrx);
            // GetSchedulesForTheDay throws rather than return an empty list, but this filter to
            // the requested schedule id can still leave none. That case goes to
            // UnableToFetchScheduleData, which reports a missing schedule with that id.
            List<FacilityMapAttractionScheduleViewDTO> returnValue = facilityMapAttractionScheduleViewDTOList.Where(sv => sv.ScheduleId == scheduleId).ToList();
            if (returnValue != null && returnValue.Any())
            {
                // A time window may not be used on a fixed schedule: if a start time was given and
                // any matching row has IsFixed set, message 5568 is thrown before anything
                // changes. Without a start time the whole schedule is blocked for the day, fixed
                // or not.
                if (blockAttractionSchedulesRequestDTO.ScheduleStartTime.HasValue &&
                    returnValue.Exists(sv => sv.IsFixed))
                {
                    string message = Languages.MessageContainerList.GetMessage(executionContext, 5568);
                    ValidationException validationException = new ValidationException(message);
                    log.Error(validationException);
                    throw validationException;
                }
                // Block reason, remarks and approver come from the schedules request. When a time
                // window is given, only matching rows that lie inside it are blocked.
                if (blockAttractionSchedulesRequestDTO.ScheduleStartTime.HasValue)
                {
                    // A row is kept only if it lies wholly inside the window. With a window of
                    // 10:00 to 12:00, slots of 10:00–11:00 and 11:00–12:00 are kept, while
                    // 09:30–10:30 and 11:30–12:30 are dropped. If no row is left, the OPEN-row
                    // check in PerformBlockSchedule throws.
                    returnValue = returnValue.Where(sv => sv.ScheduleDateFrom >= blockAttractionSchedulesRequestDTO.ScheduleStartTime &&
                                                          sv.ScheduleDateFrom < blockAttractionSchedulesRequestDTO.ScheduleEndTime &&
                                                          sv.ScheduleDateTo > blockAttractionSchedulesRequestDTO.ScheduleStartTime &&
                                                          sv.ScheduleDateTo <= blockAttractionSchedulesRequestDTO.ScheduleEndTime).ToList();
                }
                BlockOpenSchedulesForFacility(blockAttractionSchedulesRequestDTO, returnValue, sqlTrx);
            }
            else
            {
                // UnableToFetchScheduleData always throws, so this branch ends the method.
                UnableToFetchScheduleData(scheduleId);
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Unblock Schedule For Facility
        /// </summary>
        /// <param name="facilityId"></param>
        /// <param name="unBlockAttractionSchedulesRequestDTO"></param>
        /// <param name="sqlTrx"></param>
        public void UnblockSchedulesForFacility(int facilityId, int scheduleId, UnblockAttractionSchedulesRequestDTO unBlockAttractionSchedulesRequestDTO, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(facilityId, scheduleId, unBlockAttractionSchedulesRequestDTO, sqlTrx);
            // Checks the same time window rules as the block validator, but no block reason or
            // approval is needed to unblock schedules.
            List<ValidationError> validationErrorList = ValidateUnblockAttractionSchedulesRequestDTO(unBlockAttractionSchedulesRequestDTO);
            if (validationErrorList != null && validationErrorList.Any())
            {
                throw new ValidationException(UN_BLOCK_SCHEDULE_FOR_FACILITY, validationErrorList);
            }
            bool isBlockAction = false;
            List<FacilityMapAttractionScheduleViewDTO> facilityMapAttractionScheduleViewDTOList = GetSchedulesForTheDay(unBlockAttractionSchedulesRequestDTO.BusinessDay, facilityId, isBlockAction, sqlTrx);
            List<FacilityMapAttractionScheduleViewDTO> returnValue = facilityMapAttractionScheduleViewDTOList.Where(sv => sv.ScheduleId == scheduleId).ToList();
            if (returnValue != null && returnValue.Any())
            {
                // The same fixed-schedule rule as blocking: a time window on any fixed matching
                // row raises message 5568 before anything is reopened.
                if (unBlockAttractionSchedulesRequestDTO.ScheduleStartTime.HasValue &&
                    returnValue.Exists(sv => sv.IsFixed))
                {
                    string message = Languages.MessageContainerList.GetMessage(executionContext, 5568);
                    ValidationException validationException = new ValidationException(message);
                    log.Error(validationException);
                    throw validationException;
                }
                // Unlike the block path, the time window is applied inside
                // OpenBlockedFacilitySchedule together with the BLOCKED status filter, not here.
                OpenBlockedFacilitySchedule(unBlockAttractionSchedulesRequestDTO, returnValue, sqlTrx);
            }
            else
            {
                UnableToFetchScheduleData(scheduleId);
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Move Schedules For Facility
        /// </summary>
        /// <param name="sourceDayAttractionScheduleId"></param>
        /// <param name="moveAttractionSchedulesDTO"></param>
        /// <param name="sqlTrx"></param>
        public void MoveSchedulesForFacility(int sourceDayAttractionScheduleId, MoveAttractionSchedulesDTO moveAttractionSchedulesDTO, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(sourceDayAttractionScheduleId, moveAttractionSchedulesDTO, sqlTrx);
            // Checks the source id, the DTO itself, the destination schedule id and, when the move
            // task type needs manager approval, the approver. All errors are thrown together under
            // MoveSchedulesForFacility.
            List<ValidationError> validationErrorList = ValidateMoveAttractionSchedulesDTO(sourceDayAttractionScheduleId, moveAttractionSchedulesDTO);
            if (validationErrorList != null && validationErrorList.Any())
            {
                ValidationException validationException = new ValidationException(MOVESCHEDULESFORFACILITY, validationErrorList);
                log.Error(validationException);
                throw validationException;
            }
            // The source record is loaded by id within the caller's transaction. Its Source value
            // is later copied onto the destination record, and the whole DTO is handed to the
            // rescheduling step.
            DayAttractionScheduleBL dayAttractionScheduleBL = new DayAttractionScheduleBL(executionContext, sourceDayAttractionScheduleId, sqlTrx, false);
            DayAttractionScheduleDTO sourceDayAttractionScheduleDTO = dayAttractionScheduleBL.GetDayAttractionScheduleDTO;
            // BusinessDate turns the requested date into the site's business-day bounds, and its
            // Start and End limit the view query that follows.
            BusinessDate businessDate = new BusinessDate(executionContext.SiteId, moveAttractionSchedulesDTO.ScheduleDate);
            DateTime scheduleDateFrom = businessDate.Start;
            DateTime scheduleDateTo = businessDate.End;
            // Facility and schedule ids of -1 are sent, with paging from 0 for at most 10000 rows.
            // The destination row is then chosen from the result in memory.
            bool activeRecords = true;
            bool showAll = false;
            int start = 0;
            int maxNoOfRecordsToReturn = 10000;
            int facilityId = -1;
            int scheduleId = -1;
            FacilityMapAttractionScheduleViewBL facilityMapAttractionScheduleViewBL = new FacilityMapAttractionScheduleViewBL(executionContext, sqlTrx);
            List<FacilityMapAttractionScheduleViewDTO> facilityMapAttractionScheduleViewDTOList =
                facilityMapAttractionScheduleViewBL.GetFacilityMapAttractionScheduleViewDTOList(scheduleDateFrom, scheduleDateTo, facilityId, scheduleId, activeRecords, showAll, start, maxNoOfRecordsToReturn);

            if (facilityMapAttractionScheduleViewDTOList != null && facilityMapAttractionScheduleViewDTOList.Any())
            {
                // A row must match the destination schedule id, the requested calendar date (times
                // ignored) and the facility map id. If several rows match, FindLast takes the last
                // one in list order.
                FacilityMapAttractionScheduleViewDTO facilityMapAttractionScheduleViewDTO = facilityMapAttractionScheduleViewDTOList.FindLast(sch => sch.ScheduleId == moveAttractionSchedulesDTO.DestinationAttractionScheduleId && sch.ScheduleDate.Date == moveAttractionSchedulesDTO.ScheduleDate.Date && sch.FacilityMapId == moveAttractionSchedulesDTO.FacilityMapId);
                if (facilityMapAttractionScheduleViewDTO != null)
                {
                    // The approver's login id is looked up in the user container only when an
                    // ApprovalDTO with ApproverId above -1 is present; otherwise an empty string
                    // is stored on the new record.
                    string approverLoginId = (moveAttractionSchedulesDTO.ApprovalDTO != null && moveAttractionSchedulesDTO.ApprovalDTO.ApproverId > -1) ? User.UserContainerList.GetUserContainerDTO(executionContext.SiteId, moveAttractionSchedulesDTO.ApprovalDTO.ApproverId).LoginId : string.Empty;
                    // The destination record is new (id -1) and OPEN. Its date, start, end, name
                    // and times come from the chosen view row, its Source from the source record,
                    // and its last argument is the approver login.
                    DayAttractionScheduleDTO newDayAttractionScheduleDTO = new DayAttractionScheduleDTO(-1, moveAttractionSchedulesDTO.DestinationAttractionScheduleId,
                                                                                           moveAttractionSchedulesDTO.FacilityMapId, facilityMapAttractionScheduleViewDTO.ScheduleDate, facilityMapAttractionScheduleViewDTO.ScheduleDateFrom,
                                                                                           DayAttractionScheduleDTO.ScheduleStatusEnumToString(DayAttractionScheduleDTO.ScheduleStatusEnum.OPEN),
                                                                                           null, true, sourceDayAttractionScheduleDTO.Source, true, DateTime.MinValue, null, facilityMapAttractionScheduleViewDTO.ScheduleName,
                                                                                           facilityMapAttractionScheduleViewDTO.ScheduleDateTo, -1, null, facilityMapAttractionScheduleViewDTO.ScheduleTimeFrom,
                                                                                           facilityMapAttractionScheduleViewDTO.ScheduleTimeTo, null, null, approverLoginId);
                    RescheduleAttractionBookingsBL rescheduleAttractionBookingsBL = new RescheduleAttractionBookingsBL(executionContext, sourceDayAttractionScheduleDTO, newDayAttractionScheduleDTO);
                    // This call is the only step that differs from MoveBookingsForFacility, which
                    // passes the same source and destination to MoveAttractionBookings.
                    rescheduleAttractionBookingsBL.MoveAttractionSchedules(sqlTrx);
                }
                else
                {
                    // A day with rows but no row for the destination, and a day with no rows at
                    // all, both raise the same missing-schedule error naming the destination
                    // schedule id.
                    UnableToFetchScheduleData(moveAttractionSchedulesDTO.DestinationAttractionScheduleId);
                }
            }
            else
            {
                UnableToFetchScheduleData(moveAttractionSchedulesDTO.DestinationAttractionScheduleId);
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Same validation, source load, destination lookup and destination record as
        /// MoveSchedulesForFacility; only the final call differs, going to MoveAttractionBookings.
        /// Validation errors here are also reported under the MoveSchedulesForFacility entity name.
        /// </summary>
        public void MoveBookingsForFacility(int sourceDayAttractionScheduleId, MoveAttractionSchedulesDTO moveAttractionSchedulesDTO, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(sourceDayAttractionScheduleId, moveAttractionSchedulesDTO, sqlTrx);
            List<ValidationError> validationErrorList = ValidateMoveAttractionSchedulesDTO(sourceDayAttractionScheduleId, moveAttractionSchedulesDTO);
            if (validationErrorList != null && validationErrorList.Any())
            {
                ValidationException validationException = new ValidationException(MOVESCHEDULESFORFACILITY, validationErrorList);
                log.Error(validationException);
                throw validationException;
            }
            DayAttractionScheduleBL dayAttractionScheduleBL = new DayAttractionScheduleBL(executionContext, sourceDayAttractionScheduleId, sqlTrx, false);
            DayAttractionScheduleDTO sourceDayAttractionScheduleDTO = dayAttractionScheduleBL.GetDayAttractionScheduleDTO;
            BusinessDate businessDate = new BusinessDate(executionContext.SiteId, moveAttractionSchedulesDTO.ScheduleDate);
            DateTime scheduleDateFrom = businessDate.Start;
            DateTime scheduleDateTo = businessDate.End;
            bool activeRecords = true;
            bool showAll = false;
            int start = 0;
            int maxNoOfRecordsToReturn = 10000;
            int facilityId = -1;
            int scheduleId = -1;
            FacilityMapAttractionScheduleViewBL facilityMapAttractionScheduleViewBL = new FacilityMapAttractionScheduleViewBL(executionContext, sqlTrx);
            List<FacilityMapAttractionScheduleViewDTO> facilityMapAttractionScheduleViewDTOList =
                facilityMapAttractionScheduleViewBL.GetFacilityMapAttractionScheduleViewDTOList(scheduleDateFrom, scheduleDateTo, facilityId, scheduleId, 
                                                                                                activeRecords, showAll, start, maxNoOfRecordsToReturn);

            if (facilityMapAttractionScheduleViewDTOList != null && facilityMapAttractionScheduleViewDTOList.Any())
            {
                FacilityMapAttractionScheduleViewDTO facilityMapAttractionScheduleViewDTO = facilityMapAttractionScheduleViewDTOList.FindLast(sch => sch.ScheduleId == moveAttractionSchedulesDTO.DestinationAttractionScheduleId && sch.ScheduleDate.Date == moveAttractionSchedulesDTO.ScheduleDate.Date && sch.FacilityMapId == moveAttractionSchedulesDTO.FacilityMapId);
                if (facilityMapAttractionScheduleViewDTO != null)
                {
                    string approverLoginId = (moveAttractionSchedulesDTO.ApprovalDTO != null && moveAttractionSchedulesDTO.ApprovalDTO.ApproverId > -1) ? User.UserContainerList.GetUserContainerDTO(executionContext.SiteId, moveAttractionSchedulesDTO.ApprovalDTO.ApproverId).LoginId : string.Empty;
                    DayAttractionScheduleDTO newDayAttractionScheduleDTO = new DayAttractionScheduleDTO(-1, moveAttractionSchedulesDTO.DestinationAttractionScheduleId,
                                                                                           moveAttractionSchedulesDTO.FacilityMapId, facilityMapAttractionScheduleViewDTO.ScheduleDate, facilityMapAttractionScheduleViewDTO.ScheduleDateFrom,
                                                                                           DayAttractionScheduleDTO.ScheduleStatusEnumToString(DayAttractionScheduleDTO.ScheduleStatusEnum.OPEN),
                                                                                           null, true, sourceDayAttractionScheduleDTO.Source, true, DateTime.MinValue, null, facilityMapAttractionScheduleViewDTO.ScheduleName,
                                                                                           facilityMapAttractionScheduleViewDTO.ScheduleDateTo, -1, null, facilityMapAttractionScheduleViewDTO.ScheduleTimeFrom,
                                                                                           facilityMapAttractionScheduleViewDTO.ScheduleTimeTo, null, null, approverLoginId);
                    RescheduleAttractionBookingsBL rescheduleAttractionBookingsBL = new RescheduleAttractionBookingsBL(executionContext, sourceDayAttractionScheduleDTO, newDayAttractionScheduleDTO);
                    rescheduleAttractionBookingsBL.MoveAttractionBookings(sqlTrx);
                }
                else
                {
                    UnableToFetchScheduleData(moveAttractionSchedulesDTO.DestinationAttractionScheduleId);
                }
            }
            else
            {
                UnableToFetchScheduleData(moveAttractionSchedulesDTO.DestinationAttractionScheduleId);
            }
            log.LogMethodExit();
        }
        /// <summary>
        /// Collects errors instead of throwing them. A source id of exactly -1 is rejected, while
        /// any destination id of -1 or below is. A null DTO adds its error and returns at once,
        /// because every later check reads the DTO; a source-id error found before that is kept in
        /// the returned list.
        /// </summary>
        private List<ValidationError> ValidateMoveAttractionSchedulesDTO(int sourceDayAttractionScheduleId, MoveAttractionSchedulesDTO moveAttractionSchedulesDTO)
        {
            log.LogMethodEntry(sourceDayAttractionScheduleId, moveAttractionSchedulesDTO);
            List<ValidationError> validationErrorList = new List<ValidationError>();
            if (sourceDayAttractionScheduleId == -1)
            {
                string message = Languages.MessageContainerList.GetMessage(executionContext, 1144, "Source Day Attraction Schedule Id");
                ValidationError validationError = new ValidationError(MOVESCHEDULESFORFACILITY, SOURCEDAYATTRACTIONSCHEDULEID, message, -1, -1);
                validationErrorList.Add(validationError);
            }
            if (moveAttractionSchedulesDTO == null)
            {
                string message = Languages.MessageContainerList.GetMessage(executionContext, 1144, (moveAttractionSchedulesDTO));
                ValidationError validationError = new ValidationError(MOVESCHEDULESFORFACILITY, MOVEATTRACTIONSCHEDULESDTO, message, -1, -1);
                validationErrorList.Add(validationError);
                log.LogMethodExit(validationErrorList);
                return validationErrorList;
            }
            if (moveAttractionSchedulesDTO.DestinationAttractionScheduleId <= -1)
            {
                string message = Languages.MessageContainerList.GetMessage(executionContext, 1144, "Destination Attraction Schedule Id");
                ValidationError validationError = new ValidationError(MOVESCHEDULESFORFACILITY, DESTINATIONATTRACTIONSCHEDULEID, message, -1, -1);
                validationErrorList.Add(validationError);
            }
            // Approval is required only when a MOVEATTRACTIONSCHEDULE task type exists for the
            // site and has RequiresManagerApproval set to "Y"; if no such task type is found, no
            // approver is needed.
            TaskTypesContainerDTO taskTypesContainerDTO = GetTaskTypeContainerDTO(MOVEATTRACTIONSCHEDULE);
            if (taskTypesContainerDTO != null && taskTypesContainerDTO.RequiresManagerApproval == "Y")
            {
                if (moveAttractionSchedulesDTO.ApprovalDTO == null || moveAttractionSchedulesDTO.ApprovalDTO.ApproverId <= -1)
                {
                    string message = Languages.MessageContainerList.GetMessage(executionContext, 268);
                    ValidationError validationError = new ValidationError(MOVESCHEDULESFORFACILITY, APPROVALDTO, message, -1, -1);
                    validationErrorList.Add(validationError);
                }
            }
            log.LogMethodExit(validationErrorList);
            return validationErrorList;
        }
        /// <summary>
        /// Finds a task type by exact code in the site's task type container. It returns null when
        /// the list is null or empty or no entry matches, and callers treat null as no approval
        /// required.
        /// </summary>
        private TaskTypesContainerDTO GetTaskTypeContainerDTO(string taskTypeCode)
        {
            log.LogMethodEntry(taskTypeCode);
            TaskTypesContainerDTO taskTypesContainerDTO = null;
            List<TaskTypesContainerDTO> taskTypesContainerDTOList = TaskTypesContainerList.GetTaskTypesContainerDTOList(executionContext.SiteId);
            if (taskTypesContainerDTOList != null && taskTypesContainerDTOList.Any())
            {
                taskTypesContainerDTO = taskTypesContainerDTOList.Find(tt => tt.TaskType == taskTypeCode);
            }
            log.LogMethodExit(taskTypesContainerDTO);
            return taskTypesContainerDTO;
        }
        /// <summary>
        /// Always throws. It builds message 4519 from the translated word Schedule and the given
        /// id, logs the exception and raises it, so callers use it only as a failure branch.
        /// </summary>
        private void UnableToFetchScheduleData(int scheduleId)
        {
            log.LogMethodEntry(scheduleId);
            string message = Languages.MessageContainerList.GetMessage(executionContext, 4519, Languages.MessageContainerList.GetMessage(executionContext, SCHEDULE), scheduleId);
            ValidationException validationException = new ValidationException(message);
            log.Error(validationException);
            throw validationException;
        }
        /// <summary>
        /// Collects errors for a block-day request. Only a null request returns early, since the
        /// block reason, approval and lookup checks below all read the request.
        /// </summary>
        private List<ValidationError> ValidateBlockAttractionRequestDTO(BlockAttractionDayRequestDTO blockAttractionDayRequestDTO)
        {
            log.LogMethodEntry(blockAttractionDayRequestDTO);
            List<ValidationError> validationErrorList = new List<ValidationError>();
            if (blockAttractionDayRequestDTO == null)
            {
                string message = "BlockAttractionDayRequestDTO: " + Languages.MessageContainerList.GetMessage(executionContext, 1930);
                ValidationError validationError = new ValidationError(BLOCK_ATTRACTION, "DTO", message, -1, -1);
                validationErrorList.Add(validationError);
                log.LogMethodExit(validationErrorList);
                return validationErrorList;
            }
            // DateTime.MinValue and MaxValue mark a business day that was never set, so either one
            // is rejected.
            if (blockAttractionDayRequestDTO != null && (blockAttractionDayRequestDTO.BusinessDay == DateTime.MinValue || blockAttractionDayRequestDTO.BusinessDay == DateTime.MaxValue))
            {
                string message = Languages.MessageContainerList.GetMessage(executionContext, 4809) + " - " + Languages.MessageContainerList.GetMessage(executionContext, BUSINESS_DAY);
                ValidationError validationError = new ValidationError(BLOCK_ATTRACTION, BUSINESS_DAY, message, -1, -1);
                validationErrorList.Add(validationError);
            }
            // Days before yesterday by the server clock are rejected: yesterday and later pass,
            // the day before yesterday fails. The comparison uses the full BusinessDay value, so a
            // time on it also counts.
            if (blockAttractionDayRequestDTO != null && blockAttractionDayRequestDTO.BusinessDay < ServerDateTime.Now.Date.AddDays(-1))
            {
                string message = Languages.MessageContainerList.GetMessage(executionContext, 5561, Languages.MessageContainerList.GetMessage(executionContext, BLOCK_DAY), blockAttractionDayRequestDTO.BusinessDay);
                ValidationError validationError = new ValidationError(BLOCK_ATTRACTION, BUSINESS_DAY, message, -1, -1);
                validationErrorList.Add(validationError);
            }
            // A reason id of -1 is rejected here, and the id is then also checked against the
            // lookup. So -1 normally yields two errors, unless some lookup value has id -1; if the
            // lookup is missing, the lookup-missing error is added instead of the unknown-reason
            // one.
            if(blockAttractionDayRequestDTO.BlockReasonId == -1)
            {
                string message = Languages.MessageContainerList.GetMessage(executionContext, 5563, Languages.MessageContainerList.GetMessage(executionContext, BLOCK_DAY));
                ValidationError validationError = new ValidationError(BLOCK_ATTRACTION, BUSINESS_DAY, message, -1, -1);
                validationErrorList.Add(validationError);
            }
            List<ValidationError> blockReasonValidationErrors = ValidateBlockReason(blockAttractionDayRequestDTO.BlockReasonId);
            if(blockReasonValidationErrors != null && blockReasonValidationErrors.Any())
            {
                validationErrorList.AddRange(blockReasonValidationErrors);
            }
            // The approver is needed only when the BLOCKATTRACTIONSCHEDULE task type exists and
            // requires manager approval. An ApprovalDTO whose ApproverId is -1 or below counts as
            // missing.
            TaskTypesContainerDTO taskTypesContainerDTO = GetTaskTypeContainerDTO(BLOCKATTRACTIONSCHEDULE);
            if (taskTypesContainerDTO != null && taskTypesContainerDTO.RequiresManagerApproval == "Y")
            {
                if (blockAttractionDayRequestDTO.ApprovalDTO == null || blockAttractionDayRequestDTO.ApprovalDTO.ApproverId <= -1)
                {
                    string message = Languages.MessageContainerList.GetMessage(executionContext, 268);
                    ValidationError validationError = new ValidationError(BLOCK_ATTRACTION, APPROVALDTO, message, -1, -1);
                    validationErrorList.Add(validationError);
                }
            }
            log.LogMethodExit(validationErrorList);
            return validationErrorList;
        }
        /// <summary>
        /// Returns an empty list when the id matches a value in the site's block reason lookup. An
        /// unknown id gives message 5266 with the id appended, and a missing or empty lookup gives
        /// message 1620 naming the lookup, whatever the id.
        /// </summary>
        private List<ValidationError> ValidateBlockReason(int blockReasonId)
        {
            log.LogMethodEntry(blockReasonId);
            List<ValidationError> validationErrorList = new List<ValidationError>();
            LookupsContainerDTO attractionBlockReasonsLookupsContainerDTO = LookupsContainerList.GetLookupsContainerDTO(executionContext.SiteId, ATTRACTIONS_BLOCK_REASONS, executionContext);
            if (attractionBlockReasonsLookupsContainerDTO != null && attractionBlockReasonsLookupsContainerDTO.LookupValuesContainerDTOList != null && attractionBlockReasonsLookupsContainerDTO.LookupValuesContainerDTOList.Any())
            {
                LookupValuesContainerDTO lookupValuesContainerDTO = attractionBlockReasonsLookupsContainerDTO.LookupValuesContainerDTOList.Find(lvc => lvc.LookupValueId == blockReasonId);
                if (lookupValuesContainerDTO == null)
                {
                    String message = Languages.MessageContainerList.GetMessage(executionContext, 5266) + "- blockReasonId: " + blockReasonId.ToString();
                    ValidationError validationError = new ValidationError(BLOCK_ATTRACTION, "BlockReasonId", message, -1, -1);
                    validationErrorList.Add(validationError);
                }
            }
            else
            {
                String message = Languages.MessageContainerList.GetMessage(executionContext, 1620, ATTRACTIONS_BLOCK_REASONS);
                ValidationError validationError = new ValidationError(BLOCK_ATTRACTION, "BlockReasonId", message, -1, -1);
                validationErrorList.Add(validationError);
            }
            log.LogMethodExit(validationErrorList);
            return validationErrorList;
        }
        /// <summary>
        /// Returns the description of the matching lookup value, or an empty string when the lookup
        /// is missing or empty or no value has that id. PerformBlockSchedule stores it on new
        /// records next to the free-text remarks.
        /// </summary>
        private string GetBlockReason(int blockReasonId)
        {
            log.LogMethodEntry(blockReasonId);
            string returnValue = string.Empty;
            LookupsContainerDTO attractionBlockReasonsLookupsContainerDTO = LookupsContainerList.GetLookupsContainerDTO(executionContext.SiteId, ATTRACTIONS_BLOCK_REASONS, executionContext);
            if (attractionBlockReasonsLookupsContainerDTO != null && attractionBlockReasonsLookupsContainerDTO.LookupValuesContainerDTOList != null && attractionBlockReasonsLookupsContainerDTO.LookupValuesContainerDTOList.Any())
            {
                LookupValuesContainerDTO lookupValuesContainerDTO = attractionBlockReasonsLookupsContainerDTO.LookupValuesContainerDTOList.Find(lvc => lvc.LookupValueId == blockReasonId);
                if (lookupValuesContainerDTO != null)
                {
                    returnValue = lookupValuesContainerDTO.Description;
                }
            }
            log.LogMethodExit(returnValue);
            return returnValue;
        }
        /// <summary>
        /// Checks only presence and the business day; unlike the block validator it neither checks
        /// a block reason nor requires approval. A null request does not return early, but each
        /// later check guards against null, so only the null-request error is added.
        /// </summary>
        private List<ValidationError> ValidateUnblockAttractionRequestDTO(UnblockAttractionDayRequestDTO unblockAttractionDayRequestDTO)
        {
            log.LogMethodEntry(unblockAttractionDayRequestDTO);
            List<ValidationError> validationErrorList = new List<ValidationError>();
            if (unblockAttractionDayRequestDTO == null)
            {
                string message = "UnblockAttractionDayRequestDTO: " + Languages.MessageContainerList.GetMessage(executionContext, 1930);
                ValidationError validationError = new ValidationError(UN_BLOCK_ATTRACTION, "DTO", message, -1, -1);
                validationErrorList.Add(validationError);
            }
            // The same sentinel rule as the block validators: MinValue or MaxValue means the
            // business day was not supplied.
            if (unblockAttractionDayRequestDTO != null && (unblockAttractionDayRequestDTO.BusinessDay == DateTime.MinValue || unblockAttractionDayRequestDTO.BusinessDay == DateTime.MaxValue))
            {
                string message = Languages.MessageContainerList.GetMessage(executionContext, 4809) + " - " + Languages.MessageContainerList.GetMessage(executionContext, BUSINESS_DAY);
                ValidationError validationError = new ValidationError(UN_BLOCK_ATTRACTION, BUSINESS_DAY, message, -1, -1);
                validationErrorList.Add(validationError);
            }
            // The same day limit as blocking: days before yesterday by the server clock cannot be
            // unblocked.
            if (unblockAttractionDayRequestDTO != null && unblockAttractionDayRequestDTO.BusinessDay < ServerDateTime.Now.Date.AddDays(-1))
            {
                string message = Languages.MessageContainerList.GetMessage(executionContext, 5561, Languages.MessageContainerList.GetMessage(executionContext, BLOCK_DAY), unblockAttractionDayRequestDTO.BusinessDay);
                ValidationError validationError = new ValidationError(UN_BLOCK_ATTRACTION, BUSINESS_DAY, message, -1, -1);
                validationErrorList.Add(validationError);
            }
            log.LogMethodExit(validationErrorList);
            return validationErrorList;
        }
        /// <summary>
        /// Collects errors for a block-schedules request: presence, business day, the optional time
        /// window, block reason and approval. A null request returns early with only its own error.
        /// </summary>
        private List<ValidationError> ValidateBlockAttractionSchedulesRequestDTO(BlockAttractionSchedulesRequestDTO blockAttractionSchedulesRequestDTO)
        {
            log.LogMethodEntry(blockAttractionSchedulesRequestDTO);
            List<ValidationError> validationErrorList = new List<ValidationError>();
            if (blockAttractionSchedulesRequestDTO == null)
            {
                string message = "BlockAttractionSchedulesRequestDTO: " + Languages.MessageContainerList.GetMessage(executionContext, 1930);
                ValidationError validationError = new ValidationError(BLOCK_ATTRACTION_SCHEDULE, "DTO", message, -1, -1);
                validationErrorList.Add(validationError);
                log.LogMethodExit(validationErrorList);
                return validationErrorList;
            }
            if (blockAttractionSchedulesRequestDTO != null && (blockAttractionSchedulesRequestDTO.BusinessDay == DateTime.MinValue || blockAttractionSchedulesRequestDTO.BusinessDay == DateTime.MaxValue))
            {
                string message = Languages.MessageContainerList.GetMessage(executionContext, 4809) + " - " + Languages.MessageContainerList.GetMessage(executionContext, BUSINESS_DAY);
                ValidationError validationError = new ValidationError(BLOCK_ATTRACTION_SCHEDULE, BUSINESS_DAY, message, -1, -1);
                validationErrorList.Add(validationError);
            }
            if (blockAttractionSchedulesRequestDTO != null && blockAttractionSchedulesRequestDTO.BusinessDay < ServerDateTime.Now.Date.AddDays(-1))
            {
                string message = Languages.MessageContainerList.GetMessage(executionContext, 5561, Languages.MessageContainerList.GetMessage(executionContext, BLOCK_DAY), blockAttractionSchedulesRequestDTO.BusinessDay);
                ValidationError validationError = new ValidationError(BLOCK_ATTRACTION_SCHEDULE, BUSINESS_DAY, message, -1, -1);
                validationErrorList.Add(validationError);
            }
            // The window bounds are nullable. A bound is checked against MinValue and MaxValue
            // only when it is present, and a missing bound is handled by the pairing check further
            // down.
            if (blockAttractionSchedulesRequestDTO.ScheduleStartTime != null && (blockAttractionSchedulesRequestDTO.ScheduleStartTime == DateTime.MinValue || blockAttractionSchedulesRequestDTO.ScheduleStartTime == DateTime.MaxValue))
            {
                string message = Languages.MessageContainerList.GetMessage(executionContext, 4809) + " - " + Languages.MessageContainerList.GetMessage(executionContext, SCHEDULE_START_TIME);
                ValidationError validationError = new ValidationError(BLOCK_ATTRACTION_SCHEDULE, SCHEDULE_START_TIME, message, -1, -1);
                validationErrorList.Add(validationError);
            }
            if (blockAttractionSchedulesRequestDTO.ScheduleEndTime != null && (blockAttractionSchedulesRequestDTO.ScheduleEndTime == DateTime.MinValue || blockAttractionSchedulesRequestDTO.ScheduleEndTime == DateTime.MaxValue))
            {
                string message = Languages.MessageContainerList.GetMessage(executionContext, 4809) + " - " + Languages.MessageContainerList.GetMessage(executionContext, SCHEDULE_END_TIME);
                ValidationError validationError = new ValidationError(BLOCK_ATTRACTION_SCHEDULE, SCHEDULE_END_TIME, message, -1, -1);
                validationErrorList.Add(validationError);
            }
            // The start must be strictly before the end, so a window of 10:00 to 10:00 is rejected
            // with message 4887, as is 11:00 to 10:00.
            if (blockAttractionSchedulesRequestDTO.ScheduleStartTime != null && blockAttractionSchedulesRequestDTO.ScheduleEndTime != null && blockAttractionSchedulesRequestDTO.ScheduleStartTime >= blockAttractionSchedulesRequestDTO.ScheduleEndTime)
            {
                string message = Languages.MessageContainerList.GetMessage(executionContext, 4887);
                ValidationError validationError = new ValidationError(BLOCK_ATTRACTION_SCHEDULE, SCHEDULE_DATES, message, -1, -1);
                validationErrorList.Add(validationError);
            }
            // A window needs both bounds: giving only a start or only an end adds message 5565,
            // which names both fields. Giving neither means no window, and the whole schedule is
            // used.
            if (blockAttractionSchedulesRequestDTO.ScheduleStartTime != null || blockAttractionSchedulesRequestDTO.ScheduleEndTime != null)
            {
                if (blockAttractionSchedulesRequestDTO.ScheduleStartTime == null || blockAttractionSchedulesRequestDTO.ScheduleEndTime == null)
                {
                    string message = Languages.MessageContainerList.GetMessage(executionContext, 5565, Languages.MessageContainerList.GetMessage(executionContext, SCHEDULE_START_TIME), Languages.MessageContainerList.GetMessage(executionContext, SCHEDULE_END_TIME));
                    ValidationError validationError = new ValidationError(BLOCK_ATTRACTION_SCHEDULE, SCHEDULE_DATES, message, -1, -1);
                    validationErrorList.Add(validationError);
                }
            }
            // The same two-step reason check as the day request: -1 is rejected outright, and then
            // the id must also be found in the block reason lookup.
            if (blockAttractionSchedulesRequestDTO.BlockReasonId == -1)
            {
                string message = Languages.MessageContainerList.GetMessage(executionContext, 5563, Languages.MessageContainerList.GetMessage(executionContext, BLOCK_ATTRACTION_SCHEDULE));
                ValidationError validationError = new ValidationError(BLOCK_ATTRACTION_SCHEDULE, BUSINESS_DAY, message, -1, -1);
                validationErrorList.Add(validationError);
            }
            List<ValidationError> blockReasonValidationErrors = ValidateBlockReason(blockAttractionSchedulesRequestDTO.BlockReasonId);
            if (blockReasonValidationErrors != null && blockReasonValidationErrors.Any())
            {
                validationErrorList.AddRange(blockReasonValidationErrors);
            }
            // The same approval rule as block day, tied to the BLOCKATTRACTIONSCHEDULE task type.
            // The error is recorded under the Block Attraction entity name, not Block Attraction
            // Schedule.
            TaskTypesContainerDTO taskTypesContainerDTO = GetTaskTypeContainerDTO(BLOCKATTRACTIONSCHEDULE);
            if (taskTypesContainerDTO != null && taskTypesContainerDTO.RequiresManagerApproval == "Y")
            {
                if (blockAttractionSchedulesRequestDTO.ApprovalDTO == null || blockAttractionSchedulesRequestDTO.ApprovalDTO.ApproverId <= -1)
                {
                    string message = Languages.MessageContainerList.GetMessage(executionContext, 268);
                    ValidationError validationError = new ValidationError(BLOCK_ATTRACTION, APPROVALDTO, message, -1, -1);
                    validationErrorList.Add(validationError);
                }
            }
            log.LogMethodExit(validationErrorList);
            return validationErrorList;
        }
        /// <summary>
        /// Runs the same presence, business-day and window checks as the block-schedules validator,
        /// but with no reason or approval checks, since unblocking needs neither.
        /// </summary>
        private List<ValidationError> ValidateUnblockAttractionSchedulesRequestDTO(UnblockAttractionSchedulesRequestDTO unblockAttractionSchedulesRequestDTO)
        {
            log.LogMethodEntry(unblockAttractionSchedulesRequestDTO);
            List<ValidationError> validationErrorList = new List<ValidationError>();
            if (unblockAttractionSchedulesRequestDTO == null)
            {
                string message = "UnblockAttractionSchedulesRequestDTO: " + Languages.MessageContainerList.GetMessage(executionContext, 1930);
                ValidationError validationError = new ValidationError(UN_BLOCK_ATTRACTION_SCHEDULE, "DTO", message, -1, -1);
                validationErrorList.Add(validationError);
                log.LogMethodExit(validationErrorList);
                return validationErrorList;
            }
            if (unblockAttractionSchedulesRequestDTO != null && (unblockAttractionSchedulesRequestDTO.BusinessDay == DateTime.MinValue || unblockAttractionSchedulesRequestDTO.BusinessDay == DateTime.MaxValue))
            {
                string message = Languages.MessageContainerList.GetMessage(executionContext, 4809) + " - " + Languages.MessageContainerList.GetMessage(executionContext, BUSINESS_DAY);
                ValidationError validationError = new ValidationError(UN_BLOCK_ATTRACTION_SCHEDULE, BUSINESS_DAY, message, -1, -1);
                validationErrorList.Add(validationError);
            }
            if (unblockAttractionSchedulesRequestDTO != null && unblockAttractionSchedulesRequestDTO.BusinessDay < ServerDateTime.Now.Date.AddDays(-1))
            {
                string message = Languages.MessageContainerList.GetMessage(executionContext, 5561, Languages.MessageContainerList.GetMessage(executionContext, BLOCK_DAY), unblockAttractionSchedulesRequestDTO.BusinessDay);
                ValidationError validationError = new ValidationError(UN_BLOCK_ATTRACTION_SCHEDULE, BUSINESS_DAY, message, -1, -1);
                validationErrorList.Add(validationError);
            }
            if (unblockAttractionSchedulesRequestDTO.ScheduleStartTime != null && (unblockAttractionSchedulesRequestDTO.ScheduleStartTime == DateTime.MinValue || unblockAttractionSchedulesRequestDTO.ScheduleStartTime == DateTime.MaxValue))
            {
                string message = Languages.MessageContainerList.GetMessage(executionContext, 4809) + " - " + Languages.MessageContainerList.GetMessage(executionContext, SCHEDULE_START_TIME);
                ValidationError validationError = new ValidationError(UN_BLOCK_ATTRACTION_SCHEDULE, SCHEDULE_START_TIME, message, -1, -1);
                validationErrorList.Add(validationError);
            }
            if (unblockAttractionSchedulesRequestDTO.ScheduleEndTime != null && (unblockAttractionSchedulesRequestDTO.ScheduleEndTime == DateTime.MinValue || unblockAttractionSchedulesRequestDTO.ScheduleEndTime == DateTime.MaxValue))
            {
                string message = Languages.MessageContainerList.GetMessage(executionContext, 4809) + " - " + Languages.MessageContainerList.GetMessage(executionContext, SCHEDULE_END_TIME);
                ValidationError validationError = new ValidationError(UN_BLOCK_ATTRACTION_SCHEDULE, SCHEDULE_END_TIME, message, -1, -1);
                validationErrorList.Add(validationError);
            }
            if (unblockAttractionSchedulesRequestDTO.ScheduleStartTime != null && unblockAttractionSchedulesRequestDTO.ScheduleEndTime != null && unblockAttractionSchedulesRequestDTO.ScheduleStartTime >= unblockAttractionSchedulesRequestDTO.ScheduleEndTime)
            {
                string message = Languages.MessageContainerList.GetMessage(executionContext, 4887);
                ValidationError validationError = new ValidationError(UN_BLOCK_ATTRACTION_SCHEDULE, SCHEDULE_DATES, message, -1, -1);
                validationErrorList.Add(validationError);
            }
            if (unblockAttractionSchedulesRequestDTO.ScheduleStartTime != null || unblockAttractionSchedulesRequestDTO.ScheduleEndTime != null)
            {
                if (unblockAttractionSchedulesRequestDTO.ScheduleStartTime == null || unblockAttractionSchedulesRequestDTO.ScheduleEndTime == null)
                {
                    string message = Languages.MessageContainerList.GetMessage(executionContext, 5565, Languages.MessageContainerList.GetMessage(executionContext, SCHEDULE_START_TIME), Languages.MessageContainerList.GetMessage(executionContext, SCHEDULE_END_TIME));
                    ValidationError validationError = new ValidationError(UN_BLOCK_ATTRACTION_SCHEDULE, SCHEDULE_DATES, message, -1, -1);
                    validationErrorList.Add(validationError);
                }
            }
            log.LogMethodExit(validationErrorList);
            return validationErrorList;
        }

        /// <summary>
        /// Runs the view query for the business day with no end date, schedule id -1, the given
        /// facility id and paging from 0 for at most 10000 rows. The two flags after the schedule
        /// id are false then true when blocking, and true then false when unblocking.
        /// </summary>
        private List<FacilityMapAttractionScheduleViewDTO> GetSchedulesForTheDay(DateTime businessDate, int facilityId, bool isBlockAction, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(businessDate, businessDate, facilityId, isBlockAction, sqlTrx);
            FacilityMapAttractionScheduleViewBL facilityMapAttractionScheduleViewBL = new FacilityMapAttractionScheduleViewBL(executionContext, sqlTrx);
            int scheduleId = -1;
            bool statusOpen = isBlockAction ? false : true;
            bool statusBlocked = isBlockAction ? true : false;
            List<FacilityMapAttractionScheduleViewDTO> facilityMapAttractionScheduleViewDTOList = facilityMapAttractionScheduleViewBL.GetFacilityMapAttractionScheduleViewDTOList(businessDate, null, facilityId, scheduleId, statusOpen, statusBlocked, 0, 10000);
            // A null or empty result throws message 5158, so every caller gets a non-empty list
            // and never has to handle an empty day itself.
            if (facilityMapAttractionScheduleViewDTOList == null || !facilityMapAttractionScheduleViewDTOList.Any())
            {
                string message = Languages.MessageContainerList.GetMessage(executionContext, 5158);
                ValidationException validationException = new ValidationException(message);
                log.Error("facilityMapAttractionScheduleViewDTOList == nul", validationException);
                throw validationException;
            }
            log.LogMethodExit(facilityMapAttractionScheduleViewDTOList);
            return facilityMapAttractionScheduleViewDTOList;
        }
        /// <summary>
        /// Turns the day request into plain values for PerformBlockSchedule. The approver id is -1
        /// when there is no ApprovalDTO; the validator has already required one when approval is
        /// needed.
        /// </summary>
        private void BlockOpenSchedules(BlockAttractionDayRequestDTO blockAttractionDayRequestDTO, List<FacilityMapAttractionScheduleViewDTO> facilityMapAttractionScheduleViewDTOList, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(blockAttractionDayRequestDTO, facilityMapAttractionScheduleViewDTOList, sqlTrx);
            int approverId = (blockAttractionDayRequestDTO.ApprovalDTO != null) ? blockAttractionDayRequestDTO.ApprovalDTO.ApproverId : -1;
            PerformBlockSchedule(facilityMapAttractionScheduleViewDTOList, blockAttractionDayRequestDTO.BlockReasonId, blockAttractionDayRequestDTO.BlockRemarks, approverId, sqlTrx);
            log.LogMethodExit();
        }

        /// <summary>
        /// The schedules-request twin of BlockOpenSchedules. It takes the reason, remarks and
        /// approver from the schedules request and passes along the rows already filtered by
        /// schedule id and window.
        /// </summary>
        private void BlockOpenSchedulesForFacility(BlockAttractionSchedulesRequestDTO blockAttractionSchedulesRequestDTO, List<FacilityMapAttractionScheduleViewDTO> facilityMapAttractionScheduleViewDTOList, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(blockAttractionSchedulesRequestDTO, facilityMapAttractionScheduleViewDTOList, sqlTrx);
            int approverId = (blockAttractionSchedulesRequestDTO.ApprovalDTO != null) ? blockAttractionSchedulesRequestDTO.ApprovalDTO.ApproverId : -1;
            PerformBlockSchedule(facilityMapAttractionScheduleViewDTOList, blockAttractionSchedulesRequestDTO.BlockReasonId, blockAttractionSchedulesRequestDTO.BlockRemarks, approverId, sqlTrx);
            log.LogMethodExit();
        }
        /// <summary>
        /// Blocks the given view rows in two passes. Rows that already have a day attraction
        /// schedule id are fetched and written back as BLOCKED, and rows with id -1 get a new
        /// BLOCKED record inserted. The insert pass runs even when the update pass had nothing to
        /// do.
        /// </summary>
        private void PerformBlockSchedule(List<FacilityMapAttractionScheduleViewDTO> facilityMapAttractionScheduleViewDTOList, int blockReasonId, string blockRemarks, int approverId, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry("facilityMapAttractionScheduleViewDTOList", blockReasonId, blockRemarks, approverId, sqlTrx);
            bool blockAction = true;
            // Throws unless at least one row is OPEN, so a list that is all BLOCKED, or empty
            // after window filtering, stops here before any write.
            ValidateScheduleList(facilityMapAttractionScheduleViewDTOList, blockAction);
            if (facilityMapAttractionScheduleViewDTOList != null && facilityMapAttractionScheduleViewDTOList.Any())
            {
                List<FacilityMapAttractionScheduleViewDTO> existingAttractionSchedules =
                    facilityMapAttractionScheduleViewDTOList.Where(fams => fams.DayAttractionScheduleId != -1).ToList();
                List<int> dayAttractionScheduleIdList =
                    existingAttractionSchedules != null && existingAttractionSchedules.Any() ? existingAttractionSchedules.Where(fams => fams.DayAttractionScheduleId != -1)
                                                                                            .Select(fmas => fmas.DayAttractionScheduleId).ToList() : new List<int>();
                if (dayAttractionScheduleIdList != null && dayAttractionScheduleIdList.Any())
                {
                    // Duplicate ids are removed so each existing record is fetched and updated
                    // once, even when it appears on several view rows.
                    dayAttractionScheduleIdList = dayAttractionScheduleIdList.Distinct().ToList();
                }
                DayAttractionScheduleDataHandler dayAttractionScheduleListDataHandler = new DayAttractionScheduleDataHandler(sqlTrx);
                if (dayAttractionScheduleIdList != null && dayAttractionScheduleIdList.Any())
                {
                    List<DayAttractionScheduleDTO> dayAttractionScheduleDTOList = dayAttractionScheduleListDataHandler.GetDayAttractionScheduleDTOList(dayAttractionScheduleIdList);
                    if (dayAttractionScheduleDTOList != null && dayAttractionScheduleDTOList.Any())
                    {
                        foreach (DayAttractionScheduleDTO dto in dayAttractionScheduleDTOList)
                        {
                            // Every fetched record is written back with status BLOCKED, including
                            // those already BLOCKED. Only the status is changed on existing
                            // records; their reason, remarks and approver stay as stored.
                            if (dto.ScheduleStatus != FacilityMapAttractionScheduleViewDTO.AttractionScheduleStatus.BLOCKED.ToString())
                            {
                                dto.ScheduleStatus = FacilityMapAttractionScheduleViewDTO.AttractionScheduleStatus.BLOCKED.ToString();
                            }
                            dayAttractionScheduleListDataHandler.UpdateDayAttractionSchedule(dto, executionContext.UserId, executionContext.SiteId);
                        }
                    }
                }
                // Rows with no day attraction schedule id have no stored record yet, so a new one
                // is built for each distinct slot.
                List<FacilityMapAttractionScheduleViewDTO> newAttractionSchedules = facilityMapAttractionScheduleViewDTOList.Where(fams => fams.DayAttractionScheduleId == -1).ToList();
                if (newAttractionSchedules != null && newAttractionSchedules.Any())
                {
                    //group new attraction schedule and insert
                    List<DayAttractionScheduleDTO> dayAttractionScheduleDTOList = new List<DayAttractionScheduleDTO>();
                    foreach (FacilityMapAttractionScheduleViewDTO facilityMapAttractionScheduleViewDTO in newAttractionSchedules)
                    {
                        // A new record is skipped when one already built matches on facility map,
                        // schedule id and name, date, start and end date-times, and start and end
                        // times. For example, two view rows for map 7, schedule 3, 10:00–11:00
                        // give one insert, while a row for 11:00–12:00 gives another.
                        if (dayAttractionScheduleDTOList.Exists(das => das.FacilityMapId == facilityMapAttractionScheduleViewDTO.FacilityMapId &&
                                                                        das.AttractionScheduleId == facilityMapAttractionScheduleViewDTO.ScheduleId &&
                                                                        das.AttractionScheduleName == facilityMapAttractionScheduleViewDTO.ScheduleName &&
                                                                        das.ScheduleDate == facilityMapAttractionScheduleViewDTO.ScheduleDateFrom.Date &&
                                                                        das.ScheduleDateTime == facilityMapAttractionScheduleViewDTO.ScheduleDateFrom &&
                                                                        das.ScheduleToDateTime == facilityMapAttractionScheduleViewDTO.ScheduleDateTo &&
                                                                        das.ScheduleFromTime == facilityMapAttractionScheduleViewDTO.ScheduleTimeFrom &&
                                                                        das.ScheduleToTime == facilityMapAttractionScheduleViewDTO.ScheduleTimeTo) == false)
                        {
                            // The reason description and the approver login are looked up again
                            // for each new record, inside the loop; an approver id of -1 or below
                            // gives an empty login.
                            string blockReasonRemarks = GetBlockReason(blockReasonId);
                            string approverLoginId = (approverId > -1) ? User.UserContainerList.GetUserContainerDTO(executionContext.SiteId, approverId).LoginId : string.Empty;
                            // New records use id -1, the row's start date as the schedule date and
                            // its start as the date-time, status BLOCKED and source WALK_IN, and
                            // carry the request's remarks, the reason description and the approver
                            // login.
                            DayAttractionScheduleDTO dayAttractionScheduleDTO = new DayAttractionScheduleDTO(-1, facilityMapAttractionScheduleViewDTO.ScheduleId, facilityMapAttractionScheduleViewDTO.FacilityMapId, facilityMapAttractionScheduleViewDTO.ScheduleDateFrom.Date, facilityMapAttractionScheduleViewDTO.ScheduleDateFrom, 
                                                                                            FacilityMapAttractionScheduleViewDTO.AttractionScheduleStatus.BLOCKED.ToString(), null, true,
                                        "WALK_IN", true, DateTime.MinValue, null, facilityMapAttractionScheduleViewDTO.ScheduleName, facilityMapAttractionScheduleViewDTO.ScheduleDateTo, -1, null, 
                                        facilityMapAttractionScheduleViewDTO.ScheduleTimeFrom, facilityMapAttractionScheduleViewDTO.ScheduleTimeTo,
                                                                                           blockRemarks, blockReasonRemarks, approverLoginId);
                            dayAttractionScheduleDTOList.Add(dayAttractionScheduleDTO);
                        }
                    }
                    if (dayAttractionScheduleDTOList != null && dayAttractionScheduleDTOList.Any())
                    {
                        foreach (DayAttractionScheduleDTO dto in dayAttractionScheduleDTOList)
                        {
                            // Each record is inserted separately through the same handler and
                            // transaction as the updates, stamped with the context's user and site
                            // ids.
                            dayAttractionScheduleListDataHandler.InsertDayAttractionSchedule(dto, executionContext.UserId, executionContext.SiteId);
                        }
                    }
                }
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Requires at least one row in the status the action will change: an OPEN row when
        /// blocking, a BLOCKED row when unblocking. Otherwise message 5562 is thrown with the
        /// status the rows already have. An empty list always throws. A mixed list passes, and
        /// every row in it goes on to the next step.
        /// </summary>
        private void ValidateScheduleList(List<FacilityMapAttractionScheduleViewDTO> facilityMapAttractionScheduleViewDTOList, bool blockAction)
        {
            log.LogMethodEntry(facilityMapAttractionScheduleViewDTOList);
            if (blockAction)
            {
                if (!facilityMapAttractionScheduleViewDTOList.Exists(fmrs => fmrs.ScheduleStatus == FacilityMapAttractionScheduleViewDTO.AttractionScheduleStatus.OPEN.ToString()))
                {
                    string message = Languages.MessageContainerList.GetMessage(executionContext, 5562, FacilityMapAttractionScheduleViewDTO.AttractionScheduleStatus.BLOCKED.ToString());
                    ValidationException validationException = new ValidationException(message);
                    log.Error("All Scheudles are blocked", validationException);
                    throw validationException;
                }
            }
            else
            {
                if (!facilityMapAttractionScheduleViewDTOList.Exists(fmrs => fmrs.ScheduleStatus == FacilityMapAttractionScheduleViewDTO.AttractionScheduleStatus.BLOCKED.ToString()))
                {
                    string message = Languages.MessageContainerList.GetMessage(executionContext, 5562, FacilityMapAttractionScheduleViewDTO.AttractionScheduleStatus.OPEN.ToString());
                    ValidationException validationException = new ValidationException(message);
                    log.Error("All Scheudles are blocked", validationException);
                    throw validationException;
                }
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Picks the BLOCKED rows, keeps the ids of those that have a stored record (not -1),
        /// removes duplicate ids and hands them to UpdateStatusAsOpen. The businessDay argument is
        /// only logged.
        /// </summary>
        private void OpenBlockedSchedule(DateTime businessDay, List<FacilityMapAttractionScheduleViewDTO> facilityMapAttractionScheduleViewDTOList, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(businessDay, facilityMapAttractionScheduleViewDTOList, sqlTrx);
            bool blockAction = false;
            ValidateScheduleList(facilityMapAttractionScheduleViewDTOList, blockAction);
            if (facilityMapAttractionScheduleViewDTOList != null && facilityMapAttractionScheduleViewDTOList.Any())
            {
                List<FacilityMapAttractionScheduleViewDTO> existingAttractionSchedules =
                    facilityMapAttractionScheduleViewDTOList.Where(sv => sv.ScheduleStatus == FacilityMapAttractionScheduleViewDTO.AttractionScheduleStatus.BLOCKED.ToString()).ToList();
                // Distinct on the view DTOs works by the type's equality, so the id-level Distinct
                // below is what ensures each record is updated once.
                existingAttractionSchedules = existingAttractionSchedules.Distinct().ToList();
                if (existingAttractionSchedules != null && existingAttractionSchedules.Any())
                {
                    List<int> dayAttractionScheduleIdList =
                        existingAttractionSchedules != null && existingAttractionSchedules.Any() ? existingAttractionSchedules.Where(fams => fams.DayAttractionScheduleId != -1)
                                                                                                .Select(fmas => fmas.DayAttractionScheduleId).ToList() : new List<int>();
                    if (dayAttractionScheduleIdList != null && dayAttractionScheduleIdList.Any())
                    {
                        dayAttractionScheduleIdList = dayAttractionScheduleIdList.Distinct().ToList();
                    }
                    UpdateStatusAsOpen(dayAttractionScheduleIdList, sqlTrx);
                }
            }


            log.LogMethodExit();
        }

        /// <summary>
        /// With a start time, keeps the BLOCKED rows lying wholly inside the window, using the same
        /// test as the block path; without one, keeps every BLOCKED row. The selected ids are
        /// de-duplicated and passed to UpdateStatusAsOpen, and an empty selection leads to no
        /// update.
        /// </summary>
        private void OpenBlockedFacilitySchedule(UnblockAttractionSchedulesRequestDTO unblockAttractionSchedulesRequestDTO, List<FacilityMapAttractionScheduleViewDTO> facilityMapAttractionScheduleViewDTOList, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(unblockAttractionSchedulesRequestDTO, facilityMapAttractionScheduleViewDTOList, sqlTrx);
            bool blockAction = false;
            ValidateScheduleList(facilityMapAttractionScheduleViewDTOList, blockAction);
            List<int> dayAttractionScheduleIdList = new List<int>();
            // The validator has already made sure both bounds are present whenever the start time
            // is, so testing the start alone is enough to choose the windowed branch.
            if (unblockAttractionSchedulesRequestDTO.ScheduleStartTime != null)
            {
                List<FacilityMapAttractionScheduleViewDTO> existingAttractionSchedules =
                facilityMapAttractionScheduleViewDTOList.Where(sv => sv.ScheduleStatus == FacilityMapAttractionScheduleViewDTO.AttractionScheduleStatus.BLOCKED.ToString() &&
                                                                                                                   sv.ScheduleDateFrom >= unblockAttractionSchedulesRequestDTO.ScheduleStartTime &&
                                                                                                                   sv.ScheduleDateFrom < unblockAttractionSchedulesRequestDTO.ScheduleEndTime &&
                                                                                                                   sv.ScheduleDateTo > unblockAttractionSchedulesRequestDTO.ScheduleStartTime &&
                                                                                                                   sv.ScheduleDateTo <= unblockAttractionSchedulesRequestDTO.ScheduleEndTime).ToList();
                if (existingAttractionSchedules != null && existingAttractionSchedules.Any())
                {
                    dayAttractionScheduleIdList = existingAttractionSchedules.Select(sv => sv.DayAttractionScheduleId).ToList();
                }
            }
            else
            {
                List<FacilityMapAttractionScheduleViewDTO> existingAttractionSchedules =
                facilityMapAttractionScheduleViewDTOList.Where(sv => sv.ScheduleStatus == FacilityMapAttractionScheduleViewDTO.AttractionScheduleStatus.BLOCKED.ToString()).ToList();
                if (existingAttractionSchedules != null && existingAttractionSchedules.Any())
                {
                    dayAttractionScheduleIdList = existingAttractionSchedules.Select(sv => sv.DayAttractionScheduleId).ToList();
                }
            }
            dayAttractionScheduleIdList = dayAttractionScheduleIdList.Distinct().ToList();
            UpdateStatusAsOpen(dayAttractionScheduleIdList, sqlTrx);
            log.LogMethodExit();
        }
        /// <summary>
        /// Fetches the records by id and writes each one back. Records whose status is BLOCKED are
        /// marked inactive by setting IsActive to false instead of being given a new status, and
        /// any other record is written back unchanged. A null or empty id list does nothing.
        /// </summary>
        private void UpdateStatusAsOpen(List<int> dayAttractionScheduleIdList, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(dayAttractionScheduleIdList, sqlTrx);
            DayAttractionScheduleDataHandler dayAttractionScheduleListDataHandler = new DayAttractionScheduleDataHandler(sqlTrx);
            if (dayAttractionScheduleIdList != null && dayAttractionScheduleIdList.Any())
            {
                List<DayAttractionScheduleDTO> dayAttractionScheduleDTOList = dayAttractionScheduleListDataHandler.GetDayAttractionScheduleDTOList(dayAttractionScheduleIdList);
                if (dayAttractionScheduleDTOList != null && dayAttractionScheduleDTOList.Any())
                {
                    foreach (DayAttractionScheduleDTO dto in dayAttractionScheduleDTOList)
                    {
                        if (dto.ScheduleStatus == FacilityMapAttractionScheduleViewDTO.AttractionScheduleStatus.BLOCKED.ToString())
                        {
                            dto.IsActive = false;
                        }
                        dayAttractionScheduleListDataHandler.UpdateDayAttractionSchedule(dto, executionContext.UserId, executionContext.SiteId);
                    }
                }
            }
            log.LogMethodExit();
        }
    }
}
