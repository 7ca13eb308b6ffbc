using System.Threading.Tasks;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Blocking, unblocking and moving of day attraction schedules, run locally or on the server.
    /// </summary>
    public interface IDayAttractionScheduleUseCases
    {
        /// <summary>Blocks the attraction schedules of a business day.</summary>
        Task<string> BlockDay(BlockAttractionDayRequestDTO blockAttractionDayRequestDTO);
        /// <summary>Blocks the attraction schedules of a business day for one facility.</summary>
        Task<string> BlockDayForFacility(int facilityId, BlockAttractionDayRequestDTO blockAttractionDayRequestDTO);
        /// <summary>Blocks one schedule of a facility.</summary>
        Task<string> BlockSchedulesForFacility(int facilityId, int scheduleId, BlockAttractionSchedulesRequestDTO blockAttractionSchedulesRequestDTO);
        /// <summary>Reopens the blocked attraction schedules of a business day.</summary>
        Task<string> UnblockDay(UnblockAttractionDayRequestDTO unblockAttractionDayRequestDTO);
        /// <summary>Reopens the blocked attraction schedules of a business day for one facility.</summary>
        Task<string> UnblockDayForFacility(int facilityId, UnblockAttractionDayRequestDTO unBlockAttractionDayRequestDTO);
        /// <summary>Reopens one blocked schedule of a facility.</summary>
        Task<string> UnblockSchedulesForFacility(int facilityId, int scheduleId, UnblockAttractionSchedulesRequestDTO unBlockAttractionSchedulesRequestDTO);
        /// <summary>Shifts a day attraction schedule to another slot.</summary>
        Task<string> ShiftSchedulesForFacility(int sourceDayAttractionScheduleId, MoveAttractionSchedulesDTO moveAttractionSchedulesDTO);
        /// <summary>Moves the bookings of a day attraction schedule to another slot.</summary>
        Task<string> MoveBookingsForFacility(int sourceDayAttractionScheduleId, MoveAttractionSchedulesDTO moveAttractionSchedulesDTO);
    }
}
