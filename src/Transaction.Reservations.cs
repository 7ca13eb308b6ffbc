/*
 * Supports the reservation (booking) flow of a transaction by reading and changing the shared
 * TrxLines, Status, TrxDate, Trx_id and PrimaryCard state. Most queries treat a line as active
 * only when LineValid is true and CancelledLine is false, and then look at product type, product
 * id or the line's reservation schedule entries. SetReservationTransactionStatus and
 * SetReservationTransactionDate copy a reservation's status and start date onto the transaction.
 * CancelReservationTransaction, ExecuteReservationTransaction and
 * RestoreReservationTransactionFromBlockedStateToNew act on the whole transaction: cancelling it,
 * moving card balances onto real cards and reopening it, or clearing stored ids. Customer checks
 * return a list of validation errors instead of throwing.
 */
using Meldavel.Core.GenericUtilities;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Customer;
using Meldavel.Fennetix.Languages;
using Meldavel.Fennetix.logging;
using Meldavel.Fennetix.POS;
using Meldavel.Fennetix.Product;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace Meldavel.Fennetix.Transaction
{
    public partial class Transaction
    {
        /// <summary>
        /// Returns true when at least one valid line has a product that
        /// POSPrinterListBL.EligibleForKOTPrint accepts for the given printers and has not been
        /// KOT-printed yet. A line counts as unprinted when KOTPrintCount is DBNull or converts to
        /// 0, so a line with count 2 is skipped. A null or empty TrxLines gives false. Cancelled
        /// lines are not excluded unless LineValid is false.
        /// </summary>
        public bool HasProductsForKOTPrint(List<POSPrinterDTO> posPrintersDTOList)
        {
            log.LogMethodEntry(posPrintersDTOList);
            bool returnValue = false;
            if (TrxLines != null && TrxLines.Count > 0)
            {
                returnValue = TrxLines.Exists(tl => tl.LineValid
                                                    && POSPrinterListBL.EligibleForKOTPrint(tl.ProductID, posPrintersDTOList)
                                                    && (tl.KOTPrintCount == DBNull.Value
                                                        || (tl.KOTPrintCount != DBNull.Value && Convert.ToInt32(tl.KOTPrintCount) == 0)));
            }
            log.LogMethodExit(returnValue);
            return returnValue;
        }

        /// <summary>
        /// Returns nothing and reports refusal only by throwing ValidationException, so callers
        /// must catch it. Any active line with TrxProfileId above -1 blocks the transaction-level
        /// profile, because -1 is the value that counts as no profile here. A null or empty
        /// TrxLines passes silently.
        /// </summary>
        public void CanApplyTrxProfileAtTransactionLevel()
        {
            log.LogMethodEntry();
            if (TrxLines != null && TrxLines.Count > 0)
            {
                if (TrxLines.Exists(line => !line.CancelledLine && line.LineValid && line.TrxProfileId > -1))
                {
                    throw new ValidationException("There are some transaction lines with transaction profiles. Remove them first to apply at transaction level");
                }
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Expires the attraction bookings of lines whose booking DTO still has TrxId -1, meaning
        /// it is not yet tied to a saved transaction. Lines with no LineAtb or no
        /// AttractionBookingDTO are skipped. Bookings that already carry a transaction id are kept.
        /// </summary>
        public void ClearUnSavedAttractionSchedules()
        {
            log.LogMethodEntry();
            if (TrxLines != null && TrxLines.Count > 0)
            {
                for (int i = 0; i < TrxLines.Count; i++)
                {
                    // Unlike the BOOKINGS and RENTAL checks further down, this type comparison is
                    // case-sensitive.
                    if (TrxLines[i].ProductTypeCode == "ATTRACTION"
                        && TrxLines[i].LineAtb != null
                        && TrxLines[i].LineAtb.AttractionBookingDTO != null
                        && TrxLines[i].LineAtb.AttractionBookingDTO.TrxId == -1)
                    {
                        TrxLines[i].LineAtb.Expire(null, true);
                    }
                }
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Maps the reservation's status string onto TrxStatus. BOOKED, BLOCKED and WIP give
        /// BOOKING. CONFIRMED gives RESERVED. CANCELLED gives CANCELLED or CLOSED, depending on the
        /// stored header. COMPLETE gives OPEN only from BOOKING or RESERVED. Any other status
        /// string leaves Status unchanged. A null DTO throws ValidationException with message 2131.
        /// </summary>
        internal void SetReservationTransactionStatus(ReservationDTO reservationDTO, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(reservationDTO);
            if (reservationDTO != null)
            {
                log.LogVariableState("reservationDTO.Status", reservationDTO.Status);
                log.LogVariableState("Transaction Status before the update: ", Status);
                if (reservationDTO.Status == ReservationDTO.ReservationStatus.BOOKED.ToString() || 
                    reservationDTO.Status == ReservationDTO.ReservationStatus.BLOCKED.ToString() || 
                    reservationDTO.Status == ReservationDTO.ReservationStatus.WIP.ToString())
                {
                    Status = TrxStatus.BOOKING;
                }
                else if (reservationDTO.Status == ReservationDTO.ReservationStatus.CANCELLED.ToString())
                {
                    // The stored header status, not the in-memory Status, decides between
                    // CANCELLED and CLOSED. It is read through sqlTrx, so writes already made
                    // inside that SQL transaction are visible.
                    string transactionStatus = Utilities.executeScalar(@"select th.status from trx_header th where th.trxId = @trxId"
                                                       , sqlTrx
                                                       , new SqlParameter("@trxId", Trx_id)).ToString();

                    if (transactionStatus == TrxStatus.CANCELLED.ToString())
                    {
                        Status = TrxStatus.CANCELLED;
                    }
                    else
                    {
                        Status = TrxStatus.CLOSED;
                    }
                }
                else if (reservationDTO.Status == ReservationDTO.ReservationStatus.CONFIRMED.ToString())
                {
                    Status = TrxStatus.RESERVED;
                }
                else if (reservationDTO.Status == ReservationDTO.ReservationStatus.COMPLETE.ToString()
                         && (Status == TrxStatus.BOOKING || Status == TrxStatus.RESERVED))
                {
                    Status = TrxStatus.OPEN;
                }
                log.LogVariableState("Transaction Status after the update: ", Status);
            }
            else
            {
                throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, 2131));
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Copies the reservation's FromDate into TrxDate and EntitlementReferenceDate, but only
        /// when it differs from TrxDate. When the dates are equal, EntitlementReferenceDate keeps
        /// its current value even if it differs from TrxDate. A null DTO throws the same 2131
        /// validation message.
        /// </summary>
        internal void SetReservationTransactionDate(ReservationDTO reservationDTO)
        {
            log.LogMethodEntry(reservationDTO);
            if (reservationDTO != null)
            {
                log.LogVariableState("reservationDTO.FromDate", reservationDTO.FromDate);
                log.LogVariableState("Transaction date before the update: ", TrxDate);
                log.LogVariableState("EntitlementReferenceDate before the update: ", EntitlementReferenceDate);
                if (reservationDTO.FromDate != TrxDate)
                {
                    TrxDate = reservationDTO.FromDate;
                    // The entitlement reference date is moved together with the transaction date
                    // so that both point at the reservation start.
                    EntitlementReferenceDate = TrxDate;
                    log.LogVariableState("Transaction date after the update: ", TrxDate);
                    log.LogVariableState("EntitlementReferenceDate after the update: ", EntitlementReferenceDate);
                }
            }
            else
            {
                throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, 2131));
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Whether a service charge line is active is decided entirely by GetActiveLineForType.
        /// This method only converts a non-null result into true.
        /// </summary>
        internal bool HasServiceCharges()
        {
            log.LogMethodEntry();
            bool returnValue = false;
            TransactionLine serviceLine = GetActiveLineForType("SERVICECHARGE");
            if (serviceLine != null)
            {
                returnValue = true;
            }
            log.LogMethodExit(returnValue);
            return returnValue;
        }

        /// <summary>
        /// True when an active line holds a schedule entry that matches both facilityMapId and
        /// scheduleId in the same entry and is not cancelled. A match split across two entries does
        /// not count. A null TrxLines gives false.
        /// </summary>
        internal bool HasThisSchedule(int scheduleId, int facilityMapId)
        {
            log.LogMethodEntry(scheduleId, facilityMapId);
            bool returnValue = false;
            if (TrxLines != null)
            {
                returnValue = TrxLines.Exists(tl => tl.LineValid && !tl.CancelledLine
                                        && tl.TransactionReservationScheduleDTOList != null && tl.TransactionReservationScheduleDTOList.Any()
                                        && tl.TransactionReservationScheduleDTOList.Exists(trs => trs.FacilityMapId == facilityMapId &&
                                                                                                    trs.SchedulesId == scheduleId &&
                                                                                                    !trs.Cancelled));
            }
            log.LogMethodExit(returnValue);
            return returnValue;
        }

        /// <summary>
        /// Because of the OR, any active line with type exactly "BOOKINGS" matches regardless of
        /// bookingProductId. For example, asking for product 10 returns true when only an active
        /// BOOKINGS line for product 12 exists.
        /// </summary>
        internal bool HasThisBookingProduct(int bookingProductId)
        {
            log.LogMethodEntry(bookingProductId);
            bool returnValue = false;
            if (TrxLines != null)
            {
                returnValue = TrxLines.Exists(tl => (tl.ProductID == bookingProductId || tl.ProductTypeCode == "BOOKINGS") && tl.LineValid && !tl.CancelledLine);
            }
            log.LogMethodExit(returnValue);
            return returnValue;
        }

        /// <summary>
        /// Get latest active Booking Product
        /// </summary>
        /// <returns></returns>
        internal TransactionLine GetBookingProductTransactionLine()
        {
            log.LogMethodEntry();
            TransactionLine transactionLine = null;
            try
            {
                if (TrxLines != null)
                {
                    // ToUpper makes the type match case-insensitive. The line returned is the
                    // first match in TrxLines order.
                    List<TransactionLine> transactionLineList = TrxLines.Where(tl => tl.ProductTypeCode.ToUpper() == "BOOKINGS" && tl.LineValid && !tl.CancelledLine).ToList();
                    if (transactionLineList != null && transactionLineList.Any())
                    {
                        transactionLine = transactionLineList[0];
                    }
                }
                log.LogMethodExit(transactionLine);
                return transactionLine;
            }
            catch (Exception ex)
            {
                // Errors are logged and rethrown with a bare throw, so callers receive the
                // original exception and stack trace.
                log.Error(ex);
                log.LogMethodExit(ex.Message);
                throw;
            }
        }
        /// <summary>
        /// Get Cancelled Booking Product (Restore Reservation Enhancement)
        /// </summary>
        /// <returns></returns>
        internal TransactionLine GetBookingProductTransactionLineForCancellTrx()
        {
            log.LogMethodEntry();
            TransactionLine transactionLine = null;
            try
            {
                if (TrxLines != null)
                {
                    // Active booking lines take priority. The fallback below is used only when no
                    // active BOOKINGS line exists.
                    List<TransactionLine> transactionLineList = TrxLines.Where(tl => tl.ProductTypeCode.ToUpper() == "BOOKINGS" && tl.LineValid && !tl.CancelledLine).ToList();
                    if (transactionLineList != null && transactionLineList.Any())
                    {
                        transactionLine = transactionLineList[0];
                    }
                    else
                    {
                        // The fallback ignores LineValid and CancelledLine, so cancelled or
                        // invalid booking lines qualify here.
                        transactionLineList = TrxLines.Where(tl => tl.ProductTypeCode.ToUpper() == "BOOKINGS").ToList();
                        if (transactionLineList != null && transactionLineList.Any())
                        {
                            // Lines without a line DTO are dropped before indexing. If every
                            // booking line lacks one, no line is returned.
                            transactionLineList = transactionLineList.Where(tl => tl.TransactionLineDTO != null).OrderByDescending(tl => tl.TransactionLineDTO.CancelledTime).ToList();
                            transactionLine = transactionLineList.FirstOrDefault();
                        }
                    }
                }
                log.LogMethodExit(transactionLine);
                return transactionLine;
            }
            catch (Exception ex)
            {
                log.Error(ex);
                log.LogMethodExit(ex.Message);
                throw;
            }
        }
        /// <summary>
        /// Builds a new Products object from the ProductID of the line chosen by
        /// GetBookingProductTransactionLine on every call. It returns null when there is no active
        /// booking line or TrxLines is null.
        /// </summary>
        internal Products GetBookingProduct()
        {
            log.LogMethodEntry();
            Products products = null;
            if (TrxLines != null)
            {
                TransactionLine transactionLine = GetBookingProductTransactionLine();
                if (transactionLine != null)
                {
                    Products product = new Products(transactionLine.ProductID);
                    products = product;
                }
            }
            log.LogMethodExit(products);
            return products;
        }

        /// <summary>
        /// Considers only lines that have a non-empty schedule list. If any of them is active, all
        /// active ones are returned. Otherwise the latest line of each product is returned, which
        /// keeps a cancelled reservation's schedules recoverable. The result stays null when no
        /// line has schedules, because the list is created only inside that branch.
        /// </summary>
        internal List<TransactionLine> GetScheduleTransactionLines()
        {
            log.LogMethodEntry();
            List<TransactionLine> transactionLine = null;
            try
            {
                if (TrxLines != null)
                {
                    List<TransactionLine> transactionList = TrxLines.Where(tl => tl.TransactionReservationScheduleDTOList != null && tl.TransactionReservationScheduleDTOList.Any()).ToList();
                    if (transactionList != null && transactionList.Count > 0)
                    {
                        if (transactionLine == null)
                        {
                            transactionLine = new List<TransactionLine>();
                        }
                        List<TransactionLine> validtransaactionLineList = transactionList.Where(tl => tl.LineValid && !tl.CancelledLine).ToList();
                        if (validtransaactionLineList != null && validtransaactionLineList.Count > 0)
                        {
                            transactionLine.AddRange(validtransaactionLineList);
                        }
                        else
                        {
                            // Anonymous types compare by property value, so Distinct yields one
                            // entry per ProductID. For example, schedule lines at indexes 2
                            // (product 5), 4 (product 5) and 6 (product 7), all cancelled, produce
                            // the products 5 and 7.
                            var productIds = transactionList.Select(tl => new
                            {
                                ProductID = tl.ProductID
                            }).Distinct();
                            if (productIds != null)
                            {
                                var facList = productIds.ToList();

                                if (facList != null && facList.Count > 0)
                                {
                                    for (int i = 0; i < facList.Count; i++)
                                    {
                                        int facProductId = Convert.ToInt32(facList[i].ProductID);
                                        // Ordering by position in TrxLines, descending, puts the
                                        // most recently added line first. In the example above
                                        // this returns the lines at indexes 4 and 6.
                                        List<TransactionLine> tempTransactionList = transactionList.Where(tl => tl.ProductID == facProductId).OrderByDescending(tlDesc => TrxLines.IndexOf(tlDesc)).ToList();
                                        if (tempTransactionList != null && tempTransactionList.Count > 0)
                                        {
                                            transactionLine.Add(tempTransactionList[0]);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                log.LogMethodExit(transactionLine);
                return transactionLine;
            }

            catch (Exception ex)
            {
                log.Error(ex);
                log.LogMethodExit(ex.Message);
                throw;
            }
        }
        /// <summary>
        /// Refuses to cancel when money has been paid but no booking cancellation charge applies
        /// (message 2148). When charge lines exist, every other active line is cancelled one by one
        /// and the transaction is closed, so the charge stays billed. Otherwise the whole
        /// transaction is cancelled through cancelTransaction, and a false result throws with its
        /// message. A null TrxLines does nothing.
        /// </summary>
        internal void CancelReservationTransaction(SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(sqlTrx);
            if (TrxLines != null)
            {
                // A nonzero TotalPaidAmount combined with no cancellation charge is the only
                // refusal case. With nothing paid, the method always goes on.
                if(!HasBookingCancellationCharge(sqlTrx) && TotalPaidAmount != 0)
                {
                    throw new Exception(MessageContainerList.GetMessage(Utilities.ExecutionContext, 2148));
                }
                else
                {
                    // If HasBookingCancellationCharge was true but this call returns no lines, the
                    // full-cancel branch below runs instead.
                    List<TransactionLine> bookingChargeLines = GetBookingCancellationChargeLines(sqlTrx);
                    if (bookingChargeLines != null && bookingChargeLines.Count > 0)
                    {
                        foreach (TransactionLine trxline in TrxLines)
                        {
                            // Charge lines are skipped so they remain the transaction's active
                            // lines after cancellation.
                            if(bookingChargeLines.Exists(line => line == trxline)){
                                continue;
                            }
                            else if (trxline.LineValid && !trxline.CancelledLine)
                            {
                                // Edit and receipt flags are cleared before cancelLine, which
                                // receives the line's position in TrxLines rather than the line
                                // object.
                                trxline.AllowEdit = true;
                                trxline.ReceiptPrinted = false;
                                cancelLine(TrxLines.IndexOf(trxline), sqlTrx);
                            }
                        }
                        // CLOSED is set before updateAmounts runs, so the recalculation sees the
                        // closed status and the remaining charge lines only.
                        Status = TrxStatus.CLOSED;
                        updateAmounts(false, sqlTrx, true);
                    }
                    else
                    {
                        string message = "";
                        foreach (TransactionLine line in TrxLines)
                        {
                            line.ReceiptPrinted = false; //so that we can delete even if receipt is printed
                            line.AllowEdit = true;
                        }
                        if (!cancelTransaction(ref message, sqlTrx))
                        {
                            log.Error(message);
                            throw new Exception(message);
                        }
                    }
                }
                
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Each cardList entry pairs a key card number (gameCard, the card on the lines) with a
        /// value card number (tempCard). Pairs with equal numbers are skipped. An ISSUED value card
        /// receives a consolidation and the lines are repointed to it. Any other value card gets a
        /// transferCard. After the loop the amounts are recalculated and Status becomes OPEN, and
        /// the transaction is completed only when completeTransaction is true and ContainsTempCards
        /// does not throw.
        /// </summary>
        internal void ExecuteReservationTransaction(Dictionary<string, string> cardList, IProgress<ProgressReport> progress, SqlTransaction sqlTrx, bool completeTransaction = false)
        {
            log.LogMethodEntry(cardList, completeTransaction);
            string message = "";
            try
            {
                if (cardList != null && cardList.Count > 0)
                {
                    TaskProcs task = new TaskProcs(Utilities);
                    CardUtils cardUtils = new CardUtils(Utilities);
                    // Key and value card numbers are combined so that all cards load in one
                    // GetCardList call inside sqlTrx.
                    List<string> cardNumList = cardList.Select(k => k.Key.ToString()).ToList();
                    List<string> cardNumList_2 = cardList.Select(k => k.Value).ToList();
                    cardNumList.AddRange(cardNumList_2);
                    List<Card> cardsList = cardUtils.GetCardList(cardNumList, "", sqlTrx);
                    int total = cardList.Count;
                    int trxNo = 0;
                    List<string> CardProcessed = new List<string>();
                    string of = MessageContainerList.GetMessage(Utilities.ExecutionContext, "of");
                    foreach (KeyValuePair<string, string> keyv in cardList)
                    {
                        trxNo++;
                        // Integer division gives whole percentages, for example 33, 66 and 100 for
                        // three pairs. Progress is reported before the equal-number skip, so
                        // skipped pairs still advance the count.
                        progress.Report(new ProgressReport(trxNo * 100 / total, trxNo + " "
                                                              + of + " "
                                                              + total));

                        if (keyv.Key.Equals(keyv.Value))
                        {
                            continue;
                        }
                        log.Debug("Start card " + keyv.Value.ToString());
                        Card tempCard = cardsList.Find(cardObject => cardObject.CardNumber == keyv.Value.ToString());
                        Card gameCard = cardsList.Find(cardObject => cardObject.CardNumber == keyv.Key.ToString());
                        // When the same value card appears in an earlier pair, a new Card object
                        // is built from its number instead of reusing the object loaded before the
                        // loop.
                        if (CardProcessed.Exists(c => c == tempCard.CardNumber))
                        {
                            tempCard = new Card(keyv.Value, "", Utilities, sqlTrx);
                        }
                        if (tempCard.CardStatus == "ISSUED")
                        {
                            List<Card> consolidateCards = new List<Card>();
                            consolidateCards.Add(gameCard);
                            consolidateCards.Add(tempCard);
                            log.Debug("Start Consolidate for " + tempCard.CardNumber);
                            // Any consolidation failure aborts the whole method with the message
                            // filled in by Consolidate.
                            if (!task.Consolidate(consolidateCards, 2,
                               "Execute Reservation", ref message, sqlTrx, true, true))
                            {
                                log.Debug("Error in Consolidate for " + tempCard.CardNumber);
                                log.LogVariableState("message ", message);
                                log.LogMethodExit();
                                throw new Exception(message);
                            }
                            log.Debug("End Consolidate for " + tempCard.CardNumber);
                            // PrimaryCard follows the move only when it was the card being
                            // replaced.
                            if (PrimaryCard != null
                                && PrimaryCard.CardNumber == gameCard.CardNumber)
                            {
                                PrimaryCard = tempCard;
                            }

                            // Only LastUpdatedDate of the bookings rows for this Trx_id is
                            // changed.
                            Utilities.executeNonQuery(@"Update bookings 
                                                          set LastUpdatedDate = getdate()
                                                        Where TrxId = @TrxId; ",
                                                       sqlTrx,
                                                       new SqlParameter("@TrxId", Trx_id),
                                                       new SqlParameter("@cardId", tempCard.card_id),
                                                       new SqlParameter("@tempCardId", gameCard.card_id));
                            for (int i = 0; i < TrxLines.Count; i++)
                            {
                                TransactionLine line = TrxLines[i];
                                // Every line still carrying the replaced card number is pointed at
                                // the new card.
                                if (gameCard.CardNumber.Equals(line.CardNumber))
                                {
                                    //discard temporary card line
                                    line.CardNumber = tempCard.CardNumber;
                                    line.card = tempCard;
                                    // A card deposit line for the replaced card is marked invalid
                                    // and deleted from the database.
                                    if (line.ProductID.Equals(Utilities.FennetixEnv.CardDepositProductId))
                                    {
                                        //remove  card deposit we are opening transaction. 
                                        line.LineValid = false;
                                        deleteLineFromDB(line, sqlTrx);
                                    }
                                }
                            }

                        }
                        else
                        {
                            log.Debug("Start transferCard for " + tempCard.CardNumber);
                            if (!task.transferCard(gameCard, tempCard, "Execute Reservation", ref message, sqlTrx, Trx_id))
                            {
                                log.Fatal("Error in transferCard for " + tempCard.CardNumber);
                                log.LogVariableState("Error message ", message);
                                log.LogMethodExit(false);
                                throw new Exception(message);
                            }
                            log.Debug("End transferCard for " + tempCard.CardNumber);
                        }
                        // Records value cards already handled so a later pair with the same value
                        // card triggers the rebuild above. For example, pairs A→X and B→X rebuild
                        // X on the second pair.
                        if (!CardProcessed.Exists(c => c == tempCard.CardNumber))
                        {
                            CardProcessed.Add(tempCard.CardNumber);
                        }

                    }
                }
                log.Debug("Out of card loop");
                // Amounts are recalculated once, after all card moves and line deletions.
                updateAmounts(true, null, true);
                if (completeTransaction)
                {
                    try
                    {
                        // A failure here is logged and only switches completion off. The
                        // transaction still becomes OPEN and no exception reaches the caller.
                        ContainsTempCards();
                    }
                    catch (Exception expContainsTempCards)
                    {
                        log.Error(expContainsTempCards);
                        completeTransaction = false;
                    }
                }
                // OPEN is set in every successful path and before CompleteTransaction, which
                // therefore starts from an open transaction.
                Status = TrxStatus.OPEN;
                if (completeTransaction)
                {
                    if (!CompleteTransaction(sqlTrx, ref message))
                    {
                        log.LogVariableState("Error message ", message);
                        // The detailed message from CompleteTransaction is logged only. The thrown
                        // exception carries message 526.
                        message = MessageContainerList.GetMessage(Utilities.ExecutionContext, 526);
                        log.LogMethodExit();
                        throw new Exception(message);
                    }
                }
            }
            catch (Exception exp)
            {
                log.Error(exp);
                log.LogVariableState("message ", message);
                log.LogMethodExit();
                throw;
            }
            log.LogVariableState("message ", message);
            log.LogMethodExit();
        }

        /// <summary>
        /// Method to restore reservation transaction Blocked state to new state
        /// </summary>
        internal void RestoreReservationTransactionFromBlockedStateToNew()
        {
            log.LogMethodEntry();
            if (TrxLines != null)
            {
                // The header is reset to id 0 and OPEN with no Order, while lines and schedule
                // entries use the values 0 and -1 below. This detaches the in-memory transaction
                // from its stored records.
                Trx_id = 0;
                Status = TrxStatus.OPEN;
                Order = null;

                foreach (TransactionLine line in TrxLines)
                {
                    if (line.DBLineId > 0)
                    {
                        line.DBLineId = 0;
                    }
                    if (line.TransactionReservationScheduleDTOList != null && line.TransactionReservationScheduleDTOList.Any())
                    {
                        for (int i = 0; i < line.TransactionReservationScheduleDTOList.Count; i++)
                        {
                            // Only schedule entries already linked to a transaction (TrxId above
                            // 0) lose their ids. Unlinked entries are left as they are.
                            if (line.TransactionReservationScheduleDTOList[i].TrxId > 0)
                            {
                                line.TransactionReservationScheduleDTOList[i].TrxReservationScheduleId = -1;
                                line.TransactionReservationScheduleDTOList[i].TrxId = -1;
                            }
                        }
                    }
                }
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Same test as HasThisSchedule, with the extra rule that the matching line's ProductID
        /// must equal rentalProduct.
        /// </summary>
        internal bool HasThisReservationRentalProductAndSchedule(int scheduleId, int facilityMapId, int rentalProduct)
        {
            log.LogMethodEntry(scheduleId, facilityMapId);
            bool returnValue = false;
            if (TrxLines != null)
            {
                returnValue = TrxLines.Exists(tl => tl.LineValid && !tl.CancelledLine &&
                                                    tl.ProductID == rentalProduct &&
                                                    tl.TransactionReservationScheduleDTOList != null && tl.TransactionReservationScheduleDTOList.Any()
                                        && tl.TransactionReservationScheduleDTOList.Exists(trs => trs.FacilityMapId == facilityMapId &&
                                                                                                    trs.SchedulesId == scheduleId &&
                                                                                                    !trs.Cancelled));
            }
            log.LogMethodExit(returnValue);
            return returnValue;
        }

        internal bool HasBookingProduct()
        {
            log.LogMethodEntry();
            bool returnValue = false;
            if (TrxLines != null)
            {
                // Case-insensitive through ToUpper, unlike the exact "BOOKINGS" comparison in
                // HasThisBookingProduct.
                returnValue = TrxLines.Exists(tl => tl.ProductTypeCode.ToUpper() == "BOOKINGS" && tl.LineValid && !tl.CancelledLine);
                log.LogVariableState("alreadyPresent", returnValue);
            }
            log.LogMethodExit(returnValue);
            return returnValue;
        }

        /// <summary>
        /// Returns whether transaction has valid schedule for Rental product with "Party Booking" as Booking Rule.
        /// </summary>
        /// <returns></returns>
        internal bool HasValidPartyBookingSchedule()
        {
            log.LogMethodEntry();
            bool returnValue = false;
            if (TrxLines != null)
            {
                // True when any active RENTAL line, matched case-insensitively, has at least one
                // schedule entry that is not cancelled. A rental line whose schedules are all
                // cancelled does not count.
                returnValue = TrxLines.Exists(tl => tl.ProductTypeCode.ToUpper() == "RENTAL" && tl.LineValid && !tl.CancelledLine &&
                                                     tl.TransactionReservationScheduleDTOList != null && tl.TransactionReservationScheduleDTOList.Any()
                                                     && tl.TransactionReservationScheduleDTOList.Exists(trs => !trs.Cancelled));
                log.LogVariableState("hasSchedule", returnValue);
            }
            log.LogMethodExit(returnValue);
            return returnValue;
        }

        /// <summary>
        /// An empty list means the customer passed. A null customerDTO yields a single "Customer
        /// information is mandatory" error rather than an exception.
        /// </summary>
        internal List<ValidationError> HasValidCustomer()
        {
            log.LogMethodEntry();
            List<ValidationError> validationErrorsList = new List<ValidationError>();
            ValidationError validationError = null;
            if (customerDTO != null)
            {
                validationErrorsList = ValidateCustomer(customerDTO);
            }
            else
            {
                validationError = new ValidationError(MessageContainerList.GetMessage(Utilities.ExecutionContext, "Customer"),
                                                                                        MessageContainerList.GetMessage(Utilities.ExecutionContext, "Customer"),
                                                                                        MessageContainerList.GetMessage(Utilities.ExecutionContext, "Customer information is mandatory"));
                validationErrorsList.Add(validationError);
            }
            log.LogMethodExit(validationErrorsList);
            return validationErrorsList;
        }

        /// <summary>
        /// Only new customers (Id -1) or changed ones are validated. An existing, unchanged
        /// customer returns no errors even with a blank first name. For new or changed customers,
        /// the errors from CustomerBL.Validate are followed by a first-name error (message 303)
        /// when FirstName is blank or whitespace.
        /// </summary>
        private List<ValidationError> ValidateCustomer(CustomerDTO customerDTO)
        {
            log.LogMethodEntry(customerDTO);
            List<ValidationError> validationErrorsList = new List<ValidationError>();
            ValidationError validationError = null;
            CustomerBL customer = new CustomerBL(Utilities.ExecutionContext, customerDTO);
            if (customerDTO != null && (customerDTO.Id == -1 || customerDTO.IsChanged))
            {
                validationErrorsList.AddRange(customer.Validate());
                if (string.IsNullOrWhiteSpace(customerDTO.FirstName))
                {
                    validationError = new ValidationError(MessageContainerList.GetMessage(Utilities.ExecutionContext, "Customer"), 
                        MessageContainerList.GetMessage(Utilities.ExecutionContext, "First Name"), MessageContainerList.GetMessage(Utilities.ExecutionContext, 303));
                    validationErrorsList.Add(validationError);
                }
            }
            log.LogMethodExit(validationErrorsList);
            return validationErrorsList;
        }

        internal bool HasBookingPackageProducts()
        {
            log.LogMethodEntry();
            bool hasBookingPackageProducts = false;
            if (TrxLines != null)
            {
                // True when any line returned by the package query is active. A null or empty
                // result gives false.
                List<TransactionLine> tl_list = GetPurchasedBookingPackageProducts();
                if (tl_list != null && tl_list.Count > 0)
                    hasBookingPackageProducts = tl_list.Exists(tl => tl.LineValid && !tl.CancelledLine);
            }
            log.LogMethodExit(hasBookingPackageProducts);
            return hasBookingPackageProducts;
        }
        internal List<TransactionLine> GetPurchasedBookingPackageProducts()
        {
            log.LogMethodEntry();
            List<TransactionLine> transactionLines = null;

            // The package and additional-product wrappers differ only in the flag they pass: true
            // here, false in GetPurchasedAdditionalProductsForBooking.
            transactionLines = GetPurchasedProductsForReservation(true);
            log.LogMethodExit(transactionLines);
            return transactionLines;
        }

        /// <summary>
        /// Returns Purchased Booking Package products for Cancelled Reservation (Restore Reservation Enhancement)
        /// </summary>
        /// <returns></returns>
        internal List<TransactionLine> GetPurchasedBookingPackageProductsForCancelledReservation()
        {
            log.LogMethodEntry();
            List<TransactionLine> transactionLines = null;
            // Same flag pairing as the reservation wrappers, routed to the cancelled-reservation
            // query.
            transactionLines = GetPurchasedProductsForCancelledReservation(true);
            log.LogMethodExit(transactionLines);
            return transactionLines;
        }

        /// <summary>
        /// Returns Purchased Additional products for Reservation
        /// </summary>
        /// <returns></returns>
        internal List<TransactionLine> GetPurchasedAdditionalProductsForBooking()
        {
            log.LogMethodEntry();
            List<TransactionLine> transactionLines = null;

            // Passing false selects the additional-product set of the shared reservation query.
            transactionLines = GetPurchasedProductsForReservation(false);
           
            log.LogMethodExit(transactionLines);
            return transactionLines;
        }

        /// <summary>
        /// Returns Purchased Additional products for cancelled Reservation (Restore Reservation Enhancement)
        /// </summary>
        /// <returns></returns>
        internal List<TransactionLine> GetPurchasedAdditionalProductsForBookingForCancelledReservation()
        {
            log.LogMethodEntry();
            List<TransactionLine> transactionLines = null;
            // Passing false selects additional products in the cancelled-reservation query.
            transactionLines = GetPurchasedProductsForCancelledReservation(false);
            log.LogMethodExit(transactionLines);
            return transactionLines;
        }
    }
}
