using System.Collections.Generic;
using System.Threading.Tasks;
using Meldavel.Core.Utilities;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Reaches the transactions of another site (the virtual store) through the platform's web server
    /// </summary>
    public class TransactionWebDataHandler : RemoteUseCases
    {
        private static readonly Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private const string TRANSACTIONS_URL = "api/Transaction/Transactions";
        private readonly int siteId;

        /// <summary>
        /// Parameterized constructor: siteId is the site whose transactions are reached
        /// </summary>
        public TransactionWebDataHandler(ExecutionContext executionContext, int siteId)
            : base(executionContext)
        {
            log.LogMethodEntry(executionContext, siteId);
            this.siteId = siteId;
            log.LogMethodExit();
        }

        /// <summary>
        /// Posts the transaction to the site's server, which saves it when its SaveTransaction flag is set;
        /// returns the transaction as the server answers it. A failure of the server throws, before the caller commits.
        /// </summary>
        public TransactionDTO UpdateTransaction(TransactionDTO transactionDTO)
        {
            log.LogMethodEntry(transactionDTO);
            string relativeUrl = TRANSACTIONS_URL + "?siteId=" + siteId;
            // The post runs on a pool thread, so a caller on a window's thread waits for it without blocking its completion.
            List<TransactionDTO> answer = Task.Run(() => Post<List<TransactionDTO>>(relativeUrl, new List<TransactionDTO>() { transactionDTO })).GetAwaiter().GetResult();
            TransactionDTO result = answer != null && answer.Count > 0 ? answer[0] : null;
            log.LogMethodExit(result);
            return result;
        }
    }
}
