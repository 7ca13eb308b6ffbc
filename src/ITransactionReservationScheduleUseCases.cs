using System.Threading.Tasks;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Blocking and unblocking of reservation schedules, run locally or on the server.
    /// </summary>
    public interface ITransactionReservationScheduleUseCases
    {
        /// <summary>Blocks the reservation schedules of a business day.</summary>
        Task<string> BlockDay(BlockReservationDayRequestDTO blockReservationDayRequestDTO);
        /// <summary>Blocks the reservation schedules of a business day for one facility.</summary>
        Task<string> BlockDayForFacility(int facilityId, BlockReservationDayRequestDTO blockReservationDayRequestDTO);
        /// <summary>Blocks one schedule of a facility.</summary>
        Task<string> BlockSchedulesForFacility(int facilityId, int scheduleId, BlockReservationSchedulesRequestDTO blockReservationSchedulesRequestDTO);
        /// <summary>Reopens the blocked reservation schedules of a business day.</summary>
        Task<string> UnblockDay(UnblockReservationDayRequestDTO unblockReservationDayRequestDTO);
        /// <summary>Reopens the blocked reservation schedules of a business day for one facility.</summary>
        Task<string> UnblockDayForFacility(int facilityId, UnblockReservationDayRequestDTO unBlockReservationDayRequestDTO);
        /// <summary>Reopens one blocked schedule of a facility.</summary>
        Task<string> UnblockSchedulesForFacility(int facilityId, int scheduleId, UnblockReservationSchedulesRequestDTO unBlockReservationSchedulesRequestDTO);
    }
}
