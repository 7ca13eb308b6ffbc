// Stand-in for the platform's discounts module (Meldavel.Fennetix.Discounts): discount definitions
// (DiscountContainerDTO) and product discounts, kept in memory and started from the data folder
// (StandInRecords: <data folder>/<DTO type name>.json); coupons (their use counts), used coupons and
// transaction discounts in the tables DiscountCoupons, DiscountCouponsUsed and TrxDiscounts, which the
// library's SQL reads and deletes too (StandInTable, in the caller's SQL transaction). A
// discount's purchase criteria and discounted products are the product ids of its
// PurchaseCriteriaProductIdList and DiscountedProductIdList (an empty or missing DiscountedProductIdList
// discounts every product). DiscountedLineCollection fills a discount's purchase criteria with
// transaction lines and spreads the discount over its discounted lines.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Meldavel.Core.Utilities;
using Newtonsoft.Json;

namespace Meldavel.Fennetix.Discounts
{
    /// <summary>
    /// Whether a discount was applied to the whole order or to one line. The transaction's load rebuilds a LINE row (spread over the
    /// lines, coupons among them) as an order application and a TRANSACTION row as an application on its line, so Order is LINE.
    /// </summary>
    public enum DiscountApplicability
    {
        TRANSACTION,
        LINE,
        Order = LINE,
        TransactionLine = TRANSACTION,
        found,
        notfound
    }

    public class CouponMandatoryException : Exception
    {
        public CouponMandatoryException(string message) : base(message) { }
    }

    public class DiscountContainerDTO
    {
        public int DiscountId { get; set; } = -1;
        public string DiscountName { get; set; }
        /// <summary>"T": transaction discount.</summary>
        public string DiscountType { get; set; }
        public decimal? DiscountPercentage { get; set; }
        public decimal? DiscountAmount { get; set; }
        public string AutomaticApply { get; set; } = "N";
        public string CouponMandatory { get; set; } = "N";
        public string VariableDiscounts { get; set; } = "N";
        public bool AllowMultipleApplication { get; set; }
        public int? ApplicationLimit { get; set; }
        public bool IsActive { get; set; } = true;
        public int TransactionProfileId { get; set; } = -1;
        public decimal? MinimumSaleAmount { get; set; }
        public decimal? MinimumCredits { get; set; }
        public List<int> PurchaseCriteriaProductIdList { get; set; } = new List<int>();
        public List<int> DiscountedProductIdList { get; set; } = new List<int>();
        [JsonIgnore]
        public int DiscountPurchaseCriteriaCount { get { return PurchaseCriteriaProductIdList == null ? 0 : PurchaseCriteriaProductIdList.Count; } }
    }

    /// <summary>The discount definitions of <data folder>/DiscountContainerDTO.json.</summary>
    public static class DiscountContainerList
    {
        public static DiscountContainerDTO GetDiscountContainerDTOOrDefault(ExecutionContext executionContext, int discountId)
        {
            return StandInRecords.Get<DiscountContainerDTO>().FirstOrDefault(x => x.DiscountId == discountId);
        }

        public static DiscountContainerDTO GetDiscountContainerDTO(ExecutionContext executionContext, int discountId)
        {
            DiscountContainerDTO discountContainerDTO = GetDiscountContainerDTOOrDefault(executionContext, discountId);
            if (discountContainerDTO == null)
            {
                throw new EntityNotFoundException("Discount " + discountId + " not found");
            }
            return discountContainerDTO;
        }

        public static List<DiscountContainerDTO> GetAutomaticDiscountsBLList(ExecutionContext executionContext)
        {
            return StandInRecords.Get<DiscountContainerDTO>().Where(x => x.IsActive && x.AutomaticApply == "Y").ToList();
        }

        public static bool IsDiscountAvailable(ExecutionContext executionContext, int discountId, DateTime dateTime)
        {
            DiscountContainerDTO discountContainerDTO = GetDiscountContainerDTOOrDefault(executionContext, discountId);
            return discountContainerDTO != null && discountContainerDTO.IsActive;
        }

        public static bool CheckMinimumSaleAmount(ExecutionContext executionContext, int discountId, decimal saleAmount)
        {
            DiscountContainerDTO discountContainerDTO = GetDiscountContainerDTO(executionContext, discountId);
            return discountContainerDTO.MinimumSaleAmount == null || saleAmount >= discountContainerDTO.MinimumSaleAmount;
        }

        public static bool CheckMinimumCreditsPlayed(ExecutionContext executionContext, int discountId, decimal creditsPlayed)
        {
            DiscountContainerDTO discountContainerDTO = GetDiscountContainerDTO(executionContext, discountId);
            return discountContainerDTO.MinimumCredits == null || creditsPlayed >= discountContainerDTO.MinimumCredits;
        }

        public static bool IsCriteria(ExecutionContext executionContext, int discountId, int productId)
        {
            DiscountContainerDTO discountContainerDTO = GetDiscountContainerDTOOrDefault(executionContext, discountId);
            return discountContainerDTO != null && discountContainerDTO.PurchaseCriteriaProductIdList != null && discountContainerDTO.PurchaseCriteriaProductIdList.Contains(productId);
        }

        public static bool IsDiscounted(ExecutionContext executionContext, int discountId, int productId)
        {
            DiscountContainerDTO discountContainerDTO = GetDiscountContainerDTOOrDefault(executionContext, discountId);
            return discountContainerDTO != null
                && (discountContainerDTO.DiscountedProductIdList == null || !discountContainerDTO.DiscountedProductIdList.Any() || discountContainerDTO.DiscountedProductIdList.Contains(productId));
        }
    }

    /// <summary>Orders discounts by id, the order in which they are applied.</summary>
    public class DiscountsComparer : IComparer<DiscountContainerDTO>
    {
        public int Compare(DiscountContainerDTO x, DiscountContainerDTO y) { return x.DiscountId.CompareTo(y.DiscountId); }
    }

    public class DiscountsSummaryDTO
    {
        public int DiscountId { get; set; } = -1;
        public string DiscountName { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal DiscountPercentage { get; set; }
        public decimal TotalLineAmount { get; set; }
        public int TotalNoOfLines { get; set; }
        public int Count { get; set; }
        public string DisplayChar { get; set; }
        public string Remarks { get; set; }
        public int ApprovedBy { get; set; } = -1;
        public List<string> CouponNumbers { get; set; } = new List<string>();
    }

    public class DiscountCouponsDTO
    {
        public enum SearchByParameters { TRANSACTION_ID, TRX_ID, TRX_LINE_ID, SITE_ID }

        public int CouponSetId { get; set; } = -1;
        public int DiscountCouponHeaderId { get; set; } = -1;
        public int DiscountId { get; set; } = -1;
        public string FromNumber { get; set; }
        public int TransactionId { get; set; } = -1;
        public int LineId { get; set; } = -1;
        public DateTime? StartDate { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public int? Count { get; set; }
        public int UsedCount { get; set; }
        public bool IsActive { get; set; } = true;
        public int SiteId { get; set; } = -1;
    }

    public class DiscountCouponsBL
    {
        public DiscountCouponsBL(ExecutionContext executionContext, DiscountCouponsDTO discountCouponsDTO) { DiscountCouponsDTO = discountCouponsDTO; }

        public DiscountCouponsBL(ExecutionContext executionContext, string couponNumber, SqlTransaction sqlTransaction = null)
        {
            DiscountCouponsDTO = StandInTable.Select<DiscountCouponsDTO>("DiscountCoupons", DiscountCouponsListBL.Columns, "upper(FromNumber) = upper(@couponNumber)", sqlTransaction,
                new SqlParameter("@couponNumber", couponNumber ?? string.Empty)).FirstOrDefault();
        }

        public DiscountCouponsBL(ExecutionContext executionContext, int couponSetId, SqlTransaction sqlTransaction)
        {
            DiscountCouponsDTO = StandInTable.Select<DiscountCouponsDTO>("DiscountCoupons", DiscountCouponsListBL.Columns, "CouponSetId = @couponSetId", sqlTransaction,
                new SqlParameter("@couponSetId", couponSetId)).FirstOrDefault();
        }

        public DiscountCouponsDTO DiscountCouponsDTO { get; private set; }

        public void ValidateCouponApplication(int transactionId, SqlTransaction sqlTransaction = null)
        {
            ValidateCouponApplication(ServerDateTime.Now, transactionId, sqlTransaction);
        }

        /// <summary>Throws ValidationException unless the coupon exists, is active, valid on the date and not used up.</summary>
        public void ValidateCouponApplication(DateTime applicationDate, int transactionId, SqlTransaction sqlTransaction)
        {
            if (DiscountCouponsDTO == null || !DiscountCouponsDTO.IsActive)
            {
                throw new ValidationException("Invalid coupon");
            }
            if ((DiscountCouponsDTO.StartDate != null && applicationDate < DiscountCouponsDTO.StartDate)
                || (DiscountCouponsDTO.ExpiryDate != null && applicationDate > DiscountCouponsDTO.ExpiryDate))
            {
                throw new ValidationException("Coupon is not valid on " + applicationDate.ToString("yyyy-MM-dd"));
            }
            if (DiscountCouponsDTO.Count != null && DiscountCouponsDTO.UsedCount >= DiscountCouponsDTO.Count)
            {
                throw new ValidationException("Coupon already used");
            }
        }

        /// <summary>Counts one more use of the coupon set.</summary>
        public void Use(SqlTransaction sqlTransaction = null)
        {
            if (DiscountCouponsDTO != null)
            {
                DiscountCouponsDTO.UsedCount++;
                Save(sqlTransaction);
            }
        }

        public void Save(SqlTransaction sqlTransaction = null)
        {
            StandInTable.Save("DiscountCoupons", "CouponSetId", DiscountCouponsListBL.Columns, DiscountCouponsDTO, sqlTransaction);
        }
    }

    /// <summary>The search of the discount tables: each parameter finds the rows whose column holds one of its ids; a site id of -1 finds every site.</summary>
    internal static class DiscountTables
    {
        internal static string Where<TKey>(List<KeyValuePair<TKey, string>> searchParameters, Func<TKey, string> column, List<SqlParameter> parameters)
        {
            string where = "1 = 1";
            foreach (KeyValuePair<TKey, string> p in searchParameters)
            {
                List<string> names = p.Value.Split(',').Select(v =>
                {
                    parameters.Add(new SqlParameter("@p" + parameters.Count, int.Parse(v.Trim())));
                    return "@p" + (parameters.Count - 1);
                }).ToList();
                where += p.Key.ToString() == "SITE_ID" ? " and (site_id = " + names[0] + " or " + names[0] + " = -1)" : " and " + column(p.Key) + " in (" + string.Join(", ", names) + ")";
            }
            return where;
        }
    }

    public class DiscountCouponsListBL
    {
        private readonly List<DiscountCouponsDTO> discountCouponsDTOList;

        public DiscountCouponsListBL(ExecutionContext executionContext) { }
        public DiscountCouponsListBL(ExecutionContext executionContext, List<DiscountCouponsDTO> discountCouponsDTOList) { this.discountCouponsDTOList = discountCouponsDTOList; }

        /// <summary>The DTO's properties whose column in DiscountCoupons has another name.</summary>
        internal static readonly Dictionary<string, string> Columns = new Dictionary<string, string> { { "TransactionId", "TrxId" }, { "SiteId", "site_id" } };

        public List<DiscountCouponsDTO> GetDiscountCouponsDTOList(List<KeyValuePair<DiscountCouponsDTO.SearchByParameters, string>> searchParameters, SqlTransaction sqlTransaction = null)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            string where = DiscountTables.Where(searchParameters, k => k == DiscountCouponsDTO.SearchByParameters.TRX_LINE_ID ? "LineId" : "TrxId", parameters);
            return StandInTable.Select<DiscountCouponsDTO>("DiscountCoupons", Columns, where + " order by CouponSetId", sqlTransaction, parameters.ToArray());
        }

        public void Save(SqlTransaction sqlTransaction = null)
        {
            foreach (DiscountCouponsDTO discountCouponsDTO in discountCouponsDTOList)
            {
                new DiscountCouponsBL(null, discountCouponsDTO).Save(sqlTransaction);
            }
        }
    }

    public class DiscountCouponsUsedDTO
    {
        public enum SearchByParameters { TRANSACTION_ID_LIST, SITE_ID }

        public int Id { get; set; } = -1;
        public string CouponNumber { get; set; }
        public int CouponSetId { get; set; } = -1;
        public int DiscountCouponHeaderId { get; set; } = -1;
        public int TransactionId { get; set; } = -1;
        public int LineId { get; set; } = -1;
        public bool IsActive { get; set; } = true;
        public int SiteId { get; set; } = -1;
    }

    public class DiscountCouponsUsedBL
    {
        private readonly DiscountCouponsUsedDTO discountCouponsUsedDTO;

        public DiscountCouponsUsedBL(ExecutionContext executionContext, DiscountCouponsUsedDTO discountCouponsUsedDTO) { this.discountCouponsUsedDTO = discountCouponsUsedDTO; }

        public void Save(SqlTransaction sqlTransaction = null)
        {
            StandInTable.Save("DiscountCouponsUsed", "Id", DiscountCouponsUsedListBL.Columns, discountCouponsUsedDTO, sqlTransaction);
        }
    }

    public class DiscountCouponsUsedListBL
    {
        public DiscountCouponsUsedListBL(ExecutionContext executionContext) { }

        /// <summary>The DTO's properties whose column in DiscountCouponsUsed has another name.</summary>
        internal static readonly Dictionary<string, string> Columns = new Dictionary<string, string> { { "TransactionId", "TrxId" }, { "SiteId", "site_id" } };

        public List<DiscountCouponsUsedDTO> GetDiscountCouponsUsedDTOList(List<KeyValuePair<DiscountCouponsUsedDTO.SearchByParameters, string>> searchParameters, SqlTransaction sqlTransaction = null)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            string where = DiscountTables.Where(searchParameters, k => "TrxId", parameters);
            return StandInTable.Select<DiscountCouponsUsedDTO>("DiscountCouponsUsed", Columns, where + " order by Id", sqlTransaction, parameters.ToArray());
        }
    }

    public class ProductDiscountsDTO
    {
        public enum SearchByParameters { PRODUCT_ID, ACTIVE_FLAG, SITE_ID, VALID_FROM }

        public int ProductId { get; set; } = -1;
        public int DiscountId { get; set; } = -1;
        public decimal? ValidFor { get; set; }
        /// <summary>"D": ValidFor counts days, else months.</summary>
        public string ValidForDaysMonths { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public bool IsActive { get; set; } = true;
        public int SiteId { get; set; } = -1;
    }

    public class ProductDiscountsListBL
    {
        public ProductDiscountsListBL(ExecutionContext executionContext) { }

        /// <summary>VALID_FROM keeps the product discounts that have not expired at that time.</summary>
        public List<ProductDiscountsDTO> GetProductDiscountsDTOList(List<KeyValuePair<ProductDiscountsDTO.SearchByParameters, string>> searchParameters, SqlTransaction sqlTransaction = null)
        {
            IEnumerable<ProductDiscountsDTO> result = StandInRecords.Get<ProductDiscountsDTO>();
            foreach (KeyValuePair<ProductDiscountsDTO.SearchByParameters, string> p in searchParameters)
            {
                switch (p.Key)
                {
                    case ProductDiscountsDTO.SearchByParameters.PRODUCT_ID: result = result.Where(x => x.ProductId.ToString() == p.Value); break;
                    case ProductDiscountsDTO.SearchByParameters.ACTIVE_FLAG: result = result.Where(x => StandInSearch.Flag(p.Value, x.IsActive)); break;
                    case ProductDiscountsDTO.SearchByParameters.SITE_ID: result = result.Where(x => StandInSearch.Id(p.Value, x.SiteId)); break;
                    case ProductDiscountsDTO.SearchByParameters.VALID_FROM:
                        DateTime validFrom = DateTime.Parse(p.Value, System.Globalization.CultureInfo.InvariantCulture);
                        result = result.Where(x => x.ExpiryDate == null || x.ExpiryDate >= validFrom);
                        break;
                }
            }
            return result.Select(StandInSearch.Copy).ToList();
        }
    }

    public class TransactionDiscountsDTO
    {
        public enum SearchByParameters { TRANSACTION_ID, SITE_ID }

        public int TransactionDiscountId { get; set; } = -1;
        public int TransactionId { get; set; } = -1;
        public int LineId { get; set; } = -1;
        public int DiscountId { get; set; } = -1;
        public decimal? DiscountPercentage { get; set; }
        public decimal? DiscountAmount { get; set; }
        public string Remarks { get; set; }
        public int ApprovedBy { get; set; } = -1;
        public DiscountApplicability Applicability { get; set; }
        public DiscountCouponsUsedDTO DiscountCouponsUsedDTO { get; set; }
        public int SiteId { get; set; } = -1;
    }

    public class TransactionDiscountsBL
    {
        private readonly TransactionDiscountsDTO transactionDiscountsDTO;

        public TransactionDiscountsBL(ExecutionContext executionContext, TransactionDiscountsDTO transactionDiscountsDTO) { this.transactionDiscountsDTO = transactionDiscountsDTO; }

        /// <summary>Saves the discount row and its used coupon.</summary>
        public void Save(SqlTransaction sqlTransaction = null)
        {
            if (transactionDiscountsDTO.DiscountCouponsUsedDTO != null)
            {
                new DiscountCouponsUsedBL(null, transactionDiscountsDTO.DiscountCouponsUsedDTO).Save(sqlTransaction);
            }
            StandInTable.Save("TrxDiscounts", "TransactionDiscountId", TransactionDiscountsListBL.Columns, transactionDiscountsDTO, sqlTransaction);
        }

        public void Delete(SqlTransaction sqlTransaction = null)
        {
            new DataAccessHandler().executeUpdateQuery("delete from TrxDiscounts where TrxDiscountId = @id", new[] { new SqlParameter("@id", transactionDiscountsDTO.TransactionDiscountId) }, sqlTransaction);
        }
    }

    public class TransactionDiscountsListBL
    {
        public TransactionDiscountsListBL(ExecutionContext executionContext) { }

        /// <summary>The DTO's properties whose column in TrxDiscounts has another name.</summary>
        internal static readonly Dictionary<string, string> Columns = new Dictionary<string, string>
        {
            { "TransactionDiscountId", "TrxDiscountId" }, { "TransactionId", "TrxId" }, { "SiteId", "site_id" }
        };

        /// <summary>With child records each discount has the active used coupon of its line whose coupon set gives that discount.</summary>
        public List<TransactionDiscountsDTO> GetTransactionDiscountsDTOList(List<KeyValuePair<TransactionDiscountsDTO.SearchByParameters, string>> searchParameters, SqlTransaction sqlTransaction = null, bool loadChildRecords = false)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            string where = DiscountTables.Where(searchParameters, k => "TrxId", parameters);
            List<TransactionDiscountsDTO> list = StandInTable.Select<TransactionDiscountsDTO>("TrxDiscounts", Columns, where + " order by TrxDiscountId", sqlTransaction, parameters.ToArray());
            foreach (TransactionDiscountsDTO discount in loadChildRecords ? list : new List<TransactionDiscountsDTO>())
            {
                discount.DiscountCouponsUsedDTO = StandInTable.Select<DiscountCouponsUsedDTO>("DiscountCouponsUsed", DiscountCouponsUsedListBL.Columns,
                    "TrxId = @trxId and LineId = @lineId and IsActive = 1 and CouponSetId in (select CouponSetId from DiscountCoupons where DiscountId = @discountId) order by Id", sqlTransaction,
                    new SqlParameter("@trxId", discount.TransactionId), new SqlParameter("@lineId", discount.LineId), new SqlParameter("@discountId", discount.DiscountId)).FirstOrDefault();
            }
            return list;
        }
    }
}

namespace Meldavel.Fennetix.Discounts
{
    using TransactionLine = Meldavel.Fennetix.Transaction.Transaction.TransactionLine;

    /// <summary>
    /// One application of a discount: lines that fill its purchase criteria (one line per criteria
    /// product id) and the lines it discounts. Complete when every criteria is filled and a line is
    /// discounted; Apply takes the discount amount (spread by discountable amount) or else the
    /// discount percentage off the discounted lines and marks the criteria lines.
    /// </summary>
    public class DiscountedLineCollection
    {
        private readonly ExecutionContext executionContext;
        private readonly DiscountContainerDTO discountContainerDTO;
        private readonly Dictionary<int, TransactionLine> criteriaLines = new Dictionary<int, TransactionLine>();
        private readonly List<TransactionLine> discountedLines = new List<TransactionLine>();

        public DiscountedLineCollection(ExecutionContext executionContext, DiscountContainerDTO discountContainerDTO)
        {
            this.executionContext = executionContext;
            this.discountContainerDTO = discountContainerDTO;
        }

        /// <summary>Takes the line (returns null) when it fills an open criteria or is a discounted product; else hands it back.</summary>
        public TransactionLine Add(TransactionLine transactionLine)
        {
            if (criteriaLines.ContainsValue(transactionLine) || discountedLines.Contains(transactionLine))
            {
                return transactionLine;
            }
            List<int> criteria = discountContainerDTO.PurchaseCriteriaProductIdList ?? new List<int>();
            if (criteria.Contains(transactionLine.ProductID) && !criteriaLines.ContainsKey(transactionLine.ProductID))
            {
                criteriaLines[transactionLine.ProductID] = transactionLine;
                return null;
            }
            if (DiscountContainerList.IsDiscounted(executionContext, discountContainerDTO.DiscountId, transactionLine.ProductID))
            {
                discountedLines.Add(transactionLine);
                return null;
            }
            return transactionLine;
        }

        public bool IsComplete()
        {
            List<int> criteria = discountContainerDTO.PurchaseCriteriaProductIdList ?? new List<int>();
            return criteria.All(criteriaLines.ContainsKey) && discountedLines.Any();
        }

        public void Apply(decimal discountAmount, string remarks, int approvedBy, DiscountApplicability discountApplicability)
        {
            foreach (TransactionLine criteriaLine in criteriaLines.Values)
            {
                criteriaLine.DiscountQualifierList.Add(discountContainerDTO.DiscountId);
            }
            decimal total = discountedLines.Sum(x => x.GetDiscountableAmount());
            decimal applied = 0;
            foreach (TransactionLine line in discountedLines)
            {
                decimal discountable = line.GetDiscountableAmount();
                decimal lineDiscount = discountAmount > 0
                    ? (total > 0 ? Math.Round(discountAmount * discountable / total, 2) : 0)
                    : Math.Round(discountable * (discountContainerDTO.DiscountPercentage ?? 0) / 100, 2);
                line.ApplyDiscountAmount(discountContainerDTO.DiscountId, lineDiscount, remarks, approvedBy, discountApplicability);
                applied += discountable - line.GetDiscountableAmount();
            }
            decimal fraction = Math.Min(discountAmount, total) - applied;
            TransactionLine lastLine = discountedLines.LastOrDefault();
            if (discountAmount > 0 && fraction != 0 && lastLine != null && lastLine.CanAdjustFractionDiscountAmount(discountContainerDTO.DiscountId))
            {
                lastLine.AdjustFractionDiscountAmount(discountContainerDTO.DiscountId, fraction);
            }
        }

        public override string ToString()
        {
            return "Discount " + discountContainerDTO.DiscountId + ": criteria lines " + criteriaLines.Count + ", discounted lines " + discountedLines.Count;
        }
    }
}
