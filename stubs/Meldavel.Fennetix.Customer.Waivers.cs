// Stand-in for the platform's customer waivers module (Meldavel.Fennetix.Customer.Waivers): the waivers
// customers have signed (CustomerSignedWaiverDTO.json), kept in memory.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Meldavel.Core.Utilities;

namespace Meldavel.Fennetix.Customer.Waivers
{
    public class CustomerSignedWaiverDTO
    {
        public enum SearchByCSWParameters { CUSTOMER_SIGNED_WAIVER_ID_LIST }
        public int CustomerSignedWaiverId { get; set; } = -1;
        public int SignedFor { get; set; } = -1;
        public int WaiverSetDetailId { get; set; } = -1;
        public string WaiverFileName { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public class CustomerSignedWaiverBL
    {
        public CustomerSignedWaiverBL(ExecutionContext executionContext, int customerSignedWaiverId, SqlTransaction sqlTransaction = null)
        {
            GetCustomerSignedWaiverDTO = StandInRecords.Get<CustomerSignedWaiverDTO>().FirstOrDefault(w => w.CustomerSignedWaiverId == customerSignedWaiverId);
        }
        public CustomerSignedWaiverDTO GetCustomerSignedWaiverDTO { get; private set; }
    }

    public class CustomerSignedWaiverListBL
    {
        public CustomerSignedWaiverListBL(ExecutionContext executionContext) { }

        public List<CustomerSignedWaiverDTO> GetAllCustomerSignedWaiverList(List<KeyValuePair<CustomerSignedWaiverDTO.SearchByCSWParameters, string>> searchParameters, SqlTransaction sqlTransaction = null)
        {
            IEnumerable<CustomerSignedWaiverDTO> result = StandInRecords.Get<CustomerSignedWaiverDTO>();
            foreach (KeyValuePair<CustomerSignedWaiverDTO.SearchByCSWParameters, string> p in searchParameters)
            {
                if (p.Key == CustomerSignedWaiverDTO.SearchByCSWParameters.CUSTOMER_SIGNED_WAIVER_ID_LIST)
                {
                    List<string> ids = p.Value.Split(',').Select(s => s.Trim()).ToList();
                    result = result.Where(w => ids.Contains(w.CustomerSignedWaiverId.ToString()));
                }
            }
            return result.ToList();
        }
    }
}
