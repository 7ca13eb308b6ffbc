/*
 * Tests how line discounts are capped and which discounts a line accepts. The constructor writes
 * four discounts to DiscountContainerDTO.json in a new temporary folder and points
 * FENNETIX_DATA_FOLDER there, so every DiscountContainerList lookup reads that file. Line builds a
 * valid line for product 10 with the given amount.
 */
using System;
using System.IO;
using System.Linq;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Discounts;
using Xunit;

namespace Meldavel.Fennetix.Transaction.Tests
{
    /// <summary>Line discounts: what a line can take and how much of it.</summary>
    public class TransactionTests
    {
        private static readonly ExecutionContext site1 = new ExecutionContext("clerk", 1, 1, -1, -1, false, -1);

        public TransactionTests()
        {
            string folder = Path.Combine(Path.GetTempPath(), "fennetix-transactions-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            // Discount 3 leaves AllowMultipleApplication unset. Discount 4 lists only product 20.
            File.WriteAllText(Path.Combine(folder, "DiscountContainerDTO.json"), @"[ { 'DiscountId': 1, 'DiscountName': 'Ten off', 'AllowMultipleApplication': true },
                { 'DiscountId': 2, 'DiscountName': 'Birthday', 'AllowMultipleApplication': true }, { 'DiscountId': 3, 'DiscountName': 'Happy hour' },
                { 'DiscountId': 4, 'DiscountName': 'Drinks', 'AllowMultipleApplication': true, 'DiscountedProductIdList': [ 20 ] } ]");
            Environment.SetEnvironmentVariable("FENNETIX_DATA_FOLDER", folder);
        }

        private static Transaction.TransactionLine Line(double amount)
        {
            return new Transaction.TransactionLine { ProductID = 10, LineAmount = amount, LineValid = true };
        }

        [Fact]
        public void LineDiscountsAreCappedAtWhatIsLeftOnTheLine()
        {
            Transaction.TransactionLine line = Line(40);
            line.ApplyDiscountAmount(1, 10, "r", -1, DiscountApplicability.LINE);
            // On a 40 line, discount 1 takes 10 and leaves 30. Discount 2 asks for 38 but is
            // capped at the remaining 30, and the third request finds nothing left. Only two
            // entries are recorded: 10/40 is 25% and 30/40 is 75%.
            line.ApplyDiscountAmount(2, 38, "r", -1, DiscountApplicability.LINE);
            line.ApplyDiscountAmount(1, 5, "r", -1, DiscountApplicability.LINE);
            Assert.Equal(new decimal?[] { 10, 30 }, line.TransactionDiscountsDTOList.Select(d => d.DiscountAmount));
            Assert.Equal(new decimal?[] { 25, 75 }, line.TransactionDiscountsDTOList.Select(d => d.DiscountPercentage));
            // The applied total is 40, so nothing discountable remains.
            Assert.Equal(new[] { 40m, 0m }, new[] { line.GetDiscountAmount(), line.GetDiscountableAmount() });
        }

        [Fact]
        public void LineTakesOnlyDiscountsOfItsProductAndCombinesOnlyDiscountsThatAllowIt()
        {
            DiscountContainerDTO tenOff = DiscountContainerList.GetDiscountContainerDTO(site1, 1);
            DiscountContainerDTO happyHour = DiscountContainerList.GetDiscountContainerDTO(site1, 3);
            // Discount 4 covers only product 20, and this line is product 10.
            Assert.False(Line(40).CanBeDiscounted(site1, DiscountContainerList.GetDiscountContainerDTO(site1, 4)));
            // A line with a zero amount takes no discount.
            Assert.False(Line(0).CanBeDiscounted(site1, tenOff));
            Transaction.TransactionLine line = Line(40);
            line.ApplyDiscountAmount(1, 10, "r", -1, DiscountApplicability.LINE);
            // With discount 1 already applied, discount 2 is accepted because it allows multiple
            // application. Discount 3 does not allow it and is refused.
            Assert.True(line.CanBeDiscounted(site1, DiscountContainerList.GetDiscountContainerDTO(site1, 2)));
            Assert.False(line.CanBeDiscounted(site1, happyHour));
            Transaction.TransactionLine criteriaLine = Line(40);
            // Putting 3 in DiscountQualifierList makes the line refuse discount 1.
            criteriaLine.DiscountQualifierList.Add(3);
            Assert.False(criteriaLine.CanBeDiscounted(site1, tenOff));
        }
    }
}
