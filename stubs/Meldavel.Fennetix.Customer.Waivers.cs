// Stand-in for the platform's customer waivers module (Meldavel.Fennetix.Customer.Waivers): the waivers
// customers have signed, kept in the table CustomerSignedWaiver, which the library's SQL reads too (StandInTable).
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
            GetCustomerSignedWaiverDTO = CustomerSignedWaiverListBL.Select("CustomerSignedWaiverId = @id", sqlTransaction, new SqlParameter("@id", customerSignedWaiverId)).FirstOrDefault();
        }
        public CustomerSignedWaiverDTO GetCustomerSignedWaiverDTO { get; private set; }
    }

    public class CustomerSignedWaiverListBL
    {
        public CustomerSignedWaiverListBL(ExecutionContext executionContext) { }

        /// <summary>The signed waivers of the rows that match.</summary>
        internal static List<CustomerSignedWaiverDTO> Select(string where, SqlTransaction sqlTransaction, params SqlParameter[] parameters)
        {
            return StandInTable.Select<CustomerSignedWaiverDTO>("CustomerSignedWaiver", null, where + " order by CustomerSignedWaiverId", sqlTransaction, parameters);
        }

        public List<CustomerSignedWaiverDTO> GetAllCustomerSignedWaiverList(List<KeyValuePair<CustomerSignedWaiverDTO.SearchByCSWParameters, string>> searchParameters, SqlTransaction sqlTransaction = null)
        {
            IEnumerable<CustomerSignedWaiverDTO> result = Select("1 = 1", sqlTransaction);
            foreach (KeyValuePair<CustomerSignedWaiverDTO.SearchByCSWParameters, string> p in searchParameters)
            {
                if (p.Key == CustomerSignedWaiverDTO.SearchByCSWParameters.CUSTOMER_SIGNED_WAIVER_ID_LIST)
                {
                    result = result.Where(w => StandInSearch.InList(p.Value, w.CustomerSignedWaiverId));
                }
            }
            return result.ToList();
        }
    }
}
