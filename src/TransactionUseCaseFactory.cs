using Meldavel.Core.Utilities;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Gives the use cases of transactions
    /// </summary>
    public static class TransactionUseCaseFactory
    {
        private static readonly Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Returns the use cases of transactions, run in this process on the library's own classes
        /// </summary>
        public static ITransactionUseCases GetTransactionUseCases(ExecutionContext executionContext)
        {
            log.LogMethodEntry(executionContext);
            ITransactionUseCases result = new LocalTransactionUseCases(executionContext);
            log.LogMethodExit(result);
            return result;
        }
    }
}
