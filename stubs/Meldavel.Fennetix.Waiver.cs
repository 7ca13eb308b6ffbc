// Stand-in for the platform's waiver module (Meldavel.Fennetix.Waiver): waiver sets with their details
// (WaiverSetDTO.json) and the waivers of a set (WaiversDTO.json), kept in memory; the waiver signatures of
// transaction lines in the table WaiversSigned, which the library's SQL reads and updates too (StandInTable).
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Meldavel.Core.Utilities;

namespace Meldavel.Fennetix.Waiver
{
    public enum WaiverSigningMode { }

    public class WaiverSetDetailDTO
    {
        public int WaiverSetDetailId { get; set; } = -1;
        public bool IsActive { get; set; } = true;
    }

    public class WaiverSetDTO
    {
        public int WaiverSetId { get; set; } = -1;
        public string Name { get; set; }
        public int SiteId { get; set; } = -1;
        public List<WaiverSetDetailDTO> WaiverSetDetailDTOList { get; set; } = new List<WaiverSetDetailDTO>();
    }

    public class WaiverSetContainer
    {
        private static readonly WaiverSetContainer instance = new WaiverSetContainer();
        public static WaiverSetContainer GetInstance { get { return instance; } }

        /// <summary>The waiver sets of the site (records with site -1 belong to every site).</summary>
        public List<WaiverSetDTO> GetWaiverSetDTOList(int siteId)
        {
            return StandInRecords.Get<WaiverSetDTO>().Where(w => w.SiteId == siteId || w.SiteId == -1).ToList();
        }
    }

    public class WaiversDTO
    {
        public enum SearchByWaivers { WAIVER_SET_ID, WAIVER_SET_IDS, WAIVER_SET_DETAIL_ID_LIST, ACTIVE_FLAG, SITE_ID, SHOW_INACTIVE_RECORDS, GET_LATEST_RECORDS }
        public int WaiverSetDetailId { get; set; } = -1;
        public int WaiverSetId { get; set; } = -1;
        public bool IsActive { get; set; } = true;
    }

    public class WaiversListBL
    {
        public WaiversListBL(ExecutionContext executionContext) { }

        public List<WaiversDTO> GetWaiversDTOList(List<KeyValuePair<WaiversDTO.SearchByWaivers, string>> searchParameters, SqlTransaction sqlTransaction = null)
        {
            IEnumerable<WaiversDTO> result = StandInRecords.Get<WaiversDTO>();
            foreach (KeyValuePair<WaiversDTO.SearchByWaivers, string> p in searchParameters)
            {
                List<string> values = p.Value.Split(',').Select(s => s.Trim()).ToList();
                switch (p.Key)
                {
                    case WaiversDTO.SearchByWaivers.WAIVER_SET_ID:
                    case WaiversDTO.SearchByWaivers.WAIVER_SET_IDS: result = result.Where(w => values.Contains(w.WaiverSetId.ToString())); break;
                    case WaiversDTO.SearchByWaivers.WAIVER_SET_DETAIL_ID_LIST: result = result.Where(w => values.Contains(w.WaiverSetDetailId.ToString())); break;
                    case WaiversDTO.SearchByWaivers.ACTIVE_FLAG: result = result.Where(w => w.IsActive == (p.Value == "1" || p.Value == "Y")); break;
                }
            }
            return result.ToList();
        }
    }

    public class WaiverSignatureDTO
    {
        public enum SearchByWaiverSignatureParameters { HEADER_ID }
        public int WaiverSignatureId { get; set; } = -1;
        public int TrxId { get; set; } = -1;
        public int LineId { get; set; } = -1;
        public int WaiverSetId { get; set; } = -1;
        public int WaiverSetDetailId { get; set; } = -1;
        public int CustomerSignedWaiverId { get; set; } = -1;
        public string CustomerSignedWaiverFileName { get; set; }
        public int CustomerId { get; set; } = -1;
        public int ProductId { get; set; } = -1;
        public string ProductName { get; set; }
        public string SignedMode { get; set; }
        public bool IsOverriden { get; set; }
        public bool IsActive { get; set; } = true;
        public int Site_id { get; set; } = -1;
    }

    public class WaiverSignatureBL
    {
        private readonly WaiverSignatureDTO waiverSignatureDTO;
        public WaiverSignatureBL(ExecutionContext executionContext, WaiverSignatureDTO waiverSignatureDTO) { this.waiverSignatureDTO = waiverSignatureDTO; }

        /// <summary>Adds the signature (WaiverSignatureId -1 gets the table's next id) or updates the row of its id.</summary>
        public void Save(SqlTransaction sqlTransaction = null)
        {
            StandInTable.Save("WaiversSigned", "WaiverSignatureId", WaiverSignatureListBL.Columns, waiverSignatureDTO, sqlTransaction);
        }
    }

    public class WaiverSignatureListBL
    {
        public WaiverSignatureListBL(ExecutionContext executionContext) { }

        /// <summary>The DTO's properties whose column in WaiversSigned has another name.</summary>
        internal static readonly Dictionary<string, string> Columns = new Dictionary<string, string> { { "WaiverSignatureId", "WaiverSignedId" } };

        public List<WaiverSignatureDTO> GetWaiverSignatureDTOList(List<KeyValuePair<WaiverSignatureDTO.SearchByWaiverSignatureParameters, string>> searchParameters, SqlTransaction sqlTransaction = null)
        {
            string where = "1 = 1";
            List<SqlParameter> parameters = new List<SqlParameter>();
            foreach (KeyValuePair<WaiverSignatureDTO.SearchByWaiverSignatureParameters, string> p in searchParameters)
            {
                if (p.Key == WaiverSignatureDTO.SearchByWaiverSignatureParameters.HEADER_ID)
                {
                    where += " and TrxId = @trxId";
                    parameters.Add(new SqlParameter("@trxId", Convert.ToInt32(p.Value)));
                }
            }
            return StandInTable.Select<WaiverSignatureDTO>("WaiversSigned", Columns, where + " order by WaiverSignedId", sqlTransaction, parameters.ToArray());
        }
    }
}
