/*
 * Blocks and unblocks reservation schedule slots for one business day, either across the whole
 * site, for one facility, or for one schedule of a facility within an optional time window. Each
 * public operation first runs a validator that gathers ValidationError entries and throws them
 * together, then loads the day's slots through GetSchedulesForTheDay. A block inserts one BLOCKED
 * transaction reservation schedule row per OPEN slot; an unblock passes distinct schedule and
 * facility map ids to the data handler's UnblockDay. The executionContext set in the constructor
 * supplies site, user and localized messages to every step, and each data handler created here
 * gets the caller's SqlTransaction, so the writes of one call share that transaction.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Meldavel.Core.GenericUtilities;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Languages;
using Meldavel.Fennetix.logging;
using Meldavel.Fennetix.User;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// TransactionReservationScheduleListBL class
    /// </summary>
    public class TransactionReservationScheduleListBL
    {
        /// <summary>
        /// Set once in the constructor and read everywhere: SiteId scopes lookups, task types,
        /// users and inserted rows, UserId is recorded on inserts and unblocks, and it is passed to
        /// every MessageContainerList lookup.
        /// </summary>
        private readonly Meldavel.Core.Utilities.ExecutionContext executionContext;
        /// <summary>
        /// Static, so all instances share one logger created from the declaring type.
        /// </summary>
        private static readonly Logger log = new Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Category text passed as the first argument of every ValidationError from the day-block
        /// validator and from ValidateBlockReason, so errors can be grouped by request kind.
        /// </summary>
        private const string BLOCK_RESERVATION = "Block Reservation";
        /// <summary>
        /// Category for errors from the schedule-block validator; it is also used as a message
        /// lookup key when the block reason is missing.
        /// </summary>
        private const string BLOCK_RESERVATION_SCHEDULE = "Block Reservation Schedule";
        /// <summary>
        /// Category for errors from the day-unblock validator.
        /// </summary>
        private const string UN_BLOCK_RESERVATION = "Unblock Reservation";
        /// <summary>
        /// Category for errors from the schedule-unblock validator.
        /// </summary>
        private const string UN_BLOCK_RESERVATION_SCHEDULE = "Unblock Reservation Schedule";
        /// <summary>
        /// Used both as the field name on business-day errors and as a key for MessageContainerList
        /// to get the localized field label.
        /// </summary>
        private const string BUSINESS_DAY = "Business Day";
        /// <summary>
        /// Title of the exception thrown by BlockDay; also a message key inserted into the
        /// past-date and missing-reason messages. The unblock validators insert this same label
        /// into their past-date messages.
        /// </summary>
        private const string BLOCK_DAY = "Block Day";
        /// <summary>
        /// Title of the ValidationException thrown by UnblockDay when its request fails validation.
        /// </summary>
        private const string UN_BLOCK_DAY = "Unblock Day";
        /// <summary>
        /// Title of the ValidationException thrown by BlockDayForFacility.
        /// </summary>
        private const string BLOCK_DAY_FOR_FACILITY = "Block Day For A Facility";
        /// <summary>
        /// Title of the ValidationException thrown by UnblockForFacility.
        /// </summary>
        private const string UN_BLOCK_DAY_FOR_FACILITY = "Unblock Day For A Facility";
        /// <summary>
        /// Title of the ValidationException thrown by BlockSchedulesForFacility.
        /// </summary>
        private const string BLOCK_SCHEDULE_FOR_FACILITY = "Block Schedule For A Facility";
        /// <summary>
        /// Title of the ValidationException thrown by UnblockSchedulesForFacility.
        /// </summary>
        private const string UN_BLOCK_SCHEDULE_FOR_FACILITY = "Unblock Schedule For A Facility";
        /// <summary>
        /// Field name and message key for errors about the requested window start in the schedule
        /// validators.
        /// </summary>
        private const string SCHEDULE_START_TIME = "Schedule Start Time";
        /// <summary>
        /// Field name and message key for errors about the requested window end in the schedule
        /// validators.
        /// </summary>
        private const string SCHEDULE_END_TIME = "Schedule End Time";
        /// <summary>
        /// Field name for errors about how start and end relate to each other, such as order or one
        /// being given without the other.
        /// </summary>
        private const string SCHEDULE_DATES = "Schedule Dates";
        /// <summary>
        /// Lookup name whose values list the allowed block reasons. ValidateBlockReason checks ids
        /// against it and GetBlockReason reads the description stored on inserted rows.
        /// </summary>
        private const string RESERVATIONS_BLOCK_REASONS = "RESERVATIONS_BLOCK_REASONS";
        /// <summary>
        /// Paired with BLOCKRESERVATIONCATEGORY to find the task type whose RequiresManagerApproval
        /// flag decides whether block requests must carry an ApprovalDTO.
        /// </summary>
        private const string BLOCKRESERVATIONTASKTYPE = "BLOCK";
        /// <summary>
        /// Category half of the task-type key. Both values must match for the approval rule to
        /// apply.
        /// </summary>
        private const string BLOCKRESERVATIONCATEGORY = "RESERVATIONCALENDARFUNCTIONS";
        /// <summary>
        /// Field name attached to the error raised when approval is required but missing.
        /// </summary>
        private const string APPROVALDTO = "ApprovalDTO";

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="executionContext"></param>
        public TransactionReservationScheduleListBL(Meldavel.Core.Utilities.ExecutionContext executionContext)
        {
            // Only stores the context; no lookups or database work happen until a method is
            // called.
            log.LogMethodEntry(executionContext);
            this.executionContext = executionContext;
            log.LogMethodExit();
        }

        /// <summary>
        /// Gets the TransactionReservationScheduleDTOList
        /// </summary>
        /// <param name="searchParameters">searchParameters</param>
        /// <param name="sqlTransaction">sqlTransaction</param>
        /// <returns>Returns list of transactionReservationScheduleDTO</returns>
        public List<TransactionReservationScheduleDTO> GetTransactionReservationScheduleDTOList(List<KeyValuePair<TransactionReservationScheduleDTO.SearchByParameters, string>> searchParameters,
                                                                                                SqlTransaction sqlTransaction = null)
        {
            // Passes the key/value filters straight through to the data handler and returns its
            // list unchanged. The optional transaction is handed to the handler as given.
            log.LogMethodEntry(searchParameters, sqlTransaction);
            TransactionReservationScheduleDatahandler transactionReservationSchedulerDatahandler = new TransactionReservationScheduleDatahandler(sqlTransaction);
            List<TransactionReservationScheduleDTO> transactionReservationScheduleDTOList = transactionReservationSchedulerDatahandler.GetTransactionReservationScheduleDTOList(searchParameters);
            log.LogMethodExit(transactionReservationScheduleDTOList);
            return transactionReservationScheduleDTOList;
        }

        /// <summary>
        /// BlockDay
        /// </summary>
        /// <param name="blockReservationDayRequestDTO"></param>
        /// <param name="sqlTrx"></param>
        public void BlockDay(BlockReservationDayRequestDTO blockReservationDayRequestDTO, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(blockReservationDayRequestDTO, sqlTrx);

            // Every rule is checked before anything is thrown, so the caller gets all problems
            // with the request in one ValidationException.
            List<ValidationError> validationErrors = ValidateBlockReservationRequestDTO(blockReservationDayRequestDTO);
            if (validationErrors != null && validationErrors.Any())
            {
                throw new ValidationException(BLOCK_DAY, validationErrors);
            }

            // Passes -1 where BlockDayForFacility passes the caller's facility id, so the schedule
            // lookup is not tied to a single facility.
            int facilityId = -1;
            // With true, GetSchedulesForTheDay asks for day schedules only, and BlockOpenSchedules
            // later requires at least one OPEN slot.
            bool blockAction = true;
            // Throws if the lookup returns no slots, so BlockOpenSchedules always gets a non-empty
            // list.
            List<FacilityMapReservationScheduleViewDTO> facilityMapReservationScheduleViewDTOList = GetSchedulesForTheDay(blockReservationDayRequestDTO.BusinessDay, facilityId, blockAction, sqlTrx);
            // Inserts a BLOCKED row for each OPEN slot; slots with any other status are left
            // alone.
            BlockOpenSchedules(blockReservationDayRequestDTO, facilityMapReservationScheduleViewDTOList, sqlTrx);

            log.LogMethodExit();
        }

        /// <summary>
        /// UnblockDay
        /// </summary>
        /// <param name="unblockReservationDayRequestDTO"></param>
        /// <param name="sqlTrx"></param>
        public void UnblockDay(UnblockReservationDayRequestDTO unblockReservationDayRequestDTO, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(unblockReservationDayRequestDTO, sqlTrx);

            // Unblock validation checks only the DTO and its business day. No block reason or
            // approval is needed to unblock.
            List<ValidationError> validationErrors = ValidateUnblockReservationRequestDTO(unblockReservationDayRequestDTO);
            if (validationErrors != null && validationErrors.Any())
            {
                throw new ValidationException(UN_BLOCK_DAY, validationErrors);
            }

            int facilityId = -1;
            // With false, GetSchedulesForTheDay does not restrict itself to day schedules, and
            // ExpireBlockedSchedules requires at least one BLOCKED slot.
            bool blockAction = false;
            List<FacilityMapReservationScheduleViewDTO> facilityMapReservationScheduleViewDTOList = GetSchedulesForTheDay(unblockReservationDayRequestDTO.BusinessDay, facilityId, blockAction, sqlTrx);
            // The business day is passed again because ExpireBlockedSchedules builds the unblock
            // time range from the site's business-date bounds for that day.
            ExpireBlockedSchedules(unblockReservationDayRequestDTO.BusinessDay, facilityMapReservationScheduleViewDTOList, sqlTrx);

            log.LogMethodExit();
        }

        /// <summary>
        /// BlockDayForFacility
        /// </summary>
        /// <param name="facilityId"></param>
        /// <param name="blockReservationDayRequestDTO"></param>
        /// <param name="sqlTrx"></param>
        public void BlockDayForFacility(int facilityId, BlockReservationDayRequestDTO blockReservationDayRequestDTO, SqlTransaction sqlTrx)
        {
            // Same flow as BlockDay, but the schedule lookup is narrowed to the given facility id.
            log.LogMethodEntry(facilityId, blockReservationDayRequestDTO, sqlTrx);

            List<ValidationError> validationErrors = ValidateBlockReservationRequestDTO(blockReservationDayRequestDTO);
            if (validationErrors != null && validationErrors.Any())
            {
                throw new ValidationException(BLOCK_DAY_FOR_FACILITY, validationErrors);
            }
            
            // Selects the day-schedules-only lookup and the OPEN-slot requirement, as in BlockDay.
            bool blockAction = true;
            List<FacilityMapReservationScheduleViewDTO> facilityMapReservationScheduleViewDTOList = GetSchedulesForTheDay(blockReservationDayRequestDTO.BusinessDay, facilityId, blockAction, sqlTrx); ;
            // Each OPEN slot of this facility's day gets its own BLOCKED row sized to its free
            // units.
            BlockOpenSchedules(blockReservationDayRequestDTO, facilityMapReservationScheduleViewDTOList, sqlTrx);

            log.LogMethodExit();
        }

        /// <summary>
        /// UnblockForFacility
        /// </summary>
        /// <param name="facilityId"></param>
        /// <param name="unBlockReservationDayRequestDTO"></param>
        /// <param name="sqlTrx"></param>
        public void UnblockForFacility(int facilityId, UnblockReservationDayRequestDTO unBlockReservationDayRequestDTO, SqlTransaction sqlTrx)
        {
            // Same flow as UnblockDay, limited to the given facility id.
            log.LogMethodEntry(facilityId, unBlockReservationDayRequestDTO, sqlTrx);

            List<ValidationError> validationErrors = ValidateUnblockReservationRequestDTO(unBlockReservationDayRequestDTO);
            if (validationErrors != null && validationErrors.Any())
            {
                throw new ValidationException(UN_BLOCK_DAY_FOR_FACILITY, validationErrors);
            }

            // Selects the wider lookup and the BLOCKED-slot requirement used for unblocking.
            bool blockAction = false;
            List<FacilityMapReservationScheduleViewDTO> facilityMapReservationScheduleViewDTOList = GetSchedulesForTheDay(unBlockReservationDayRequestDTO.BusinessDay, facilityId, blockAction, sqlTrx); ;
            // Unblocks every BLOCKED schedule of this facility's day across the whole
            // business-date range.
            ExpireBlockedSchedules(unBlockReservationDayRequestDTO.BusinessDay, facilityMapReservationScheduleViewDTOList, sqlTrx);

            log.LogMethodExit();
        }

        /// <summary>
        /// BlockSchedulesForFacility
        /// </summary>
        /// <param name="facilityId"></param>
        /// <param name="scheduleId"></param>
        /// <param name="blockReservationSchedulesRequestDTO"></param>
        /// <param name="sqlTrx"></param>
        public void BlockSchedulesForFacility(int facilityId, int scheduleId, BlockReservationSchedulesRequestDTO blockReservationSchedulesRequestDTO, SqlTransaction sqlTrx)
        {
            // Blocks the slots of one schedule of one facility, either whole or within the time
            // window from the request.
            log.LogMethodEntry(facilityId, scheduleId, blockReservationSchedulesRequestDTO, sqlTrx);

            // This validator also checks that start and end are given together and in order, so
            // later code can treat either both as set or neither.
            List<ValidationError> validationErrors = ValidateBlockReservationSchedulesRequestDTO(blockReservationSchedulesRequestDTO);
            if (validationErrors != null && validationErrors.Any())
            {
                throw new ValidationException(BLOCK_SCHEDULE_FOR_FACILITY, validationErrors);
            }

            bool blockAction = true;
            List<FacilityMapReservationScheduleViewDTO> facilityMapReservationScheduleViewDTOList = GetSchedulesForTheDay(blockReservationSchedulesRequestDTO.BusinessDay, facilityId, blockAction, sqlTrx); 
            // Only slots of the requested schedule are kept; the other schedules of the day are
            // not touched.
            List<FacilityMapReservationScheduleViewDTO> openScheduleSlotList = facilityMapReservationScheduleViewDTOList.Where(sv => sv.ScheduleId == scheduleId).ToList();
            if (openScheduleSlotList != null && openScheduleSlotList.Any())
            {
                // A custom window is refused if any matching slot is fixed. Without a start time
                // the whole slot span is blocked, so fixed slots are allowed in that case.
                if (blockReservationSchedulesRequestDTO.ScheduleStartTime.HasValue
                    && openScheduleSlotList.Exists(sv => sv.IsFixed))
                {
                    string message = MessageContainerList.GetMessage(executionContext, 5568);
                    ValidationException validationException = new ValidationException(message);
                    log.Error(validationException);
                    throw validationException;
                }
                // The window, when given, must lie inside every OPEN slot it is applied to, or
                // that method throws.
                BlockFacilityOpenSchedule(blockReservationSchedulesRequestDTO, openScheduleSlotList, sqlTrx);
            }
            else
            {
                // No slot of the day matches scheduleId. This call always throws, so control never
                // falls through to the log line below.
                UnableToFetchScheduleData(scheduleId);
            }

            log.LogMethodExit();
        }

        /// <summary>
        /// UnblockSchedulesForFacility
        /// </summary>
        /// <param name="facilityId"></param>
        /// <param name="scheduleId"></param>
        /// <param name="unblockReservationSchedulesRequestDTO"></param>
        /// <param name="sqlTrx"></param>
        public void UnblockSchedulesForFacility(int facilityId, int scheduleId, UnblockReservationSchedulesRequestDTO unblockReservationSchedulesRequestDTO, SqlTransaction sqlTrx)
        {
            // The unblock counterpart of BlockSchedulesForFacility, with the same fixed-slot rule
            // on custom windows.
            log.LogMethodEntry(facilityId, scheduleId, unblockReservationSchedulesRequestDTO, sqlTrx);

            List<ValidationError> validationErrors = ValidateUnblockReservationSchedulesRequestDTO(unblockReservationSchedulesRequestDTO);
            if (validationErrors != null && validationErrors.Any())
            {
                throw new ValidationException(UN_BLOCK_SCHEDULE_FOR_FACILITY, validationErrors);
            }
            
            bool blockAction = false;
            // The lookup is for the whole facility day; the schedule filter comes next.
            List<FacilityMapReservationScheduleViewDTO> facilityMapReservationScheduleViewDTOList = GetSchedulesForTheDay(unblockReservationSchedulesRequestDTO.BusinessDay, facilityId, blockAction, sqlTrx);

            // Slots of other schedules are dropped before the BLOCKED checks and id collection
            // that follow.
            List<FacilityMapReservationScheduleViewDTO> blockScheduleSlotList = facilityMapReservationScheduleViewDTOList.Where(sv => sv.ScheduleId == scheduleId).ToList();
            if (blockScheduleSlotList != null && blockScheduleSlotList.Any())
            {
                // Same rule as in blocking: a window is only allowed when no matching slot is
                // fixed.
                if (unblockReservationSchedulesRequestDTO.ScheduleStartTime.HasValue
                    && blockScheduleSlotList.Exists(sv => sv.IsFixed))
                {
                    string message = MessageContainerList.GetMessage(executionContext, 5568);
                    ValidationException validationException = new ValidationException(message);
                    log.Error(validationException);
                    throw validationException;
                }
                // Ends the BLOCKED rows of this schedule, limited to the window when one is given.
                ExpireBlockedFacilitySchedule(unblockReservationSchedulesRequestDTO, blockScheduleSlotList, sqlTrx);
            }
            else
            {
                // Always throws, reporting the schedule id that had no slot that day.
                UnableToFetchScheduleData(scheduleId);
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Builds, in order, errors for a null DTO, an unset business day, a day before yesterday,
        /// a missing reason, an unknown reason and missing manager approval. Later checks read the
        /// DTO without a null guard, so only the first three are written to tolerate null.
        /// </summary>
        private List<ValidationError> ValidateBlockReservationRequestDTO(BlockReservationDayRequestDTO blockReservationDayRequestDTO)
        {
            log.LogMethodEntry(blockReservationDayRequestDTO);
            List<ValidationError> validationErrorList = new List<ValidationError>();
            if (blockReservationDayRequestDTO == null)
            {
                string message = "BlockReservationDayRequestDTO: " + MessageContainerList.GetMessage(executionContext, 1930);
                ValidationError validationError = new ValidationError(BLOCK_RESERVATION, "DTO", message, -1, -1);
                validationErrorList.Add(validationError);
            }
            // DateTime.MinValue and DateTime.MaxValue are treated as "no day given".
            if (blockReservationDayRequestDTO != null && (blockReservationDayRequestDTO.BusinessDay == DateTime.MinValue || blockReservationDayRequestDTO.BusinessDay == DateTime.MaxValue))
            {
                string message = MessageContainerList.GetMessage(executionContext, 4809) + " - " + MessageContainerList.GetMessage(executionContext, BUSINESS_DAY);
                ValidationError validationError = new ValidationError(BLOCK_RESERVATION, BUSINESS_DAY, message, -1, -1);
                validationErrorList.Add(validationError);
            }
            // The limit is the server's date minus one day at midnight, with a strict less-than.
            // So yesterday's business day passes, and a business day two days earlier is rejected.
            if (blockReservationDayRequestDTO != null && blockReservationDayRequestDTO.BusinessDay < ServerDateTime.Now.Date.AddDays(-1))
            {
                string message = MessageContainerList.GetMessage(executionContext, 5561, new object[] { MessageContainerList.GetMessage(executionContext, BLOCK_DAY), blockReservationDayRequestDTO.BusinessDay });
                ValidationError validationError = new ValidationError(BLOCK_RESERVATION, BUSINESS_DAY, message, -1, -1);
                validationErrorList.Add(validationError);
            }
            // -1 means no reason was chosen. ValidateBlockReason then also looks up id -1, so a
            // request with no reason can get two errors unless the lookup has a value with that
            // id.
            if (blockReservationDayRequestDTO.BlockReasonId == -1)
            {
                string message = MessageContainerList.GetMessage(executionContext, 5563, new object[] { MessageContainerList.GetMessage(executionContext, BLOCK_DAY) });
                ValidationError validationError = new ValidationError(BLOCK_RESERVATION, "BlockReasonId", message, -1, -1);
                validationErrorList.Add(validationError);
            }

            // Reason errors carry the BLOCK_RESERVATION category from ValidateBlockReason and are
            // appended to this list.
            List<ValidationError> blockReasonValidationError = ValidateBlockReason(blockReservationDayRequestDTO.BlockReasonId);
            if (blockReasonValidationError != null && blockReasonValidationError.Any())
            {
                validationErrorList.AddRange(blockReasonValidationError);
            }

            // If no task type matches the code and category, no approval check runs and the
            // request passes this step.
            TaskTypesContainerDTO taskTypesContainerDTO = GetTaskTypeContainerDTO(BLOCKRESERVATIONTASKTYPE, BLOCKRESERVATIONCATEGORY);
            if (taskTypesContainerDTO != null)
            {
                // Only the exact string "Y" turns on the approval requirement; any other value,
                // including lower case, leaves it off.
                if (taskTypesContainerDTO.RequiresManagerApproval == "Y")
                {
                    // A missing ApprovalDTO and an ApproverId of -1 or lower both count as no
                    // approval.
                    if (blockReservationDayRequestDTO.ApprovalDTO == null || blockReservationDayRequestDTO.ApprovalDTO.ApproverId <= -1)
                    {
                        string message = MessageContainerList.GetMessage(executionContext, 268);
                        ValidationError validationError = new ValidationError(BLOCK_RESERVATION, APPROVALDTO, message, -1, -1);
                        validationErrorList.Add(validationError);
                    }
                }
            }
            log.LogMethodExit(validationErrorList);
            return validationErrorList;
        }
        /// <summary>
        /// GetTaskTypeContainerDTO
        /// </summary>
        /// <param name="taskTypeCode"></param>
        /// <param name="categoryTypeCode"></param>
        /// <returns></returns>
        private TaskTypesContainerDTO GetTaskTypeContainerDTO(string taskTypeCode, string categoryTypeCode)
        {
            // Searches the site's cached task-type list for the entry whose TaskType and Category
            // both match. It returns the first match, or null when the list is empty or nothing
            // matches.
            log.LogMethodEntry(taskTypeCode);
            TaskTypesContainerDTO taskTypesContainerDTO = null;
            // The list is scoped to executionContext.SiteId, so the approval rule can differ per
            // site.
            List<TaskTypesContainerDTO> taskTypeDTOList = TaskTypesContainerList.GetTaskTypesContainerDTOList(executionContext.SiteId);
            if (taskTypeDTOList != null && taskTypeDTOList.Any())
            {
                taskTypesContainerDTO = taskTypeDTOList.Find(tt => tt.TaskType == taskTypeCode && tt.Category == categoryTypeCode);
            }
            log.LogMethodExit(taskTypesContainerDTO);
            return taskTypesContainerDTO;
        }

        /// <summary>
        /// ValidateBlockReason
        /// </summary>
        /// <param name="blockReasonId"></param>
        /// <returns></returns>
        private List<ValidationError> ValidateBlockReason(int blockReasonId)
        {
            // Checks that the id matches a value in the RESERVATIONS_BLOCK_REASONS lookup for this
            // site. An unknown id gives one error, and so does a missing or empty lookup, so
            // blocks fail until reasons are set up.
            log.LogMethodEntry(blockReasonId);
            List<ValidationError> validationErrorList = new List<ValidationError>();
            LookupsContainerDTO lookupsContainerDTO = LookupsContainerList.GetLookupsContainerDTO(executionContext.SiteId, RESERVATIONS_BLOCK_REASONS, executionContext);
            if (lookupsContainerDTO != null && lookupsContainerDTO.LookupValuesContainerDTOList != null && lookupsContainerDTO.LookupValuesContainerDTOList.Any())
            {
                // Matching is by LookupValueId only; for example, id 12 passes only if some lookup
                // value has LookupValueId 12.
                LookupValuesContainerDTO lookupValuesContainerDTO = lookupsContainerDTO.LookupValuesContainerDTOList.Find(lvc => lvc.LookupValueId == blockReasonId);
                if (lookupValuesContainerDTO == null)
                {
                    // The rejected id is appended to the localized text so the message shows which
                    // value failed.
                    string message = MessageContainerList.GetMessage(executionContext, 5266) + "- blockReasonId: " + blockReasonId.ToString();
                    ValidationError validationError = new ValidationError(BLOCK_RESERVATION, "BlockReasonId", message, -1, -1);
                    validationErrorList.Add(validationError);
                }
            }
            else
            {
                // The lookup name is inserted into the message so it points to the list that is
                // missing or empty.
                string message = MessageContainerList.GetMessage(executionContext, 1620, new object[] { RESERVATIONS_BLOCK_REASONS });
                ValidationError validationError = new ValidationError(BLOCK_RESERVATION, "BlockReasonId", message, -1, -1);
                validationErrorList.Add(validationError);
            }
            log.LogMethodExit(validationErrorList);
            return validationErrorList;
        }

        /// <summary>
        /// GetBlockReason
        /// </summary>
        /// <param name="blockReasonId"></param>
        /// <returns></returns>
        private string GetBlockReason(int blockReasonId)
        {
            // Returns the Description of the matching block-reason lookup value, or an empty
            // string when the lookup or the value is missing. Validation runs before this, so a
            // known id is expected here.
            log.LogMethodEntry(blockReasonId);
            string blockReason = string.Empty;
            LookupsContainerDTO lookupsContainerDTO = LookupsContainerList.GetLookupsContainerDTO(executionContext.SiteId, RESERVATIONS_BLOCK_REASONS, executionContext);
            if (lookupsContainerDTO != null && lookupsContainerDTO.LookupValuesContainerDTOList != null && lookupsContainerDTO.LookupValuesContainerDTOList.Any())
            {
                LookupValuesContainerDTO lookupValuesContainerDTO = lookupsContainerDTO.LookupValuesContainerDTOList.Find(lvc => lvc.LookupValueId == blockReasonId);
                if (lookupValuesContainerDTO != null)
                {
                    blockReason = lookupValuesContainerDTO.Description;
                }
            }
            log.LogMethodExit(blockReason);
            return blockReason;
        }

        /// <summary>
        /// Applies only the three business-day checks: a null DTO, an unset day and a day before
        /// yesterday. Unblocking needs no reason or approval.
        /// </summary>
        private List<ValidationError> ValidateUnblockReservationRequestDTO(UnblockReservationDayRequestDTO unblockReservationDayRequestDTO)
        {
            log.LogMethodEntry(unblockReservationDayRequestDTO);
            List<ValidationError> validationErrorList = new List<ValidationError>();
            if (unblockReservationDayRequestDTO == null)
            {
                string message = "UnblockReservationDayRequestDTO: " + MessageContainerList.GetMessage(executionContext, 1930);
                ValidationError validationError = new ValidationError(UN_BLOCK_RESERVATION, "DTO", message, -1, -1);
                validationErrorList.Add(validationError);
            }
            // MinValue or MaxValue counts as an unset day, as in the block validators.
            if (unblockReservationDayRequestDTO != null && (unblockReservationDayRequestDTO.BusinessDay == DateTime.MinValue || unblockReservationDayRequestDTO.BusinessDay == DateTime.MaxValue))
            {
                string message = MessageContainerList.GetMessage(executionContext, 4809) + " - " + MessageContainerList.GetMessage(executionContext, BUSINESS_DAY);
                ValidationError validationError = new ValidationError(UN_BLOCK_RESERVATION, BUSINESS_DAY, message, -1, -1);
                validationErrorList.Add(validationError);
            }
            // Same cut-off as blocking: yesterday is accepted, and two days ago or earlier is
            // rejected.
            if (unblockReservationDayRequestDTO != null && unblockReservationDayRequestDTO.BusinessDay < ServerDateTime.Now.Date.AddDays(-1))
            {
                string message = MessageContainerList.GetMessage(executionContext, 5561, new object[] { MessageContainerList.GetMessage(executionContext, BLOCK_DAY), unblockReservationDayRequestDTO.BusinessDay });
                ValidationError validationError = new ValidationError(UN_BLOCK_RESERVATION, BUSINESS_DAY, message, -1, -1);
                validationErrorList.Add(validationError);
            }
            log.LogMethodExit(validationErrorList);
            return validationErrorList;
        }

        /// <summary>
        /// Adds time-window rules to the day checks: start and end may not be MinValue or MaxValue,
        /// start must be before end, and both or neither must be given. It then applies the same
        /// reason and approval checks as the day validator.
        /// </summary>
        private List<ValidationError> ValidateBlockReservationSchedulesRequestDTO(BlockReservationSchedulesRequestDTO blockReservationSchedulesRequestDTO)
        {
            log.LogMethodEntry(blockReservationSchedulesRequestDTO);
            List<ValidationError> validationErrorList = new List<ValidationError>();
            if (blockReservationSchedulesRequestDTO == null)
            {
                string message = "BlockReservationSchedulesRequestDTO: " + MessageContainerList.GetMessage(executionContext, 1930);
                ValidationError validationError = new ValidationError(BLOCK_RESERVATION_SCHEDULE, "DTO", message, -1, -1);
                validationErrorList.Add(validationError);
            }
            if (blockReservationSchedulesRequestDTO != null && (blockReservationSchedulesRequestDTO.BusinessDay == DateTime.MinValue || blockReservationSchedulesRequestDTO.BusinessDay == DateTime.MaxValue))
            {
                string message = MessageContainerList.GetMessage(executionContext, 4809) + " - " + MessageContainerList.GetMessage(executionContext, BUSINESS_DAY);
                ValidationError validationError = new ValidationError(BLOCK_RESERVATION_SCHEDULE, BUSINESS_DAY, message, -1, -1);
                validationErrorList.Add(validationError);
            }
            if (blockReservationSchedulesRequestDTO != null && blockReservationSchedulesRequestDTO.BusinessDay < ServerDateTime.Now.Date.AddDays(-1))
            {
                string message = MessageContainerList.GetMessage(executionContext, 5561, new object[] { MessageContainerList.GetMessage(executionContext, BLOCK_DAY), blockReservationSchedulesRequestDTO.BusinessDay });
                ValidationError validationError = new ValidationError(BLOCK_RESERVATION_SCHEDULE, BUSINESS_DAY, message, -1, -1);
                validationErrorList.Add(validationError);
            }
            // ScheduleStartTime is nullable; comparing it with DateTime.MinValue is true only when
            // it holds that value.
            if (blockReservationSchedulesRequestDTO.ScheduleStartTime != null
                && (blockReservationSchedulesRequestDTO.ScheduleStartTime == DateTime.MinValue || blockReservationSchedulesRequestDTO.ScheduleStartTime == DateTime.MaxValue))
            {
                string message = MessageContainerList.GetMessage(executionContext, 4809) + " - " + MessageContainerList.GetMessage(executionContext, SCHEDULE_START_TIME);
                ValidationError validationError = new ValidationError(BLOCK_RESERVATION_SCHEDULE, SCHEDULE_START_TIME, message, -1, -1);
                validationErrorList.Add(validationError);
            }
            // Same sentinel check for the end of the window.
            if (blockReservationSchedulesRequestDTO.ScheduleEndTime != null
                && (blockReservationSchedulesRequestDTO.ScheduleEndTime == DateTime.MinValue || blockReservationSchedulesRequestDTO.ScheduleEndTime == DateTime.MaxValue))
            {
                string message = MessageContainerList.GetMessage(executionContext, 4809) + " - " + MessageContainerList.GetMessage(executionContext, SCHEDULE_END_TIME);
                ValidationError validationError = new ValidationError(BLOCK_RESERVATION_SCHEDULE, SCHEDULE_END_TIME, message, -1, -1);
                validationErrorList.Add(validationError);
            }
            // Equal times fail too: a start of 10:00 with an end of 10:00 is rejected because of
            // >=.
            if (blockReservationSchedulesRequestDTO.ScheduleStartTime != null
                && blockReservationSchedulesRequestDTO.ScheduleEndTime != null
                && blockReservationSchedulesRequestDTO.ScheduleStartTime >= blockReservationSchedulesRequestDTO.ScheduleEndTime)
            {
                string message = MessageContainerList.GetMessage(executionContext, 4887);
                ValidationError validationError = new ValidationError(BLOCK_RESERVATION_SCHEDULE, SCHEDULE_DATES, message, -1, -1);
                validationErrorList.Add(validationError);
            }
            // True when exactly one of the two times is set. For example, a start of 10:00 with no
            // end gets this error, so later code can assume both or neither.
            if ((blockReservationSchedulesRequestDTO.ScheduleStartTime != null && blockReservationSchedulesRequestDTO.ScheduleEndTime == null) ||
                (blockReservationSchedulesRequestDTO.ScheduleStartTime == null && blockReservationSchedulesRequestDTO.ScheduleEndTime != null))
            {
                string message = MessageContainerList.GetMessage(executionContext, 5565, new object[] { MessageContainerList.GetMessage(executionContext, SCHEDULE_START_TIME), MessageContainerList.GetMessage(executionContext, SCHEDULE_END_TIME) });
                ValidationError validationError = new ValidationError(BLOCK_RESERVATION_SCHEDULE, SCHEDULE_DATES, message, -1, -1);
                validationErrorList.Add(validationError);
            }
            // The missing-reason message uses the schedule label here instead of the day label.
            if (blockReservationSchedulesRequestDTO.BlockReasonId == -1)
            {
                string message = MessageContainerList.GetMessage(executionContext, 5563, new object[] { MessageContainerList.GetMessage(executionContext, BLOCK_RESERVATION_SCHEDULE) });
                ValidationError validationError = new ValidationError(BLOCK_RESERVATION_SCHEDULE, "BlockReasonId", message, -1, -1);
                validationErrorList.Add(validationError);
            }

            // A -1 reason reaches this lookup too and can add a second error for the same field.
            List<ValidationError> blockReasonValidationError = ValidateBlockReason(blockReservationSchedulesRequestDTO.BlockReasonId);
            if (blockReasonValidationError != null && blockReasonValidationError.Any())
            {
                validationErrorList.AddRange(blockReasonValidationError);
            }

            // Same approval rule as for day blocks, keyed on the same task type and category.
            TaskTypesContainerDTO taskTypesContainerDTO = GetTaskTypeContainerDTO(BLOCKRESERVATIONTASKTYPE, BLOCKRESERVATIONCATEGORY);
            if (taskTypesContainerDTO != null)
            {
                if (taskTypesContainerDTO.RequiresManagerApproval == "Y")
                {
                    if (blockReservationSchedulesRequestDTO.ApprovalDTO == null || blockReservationSchedulesRequestDTO.ApprovalDTO.ApproverId <= -1)
                    {
                        string message = MessageContainerList.GetMessage(executionContext, 268);
                        ValidationError validationError = new ValidationError(BLOCK_RESERVATION_SCHEDULE, APPROVALDTO, message, -1, -1);
                        validationErrorList.Add(validationError);
                    }
                }
            }
            log.LogMethodExit(validationErrorList);
            return validationErrorList;
        }

        /// <summary>
        /// Always throws a ValidationException naming the schedule id. Callers use it as a
        /// terminating step even though it is declared void.
        /// </summary>
        private void UnableToFetchScheduleData(int scheduleId)
        {
            log.LogMethodEntry(scheduleId);
            // The localized word for schedule and the id are inserted into the message template.
            string message = MessageContainerList.GetMessage(executionContext, 4519, new object[] { MessageContainerList.GetMessage(executionContext, "Schedule"), scheduleId });
            ValidationException validationException = new ValidationException(message);
            log.Error(validationException);
            throw validationException;
        }

        /// <summary>
        /// Same rules as ValidateBlockReservationSchedulesRequestDTO, minus block reason and
        /// approval, which unblocking does not need.
        /// </summary>
        private List<ValidationError> ValidateUnblockReservationSchedulesRequestDTO(UnblockReservationSchedulesRequestDTO unblockReservationSchedulesRequestDTO)
        {
            log.LogMethodEntry(unblockReservationSchedulesRequestDTO);
            List<ValidationError> validationErrorList = new List<ValidationError>();
            if (unblockReservationSchedulesRequestDTO == null)
            {
                string message = "UnblockReservationSchedulesRequestDTO: " + MessageContainerList.GetMessage(executionContext, 1930);
                ValidationError validationError = new ValidationError(UN_BLOCK_RESERVATION_SCHEDULE, "DTO", message, -1, -1);
                validationErrorList.Add(validationError);
            }
            // MinValue or MaxValue counts as an unset day.
            if (unblockReservationSchedulesRequestDTO != null && (unblockReservationSchedulesRequestDTO.BusinessDay == DateTime.MinValue || unblockReservationSchedulesRequestDTO.BusinessDay == DateTime.MaxValue))
            {
                string message = MessageContainerList.GetMessage(executionContext, 4809) + " - " + MessageContainerList.GetMessage(executionContext, BUSINESS_DAY);
                ValidationError validationError = new ValidationError(UN_BLOCK_RESERVATION_SCHEDULE, BUSINESS_DAY, message, -1, -1);
                validationErrorList.Add(validationError);
            }
            // Same yesterday-or-later rule as the other validators.
            if (unblockReservationSchedulesRequestDTO != null && unblockReservationSchedulesRequestDTO.BusinessDay < ServerDateTime.Now.Date.AddDays(-1))
            {
                string message = MessageContainerList.GetMessage(executionContext, 5561, new object[] { MessageContainerList.GetMessage(executionContext, BLOCK_DAY), unblockReservationSchedulesRequestDTO.BusinessDay });
                ValidationError validationError = new ValidationError(UN_BLOCK_RESERVATION_SCHEDULE, BUSINESS_DAY, message, -1, -1);
                validationErrorList.Add(validationError);
            }
            // Rejects a start time that holds a sentinel value; a null start is allowed here.
            if (unblockReservationSchedulesRequestDTO.ScheduleStartTime != null
                && (unblockReservationSchedulesRequestDTO.ScheduleStartTime == DateTime.MinValue || unblockReservationSchedulesRequestDTO.ScheduleStartTime == DateTime.MaxValue))
            {
                string message = MessageContainerList.GetMessage(executionContext, 4809) + " - " + MessageContainerList.GetMessage(executionContext, SCHEDULE_START_TIME);
                ValidationError validationError = new ValidationError(UN_BLOCK_RESERVATION_SCHEDULE, SCHEDULE_START_TIME, message, -1, -1);
                validationErrorList.Add(validationError);
            }
            // Rejects an end time that holds a sentinel value.
            if (unblockReservationSchedulesRequestDTO.ScheduleEndTime != null
                && (unblockReservationSchedulesRequestDTO.ScheduleEndTime == DateTime.MinValue || unblockReservationSchedulesRequestDTO.ScheduleEndTime == DateTime.MaxValue))
            {
                string message = MessageContainerList.GetMessage(executionContext, 4809) + " - " + MessageContainerList.GetMessage(executionContext, SCHEDULE_END_TIME);
                ValidationError validationError = new ValidationError(UN_BLOCK_RESERVATION_SCHEDULE, SCHEDULE_END_TIME, message, -1, -1);
                validationErrorList.Add(validationError);
            }
            // Start must be strictly before end; equal times are rejected.
            if (unblockReservationSchedulesRequestDTO.ScheduleStartTime != null
                && unblockReservationSchedulesRequestDTO.ScheduleEndTime != null
                && unblockReservationSchedulesRequestDTO.ScheduleStartTime >= unblockReservationSchedulesRequestDTO.ScheduleEndTime)
            {
                string message = MessageContainerList.GetMessage(executionContext, 4887);
                ValidationError validationError = new ValidationError(UN_BLOCK_RESERVATION_SCHEDULE, SCHEDULE_DATES, message, -1, -1);
                validationErrorList.Add(validationError);
            }
            // Exactly one time set is an error, so ExpireBlockedFacilitySchedule can use both
            // times or fall back to the business-date bounds for both.
            if ((unblockReservationSchedulesRequestDTO.ScheduleStartTime != null && unblockReservationSchedulesRequestDTO.ScheduleEndTime == null) ||
                (unblockReservationSchedulesRequestDTO.ScheduleStartTime == null && unblockReservationSchedulesRequestDTO.ScheduleEndTime != null))
            {
                string message = MessageContainerList.GetMessage(executionContext, 5565, new object[] { MessageContainerList.GetMessage(executionContext, SCHEDULE_START_TIME), MessageContainerList.GetMessage(executionContext, SCHEDULE_END_TIME) });
                ValidationError validationError = new ValidationError(UN_BLOCK_RESERVATION_SCHEDULE, SCHEDULE_DATES, message, -1, -1);
                validationErrorList.Add(validationError);
            }

            log.LogMethodExit(validationErrorList);
            return validationErrorList;
        }

        /// <summary>
        /// Fetches the slots of the given business day through
        /// FacilityMapReservationScheduleViewBL, using the caller's transaction. It throws when
        /// nothing comes back, so every caller gets a non-empty list.
        /// </summary>
        private List<FacilityMapReservationScheduleViewDTO> GetSchedulesForTheDay(DateTime businessDate, int facilityId, bool isBlockAction, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(businessDate, facilityId, isBlockAction, sqlTrx);

            FacilityMapReservationScheduleViewBL facilityMapReservationScheduleViewBL = new FacilityMapReservationScheduleViewBL(executionContext, sqlTrx);
            // Simply copies isBlockAction: blocks ask for day schedules only, unblocks do not.
            bool forDayScheduleOnly = isBlockAction ? true : false;
            // facilityId is passed through as given, including the -1 used by the whole-day
            // methods. The other arguments are fixed literals shared by every caller.
            List<FacilityMapReservationScheduleViewDTO> facilityMapReservationScheduleViewDTOList = facilityMapReservationScheduleViewBL.GetFacilityMapReservationScheduleViewDTOList(businessDate, null, facilityId, -1, false, forDayScheduleOnly, 0, 10000);
            // A null and an empty result are handled the same way.
            if (facilityMapReservationScheduleViewDTOList == null || facilityMapReservationScheduleViewDTOList.Any() == false)
            {
                string message = MessageContainerList.GetMessage(executionContext, 5158);
                ValidationException validationException = new ValidationException(message);
                log.Error("facilityMapReservationScheduleViewDTOList == null", validationException);
                throw validationException;
            }

            log.LogMethodExit(facilityMapReservationScheduleViewDTOList);
            return facilityMapReservationScheduleViewDTOList;
        }

        /// <summary>
        /// Requires at least one OPEN slot, then inserts one BLOCKED row per OPEN slot that covers
        /// that slot's own start and end. Slots with other statuses are skipped.
        /// </summary>
        private void BlockOpenSchedules(BlockReservationDayRequestDTO blockReservationDayRequestDTO, List<FacilityMapReservationScheduleViewDTO> facilityMapReservationScheduleViewDTOList, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(blockReservationDayRequestDTO, facilityMapReservationScheduleViewDTOList, sqlTrx);

            bool blockAction = true;
            // Throws when no slot is OPEN, so a day that is already fully blocked is reported
            // instead of doing nothing.
            ValidateScheduleList(facilityMapReservationScheduleViewDTOList, blockAction);

            // Always true after GetSchedulesForTheDay and ValidateScheduleList, which both throw
            // on an empty list.
            if (facilityMapReservationScheduleViewDTOList != null && facilityMapReservationScheduleViewDTOList.Any())
            {
                // One handler serves all inserts of this loop, and all of them go through the
                // caller's transaction.
                TransactionReservationScheduleDatahandler transactionReservationScheduleDatahandler = new TransactionReservationScheduleDatahandler(sqlTrx);
             
                foreach (FacilityMapReservationScheduleViewDTO scheduleSlot in facilityMapReservationScheduleViewDTOList)
                {
                    if (scheduleSlot.Status == FacilityMapReservationScheduleViewDTO.ReservationScheduleStatus.OPEN.ToString())
                    {
                        // A slot without capacity is treated as having one unit.
                        int capacity = scheduleSlot.ScheduleCapacity.HasValue ? scheduleSlot.ScheduleCapacity.Value : 1;
                        int bookedUnits = scheduleSlot.BookedUnits.HasValue ? scheduleSlot.BookedUnits.Value : 0;
                        // The row reserves the remaining free units. For example, capacity 10 with
                        // 3 booked gives 7, no capacity and nothing booked gives 1, and 5 booked
                        // against capacity 4 gives 0 instead of a negative number.
                        int noOfUnits = capacity > bookedUnits ? capacity - bookedUnits : 0;
                        // The approver's login id is looked up in the site's user container when
                        // an approver id above -1 was given; otherwise the row stores an empty
                        // string.
                        string approverLoginId = blockReservationDayRequestDTO.ApprovalDTO != null && blockReservationDayRequestDTO.ApprovalDTO.ApproverId > -1
                                                 ? UserContainerList.GetUserContainerDTO(executionContext.SiteId, blockReservationDayRequestDTO.ApprovalDTO.ApproverId).LoginId
                                                 : string.Empty;
                        // Builds the block row: new-record ids of -1, the free units, the slot's
                        // schedule, facility map and time span, status BLOCKED, the reason
                        // description, the request remarks and the approver login.
                        TransactionReservationScheduleDTO transactionReservationScheduleDTO = new TransactionReservationScheduleDTO(-1, -1, -1, noOfUnits, scheduleSlot.ScheduleId,
                                                                                                                                   null, scheduleSlot.ScheduleDateFrom,
                                                                                                                                   scheduleSlot.ScheduleDateTo, false, null,
                                                                                                                                   null, null, DateTime.Now, null,
                                                                                                                                   DateTime.Now, executionContext.SiteId, false,
                                                                                                                                   -1, -1, null,
                                                                                                                                   scheduleSlot.FacilityMapId, null, null, FacilityMapReservationScheduleViewDTO.ReservationScheduleStatus.BLOCKED.ToString(),
                                                                                                                                   GetBlockReason(blockReservationDayRequestDTO.BlockReasonId), blockReservationDayRequestDTO.BlockRemarks, approverLoginId);
                        // Each insert is stamped with the context's user id and site id.
                        transactionReservationScheduleDatahandler.InsertTransactionReservationSchedule(transactionReservationScheduleDTO, executionContext.UserId, executionContext.SiteId);
                    }
                }
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Gathers the distinct schedule ids and facility map ids of BLOCKED slots, then calls
        /// UnblockDay once per facility map with the full schedule id list over the business-date
        /// range. For example, slots (S1,F1),(S2,F1),(S1,F2) all BLOCKED give schedules [S1,S2] and
        /// two calls, for F1 and F2, each with [S1,S2].
        /// </summary>
        private void ExpireBlockedSchedules(DateTime businessDay, List<FacilityMapReservationScheduleViewDTO> facilityMapReservationScheduleViewDTOList, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(businessDay, facilityMapReservationScheduleViewDTOList, sqlTrx);

            bool blockAction = false;
            // Throws when no slot is BLOCKED, so there is always something to unblock past this
            // point.
            ValidateScheduleList(facilityMapReservationScheduleViewDTOList, blockAction);

            // Both lists come from BLOCKED slots only; OPEN slots add neither their schedule nor
            // their facility map.
            List<int> scheduleIdist = facilityMapReservationScheduleViewDTOList.Where(sv => sv.Status == FacilityMapReservationScheduleViewDTO.ReservationScheduleStatus.BLOCKED.ToString()).
                                                                                Select(sv => sv.ScheduleId).ToList();
            List<int> facilityMapIdList = facilityMapReservationScheduleViewDTOList.Where(sv => sv.Status == FacilityMapReservationScheduleViewDTO.ReservationScheduleStatus.BLOCKED.ToString()).
                                                                                Select(sv => sv.FacilityMapId).ToList();
            
            // Duplicates are removed because several slots can share one schedule or one facility
            // map.
            scheduleIdist = scheduleIdist.Distinct().ToList();
            facilityMapIdList = facilityMapIdList.Distinct().ToList();
            if (scheduleIdist != null && scheduleIdist.Any() &&
                facilityMapIdList != null && facilityMapIdList.Any())
            {
                // The range runs from the site's business-date start to its end for that day, not
                // from calendar midnight to midnight.
                BusinessDate bDate = new BusinessDate(executionContext.SiteId, businessDay);
                DateTime dateFrom = bDate.Start;
                DateTime dateTo = bDate.End;

                TransactionReservationScheduleDatahandler transactionReservationScheduleDatahandler = new TransactionReservationScheduleDatahandler(sqlTrx);
                // Each facility map gets its own UnblockDay call, and every call receives the
                // whole schedule id list.
                foreach (int facilityMapId in facilityMapIdList)
                {
                    transactionReservationScheduleDatahandler.UnblockDay(scheduleIdist, facilityMapId, dateFrom, dateTo, executionContext.UserId);
                }
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Blocks each OPEN slot of one schedule, using the request window when given and the
        /// slot's own span otherwise. The window must fit inside the slot, or the method throws.
        /// </summary>
        private void BlockFacilityOpenSchedule(BlockReservationSchedulesRequestDTO blockReservationSchedulesRequestDTO, List<FacilityMapReservationScheduleViewDTO> facilityMapReservationScheduleViewDTOList, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(blockReservationSchedulesRequestDTO, facilityMapReservationScheduleViewDTOList, sqlTrx);

            bool blockAction = true;
            // Throws when none of the schedule's slots is OPEN.
            ValidateScheduleList(facilityMapReservationScheduleViewDTOList, blockAction);

            if (facilityMapReservationScheduleViewDTOList != null && facilityMapReservationScheduleViewDTOList.Any())
            {
                // All inserts share this handler and the caller's transaction.
                TransactionReservationScheduleDatahandler transactionReservationScheduleDatahandler = new TransactionReservationScheduleDatahandler(sqlTrx);
                foreach (FacilityMapReservationScheduleViewDTO scheduleSlot in facilityMapReservationScheduleViewDTOList)
                {
                    if (scheduleSlot.Status == FacilityMapReservationScheduleViewDTO.ReservationScheduleStatus.OPEN.ToString())
                    {

                        // As in BlockOpenSchedules, a missing capacity counts as 1 and missing
                        // bookings count as 0.
                        int capacity = scheduleSlot.ScheduleCapacity.HasValue ? scheduleSlot.ScheduleCapacity.Value : 1;
                        int bookedUnits = scheduleSlot.BookedUnits.HasValue ? scheduleSlot.BookedUnits.Value : 0;
                        // Validation makes start and end both set or both null, so the window is
                        // either fully from the request or fully from the slot.
                        DateTime startDateTime = blockReservationSchedulesRequestDTO.ScheduleStartTime != null ? blockReservationSchedulesRequestDTO.ScheduleStartTime.Value : scheduleSlot.ScheduleDateFrom;
                        DateTime endDateTime = blockReservationSchedulesRequestDTO.ScheduleEndTime != null ? blockReservationSchedulesRequestDTO.ScheduleEndTime.Value : scheduleSlot.ScheduleDateTo;
                        // The window must start within [slot start, slot end) and end within (slot
                        // start, slot end]. With a slot of 10:00–12:00, 10:30–11:00 passes, no
                        // window becomes 10:00–12:00 and passes, and 11:30–12:30 fails because it
                        // ends after 12:00.
                        if (!(startDateTime >= scheduleSlot.ScheduleDateFrom && startDateTime < scheduleSlot.ScheduleDateTo && endDateTime > scheduleSlot.ScheduleDateFrom && endDateTime <= scheduleSlot.ScheduleDateTo))
                        {
                            string message = MessageContainerList.GetMessage(executionContext, 5569);
                            ValidationException validationException = new ValidationException(message);
                            log.Error(validationException);
                            throw validationException;
                        }
                        // Free units as before: capacity minus booked units, never below zero.
                        int noOfUnits = capacity > bookedUnits ? capacity - bookedUnits : 0;
                        // Approver login as in BlockOpenSchedules: from the user container when an
                        // approver id above -1 is given, otherwise empty.
                        string approverLoginId = blockReservationSchedulesRequestDTO.ApprovalDTO != null && blockReservationSchedulesRequestDTO.ApprovalDTO.ApproverId > -1
                                                 ? UserContainerList.GetUserContainerDTO(executionContext.SiteId, blockReservationSchedulesRequestDTO.ApprovalDTO.ApproverId).LoginId
                                                 : string.Empty;

                        // Same row layout as a day block, except the stored start and end are the
                        // chosen window and not always the whole slot.
                        TransactionReservationScheduleDTO transactionReservationScheduleDTO = new TransactionReservationScheduleDTO(-1, -1, -1, noOfUnits, scheduleSlot.ScheduleId,
                                                                                                                                   null, startDateTime,
                                                                                                                                   endDateTime, false, null,
                                                                                                                                   null, null, DateTime.Now, null,
                                                                                                                                   DateTime.Now, executionContext.SiteId, false,
                                                                                                                                   -1, -1, null,
                                                                                                                                   scheduleSlot.FacilityMapId, null, null, FacilityMapReservationScheduleViewDTO.ReservationScheduleStatus.BLOCKED.ToString(),
                                                                                                                                   GetBlockReason(blockReservationSchedulesRequestDTO.BlockReasonId), blockReservationSchedulesRequestDTO.BlockRemarks, approverLoginId);
                        // Stamped with the context's user id and site id like every other insert
                        // here.
                        transactionReservationScheduleDatahandler.InsertTransactionReservationSchedule(transactionReservationScheduleDTO, executionContext.UserId, executionContext.SiteId);
                    }
                } 
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Finds which BLOCKED schedules to end and calls UnblockDay per facility map. With a
        /// window, only BLOCKED slots lying fully inside it give schedule ids, and the window is
        /// the date range. Without one, all BLOCKED slots count and the range is the business day.
        /// </summary>
        private void ExpireBlockedFacilitySchedule(UnblockReservationSchedulesRequestDTO unblockReservationSchedulesRequestDTO, List<FacilityMapReservationScheduleViewDTO> facilityMapReservationScheduleViewDTOList, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(unblockReservationSchedulesRequestDTO, facilityMapReservationScheduleViewDTOList, sqlTrx);
            bool blockAction = false;
            // Throws when none of the schedule's slots is BLOCKED.
            ValidateScheduleList(facilityMapReservationScheduleViewDTOList, blockAction);

            List<int> scheduleIdist = new List<int>();
            if (unblockReservationSchedulesRequestDTO.ScheduleStartTime != null)
            {
                // Containment test: with a window of 10:00–12:00, a blocked slot of 10:00–11:00 is
                // kept and one of 11:30–12:30 is not, because it ends after 12:00.
                List<FacilityMapReservationScheduleViewDTO> blockedScheduleViewDTOList = facilityMapReservationScheduleViewDTOList.Where(sv => sv.Status == FacilityMapReservationScheduleViewDTO.ReservationScheduleStatus.BLOCKED.ToString()
                                                                                                                                              && sv.ScheduleDateFrom >= unblockReservationSchedulesRequestDTO.ScheduleStartTime
                                                                                                                                              && sv.ScheduleDateFrom < unblockReservationSchedulesRequestDTO.ScheduleEndTime
                                                                                                                                              && sv.ScheduleDateTo > unblockReservationSchedulesRequestDTO.ScheduleStartTime
                                                                                                                                              && sv.ScheduleDateTo <= unblockReservationSchedulesRequestDTO.ScheduleEndTime).ToList();
                // If no blocked slot lies inside the window, scheduleIdist stays empty and no
                // UnblockDay call is made.
                if (blockedScheduleViewDTOList != null && blockedScheduleViewDTOList.Any())
                {
                    scheduleIdist = blockedScheduleViewDTOList.Select(sv => sv.ScheduleId).ToList();
                }
            }
            else
            {
                // With no window, every BLOCKED slot's schedule id is collected.
                scheduleIdist = facilityMapReservationScheduleViewDTOList.Where(sv => sv.Status == FacilityMapReservationScheduleViewDTO.ReservationScheduleStatus.BLOCKED.ToString()).Select(sv => sv.ScheduleId).ToList();
            }

            scheduleIdist = scheduleIdist.Distinct().ToList();

            // Facility map ids are taken from all BLOCKED slots, whether or not they fall inside
            // the window.
            List<int> facilityMapIdList = facilityMapReservationScheduleViewDTOList.Where(sv => sv.Status == FacilityMapReservationScheduleViewDTO.ReservationScheduleStatus.BLOCKED.ToString()).
                                                                                Select(sv => sv.FacilityMapId).ToList();
            facilityMapIdList = facilityMapIdList.Distinct().ToList();
            // Both lists must be non-empty; an empty schedule list after window filtering silently
            // skips the unblock.
            if (scheduleIdist != null && scheduleIdist.Any() &&
                facilityMapIdList != null && facilityMapIdList.Any())
            {
                BusinessDate bDate = new BusinessDate(executionContext.SiteId, unblockReservationSchedulesRequestDTO.BusinessDay);
                // Start and end are set together by validation, so both come from the request or
                // both from the site's business-date bounds.
                DateTime dateFrom = (!unblockReservationSchedulesRequestDTO.ScheduleStartTime.HasValue) ? bDate.Start : unblockReservationSchedulesRequestDTO.ScheduleStartTime.Value;
                DateTime dateTo = (!unblockReservationSchedulesRequestDTO.ScheduleEndTime.HasValue) ? bDate.End : unblockReservationSchedulesRequestDTO.ScheduleEndTime.Value;
                TransactionReservationScheduleDatahandler transactionReservationScheduleDatahandler = new TransactionReservationScheduleDatahandler(sqlTrx);
                // One UnblockDay call per distinct facility map, each with the same schedule list
                // and range.
                foreach (int facilityMapId in facilityMapIdList)
                {
                    transactionReservationScheduleDatahandler.UnblockDay(scheduleIdist, facilityMapId, dateFrom, dateTo, executionContext.UserId);
                }
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Guards the block and unblock paths. Blocking needs at least one OPEN slot and unblocking
        /// at least one BLOCKED slot; otherwise it throws a ValidationException with the status
        /// name inserted into the message.
        /// </summary>
        private void ValidateScheduleList(List<FacilityMapReservationScheduleViewDTO> facilityMapReservationScheduleViewDTOList, bool blockAction)
        {
            log.LogMethodEntry(facilityMapReservationScheduleViewDTOList);
            if (blockAction)
            {
                // Status is compared as text against the enum name, so a slot's Status must match
                // OPEN exactly.
                if (!facilityMapReservationScheduleViewDTOList.Exists(fmrs => fmrs.Status == FacilityMapReservationScheduleViewDTO.ReservationScheduleStatus.OPEN.ToString()))
                {
                    // On the block path, the BLOCKED status name is inserted into the message.
                    string message = MessageContainerList.GetMessage(executionContext, 5562, new object[] { FacilityMapReservationScheduleViewDTO.ReservationScheduleStatus.BLOCKED.ToString() });
                    ValidationException validationException = new ValidationException(message);
                    log.Error("All Scheudles are blocked", validationException);
                    throw validationException;
                }
            }
            else
            {
                // On the unblock path, at least one slot must carry the BLOCKED status text.
                if (!facilityMapReservationScheduleViewDTOList.Exists(fmrs => fmrs.Status == FacilityMapReservationScheduleViewDTO.ReservationScheduleStatus.BLOCKED.ToString()))
                {
                    // On the unblock path, the OPEN status name is inserted into the same message
                    // template.
                    string message = MessageContainerList.GetMessage(executionContext, 5562, new object[] { FacilityMapReservationScheduleViewDTO.ReservationScheduleStatus.OPEN.ToString() });
                    ValidationException validationException = new ValidationException(message);
                    log.Error("All Scheudles are blocked", validationException);
                    throw validationException;
                }
            }
            log.LogMethodExit();
        }
    }
}
