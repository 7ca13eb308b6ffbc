/*
 * Loads one DayAttractionScheduleDTO by id, optionally with its facility, or wraps one the caller
 * supplies, and saves it under the execution context's user and site. Both loading and saving
 * create a DayAttractionScheduleDataHandler on the given SqlTransaction, so they can join a
 * caller's transaction. Save checks the two required ids first and writes only when the DTO
 * reports changes, choosing insert or update by the sign of its id.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Languages;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Business logic of one day attraction schedule: loads it by id and saves it.
    /// </summary>
    public class DayAttractionScheduleBL
    {
        private static readonly logging.Logger log = new logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private readonly ExecutionContext executionContext;
        /// <summary>
        /// Set by both constructors and written by Save. The getter returns this same object, so
        /// edits made through it are what Save writes.
        /// </summary>
        private DayAttractionScheduleDTO dayAttractionScheduleDTO;

        /// <summary>
        /// Constructor with the schedule to work on
        /// </summary>
        public DayAttractionScheduleBL(ExecutionContext executionContext, DayAttractionScheduleDTO dayAttractionScheduleDTO)
        {
            log.LogMethodEntry(executionContext, dayAttractionScheduleDTO);
            this.executionContext = executionContext;
            this.dayAttractionScheduleDTO = dayAttractionScheduleDTO;
            log.LogMethodExit();
        }

        /// <summary>
        /// Loads the schedule with the given id; with loadChildRecords also the facility of its
        /// facility map. An unknown id is a validation error.
        /// </summary>
        public DayAttractionScheduleBL(ExecutionContext executionContext, int dayAttractionScheduleId, SqlTransaction sqlTransaction = null, bool loadChildRecords = false)
        {
            log.LogMethodEntry(executionContext, dayAttractionScheduleId, sqlTransaction, loadChildRecords);
            this.executionContext = executionContext;
            DayAttractionScheduleDataHandler dayAttractionScheduleDataHandler = new DayAttractionScheduleDataHandler(sqlTransaction);
            // The handler takes a list of ids, so one id is wrapped in a list. FirstOrDefault
            // gives null when no row matches.
            dayAttractionScheduleDTO = dayAttractionScheduleDataHandler.GetDayAttractionScheduleDTOList(new List<int>() { dayAttractionScheduleId }).FirstOrDefault();
            if (dayAttractionScheduleDTO == null)
            {
                // The message combines the localized entity name with the requested id.
                string message = MessageContainerList.GetMessage(executionContext, 4519, MessageContainerList.GetMessage(executionContext, "Day Attraction Schedule"), dayAttractionScheduleId);
                log.LogMethodExit(null, "Throwing Exception : " + message);
                throw new ValidationException(message);
            }
            if (loadChildRecords)
            {
                // Loads the facility map of FacilityMapId within the same transaction.
                Product.FacilityMapBL facilityMapBL = new Product.FacilityMapBL(executionContext, dayAttractionScheduleDTO.FacilityMapId, true, true, sqlTransaction);
                // Only the first facility of the first map detail is kept. If either list is
                // empty, this indexing throws.
                dayAttractionScheduleDTO.FacilityDTO = facilityMapBL.FacilityMapDTO.FacilityMapDetailsDTOList[0].FacilityDTOList[0];
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Gets the schedule
        /// </summary>
        public DayAttractionScheduleDTO GetDayAttractionScheduleDTO { get { return dayAttractionScheduleDTO; } }

        /// <summary>
        /// Inserts a new schedule or updates a changed one. A schedule needs its attraction
        /// schedule and facility map.
        /// </summary>
        public void Save(SqlTransaction sqlTransaction = null)
        {
            log.LogMethodEntry(sqlTransaction);
            List<ValidationError> validationErrorList = new List<ValidationError>();
            // Any negative id is rejected: -1 fails, and 0 passes this check. Both checks run
            // before throwing, so the caller gets both errors at once and nothing is written.
            if (dayAttractionScheduleDTO.AttractionScheduleId <= -1)
            {
                validationErrorList.Add(new ValidationError("DayAttractionSchedule", "AttractionScheduleId", MessageContainerList.GetMessage(executionContext, 1144, "Attraction Schedule Id")));
            }
            if (dayAttractionScheduleDTO.FacilityMapId <= -1)
            {
                validationErrorList.Add(new ValidationError("DayAttractionSchedule", "FacilityMapId", MessageContainerList.GetMessage(executionContext, 1144, "Facility Map Id")));
            }
            if (validationErrorList.Any())
            {
                log.LogMethodExit(null, "Throwing Validation Exception");
                throw new ValidationException("Day Attraction Schedule", validationErrorList);
            }
            // IsChanged is also true whenever the id is negative, so a new schedule is written
            // even without edits.
            if (dayAttractionScheduleDTO.IsChanged)
            {
                DayAttractionScheduleDataHandler dayAttractionScheduleDataHandler = new DayAttractionScheduleDataHandler(sqlTransaction);
                if (dayAttractionScheduleDTO.DayAttractionScheduleId < 0)
                {
                    dayAttractionScheduleDataHandler.InsertDayAttractionSchedule(dayAttractionScheduleDTO, executionContext.GetUserId(), executionContext.GetSiteId());
                }
                else
                {
                    dayAttractionScheduleDataHandler.UpdateDayAttractionSchedule(dayAttractionScheduleDTO, executionContext.GetUserId(), executionContext.GetSiteId());
                }
                // Clearing the flag makes a second Save of an unedited, existing schedule skip the
                // database.
                dayAttractionScheduleDTO.AcceptChanges();
            }
            log.LogMethodExit();
        }
    }
}
