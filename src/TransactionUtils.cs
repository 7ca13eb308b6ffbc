/*
 * Sets up shared state for transaction handling: the constructor caches the environment and reader
 * device taken from the given Utilities, the cash-drawer flag starts true, and both transaction
 * ids start at -1.
 */
using Meldavel.Core.Utilities;
using System.Data.SqlClient;
using System.Windows.Forms;
using Meldavel.Fennetix.Transaction;
using Meldavel.Fennetix.Device;
using Meldavel.Core.GenericUtilities;
using System.Drawing.Printing;
using Meldavel.Fennetix.Site;
using Meldavel.Fennetix.Customer;

namespace Meldavel.Fennetix.Transaction
{
    public partial class TransactionUtils
    {
        Utilities Utilities;
        FennetixEnv FennetixEnv;
        PrintDocument MyPrintDocument;
        public int ReversalTransactionId { get { return reversalTransactionId; } }
        public Meldavel.Core.Utilities.DeviceClass ReaderDevice;
        bool openCashDrawer;
        public bool OpenCashDrawer { get { return openCashDrawer; } }

        /// <summary>
        /// Being static, one logger serves every instance, keyed by reflection to the declaring
        /// type.
        /// </summary>
        private static readonly Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// -1 means no id has been set, so ReversalTransactionId returns -1 until
        /// reversalTransactionId changes.
        /// </summary>
        int transactionId = -1;
        int reversalTransactionId = -1;
        double reversalAmount = 0;

        public TransactionUtils(Meldavel.Core.Utilities.Utilities FennetixUtilities)
        {
            log.LogMethodEntry(FennetixUtilities);
            Utilities = FennetixUtilities;
            // A null argument fails here with NullReferenceException, after the entry has already
            // been logged.
            FennetixEnv = Utilities.FennetixEnv;
            openCashDrawer = true;
            ReaderDevice = Utilities.ReaderDevice;
            log.LogMethodExit();
        }
    }
}
