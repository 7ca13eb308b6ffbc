/*
 * Cancels transaction lines, discounts and kitchen orders, and keeps the in-memory line list, the
 * database rows and the printed kitchen orders in step. cancelLine is the main path. It checks
 * whether the line's card was used after the transaction and refuses if so. It then either cancels
 * a paired line set directly, or prints a cancellation KOT and cascades to child lines, reversing
 * card-bearing children through TransactionUtils. It finally deletes the line and recomputes the
 * order type group. The discount methods strip a discount from one line or from all lines,
 * remember it as manually removed and recalculate amounts. Every method addresses lines by their
 * index in TrxLines and cancels them by clearing LineValid before deleteLineFromDB is called.
 */
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Customer.Accounts;
using Meldavel.Fennetix.Discounts;
using Meldavel.Fennetix.logging;
using Meldavel.Fennetix.POS;
using Meldavel.Fennetix.Product;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace Meldavel.Fennetix.Transaction
{
    public partial class Transaction
    {
        /// <summary>
        /// LineId is an index into TrxLines, not the database line id, and must be in range. SQLTrx
        /// may be null, in which case card reversal opens its own transaction.
        /// </summary>
        public void cancelLine(int LineId, SqlTransaction SQLTrx = null)
        {
            log.LogMethodEntry(LineId, SQLTrx);

            try
            {
                // The baseline date prefers TrxDate, then TransactionDate, then server time. For
                // example, if TrxDate is unset and TransactionDate is 10:00, the baseline is
                // 10:00.
                DateTime trxDate = (TrxDate == DateTime.MinValue) ? (TransactionDate == DateTime.MinValue) ? Utilities.getServerTime() : TransactionDate : TrxDate;

                // Only for a transaction already saved (Trx_id > 0).
                if (Trx_id > 0)
                {
                    TransactionDataHandler transactionDataHandler = new TransactionDataHandler(SQLTrx);
                    DateTime? linkedReservationLUD = transactionDataHandler.GetLastUpdateTimeOfLinkedReservations(Trx_id, Utilities.ExecutionContext.GetSiteId());
                    // If a linked reservation was updated later than the baseline, the baseline
                    // moves forward to that update time, so card activity before the update does
                    // not block cancellation.
                    if (linkedReservationLUD.HasValue && (linkedReservationLUD > trxDate))
                    {
                        trxDate = linkedReservationLUD.Value;
                    }
                }

                // The card activity check runs only when this default is exactly "Y", and only for
                // a line whose card has an id above -1.
                if (FennetixDefaultContainerList.GetFennetixDefault(Utilities.ExecutionContext, "ENABLE_CARDACTIVITY_CHECK_FOR_TRX_REVERSAL").Equals("Y"))
                {
                    if (TrxLines[LineId].card != null && TrxLines[LineId].card.card_id > -1)
                    {
                        // The query returns a row if any of these holds: the card is marked
                        // refunded; it has gameplay after the baseline that is not mapped to an
                        // active line of a live 'Load Bonus Task' transaction; it has a redemption
                        // with a nonzero ticket count after the baseline; or a task from another
                        // transaction names it as card, transfer target or any of five
                        // consolidation cards after the baseline, excluding LOADBONUS tasks whose
                        // transaction has gameplay mappings. @trxId is -1 for an unsaved
                        // transaction, and tasks with a null TrxId compare as -2, so they count as
                        // belonging to another transaction.
                        if (Utilities.executeScalar(@"select top 1 1 
                                from cards c
                                where c.card_id = @cardId
                                   and (c.refund_flag = 'Y'
                                    or exists (select 1
                                                from gameplay gp
                                                where gp.card_id = c.card_id
                                                and gp.play_date > @trxDate
                                                and not exists (select 1 
	                                                            from trx_header th, trx_lines tlin, 
		                                                                    products pp, TransactionLineGamePlayMapping tlg
	                                                            where th.TrxId = tlin.TrxId
	                                                            and th.Status not in ('CANCELLED','SYSTEMABANDONED')
	                                                            and tlin.product_id = pp.product_id
	                                                            and pp.product_name = 'Load Bonus Task'
	                                                            and tlin.CancelledTime is null
		                                                        and tlin.TrxId = tlg.TrxId
		                                                        and tlin.LineId = tlg.LineId
		                                                        and tlg.IsActive = 1
		                                                        and tlg.GamePlayId = gp.gameplay_id
		                                                                ))
								    or exists (select 1
										             from redemption R, Redemption_cards rc
											        WHERE r.redemption_id = rc.redemption_id
												      and rc.card_id = c.card_id
                                                      and ISNULL(rc.ticket_count,0) != 0
												      and r.redeemed_date > @trxDate)
                                    or exists (select 1
                                                from tasks t, task_type tp
                                                where t.task_type_id = tp.task_type_id
                                                and (ISNULL(t.TrxId, -2) != @trxId)
														and (t.card_id = c.card_id
															OR (T.transfer_to_card_id IS NOT NULL 
																AND T.transfer_to_card_id = C.card_id)
															OR (T.consolidate_card1 IS NOT NULL 
																AND T.consolidate_card1 = C.card_id)
															OR (T.consolidate_card2 IS NOT NULL 
																AND T.consolidate_card2 = C.card_id)
															OR (T.consolidate_card3 IS NOT NULL 
															   AND T.consolidate_card3 = C.card_id)
															OR (T.consolidate_card4 IS NOT NULL 
																AND T.consolidate_card4 = C.card_id)
															OR (T.consolidate_card5 IS NOT NULL 
																AND T.consolidate_card5 = C.card_id)
														)
                                                and not exists (select 1 
                                                            FROM transactionlinegameplaymapping tlg
                                                            WHERE tlg.trxid = t.trxid
                                                              AND tp.task_type = 'LOADBONUS')
                                                and t.task_date > @trxDate))", SQLTrx,
                                                                                         new SqlParameter("@cardId", TrxLines[LineId].card.card_id),
                                                                                         new SqlParameter("@trxDate", trxDate),
                                                                                         new SqlParameter("@trxId", Trx_id > 0 ? Trx_id : -1)) != null)
                        {
                            log.LogVariableState("@cardId", TrxLines[LineId].card.card_id);
                            log.LogVariableState("@trxDate", trxDate);
                            log.LogVariableState("@trxId", Trx_id);
                            // Any returned row aborts the cancellation with message 334 before
                            // anything is changed.
                            throw new Exception(Utilities.MessageUtils.getMessage(334));
                        }
                    }
                }

                // Reservation schedules and subscription headers are released here only for lines
                // whose DBLineId is 0.
                if (TrxLines[LineId].TransactionReservationScheduleDTOList != null && TrxLines[LineId].TransactionReservationScheduleDTOList.Any() && TrxLines[LineId].DBLineId == 0)
                {
                    TrxLines[LineId].ExpireTrxReservationSchedule(Utilities.ExecutionContext, SQLTrx);
                }
                if (TrxLines[LineId].SubscriptionHeaderDTO != null && TrxLines[LineId].DBLineId == 0)
                {
                    TrxLines[LineId].SubscriptionHeaderDTO = null;
                }
                // 'Legacy Card Transfer' generic sale lines cannot be cancelled; this throws
                // message 4100.
                if (TrxLines[LineId].ProductTypeCode == "GENERICSALE" && TrxLines[LineId].ProductName.Equals("Legacy Card Transfer"))
                {
                    log.LogMethodExit();
                    throw new Exception(Utilities.MessageUtils.getMessage(4100));
                }
                else if (TrxLines[LineId].ProductTypeCode == "RENTAL" || TrxLines[LineId].ProductTypeCode == "LOCKER")
                {
                    // A rental or locker line is paired with a deposit line placed immediately
                    // before it, and both are invalidated and deleted. The early return skips KOT
                    // printing, the child cascade and CalculateOrderTypeGroup.
                    TrxLines[LineId].LineValid = false;
                    if (LineId - 1 >= 0 && (TrxLines[LineId - 1].ProductTypeCode == "DEPOSIT" || TrxLines[LineId - 1].ProductTypeCode == "LOCKERDEPOSIT"))
                    {
                        TrxLines[LineId - 1].LineValid = false;
                        deleteLineFromDB(TrxLines[LineId - 1], SQLTrx);
                    }
                    deleteLineFromDB(TrxLines[LineId], SQLTrx);
                    log.LogMethodExit();
                    return;
                }
                else if (TrxLines[LineId].ProductTypeCode == "DEPOSIT"
                            || TrxLines[LineId].ProductTypeCode == "LOCKERDEPOSIT")
                {
                    // This mirrors the rental case: a deposit takes the rental or locker line
                    // immediately after it along with it.
                    TrxLines[LineId].LineValid = false;
                    if ((LineId + 1 < TrxLines.Count) && (TrxLines[LineId + 1].ProductTypeCode == "RENTAL" || TrxLines[LineId + 1].ProductTypeCode == "LOCKER"))
                    {
                        TrxLines[LineId + 1].LineValid = false;
                        deleteLineFromDB(TrxLines[LineId + 1], SQLTrx);
                    }
                    deleteLineFromDB(TrxLines[LineId], SQLTrx);
                    log.LogMethodExit();
                    return;
                }
                else if ((TrxLines[LineId].ProductTypeCode == "NEW" || TrxLines[LineId].ProductTypeCode == "CARDSALE" || TrxLines[LineId].ProductTypeCode == "GAMETIME") && (LineId - 1) >= 0 && TrxLines[LineId - 1].ProductTypeCode == "CARDDEPOSIT")
                {
                    // For a card sale preceded by its card deposit, the card is invalidated first,
                    // then both lines are cancelled and deleted.
                    TrxLines[LineId].card.invalidateCard(SQLTrx);
                    TrxLines[LineId].LineValid = false;
                    TrxLines[LineId - 1].LineValid = false;
                    deleteLineFromDB(TrxLines[LineId - 1], SQLTrx);
                    deleteLineFromDB(TrxLines[LineId], SQLTrx);
                    log.LogMethodExit();
                    return;
                }
                else if (TrxLines[LineId].ProductTypeCode == "CARDDEPOSIT" && (LineId + 1) < TrxLines.Count && (TrxLines[LineId + 1].ProductTypeCode == "NEW" || TrxLines[LineId + 1].ProductTypeCode == "CARDSALE" || TrxLines[LineId + 1].ProductTypeCode == "GAMETIME"))
                {
                    // This mirrors the previous branch when the cancelled line is the CARDDEPOSIT
                    // and the card sale follows it.
                    TrxLines[LineId + 1].card.invalidateCard(SQLTrx);
                    TrxLines[LineId].LineValid = false;
                    TrxLines[LineId + 1].LineValid = false;
                    deleteLineFromDB(TrxLines[LineId], SQLTrx);
                    deleteLineFromDB(TrxLines[LineId + 1], SQLTrx);
                    log.LogMethodExit();
                    return;
                }
                else if (TrxLines[LineId].ProductTypeCode == "ATTRACTION")
                {
                    if (TrxLines[LineId].LineAtb != null && TrxLines[LineId].LineAtb.AttractionBookingDTO != null)
                    {
                        // An attraction booking is expired only while its TrxId is -1. Execution
                        // then continues to the general path below.
                        if (TrxLines[LineId].LineAtb.AttractionBookingDTO.TrxId == -1)
                        {
                            TrxLines[LineId].LineAtb.Expire(SQLTrx, true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Error when cancelling Rental/Locker line along with corresponding Deposit", ex);
                throw ex;
            }
            // cancelKOT acts only on lines still marked valid, so it must run before LineValid is
            // cleared on the next line.
            cancelKOT(LineId, SQLTrx);
            TrxLines[LineId].LineValid = false;
            // Evaluated once, because it decides whether each card-bearing child gets the
            // account-activity check.
            bool isReservationTransaction = IsReservationTransaction(SQLTrx);
            // Each line whose ParentLine is the cancelled line is cascaded. Children with a card
            // number are reversed through TransactionUtils, and other children go through
            // cancelLine recursively, which also reaches their own children.
            for (int n = 0; n < TrxLines.Count; n++)
                if (TrxLines[LineId].Equals(TrxLines[n].ParentLine))
                {
                    if (TrxLines[n].CardNumber != null)
                    {
                        FennetixDBTransaction dbTransaction = null;
                        // With no caller transaction, a local FennetixDBTransaction is opened. It
                        // covers the account check and ReverseCard, and is committed or rolled
                        // back below.
                        if(SQLTrx == null)
                        {
                            dbTransaction = new FennetixDBTransaction();
                            dbTransaction.BeginTransaction();
                            SQLTrx = dbTransaction.SQLTrx;
                        }
                        string message = "";
                        if (!isReservationTransaction)
                        {
                            // The cutoff is the header's trxdate plus 10 seconds, raised to at
                            // least server time plus 10 seconds. For example, trxdate 10:00:00 and
                            // server time 10:05:00 give 10:05:10.
                            DateTime cardTime = Convert.ToDateTime(Utilities.executeScalar(@"select dateadd(ss, 10, trxdate) trxdate
																					from trx_header where trxid = @trxId", SQLTrx,
                                                                                                                             new SqlParameter("@trxId", Trx_id)));

                            if (cardTime < Utilities.getServerTime().AddSeconds(10))
                                cardTime = Utilities.getServerTime().AddSeconds(10);
                            if (TrxLines[n].card.card_id > -1)
                            {
                                AccountBL accountBL = new AccountBL(Utilities.ExecutionContext, TrxLines[n].card.card_id, false, false, SQLTrx);

                                // If the account reports updates by other transactions, only the
                                // local transaction is rolled back. The method then returns before
                                // the parent line is deleted and before CalculateOrderTypeGroup
                                // runs.
                                if (accountBL.IsAccountUpdatedByOtherTransactions(cardTime, SQLTrx))
                                {
                                    if (dbTransaction != null)
                                    {
                                        dbTransaction.RollBack();
                                        dbTransaction.Dispose();
                                        SQLTrx = null;
                                    }
                                    log.LogMethodExit();
                                    return;
                                }
                            }
                        }

                        // When ReverseCard returns false, the local transaction is rolled back and
                        // the method returns early in the same way.
                        if (!TransactionUtils.ReverseCard(Trx_id, Convert.ToInt32(TrxLines[n].DBLineId), Convert.ToString(Utilities.FennetixEnv.LoginID), true, ref message, -1, SQLTrx, SQLTrx.Connection))
                        {
                            if(dbTransaction != null)
                            {
                                dbTransaction.RollBack();
                                dbTransaction.Dispose();
                                SQLTrx = null;
                            }
                            log.LogMethodExit();
                            return;
                        }
                        // After committing, SQLTrx is set to null, so the calls below receive null
                        // and a later child opens a fresh local transaction.
                        if(dbTransaction != null)
                        {
                            dbTransaction.EndTransaction();
                            SQLTrx = null;
                            dbTransaction.Dispose();
                        }
                        // cancelCard invalidates and deletes every line that shares this child's
                        // card number.
                        cancelCard(n, SQLTrx);

                        if (TrxLines[n].ProductTypeCode == "ATTRACTION")
                        {
                            if (TrxLines[n].LineAtb != null && TrxLines[n].LineAtb.AttractionBookingDTO != null)
                            {
                                if (TrxLines[n].LineAtb.AttractionBookingDTO.TrxId == -1)
                                {
                                    TrxLines[n].LineAtb.Expire(SQLTrx, true);
                                }
                            }
                        }
                        if (TrxLines[LineId].TransactionReservationScheduleDTOList != null && TrxLines[LineId].DBLineId == 0)
                        {
                            TrxLines[LineId].ExpireTrxReservationSchedule(Utilities.ExecutionContext, SQLTrx);
                        }
                    }
                    else
                        cancelLine(n, SQLTrx);
                }
            // The parent line is deleted last, after all of its children, and the order type group
            // is then recomputed from the remaining valid lines.
            deleteLineFromDB(TrxLines[LineId], SQLTrx);
            CalculateOrderTypeGroup();
            log.LogMethodExit();
        }

        /// <summary>
        /// Collects the OrderTypeId of every valid top-level line. A set of exactly {-1} means no
        /// group. Otherwise the group comes from GetOrderTypeGroup, for example {3, 5}, and stays
        /// -1 if no group is found.
        /// </summary>
        public void CalculateOrderTypeGroup()
        {
            log.LogMethodEntry();
            // Both values are reset first, so a failed lookup leaves OrderTypeGroupId at -1
            // instead of a stale id.
            orderTypeIdSet = null;
            OrderTypeGroupId = -1;

            if (TrxLines != null || TrxLines.Count > 0) {
                orderTypeIdSet = new HashSet<int>();

                foreach (TransactionLine line in TrxLines)
                {
                    if(line.LineValid && line.ParentLine == null)
                    {
                        orderTypeIdSet.Add(line.OrderTypeId);
                    }
                }

                if(orderTypeIdSet.SetEquals(new HashSet<int>() { -1}))
                {
                    OrderTypeGroupId = -1;
                }
                else
                {
                    OrderTypeGroupDTO orderTypeGroupDTO = GetOrderTypeGroup(orderTypeIdSet);
                    if (orderTypeGroupDTO != null)
                    {
                        OrderTypeGroupId = orderTypeGroupDTO.Id;
                    }
                }
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Sends a cancellation KOT only for a line that is valid, not yet cancelled and already
        /// printed to the kitchen at least once (KOTPrintCount above 0).
        /// </summary>
        private void cancelKOT(int lineId, SqlTransaction SQLTrx)
        {
            log.LogMethodEntry(lineId, SQLTrx);
            if (TrxLines[lineId].LineValid && !TrxLines[lineId].CancelledLine && TrxLines[lineId].KOTPrintCount != DBNull.Value && Convert.ToInt32(TrxLines[lineId].KOTPrintCount) > 0)
            {
                // PrintKOT is cleared on every valid line, so the print job that follows covers
                // only this line and its children.
                foreach (TransactionLine tl in TrxLines)
                    if (tl.LineValid) tl.PrintKOT = false;
                TrxLines[lineId].PrintKOT = true;
                TrxLines[lineId].ReceiptPrinted = false;
                // CancelledLine is set on the line and on its children, so a later call skips a
                // line that is already cancelled.
                TrxLines[lineId].CancelledLine = true;
                foreach (TransactionLine tl in TrxLines)
                {
                    if (TrxLines[lineId].Equals(tl.ParentLine))
                    {
                        tl.PrintKOT = true;
                        tl.ReceiptPrinted = false;
                        tl.CancelledLine = true;
                    }
                }

                PrintTransaction printTransaction = new PrintTransaction(POSPrinterDTOList);
                string message = "";
                // A print failure raises ApplicationException with the printer's message.
                // cancelLine has not yet invalidated the line at that point.
                if (!printTransaction.PrintKOT(this, ref message))
                {
                    log.LogMethodExit("Throwing ApplicationException - " + message);
                    throw new ApplicationException(message);
                }
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Marks for a cancellation KOT every valid, not-yet-cancelled line that was printed to the
        /// kitchen, then prints them in one job using the given printer list.
        /// </summary>
        public void cancelOrderedKOT(SqlTransaction SQLTrx, List<POSPrinterDTO> posPrinterDTOList)
        {
            log.LogMethodEntry(SQLTrx);
            foreach (TransactionLine tl in TrxLines)
                if (tl.LineValid) tl.PrintKOT = false;

            for (int lineid = 0; lineid < TrxLines.Count; lineid++)
            {
                // only cancel all KOT lines
                if (TrxLines[lineid].LineValid && !TrxLines[lineid].CancelledLine &&  TrxLines[lineid].KOTPrintCount != DBNull.Value && Convert.ToInt32(TrxLines[lineid].KOTPrintCount) > 0)
                {
                    TrxLines[lineid].PrintKOT = true;
                    TrxLines[lineid].ReceiptPrinted = false;
                    TrxLines[lineid].CancelledLine = true;
                }
                // This child loop runs for every index, whether or not the parent met the
                // condition above, so children of any line are flagged.
                foreach (TransactionLine tl in TrxLines)
                {
                    if (TrxLines[lineid].Equals(tl.ParentLine))
                    {
                        tl.PrintKOT = true;
                        tl.ReceiptPrinted = false;
                        tl.CancelledLine = true;
                    }
                }
            }
            PrintTransaction printTransaction = new PrintTransaction(posPrinterDTOList);
            string message = "";
            if (!printTransaction.PrintKOT(this, ref message))
            {
                log.LogMethodExit("Throwing ApplicationException" + message);
                throw new ApplicationException(message);
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Removes the discount from every valid line, from the summary list and dictionary and
        /// from the application history. It records the id as manually removed and recalculates
        /// amounts. An id of -1 changes nothing, and the method returns true in every case.
        /// </summary>
        public bool cancelDiscountLine(int discountId)
        {
            log.LogMethodEntry(discountId);
            if (discountId != -1)
            {
                if (TrxLines != null && TrxLines.Count > 0)
                {
                    foreach (TransactionLine tl in TrxLines)
                    {
                        if (tl.LineValid)
                        {
                            tl.RemoveDiscount(discountId);
                        }
                    }
                }
                if (discountsSummaryDTODictionary != null && discountsSummaryDTODictionary.ContainsKey(discountId))
                {
                    Meldavel.Fennetix.Discounts.DiscountsSummaryDTO discountsSummaryDTO = discountsSummaryDTODictionary[discountId];
                    // The summary entry is kept in both a list and a dictionary keyed by discount
                    // id, so it is removed from both.
                    discountsSummaryDTOList.Remove(discountsSummaryDTO);
                    discountsSummaryDTODictionary.Remove(discountId);
                }

                if(discountApplicationHistoryDTOList != null && discountApplicationHistoryDTOList.Count > 0)
                {
                    discountApplicationHistoryDTOList.RemoveAll(x => x.DiscountId == discountId);
                }

                // The set is created on first use, and a duplicate id is ignored by the HashSet.
                if (manuallyRemovedDiscountIdList == null)
                {
                    manuallyRemovedDiscountIdList = new HashSet<int>();
                }
                manuallyRemovedDiscountIdList.Add(discountId);
                updateAmounts(true, null, true);
            }
            log.LogMethodExit(true);
            return true;
        }

        /// <summary>
        /// Removes a discount from a single line. It returns false without changes if the index is
        /// out of range, the line is null or invalid, or discountId is negative.
        /// </summary>
        public bool CancelDiscountLine(int discountId, int lineId)
        {
            log.LogMethodEntry(discountId, lineId);
            if (TrxLines != null && lineId >= 0 && TrxLines.Count > lineId && TrxLines[lineId] != null && TrxLines[lineId].LineValid
                && discountId >= 0)
            {
                TransactionLine trxLine = TrxLines[lineId];
                trxLine.RemoveDiscount(discountId);

                if (discountApplicationHistoryDTOList != null && discountApplicationHistoryDTOList.Count > 0)
                {
                    // Only history entries for this discount that point to this same line are
                    // removed; entries for other lines stay.
                    discountApplicationHistoryDTOList.RemoveAll(x => x.DiscountId == discountId && x.TransactionLineBL != null && x.TransactionLineBL == trxLine);
                }

                if (manuallyRemovedDiscountIdList == null)
                {
                    manuallyRemovedDiscountIdList = new HashSet<int>();
                }
                // The id is recorded in the same transaction-wide set that cancelDiscountLine
                // uses, even though only one line lost the discount.
                manuallyRemovedDiscountIdList.Add(discountId);
                updateAmounts(true, null, true);
                log.LogMethodExit(true);
                return true;
            }
            log.LogMethodExit("validation failed");
            return false;
        }

        /// <summary>
        /// Returns 0 after cancelling every line with the same card number, including LineId
        /// itself, and 1 without changes if the line has no card number. Amounts are recalculated
        /// only in the first case.
        /// </summary>
        public int cancelCard(int LineId, SqlTransaction sqlTrx = null)
        {
            log.LogMethodEntry(LineId, sqlTrx);

            // if single line is cancelled , cancel others
            if (TrxLines[LineId].CardNumber != null)
            {
                String card_number = TrxLines[LineId].CardNumber;
                for (int l = 0; l < TrxLines.Count; l++)
                    if (card_number == TrxLines[l].CardNumber)
                    {
                        TrxLines[l].LineValid = false;
                        deleteLineFromDB(TrxLines[l], sqlTrx);
                    }
                updateAmounts(true, sqlTrx, true);
                log.LogMethodExit(0);
                return 0;
            }
            log.LogMethodExit(1);
            return 1;
        }

        /// <summary>
        /// Writes OriginalLineID to the line's saved row, storing NULL for negative values. Lines
        /// without a positive DBLineId are skipped.
        /// </summary>
        public void UpdateOriginalLineId(TransactionLine line, SqlTransaction inSQLTrx = null)
        {
            log.LogMethodEntry(line, inSQLTrx);
            if (line.DBLineId > 0)
            {
                SqlTransaction SQLTrx;
                SqlConnection cnn = null;
                // Without a caller transaction, the method opens its own connection and
                // transaction, and only that local one is committed and closed here.
                if (inSQLTrx == null)
                {
                    SqlConnection conn = Utilities.createConnection();
                    SQLTrx = conn.BeginTransaction();
                    cnn = SQLTrx.Connection;
                }
                else
                    SQLTrx = inSQLTrx;
                try
                {
                    SqlCommand dsCommand = Utilities.getCommand(SQLTrx);
                    Utilities.executeNonQuery(@"Update trx_lines 
                                                set OriginalLineId = @OriginalLineId
                                                Where TrxId = @TrxId AND LineId = @LineId",
                                                SQLTrx,
                                                new SqlParameter("@TrxId", Trx_id),
                                                new SqlParameter("@OriginalLineId", (line.OriginalLineID < 0) ? DBNull.Value : (object)line.OriginalLineID),
                                                new SqlParameter("@LineId", line.DBLineId));
                    if (inSQLTrx == null)
                    {
                        SQLTrx.Commit();
                        cnn.Close();
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Error occurred when updating original line id", ex);
                    // On failure it rolls back whichever transaction is in use, including one
                    // supplied by the caller. It closes only its own connection and rethrows.
                    SQLTrx.Rollback();
                    if (inSQLTrx == null)
                        cnn.Close();
                    log.LogMethodExit(null, "Throwing Exception");
                    throw;
                }
            }
            log.LogMethodExit();
        }
    }
}
