using System.Collections.Generic;
using System.Threading.Tasks;
using Meldavel.Fennetix.Product;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Use cases of transactions
    /// </summary>
    public interface ITransactionUseCases
    {
        /// <summary>Saves the status of the given details of a check-in; returns the saved details.</summary>
        Task<List<CheckInDetailDTO>> UpdateCheckInStatus(int checkInId, List<CheckInDetailDTO> checkInDetailDTOList);
    }
}
