// Stand-in for the platform's kitchen display module (Meldavel.Fennetix.Transaction.KDS): kitchen
// order lines from the data folder (KDSOrderLineDTO.json), searched by transaction id.
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Meldavel.Core.Utilities;

namespace Meldavel.Fennetix.Transaction.KDS
{
    public class KDSOrderLineDTO
    {
        public enum SearchByParameters { TRX_ID }
        public int TrxId { get; set; } = -1;
        public int LineId { get; set; } = -1;
    }

    public class KDSOrderLineListBL
    {
        public KDSOrderLineListBL(ExecutionContext executionContext) { }

        public List<KDSOrderLineDTO> GetKDSOrderLineDTOList(List<KeyValuePair<KDSOrderLineDTO.SearchByParameters, string>> searchParameters, SqlTransaction sqlTransaction = null)
        {
            IEnumerable<KDSOrderLineDTO> result = StandInRecords.Get<KDSOrderLineDTO>();
            foreach (KeyValuePair<KDSOrderLineDTO.SearchByParameters, string> parameter in searchParameters)
            {
                string value = parameter.Value;
                if (parameter.Key == KDSOrderLineDTO.SearchByParameters.TRX_ID)
                {
                    result = result.Where(x => x.TrxId.ToString() == value);
                }
            }
            return result.ToList();
        }
    }
}
