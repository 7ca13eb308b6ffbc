/*
 * Reads reservation summaries for one execution context, either as one page of records or as a
 * count for the same kind of search parameters. Each public method looks up the customer
 * encryption pass phrase setting for that context. It then builds a new data handler from that
 * setting and the caller's transaction and delegates the query to it. No handler or result is kept
 * between calls. Callers can pair the two methods to page through results and show how many match.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using Meldavel.Core.Utilities;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// ReservationSummaryViewBL
    /// </summary>
    public class ReservationSummaryViewBL
    {
        private static readonly Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Set once in the constructor and passed to every settings lookup and data handler call,
        /// so all queries run under the same context.
        /// </summary>
        private ExecutionContext executionContext;

        /// <summary>
        /// Parameterized Constructor
        /// </summary>
        /// <param name="executionContext">execution context</param>
        public ReservationSummaryViewBL(ExecutionContext executionContext)
        {
            log.LogMethodEntry(executionContext);
            this.executionContext = executionContext;
            log.LogMethodExit();
        }

        /// <summary>
        /// Gets the ReservationSummaryViewDTO List
        /// </summary>
        /// <param name="searchByParameterList">searchByParameterList</param>
        /// <param name="sqlTrx">SqlTransaction object</param>
        /// <param name="pageNumber">pageNumber</param>
        /// <param name="pageSize">pageSize</param>
        /// <returns>Returns List of ReservationSummaryViewDTO</returns>
        public List<ReservationSummaryViewDTO> GetReservationSummaryViewDTOList(List<KeyValuePair<ReservationSummaryViewDTO.SearchByParameters, string>> searchByParameterList, SqlTransaction sqlTrx, int pageNumber = 0, int pageSize = 50)
        {
            log.LogMethodEntry(searchByParameterList, sqlTrx, pageNumber, pageSize);
            // Read for this context on every call and handed to the new handler together with the
            // caller's transaction.
            string encryptionPasskey = FennetixDefaultContainerList.GetFennetixDefault(executionContext, "CUSTOMER_ENCRYPTION_PASS_PHRASE");
            List<ReservationSummaryViewDTO> returnList = new List<ReservationSummaryViewDTO>();
            ReservationSummaryViewDataHandler reservationViewDataHandler = new ReservationSummaryViewDataHandler(encryptionPasskey, sqlTrx);
            // The page number and page size pass through unchanged. With the defaults a caller
            // asks for page 0 with a page size of 50.
            returnList = reservationViewDataHandler.GetReservationSummaryViewDTOList(executionContext, searchByParameterList, pageNumber, pageSize);
            log.LogMethodExit(returnList);
            return returnList;
        }

        /// <summary>
        /// Gets the Reservation count
        /// </summary>
        /// <param name="searchByParameterList">searchByParameterList</param>
        /// <param name="sqlTrx">SqlTransaction object</param>
        /// <returns></returns>
        public int GetReservationSummaryViewCount(List<KeyValuePair<ReservationSummaryViewDTO.SearchByParameters, string>> searchByParameterList, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(searchByParameterList, sqlTrx);
            // Same setting lookup as the list method, so both methods build their handler the same
            // way.
            string encryptionPasskey = FennetixDefaultContainerList.GetFennetixDefault(executionContext, "CUSTOMER_ENCRYPTION_PASS_PHRASE");
            int returnValue = 0;
            ReservationSummaryViewDataHandler reservationViewDataHandler = new ReservationSummaryViewDataHandler(encryptionPasskey, sqlTrx);
            // The same kind of search list is used, but no paging arguments are passed, unlike the
            // list method.
            returnValue = reservationViewDataHandler.GetReservationSummaryViewCount(executionContext, searchByParameterList);
            log.LogMethodExit(returnValue);
            return returnValue;
        }
    }
}
