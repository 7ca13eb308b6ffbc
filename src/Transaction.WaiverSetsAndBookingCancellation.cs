/*
 * Extends the Transaction class with helpers for waivers, membership rewards, approvals and
 * reservation cancellation charges. CreateWaiverSetLineData fills a line's WaiverSignedDTOList
 * with unsigned signature entries, and SaveWaiverSignedData later stamps and saves those entries
 * inside the caller's SqlTransaction and reports whether any active one is still unsigned. The
 * membership methods create a reward line through createTransactionLine and tag matching lines
 * with membership fields. IsReservationTransaction gates the three cancellation-charge methods,
 * which gather reservation schedules from the lines (or from the database when no line carries
 * one) and look up each schedule's facility map for its cancellation product.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;
using Transaction = Meldavel.Fennetix.Transaction.Transaction;
using Meldavel.Fennetix.logging;
using Meldavel.Fennetix.Device;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.DBSynch;
using Meldavel.Fennetix.Printer;
using Meldavel.Fennetix.Product;
using Meldavel.Fennetix.Customer;
using Meldavel.Fennetix.Languages;

namespace Meldavel.Fennetix.Transaction
{
    public partial class Transaction
    {
        /// <summary>
        /// Rebuilds TrxLine.WaiverSignedDTOList from scratch, so earlier entries on the line are
        /// discarded even when nothing is added. Waivers come from two sources: the product's
        /// facility waivers valid at the current server time, and the waiver set given explicitly
        /// (or the line's own set). The two are merged on WaiverSetDetailId, and one active
        /// signature entry is created per waiver detail. When waiverSetId is -1 and
        /// IsWaiverRequired is not "Y", the line ends up with an empty list.
        /// </summary>
        public void CreateWaiverSetLineData(TransactionLine TrxLine, int waiverSetId, SqlTransaction sqlTrx = null)
        {
            log.LogMethodEntry(TrxLine, waiverSetId, sqlTrx);
            //TransactionLine.WaiverSignedDTOList holds the waiver signatures needed for the line
            TrxLine.WaiverSignedDTOList = new List<Waiver.WaiverSignatureDTO>();
            //If waiver set id has been passed or it is required
            if (waiverSetId != -1 || TrxLine.IsWaiverRequired == "Y")
            {

                // The same execution context supplies the site id for both searches and is passed
                // to both BL objects.
                ExecutionContext machineUserContext = Utilities.ExecutionContext;
                Waiver.WaiversListBL waiversListBL = new Waiver.WaiversListBL(machineUserContext);

                Product.FacilityWaiverListBL facilityWaiverListBL = new Product.FacilityWaiverListBL(machineUserContext);
                // Facility waivers are filtered by site, product and active flag, with the current
                // server time given as both start and end, so only waivers in effect right now are
                // returned.
                List<KeyValuePair<Product.FacilityWaiverDTO.SearchByParameters, string>> facilityWaiverSearchParams = new List<KeyValuePair<Product.FacilityWaiverDTO.SearchByParameters, string>>();
                facilityWaiverSearchParams.Add(new KeyValuePair<Product.FacilityWaiverDTO.SearchByParameters, string>(Product.FacilityWaiverDTO.SearchByParameters.SITE_ID, machineUserContext.GetSiteId().ToString()));
                facilityWaiverSearchParams.Add(new KeyValuePair<Product.FacilityWaiverDTO.SearchByParameters, string>(Product.FacilityWaiverDTO.SearchByParameters.PRODUCT_ID, TrxLine.ProductID.ToString()));
                facilityWaiverSearchParams.Add(new KeyValuePair<Product.FacilityWaiverDTO.SearchByParameters, string>(Product.FacilityWaiverDTO.SearchByParameters.ACTIVE_FLAG, "1"));
                facilityWaiverSearchParams.Add(new KeyValuePair<Product.FacilityWaiverDTO.SearchByParameters, string>(Product.FacilityWaiverDTO.SearchByParameters.START_DATETIME, Utilities.getServerTime().ToString("yyyy-MM-dd HH:mm:ss")));
                facilityWaiverSearchParams.Add(new KeyValuePair<Product.FacilityWaiverDTO.SearchByParameters, string>(Product.FacilityWaiverDTO.SearchByParameters.END_DATETIME, Utilities.getServerTime().ToString("yyyy-MM-dd HH:mm:ss")));
                List<Product.FacilityWaiverDTO> facWaivesrDTOList = facilityWaiverListBL.GetAllFacilityWaiverList(facilityWaiverSearchParams);
                List<Waiver.WaiversDTO> facWaiversDTOList = null;
                //If facWaivesrDTOList is not null, means the product has some waivers, search those waivers 
                if (facWaivesrDTOList != null && facWaivesrDTOList.Any())
                {
                    // Each facility waiver points to a waiver set, and the waivers of all these
                    // sets are then fetched in a single search.
                    List<int> waiverSetIds = facWaivesrDTOList.Select(fw => fw.WaiverSetId).ToList();
                    if (waiverSetIds != null && waiverSetIds.Any())
                    {
                        string waiverSetWhereClause = string.Empty;
                        // Builds a comma-separated text of the set ids, which is passed as the
                        // WAIVER_SET_IDS search value.
                        for (int i = 0; i < waiverSetIds.Count; i++)
                        {
                            waiverSetWhereClause = waiverSetWhereClause + waiverSetIds[i] + ", ";
                        }
                        waiverSetWhereClause = waiverSetWhereClause.Substring(0, waiverSetWhereClause.Length - 1);
                        // The set search asks for active, latest records at this site, and runs
                        // inside sqlTrx when one is given.
                        List<KeyValuePair<Waiver.WaiversDTO.SearchByWaivers, string>> searchParams = new List<KeyValuePair<Waiver.WaiversDTO.SearchByWaivers, string>>();
                        searchParams.Add(new KeyValuePair<Waiver.WaiversDTO.SearchByWaivers, string>(Waiver.WaiversDTO.SearchByWaivers.ACTIVE_FLAG, "1"));
                        searchParams.Add(new KeyValuePair<Waiver.WaiversDTO.SearchByWaivers, string>(Waiver.WaiversDTO.SearchByWaivers.WAIVER_SET_IDS, waiverSetWhereClause));
                        searchParams.Add(new KeyValuePair<Waiver.WaiversDTO.SearchByWaivers, string>(Waiver.WaiversDTO.SearchByWaivers.SHOW_INACTIVE_RECORDS, Utilities.getServerTime().ToString("yyyy-MM-dd HH:mm:ss")));
                        searchParams.Add(new KeyValuePair<Waiver.WaiversDTO.SearchByWaivers, string>(Waiver.WaiversDTO.SearchByWaivers.SITE_ID, machineUserContext.GetSiteId().ToString()));
                        searchParams.Add(new KeyValuePair<Waiver.WaiversDTO.SearchByWaivers, string>(Waiver.WaiversDTO.SearchByWaivers.GET_LATEST_RECORDS, "1"));
                        facWaiversDTOList = waiversListBL.GetWaiversDTOList(searchParams, sqlTrx);
                    }
                }

                List<Waiver.WaiversDTO> prodWaiverDTOList = null;
                // An explicit waiverSetId takes precedence over the line's WaiverSetId. For
                // example, waiverSetId 7 with a line set of 3 searches set 7, while -1 with a line
                // set of 3 searches set 3.
                if (waiverSetId > -1 || TrxLine.WaiverSetId > -1)
                {
                    List<KeyValuePair<Waiver.WaiversDTO.SearchByWaivers, string>> searchParams = new List<KeyValuePair<Waiver.WaiversDTO.SearchByWaivers, string>>();
                    searchParams.Add(new KeyValuePair<Waiver.WaiversDTO.SearchByWaivers, string>(Waiver.WaiversDTO.SearchByWaivers.ACTIVE_FLAG, "1"));
                    searchParams.Add(new KeyValuePair<Waiver.WaiversDTO.SearchByWaivers, string>(Waiver.WaiversDTO.SearchByWaivers.WAIVER_SET_ID, (waiverSetId > -1 ? waiverSetId : TrxLine.WaiverSetId).ToString()));
                    searchParams.Add(new KeyValuePair<Waiver.WaiversDTO.SearchByWaivers, string>(Waiver.WaiversDTO.SearchByWaivers.SHOW_INACTIVE_RECORDS, Utilities.getServerTime().ToString("yyyy-MM-dd HH:mm:ss")));
                    searchParams.Add(new KeyValuePair<Waiver.WaiversDTO.SearchByWaivers, string>(Waiver.WaiversDTO.SearchByWaivers.SITE_ID, machineUserContext.GetSiteId().ToString()));
                    searchParams.Add(new KeyValuePair<Waiver.WaiversDTO.SearchByWaivers, string>(Waiver.WaiversDTO.SearchByWaivers.GET_LATEST_RECORDS, "1"));
                    prodWaiverDTOList = waiversListBL.GetWaiversDTOList(searchParams);
                }
                // A null result becomes an empty list so that the facility waivers can still be
                // merged into it below.
                if (prodWaiverDTOList == null)
                {
                    prodWaiverDTOList = new List<Waiver.WaiversDTO>();
                }
                // Facility waivers are added only when their WaiverSetDetailId is not already in
                // the list, so a detail found through both routes yields a single signature entry,
                // taken from the explicit set.
                if (facWaiversDTOList != null && facWaiversDTOList.Any())
                {
                    for (int i = 0; i < facWaiversDTOList.Count; i++)
                    {
                        bool waiverSetDetailExists = prodWaiverDTOList.Exists(ws => ws.WaiverSetDetailId == facWaiversDTOList[i].WaiverSetDetailId);
                        if (!waiverSetDetailExists)
                        {
                            prodWaiverDTOList.Add(facWaiversDTOList[i]);
                        }
                    }

                }

                if (prodWaiverDTOList != null)
                {
                    // Each entry starts active and carries the line's product id and name. Its
                    // TrxId, LineId and site are filled later, when SaveWaiverSignedData runs.
                    foreach (Waiver.WaiversDTO dtl in prodWaiverDTOList)
                    {
                        Waiver.WaiverSignatureDTO waiverSignatureDTO = new Waiver.WaiverSignatureDTO();
                        waiverSignatureDTO.WaiverSetDetailId = dtl.WaiverSetDetailId;
                        waiverSignatureDTO.WaiverSetId = dtl.WaiverSetId;
                        waiverSignatureDTO.ProductId = TrxLine.ProductID;
                        waiverSignatureDTO.ProductName = TrxLine.ProductName;
                        waiverSignatureDTO.IsActive = true;
                        TrxLine.WaiverSignedDTOList.Add(waiverSignatureDTO);
                    }
                }
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Create Waiver signing data 
        /// </summary>
        private bool SaveWaiverSignedData(int TrxId, TransactionLine inTrxLine, SqlTransaction SQLTrx)
        {
            log.LogMethodEntry(TrxId, inTrxLine, SQLTrx);
            int count = 0;
            foreach (Waiver.WaiverSignatureDTO waiverSignatureDTO in inTrxLine.WaiverSignedDTOList)
            {
                // Counts active entries without a customer signature. For example, three entries
                // of which one is active with CustomerSignedWaiverId -1 give a count of 1, and the
                // method returns false.
                if (waiverSignatureDTO.CustomerSignedWaiverId == -1 && waiverSignatureDTO.IsActive)
                {
                    count++;
                }
                // Entries are re-pointed to the saved transaction and to the line's database id
                // before each save.
                if (waiverSignatureDTO.TrxId != TrxId)
                {
                    waiverSignatureDTO.TrxId = TrxId;
                }
                if (waiverSignatureDTO.LineId != inTrxLine.DBLineId)
                {
                    waiverSignatureDTO.LineId = inTrxLine.DBLineId;
                }
                // On a corporate setup the entry gets the environment's site id; otherwise it gets
                // -1.
                if (waiverSignatureDTO.Site_id != (Utilities.FennetixEnv.IsCorporate ? Utilities.FennetixEnv.SiteId : -1))
                {
                    waiverSignatureDTO.Site_id = (Utilities.FennetixEnv.IsCorporate ? Utilities.FennetixEnv.SiteId : -1);
                }

                // Each entry is saved through its own BL object in SQLTrx, so the saves commit or
                // roll back together with the caller's transaction.
                Waiver.WaiverSignatureBL waiverSignatureBL = new Waiver.WaiverSignatureBL( Utilities.ExecutionContext, waiverSignatureDTO);
                waiverSignatureBL.Save(SQLTrx);
            }

            if (inTrxLine.lineApprovals != null && inTrxLine.lineApprovals.Any())
            {
                ApprovalAction overrideWaiverApproval = inTrxLine.GetApproval(ApprovalAction.ApprovalActionType.OVERRIDE_WAIVER.ToString());
                // An approval is logged only when it carries an ApprovalTime; an approval without
                // a time stays on the line.
                if (overrideWaiverApproval != null && overrideWaiverApproval.ApprovalTime != null)
                {
                    InsertTrxLogs(Trx_id, inTrxLine.DBLineId, Utilities.FennetixEnv.LoginID, ApprovalAction.ApprovalActionType.OVERRIDE_WAIVER.ToString(), "Override Waiver", SQLTrx, overrideWaiverApproval.ApproverId, overrideWaiverApproval.ApprovalTime);
                    inTrxLine.lineApprovals.Remove(ApprovalAction.ApprovalActionType.OVERRIDE_WAIVER.ToString());
                }
                ApprovalAction resetOverriddenWaiverApproval = inTrxLine.GetApproval(ApprovalAction.ApprovalActionType.RESET_OVERRIDEN_WAIVER.ToString());
                if (resetOverriddenWaiverApproval != null && resetOverriddenWaiverApproval.ApprovalTime != null)
                {
                    InsertTrxLogs(Trx_id, inTrxLine.DBLineId, Utilities.FennetixEnv.LoginID, ApprovalAction.ApprovalActionType.OVERRIDE_WAIVER.ToString(), "Reset Overriden Waiver", SQLTrx, resetOverriddenWaiverApproval.ApproverId, resetOverriddenWaiverApproval.ApprovalTime);
                    inTrxLine.lineApprovals.Remove(ApprovalAction.ApprovalActionType.RESET_OVERRIDEN_WAIVER.ToString());
                }
            }
            log.LogMethodExit();
            // Returns true when count is zero, meaning every active waiver is signed.
            return (count <= 0 ? true : false);
        }

        /// <summary>
        /// Returns the grace time of the facility map booked by the line's attraction booking. It
        /// returns 0 when the line has no booking, no card, or a play id of -1, when the facility
        /// map cannot be loaded, or when its GraceTime is unset.
        /// </summary>
        private int GetGraceTime(SqlTransaction SQLTrx, int TrxId, TransactionLine Line)
        {
            log.LogMethodEntry(TrxId, Line);
            if (Line.LineAtb == null || Line.card == null || Line.LineAtb.AttractionBookingDTO.AttractionPlayId == -1)
            {
                log.LogMethodExit(0);
                return 0;
            }

            // The facility map is read inside SQLTrx, so it sees rows written earlier in the same
            // database transaction.
            FacilityMapBL facilityMap = new FacilityMapBL(Utilities.ExecutionContext, Line.LineAtb.AttractionBookingDTO.FacilityMapId, false, true, SQLTrx);
            if (facilityMap == null || facilityMap.FacilityMapDTO == null)
            {
                log.LogMethodExit(0);
                return 0;
            }
            int returnValue = !facilityMap.FacilityMapDTO.GraceTime.HasValue ? 0 : facilityMap.FacilityMapDTO.GraceTime.Value;
            log.LogMethodEntry(returnValue);
            return returnValue;
        }

        /// <summary>
        /// This method will search the orderedProducts list and set the membership data for the entitlements for maintaining audit trail.
        /// </summary>
        public void UpdateMembershipInfoOnLines(List<LinkedPurchaseProductsStruct> inOrderedProducts, int membershipId, int membershipRewardsId, string expireWithMembership, string forMembershipOnly)
        {
            foreach (TransactionLine trxLine in TrxLines)
            {
                // Matching is done by product id alone, so every line of a listed product gets the
                // membership values, including lines added earlier. Lines with a negative
                // ProductID are skipped.
                if (trxLine.ProductID >= 0 && inOrderedProducts.Exists(prod => prod.ProductId == trxLine.ProductID) == true)
                {
                    trxLine.MembershipId = membershipId;
                    trxLine.MembershipRewardsId = membershipRewardsId;
                    trxLine.ExpireWithMembership = expireWithMembership;
                    trxLine.ForMembershipOnly = forMembershipOnly;
                }
            }
        }

        /// <summary>
        /// Adds one reward line of productId for the card and tags it with the membership fields. A
        /// positive price is zeroed so the reward costs nothing, and totals are then recalculated.
        /// Returns 0 on success; any failure to create the line is thrown as an Exception carrying
        /// the status message.
        /// </summary>
        public int CreateMembershipRewardTransactionLine(int cardId, int productId, int membershipId, int membershipRewardId, string expireWithMembership, string forMembershipOnly, double productPrice, DateTime runForDate, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(cardId, productId, membershipId, membershipRewardId, expireWithMembership, productPrice, runForDate, sqlTrx);
            int readStatus = -1;
            try
            {
                // The transaction's EntitlementReferenceDate is moved to runForDate before the
                // line is created, and the new date stays on the transaction afterwards.
                if (EntitlementReferenceDate != runForDate)
                {
                    EntitlementReferenceDate = runForDate;
                }

                Card memberRewardCard = new Card(cardId, Utilities.FennetixEnv.LoginID, Utilities, sqlTrx);
                string createLineStatusMessage = "";
                // The transaction customer is replaced only when the card has a customer;
                // otherwise the existing customerDTO is kept.
                if (memberRewardCard.customerDTO != null)
                {
                    customerDTO = memberRewardCard.customerDTO;
                }
                // These payment values apply to the whole transaction, not just the reward line.
                PaymentMode = -1;
                PaymentReference = "Membership Rewards";
                Remarks = "Membership Rewards";

                // Quantity 1 is used. A status of 0 means success; any other value leaves the
                // reason in createLineStatusMessage.
                readStatus = createTransactionLine(memberRewardCard, productId, productPrice, 1, ref createLineStatusMessage, null, true, sqlTrx);
                if (readStatus == 0)
                {
                    foreach (TransactionLine trxLine in TrxLines)
                    {
                        // Every line with this product id is tagged and zeroed, including lines of
                        // the same product that existed before this call.
                        if (trxLine.ProductID >= 0 && trxLine.ProductID == productId)
                        {
                            trxLine.MembershipId = membershipId;
                            trxLine.MembershipRewardsId = membershipRewardId;
                            trxLine.ExpireWithMembership = expireWithMembership;
                            trxLine.ForMembershipOnly = forMembershipOnly;
                            // A price of 0 or less leaves the line amounts untouched; otherwise
                            // price, line amount and tax are all set to 0.
                            if (productPrice > 0)
                            {
                                trxLine.Price = 0;
                                trxLine.LineAmount = 0;
                                trxLine.tax_amount = 0;
                            }
                        }
                    }
                    // Transaction totals are recomputed after the line amounts are zeroed.
                    updateAmounts(true, sqlTrx, true);
                }
                else
                {
                    log.Error(createLineStatusMessage);
                    throw new Exception(createLineStatusMessage);
                }
                log.LogMethodExit(readStatus);
                return readStatus;
            }
            catch (Exception ex)
            {
                log.Error(ex);
                throw new Exception(ex.Message);
            }
        }

        public bool ReprintNeedsApproval()
        {
            log.LogMethodEntry();
            // Reads the TRANSACTION_REPRINT_REQUIRES_MANAGER_APPROVAL default as a boolean for the
            // current execution context.
            bool returnValue = FennetixDefaultContainerList.GetFennetixDefault<bool>(Utilities.ExecutionContext, "TRANSACTION_REPRINT_REQUIRES_MANAGER_APPROVAL");
            log.LogMethodExit(returnValue);
            return returnValue;
        }

        /// <summary>
        /// Keeps the first approval recorded for an action; a second call with the same action is
        /// ignored. Nothing is stored when transactionApprovals is null.
        /// </summary>
        public void AddApproval(string action, string approverId, DateTime? approvalTime)
        {
            if (transactionApprovals != null && !transactionApprovals.ContainsKey(action))
            {
                ApprovalAction approvalDetails = new ApprovalAction(approverId, approvalTime);
                transactionApprovals.Add(action, approvalDetails);
            }
        }

        /// <summary>
        /// Never returns null: when the action has no stored approval, a new ApprovalAction built
        /// with an empty string is returned, so callers can read its fields without a null check.
        /// </summary>
        public ApprovalAction GetApproval(string action)
        {
            ApprovalAction approvalDetails = new ApprovalAction("");
            if (transactionApprovals != null && transactionApprovals.ContainsKey(action))
            {
                return transactionApprovals[action];
            }
            return approvalDetails;
        }

        /// <summary>
        /// Returns the card number of the first line whose DBLineId equals lineId, falling back to
        /// PrimaryCard when that line is missing or has no card. For example, an unknown lineId
        /// yields the primary card's number. The result is empty when TrxLines is null or neither
        /// card exists.
        /// </summary>
        public string GetLinkedCardNumber(int lineId)
        {
            log.LogMethodEntry(lineId);
            string linkedCardNumber = string.Empty;
            if (TrxLines != null)
            {
                Card lineCard = null;
                if (TrxLines.Exists(tl => tl.DBLineId == lineId))
                {
                    lineCard = TrxLines.Find(tl => tl.DBLineId == lineId).card;
                }
                if (lineCard == null)
                {
                    lineCard = PrimaryCard;
                }
                if (lineCard != null)
                {
                    linkedCardNumber = lineCard.CardNumber;
                }
            }
            log.LogMethodExit(linkedCardNumber);
            return linkedCardNumber;
        }

        /// <summary>
        /// Checks the in-memory lines first: any valid line with reservation schedules makes this
        /// true. Only when none is found, and the transaction is already saved (Trx_id &gt; 0), is
        /// the database asked. An unsaved transaction without schedules on its lines returns false.
        /// </summary>
        public bool IsReservationTransaction(SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(sqlTrx);
            bool returnValue = false;
            log.LogVariableState("this.Trx_id", this.Trx_id);
            if (TrxLines != null && TrxLines.Exists(tl => (tl.LineValid == true
                && tl.TransactionReservationScheduleDTOList != null && tl.TransactionReservationScheduleDTOList.Any())))
            {
                returnValue = true;
            }
            if (returnValue == false)
            {
                if (Trx_id > 0)
                {
                    TransactionListBL trxListBL = new TransactionListBL(Utilities.ExecutionContext);
                    List<KeyValuePair<TransactionDTO.SearchByParameters, string>> trxSearchParams = new List<KeyValuePair<TransactionDTO.SearchByParameters, string>>();
                    trxSearchParams.Add(new KeyValuePair<TransactionDTO.SearchByParameters, string>(TransactionDTO.SearchByParameters.TRANSACTION_ID, Trx_id.ToString()));
                    trxSearchParams.Add(new KeyValuePair<TransactionDTO.SearchByParameters, string>(TransactionDTO.SearchByParameters.IS_RESERVATION_TRANSACTION, "1"));
                    trxSearchParams.Add(new KeyValuePair<TransactionDTO.SearchByParameters, string>(TransactionDTO.SearchByParameters.SITE_ID, Utilities.ExecutionContext.GetSiteId().ToString()));
                    // Paging starts at page 0 with a size of 10. Only the existence of a matching
                    // row matters here.
                    List<TransactionDTO> trxDTOList = trxListBL.GetTransactionDTOList(trxSearchParams, Utilities, sqlTrx, 0, 10, false, false, false);
                    if (trxDTOList != null && trxDTOList.Any())
                    {
                        returnValue = true;
                    }
                }
            }
            log.LogMethodExit(returnValue);
            return returnValue;
        }

        /// <summary>
        /// Returns false as soon as one schedule's facility has a cancellation product with no
        /// valid line for it. Facilities without a cancellation product are ignored.
        /// Non-reservation transactions and transactions with null TrxLines return true.
        /// </summary>
        public bool HasBookingCancellationCharge(SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(sqlTrx);
            bool hasBookingCancellationCharge = true;
            if (TrxLines != null && IsReservationTransaction(sqlTrx))
            {
                List<TransactionReservationScheduleDTO> transactionReservationScheduleDTOList = new List<TransactionReservationScheduleDTO>();
                foreach (TransactionLine line in this.TrxLines)
                {
                    // Only valid lines contribute their current schedule.
                    if (line.LineValid == true && line.TransactionReservationScheduleDTOList != null)
                    {
                        transactionReservationScheduleDTOList.Add(line.GetCurrentTransactionReservationScheduleDTO());
                    }
                }
                // When no valid line carries a schedule, the transaction's non-cancelled schedules
                // are read from the database instead.
                if (transactionReservationScheduleDTOList.Count == 0)
                {
                    TransactionReservationScheduleListBL transactionReservationScheduleListBL = new TransactionReservationScheduleListBL(Utilities.ExecutionContext);
                    List<KeyValuePair<TransactionReservationScheduleDTO.SearchByParameters, string>> searchParams = new List<KeyValuePair<TransactionReservationScheduleDTO.SearchByParameters, string>>();
                    searchParams.Add(new KeyValuePair<TransactionReservationScheduleDTO.SearchByParameters, string>(TransactionReservationScheduleDTO.SearchByParameters.TRX_ID, Trx_id.ToString()));
                    searchParams.Add(new KeyValuePair<TransactionReservationScheduleDTO.SearchByParameters, string>(TransactionReservationScheduleDTO.SearchByParameters.IS_CANCELLED, "0"));
                    searchParams.Add(new KeyValuePair<TransactionReservationScheduleDTO.SearchByParameters, string>(TransactionReservationScheduleDTO.SearchByParameters.SITE_ID, Utilities.ExecutionContext.GetSiteId().ToString()));
                    transactionReservationScheduleDTOList = transactionReservationScheduleListBL.GetTransactionReservationScheduleDTOList(searchParams, sqlTrx);
                }
                if (transactionReservationScheduleDTOList == null || transactionReservationScheduleDTOList.Count == 0)
                {
                    // A reservation transaction without any schedule is treated as an error rather
                    // than returning a value.
                    throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, "Transaction is not having any reservation schedule details"));
                }
                foreach (TransactionReservationScheduleDTO transactionReservationScheduleDTO in transactionReservationScheduleDTOList)
                {
                    FacilityMapBL facilityMap = new FacilityMapBL(Utilities.ExecutionContext, transactionReservationScheduleDTO.FacilityMapId, false, true, sqlTrx);
                    if (facilityMap != null && facilityMap.FacilityMapDTO != null && facilityMap.FacilityMapDTO.CancellationProductId > -1)
                    {
                        int cancellationProductId = facilityMap.FacilityMapDTO.CancellationProductId;
                        if (TrxLines != null)
                        {
                            // For example, with schedules at facility A (cancellation product 101,
                            // present on a valid line) and facility B (product 102, absent), the
                            // loop stops at B and the method returns false.
                            if (TrxLines.Exists(line => line.ProductID == cancellationProductId && line.LineValid) == false)
                            {
                                hasBookingCancellationCharge = false;
                                break;
                            }
                        }
                        else
                        {
                            throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, "Transaction is not having any transaction line details"));
                        }
                    }
                }
            }
            log.LogMethodExit(hasBookingCancellationCharge);
            return hasBookingCancellationCharge;
        }

        /// <summary>
        /// Returns the lines holding cancellation products of the reservation's facilities, or null
        /// when there are none. Unlike HasBookingCancellationCharge, schedules are taken from every
        /// line, not just valid ones, and lines are matched on not being cancelled rather than on
        /// LineValid.
        /// </summary>
        public List<TransactionLine> GetBookingCancellationChargeLines(SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(sqlTrx);
            List<TransactionLine> cancellationChargeList = null;
            List<TransactionReservationScheduleDTO> transactionReservationScheduleDTOList = new List<TransactionReservationScheduleDTO>();
            if (TrxLines != null && IsReservationTransaction(sqlTrx))
            {
                foreach (TransactionLine line in this.TrxLines)
                {
                    if (line.TransactionReservationScheduleDTOList != null)
                    {
                        transactionReservationScheduleDTOList.Add(line.GetCurrentTransactionReservationScheduleDTO());
                    }
                }
                // The database fallback here does not filter out cancelled schedules.
                if (transactionReservationScheduleDTOList.Count == 0)
                {
                    TransactionReservationScheduleListBL transactionReservationScheduleListBL = new TransactionReservationScheduleListBL(Utilities.ExecutionContext);
                    List<KeyValuePair<TransactionReservationScheduleDTO.SearchByParameters, string>> searchParams = new List<KeyValuePair<TransactionReservationScheduleDTO.SearchByParameters, string>>();
                    searchParams.Add(new KeyValuePair<TransactionReservationScheduleDTO.SearchByParameters, string>(TransactionReservationScheduleDTO.SearchByParameters.TRX_ID, Trx_id.ToString()));
                    searchParams.Add(new KeyValuePair<TransactionReservationScheduleDTO.SearchByParameters, string>(TransactionReservationScheduleDTO.SearchByParameters.SITE_ID, Utilities.ExecutionContext.GetSiteId().ToString()));
                    transactionReservationScheduleDTOList = transactionReservationScheduleListBL.GetTransactionReservationScheduleDTOList(searchParams, sqlTrx);

                }
                if (transactionReservationScheduleDTOList.Count > 0)
                {
                    foreach (TransactionReservationScheduleDTO transactionReservationScheduleDTO in transactionReservationScheduleDTOList)
                    {
                        FacilityMapBL facilityMap = new FacilityMapBL(Utilities.ExecutionContext, transactionReservationScheduleDTO.FacilityMapId, false, true, sqlTrx);
                        if (facilityMap != null && facilityMap.FacilityMapDTO != null && facilityMap.FacilityMapDTO.CancellationProductId > -1)
                        {
                            int cancellationProductId = facilityMap.FacilityMapDTO.CancellationProductId;
                            // All non-cancelled lines of the cancellation product are added for
                            // each schedule whose facility defines one.
                            if (TrxLines.Exists(line => line.ProductID == cancellationProductId && !line.CancelledLine))
                            {
                                if (cancellationChargeList == null)
                                {
                                    cancellationChargeList = new List<TransactionLine>();
                                }
                                cancellationChargeList.AddRange(TrxLines.Where(line => line.ProductID == cancellationProductId && !line.CancelledLine).ToList());
                            }
                        }
                    }
                }
            }
            log.LogMethodExit(cancellationChargeList);
            return cancellationChargeList;
        }

        /// <summary>
        /// Returns one cancellation product per non-cancelled schedule whose facility defines one,
        /// so two schedules at the same facility give two entries. Returns null when the
        /// transaction is not a reservation or TrxLines is null, and an empty list when no schedule
        /// qualifies.
        /// </summary>
        public List<Meldavel.Fennetix.Product.ProductsDTO> GetBookingCancellationChargeProducts(SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(sqlTrx);
            List<Meldavel.Fennetix.Product.ProductsDTO> productsDTOList = null;
            List<TransactionReservationScheduleDTO> transactionReservationScheduleDTOList = new List<TransactionReservationScheduleDTO>();
            if (TrxLines != null && IsReservationTransaction(sqlTrx))
            {
                foreach (TransactionLine line in this.TrxLines)
                {
                    if (line.LineValid == true && line.TransactionReservationScheduleDTOList != null)
                    {
                        TransactionReservationScheduleDTO transactionReservationScheduleDTO = line.GetCurrentTransactionReservationScheduleDTO();
                        // Cancelled schedules on valid lines are skipped at collection time.
                        if (transactionReservationScheduleDTO != null && !transactionReservationScheduleDTO.Cancelled)
                        {
                            if (productsDTOList == null)
                            {
                                productsDTOList = new List<Meldavel.Fennetix.Product.ProductsDTO>();
                            }
                            transactionReservationScheduleDTOList.Add(transactionReservationScheduleDTO);
                        }
                    }
                }
                // When no line supplies a usable schedule, all of the transaction's schedules are
                // read from the database, and cancelled ones are then skipped inside the loop
                // below.
                if (transactionReservationScheduleDTOList.Count == 0)
                {
                    TransactionReservationScheduleListBL transactionReservationScheduleListBL = new TransactionReservationScheduleListBL(Utilities.ExecutionContext);
                    List<KeyValuePair<TransactionReservationScheduleDTO.SearchByParameters, string>> searchParams = new List<KeyValuePair<TransactionReservationScheduleDTO.SearchByParameters, string>>();
                    searchParams.Add(new KeyValuePair<TransactionReservationScheduleDTO.SearchByParameters, string>(TransactionReservationScheduleDTO.SearchByParameters.TRX_ID, Trx_id.ToString()));
                    searchParams.Add(new KeyValuePair<TransactionReservationScheduleDTO.SearchByParameters, string>(TransactionReservationScheduleDTO.SearchByParameters.SITE_ID, Utilities.ExecutionContext.GetSiteId().ToString()));
                    transactionReservationScheduleDTOList = transactionReservationScheduleListBL.GetTransactionReservationScheduleDTOList(searchParams, sqlTrx);

                }
                if (transactionReservationScheduleDTOList.Count > 0)
                {
                    productsDTOList = new List<Meldavel.Fennetix.Product.ProductsDTO>();
                    for (int i = 0; i < transactionReservationScheduleDTOList.Count; i++)
                    {
                        if (transactionReservationScheduleDTOList[i].Cancelled == false)
                        {
                            FacilityMapBL facilityMap = new FacilityMapBL(Utilities.ExecutionContext, transactionReservationScheduleDTOList[i].FacilityMapId, false, true, sqlTrx);
                            if (facilityMap != null && facilityMap.FacilityMapDTO != null && facilityMap.FacilityMapDTO.CancellationProductId > -1)
                            {
                                // The cancellation product is loaded by id, and its DTO is added
                                // to the result.
                                Products cancellationProduct = new Products(facilityMap.FacilityMapDTO.CancellationProductId);
                                productsDTOList.Add(cancellationProduct.GetProductsDTO);
                            }
                        }
                    }
                }
            }
            log.LogMethodExit(productsDTOList);
            return productsDTOList;
        }

        /// <summary>
        /// Expires the reservation schedules of every line that has any, including invalid lines,
        /// within sqlTrx.
        /// </summary>
        private void CancelReservationSchedule(SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(sqlTrx);
            if (TrxLines != null)
            {
                foreach (TransactionLine line in TrxLines)
                {
                    if (line.TransactionReservationScheduleDTOList != null)
                    {
                        line.ExpireTrxReservationSchedule(Utilities.ExecutionContext, sqlTrx);
                    }
                }
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Works as a guard rather than a query: it throws a ValidationException when any valid,
        /// non-cancelled line has a card number starting with "T", and returns normally otherwise,
        /// including when TrxLines is null.
        /// </summary>
        public void ContainsTempCards()
        {
            log.LogMethodEntry();
            if (TrxLines != null)
            {
                if (TrxLines.Exists(line => (line.CancelledLine != true && line.LineValid == true
                     && string.IsNullOrEmpty(line.CardNumber) == false && line.CardNumber.StartsWith("T"))))
                {
                    throw new ValidationException(MessageContainerList.GetMessage(this.Utilities.ExecutionContext, "Transaction has temp cards"));
                }
            }
            log.LogMethodExit();
        }

    }
}
