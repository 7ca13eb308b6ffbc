/*
 * Sends reservation-schedule block and unblock requests to a remote API, for whole days or for
 * specific schedules, with one method per operation. Each method builds a relative URL, either
 * from a fixed constant or by joining fragments around facility and schedule ids. It passes that
 * URL and the request DTO to the inherited Post<string> and returns the string it yields. Every
 * method logs entry with its arguments and exit with its result; on any exception it logs and
 * rethrows. The static logger is the only shared state, and calls need no particular order.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.logging;  

namespace Meldavel.Fennetix.Transaction
{
    public class RemoteTransactionReservationScheduleUseCases : RemoteUseCases, ITransactionReservationScheduleUseCases
    {
        /// <summary>
        /// Runs in the static initializer, so the current method's declaring type is this class,
        /// and all instances share this one logger.
        /// </summary>
        private static readonly Logger log = new Logger(MethodBase.GetCurrentMethod().DeclaringType);
        private const string BLOCK_DAY_URL = "api/Transaction/TransactionReservationSchedules/BlockDay";
        private const string UNBLOCK_DAY_URL = "api/Transaction/TransactionReservationSchedules/UnblockDay";
        /// <summary>
        /// Each PART1 fragment ends with an opening brace, so callers must append the id and then a
        /// closing brace or a PART2 fragment.
        /// </summary>
        private const string BLOCK_DAY_FOR_FACILITY_URL_PART1 = "api/Transaction/TransactionReservationSchedules/BlockDay/{";
        private const string UNBLOCK_DAY_FOR_FACILITY_URL_PART1 = "api/Transaction/TransactionReservationSchedules/UnblockDay/{";
        private const string BLOCK_SCHEDULES_FOR_FACILITY_URL_PART1 = "api/Transaction/TransactionReservationSchedules/BlockSchedules/{";
        /// <summary>
        /// PART2 closes the facility id's brace and opens one for the schedule id, so it only fits
        /// between the facility id and the schedule id.
        /// </summary>
        private const string BLOCK_SCHEDULES_FOR_FACILITY_URL_PART2 = "}/Block/{";
        private const string UNBLOCK_SCHEDULES_FOR_FACILITY_URL_PART1 = "api/Transaction/TransactionReservationSchedules/UnblockSchedules/{";
        private const string UNBLOCK_SCHEDULES_FOR_FACILITY_URL_PART2 = "}/Unblock/{";

        /// <summary>
        /// Constructor
        /// </summary>
        public RemoteTransactionReservationScheduleUseCases(ExecutionContext executionContext)
            : base(executionContext)
        {
            log.LogMethodEntry(executionContext);
            log.LogMethodExit();
        }

        /// <inheritdoc/>
        public async Task<string> BlockDay(BlockReservationDayRequestDTO blockReservationDayRequestDTO)
        {
            log.LogMethodEntry(blockReservationDayRequestDTO);
            try
            {
                // The DTO goes to the fixed day URL with no facility id in the route.
                string retValue = await Post<string>(BLOCK_DAY_URL, blockReservationDayRequestDTO);
                log.LogMethodExit(retValue);
                return retValue;
            }
            catch (Exception ex)
            {
                // A bare throw rethrows the original exception with its stack trace, and the exit
                // log is skipped on failure.
                log.Error(ex);
                throw;
            }
        }

        /// <inheritdoc/>
        public async Task<string> BlockDayForFacility(int facilityId, BlockReservationDayRequestDTO blockReservationDayRequestDTO)
        {
            log.LogMethodEntry(facilityId, blockReservationDayRequestDTO);
            try
            {
                // With facilityId 7 this yields the PART1 text followed by 7 and a closing brace.
                string apiUrl = BLOCK_DAY_FOR_FACILITY_URL_PART1 + facilityId + "}";
                string retValue = await Post<string>(apiUrl, blockReservationDayRequestDTO);
                log.LogMethodExit(retValue);
                return retValue;
            }
            catch (Exception ex)
            {
                log.Error(ex);
                throw;
            }
        }

        /// <inheritdoc/>
        public async Task<string> BlockSchedulesForFacility(int facilityId, int scheduleId, 
            BlockReservationSchedulesRequestDTO blockReservationSchedulesRequestDTO)
        {
            log.LogMethodEntry(facilityId, scheduleId, blockReservationSchedulesRequestDTO);
            try
            {
                // For facilityId 3 and scheduleId 12, the pieces join as PART1, 3, PART2, 12 and a
                // closing brace, so the facility id always comes first.
                string url = BLOCK_SCHEDULES_FOR_FACILITY_URL_PART1 + facilityId + BLOCK_SCHEDULES_FOR_FACILITY_URL_PART2 + scheduleId + "}";
                string retValue = await Post<string>(url, blockReservationSchedulesRequestDTO);
                log.LogMethodExit(retValue);
                return retValue;
            }
            catch (Exception ex)
            {
                log.Error(ex);
                throw;
            }
        }

        /// <inheritdoc/>
        public async Task<string> UnblockDay(UnblockReservationDayRequestDTO unblockReservationDayRequestDTO)
        {
            log.LogMethodEntry(unblockReservationDayRequestDTO);
            try
            {
                // Mirrors BlockDay and differs only in the URL and the DTO type.
                string retValue = await Post<string>(UNBLOCK_DAY_URL, unblockReservationDayRequestDTO);
                log.LogMethodExit(retValue);
                return retValue;
            }
            catch (Exception ex)
            {
                log.Error(ex);
                throw;
            }
        }

        /// <inheritdoc/>
        public async Task<string> UnblockDayForFacility(int facilityId, UnblockReservationDayRequestDTO unBlockReservationDayRequestDTO)
        {
            log.LogMethodEntry(facilityId, unBlockReservationDayRequestDTO);
            try
            {
                // Uses the same brace wrapping as BlockDayForFacility, so facilityId 7 gives the
                // unblock PART1 text, then 7 and a closing brace.
                string apiUrl = UNBLOCK_DAY_FOR_FACILITY_URL_PART1 + facilityId + "}";
                string retValue = await Post<string>(apiUrl, unBlockReservationDayRequestDTO);
                log.LogMethodExit(retValue);
                return retValue;
            }
            catch (Exception ex)
            {
                log.Error(ex);
                throw;
            }
        }

        /// <inheritdoc/>
        public async Task<string> UnblockSchedulesForFacility(int facilityId, int scheduleId, UnblockReservationSchedulesRequestDTO unBlockReservationSchedulesRequestDTO)
        {
            log.LogMethodEntry(facilityId, scheduleId, unBlockReservationSchedulesRequestDTO);
            try
            {
                // Built in the same order as in BlockSchedulesForFacility, but with the unblock
                // fragments, so swapping the two id arguments would change the route.
                string url = UNBLOCK_SCHEDULES_FOR_FACILITY_URL_PART1 + facilityId + UNBLOCK_SCHEDULES_FOR_FACILITY_URL_PART2 + scheduleId + "}";
                string retValue = await Post<string>(url, unBlockReservationSchedulesRequestDTO);
                log.LogMethodExit(retValue);
                return retValue;
            }
            catch (Exception ex)
            {
                // Uses the same log-and-rethrow as the other methods, which leaves the handling of
                // the failure to the caller.
                log.Error(ex);
                throw;
            }
        }
    }
}
