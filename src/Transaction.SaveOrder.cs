/*
 * Removes a saved line of a transaction from the database, reports whether the transaction exists
 * there, builds transfer objects from the in-memory transaction, and saves the transaction as an
 * order or as a plain transaction. deleteLineFromDB runs a series of deletes and updates across
 * line-related tables inside one SQL transaction, either the caller's or one it opens, commits and
 * closes itself. The TransactionDTO, TransactionLineList and CardCoreDTO properties rebuild their
 * result from the transaction's current fields, lines and primary card on every read. SaveOrder
 * attaches and stores an order header when none exists. It and the SaveTransacation overloads all
 * delegate to _SaveTransacation, and the two-argument overload also writes transaction log entries
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.CardCore;
using Meldavel.Fennetix.Customer;
using Meldavel.Fennetix.Discounts;
using Meldavel.Fennetix.Product;
using System.Linq;
using Meldavel.Fennetix.Device.PaymentGateway;
using Meldavel.Fennetix.User;
using Meldavel.Fennetix.ReservationsCore;
using Meldavel.Fennetix.ReservationsCore.Subscriptions;
using Meldavel.Fennetix.DeliveryIntegration;
using Meldavel.Fennetix.Maintenance;
using Meldavel.Fennetix.POS;
using Voucher;

namespace Meldavel.Fennetix.Transaction
{
    public partial class Transaction
    {
        /// <summary>
        /// Cancels one persisted line: related rows are deleted or deactivated, and the trx_lines
        /// row itself is kept but zeroed and marked cancelled. A line with DBLineId of 0 or less
        /// has never been written, so the method does nothing for it apart from entry and exit
        /// logging. When inSQLTrx is supplied, the caller owns commit and connection; otherwise the
        /// method opens its own connection and transaction and finishes them.
        /// </summary>
        public void deleteLineFromDB(TransactionLine line, SqlTransaction inSQLTrx = null)
        {
            log.LogMethodEntry(line, inSQLTrx);
            if (line.DBLineId > 0)
            {
                SqlTransaction SQLTrx;
                SqlConnection poscloseConnection = null;
                if (inSQLTrx == null)
                {
                    // A fresh connection is created only for this call, and it is kept in
                    // poscloseConnection so that the commit and error paths can close it. It is
                    // never closed when the caller passed its own transaction.
                    SQLTrx = Utilities.createConnection().BeginTransaction();
                    poscloseConnection = SQLTrx.Connection;
                }
                else
                    SQLTrx = inSQLTrx;

                try
                {
                    // This command is bound to the same transaction, and it is reused further down
                    // for the header check and the stock update.
                    SqlCommand cmd = Utilities.getCommand(SQLTrx);

                    // The child rows keyed by TrxId and LineId (discounts, tax lines, locker
                    // allocation) are removed outright, not flagged.
                    Utilities.executeNonQuery("delete from TrxDiscounts where TrxId = @TrxId and LineId = @LineId; ", SQLTrx, new SqlParameter("@TrxId", Trx_id), new SqlParameter("@LineId", line.DBLineId));
                    Utilities.executeNonQuery("delete from TrxTaxLines where TrxId = @TrxId and LineId = @LineId; ", SQLTrx, new SqlParameter("@TrxId", Trx_id), new SqlParameter("@LineId", line.DBLineId));
                    Utilities.executeNonQuery("delete from LockerAllocation where TrxId = @TrxId and TrxLineId = @LineId;", SQLTrx, new SqlParameter("@TrxId", Trx_id), new SqlParameter("@LineId", line.DBLineId));


                    // Split lines carry no TrxId, so they are matched through the SplitIds of this
                    // transaction's split payments plus the line id.
                    Utilities.executeNonQuery(@"DELETE FROM TrxSplitLines 
                                                 WHERE SplitId IN (SELECT SplitId FROM TrxSplitPayments WHERE TrxId = @TrxId) AND LineId = @LineId;", SQLTrx, new SqlParameter("@TrxId", Trx_id), new SqlParameter("@LineId", line.DBLineId));

                    // Adds one unit back to the consumption balance of the CreditPlus consumption
                    // record this line used. When the line has no such record, the subquery yields
                    // null and no row matches.
                    Utilities.executeNonQuery(@"update cardCreditPlusConsumption
                                               set ConsumptionBalance = ConsumptionBalance + 1,
                                                   LastUpdatedDate = getdate()
                                             where PkId = (SELECT TOP 1 CreditPlusConsumptionId from trx_lines 
                                                            where TrxId = @TrxId and LineId = @LineId);", SQLTrx, new SqlParameter("@TrxId", Trx_id), new SqlParameter("@LineId", line.DBLineId));

                    // The line row stays in trx_lines as a cancelled record. All monetary and
                    // entitlement columns become 0, and the cancelling user and time are stamped.
                    // Null or empty Remarks and cancelCode are stored as "", and an ApproverId of
                    // "-1" is stored as "".
                    Utilities.executeNonQuery(@"update trx_lines set Price = 0, Amount = 0, UserPrice = 0, 
                                                                credits = 0, bonus = 0, courtesy = 0, time = 0, tickets = 0,
                                                                LastUpdateDate = getdate(),
                                                                LastUpdatedBy = @user,
                                                                cancelledTime = getdate(), 
                                                                cancelledBy = @user, Remarks = @Remarks, 
                                                                cancelCode = @CancelCode,
                                                                ApprovedBy = @ApprovedBy
                                            where TrxId = @TrxId and LineId = @LineId;", SQLTrx, new SqlParameter("@TrxId", Trx_id),
                                                                                                 new SqlParameter("@user", Utilities.FennetixEnv.LoginID),
                                                                                                 new SqlParameter("@LineId", line.DBLineId),
                                                                                                 new SqlParameter("@Remarks", string.IsNullOrEmpty(line.Remarks) ? "" : line.Remarks),
                                                                                                 new SqlParameter("@CancelCode", string.IsNullOrEmpty(line.cancelCode) ? "" : line.cancelCode),
                                                                                                 new SqlParameter("@ApprovedBy", Utilities.FennetixEnv.ApproverId == "-1" ? "" : Utilities.FennetixEnv.ApproverId));

                    // Verification details for this line are deactivated with IsActive = 'N'
                    // rather than deleted.
                    Utilities.executeNonQuery(@" update TrxUserVerificationDetails set IsActive = 'N', LastUpdateDate = getdate(),
                                                                                  LastUpdatedBy = @user
                                             where TrxId = @TrxId and LineId = @LineId; ", SQLTrx, new SqlParameter("@TrxId", Trx_id),
                                                                                                 new SqlParameter("@user", Utilities.FennetixEnv.LoginID),
                                                                                                 new SqlParameter("@LineId", line.DBLineId));


                    // This affects consumption rows that belong to any CardCreditPlus created by
                    // this line. Their balance is set to 0, and DiscountPercentage becomes 0 only
                    // where it was already non-null, so null values stay null.
                    Utilities.executeNonQuery(@"update cardCreditPlusConsumption
                                                  set ConsumptionBalance = 0, 
                                                      DiscountPercentage = case when discountPercentage is null then null else 0 end, 
                                                      LastupdatedDate = getdate()
                                                where EXISTS (select 1
                                                                 from cardCreditplus 
			                                                    where trxId = @TrxId 
			                                                      and LineId = @LineId 
				                                                  and CardCreditPlusConsumption.CardCreditPlusId = cardCreditplus.CardCreditPlusId );  ", SQLTrx, new SqlParameter("@TrxId", Trx_id), new SqlParameter("@LineId", line.DBLineId));

                    // The CreditPlus entries issued by this line are emptied, and their validity
                    // is ended now by setting PeriodTo to the current date.
                    Utilities.executeNonQuery(@"update cardCreditPlus
                                                set CreditPlus = 0,
                                                    CreditPlusBalance = 0, ExtendOnReload = 'N',
                                                    PeriodTo = getdate(),
                                                    LastupdatedDate = getdate()
                                               where TrxId = @TrxId and LineId = @LineId;", SQLTrx, new SqlParameter("@TrxId", Trx_id), new SqlParameter("@LineId", line.DBLineId));

                    // Notification tags issued on this line are marked returned with the current
                    // date.
                    Utilities.executeNonQuery(@" Update NotificationTagIssued set IsReturned = 1, ReturnDate = getdate(),
                                                               LastUpdateDate = getdate(), LastUpdatedBy = @user         
                                             where TrxId = @TrxId and LineId = @LineId;", SQLTrx, new SqlParameter("@TrxId", Trx_id),
                                                                                                 new SqlParameter("@user", Utilities.FennetixEnv.LoginID),
                                                                                                 new SqlParameter("@LineId", line.DBLineId));

                    // Seats are found through the AttractionBookings rows of this transaction and
                    // line, and are deleted before the bookings themselves are reversed by the
                    // next call.
                    Utilities.executeNonQuery(@"delete from AttractionBookingSeats 
                                    where BookingId in (select BookingId 
                                                         from AttractionBookings
                                                        where TrxId = @TrxId
                                                        and lineId = @LineId)", SQLTrx, new SqlParameter("@TrxId", Trx_id),
                                                        new SqlParameter("@LineId", line.DBLineId));

                    TransactionUtils.reverseAttractionBookings(Trx_id, line.DBLineId, SQLTrx);

                    // Signed waivers tied to the line are deactivated with isActive = 0, and the
                    // row stays in place.
                    Utilities.executeNonQuery(@"update WaiversSigned 
                                                   set isActive = 0, lastUpdatedDate = getdate(), LastUpdatedBy = @user
                                                 where TrxId = @TrxId
                                                  and lineId = @LineId", SQLTrx, new SqlParameter("@TrxId", Trx_id), new SqlParameter("@LineId", line.DBLineId), new SqlParameter("@user", Utilities.FennetixEnv.LoginID));

                    // Reservation schedules and subscriptions are cleaned up only when the line
                    // carries them, and both calls run inside the same SQL transaction.
                    if (line.TransactionReservationScheduleDTOList != null)
                    {
                        line.ExpireTrxReservationSchedule(Utilities.ExecutionContext, SQLTrx);
                    }
                    if (line.SubscriptionHeaderDTO != null)
                    {
                        line.ClearSubscriptionEntity(Utilities, SQLTrx);
                    }

                    log.LogVariableState("@TrxId", Trx_id);
                    log.LogVariableState("@user", Utilities.FennetixEnv.LoginID);
                    log.LogVariableState("@LineId", line.DBLineId);

                    // This checks whether the header row exists. ExecuteScalar returns null when
                    // there is no row, so the Equals(1) test holds only for an existing header.
                    cmd.CommandText = "select 1 from trx_header where TrxId = @trxId";
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@trxid", Trx_id);
                    log.LogVariableState("@trxid", Trx_id);
                    object obj = cmd.ExecuteScalar();
                    if (obj != null && obj.Equals(1))
                    {
                        // Stock moves only for lines that carry an inventory product code. The
                        // quantity is passed with its sign flipped; for example, a line quantity
                        // of 2 is sent as -2.
                        if (!string.IsNullOrEmpty(line.InventoryProductCode))
                            Inventory.updateStock(line.InventoryProductCode, cmd, line.quantity * -1, POSMachineId, Utilities.FennetixEnv.LoginID, Trx_id, line.DBLineId, line.Price, line.tax_percentage, line.TaxInclusivePrice, Utilities.ExecutionContext.GetSiteId());
                    }
                    else
                    {
                        // The header is missing, so the stock adjustment is skipped and the rest
                        // of the cancellation still goes ahead.
                        log.Info("TransactionId " + Trx_id + " record is not exists in the db.");
                    }

                    //Newly added to make the quantity available when the trx is cancelled.
                    if (FennetixDefaultContainerList.GetFennetixDefault<bool>(Utilities.ExecutionContext, "ALLOW_PRODUCTS_TOBE_MARKED_UNAVAILABLE")
                        && (line.ProductTypeCode == "MANUAL" || line.ProductTypeCode == "COMBO"))
                    {
                        // This step runs only when the ALLOW_PRODUCTS_TOBE_MARKED_UNAVAILABLE
                        // default is true and the product type is MANUAL or COMBO.
                        ProductsAvailabilityListBL productsAvailabilityListBL = new ProductsAvailabilityListBL(Utilities.ExecutionContext);
                        ProductsAvailabilityDTO productsAvailabilityDTO = productsAvailabilityListBL.SearchUnavailableProductByProductId(line.ProductID, SQLTrx);
                        // An Id above 0 means a matching unavailable-product record was found.
                        // Subtracting quantity * -1 is the same as adding the quantity; for
                        // example, AvailableQty 3 with line quantity 2 gives 5.
                        if (productsAvailabilityDTO.Id > 0)
                        {
                            productsAvailabilityDTO.AvailableQty = productsAvailabilityDTO.AvailableQty - (line.quantity * -1); // inverter the sign while adding the qty back
                            ProductsAvailabilityBL productsAvailabilityBL = new ProductsAvailabilityBL(Utilities.ExecutionContext, productsAvailabilityDTO, SQLTrx);
                            productsAvailabilityBL.Save(productsAvailabilityDTO.ApprovedBy);
                        }
                    }
                    // Only a transaction opened here is committed and its connection closed. A
                    // caller-supplied transaction stays open for the caller.
                    if (inSQLTrx == null)
                    {
                        SQLTrx.Commit();
                        poscloseConnection.Close();
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Error occurred when deleting the values", ex);
                    // Rollback runs on whichever transaction is in use, including a transaction
                    // passed in by the caller. The exception is then rethrown after the connection
                    // is closed, and that close happens only for a connection this method opened.
                    SQLTrx.Rollback();
                    if (inSQLTrx == null)
                        poscloseConnection.Close();
                    log.LogMethodExit(null, "Throwing Exception");
                    throw ex;
                }


            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Returns true only when Trx_id is positive and a trx_header row with that id exists.
        /// Passing sqlTrx lets the lookup see rows not yet committed in that transaction.
        /// </summary>
        public bool isSavedTransaction(SqlTransaction sqlTrx = null)
        {
            log.LogMethodEntry(sqlTrx);
            // A non-positive id means the transaction has never been inserted, so no query is run.
            if (Trx_id <= 0)
            {
                log.LogMethodExit(false);
                return false;     // = new trx . Not yet saved in db
            }
            if (Utilities.executeScalar("select top 1 1 from trx_header where trxId = @trxId", sqlTrx, new SqlParameter("@trxId", Trx_id)) != null)
            {
                log.LogMethodExit(true);
                return true;// it is a saved trx
            }
            log.LogMethodExit(false);
            return false;
        }

        /// <summary>
        /// Refreshes and returns the same cached transactionDTO instance on every read. Fields not
        /// set here keep whatever values they held before; OrderId, for example, is left unchanged
        /// when no order is attached. If any step throws, the error is only logged at debug level,
        /// and the partly refreshed DTO is still returned.
        /// </summary>
        public TransactionDTO TransactionDTO
        {
            get
            {
                try
                {
                    transactionDTO.TransactionId = Trx_id;
                    transactionDTO.TransactionNumber = Trx_No;
                    transactionDTO.TransactionAmount = Convert.ToDecimal(Transaction_Amount);
                    transactionDTO.TransactionNetAmount = Convert.ToDecimal(Net_Transaction_Amount.ToString());
                    transactionDTO.TaxAmount = Convert.ToDecimal(Tax_Amount);
                    transactionDTO.TransactionDiscountAmount = Convert.ToDecimal(Discount_Amount.ToString());
                    transactionDTO.TransactionDate = TrxDate;
                    // A CustomerId of -1 is used when no customer is attached.
                    transactionDTO.CustomerId = (customerDTO == null) ? -1 : customerDTO.Id;
                    transactionDTO.CustomerIdentifier = this.customerIdentifier;
                    transactionDTO.ExternalSystemReference = this.externalSystemReference;
                    if (Order != null && Order.OrderHeaderDTO != null)
                        transactionDTO.OrderId = Order.OrderHeaderDTO.OrderId;
                    transactionDTO.OriginalSystemReference = this.originalSystemReference;
                    transactionDTO.OriginalTransactionId = OriginalTrxId;
                    transactionDTO.TransactionOTP = transactionOTP;
                    transactionDTO.PosMachine = POSMachine;
                    transactionDTO.PrimaryCard = (PrimaryCard == null ? "" : PrimaryCard.CardNumber);
                    // Status is stored as its string form.
                    transactionDTO.Status = Status.ToString();
                    transactionDTO.SiteId = Utilities.ExecutionContext.GetSiteId();
                    transactionDTO.Guid = TrxGuid;
                    // The line list is cleared first, so repeated reads do not add the same lines
                    // twice.
                    transactionDTO.TransactionLinesDTOList.Clear();
                    transactionDTO.Remarks = this.Remarks;
                    transactionDTO.POSTypeId = POSTypeId;
                    transactionDTO.POSMachineId = POSMachineId;
                    // All lines are included, valid or not. Each line's own DTO object is stamped
                    // with this transaction's id and site id and then added as is.
                    foreach (TransactionLine line in TrxLines)
                    {
                        line.TransactionLineDTO.TransactionId = this.Trx_id;
                        line.TransactionLineDTO.SiteId = transactionDTO.SiteId;
                        transactionDTO.TransactionLinesDTOList.Add(line.TransactionLineDTO);
                        if (string.IsNullOrEmpty(transactionDTO.PrimaryCard))
                            transactionDTO.PrimaryCard = line.card == null ? "" : line.card.CardNumber;
                    }
                    if (discountApplicationHistoryDTOList != null && discountApplicationHistoryDTOList.Any())
                    {
                        // This local list shadows the field of the same name. It is built from new
                        // DTO copies, so the entries handed out are not the transaction's own
                        // history objects.
                        List<DiscountApplicationHistoryDTO> discountApplicationHistoryDTOList = new List<DiscountApplicationHistoryDTO>();
                        foreach (DiscountApplicationHistoryDTO discountApplicationHistoryDTO in this.discountApplicationHistoryDTOList)
                        {
                            TransactionLine transactionLine = null;
                            if (discountApplicationHistoryDTO.TransactionLineBL != null)
                            {
                                transactionLine = discountApplicationHistoryDTO.TransactionLineBL;
                                // A line referenced by a discount history entry is given a new
                                // GUID if it has none. This lets the copied entry point to it
                                // through TransactionLineGuid.
                                if (string.IsNullOrEmpty(transactionLine.guid))
                                {
                                    transactionLine.guid = Guid.NewGuid().ToString();
                                }
                            }
                            DiscountApplicationHistoryDTO discountApplicationHistoryDTO1 = new DiscountApplicationHistoryDTO();
                            discountApplicationHistoryDTO1.DiscountId = discountApplicationHistoryDTO.DiscountId;
                            // A null coupon number is copied as "".
                            discountApplicationHistoryDTO1.CouponNumber = discountApplicationHistoryDTO.CouponNumber == null ? "" : discountApplicationHistoryDTO.CouponNumber;
                            discountApplicationHistoryDTO1.VariableDiscountAmount = discountApplicationHistoryDTO.VariableDiscountAmount;
                            discountApplicationHistoryDTO1.ApprovedBy = discountApplicationHistoryDTO.ApprovedBy;
                            discountApplicationHistoryDTO1.Remarks = discountApplicationHistoryDTO.Remarks;
                            discountApplicationHistoryDTO1.IsCancelled = discountApplicationHistoryDTO.IsCancelled;
                            if (transactionLine != null)
                            {
                                discountApplicationHistoryDTO1.TransactionLineGuid = transactionLine.guid;
                            }
                            discountApplicationHistoryDTOList.Add(discountApplicationHistoryDTO1);
                        }
                        transactionDTO.DiscountApplicationHistoryDTOList = discountApplicationHistoryDTOList;
                    }
                    // The summary, payment and dispensing objects are assigned by reference, not
                    // copied.
                    transactionDTO.DiscountsSummaryDTOList = DiscountsSummaryDTOList;
                    transactionDTO.TrxPaymentsDTOList = this.TransactionPaymentsDTOList;
                    transactionDTO.TransctionOrderDispensingDTO = this.TransctionOrderDispensingDTO;
                }
                catch (Exception ex)
                {
                    log.Debug("Assign to trx dto failed " + ex.Message);
                }
                return transactionDTO;
            }

        }


        /// <summary>
        /// Builds a new list on each read that holds only lines whose LineValid flag is set. Adding
        /// to or removing from the returned list does not change TrxLines.
        /// </summary>
        public List<TransactionLine> TransactionLineList
        {
            get
            {
                List<TransactionLine> list = new List<TransactionLine>();
                foreach (TransactionLine line in TrxLines)
                {
                    if (line.LineValid)
                    {
                        list.Add(line);
                    }
                }
                return list;
            }
        }

        /// <summary>
        /// Returns null when there is no primary card; otherwise it builds a new CardCoreDTO from
        /// the card's current values on each read. Numeric card balances are converted to decimal,
        /// loyalty points to int, and the last update time to a string.
        /// </summary>
        public CardCoreDTO CardCoreDTO
        {
            get
            {
                CardCoreDTO cardCoreDTO = null;
                if (PrimaryCard != null)
                {
                    cardCoreDTO = new CardCoreDTO(
                                                                    PrimaryCard.card_id,
                                                                    PrimaryCard.CardNumber,
                                                                    PrimaryCard.issue_date,
                                                                    PrimaryCard.face_value,
                                                                    PrimaryCard.refund_flag,
                                                                    PrimaryCard.refund_amount,
                                                                    PrimaryCard.refund_date,
                                                                    PrimaryCard.valid_flag,
                                                                    PrimaryCard.ticket_count,
                                                                    PrimaryCard.notes,
                                                                    PrimaryCard.last_update_time.ToString(),
                                                                    Convert.ToDecimal(PrimaryCard.credits),
                                                                    Convert.ToDecimal(PrimaryCard.courtesy),
                                                                    Convert.ToDecimal(PrimaryCard.bonus),
                                                                    Convert.ToDecimal(PrimaryCard.time),
                                                                    PrimaryCard.customer_id,
                                                                    Convert.ToDecimal(PrimaryCard.credits_played),
                                                                    PrimaryCard.ticket_allowed,
                                                                    PrimaryCard.real_ticket_mode,
                                                                    PrimaryCard.vip_customer,
                                                                    PrimaryCard.siteId,
                                                                    PrimaryCard.start_time,
                                                                    PrimaryCard.last_played_time,
                                                                    PrimaryCard.technician_card,
                                                                    PrimaryCard.tech_games,
                                                                    'N',
                                                                    Convert.ToInt32(PrimaryCard.loyalty_points),
                                                                    null,
                                                                    -1,
                                                                    null,
                                                                    -1,
                                                                    DateTime.MinValue,
                                                                    false, PrimaryCard.ExpiryDate, -1, DateTime.MinValue, -1, PrimaryCard.primaryCard);
                }
                return cardCoreDTO;
            }
        }
      

        /// <summary>
        /// When no order is attached, a new order header is created from the customer's name, the
        /// execution context's machine and user ids, and the primary card id if any. It is saved
        /// within SQLTrx and attached as Order before the transaction is saved. message is passed
        /// through by reference, and the value returned by _SaveTransacation is returned unchanged.
        /// </summary>
        public int SaveOrder(ref string message, SqlTransaction SQLTrx = null)
        {
            log.LogMethodEntry(message, SQLTrx);
            if (Order == null)
            {
                OrderHeaderDTO orderHeaderDTO = new OrderHeaderDTO();
                if (customerDTO != null)
                {
                    orderHeaderDTO.CustomerName = customerDTO.FirstName + " " + customerDTO.LastName;
                }
                orderHeaderDTO.POSMachineId = Utilities.ExecutionContext.GetMachineId();
                orderHeaderDTO.UserId = Utilities.ExecutionContext.GetUserPKId();
                if(PrimaryCard != null)
                {
                    orderHeaderDTO.CardId = PrimaryCard.card_id;
                }
                OrderHeaderBL orderHeaderBL = new OrderHeaderBL(Utilities.ExecutionContext, orderHeaderDTO);
                orderHeaderBL.Save(SQLTrx);
                Order = orderHeaderBL;
            }
            // The second argument here is false, while the SaveTransacation overloads pass true.
            int result = _SaveTransacation(SQLTrx, false, ref message);
            log.LogVariableState("message ", message);
            log.LogMethodExit(result);
            return result;
        }

        /// <summary>
        /// This is the same as calling the two-argument overload with no SQL transaction.
        /// </summary>
        public int SaveTransacation(ref string message)
        {
            log.LogMethodEntry(message);
            log.LogVariableState("message", message);
            int result = SaveTransacation(null, ref message);
            log.LogMethodExit(result);
            return result;
        }

        /// <summary>
        /// Saves through _SaveTransacation with true as the second argument, and then writes log
        /// entries only when the transaction ends up with a positive id.
        /// </summary>
        public int SaveTransacation(SqlTransaction SQLTrx, ref string message)
        {
            log.LogMethodEntry(SQLTrx, message);
            int result = _SaveTransacation(SQLTrx, true, ref message);
            if (Trx_id > 0)
            {
                // A SAVE log entry is always written once Trx_id is positive, carrying the
                // approver and time of the SAVE approval.
                ApprovalAction saveApproval = GetApproval(ApprovalAction.GetApprovalActionType(ApprovalAction.ApprovalActionType.SAVE));
                InsertTrxLogs(Trx_id, -1, Utilities.FennetixEnv.LoginID, "SAVE", "Order Saved", SQLTrx, saveApproval.ApproverId, saveApproval.ApprovalTime);
                
                // The ITEM_REFUND log entry is added only when an approval of that type exists and
                // has a non-empty approver id.
                ApprovalAction itemRefundApproval = GetApproval(ApprovalAction.GetApprovalActionType(ApprovalAction.ApprovalActionType.ITEM_REFUND));
                if(itemRefundApproval != null && !string.IsNullOrEmpty(itemRefundApproval.ApproverId))
                {
                    InsertTrxLogs(Trx_id, -1, Utilities.FennetixEnv.LoginID, ApprovalAction.GetApprovalActionType(ApprovalAction.ApprovalActionType.ITEM_REFUND), "Manager approval for variable refund", SQLTrx, itemRefundApproval.ApproverId, itemRefundApproval.ApprovalTime);
                }
            }
            log.LogVariableState("message ", message);
            log.LogMethodExit(result);
            return result;
        }
    }
}
