/*
 * Sends requests to block or unblock attraction days and schedules, and to shift schedules or move
 * bookings, to a remote transaction API, over the posting helper inherited from RemoteUseCases.
 * Each method builds a relative route from string constants and integer ids, posts the caller's
 * request object through Post<string>, and returns the awaited string. The methods share only the
 * static logger and the execution context given to the base constructor, so nothing in this class
 * fixes an order of calls. Any failure is logged and then rethrown unchanged.
 */
using System;
using Meldavel.Fennetix.logging;
using Meldavel.Core.Utilities;
using System.Threading.Tasks;
using System.Reflection;

namespace Meldavel.Fennetix.Transaction
{
    public class RemoteDayAttractionScheduleUseCases : RemoteUseCases, IDayAttractionScheduleUseCases
    {
        /// <summary>
        /// The logger is keyed to the declaring type, which MethodBase.GetCurrentMethod resolves to
        /// this class during static initialisation, so every instance logs under one category.
        /// </summary>
        private static readonly Logger log = new Logger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Whole-day routes carry no ids and are posted as they stand; the PART constants below are
        /// joined with ids at call time.
        /// </summary>
        private const string BLOCK_DAY_URL = "api/Transaction/DayAttractionSchedule/BlockDay";
        private const string UNBLOCK_DAY_URL = "api/Transaction/DayAttractionSchedule/UnblockDay";
        /// <summary>
        /// Each PART1 constant ends in an opening brace that GENERIC_END_PART closes, so ids are
        /// sent wrapped in literal braces; facility 5 gives
        /// "api/Transaction/DayAttractionSchedule/BlockDay/{5}".
        /// </summary>
        private const string BLOCK_DAY_FOR_FACILITY_URL_PART1 = "api/Transaction/DayAttractionSchedule/BlockDay/{";
        private const string UNBLOCK_DAY_FOR_FACILITY_URL_PART1 = "api/Transaction/DayAttractionSchedule/UnblockDay/{";
        private const string BLOCK_SCHEDULES_FOR_FACILITY_URL_PART1 = "api/Transaction/DayAttractionSchedule/BlockSchedules/{";
        private const string BLOCK_SCHEDULES_FOR_FACILITY_URL_PART2 = "}/Block/{";
        private const string UNBLOCK_SCHEDULES_FOR_FACILITY_URL_PART1 = "api/Transaction/DayAttractionSchedule/UnblockSchedules/{";
        private const string UNBLOCK_SCHEDULES_FOR_FACILITY_URL_PART2 = "}/Unblock/{";
        /// <summary>
        /// The move and shift routes use the plural "DayAttractionSchedules" segment, unlike the
        /// block and unblock routes above, so edits must keep each spelling as it is.
        /// </summary>
        private const string MOVE_BOOKINGS_FOR_FACILITY_URL_PART1 = "api/Transaction/DayAttractionSchedules/MoveBookings/{";
        private const string SHIFT_SCHEDULES_FOR_FACILITY_URL_PART1 = "api/Transaction/DayAttractionSchedules/ShiftSchedules/{";
        private const string GENERIC_END_PART = "}";


        /// <summary>
        /// The execution context goes straight to RemoteUseCases; this class keeps no field of its
        /// own for it.
        /// </summary>
        public RemoteDayAttractionScheduleUseCases(ExecutionContext executionContext)
                      : base(executionContext)
        {
            log.LogMethodEntry(executionContext);
            log.LogMethodExit();
        }

        public async Task<string> BlockDay(BlockAttractionDayRequestDTO blockAttractionDayRequestDTO)
        {
            log.LogMethodEntry(blockAttractionDayRequestDTO);
            try
            {
                // All eight methods pass the same "data" argument to Post, and each returns the
                // awaited string without change.
                string response = await Post<string>(BLOCK_DAY_URL, blockAttractionDayRequestDTO, "data");
                log.LogMethodExit(response);
                return response;
            }
            catch(Exception ex)
            {
                log.Error(ex);
                // A bare throw rethrows the original exception with its stack trace, so callers
                // see the failure from Post after it has been logged.
                throw;
            }
        }

        public async Task<string> BlockDayForFacility(int facilityId, BlockAttractionDayRequestDTO blockAttractionDayRequestDTO)
        {
            log.LogMethodEntry(facilityId, blockAttractionDayRequestDTO);
            try
            {
                // The int is concatenated in decimal, so facility 12 yields ".../BlockDay/{12}";
                // the DTO carries the details of the block.
                string url = BLOCK_DAY_FOR_FACILITY_URL_PART1 + facilityId + GENERIC_END_PART;
                string response = await Post<string>(url, blockAttractionDayRequestDTO, "data");
                log.LogMethodExit(response);
                return response;
            }
            catch (Exception ex)
            {
                log.Error(ex);
                throw;
            }
        }

        public async Task<string> BlockSchedulesForFacility(int facilityId, int scheduleId, BlockAttractionSchedulesRequestDTO blockAttractionSchedulesRequestDTO)
        {
            log.LogMethodEntry(facilityId, scheduleId, blockAttractionSchedulesRequestDTO);
            try
            {
                // Two ids go into the path: facility 3 and schedule 7 give
                // ".../BlockSchedules/{3}/Block/{7}".
                string url = BLOCK_SCHEDULES_FOR_FACILITY_URL_PART1 + facilityId +
                             BLOCK_SCHEDULES_FOR_FACILITY_URL_PART2 + scheduleId +
                             GENERIC_END_PART;
                string response = await Post<string>(url, blockAttractionSchedulesRequestDTO, "data");
                log.LogMethodExit(response);
                return response;
            }
            catch (Exception ex)
            {
                log.Error(ex);
                throw;
            }
        }

        public async Task<string> UnblockDay(UnblockAttractionDayRequestDTO unblockAttractionDayRequestDTO)
        {
            log.LogMethodEntry(unblockAttractionDayRequestDTO);
            try
            {
                string response = await Post<string>(UNBLOCK_DAY_URL, unblockAttractionDayRequestDTO, "data");
                log.LogMethodExit(response);
                return response;
            }
            catch (Exception ex)
            {
                log.Error(ex);
                throw;
            }
        }

        public async Task<string> UnblockDayForFacility(int facilityId, UnblockAttractionDayRequestDTO unBlockAttractionDayRequestDTO)
        {
            log.LogMethodEntry(facilityId, unBlockAttractionDayRequestDTO);
            try
            {
                // Mirrors BlockDayForFacility with the UnblockDay route, so facility 5 gives
                // ".../UnblockDay/{5}".
                string url = UNBLOCK_DAY_FOR_FACILITY_URL_PART1 + facilityId + GENERIC_END_PART;
                string response = await Post<string>(url, unBlockAttractionDayRequestDTO, "data");
                log.LogMethodExit(response);
                return response;
            }
            catch (Exception ex)
            {
                log.Error(ex);
                throw;
            }
        }

        public async Task<string> UnblockSchedulesForFacility(int facilityId, int scheduleId, UnblockAttractionSchedulesRequestDTO unBlockAttractionSchedulesRequestDTO)
        {
            log.LogMethodEntry(facilityId, scheduleId, unBlockAttractionSchedulesRequestDTO);
            try
            {
                // Same shape as blocking, but with "Unblock" as the middle segment: facility 3 and
                // schedule 7 give ".../UnblockSchedules/{3}/Unblock/{7}".
                string url = UNBLOCK_SCHEDULES_FOR_FACILITY_URL_PART1 + facilityId +
                             UNBLOCK_SCHEDULES_FOR_FACILITY_URL_PART2 + scheduleId +
                             GENERIC_END_PART;
                string response = await Post<string>(url, unBlockAttractionSchedulesRequestDTO, "data");
                log.LogMethodExit(response);
                return response;
            }
            catch (Exception ex)
            {
                log.Error(ex);
                throw;
            }
        }

        public async Task<string> ShiftSchedulesForFacility(int sourceDayAttractionScheduleId, MoveAttractionSchedulesDTO moveAttractionSchedulesDTO)
        {
            log.LogMethodEntry(sourceDayAttractionScheduleId, moveAttractionSchedulesDTO);
            try
            {
                // The only id in the route is the source day attraction schedule id; every other
                // detail of the shift travels in the DTO.
                string url = SHIFT_SCHEDULES_FOR_FACILITY_URL_PART1 + sourceDayAttractionScheduleId + GENERIC_END_PART;
                string response = await Post<string>(url, moveAttractionSchedulesDTO, "data");
                log.LogMethodExit(response);
                return response;
            }
            catch (Exception ex)
            {
                log.Error(ex);
                throw;
            }
        }

        public async Task<string> MoveBookingsForFacility(int sourceDayAttractionScheduleId, MoveAttractionSchedulesDTO moveAttractionSchedulesDTO)
        {
            log.LogMethodEntry(sourceDayAttractionScheduleId, moveAttractionSchedulesDTO);
            try
            {
                // This shares its DTO type and route shape with ShiftSchedulesForFacility, so only
                // the "MoveBookings" segment tells the two requests apart; schedule 9 gives
                // ".../MoveBookings/{9}".
                string url = MOVE_BOOKINGS_FOR_FACILITY_URL_PART1 + sourceDayAttractionScheduleId + GENERIC_END_PART;
                string response = await Post<string>(url, moveAttractionSchedulesDTO, "data");
                log.LogMethodExit(response);
                return response;
            }
            catch (Exception ex)
            {
                log.Error(ex);
                throw;
            }
        }
    }
}
