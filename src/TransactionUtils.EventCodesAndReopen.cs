/*
 * Holds transaction helpers for four jobs: price-override checks along a line's parent chain,
 * turning an event code into a loaded Transaction, checking waiver capacity, and reopening a saved
 * transaction under a new id. An event code is handled either as a booking reference through
 * ReservationListBL/ReservationBL or as a transaction OTP through ValidTransactionEventCode, which
 * returns the matching trxId or -1; CreateTransactionFromTransactionOTP builds on that and throws
 * when nothing matches. GetEventCodeWaiverSetDTOList, GetEventCodeTransaction and
 * CanAddToEventCode all choose between these two paths. ReopenTransaction runs every write in one
 * SQL transaction: either the caller's or one it opens, commits or rolls back, and disposes
 * itself. Every method reads the shared Utilities instance for its execution context, site and
 * database helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Customer;

namespace Meldavel.Fennetix.Transaction
{
    public partial class TransactionUtils
    {

        /// <summary>
        /// Get the status of Price Override from transaction line
        /// if child have allow override allowed then it returns true.
        /// Else recursively calls the parents and returns true
        /// if any parent has allow price override allowed.
        /// </summary>
        public static bool CanStopProductPriceOverRide(Transaction.TransactionLine trxLine)
        {
            // Returns true only when the line itself has AllowPriceOverride set to true and some
            // ancestor is a COMBO with a nonzero price. A top-level line with no ParentLine always
            // gives false. Example: line → parent (non-combo, price 5) → grandparent (COMBO, price
            // 10) gives true, because ComboParentHasPrice keeps climbing past the non-combo
            // parent.
            log.LogMethodEntry(trxLine);
            bool result = false;
            if (trxLine.AllowPriceOverride == true)
            {
                if (trxLine.ParentLine != null)
                {
                    //Check if parent has price and enable only for combo
                    bool parentCheckStatus = ComboParentHasPrice(trxLine.ParentLine);
                    if (parentCheckStatus)
                    {
                        result = true;
                    }
                }
            }
            log.LogMethodExit(result);
            return result;
        }
        /// <summary>
        /// Walks up the ParentLine chain recursively and stops at the first COMBO line whose Price
        /// is not zero. A COMBO priced 0 does not end the walk; its own parent is checked next. The
        /// result is false once the chain runs out.
        /// </summary>
        private static bool ComboParentHasPrice(Transaction.TransactionLine parentLine)
        {
            log.LogMethodEntry(parentLine);
            bool result = false;
            // The string comparison is ordinal and case-sensitive, so only the exact code "COMBO"
            // counts as a combo here.
            if ((parentLine.ProductTypeCode == "COMBO") && (parentLine.Price != 0))
            {
                result = true;
            }
            else if (parentLine.ParentLine != null)
            {
                result = ComboParentHasPrice(parentLine.ParentLine);
            }
            log.LogMethodExit(result);
            return result;
        }
        public void SetStatusAsSystemAbandoned(int transactionId, System.Data.SqlClient.SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(transactionId, sqlTrx);
            // Ids of -1 or below skip the update, while 0 still runs it. The WHERE clause changes
            // a header only if its status is currently CANCELLED. Any other status, or an id with
            // no row, updates nothing, and the call stays silent about it.
            if (transactionId > -1)
            {
                Utilities.executeNonQuery("Update trx_header set status = 'SYSTEMABANDONED' where status = 'CANCELLED' and trxId = @trxId", sqlTrx,
                                                                                                                     new System.Data.SqlClient.SqlParameter("@trxId", transactionId));
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Updates the available quantity of the products of a cancelled transaction
        /// </summary>
        /// <param name="TrxId"></param>
        /// <param name="sqlTrx"></param>
        public void UpdateAvailableQuantityForCancelledTransaction(int TrxId, System.Data.SqlClient.SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(TrxId, sqlTrx);
            // Passing the caller's sqlTrx makes the stock adjustment commit or roll back together
            // with the caller's other writes.
            Meldavel.Fennetix.Product.ProductsAvailabilityBL productsAvailabilityBL = new Meldavel.Fennetix.Product.ProductsAvailabilityBL(Utilities.ExecutionContext, sqlTrx);
            int updatedCount = productsAvailabilityBL.UpdateAvailableQuantityForCancelledTransaction(TrxId);
            log.LogMethodExit();
        }

        /// <summary>
        /// Loads the booking attendees of the transaction
        /// </summary>
        /// <param name="trx"></param>
        /// <param name="sqlTrx"></param>
        internal void LoadAttendeeDetails(Transaction trx, System.Data.SqlClient.SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(trx);
            // Only a saved transaction (id above 0) is looked up. For an unsaved one,
            // trx.BookingAttendeeList is left exactly as it was.
            if (trx.Trx_id > 0)
            {
                BookingAttendeeList bookingAttendeeList = new BookingAttendeeList(Utilities.ExecutionContext);
                List<KeyValuePair<BookingAttendeeDTO.SearchByParameters, string>> searchParameters = new List<KeyValuePair<BookingAttendeeDTO.SearchByParameters, string>>();
                // Attendees are filtered by the execution context's site and by this transaction's
                // id. The result replaces the list on trx outright.
                searchParameters.Add(new KeyValuePair<BookingAttendeeDTO.SearchByParameters, string>(BookingAttendeeDTO.SearchByParameters.SITE_ID, Utilities.ExecutionContext.GetSiteId().ToString()));
                searchParameters.Add(new KeyValuePair<BookingAttendeeDTO.SearchByParameters, string>(BookingAttendeeDTO.SearchByParameters.TRX_ID, trx.Trx_id.ToString()));
                trx.BookingAttendeeList = bookingAttendeeList.GetAllBookingAttendeeList(searchParameters, sqlTrx);
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Gets the waiver sets of the transaction for a specified event code
        /// </summary>
        /// <param name="eventCode"></param>
        /// <returns></returns>
        public System.Collections.Generic.List<Meldavel.Fennetix.Waiver.WaiverSetDTO> GetEventCodeWaiverSetDTOList(string eventCode)
        {
            log.LogMethodEntry(eventCode);
            System.Collections.Generic.List<Meldavel.Fennetix.Waiver.WaiverSetDTO> returnValue = null;
            // An empty code is rejected before any database lookup.
            if (string.IsNullOrEmpty(eventCode))
            {
                throw new Meldavel.Core.Utilities.ValidationException(Languages.MessageContainerList.GetMessage(Utilities.ExecutionContext, 2339));//'Event code/Booking reference/TransactionOTP' cannot be empty
            }
            ReservationListBL reservationListBL = new ReservationListBL(Utilities.ExecutionContext);
            Transaction bookingTransaction = null;
            // A code that ReservationListBL accepts is loaded through its reservation. Any other
            // code is treated as a transaction OTP. That path throws a ValidationException when no
            // live transaction matches, so an unknown code fails there instead of yielding null.
            if (reservationListBL.ValidEventCode(eventCode))
            {
                bookingTransaction = CreateTransactionFromReservationCode(eventCode);
            }
            else
            {
                bookingTransaction = CreateTransactionFromTransactionOTP(eventCode);
            }
            // A null transaction, which can only come from the reservation path, returns null and
            // not an empty list.
            if (bookingTransaction != null)
            {
                returnValue = bookingTransaction.GetWaiverSetDTOList();
            }
            log.LogMethodExit(returnValue);
            return returnValue;
        }
        /// <summary>
        /// Create transaction for a specified event code
        /// </summary>
        /// <param name="eventCode"></param>
        /// <returns></returns>
        public Transaction CreateTransactionFromReservationCode(string eventCode)
        {
            log.LogMethodEntry(eventCode);
            if (string.IsNullOrEmpty(eventCode))
            {
                throw new Meldavel.Core.Utilities.ValidationException(Languages.MessageContainerList.GetMessage(Utilities.ExecutionContext, 2603));//'Booking Reference' cannot be empty
            }
            Transaction bookingTransaction = null;
            // ReservationBL resolves the reservation from the code itself. Its BookingTransaction
            // is returned unchanged, and GetEventCodeTransaction treats a null here as the cue to
            // try the OTP path.
            ReservationBL reservationBL = new ReservationBL(Utilities.ExecutionContext, Utilities, eventCode);

            bookingTransaction = reservationBL.BookingTransaction;            
            log.LogMethodExit(bookingTransaction);
            return bookingTransaction;
        }

        /// <summary>
        /// Checks if the event code is valid
        /// </summary>
        /// <param name="eventCode"></param>
        /// <returns></returns>
        public int ValidTransactionEventCode(string eventCode)
        {
            log.LogMethodEntry(eventCode);
            int returnValue = -1;
            if (string.IsNullOrEmpty(eventCode))
            {
                throw new Meldavel.Core.Utilities.ValidationException(Languages.MessageContainerList.GetMessage(Utilities.ExecutionContext, 2604));//'Event code' cannot be empty
            }
            // Matches the OTP on headers from the context site, or from any site when the context
            // site is -1, because then "@siteId = -1" is true for every row. Cancelled and
            // system-abandoned headers are excluded. So are headers whose TrxDate is earlier than
            // the database server's current time. Only transactions dated now or later qualify.
            System.Data.DataTable eventCodeTransaction = Utilities.executeDataTable(@"Select trxId 
                                                             from trx_header th
                                                            where th.TransactionOTP = @trxOTP
                                                              and (th.site_id = @siteId OR @siteId = -1)
                                                              and th.Status not in ('SYSTEMABANDONED','CANCELLED')
                                                              and th.TrxDate >= getdate()
                                                            ",
                                                                                                                     new System.Data.SqlClient.SqlParameter("@trxOTP", eventCode),
                                                                                                                     new System.Data.SqlClient.SqlParameter("@siteId", Utilities.ExecutionContext.GetSiteId()));
            log.LogVariableState("dtTrx", eventCodeTransaction);
            if (eventCodeTransaction != null && eventCodeTransaction.Rows.Count > 0)
            {
                // When several headers match, the first row is taken. The query has no ORDER BY,
                // so it does not fix which one comes first. With no match the method keeps its -1
                // result, and callers test for "> -1".
                returnValue = Convert.ToInt32(eventCodeTransaction.Rows[0]["trxId"]);
            }
            log.LogMethodExit(returnValue);
            return returnValue;
        }

        /// <summary>
        /// Tries the code as a booking reference first and falls back to the OTP only when that
        /// gives null. An empty code throws from the first call with its own message. A code that
        /// matches neither ends in the OTP path's ValidationException.
        /// </summary>
        public Transaction GetEventCodeTransaction(string eventCode)
        {
            log.LogMethodEntry(eventCode);
            Transaction returnValue = null;
            returnValue = CreateTransactionFromReservationCode(eventCode);
            if (returnValue == null)
            {
                returnValue = CreateTransactionFromTransactionOTP(eventCode);
            }
            log.LogMethodExit(returnValue);
            return returnValue;
        }

        /// <summary>
        /// Create the transaction from transaction OTP
        /// </summary>
        /// <param name="eventCode"></param>
        /// <returns></returns>
        public Transaction CreateTransactionFromTransactionOTP(string eventCode)
        {
            log.LogMethodEntry(eventCode);
            Transaction returnValue = null;
            if (string.IsNullOrEmpty(eventCode))
            {
                throw new Meldavel.Core.Utilities.ValidationException(Languages.MessageContainerList.GetMessage(Utilities.ExecutionContext, 2604));//'Event code' cannot be empty
            }
            // The -1 sentinel from ValidTransactionEventCode means no live, current-or-future
            // transaction has this OTP. That case is reported with the same message as an empty
            // code.
            int transactionId = ValidTransactionEventCode(eventCode);
            if (transactionId > -1)
            {
                returnValue = CreateTransactionFromDB(transactionId, Utilities, false, false);
            }
            else
            {
                throw new Meldavel.Core.Utilities.ValidationException(Languages.MessageContainerList.GetMessage(Utilities.ExecutionContext, 2604));//'Event code' cannot be empty
            }
            log.LogMethodExit(returnValue);
            return returnValue;
        }
        /// <summary>
        /// Checks if more guest can be added to the specified transaction
        /// </summary>
        /// <param name="eventCode"></param>
        /// <param name="customerDTOList"></param>
        /// <returns></returns>
        public bool CanAddToEventCode(string eventCode, System.Collections.Generic.List<Meldavel.Fennetix.Customer.CustomerDTO> customerDTOList)
        {
            // The result starts as true and is lowered only by the checks below. With the
            // CHECK_WAIVER_REGISTRATION_COUNT_FOR_TRANSACTION default off (it reads as false when
            // unset), any valid code is accepted whatever customers are passed.
            log.LogMethodEntry(eventCode, customerDTOList);
            bool result = true;
            bool isBookingRefereceValid = false;
            bool isTransactionOTPValid = false;
            int transactionId = -1;
            ReservationListBL reservationListBL = new ReservationListBL(Utilities.ExecutionContext);

            // The OTP lookup runs only when the code is not a booking reference, and the id it
            // finds is kept for reuse below. An empty code that is not a booking reference reaches
            // ValidTransactionEventCode and throws there.
            if (reservationListBL.ValidEventCode(eventCode))
            {
                isBookingRefereceValid = true;
            }
            else
            {
                transactionId = ValidTransactionEventCode(eventCode);
                if (transactionId > -1)
                {
                    isTransactionOTPValid = true;
                }
            }
            if (!isBookingRefereceValid && !isTransactionOTPValid)
            {
                result = false;
            }
            else if (Meldavel.Core.Utilities.FennetixDefaultContainerList.GetFennetixDefault<bool>(Utilities.ExecutionContext,
                                                                                               "CHECK_WAIVER_REGISTRATION_COUNT_FOR_TRANSACTION",
                                                                                               false))
            {
                // A null or empty customer list has nothing to count, so the result stays true.
                if (customerDTOList != null && customerDTOList.Any())
                {
                    Transaction eventCodeTransaction = null;
                    // On the OTP path the transaction id already found is loaded directly, which
                    // avoids a second OTP query. A booking reference is loaded through its
                    // reservation instead.
                    if (isTransactionOTPValid)
                    {
                        eventCodeTransaction = CreateTransactionFromDB(transactionId, Utilities, false, false);
                    }
                    else
                    {
                        eventCodeTransaction = CreateTransactionFromReservationCode(eventCode);

                    }
                    if (eventCodeTransaction != null)
                    {
                        // Customers are copied into a new list, so the removals below never change
                        // the caller's customerDTOList.
                        System.Collections.Generic.List<CustomerDTO> custList = new System.Collections.Generic.List<CustomerDTO>(customerDTOList);
                        System.Collections.Generic.List<int> mappedCustomerIdList = eventCodeTransaction.GetMappedCustomerIdListForWaiver();
                        if (mappedCustomerIdList != null && mappedCustomerIdList.Any())
                        {
                            for (int i = 0; i < custList.Count; i++)
                            {
                                // Removes customers already mapped to a waiver on this
                                // transaction. The i-- after RemoveAt makes the loop revisit the
                                // index that the next element slid into. Example: ids [1,2,3] with
                                // mapped [2]: at i=1 id 2 is removed, i drops back to 0, the loop
                                // step moves it to 1, and id 3 is checked.
                                if (mappedCustomerIdList.Exists(custId => custId == custList[i].Id))
                                {
                                    custList.RemoveAt(i);
                                    i--;
                                }
                            }
                        }
                        log.LogVariableState("custList", custList);
                        if (custList != null && custList.Any())
                        {
                            System.Collections.Generic.List<Transaction.TransactionLine> trxLineList = eventCodeTransaction.GetTransactionLinesPendingWaiverSign();
                            log.LogVariableState("trxLineList.Count",trxLineList.Count);
                            // Each unmapped customer needs its own line still waiting for a waiver
                            // signature. Example: 3 unmapped customers against 2 pending lines
                            // gives false; 2 against 2 stays true.
                            if (trxLineList != null && trxLineList.Count < custList.Count)
                            {
                                result = false;
                            }
                        }
                    }
                    else
                    {
                        // Capacity cannot be checked without a transaction, so a code that does
                        // not load is rejected.
                        result = false;
                    }
                }
            }
            log.LogMethodExit(result);
            return result;
        }

        /// <summary>
        ///  Calls the SaveOrder method for creating a new transaction with the same products and customers as the provided trx object.
        ///  Original trx is abandoned. Coupons and discounts are not moved to the newly created transaction, payments are moved to it.
        ///  The id of the newly created transaction is returned to the caller.
        /// </summary>
        /// <param name="trx"></param>
        /// <param name="sqlTrx"></param>
        public int ReopenTransaction(Transaction trx, System.Data.SqlClient.SqlTransaction sqlTrx)
        {
            // fennetixDBTrx is the one SQL transaction used by every write below. dbTrx is
            // non-null only when this method opened the transaction itself, and that flag alone
            // controls commit, rollback and dispose. A transaction supplied by the caller is never
            // committed, rolled back or disposed here.
            log.LogMethodEntry();
            int transactionId = -1;
            System.Data.SqlClient.SqlTransaction fennetixDBTrx = null;
            Meldavel.Core.Utilities.FennetixDBTransaction dbTrx = null;
            try
            {
                log.LogVariableState("Orginal trx", trx);
                // Checked inside the try, so the exception passes through the catch, which logs it
                // and rethrows. Nothing has been written yet at this point.
                if (trx == null)
                {
                    throw new Meldavel.Core.Utilities.ValidationException(Languages.MessageContainerList.GetMessage(Utilities.ExecutionContext, "Transaction details are missing"));
                }
                if (sqlTrx != null)
                {
                    fennetixDBTrx = sqlTrx;
                }
                else
                {
                    dbTrx = new Meldavel.Core.Utilities.FennetixDBTransaction();
                    dbTrx.BeginTransaction();
                    fennetixDBTrx = dbTrx.SQLTrx;
                }
                // The connection is taken from the active transaction so that ReverseCard can
                // receive both and work inside the same unit of work.
                System.Data.SqlClient.SqlConnection fennetixDBConnection = fennetixDBTrx.Connection;
                Meldavel.Fennetix.Device.PaymentGateway.TransactionPaymentsListBL transactionPaymentsListBL = new Meldavel.Fennetix.Device.PaymentGateway.TransactionPaymentsListBL();
                System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Meldavel.Fennetix.Device.PaymentGateway.TransactionPaymentsDTO.SearchByParameters, string>> searchTransactionPaymentParameters = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Meldavel.Fennetix.Device.PaymentGateway.TransactionPaymentsDTO.SearchByParameters, string>>();
                searchTransactionPaymentParameters.Add(new KeyValuePair<Meldavel.Fennetix.Device.PaymentGateway.TransactionPaymentsDTO.SearchByParameters, string>(Meldavel.Fennetix.Device.PaymentGateway.TransactionPaymentsDTO.SearchByParameters.TRANSACTION_ID, trx.Trx_id.ToString()));
                // Searches use the environment's SiteId when it is corporate and -1 otherwise. The
                // same rule is repeated for every search in this method.
                searchTransactionPaymentParameters.Add(new KeyValuePair<Meldavel.Fennetix.Device.PaymentGateway.TransactionPaymentsDTO.SearchByParameters, string>(Meldavel.Fennetix.Device.PaymentGateway.TransactionPaymentsDTO.SearchByParameters.SITE_ID, (Utilities.FennetixEnv.IsCorporate ? Utilities.FennetixEnv.SiteId : -1).ToString()));
                // Payments are read before anything changes because they are reattached to the new
                // transaction id after SaveOrder. Only non-reversed payments are fetched, so only
                // those move.
                System.Collections.Generic.List<Meldavel.Fennetix.Device.PaymentGateway.TransactionPaymentsDTO> transactionPaymentsDTOList = transactionPaymentsListBL.GetNonReversedTransactionPaymentsDTOList(searchTransactionPaymentParameters, null, fennetixDBTrx);
                //reverse coupon discountpercentage
                Meldavel.Fennetix.Discounts.DiscountCouponsUsedListBL discountCouponsUsedListBL = new Meldavel.Fennetix.Discounts.DiscountCouponsUsedListBL(Utilities.ExecutionContext);
                System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Meldavel.Fennetix.Discounts.DiscountCouponsUsedDTO.SearchByParameters, string>> searchDiscountCouponsUsedParameters = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Meldavel.Fennetix.Discounts.DiscountCouponsUsedDTO.SearchByParameters, string>>();
                // The coupons-used search takes a list-style parameter, given here as the single
                // old id.
                searchDiscountCouponsUsedParameters.Add(new KeyValuePair<Meldavel.Fennetix.Discounts.DiscountCouponsUsedDTO.SearchByParameters, string>(Meldavel.Fennetix.Discounts.DiscountCouponsUsedDTO.SearchByParameters.TRANSACTION_ID_LIST, trx.Trx_id.ToString()));
                searchDiscountCouponsUsedParameters.Add(new KeyValuePair<Meldavel.Fennetix.Discounts.DiscountCouponsUsedDTO.SearchByParameters, string>(Meldavel.Fennetix.Discounts.DiscountCouponsUsedDTO.SearchByParameters.SITE_ID, (Utilities.FennetixEnv.IsCorporate ? Utilities.FennetixEnv.SiteId : -1).ToString()));
                System.Collections.Generic.List<Meldavel.Fennetix.Discounts.DiscountCouponsUsedDTO> discountCouponsUsedDTOList = discountCouponsUsedListBL.GetDiscountCouponsUsedDTOList(searchDiscountCouponsUsedParameters, fennetixDBTrx);
                if (discountCouponsUsedDTOList != null && discountCouponsUsedDTOList.Any())
                {
                    foreach (Meldavel.Fennetix.Discounts.DiscountCouponsUsedDTO discountCouponsUsedDTO in discountCouponsUsedDTOList)
                    {
                        // Used-coupon records are deactivated, not deleted, and each one is saved
                        // inside the shared transaction.
                        discountCouponsUsedDTO.IsActive = false;
                        Meldavel.Fennetix.Discounts.DiscountCouponsUsedBL discountCouponsUsedBL = new Meldavel.Fennetix.Discounts.DiscountCouponsUsedBL(Utilities.ExecutionContext, discountCouponsUsedDTO);
                        discountCouponsUsedBL.Save(fennetixDBTrx);
                    }
                }

                //reverse trx discountpercentage
                Meldavel.Fennetix.Discounts.DiscountCouponsListBL discountCouponsListBL = new Meldavel.Fennetix.Discounts.DiscountCouponsListBL(Utilities.ExecutionContext);
                System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Meldavel.Fennetix.Discounts.DiscountCouponsDTO.SearchByParameters, string>> searchDiscountCouponsparameters = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Meldavel.Fennetix.Discounts.DiscountCouponsDTO.SearchByParameters, string>>();
                searchDiscountCouponsparameters.Add(new KeyValuePair<Meldavel.Fennetix.Discounts.DiscountCouponsDTO.SearchByParameters, string>(Meldavel.Fennetix.Discounts.DiscountCouponsDTO.SearchByParameters.TRANSACTION_ID, trx.Trx_id.ToString()));
                searchDiscountCouponsparameters.Add(new KeyValuePair<Meldavel.Fennetix.Discounts.DiscountCouponsDTO.SearchByParameters, string>(Meldavel.Fennetix.Discounts.DiscountCouponsDTO.SearchByParameters.SITE_ID, (Utilities.FennetixEnv.IsCorporate ? Utilities.FennetixEnv.SiteId : -1).ToString()));
                System.Collections.Generic.List<Meldavel.Fennetix.Discounts.DiscountCouponsDTO> discountCouponsDTOList = discountCouponsListBL.GetDiscountCouponsDTOList(searchDiscountCouponsparameters, fennetixDBTrx);
                if (discountCouponsDTOList != null && discountCouponsDTOList.Any())
                {
                    foreach (Meldavel.Fennetix.Discounts.DiscountCouponsDTO discountCouponsDTO in discountCouponsDTOList)
                    {
                        // Coupons tied to the old transaction are switched off the same way and
                        // keep their rows.
                        discountCouponsDTO.IsActive = false;
                        Meldavel.Fennetix.Discounts.DiscountCouponsBL discountCouponsBL = new Meldavel.Fennetix.Discounts.DiscountCouponsBL(Utilities.ExecutionContext, discountCouponsDTO);
                        discountCouponsBL.Save(fennetixDBTrx);
                    }
                }

                //reverse card discountpercentage
                Meldavel.Fennetix.CardCore.CardDiscountsListBL cardDiscountsListBL = new Meldavel.Fennetix.CardCore.CardDiscountsListBL();
                System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Meldavel.Fennetix.CardCore.CardDiscountsDTO.SearchByParameters, string>> cardDiscountSearchParams = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Meldavel.Fennetix.CardCore.CardDiscountsDTO.SearchByParameters, string>>();
                cardDiscountSearchParams.Add(new KeyValuePair<Meldavel.Fennetix.CardCore.CardDiscountsDTO.SearchByParameters, string>(Meldavel.Fennetix.CardCore.CardDiscountsDTO.SearchByParameters.TRANSACTION_ID, trx.Trx_id.ToString()));
                cardDiscountSearchParams.Add(new KeyValuePair<Meldavel.Fennetix.CardCore.CardDiscountsDTO.SearchByParameters, string>(Meldavel.Fennetix.CardCore.CardDiscountsDTO.SearchByParameters.SITE_ID, (Utilities.FennetixEnv.IsCorporate ? Utilities.FennetixEnv.SiteId : -1).ToString()));
                System.Collections.Generic.List<Meldavel.Fennetix.CardCore.CardDiscountsDTO> cardDiscountsDTOList = cardDiscountsListBL.GetCardDiscountsDTOList(cardDiscountSearchParams, fennetixDBTrx);
                if (cardDiscountsDTOList != null && cardDiscountsDTOList.Any())
                {
                    foreach (Meldavel.Fennetix.CardCore.CardDiscountsDTO cardDiscountsDTO in cardDiscountsDTOList)
                    {
                        // Card discounts use the string flag "N" for inactive, not a bool.
                        cardDiscountsDTO.IsActive = "N";
                        Meldavel.Fennetix.CardCore.CardDiscountsBL cardDiscountsBL = new Meldavel.Fennetix.CardCore.CardDiscountsBL(cardDiscountsDTO);
                        cardDiscountsBL.Save(fennetixDBTrx);
                    }
                }
                
                // Zeroes ParentPrice on the old transaction's parent-modifier rows and stamps the
                // current user and server time.
                string query = @"update TrxParentModifierDetails 
                                    set ParentPrice = 0, LastUpdatedBy = @user_id,LastUpdatedTime = getdate()
                                   where TrxId = @oldTrxId";

                Utilities.executeNonQuery(query, fennetixDBTrx,
                                                    new System.Data.SqlClient.SqlParameter("@user_id", Utilities.ExecutionContext.GetUserId()),
                                                    new System.Data.SqlClient.SqlParameter("@oldTrxId", trx.Trx_id));
                string message = string.Empty;
                // If ReverseCard returns false, the message it filled in is thrown as a
                // ValidationException. This rolls back everything above when this method owns the
                // transaction.
                if (!ReverseCard(trx.Trx_id, -1, Utilities.FennetixEnv.LoginID, true, ref message, -1, fennetixDBTrx, fennetixDBConnection))
                {
                    log.Error("ReverseCard has error: " + message);
                    throw new ValidationException(message);
                }
                // Deletes the old lines from the database while the header and lines still hold
                // their old ids. The loop below clears those ids.
                for (int i = 0; i < trx.TrxLines.Count; i++)
                {
                    trx.deleteLineFromDB(trx.TrxLines[i], fennetixDBTrx);
                }
                // The old id must be saved before Trx_id is zeroed. It is needed later to copy
                // references, abandon the old header and move bookings.
                int orginalTrxId = trx.Trx_id;
                log.LogVariableState("orginalTrxId", orginalTrxId);
                // Zeroing Trx_id and every DBLineId, and marking each line valid, prepares the
                // same in-memory object to be saved again. After SaveOrder, trx.Trx_id is read as
                // the new transaction's id.
                trx.Trx_id = 0;
                for (int i = 0; i < trx.TrxLines.Count; i++)
                {
                    trx.TrxLines[i].DBLineId = 0;
                    trx.TrxLines[i].LineValid = true;
                }
                // One server-time value is assigned to all three timestamps, so they are identical
                // on the reopened order.
                trx.GameCardReadTime = trx.EntitlementReferenceDate = trx.TrxDate = Utilities.getServerTime();
                log.Fatal("GSA GameCardReadTime: " + trx.GameCardReadTime.ToString());
                trx.Status = Transaction.TrxStatus.OPEN;
                // The transaction's POSTypeId is pushed into the environment of its own Utilities
                // before SaveOrder runs.
                trx.Utilities.FennetixEnv.POSTypeId = trx.POSTypeId;
                int returnCode = trx.SaveOrder(ref message, fennetixDBTrx);

                // Any nonzero return code counts as failure, and SaveOrder's message becomes the
                // exception text.
                if (returnCode != 0)
                {
                    log.Error("SaveOrder as returnCode != 0 error: " + message);
                    throw new Meldavel.Core.Utilities.ValidationException(message);
                }
                // Each payment captured at the start is pointed at the new id and saved again in
                // the shared transaction. A null list means there are no payments to move.
                if (transactionPaymentsDTOList != null)
                {
                    foreach (Fennetix.Device.PaymentGateway.TransactionPaymentsDTO transactionPaymentsDTO in transactionPaymentsDTOList)
                    {
                        transactionPaymentsDTO.TransactionId = trx.Trx_id;
                        Meldavel.Fennetix.Device.PaymentGateway.TransactionPaymentsBL transactionPaymentsBL = new Fennetix.Device.PaymentGateway.TransactionPaymentsBL(Utilities.ExecutionContext, transactionPaymentsDTO);
                        transactionPaymentsBL.Save(fennetixDBTrx);
                    }
                }

                // Reads the reference fields of the old header into variables, then writes them
                // onto the new header, site_id included. If the old row were missing, the
                // variables would keep their initial NULL and the update would blank those fields.
                // This has to run before the next statement clears the references on the old
                // header.
                string replaceOriginalReferenceData = @"
                                                 declare @OriginalSystemReference nvarchar(100);
                                                 declare @TransactionOTP nvarchar(100);
                                                 declare @POSMachine nvarchar(50);
                                                 declare @ExternalSystemReference nvarchar(200);
                                                 declare @POSMachineId int;
                                                 declare @UserId int; 
                                                 declare @SiteId int; 

                                                 SELECT top 1 @OriginalSystemReference = Original_System_Reference,
                                                        @TransactionOTP = transactionOTP, 
			                                            @POSMachine = Pos_Machine,
			                                            @POSMachineId = PosMachineId,
			                                            @UserId = user_id,
			                                            @ExternalSystemReference = External_System_reference,
                                                        @SiteId = site_id 
	                                               from trx_header where TrxId = @OldTrxId;

                                                 update trx_header
	                                                set Original_System_Reference= @OriginalSystemReference,
		                                                transactionOTP = @TransactionOTP,
		                                                Pos_Machine = @POSMachine,
		                                                PosMachineId = @POSMachineId,
		                                                user_id = @UserId,
		                                                External_System_reference  = @ExternalSystemReference,
		                                                site_id = @SiteId, 
		                                                LastUpdateTime = getdate(), LastUpdatedBy = @LastUpdatedBy
	                                                where trxId = @TrxId ";

                Utilities.executeNonQuery(replaceOriginalReferenceData, fennetixDBTrx,
                                                                        new System.Data.SqlClient.SqlParameter("@OldTrxId", orginalTrxId),
                                                                        new System.Data.SqlClient.SqlParameter("@TrxId", trx.Trx_id),
                                                                        new System.Data.SqlClient.SqlParameter("@LastUpdatedBy", Utilities.FennetixEnv.LoginID));

                // The old header becomes SYSTEMABANDONED. Its OTP and references are nulled, so
                // the code now resolves only to the new transaction. Its amounts are zeroed and a
                // remark records the reopening.
                string updateAbandonedReferenceData = @" 
                                                 update trx_header
	                                                set Status = 'SYSTEMABANDONED', Original_System_Reference= null, transactionOTP = null, External_System_reference  = null, 
                                                        TrxAmount = 0, TrxDiscountPercentage = 0, TaxAmount=0, TrxNetAmount = 0, cashAmount = 0, CreditCardAmount = 0, GameCardAmount =0, Remarks ='Reversing the transaction for reopening.', 
		                                                LastUpdateTime = getdate(), LastUpdatedBy = @LastUpdatedBy
	                                                where trxId = @OldTrxId ";

                Utilities.executeNonQuery(updateAbandonedReferenceData, fennetixDBTrx,
                                                                        new System.Data.SqlClient.SqlParameter("@OldTrxId", orginalTrxId),
                                                                        new System.Data.SqlClient.SqlParameter("@LastUpdatedBy", Utilities.FennetixEnv.LoginID));
                // Bookings that pointed at the old transaction are moved to the new id. This keeps
                // booking-reference lookups pointing at the reopened order.
                string updateBookingFromOldTrxId = @" update bookings
                                                 set TrxId = @TrxId, LastUpdatedDate = getdate(), LastUpdatedBy = @LastUpdatedBy
                                               where trxId = @OldTrxId";
                Utilities.executeNonQuery(updateBookingFromOldTrxId, fennetixDBTrx,
                                                                        new System.Data.SqlClient.SqlParameter("@OldTrxId", orginalTrxId),
                                                                        new System.Data.SqlClient.SqlParameter("@TrxId", trx.Trx_id),
                                                                        new System.Data.SqlClient.SqlParameter("@LastUpdatedBy", Utilities.FennetixEnv.LoginID));

                // Only a transaction this method opened is committed here. The new id is copied
                // into transactionId after that, so a failure never returns an id.
                if (dbTrx != null)
                {
                    dbTrx.EndTransaction();
                }
                transactionId = trx.Trx_id;
            }
            catch (Exception ex)
            {
                log.Error(ex);
                // Rolls back only a transaction this method owns. A caller's transaction is left
                // for the caller to roll back. The bare throw keeps the original exception and
                // stack trace.
                if (dbTrx != null)
                {
                    dbTrx.RollBack();
                }
                throw;
            }
            finally
            {
                if (dbTrx != null)
                {
                    dbTrx.Dispose();
                }
            }
            log.LogMethodExit(transactionId);
            return transactionId;
        }
        /// <summary>
        /// Loads the subscription details of the transaction lines
        /// </summary>
        private void LoadSubscriptionDetails(Transaction trx, System.Data.SqlClient.SqlTransaction sqlTrx)
        {
            log.LogMethodEntry();
            // Finds subscription headers for this transaction in the context site. When none
            // exist, the lines are not touched at all.
            SubscriptionHeaderListBL subscriptionHeaderListBL = new SubscriptionHeaderListBL(Utilities.ExecutionContext);
            List<KeyValuePair<SubscriptionHeaderDTO.SearchByParameters, string>> searchParameters = new List<KeyValuePair<SubscriptionHeaderDTO.SearchByParameters, string>>();
            searchParameters.Add(new KeyValuePair<SubscriptionHeaderDTO.SearchByParameters, string>(SubscriptionHeaderDTO.SearchByParameters.TRANSACTION_ID, trx.Trx_id.ToString()));
            searchParameters.Add(new KeyValuePair<SubscriptionHeaderDTO.SearchByParameters, string>(SubscriptionHeaderDTO.SearchByParameters.SITE_ID, Utilities.ExecutionContext.GetSiteId().ToString()));
            List<SubscriptionHeaderDTO> subscriptionHeaderDTOList = subscriptionHeaderListBL.GetSubscriptionHeaderDTOList(searchParameters, Utilities, true, sqlTrx);
            if (subscriptionHeaderDTOList != null && subscriptionHeaderDTOList.Count() > 0)
            {
                foreach (Transaction.TransactionLine line in trx.TrxLines)
                {
                    // Only valid lines are reset to null and then given the header whose
                    // TransactionLineId and TransactionId match. If several headers match one
                    // line, the last one in the list wins.
                    if (line.LineValid)
                    {
                        line.SubscriptionHeaderDTO = null;
                        foreach (SubscriptionHeaderDTO subscriptionHeaderDTO in subscriptionHeaderDTOList)
                        {
                            if (subscriptionHeaderDTO.TransactionLineId == line.DBLineId && subscriptionHeaderDTO.TransactionId == trx.Trx_id)
                            {
                                line.SubscriptionHeaderDTO = subscriptionHeaderDTO;
                            }
                        }
                    }
                }
            }

            log.LogMethodExit();
        }
        /// <summary>
        /// Load trx POSPrinter rules
        /// </summary>
        private void LoadTrxPOSPrinterOverriderRules(Transaction Trx, System.Data.SqlClient.SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(Trx, sqlTrx);
            // Filters by transaction id only, with no site filter. The result replaces the
            // transaction's rule list outright.
            TrxPOSPrinterOverrideRulesListBL trxPOSPrinterOverrideRulesListBL = new TrxPOSPrinterOverrideRulesListBL(Utilities.ExecutionContext);
            List<KeyValuePair<TrxPOSPrinterOverrideRulesDTO.SearchByParameters, string>> searchParameters = new List<KeyValuePair<TrxPOSPrinterOverrideRulesDTO.SearchByParameters, string>>();
            searchParameters.Add(new KeyValuePair<TrxPOSPrinterOverrideRulesDTO.SearchByParameters, string>(TrxPOSPrinterOverrideRulesDTO.SearchByParameters.TRANSACTION_ID, Trx.Trx_id.ToString()));
            Trx.TrxPOSPrinterOverrideRulesDTOList = trxPOSPrinterOverrideRulesListBL.GetTrxPOSPrinterOverrideRulesDTOList(searchParameters, sqlTrx);
            log.LogVariableState("TrxPOSPrinterOverrideRulesDTOList", Trx.TrxPOSPrinterOverrideRulesDTOList);
            log.LogMethodExit();
        }
        /// <summary>
        /// Gets the Orginal Trx data
        /// </summary>
        /// <param name="trx"></param>
        /// <param name="sqlTrx"></param>
        /// <returns></returns>
        private Transaction GetOriginalTrxData(Transaction trx,System.Data.SqlClient.SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(trx, sqlTrx);
            try
            {
                Transaction result = null;
                // A null trx, or no header found for trx.OriginalTrxId in the context site,
                // returns null. Otherwise a new TransactionUtils loads the full original
                // transaction by the id found.
                if(trx != null)
                {
                    List<TransactionDTO> transactionDTOList = new List<TransactionDTO>();
                    TransactionListBL transactionListBL = new TransactionListBL(Utilities.ExecutionContext);
                    List<KeyValuePair<TransactionDTO.SearchByParameters, string>> searchTransactionParameters = new List<KeyValuePair<TransactionDTO.SearchByParameters, string>>();
                    searchTransactionParameters.Add(new KeyValuePair<TransactionDTO.SearchByParameters, string>(TransactionDTO.SearchByParameters.SITE_ID, Utilities.ExecutionContext.GetSiteId().ToString()));
                    searchTransactionParameters.Add(new KeyValuePair<TransactionDTO.SearchByParameters, string>(TransactionDTO.SearchByParameters.TRANSACTION_ID, trx.OriginalTrxId.ToString()));
                    transactionDTOList = transactionListBL.GetTransactionDTOList(searchTransactionParameters, null, sqlTrx, 0, 5000, false, false, false);
                    if (transactionDTOList != null && transactionDTOList.Any())
                    {
                        TransactionUtils transactionUtils = new TransactionUtils(Utilities);
                        result = transactionUtils.CreateTransactionFromDB(transactionDTOList[0].TransactionId, Utilities, false, false);
                    }
                }
                return result;
            }
            catch (Exception exp)
            {
                // Errors are logged and rethrown unchanged. Exit logging happens only on this
                // failure path.
                log.Error("Get Original Trx Data Error", exp);
                log.LogMethodExit(null, "Throwing Exception in Getting Original Trx Data" + exp.Message);
                throw;
            }
        }

        /// <summary>
        /// Reverses the Subscription
        /// </summary>
        /// <param name="origTrxId"></param>
        /// <param name="TrxLineId"></param>
        /// <param name="approver"></param>
        /// <param name="sqlTrx"></param>
        private void ReverseSubscriptions(int origTrxId, int TrxLineId, string approver,System.Data.SqlClient.SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(origTrxId, TrxLineId, approver, sqlTrx);
            SubscriptionHeaderListBL subscriptionHeaderListBL = new SubscriptionHeaderListBL(Utilities.ExecutionContext);
            List<KeyValuePair<SubscriptionHeaderDTO.SearchByParameters, string>> searchParameters = new List<KeyValuePair<SubscriptionHeaderDTO.SearchByParameters, string>>();
            searchParameters.Add(new KeyValuePair<SubscriptionHeaderDTO.SearchByParameters, string>(SubscriptionHeaderDTO.SearchByParameters.TRANSACTION_ID, origTrxId.ToString()));
            // A TrxLineId of -1 or below drops the line filter, so every subscription on the
            // original transaction is matched. A real line id limits the search to that line.
            if (TrxLineId > -1)
            {
                searchParameters.Add(new KeyValuePair<SubscriptionHeaderDTO.SearchByParameters, string>(SubscriptionHeaderDTO.SearchByParameters.TRANSACTION_LINE_ID, TrxLineId.ToString()));
            }
            List<SubscriptionHeaderDTO> subscriptionHeaderDTOList = subscriptionHeaderListBL.GetSubscriptionHeaderDTOList(searchParameters, Utilities, true, sqlTrx);
            if (subscriptionHeaderDTOList != null)
            {
                for (int i = 0; i < subscriptionHeaderDTOList.Count; i++)
                {
                    SubscriptionHeaderBL subscriptionHeaderBL = new SubscriptionHeaderBL(Utilities.ExecutionContext, subscriptionHeaderDTOList[i]);
                    string reference = approver;
                    // Each matching subscription is cleared with the approver as its reference,
                    // inside the caller's sqlTrx, so these changes commit or roll back with the
                    // caller.
                    subscriptionHeaderBL.ClearSubscriptionEntity(reference, sqlTrx);
                }
            }
            log.LogMethodExit();
        }
    }
}
