// Stand-ins of the discounts module that work on this library's Transaction.TransactionLine, kept apart
// from Meldavel.Fennetix.Discounts.cs because they compile only together with the Transaction files:
// DiscountedLineCollection (Meldavel.Fennetix.Discounts), which fills a discount's purchase criteria with
// transaction lines and spreads the discount over its discounted lines, and DiscountApplicationHistoryDTO
// (Meldavel.Fennetix.Transaction, the namespace every file that uses it sees), one discount or coupon
// applied to a transaction.
using System;
using System.Collections.Generic;
using System.Linq;
using Meldavel.Core.Utilities;
using TransactionLine = Meldavel.Fennetix.Transaction.Transaction.TransactionLine;

namespace Meldavel.Fennetix.Discounts
{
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

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>One discount or coupon applied to the transaction; to one line when TransactionLineBL is set.</summary>
    public class DiscountApplicationHistoryDTO
    {
        public int DiscountId { get; set; } = -1;
        public string CouponNumber { get; set; }
        public decimal? VariableDiscountAmount { get; set; }
        public string Remarks { get; set; }
        public int ApprovedBy { get; set; } = -1;
        public bool IsCancelled { get; set; }
        public Transaction.TransactionLine TransactionLineBL { get; set; }
        public string TransactionLineGuid { get; set; }
    }
}
