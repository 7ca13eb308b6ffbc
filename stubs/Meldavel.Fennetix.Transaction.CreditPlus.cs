// Stand-in for the credit plus consumption rules that the Transaction files use (CreditPlus,
// Meldavel.Fennetix.Transaction), kept apart from Meldavel.Fennetix.Transaction.cs because it takes this
// library's Transaction and so compiles only together with the Transaction files. Credit plus
// balances and consumption rules are not held here: no product gets a credit plus price, and a
// deduction is refused.
namespace Meldavel.Fennetix.Transaction
{
    using System.Data.SqlClient;
    using Meldavel.Core.Utilities;

    public class CreditPlus
    {
        public CreditPlus(Meldavel.Core.Utilities.Utilities utilities) { }

        /// <summary>-1: no credit plus consumption applies to the product.</summary>
        public double getPromotionPriceForProduct(int cardId, int productId, int posTypeId, Transaction transaction,
                                                  ref int creditPlusConsumptionId, ref bool fullConsumption, ref int orderTypeId)
        {
            return -1;
        }

        /// <summary>True when no line of the transaction uses a credit plus consumption, so there is nothing to deduct.</summary>
        public bool deductCreditPlusConsumptionBalance(Transaction transaction, SqlTransaction sqlTransaction)
        {
            return transaction.TrxLines.TrueForAll(line => line.CreditPlusConsumptionId == -1);
        }

        public void deductCreditPlus(int transactionId, int cardId, double creditPlusToDeduct, Transaction transaction, SqlTransaction sqlTransaction,
                                     int posTypeId, string loginId, int splitId, string paymentModeOTP)
        {
            if (creditPlusToDeduct != 0)
            {
                throw new ValidationException("Card has no credit plus balance");
            }
        }
    }
}
