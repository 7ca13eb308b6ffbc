/*
 * Records notification-tag issues, checks transaction OTPs, maps transaction lines to printers,
 * and validates and assigns purchased memberships for a transaction. The tag-issue save picks
 * start and expiry dates from one source, in this order: attraction booking, check-in, check-out,
 * then account credits or games. It saves only when a tag profile is assigned and writes a
 * transaction log entry either way. The printer mapping reads the shared TrxLines list and stores
 * its two results on the instance instead of returning them. Both membership methods act only on
 * lines that carry a membership without a rewards id.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;

using Meldavel.Fennetix.logging;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Printer;
using Meldavel.Fennetix.Maintenance;
using Meldavel.Fennetix.Customer.Accounts;
using Meldavel.Fennetix.Customer;
using System.Linq;
using Meldavel.Fennetix.Tags;
using System.Reflection;
using Meldavel.Fennetix.Customer.Membership;
using Meldavel.Fennetix.POS;

namespace Meldavel.Fennetix.Transaction
{
    public partial class Transaction
    {
        /// <summary>
        /// Fills the line's NotificationTagIssuedDTO with card, transaction and date details, then
        /// saves it inside sqlTrx. Nothing is saved when no profile id is set. Any failure is
        /// logged and rethrown, so the caller's transaction sees the error.
        /// </summary>
        private void SaveNotificationTagIssued(TransactionLine transactionLine, int lineId, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(transactionLine, lineId, sqlTrx);
            try
            {
                // The business day starts at midnight of the server date and is then shifted to
                // the configured start hour.
                DateTime businessDay = Utilities.getServerTime().Date;
                int businessDayStartTime;
                // If the default is missing or is not an integer, the start hour falls back to 6.
                if (!int.TryParse(FennetixDefaultContainerList.GetFennetixDefault(Utilities.ExecutionContext,
                                                                              "BUSINESS_DAY_START_TIME"),
                                                                              out businessDayStartTime))
                {
                    businessDayStartTime = 6;
                }
                businessDay = businessDay.AddHours(businessDayStartTime);
                // Example with start hour 6: at 04:30 on day D, businessDay is first D 06:00.
                // Because 4 < 6 it moves back to D-1 06:00, so early-morning hours count toward
                // the previous business day.
                if (Utilities.getServerTime().Hour < businessDayStartTime)
                {
                    businessDay = businessDay.AddDays(-1);
                }
                // Card id, issue date, transaction id and line id are filled only for lines
                // without check-out details. Check-out lines keep the identity already on the DTO.
                if(transactionLine.LineCheckOutDetailDTO == null)
                {
                    // Example for the issue date below, with businessDay D-1 06:00: a card issued
                    // at D-1 07:00 keeps that issue date, while one issued at D-1 05:00 gets the
                    // current server time instead.
                    transactionLine.NotificationTagIssuedDTO.CardId = transactionLine.card.card_id;
                    //Check if the tag is issued on the current business day
                    transactionLine.NotificationTagIssuedDTO.IssueDate = transactionLine.card.issue_date < businessDay ?
                                                                                    Utilities.getServerTime() : transactionLine.card.issue_date;
                    transactionLine.NotificationTagIssuedDTO.TransactionId = Trx_id;
                    transactionLine.NotificationTagIssuedDTO.LineId = lineId;
                }
                // Booking schedule dates take precedence over check-in and check-out data. Account
                // entitlements are used only when none of those apply.
                if(transactionLine.LineAtb != null
                   && transactionLine.LineAtb.AttractionBookingDTO != null)
                {
                    transactionLine.NotificationTagIssuedDTO.StartDate = transactionLine.LineAtb.AttractionBookingDTO.ScheduleFromDate;
                    transactionLine.NotificationTagIssuedDTO.ExpiryDate = transactionLine.LineAtb.AttractionBookingDTO.ScheduleToDate;
                }
                else if(transactionLine.LineCheckInDetailDTO != null)
                {
                    // For check-ins, StartDate uses ServerDateTime.Now rather than
                    // Utilities.getServerTime().
                    transactionLine.NotificationTagIssuedDTO.StartDate = ServerDateTime.Now;
                    // A missing check-out time leaves ExpiryDate at DateTime.MinValue. The AUTO
                    // branch below looks for that value when deciding whether to fill in an
                    // expiry.
                    transactionLine.NotificationTagIssuedDTO.ExpiryDate = transactionLine.LineCheckInDetailDTO.CheckOutTime == null ?
                                                                            DateTime.MinValue : (DateTime)transactionLine.LineCheckInDetailDTO.CheckOutTime;
                    // The default must equal "AUTO" exactly, since Equals here is case-sensitive.
                    // Only then is a missing expiry derived from the allowed time in minutes.
                    if (Utilities.getFennetixDefaults("CHECK_IN_OPTIONS_IN_POS").Equals("AUTO"))
                    {
                        // The line's own check-in DTO is used first. Example: with
                        // AllowedTimeInMinutes 90 at server time 14:00, the expiry becomes 15:30.
                        if(transactionLine.LineCheckInDTO != null && transactionLine.LineCheckInDTO.AllowedTimeInMinutes > 0
                             && transactionLine.NotificationTagIssuedDTO.ExpiryDate == DateTime.MinValue)
                        {
                            transactionLine.NotificationTagIssuedDTO.ExpiryDate = Utilities.getServerTime().AddMinutes(transactionLine.LineCheckInDTO.AllowedTimeInMinutes);
                        }
                        else if(transactionLine.LineCheckInDTO == null && transactionLine.ParentLine != null
                                && transactionLine.ParentLine.LineCheckInDTO != null && transactionLine.ParentLine.LineCheckInDTO.AllowedTimeInMinutes > 0
                                && transactionLine.NotificationTagIssuedDTO.ExpiryDate == DateTime.MinValue)
                        {
                            transactionLine.NotificationTagIssuedDTO.ExpiryDate = Utilities.getServerTime().AddMinutes(transactionLine.ParentLine.LineCheckInDTO.AllowedTimeInMinutes);
                        }
                    }
                }
                else if(transactionLine.LineCheckInDTO != null && transactionLine.LineCheckOutDetailDTO != null)
                {
                    transactionLine.NotificationTagIssuedDTO.ExpiryDate = transactionLine.LineCheckOutDetailDTO.CheckOutTime == null ? 
                                                                            Utilities.getServerTime() : 
                                                                            (DateTime)transactionLine.LineCheckOutDetailDTO.CheckOutTime;
                    // When no check-out time is recorded, the tag is treated as returned right
                    // now, and the expiry above also uses the current time.
                    if (transactionLine.LineCheckOutDetailDTO.CheckOutTime == null)
                    {
                        transactionLine.NotificationTagIssuedDTO.IsReturned = true;
                        transactionLine.NotificationTagIssuedDTO.ReturnDate = Utilities.getServerTime(); 
                    }
                }
                else
                {
                    // The account is loaded inside the same SQL transaction, so credit and game
                    // rows written earlier in this save are visible.
                    AccountBL accountBL = new AccountBL(Utilities.ExecutionContext, transactionLine.card.card_id, true, true, sqlTrx);
                    AccountDTO accountDTO = accountBL.AccountDTO;
                    // Only entitlements created by this transaction and this line are used to date
                    // the tag.
                    List<AccountCreditPlusDTO> linkedCardCredits = accountDTO.AccountCreditPlusDTOList == null ? null : accountDTO.AccountCreditPlusDTOList.Where(x => x.TransactionId == Trx_id && x.TransactionLineId == lineId).ToList();
                    List<AccountGameDTO> linkedCardGames = accountDTO.AccountGameDTOList == null ? null : accountDTO.AccountGameDTOList.Where(x => x.TransactionId == Trx_id && x.TransactionLineId == lineId).ToList();
                    // Credit-plus entries win over game entries. If neither list has matches,
                    // StartDate and ExpiryDate stay as they were.
                    if (linkedCardCredits != null && linkedCardCredits.Any())
                    {
                        // Ascending order on a nullable date puts nulls first. Example: PeriodFrom
                        // values {null, Jan 5} give null, so StartDate falls back to the card
                        // issue date.
                        linkedCardCredits = linkedCardCredits.OrderBy(x => x.PeriodFrom).ToList();
                        transactionLine.NotificationTagIssuedDTO.StartDate = linkedCardCredits[0].PeriodFrom == null ? transactionLine.card.issue_date : (DateTime)linkedCardCredits[0].PeriodFrom;
                        // Descending order puts nulls last, so a null PeriodTo is picked only when
                        // all are null. Example: {Mar 1, null} gives Mar 1, while {null, null}
                        // gives MinValue.
                        linkedCardCredits = linkedCardCredits.OrderByDescending(x => x.PeriodTo).ToList();
                        transactionLine.NotificationTagIssuedDTO.ExpiryDate = linkedCardCredits[0].PeriodTo == null ? DateTime.MinValue : (DateTime)linkedCardCredits[0].PeriodTo;
                    }
                    else if (linkedCardGames != null && linkedCardGames.Any())
                    {
                        // Same rule as for credits: the earliest FromDate, or the card issue date
                        // if a null sorts first, becomes the start.
                        linkedCardGames = linkedCardGames.OrderBy(x => x.FromDate).ToList();
                        transactionLine.NotificationTagIssuedDTO.StartDate = linkedCardGames[0].FromDate == null ? transactionLine.card.issue_date : (DateTime)linkedCardGames[0].FromDate;
                        // The latest non-null ExpiryDate becomes the expiry. MinValue is used only
                        // when every game expiry is null.
                        linkedCardGames = linkedCardGames.OrderByDescending(x => x.ExpiryDate).ToList();
                        transactionLine.NotificationTagIssuedDTO.ExpiryDate = linkedCardGames[0].ExpiryDate == null ? DateTime.MinValue : (DateTime)linkedCardGames[0].ExpiryDate;
                    }
                }
                // A profile id of -1 means none is assigned, so the record is skipped. The DTO
                // state is logged for diagnosis instead.
                if (transactionLine.NotificationTagIssuedDTO.NotificationTagProfileId > -1)
                {
                    NotificationTagIssuedBL notificationTagIssuedBL = new NotificationTagIssuedBL(Utilities.ExecutionContext, transactionLine.NotificationTagIssuedDTO);
                    notificationTagIssuedBL.Save(sqlTrx);
                    // The log row goes through the same sqlTrx, so it commits or rolls back
                    // together with the tag record.
                    InsertTrxLogs(Trx_id, lineId, Utilities.FennetixEnv.LoginID, "RADIAN", "Radian data saved. Tag Number: " + transactionLine.CardNumber, sqlTrx);
                }
                else
                {
                    log.LogVariableState("RADIAN Issue save: ", transactionLine.NotificationTagIssuedDTO);
                    InsertTrxLogs(Trx_id, lineId, Utilities.FennetixEnv.LoginID, "RADIAN", "Radian data not saved as profile id is not assigned. Tag Number: " + transactionLine.CardNumber, sqlTrx);
                }
                log.LogMethodExit(transactionLine.NotificationTagIssuedDTO);
            }
            catch (Exception ex)
            {
                // The exception is logged and propagated unchanged to the caller.
                log.Error(ex);
                log.LogMethodExit(ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Returns true if any non-cancelled, non-abandoned transaction header from the recent
        /// window already holds this OTP. The lookup runs inside the caller's transaction.
        /// </summary>
        public bool AlreadyUsedOTP(string transactionOTP, SqlTransaction trxTransacation)
        {
            log.LogMethodEntry(transactionOTP, trxTransacation);
            bool alreadyUsed = false;
            // The window starts at midnight 30 days before the database server's current date.
            // Example: run at any time on day D, it covers rows with TrxDate >= D-30 00:00. The
            // index hint keeps the scan on the date index.
            object result = Utilities.executeScalar(@"Select top 1 1 
                                                           from trx_header th WITH(INDEX(trx_date)) 
                                                          where th.Status not in ('CANCELLED','SYSTEMABANDONED') 
                                                            and th.TrxDate >= Cast(getdate()-30 as date) 
                                                            and th.TransactionOTP is not null
                                                            and th.TransactionOTP = @TransactionOTP",
                                                    trxTransacation,
                                                    new SqlParameter("@TransactionOTP", transactionOTP));
            // No matching row makes executeScalar return null, which leaves the result false.
            if (result != null)
            {
                alreadyUsed = true;
            }
            log.LogMethodExit(alreadyUsed);
            return alreadyUsed;
        }

        /// <summary>
        /// Builds two mappings from the saved, valid lines in TrxLines. Eligible maps each printer
        /// to the lines still waiting to be sent to it. Valid maps each line to every printer it
        /// belongs to. Both are stored on the instance for later printing.
        /// </summary>
        public void GetPrintableTransactionLines(List<POSPrinterDTO> posPrinterDTOList, SqlTransaction sqlTransaction = null)
        {
            log.LogMethodEntry();
            List<EligibleTrxLinesPrinterMapper> EligibleTrxLinesPrinterMapperList = new List<EligibleTrxLinesPrinterMapper>();
            List<ValidTrxLinePrinterListMapper> ValidTrxLinePrinterListMapperList = new List<ValidTrxLinePrinterListMapper>();

            foreach (TransactionLine trxLine in TrxLines)
            {
                // Unsaved lines (DBLineId not above 0) and invalid lines are never mapped.
                if (trxLine.DBLineId > 0 && trxLine.LineValid)
                {
                    // A printer applies to the line when one of its product-specific entries names
                    // the line's product and either has area id -1, which matches every area, or
                    // the POS machine's area.
                    List<POSPrinterDTO> trxLinePosPrinterDTOList = posPrinterDTOList.FindAll(x => x.POSPrinterSpecificProductDTOList.Exists(p => (p.PosAreaId == -1 || p.PosAreaId == trxLine.PosMachine.PosAreaId) && p.ProductId == trxLine.product_id));
                    if (trxLinePosPrinterDTOList != null && trxLinePosPrinterDTOList.Count > 0)
                    {
                        foreach (POSPrinterDTO posPrinterSpecificProductDTO in trxLinePosPrinterDTOList)
                        {
                            int index;
                            EligibleTrxLinesPrinterMapper eligibleTrxLinesPrinterMapper;
                            // A line is queued for a printer only if it has not been
                            // receipt-printed, not been sent to KDS, and still has PrintKOT set.
                            // It is appended to that printer's existing bucket, or a new bucket is
                            // created.
                            if (!trxLine.ReceiptPrinted && !trxLine.KDSSent && trxLine.PrintKOT && EligibleTrxLinesPrinterMapperList != null && EligibleTrxLinesPrinterMapperList.Any() && EligibleTrxLinesPrinterMapperList.Exists(x => x.POSPrinterDTO.Equals(posPrinterSpecificProductDTO)))
                            {
                                index = EligibleTrxLinesPrinterMapperList.FindIndex(x => x.POSPrinterDTO.Equals(posPrinterSpecificProductDTO));
                                EligibleTrxLinesPrinterMapperList[index].TrxLines.Add(trxLine);
                            }
                            else if (!trxLine.ReceiptPrinted && !trxLine.KDSSent && trxLine.PrintKOT)
                            {
                                eligibleTrxLinesPrinterMapper = new EligibleTrxLinesPrinterMapper();
                                eligibleTrxLinesPrinterMapper.POSPrinterDTO = posPrinterSpecificProductDTO;
                                eligibleTrxLinesPrinterMapper.TrxLines.Add(trxLine);
                                EligibleTrxLinesPrinterMapperList.Add(eligibleTrxLinesPrinterMapper);
                            }

                            // The valid mapping is recorded regardless of print state.
                            // Already-printed lines therefore keep their printers, and child lines
                            // can inherit them.
                            if (ValidTrxLinePrinterListMapperList.Exists(x => x.PrintableTrxLine.Equals(trxLine)))
                            {
                                int trxLineIndex = ValidTrxLinePrinterListMapperList.FindIndex(x => x.PrintableTrxLine.Equals(trxLine));
                                ValidTrxLinePrinterListMapperList[trxLineIndex].POSPrinterDTOList.Add(posPrinterSpecificProductDTO);
                            }
                            else
                            {
                                var validTrxLinePrinterListMapper = new ValidTrxLinePrinterListMapper();
                                validTrxLinePrinterListMapper.PrintableTrxLine = trxLine;
                                validTrxLinePrinterListMapper.POSPrinterDTOList.Add(posPrinterSpecificProductDTO);
                                ValidTrxLinePrinterListMapperList.Add(validTrxLinePrinterListMapper);
                            }
                        }
                    }
                    else if (trxLine.ParentLine != null && trxLine.ParentLine.LineValid)
                    {
                        if (ValidTrxLinePrinterListMapperList.Exists(x => x.PrintableTrxLine.Equals(trxLine.ParentLine)))
                        {
                            int trxLineIndex = ValidTrxLinePrinterListMapperList.FindIndex(x => x.PrintableTrxLine.Equals(trxLine.ParentLine));
                            List<POSPrinterDTO> posPrinterDTOs = new List<POSPrinterDTO>();
                            posPrinterDTOs = ValidTrxLinePrinterListMapperList[trxLineIndex].POSPrinterDTOList;
                            if (!ValidTrxLinePrinterListMapperList.Exists(x => x.PrintableTrxLine.Equals(trxLine)))
                            {
                                // The child's entry holds the parent's own list object, not a
                                // copy.
                                ValidTrxLinePrinterListMapperList.Add(new ValidTrxLinePrinterListMapper { PrintableTrxLine = trxLine, POSPrinterDTOList = posPrinterDTOs });
                            }
                            if (!trxLine.ReceiptPrinted && !trxLine.KDSSent && trxLine.PrintKOT)
                            {
                                foreach (POSPrinterDTO posPrinterMissingLineDTO in posPrinterDTOs)
                                {
                                    if (EligibleTrxLinesPrinterMapperList.Exists(x => x.POSPrinterDTO.Equals(posPrinterMissingLineDTO)))
                                    {
                                        int index = EligibleTrxLinesPrinterMapperList.FindIndex(x => x.POSPrinterDTO.Equals(posPrinterMissingLineDTO));
                                        // For KDS printers, the parent line is added to the bucket
                                        // if it is not already there (matched by DBLineId), and
                                        // its PrintKOT flag is cleared.
                                        if (posPrinterMissingLineDTO.PrinterDTO.PrinterType == PrinterDTO.PrinterTypes.KDS
                                                && !EligibleTrxLinesPrinterMapperList[index].TrxLines.Exists(tl => tl.DBLineId == trxLine.ParentLine.DBLineId))
                                        {
                                            trxLine.ParentLine.PrintKOT = false;
                                            EligibleTrxLinesPrinterMapperList[index].TrxLines.Add(trxLine.ParentLine);
                                        }
                                        EligibleTrxLinesPrinterMapperList[index].TrxLines.Add(trxLine);
                                        // The bucket is re-sorted by DBLineId after every insert,
                                        // so lines keep database order whatever order they were
                                        // added in.
                                        EligibleTrxLinesPrinterMapperList[index].TrxLines = EligibleTrxLinesPrinterMapperList[index].TrxLines.OrderBy(x => x.DBLineId).ToList();
                                    }
                                    else
                                    {
                                        EligibleTrxLinesPrinterMapper eligibleTrxLinesPrinterMapper = new EligibleTrxLinesPrinterMapper();
                                        eligibleTrxLinesPrinterMapper.POSPrinterDTO = posPrinterMissingLineDTO;
                                        // When a new bucket is created, the parent is added only
                                        // if no bucket for any printer already holds it. A parent
                                        // queued elsewhere is therefore not repeated here.
                                        if (posPrinterMissingLineDTO.PrinterDTO.PrinterType == PrinterDTO.PrinterTypes.KDS
                                            && !EligibleTrxLinesPrinterMapperList.Exists(el => el.TrxLines.Exists(tl => tl.DBLineId == trxLine.ParentLine.DBLineId)))
                                        {
                                            trxLine.ParentLine.PrintKOT = false;
                                            eligibleTrxLinesPrinterMapper.TrxLines.Add(trxLine.ParentLine);
                                        }
                                        eligibleTrxLinesPrinterMapper.TrxLines.Add(trxLine);
                                        eligibleTrxLinesPrinterMapper.TrxLines = eligibleTrxLinesPrinterMapper.TrxLines.OrderBy(x => x.DBLineId).ToList();
                                        EligibleTrxLinesPrinterMapperList.Add(eligibleTrxLinesPrinterMapper);

                                    }
                                }
                            }
                        }
                    }
                }

            }
            List<EligibleTrxLinesPrinterMapper> eligibleTrxLinesPrinterMapperListForKDS = new List<EligibleTrxLinesPrinterMapper>();
            if (EligibleTrxLinesPrinterMapperList != null && EligibleTrxLinesPrinterMapperList.Any())
            {
                // Post-pass over KDS buckets that contain COMBO lines. A combo line with no child
                // in the same bucket is removed, and a bucket left empty is dropped.
                eligibleTrxLinesPrinterMapperListForKDS = EligibleTrxLinesPrinterMapperList.Where(x => x.POSPrinterDTO.PrinterDTO.PrinterType == PrinterDTO.PrinterTypes.KDS && x.TrxLines.Exists(tl => tl.ProductTypeCode == "COMBO")).ToList();
                if (eligibleTrxLinesPrinterMapperListForKDS != null && eligibleTrxLinesPrinterMapperListForKDS.Any())
                {
                    // The loops run over separate lists made by ToList and FindAll, so removing
                    // from the bucket and from the main list does not disturb the enumeration.
                    foreach (EligibleTrxLinesPrinterMapper eligibleTrxLinesPrinterEntry in eligibleTrxLinesPrinterMapperListForKDS)
                    {
                        List<TransactionLine> comboTypeTransactionLines = eligibleTrxLinesPrinterEntry.TrxLines.FindAll(tl => tl.ProductTypeCode == "COMBO");
                        foreach (TransactionLine comboLine in comboTypeTransactionLines)
                        {
                            if (!eligibleTrxLinesPrinterEntry.TrxLines.Exists(x => x.ParentLine != null && x.ParentLine.Equals(comboLine)))
                                eligibleTrxLinesPrinterEntry.TrxLines.Remove(comboLine);
                        }
                        if (eligibleTrxLinesPrinterEntry.TrxLines.Count == 0)
                            EligibleTrxLinesPrinterMapperList.Remove(eligibleTrxLinesPrinterEntry);
                    }
                }
            }

            // Each receipt printer always gets every valid line of the transaction, whatever its
            // save or print state. Anything collected for it above is replaced.
            List<POSPrinterDTO> receiptPOSPrinterDTOList = posPrinterDTOList.FindAll(x => x.PrinterDTO.PrinterType == PrinterDTO.PrinterTypes.Receipt);
            foreach (POSPrinterDTO receiptPOSPrinterDTO in receiptPOSPrinterDTOList)
            {
                if (EligibleTrxLinesPrinterMapperList.Exists(x => x.POSPrinterDTO.Equals(receiptPOSPrinterDTO)))
                {
                    EligibleTrxLinesPrinterMapperList.Find(tl => tl.POSPrinterDTO.Equals(receiptPOSPrinterDTO)).TrxLines.Clear();
                    EligibleTrxLinesPrinterMapperList.Find(tl => tl.POSPrinterDTO.Equals(receiptPOSPrinterDTO)).TrxLines.AddRange(TrxLines.FindAll(tl => tl.LineValid));
                }
                else
                {
                    var eligibleTrxLinesPrinterMapper = new EligibleTrxLinesPrinterMapper();
                    eligibleTrxLinesPrinterMapper.POSPrinterDTO = receiptPOSPrinterDTO;
                    eligibleTrxLinesPrinterMapper.TrxLines.AddRange(TrxLines.FindAll(tl => tl.LineValid));
                    EligibleTrxLinesPrinterMapperList.Add(eligibleTrxLinesPrinterMapper);
                }
            }
            // The local lists replace the instance properties of the same names, so earlier
            // mappings are discarded.
            this.EligibleTrxLinesPrinterMapperList = EligibleTrxLinesPrinterMapperList;
            this.ValidTrxLinePrinterListMapperList = ValidTrxLinePrinterListMapperList;
            log.LogVariableState("Valid Trx Lines to Printer Mapping", ValidTrxLinePrinterListMapperList);
            log.LogVariableState("Eligible Trx Lines to Printer Mapping", EligibleTrxLinesPrinterMapperList);
            log.LogMethodExit(EligibleTrxLinesPrinterMapperList);
        }

        /// <summary>
        /// Rejects a purchased membership that is lower than the customer's current one. It applies
        /// only to lines with a membership id and no rewards id (-1), and requires a customer on
        /// the card.
        /// </summary>
        private void AssignPurchasedMembershipCheck(TransactionLine trxLine, SqlTransaction trxTransacation)
        {
            log.LogMethodEntry(trxLine, trxTransacation);
            try
            {
                if (trxLine.MembershipId > -1
                    && trxLine.MembershipRewardsId == -1
                    )
                {
                    if (trxLine.card.customer_id == -1)
                    {
                        //" Customer profile has to be assigned before purchasing Membership product "
                        throw new Exception(Utilities.MessageUtils.getMessage(1491));
                    }
                    if (trxLine.card != null && trxLine.card.customerDTO != null
                        && trxLine.card.customerDTO.MembershipId > -1)
                    {
                        //check if purchased membership higher or lower then current
                        var context = GetExecutionContextForMembershipCheck();
                        // The membership list type is resolved by name from the Customer assembly.
                        // If it cannot be loaded, the level comparison is skipped and the purchase
                        // is allowed.
                        Type t = Type.GetType("Meldavel.Fennetix.Customer.Membership.MembershipMasterList, Customer");
                        if (t != null)
                        {
                            MethodInfo m = t.GetMethod("LowerThanCurrentMembershipLevel");
                            // The static method receives the context, the customer's current
                            // membership id and the purchased id, in that order. A true result
                            // stops the purchase.
                            bool higher = Convert.ToBoolean(m.Invoke(null, new object[] { context, trxLine.card.customerDTO.MembershipId, trxLine.MembershipId }));
                            if (higher)
                            {
                                throw new Exception("Purchased Membership is lower then current membership for the customer. Can not proceed assigning membership");
                            }
                        }

                    }                    
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
                // Callers receive only the message text. The original exception and its stack are
                // kept just in the log entry above.
                throw new Exception(ex.Message);
            }
            log.LogMethodExit();
        }
        /// <summary>
        /// Applies the purchased membership to the card's customer through CustomerBL, within the
        /// caller's SQL transaction. The guard conditions match the check method, including the
        /// customer requirement.
        /// </summary>
        private void AssignPurchasedMembership(TransactionLine trxLine, SqlTransaction trxTransacation)
        {
            log.LogMethodEntry(trxLine, trxTransacation);
            try
            {
                if (trxLine.MembershipId > -1
                    && trxLine.MembershipRewardsId == -1
                    )
                {
                    if (trxLine.card.customer_id == -1)
                    {
                        //" Customer profile has to be assigned before purchasing Membership product "
                        throw new Exception(Utilities.MessageUtils.getMessage(1491));
                    }
                    try
                    {
                        var newContext = GetExecutionContextForMembershipCheck();
                        // The account is loaded with the membership-check context so that
                        // CustomerBL receives current account data along with the card's customer
                        // DTO.
                        var accountBL = new Meldavel.Fennetix.Customer.Accounts.AccountBL(newContext, trxLine.card.card_id, true, true, trxTransacation);
                        var customerBl = new Meldavel.Fennetix.Customer.CustomerBL(newContext, trxLine.card.customerDTO, accountBL.AccountDTO, true, trxTransacation);
                        customerBl.SetPurchasedMembership(trxLine.MembershipId, trxTransacation);
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error occurred while assigning membership", ex);
                        // Failures from loading or saving are prefixed with message 1492 and
                        // rethrown. The outer catch then logs them again and rewraps them, keeping
                        // only the message.
                        throw new Exception(Utilities.MessageUtils.getMessage(1492) + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // The missing-customer exception also passes through here, so it is logged under
                // the 1492 text while its own message is kept.
                log.Error(Utilities.MessageUtils.getMessage(1492), ex);
                throw new Exception(ex.Message);
            }
            log.LogMethodExit();
        }
    }
}
