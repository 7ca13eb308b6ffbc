/*
 * Rebuilds an in-memory Transaction, with its header, lines and their attached details, from the
 * database rows stored for one transaction id. CreateTransactionFromDB runs one large query that
 * returns one row per transaction line, joined to its header, product, tax, card, booking,
 * check-in, check-out, tag and locker rows. It reads the header fields from the first row and
 * turns every row into a TransactionLine, running further queries by product type. After the loop
 * it links child lines to parents, attaches discounts by line id, recomputes totals and a discount
 * history, and attaches waiver signatures. Helper loaders then add attendee, subscription,
 * printer, dispensing and kitchen data. Most of these reads pass the caller's optional
 * SqlTransaction through, so they see that transaction's uncommitted rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Meldavel.Core.Utilities;
using System.Windows.Forms;
using System.Threading;
using System.Security.Cryptography;
using Meldavel.Fennetix.Promotions;
using Meldavel.Fennetix.Customer;
using Meldavel.Fennetix.Transaction;
using Meldavel.Fennetix.DBSynch;
using Meldavel.Fennetix.Product;
using Meldavel.Fennetix.User;
using Meldavel.Fennetix.Site;
using Meldavel.Fennetix.Device.Printer;
using Meldavel.Fennetix.Customer.Playcard;
using Meldavel.Fennetix.GenericUtilities;
using Meldavel.Fennetix.Waiver;
using Meldavel.Fennetix.Logging;
using Meldavel.Fennetix.CardCore;
using Meldavel.Fennetix.Discounts;
using Meldavel.Fennetix.Maintenance.ManagementForms;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// This utility function has methods related to transactions
    /// </summary>
    public partial class TransactionUtils
    {


        /// <summary>
        /// Creates the transaction from database.
        /// </summary>
        /// <param name="TrxId">The TRX identifier.</param>
        /// <param name="pUtilities">The p utilities.</param>
        /// <param name="OrderByProductname">if set to <c>true</c> [order by productname].</param>
        /// <param name="IncludeCancelledLines">if set to <c>true</c> [include cancelled lines].</param>
        /// <param name="sqlTrx">The SQL TRX.</param>
        /// <returns></returns>
        public Transaction CreateTransactionFromDB(Int32 TrxId, Utilities pUtilities, Boolean OrderByProductname = false, Boolean IncludeCancelledLines = false, SqlTransaction sqlTrx = null)
        {
            // Logs the entry parameters but not sqlTrx. The new Transaction is built with the
            // caller's Utilities, and its id is set before any query runs. So if no rows come
            // back, the returned object still carries the requested id but has no header values
            // and no lines.
            log.LogMethodEntry(TrxId, pUtilities, OrderByProductname, IncludeCancelledLines);
            Transaction newTrx = new Transaction(pUtilities);
            newTrx.Trx_id = TrxId;

            // Holds the product and waiver row for the line being read. It is reassigned for every
            // line, so after the loop it holds the row for the last line read. It starts as an
            // empty table, so the waiver check after the loop sees zero rows when the transaction
            // has no lines.
            DataTable dtWaiver = new DataTable();
            // Returns one row per transaction line with the header columns repeated on each row.
            // Cancelled lines are filtered out, and cancelled verification rows are ignored,
            // unless @includeCancelledLines is 1. The bookings subquery keeps only bookings with
            // BookedUnits above zero and no ExpiryDate. Products, product types and users are
            // plain inner joins, so a line whose product, product type or header user row is
            // missing is dropped from the result. Only the ORDER BY is concatenated, and it is one
            // of two fixed texts chosen by the boolean. It sorts either by parent line then
            // product name, or by line id.
            string qry = @"select h.*,pmd.TrxId as ParentTrxId, pmd.LineId as ParentModifierLineId,pmd.ParentModifierId, 
                                    pmd.ParentProductId, pmd.ParentProductName, pmd.ParentPrice, p.CategoryId, l.*, l.remarks lineRemarks,l.ApprovedBy ApprovedBy,product_name, product_type, pt.description, t.tax_name,
                                    inventoryProductCode, AllowPriceOverRide, u.username, getdate() sysDate, p.TaxInclusivePrice, l.OrderTypeId, l.ModifierSetId,
                                                            bkg.AttractionScheduleId, bkg.ScheduleTime, bkg.ScheduleToTime, bkg.AttractionPlayId, bkg.BookingId, bkg.ScheduleFromTime,
                                    locks.LockerName, locks.Identifier, la.Id LockerAllocationId, locks.ZoneCode,locks.LockerMake, p.ZoneId, la.ValidToTime, 
                                    (select null) UsedInDiscounts,
                                    (Select top 1 pm.ModifierSetId
                                        from ProductModifiers pm
                                        where pm.ProductId = p.product_Id) TrxLineModifierSetId, ReprintCount,ISNULL(p.HsnSacCode, '') HsnSacCode, AllocatedProductPrice, isNull(l.TrxProfileId,h.TrxProfileId) as TrxLineProfileId,
                                    tuv.VerificationId, tuv.VerificationName, tuv.VerificationRemarks, isnull(p.isGroupMeal, 'N') isGroupMeal,
                                    l.Guid as trxLineGuid, checkIn.CheckInId, checkIn.CheckInTime, checkIn.checkInDetailId, 
                                    checkout.CheckOutId, checkOut.checkOutDetailId, checkOut.CheckOutTime,
                                    l.comboProductId, p.AutoGenerateCardNumber, cl.guid CardGuid, h.guid as TrxGuid, h.External_System_Reference,
                                    ISNULL(p.LinkChildCard, 0) LinkAsChildCard,
                                    ISNULL(p.LicenseType, '') LicenseType,
                                    ISNULL(NotificationTagIssued.NotificationTagIssuedId, -1) NotificationTagIssuedId
                                    from trx_header h, trx_lines l
                                    left outer join tax t on t.tax_id = l.tax_id
                                    left outer join cards cl on l.card_id = cl.card_id
                                    left outer join TrxUserVerificationDetails tuv 
                                    on l.trxid = tuv.Trxid and l.lineid = tuv.lineId and (tuv.IsActive = 'Y' or @includeCancelledLines = 1)
                                    left outer join TrxParentModifierDetails pmd 
                                    on l.TrxId = pmd.TrxId 
                                    and l.LineId = pmd.LineId 
                                        			left outer join (SELECT da.AttractionScheduleId, 
							                                        bkg.TrxId, 
							 				                        bkg.LineId, 
								                                    bkg.BookedUnits,
							                                        da.AttractionPlayId,
                                                                    bkg.bookingId,
							                                        da.ScheduleDateTime ScheduleTime,
							                                        ats.ScheduleTime ScheduleFromTime, 
								                                    ats.ScheduleToTime
					                                            FROM AttractionBookings Bkg, DayAttractionSchedule da,
						                                             AttractionSchedules ats
								                                  WHERE ats.AttractionScheduleId = da.AttractionScheduleId
                                                        and bkg.DayAttractionScheduleId = da.DayAttractionScheduleId
                                                        and bkg.trxid = @trxId
                                                        and bkg.BookedUnits > 0
                                                        and bkg.ExpiryDate is null
								                            ) bkg		  
									on l.TrxId = bkg.TrxId
									and l.lineId = bkg.LineId	
		                            LEFT OUTER JOIN (SELECT cd.CHECKINTIME, ci.CheckInId, cd.CheckInDetailId checkInDetailId, ci.CheckInTrxId, CheckinTrxLineId 
		                                               from CheckIns ci, CheckInDetails cd
                                                      where ci.CheckInId = cd.CheckInId 
							                                and ci.CheckInTrxId = @trxId
						                             ) checkIn	
                                    on 	checkIn.CheckInTrxId = l.trxId 
                                    and checkIn.CheckInTrxLineId = l.LineId
		                            LEFT OUTER JOIN (SELECT cd.CheckOutTime, ci.CheckInId checkOutId, cd.CheckInDetailId checkOutDetailId, cd.CheckInDetailId, cd.CheckOutTrxId, cd.TrxLineId 
		                                               from CheckIns ci, CheckInDetails cd
                                                      where ci.CheckInId = cd.CheckInId 
							                                and cd.CheckOutTrxId = @trxId 
						                             ) checkOut	
                                    on 	checkOut.CheckOutTrxId = l.trxId 
                                    and checkOut.TrxLineId = l.LineId	
		                            LEFT OUTER JOIN (SELECT nti.Trxid, nti.LineId, nti.NotificationTagIssuedId 
		                                               from NotificationTagIssued nti
                                                      where nti.trxId = @trxId 
							                         ) NotificationTagIssued	
                                    on 	NotificationTagIssued.Trxid = l.trxId 
                                    and NotificationTagIssued.LineId = l.LineId	
                                    left outer join LockerAllocation la
                                    on la.trxId = l.trxId
                                    and la.trxLineId = l.LineId
                                    left outer join (select locks.*, lzn.LockerMode, lzn.ZoneCode, lzn.ZoneId, lzn.ZoneName,lzn.LockerMake 
                                                                 from Lockers locks                                    
									                                  Left outer join LockerPanels lpnl on locks.PanelId = lpnl.PanelId
									                                  Left outer join LockerZones lzn on lzn.ZoneId = lpnl.ZoneId)locks 
                                    on locks.LockerId = la.LockerId,
                                    products p, product_type pt, users u
                                where h.trxid = l.trxid 
                                and h.trxid = @trxId
                                and (l.CancelledTime is null or @includeCancelledLines = 1)
                                and h.user_id = u.user_id
                                and l.product_id = p.product_id
                                and p.product_type_id = pt.product_type_id
                                order by " + (OrderByProductname ? "l.ParentLineId, product_name" : "lineId");

            // The transaction id and the cancelled-lines flag are passed as SqlParameters, and the
            // query runs on sqlTrx when one is given. The flag parameter drives the cancelled-time
            // filter and the verification join in the query.
            DataTable dtHeader = Utilities.executeDataTable(qry, sqlTrx,
                                        new SqlParameter("@trxId", TrxId),
                                        new SqlParameter("includeCancelledLines", IncludeCancelledLines));
            log.LogVariableState("@trxId", TrxId);
            log.LogVariableState("includeCancelledLines", IncludeCancelledLines);
            // Stays null when the header has no CustomerId, and newTrx.customerDTO is then set to
            // null explicitly.
            Customer.CustomerDTO customerDTO = null;

            // The site default is read once per call, not once per line. Only the exact value "Y"
            // lets printed or kitchen-sent lines stay editable further down.
            bool cancelPrintedLine = Utilities.getFennetixDefaults("CANCEL_PRINTED_TRX_LINE").Equals("Y");

            // Maps each line's database id to the TransactionLine built for it. After the loop,
            // discount rows use this map to find their line without scanning TrxLines.
            Dictionary<int, Transaction.TransactionLine> dbLineIdTrxLine = new Dictionary<int, Transaction.TransactionLine>();

            // Each iteration builds one TransactionLine. Lines are appended to TrxLines only at
            // the end of an iteration, so parent lookups and card reuse inside the loop can only
            // see lines from earlier rows.
            for (int i = 0; i < dtHeader.Rows.Count; i++)
            {
                // Every row repeats the same header columns, so the header is read once from the
                // first row. The payment, profile and special-pricing lookups also run only here.
                if (i == 0)
                {
                    if (dtHeader.Rows[i]["CustomerId"] != DBNull.Value)
                    {
                        // Loads the customer through CustomerBL on the same SqlTransaction,
                        // passing both boolean options as true.
                        customerDTO = new CustomerBL(Utilities.ExecutionContext, Convert.ToInt32(dtHeader.Rows[i]["CustomerId"]), true, true, sqlTrx).CustomerDTO;
                    }
                    newTrx.customerDTO = customerDTO;

                    newTrx.Trx_No = dtHeader.Rows[i]["Trx_No"].ToString();
                    newTrx.TrxGuid = dtHeader.Rows[i]["TrxGuid"].ToString();
                    newTrx.transactionOTP = dtHeader.Rows[i]["TransactionOTP"].ToString();
                    // The one stored TrxDate feeds three properties: TransactionDate, TrxDate and
                    // EntitlementReferenceDate all get the same value.
                    newTrx.TransactionDate = Convert.ToDateTime(dtHeader.Rows[i]["TrxDate"]);
                    newTrx.TrxDate = newTrx.TransactionDate;
                    newTrx.EntitlementReferenceDate = newTrx.TransactionDate;

                    newTrx.Transaction_Amount = Convert.ToDouble(dtHeader.Rows[i]["TrxAmount"]);
                    // A missing tax amount becomes 0. TrxAmount and the payment-mode amounts
                    // beside it are converted without a DBNull check, so they must be present.
                    newTrx.Tax_Amount = dtHeader.Rows[i]["TaxAmount"] == DBNull.Value ? 0 : Convert.ToDouble(dtHeader.Rows[i]["TaxAmount"]);
                    // The net amount is rounded to the environment's precision, with halves
                    // rounded away from zero. For example, with a precision of 2, 10.125 becomes
                    // 10.13 rather than the banker's 10.12.
                    newTrx.Net_Transaction_Amount = Math.Round(Convert.ToDouble(dtHeader.Rows[i]["TrxNetAmount"]), FennetixEnv.RoundingPrecision, MidpointRounding.AwayFromZero);
                    newTrx.POSMachine = dtHeader.Rows[i]["pos_machine"].ToString();
                    // PaymentMode is assigned only when the column is not null. Otherwise it keeps
                    // whatever value the new Transaction was constructed with.
                    if (dtHeader.Rows[i]["payment_mode"] != DBNull.Value)
                        newTrx.PaymentMode = Convert.ToInt32(dtHeader.Rows[i]["payment_mode"]);
                    newTrx.CashAmount = Convert.ToDouble(dtHeader.Rows[i]["CashAmount"]);
                    newTrx.CreditCardAmount = Convert.ToDouble(dtHeader.Rows[i]["CreditCardAmount"]);
                    newTrx.GameCardAmount = Convert.ToDouble(dtHeader.Rows[i]["GameCardAmount"]);
                    newTrx.OtherModeAmount = Convert.ToDouble(dtHeader.Rows[i]["OtherPaymentModeAmount"]);
                    newTrx.PaymentReference = dtHeader.Rows[i]["PaymentReference"].ToString();
                    // The primary card is loaded as a Card with the current login id when the
                    // header references one; otherwise it is null. The same reference is copied to
                    // TransactionInfo further down.
                    newTrx.PrimaryCard = dtHeader.Rows[i]["PrimaryCardId"] == DBNull.Value ? null
                                        : new Card(Convert.ToInt32(dtHeader.Rows[i]["PrimaryCardId"]), pUtilities.FennetixEnv.LoginID, Utilities, sqlTrx);
                    // Parses the stored status text case-insensitively into TrxStatus. Enum.Parse
                    // throws if the text is not a member name, so an unknown status stops the
                    // load.
                    newTrx.Status = (Transaction.TrxStatus)Enum.Parse(typeof(Transaction.TrxStatus), dtHeader.Rows[i]["Status"].ToString(), true);
                    // Ids that are missing from the header are held as -1 rather than null. The
                    // same is true of OriginalTrxId, OrderTypeGroupId and POSTypeId, while
                    // ReprintCount defaults to 0.
                    newTrx.TrxProfileId = dtHeader.Rows[i]["TrxProfileId"] == DBNull.Value ? -1 : Convert.ToInt32(dtHeader.Rows[i]["TrxProfileId"]);
                    newTrx.Username = dtHeader.Rows[i]["Username"].ToString();
                    newTrx.Remarks = dtHeader.Rows[i]["Remarks"].ToString();
                    // sysDate is getdate() from the query, so DBReadTime records the database
                    // server's clock at the moment of the read, not the client's.
                    newTrx.DBReadTime = Convert.ToDateTime(dtHeader.Rows[i]["sysDate"]);
                    newTrx.TokenNumber = dtHeader.Rows[i]["TokenNumber"].ToString();
                    // site_id is kept as the raw column object and may be DBNull.
                    newTrx.site_id = dtHeader.Rows[i]["site_id"];
                    newTrx.ReprintCount = dtHeader.Rows[i]["ReprintCount"].Equals(DBNull.Value) ? 0 : Convert.ToInt32(dtHeader.Rows[i]["ReprintCount"]);
                    newTrx.OriginalTrxId = dtHeader.Rows[i]["OriginalTrxID"].Equals(DBNull.Value) ? -1 : Convert.ToInt32(dtHeader.Rows[i]["OriginalTrxID"]);
                    newTrx.OrderTypeGroupId = dtHeader.Rows[i]["OrderTypeGroupId"].Equals(DBNull.Value) ? -1 : Convert.ToInt32(dtHeader.Rows[i]["OrderTypeGroupId"]);
                    newTrx.externalSystemReference = dtHeader.Rows[i]["External_System_Reference"].ToString();
                    // The stored identifier is kept as read, and it is decrypted only when it is
                    // non-empty. The decrypted text is split on '|' into customerIdentifiersList.
                    // For example, a decrypted value "a|b" gives the list ["a", "b"]. When the
                    // column is empty, customerIdentifiersList is not assigned here.
                    newTrx.customerIdentifier = dtHeader.Rows[i]["CustomerIdentifier"].ToString();
                    if (!string.IsNullOrEmpty(newTrx.customerIdentifier))
                    {
                        string decryptedValue = Encryption.Decrypt(newTrx.customerIdentifier);
                        string[] customerIdentifierStringArray = decryptedValue.Split('|');
                        log.LogVariableState("customerIdentifierStringArray", customerIdentifierStringArray);
                        newTrx.customerIdentifiersList = new List<string>();
                        foreach (string item in customerIdentifierStringArray)
                        {
                            newTrx.customerIdentifiersList.Add(item);
                        }
                        log.LogVariableState("customerIdentifiersList", newTrx.customerIdentifiersList);
                    }
                    // A null original system reference becomes an empty string, where null
                    // external references already become empty strings through ToString.
                    newTrx.originalSystemReference = dtHeader.Rows[i]["Original_System_Reference"].Equals(DBNull.Value) ? string.Empty : dtHeader.Rows[i]["Original_System_Reference"].ToString();
                    newTrx.POSTypeId = dtHeader.Rows[i]["POSTypeId"] == DBNull.Value ? -1 : Convert.ToInt32(dtHeader.Rows[i]["POSTypeId"]);
                    newTrx.TransactionInfo.PrimaryCard = newTrx.PrimaryCard;
                    // isGroupMeal comes from the first line's product through ISNULL(..., 'N'). So
                    // the header flag reflects only that product, and it is true only for the
                    // exact value "Y".
                    newTrx.IsGroupMeal = dtHeader.Rows[i]["isGroupMeal"].ToString() == "Y";

                    // When the header has an OrderId, an OrderHeaderBL is loaded with a reference
                    // back to newTrx. Its order id, table number and waiter name are copied into
                    // TransactionInfo only if it yields a DTO.
                    if (dtHeader.Rows[i]["OrderId"] != DBNull.Value)
                    {
                        newTrx.Order = new OrderHeaderBL(Utilities.ExecutionContext, (int)dtHeader.Rows[i]["OrderId"], newTrx, false, sqlTrx);
                        if (newTrx.Order.OrderHeaderDTO != null)
                        {
                            newTrx.TransactionInfo.OrderId = newTrx.Order.OrderHeaderDTO.OrderId;
                            newTrx.TransactionInfo.TableNumber = newTrx.Order.OrderHeaderDTO.TableNumber;
                            newTrx.TransactionInfo.WaiterName = newTrx.Order.OrderHeaderDTO.WaiterName;
                        }
                    }
                    // The profile name is looked up only for a real profile id. A profile id of -1
                    // leaves TransactionInfo.TrxProfile unset.
                    if (newTrx.TrxProfileId != -1)
                        newTrx.TransactionInfo.TrxProfile = Utilities.executeScalar(@"select profileName from trxProfiles where trxProfileId = @profileId", sqlTrx,
                                                                  new SqlParameter("@profileId", newTrx.TrxProfileId)).ToString();

                    // Finds the loaded value of the first SPECIALPRICING task whose Attribute1
                    // equals this transaction id. The query has no ORDER BY, so when several tasks
                    // match, which one TOP 1 returns is not fixed.
                    object index_id = Utilities.executeScalar(@"select top 1 t.value_loaded 
                                                                    from tasks t, task_type ty 
                                                                    where t.task_type_id = ty.task_type_id 
                                                                    and t.Attribute1 = @trxId
                                                                    and ty.task_type = 'SPECIALPRICING'", sqlTrx,
                                                                  new SqlParameter("@trxId", TrxId));
                    log.LogVariableState("@trxId", TrxId);

                    // to get list of all transactionPaymentDTOs and set them to transactionDTO
                    Device.PaymentGateway.TransactionPaymentsListBL transactionPaymentsListBL = new Meldavel.Fennetix.Device.PaymentGateway.TransactionPaymentsListBL();
                    List<KeyValuePair<Device.PaymentGateway.TransactionPaymentsDTO.SearchByParameters, string>> transactionPaymentsSearchParameters = new List<KeyValuePair<Device.PaymentGateway.TransactionPaymentsDTO.SearchByParameters, string>>();
                    transactionPaymentsSearchParameters.Add(new KeyValuePair<Device.PaymentGateway.TransactionPaymentsDTO.SearchByParameters, string>(Device.PaymentGateway.TransactionPaymentsDTO.SearchByParameters.TRX_ID, newTrx.Trx_id.ToString()));
                    // Payment records are fetched by transaction id. TransactionPaymentsDTOList is
                    // replaced only when at least one record exists, so an empty result leaves the
                    // transaction's existing list as it was.
                    List<Device.PaymentGateway.TransactionPaymentsDTO> transactionPaymentsDTOList = transactionPaymentsListBL.GetTransactionPaymentsDTOList(transactionPaymentsSearchParameters, sqlTrx);
                    if (transactionPaymentsDTOList != null && transactionPaymentsDTOList.Count > 0)
                    {
                        newTrx.TransactionPaymentsDTOList = transactionPaymentsDTOList;
                    }

                    // Writes the special-pricing id into the shared environment object passed in
                    // as pUtilities, not onto the transaction. When no task is found, the previous
                    // value in that environment is left unchanged.
                    if (index_id != null)
                        pUtilities.FennetixEnv.specialPricingId = Convert.ToInt32(index_id);
                }
                // Each line starts as valid. CancelledLine is true whenever the row has a
                // CancelledTime, which can happen only when cancelled lines were requested.
                Transaction.TransactionLine newLine = new Transaction.TransactionLine();
                newLine.LineValid = true;
                newLine.CancelledLine = !(dtHeader.Rows[i]["CancelledTime"] == DBNull.Value);
                // ComboproductId is -1 when the line is not part of a combo.
                if (dtHeader.Rows[i]["comboProductId"] != DBNull.Value)
                {
                    newLine.ComboproductId = Convert.ToInt32(dtHeader.Rows[i]["comboProductId"]);
                }
                else
                    newLine.ComboproductId = -1;
                newLine.ProductID = Convert.ToInt32(dtHeader.Rows[i]["product_id"]);

                if (dtHeader.Rows[i]["CategoryId"] != DBNull.Value)
                    newLine.CategoryId = Convert.ToInt32(dtHeader.Rows[i]["CategoryId"]);

                // A non-blank stored line description wins over the catalogue product name, and it
                // is trimmed. Only in that case are the parent modifier product id, price, set id
                // and name copied from the TrxParentModifierDetails join, each one only when it is
                // not null.
                if(!String.IsNullOrEmpty(dtHeader.Rows[i]["productDescription"].ToString().Trim()))
                {
                    newLine.ProductName = dtHeader.Rows[i]["productDescription"].ToString().Trim(); //to show modifier name and price in combo product on edit
                    if (dtHeader.Rows[i]["ParentProductId"] != DBNull.Value)
                    {
                        newLine.ParentModifierProductId = Convert.ToInt32(dtHeader.Rows[i]["ParentProductId"]);
                    }
                    if (dtHeader.Rows[i]["ParentPrice"] != DBNull.Value)
                    {
                        newLine.ParentModifierPrice = Convert.ToDouble(dtHeader.Rows[i]["ParentPrice"]);
                    }
                    if (dtHeader.Rows[i]["ParentModifierId"] != DBNull.Value)
                    {
                        newLine.ParentModifierSetId = Convert.ToInt32(dtHeader.Rows[i]["ParentModifierId"]);
                    }
                    if(dtHeader.Rows[i]["ParentProductName"] != DBNull.Value)
                    {
                        newLine.ParentModifierName = dtHeader.Rows[i]["ParentProductName"].ToString().Trim();
                    }
                }    
                else
                    newLine.ProductName = dtHeader.Rows[i]["product_name"].ToString();

                newLine.ProductTypeCode = dtHeader.Rows[i]["product_type"].ToString();
                newLine.ProductType = dtHeader.Rows[i]["description"].ToString();
                newLine.InventoryProductCode = dtHeader.Rows[i]["inventoryProductCode"].ToString();
                // AllowPriceOverride is true only when the product's flag is exactly "Y". The
                // parent-line, modifier and pending-status rules below can still turn it off.
                newLine.AllowPriceOverride = ((dtHeader.Rows[i]["AllowPriceOverride"].ToString() == "Y" ? 1 : 0) != 0);
                newLine.TaxInclusivePrice = dtHeader.Rows[i]["TaxInclusivePrice"].ToString();
                newLine.OrderTypeId = dtHeader.Rows[i]["OrderTypeId"] != DBNull.Value ? Convert.ToInt32(dtHeader.Rows[i]["OrderTypeId"]) : -1;
                newLine.taxName = dtHeader.Rows[i]["tax_name"].ToString();
                // OriginalLineID is -1 when the line has no original line.
                newLine.OriginalLineID= dtHeader.Rows[i]["OriginalLineID"] != DBNull.Value ? Convert.ToInt32(dtHeader.Rows[i]["OriginalLineID"]) : -1; ;

                newLine.productHSNCode = dtHeader.Rows[i]["HsnSacCode"].ToString();

                // TrxLineProfileId comes from the query as the line's own profile with a fallback
                // to the header profile. It becomes -1 only when both are null.
                newLine.TrxProfileId = dtHeader.Rows[i]["TrxLineProfileId"] == DBNull.Value ? -1 : Convert.ToInt32(dtHeader.Rows[i]["TrxLineProfileId"]);
                newLine.guid = dtHeader.Rows[i]["trxLineGuid"].ToString();
                newLine.AllocatedProductPrice = dtHeader.Rows[i]["AllocatedProductPrice"] == DBNull.Value ? 0 : Convert.ToDouble(dtHeader.Rows[i]["AllocatedProductPrice"]);
                newLine.IsWaiverRequired = dtHeader.Rows[i]["IsWaiverSignRequired"] == DBNull.Value ? string.Empty : dtHeader.Rows[i]["IsWaiverSignRequired"].ToString();
                // ModifierSetId is stored as the raw column object, so it can be DBNull.
                // LastUpdateDate becomes DateTime.MinValue when it is null.
                newLine.ModifierSetId = dtHeader.Rows[i]["ModifierSetId"];
                newLine.lastUpdateDate = dtHeader.Rows[i]["LastUpdateDate"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(dtHeader.Rows[i]["LastUpdateDate"]);

                // WaiversRequired resolves as follows. If the product's WaiverRequired is not 'N'
                // (null counts as 'N'), its own value is used. Otherwise the result is 'Y' when
                // the product has a waiver set id above -1. Failing that, the result is 'Y' when
                // some active facility waiver, currently inside its effective range, belongs to an
                // active facility map that allows the product; otherwise it is 'N'. The query runs
                // once per line.
                qry = @"select p.*, CASE WHEN ISNULL(p.WaiverRequired,'N') = 'N' THEN
                                                CASE WHEN ISNULL(p.waiversetId,-1) > -1 THEN 
                                                     'Y'
                                                ELSE 
                                                  ISNULL((SELECT top 1 'Y' 
                                                             FROM FacilityWaiver fw, ProductsAllowedInFacility paf, FacilityMapDetails fmd
					                                            where paf.ProductsId =  p.Product_id
					                                              and paf.IsActive = 1
					                                              and paf.FacilityMapId = fmd.FacilityMapId
					                                              and fmd.IsActive = 1
					                                              and fw.FacilityId = fmd.FacilityId
					                                              and fw.IsActive = 1
					                                              and ISNULL(fw.EffectiveFrom, getdate()) <= getdate()
					                                              and ISNULL(fw.EffectiveTo, getdate()) >= getdate()),'N')
                                                END
                                               ELSE p.WaiverRequired END as WaiversRequired 
                                from products p where product_id = @productId ";
                
                // CardGuid comes from the cards join and becomes an empty string when the line has
                // no card.
                newLine.CardGuid = dtHeader.Rows[i]["CardGuid"] != DBNull.Value ? Convert.ToString(dtHeader.Rows[i]["CardGuid"]) : string.Empty;
                dtWaiver = Utilities.executeDataTable(qry, sqlTrx,
                                                                new SqlParameter("@productId", Convert.ToInt32(dtHeader.Rows[i]["product_id"])));

                // WaiverSetId is copied from the product row only when the product exists and has
                // a waiver set. Otherwise the line keeps its default value.
                if (dtWaiver.Rows.Count > 0)
                {
                    if (dtWaiver.Rows[0]["WaiverSetId"] != DBNull.Value)
                        newLine.WaiverSetId = Convert.ToInt32(dtWaiver.Rows[0]["WaiverSetId"]);
                }

                // Check-in and check-out lines can never be cancelled from a reloaded transaction.
                // AllowCancel is not touched here for other product types.
                switch (newLine.ProductTypeCode)
                {
                    case ("CHECK-IN"):
                    case ("CHECK-OUT"):
                        newLine.AllowCancel = false;
                        break;
                }
                // Card, recharge, deposit, attraction, time and voucher-value product types are
                // never editable. Every other type starts editable, and later rules about parents,
                // printing and pending status can still turn editing off.
                switch (newLine.ProductTypeCode)
                {
                    case ("CHECK-IN"):
                    case ("CHECK-OUT"):
                    case ("ATTRACTION"):
                    case ("NEW"):
                    case ("RECHARGE"):
                    case ("CARDSALE"):
                    case ("CARDDEPOSIT"):
                    case ("EXCESSVOUCHERVALUE"):
                    case ("GAMETIME"):
                    case ("VARIABLECARD"):
                        newLine.AllowEdit = false;
                        break;
                    default:
                        newLine.AllowEdit = true;
                        break;
                }
                // Add throws on a repeated key, so the query must return each line id only once
                // for the load to succeed.
                newLine.DBLineId = Convert.ToInt32(dtHeader.Rows[i]["lineId"]);
                dbLineIdTrxLine.Add(newLine.DBLineId, newLine);
                // The parent id is always stored on the line DTO. The ParentLine reference is set
                // here only if the parent row was already read in an earlier iteration. Any child
                // whose parent comes later in the sort order is linked in the pass after the loop.
                if (dtHeader.Rows[i]["ParentLineId"] != DBNull.Value)
                {
                    var lineId = Convert.ToInt32(dtHeader.Rows[i]["ParentLineId"]);
                    
                    newLine.TransactionLineDTO.ParentLineId = lineId;
                    foreach (Transaction.TransactionLine updateLine in newTrx.TrxLines)
                    {
                        if (updateLine.DBLineId == lineId)
                        {
                            newLine.ParentLine = updateLine;
                            // When the parent is found, UserPrice is cleared. Price override is
                            // turned off only if CanStopProductPriceOverRide returns true for this
                            // child.
                            if (CanStopProductPriceOverRide(newLine))
                            {
                                newLine.AllowPriceOverride = false;
                            }
                            newLine.UserPrice = false;
                            break;
                        }
                    }
                }
                
                // Lines created from a parent modifier never allow price override or a user price,
                // whether or not a parent line was found.
                if (dtHeader.Rows[i]["ParentModifierId"] != DBNull.Value)
                {
                    newLine.AllowPriceOverride = false;
                    newLine.UserPrice = false;
                }

                // Excess voucher value lines are marked invalid and cannot be cancelled. They are
                // still added to TrxLines, but they are skipped as parents in the second linking
                // pass and in waiver signature assignment.
                if (newLine.ProductTypeCode.Equals("EXCESSVOUCHERVALUE"))
                {
                    newLine.LineValid = false;
                    newLine.AllowCancel = false;
                }
                // For voucher lines, loads the coupons issued by this transaction line. The site
                // filter is the current site on a corporate setup and -1 otherwise.
                if (newLine.ProductTypeCode.Equals("VOUCHER"))
                {
                    DiscountCouponsListBL discountCouponsListBL = new DiscountCouponsListBL(Utilities.ExecutionContext);
                    List<KeyValuePair<DiscountCouponsDTO.SearchByParameters, string>> searchParameters = new List<KeyValuePair<DiscountCouponsDTO.SearchByParameters, string>>();
                    searchParameters.Add(new KeyValuePair<DiscountCouponsDTO.SearchByParameters, string>(DiscountCouponsDTO.SearchByParameters.TRX_ID, TrxId.ToString()));
                    searchParameters.Add(new KeyValuePair<DiscountCouponsDTO.SearchByParameters, string>(DiscountCouponsDTO.SearchByParameters.TRX_LINE_ID, newLine.DBLineId.ToString()));
                    searchParameters.Add(new KeyValuePair<DiscountCouponsDTO.SearchByParameters, string>(DiscountCouponsDTO.SearchByParameters.SITE_ID, (Utilities.FennetixEnv.IsCorporate ? Utilities.FennetixEnv.SiteId : -1).ToString()));
                    newLine.IssuedDiscountCouponsDTOList = discountCouponsListBL.GetDiscountCouponsDTOList(searchParameters, sqlTrx);
                }

                // Price and OriginalPrice both start from the stored price. A null quantity is
                // treated as 1.
                newLine.Price = newLine.OriginalPrice = Convert.ToDouble(dtHeader.Rows[i]["price"]);
                if (dtHeader.Rows[i]["quantity"] != DBNull.Value)
                    newLine.quantity = Convert.ToDecimal(dtHeader.Rows[i]["quantity"]);
                else
                    newLine.quantity = 1;
                newLine.LineAmount = Convert.ToDouble(dtHeader.Rows[i]["amount"]);
                // A card already loaded for an earlier line with the same card number is reused,
                // so a card shared by many lines is not reloaded for each one. A new Card is built
                // from card_id only when no earlier line matches. card_id is cast directly, so it
                // must be present whenever card_number is.
                if (dtHeader.Rows[i]["card_number"] != DBNull.Value)
                {
                    newLine.CardNumber = dtHeader.Rows[i]["card_number"].ToString();
                    bool cardExists = false;
                    foreach (Transaction.TransactionLine tmpLine in newTrx.TrxLines)
                    {
                        if (newLine.CardNumber.Equals(tmpLine.CardNumber))
                        {
                            newLine.card = tmpLine.card;
                            cardExists = true;
                        }
                    }

                    if (!cardExists)
                        newLine.card = new Card((Int32)dtHeader.Rows[i]["card_id"], "", Utilities, sqlTrx);
                }
                // Entitlement columns that are null (credits, loyalty points, bonus, courtesy,
                // time, tickets) become 0. The tax id becomes -1 and the tax percentage 0 when
                // missing.
                newLine.Credits = dtHeader.Rows[i]["credits"] == DBNull.Value ? 0 : Convert.ToDouble(dtHeader.Rows[i]["credits"]);
                newLine.LoyaltyPoints = dtHeader.Rows[i]["loyalty_points"] == DBNull.Value ? 0 : Convert.ToDouble(dtHeader.Rows[i]["loyalty_points"]);
                newLine.Bonus = dtHeader.Rows[i]["bonus"] == DBNull.Value ? 0 : Convert.ToDouble(dtHeader.Rows[i]["bonus"]);
                newLine.Courtesy = dtHeader.Rows[i]["courtesy"] == DBNull.Value ? 0 : Convert.ToDouble(dtHeader.Rows[i]["courtesy"]);
                newLine.Time = dtHeader.Rows[i]["time"] == DBNull.Value ? 0 : Convert.ToDouble(dtHeader.Rows[i]["time"]);
                newLine.Tickets = dtHeader.Rows[i]["tickets"] == DBNull.Value ? 0 : Convert.ToInt32(dtHeader.Rows[i]["tickets"]);

                newLine.tax_id = dtHeader.Rows[i]["tax_id"] == DBNull.Value ? -1 : Convert.ToInt32(dtHeader.Rows[i]["tax_id"]);
                newLine.tax_percentage = dtHeader.Rows[i]["tax_percentage"] == DBNull.Value ? 0 : Convert.ToDouble(dtHeader.Rows[i]["tax_percentage"]);

                newLine.Remarks = dtHeader.Rows[i]["lineRemarks"].ToString();
                newLine.ApprovedBy = dtHeader.Rows[i]["ApprovedBy"].ToString();
                // Membership and membership reward ids become -1 when absent.
                newLine.MembershipId = dtHeader.Rows[i]["MembershipId"] == DBNull.Value ? -1 : Convert.ToInt32(dtHeader.Rows[i]["MembershipId"]);
                newLine.MembershipRewardsId = dtHeader.Rows[i]["MembershipRewardsId"] == DBNull.Value ? -1 : Convert.ToInt32(dtHeader.Rows[i]["MembershipRewardsId"]);

                // The query applies ISNULL(..., -1) to this column, so it is never DBNull here. A
                // tag DTO is loaded only when a tag row exists for the line.
                if (Convert.ToInt32((dtHeader.Rows[i]["NotificationTagIssuedId"])) > -1)
                {
                    newLine.NotificationTagIssuedDTO = new NotificationTagIssuedBL(Utilities.ExecutionContext, Convert.ToInt32((dtHeader.Rows[i]["NotificationTagIssuedId"])),sqlTrx).GetNotificationTagIssuedDTO;
                }

                // The cancelled time is carried as a nullable DateTime, and it is empty for active
                // lines.
                newLine.TransactionLineDTO.CancelledTime = dtHeader.Rows[i]["CancelledTime"] != DBNull.Value ? Convert.ToDateTime(dtHeader.Rows[i]["CancelledTime"]) : new DateTime?();
                log.LogVariableState("@trxId", TrxId);
                log.LogVariableState("@lineId", newLine.DBLineId);
                // For an attraction line, the first matching booking drives the display text: the
                // play name, a colon, then the schedule start formatted as "d-MMM-yyyy h:mm tt".
                // If seats exist, a colon and a comma-separated list are appended, with the
                // trailing comma trimmed. For example, seats A1 and A2 give ":A1,A2". The booking
                // is also wrapped in an AttractionBooking, and that object gets the line's card
                // when the line has one.
                if (newLine.ProductTypeCode.Equals("ATTRACTION"))
                {
                    AttractionBookingList attractionBookingList = new AttractionBookingList(Utilities.ExecutionContext);
                    List<KeyValuePair<AttractionBookingDTO.SearchByParameters, string>> attractionBookingSearchParameters = new List<KeyValuePair<AttractionBookingDTO.SearchByParameters, string>>();
                    attractionBookingSearchParameters.Add(new KeyValuePair<AttractionBookingDTO.SearchByParameters, string>(AttractionBookingDTO.SearchByParameters.TRX_ID, TrxId.ToString()));
                    attractionBookingSearchParameters.Add(new KeyValuePair<AttractionBookingDTO.SearchByParameters, string>(AttractionBookingDTO.SearchByParameters.LINE_ID, newLine.DBLineId.ToString()));
                    attractionBookingSearchParameters.Add(new KeyValuePair<AttractionBookingDTO.SearchByParameters, string>(AttractionBookingDTO.SearchByParameters.IS_EXPIRY_DATE_EXPIRED, "Y"));
                    List<AttractionBookingDTO> attractionBookingDTOList = attractionBookingList.GetAttractionBookingDTOList(attractionBookingSearchParameters, true, sqlTrx);
                    if (attractionBookingDTOList != null && attractionBookingDTOList.Count > 0)
                    {
                        newLine.AttractionDetails = attractionBookingDTOList[0].AttractionPlayName + ":" + attractionBookingDTOList[0].ScheduleFromDate.ToString("d-MMM-yyyy h:mm tt");
                        log.LogVariableState("@bookingId", attractionBookingDTOList[0].BookingId);
                        string attractionBookingSeatNameList = "";
                        if (attractionBookingDTOList[0].AttractionBookingSeatsDTOList != null && attractionBookingDTOList[0].AttractionBookingSeatsDTOList.Count > 0)
                        {
                            foreach (AttractionBookingSeatsDTO attractionBookingSeatsDTO in attractionBookingDTOList[0].AttractionBookingSeatsDTOList)
                            {
                                attractionBookingSeatNameList = attractionBookingSeatNameList + attractionBookingSeatsDTO.SeatName + ",";
                            }
                        }
                        if (!string.IsNullOrEmpty(attractionBookingSeatNameList))
                            newLine.AttractionDetails = newLine.AttractionDetails + ":" + attractionBookingSeatNameList.TrimEnd(',');
                        newLine.LineAtb = new AttractionBooking(Utilities.ExecutionContext, attractionBookingDTOList[0]);
                        if (newLine.card != null && newLine.LineAtb != null)
                        {
                            newLine.LineAtb.cardList = new List<Card> { newLine.card };
                            newLine.LineAtb.cardNumberList = new List<String> { newLine.card.CardNumber };
                        }
                    }
                }
                else if (newLine.ProductTypeCode.Equals("RENTAL"))
                {
                    // For a rental line, all reservation schedules for this line and the current
                    // site are kept. They are sorted so that uncancelled schedules (false sorts
                    // before true) come first, and within each group the newest schedule id comes
                    // first.
                    TransactionReservationScheduleListBL transactionReservationScheduleListBL = new TransactionReservationScheduleListBL(Utilities.ExecutionContext);
                    List<KeyValuePair<TransactionReservationScheduleDTO.SearchByParameters, string>> transactionReservationScheduleSearchParameters = new List<KeyValuePair<TransactionReservationScheduleDTO.SearchByParameters, string>>();
                    transactionReservationScheduleSearchParameters.Add(new KeyValuePair<TransactionReservationScheduleDTO.SearchByParameters, string>(TransactionReservationScheduleDTO.SearchByParameters.TRX_ID, TrxId.ToString()));
                    transactionReservationScheduleSearchParameters.Add(new KeyValuePair<TransactionReservationScheduleDTO.SearchByParameters, string>(TransactionReservationScheduleDTO.SearchByParameters.LINE_ID, newLine.DBLineId.ToString()));
                    transactionReservationScheduleSearchParameters.Add(new KeyValuePair<TransactionReservationScheduleDTO.SearchByParameters, string>(TransactionReservationScheduleDTO.SearchByParameters.SITE_ID, Utilities.ExecutionContext.GetSiteId().ToString()));
                    var transactionReservationScheduleDTOList = transactionReservationScheduleListBL.GetTransactionReservationScheduleDTOList(transactionReservationScheduleSearchParameters, sqlTrx);
                    if (transactionReservationScheduleDTOList != null && transactionReservationScheduleDTOList.Any())
                    {
                        transactionReservationScheduleDTOList = transactionReservationScheduleDTOList.OrderBy(trs => trs.Cancelled).ThenByDescending(trs => trs.TrxReservationScheduleId).ToList();
                        newLine.TransactionReservationScheduleDTOList = transactionReservationScheduleDTOList;
                    }
                }
                else if (newLine.ProductTypeCode.Equals("CHECK-IN"))
                {
                    // When the joined check-in row is missing, a direct query on CheckInDetails
                    // finds the check-in time. That value is appended to the product name as-is,
                    // with no separator, and the name is left unchanged when no row is found.
                    if (dtHeader.Rows[i]["CheckInId"] == DBNull.Value)
                    {
                        object checkInObj = Utilities.executeScalar(@"select top 1 CheckInTime from CheckInDetails where CheckInTrxId = @trxId and CheckInTrxLineId = @LineId", sqlTrx,
                                                                                        new SqlParameter("@trxId", TrxId), new SqlParameter("@LineId", newLine.DBLineId));
                        if (checkInObj != null)
                        {
                            newLine.ProductName = newLine.ProductName + checkInObj;
                        }
                        log.LogVariableState("@trxId", TrxId);
                        log.LogVariableState("@LineId", newLine.DBLineId);
                    }
                    else
                    {
                        if (dtHeader.Rows[i]["CheckInDetailId"] != DBNull.Value)
                        {
                            // Loads the check-in detail and its parent check-in. A standalone line
                            // always gets the check-in DTO. A child of a COMBO gets it only if no
                            // line read so far already holds one, so a combo's several check-in
                            // children carry a single check-in. The name gets " - h:mm tt"
                            // appended when the detail has a check-in time.
                            newLine.LineCheckInDetailDTO = new CheckInDetailBL(Utilities.ExecutionContext, Convert.ToInt32(dtHeader.Rows[i]["CheckInDetailId"]), false, false, sqlTrx).CheckInDetailDTO;
                            if (newLine.LineCheckInDetailDTO != null)
                            {
                                CheckInDTO checkInDTO = new CheckInBL(Utilities.ExecutionContext, newLine.LineCheckInDetailDTO.CheckInId, false, false, sqlTrx).CheckInDTO;
                                if (checkInDTO != null && newLine.ParentLine == null)
                                    newLine.LineCheckInDTO = checkInDTO;
                                if (checkInDTO != null && newLine.ParentLine != null && newLine.ParentLine.ProductTypeCode == "COMBO")
                                    if (!newTrx.TrxLines.Exists(x => x.LineCheckInDTO != null))
                                    {
                                        newLine.LineCheckInDTO = checkInDTO;
                                    }

                                if (checkInDTO != null && newLine.LineCheckInDetailDTO.CheckInTime != null)
                                    newLine.ProductName += Convert.ToDateTime(newLine.LineCheckInDetailDTO.CheckInTime).ToString(" - h:mm tt");
                            }
                        }
                    }
                }
                else if (newLine.ProductTypeCode.Equals("CHECK-OUT"))
                {
                    // When the joined check-out row is missing, the check-in and check-out times
                    // are fetched separately. Convert.ToDateTime turns a missing value into
                    // DateTime.MinValue, so a missing pair shows as 0 minutes. For example, a
                    // check-in at 1:45 PM and a check-out at 2:30 PM append " - 2:30 PM [45
                    // Mins]".
                    if (dtHeader.Rows[i]["CheckOutDetailId"] == DBNull.Value)
                    {
                        DateTime checkIn = Convert.ToDateTime(Utilities.executeScalar(@"select top 1 cd.CheckInTime from CheckIns ci, CheckInDetails cd
                                                                                        where ci.CheckInId = cd.CheckInId and cd.CheckOutTrxId = @trxId and cd.TrxLineId = @LineId", sqlTrx,
                                                                                new SqlParameter("@trxId", TrxId), new SqlParameter("@LineId", newLine.DBLineId)));
                        log.LogVariableState("@trxId", TrxId);
                        log.LogVariableState("@LineId", newLine.DBLineId);
                        DateTime checkOut = Convert.ToDateTime(Utilities.executeScalar(@"select top 1 CheckOutTime from CheckInDetails where CheckOutTrxId = @trxId and TrxLineId = @LineId", sqlTrx,
                                                                                       new SqlParameter("@trxId", TrxId), new SqlParameter("@LineId", newLine.DBLineId)));
                        log.LogVariableState("@trxId", TrxId);
                        log.LogVariableState("@LineId", newLine.DBLineId);
                        newLine.ProductName = newLine.ProductName + checkOut.ToString(" - h:mm tt [") + (checkOut - checkIn).TotalMinutes.ToString("N0") + " Mins]";
                    }
                    else
                    {
                        // This branch builds the same "[n Mins]" suffix from the loaded check-out
                        // detail. Unlike the branch above, the clock time shown here is the
                        // check-in time, not the check-out time. The check-in DTO is attached, and
                        // the name changed, only when the parent check-in loads.
                        newLine.LineCheckOutDetailDTO = new CheckInDetailBL(Utilities.ExecutionContext, Convert.ToInt32(dtHeader.Rows[i]["CheckOutDetailId"]), false, false, sqlTrx).CheckInDetailDTO;
                        if (newLine.LineCheckOutDetailDTO != null)
                        {
                            CheckInDTO checkInDTO = new CheckInBL(Utilities.ExecutionContext, newLine.LineCheckOutDetailDTO.CheckInId, false, false, sqlTrx).CheckInDTO;
                            if (checkInDTO != null)
                            {
                                newLine.LineCheckInDTO = checkInDTO;
                                newLine.ProductName = newLine.ProductName + Convert.ToDateTime(newLine.LineCheckOutDetailDTO.CheckInTime).ToString(" - h:mm tt [") + (Convert.ToDateTime(newLine.LineCheckOutDetailDTO.CheckOutTime) - Convert.ToDateTime(newLine.LineCheckOutDetailDTO.CheckInTime)).TotalMinutes.ToString("N0") + " Mins]";
                            }
                        }
                    }
                }
                else if (newLine.ProductTypeCode.Equals("LOCKER"))
                {
                    // Locker details are filled only when an allocation row was joined. A null
                    // locker name is shown as "Free Mode", and a missing identifier becomes a
                    // locker number of -1.
                    if (dtHeader.Rows[i]["LockerAllocationId"] != DBNull.Value)
                    {
                        Meldavel.Fennetix.Device.Lockers.LockerAllocation lockerAllocation = null;
                        newLine.LockerName = dtHeader.Rows[i]["LockerName"] == DBNull.Value ? "Free Mode" : dtHeader.Rows[i]["LockerName"].ToString();
                        newLine.LockerNumber = dtHeader.Rows[i]["Identifier"] == DBNull.Value ? -1 : Convert.ToInt32(dtHeader.Rows[i]["Identifier"]);

                        // A non-negative allocation id loads the stored allocation. Otherwise an
                        // empty LockerAllocationDTO is used, so lockerAllocationDTO is non-null
                        // after this block.
                        if (Convert.ToInt32(dtHeader.Rows[i]["LockerAllocationId"]) > -1 && newLine.lockerAllocationDTO == null)
                        {
                            lockerAllocation = new Meldavel.Fennetix.Device.Lockers.LockerAllocation(Convert.ToInt32(dtHeader.Rows[i]["LockerAllocationId"]), sqlTrx);
                            newLine.lockerAllocationDTO = lockerAllocation.GetLockerAllocationDTO;
                        }
                        else
                        {
                            newLine.lockerAllocationDTO = new Meldavel.Fennetix.Device.Lockers.LockerAllocationDTO();
                        }

                        // If the loaded allocation has no ValidToTime, the joined ValidToTime is
                        // used instead, or DateTime.MinValue when that is null too.
                        if (newLine.lockerAllocationDTO.ValidToTime.Equals(DateTime.MinValue))
                        {
                            newLine.lockerAllocationDTO.ValidToTime = dtHeader.Rows[i]["ValidToTime"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(dtHeader.Rows[i]["ValidToTime"]);
                        }
                    }
                }
                // Recomputes line tax from quantity, tax percentage and price rather than reading
                // a stored value. For example, a quantity of 2 at 10 percent tax on a price of 50
                // gives 2 × 10 × 50 / 100 = 10.
                newLine.tax_amount = (double)newLine.quantity * newLine.tax_percentage * newLine.Price / 100;
                if (dtHeader.Rows[i]["ReceiptPrinted"] != DBNull.Value)
                    newLine.ReceiptPrinted = Convert.ToBoolean(dtHeader.Rows[i]["ReceiptPrinted"]);

                if (dtHeader.Rows[i]["UserPrice"] != DBNull.Value)
                    newLine.UserPrice = Convert.ToBoolean(dtHeader.Rows[i]["UserPrice"]);

                // KOTPrintCount is kept as the raw column object. Any non-null count means a
                // kitchen ticket was already printed, so PrintKOT is cleared to stop a reprint.
                newLine.KOTPrintCount = dtHeader.Rows[i]["KOTPrintCount"];
                if (newLine.KOTPrintCount != DBNull.Value)
                    newLine.PrintKOT = false;

                if (dtHeader.Rows[i]["KDSSent"] != DBNull.Value)
                    newLine.KDSSent = Convert.ToBoolean(dtHeader.Rows[i]["KDSSent"]);

                if (dtHeader.Rows[i]["UsedInDiscounts"] != DBNull.Value)
                    newLine.UsedInDiscounts = true;

                // TrxLineModifierSetId is the first modifier set found for the product, so
                // HasModifier is set when the product has any modifier sets at all.
                if (dtHeader.Rows[i]["TrxLineModifierSetId"] != DBNull.Value)
                    newLine.HasModifier = true;

                // Once a line's receipt has been printed or the line has been sent to the kitchen
                // display, editing is locked unless the CANCEL_PRINTED_TRX_LINE default is "Y".
                if ((newLine.ReceiptPrinted || newLine.KDSSent) && !cancelPrintedLine)
                    newLine.AllowEdit = false;

                // The query applies ISNULL(..., 0) to LinkAsChildCard, so a missing setting reads
                // as false. LicenseType likewise becomes an empty string when missing.
                newLine.LinkAsChildCard = Convert.ToBoolean(Convert.ToInt32(dtHeader.Rows[i]["LinkAsChildCard"]));
                newLine.LicenseType = dtHeader.Rows[i]["LicenseType"].ToString();

                // A PENDING transaction's lines can't be cancelled, edited or price-overridden,
                // whatever the earlier rules set.
                if (newTrx.Status == Transaction.TrxStatus.PENDING)
                {
                    newLine.AllowCancel = false;
                    newLine.AllowEdit = false;
                    newLine.AllowPriceOverride = false;
                }
                // Verification details are copied only when a verification row was joined. That
                // join excludes inactive rows unless cancelled lines were requested.
                if (dtHeader.Rows[i]["VerificationId"] != DBNull.Value)
                {
                    newLine.userVerificationId =  dtHeader.Rows[i]["VerificationId"].ToString();
                    if (dtHeader.Rows[i]["VerificationName"] != DBNull.Value)
                        newLine.userVerificationName = dtHeader.Rows[i]["VerificationName"].ToString();
                    if (dtHeader.Rows[i]["VerificationRemarks"] != DBNull.Value)
                        newLine.userVerificationRemarks = dtHeader.Rows[i]["VerificationRemarks"].ToString();
                }

                if (newTrx.Status == Transaction.TrxStatus.PENDING)
                {
                    newLine.AllowCancel = false;
                    newLine.AllowEdit = false;
                    newLine.AllowPriceOverride = false;
                }

                // The consumption id is parsed into the field. int.TryParse writes 0 to the out
                // field when parsing fails.
                if (dtHeader.Rows[i]["CreditPlusConsumptionId"] != DBNull.Value)
                {
                    int.TryParse(Convert.ToString(dtHeader.Rows[i]["CreditPlusConsumptionId"]), out newLine.CreditPlusConsumptionId);
                }

                // The line joins TrxLines only after all its fields and details are set, so later
                // rows see it as a complete earlier line.
                newTrx.TrxLines.Add(newLine);
            }
           
            // A second linking pass for valid lines that recorded a parent id but found no earlier
            // parent in the loop, for example when the name ordering put the child first. The
            // parent must also be a valid line. When it is found, price override and user price
            // are turned off unconditionally, without the CanStopProductPriceOverRide check the
            // loop applies.
            if (newTrx.TrxLines != null && newTrx.TrxLines.Count > 1)
            {
                List<Transaction.TransactionLine> childTrxLineList = newTrx.TrxLines.Where(tl => tl.LineValid && tl.ParentLine == null && tl.TransactionLineDTO != null && tl.TransactionLineDTO.ParentLineId != -1).ToList();
                if (childTrxLineList != null && childTrxLineList.Count > 0)
                {
                    foreach (var childTrxLine in childTrxLineList)
                    {
                        Transaction.TransactionLine tempTrxLine = newTrx.TrxLines.Find(tl => tl.LineValid && tl.DBLineId == childTrxLine.TransactionLineDTO.ParentLineId);
                        if (tempTrxLine != null)
                        {
                            childTrxLine.ParentLine = tempTrxLine;
                            childTrxLine.AllowPriceOverride = false;
                            childTrxLine.UserPrice = false;
                        }
                    }
                }
            }

            //Get all TransactionDiscount List
            TransactionDiscountsListBL transactionDiscountsListBL = new TransactionDiscountsListBL(Utilities.ExecutionContext);
            // Loads every discount row for the transaction, restricted to the current site only on
            // a corporate setup.
            List<KeyValuePair<TransactionDiscountsDTO.SearchByParameters, string>> transactionDiscountsSearchParameters = new List<KeyValuePair<TransactionDiscountsDTO.SearchByParameters, string>>();
            transactionDiscountsSearchParameters.Add(new KeyValuePair<TransactionDiscountsDTO.SearchByParameters, string>(TransactionDiscountsDTO.SearchByParameters.TRANSACTION_ID, TrxId.ToString()));
            transactionDiscountsSearchParameters.Add(new KeyValuePair<TransactionDiscountsDTO.SearchByParameters, string>(TransactionDiscountsDTO.SearchByParameters.SITE_ID, (Utilities.FennetixEnv.IsCorporate ? Utilities.FennetixEnv.SiteId : -1).ToString()));
            List<TransactionDiscountsDTO> transactionDiscountsDTOList = transactionDiscountsListBL.GetTransactionDiscountsDTOList(transactionDiscountsSearchParameters, sqlTrx, true);
            // Each discount row is appended to the list of the line with the same database id, and
            // a line gets a list only when it has at least one discount. Rows whose line was not
            // loaded, such as cancelled lines left out of the query, are dropped.
            if (transactionDiscountsDTOList != null && transactionDiscountsDTOList.Count > 0)
            {
                foreach (TransactionDiscountsDTO transactionDiscountsDTO in transactionDiscountsDTOList)
                {
                    if (dbLineIdTrxLine.ContainsKey(transactionDiscountsDTO.LineId))
                    {
                        if (dbLineIdTrxLine[transactionDiscountsDTO.LineId].TransactionDiscountsDTOList == null)
                        {
                            dbLineIdTrxLine[transactionDiscountsDTO.LineId].TransactionDiscountsDTOList = new List<TransactionDiscountsDTO>();
                        }
                        dbLineIdTrxLine[transactionDiscountsDTO.LineId].TransactionDiscountsDTOList.Add(transactionDiscountsDTO);
                    }
                }
            }

            // Discounts are attached before these calls, so the paid total, the recomputed amounts
            // and the discount summary all see the discounts just loaded.
            newTrx.getTotalPaidAmount(sqlTrx); // consider only valid lines

            newTrx.updateAmounts(false, sqlTrx, true); // this takes into account only valid lines
            newTrx.UpdateDiscountsSummary();
            #region DiscountApplicationHistoryDTOList

            // Starts empty, so DiscountApplicationHistoryDTOList is set to an empty list rather
            // than null when there is no discount summary.
            List<DiscountApplicationHistoryDTO> historyDTOList = new List<DiscountApplicationHistoryDTO>();
            if (newTrx.DiscountsSummaryDTOList != null)
            {
                historyDTOList = new List<DiscountApplicationHistoryDTO>();
                // discountIdHistoryDTODictionary holds the non-coupon history entries per discount
                // id across all lines. couponNumberAndDiscountIdMultipleUseDictionary holds one
                // entry per coupon number across all lines.
                Dictionary<int, List<DiscountApplicationHistoryDTO>> discountIdHistoryDTODictionary = new Dictionary<int, List<DiscountApplicationHistoryDTO>>();
                Dictionary<string, DiscountApplicationHistoryDTO> couponNumberAndDiscountIdMultipleUseDictionary = new Dictionary<string, DiscountApplicationHistoryDTO>();
                // Lines with no discount list are skipped.
                foreach (Transaction.TransactionLine trxLine in newTrx.TrxLines)
                {
                    if (trxLine.TransactionDiscountsDTOList == null)
                    {
                        continue;
                    }
                    //Applied on Transaction
                    foreach (TransactionDiscountsDTO transactionDiscountsDTO in trxLine.TransactionDiscountsDTOList.Where(x => x.Applicability == Discounts.DiscountApplicability.TRANSACTION))
                    {


                        DiscountApplicationHistoryDTO discountApplicationHistoryDTO = new DiscountApplicationHistoryDTO();
                        discountApplicationHistoryDTO.DiscountId = transactionDiscountsDTO.DiscountId;
                        discountApplicationHistoryDTO.Remarks = transactionDiscountsDTO.Remarks;
                        discountApplicationHistoryDTO.ApprovedBy = transactionDiscountsDTO.ApprovedBy;
                        discountApplicationHistoryDTO.TransactionLineBL = trxLine;
                        DiscountContainerDTO discountContainerDTO = DiscountContainerList.GetDiscountContainerDTOOrDefault(Utilities.ExecutionContext, transactionDiscountsDTO.DiscountId);
                        if (discountContainerDTO == null)
                        {
                            continue;
                        }
                        if (discountContainerDTO.VariableDiscounts == "Y")
                        {
                            discountApplicationHistoryDTO.VariableDiscountAmount = transactionDiscountsDTO.DiscountAmount;
                        }
                        historyDTOList.Add(discountApplicationHistoryDTO);
                    }
                    //Applied on Trx Line
                    Dictionary<int, int> discountIdMultipleUseCountDictionary = new Dictionary<int, int>();
                    foreach (TransactionDiscountsDTO transactionDiscountsDTO in trxLine.TransactionDiscountsDTOList.Where(x => x.Applicability == Discounts.DiscountApplicability.LINE))
                    {
                        DiscountContainerDTO discountContainerDTO = DiscountContainerList.GetDiscountContainerDTOOrDefault(Utilities.ExecutionContext, transactionDiscountsDTO.DiscountId);
                        if (discountContainerDTO == null)
                        {
                            continue;
                        }
                        // A coupon-mandatory discount row without a used-coupon record is skipped.
                        // The first row for a coupon number creates one history entry. Later rows
                        // with the same coupon number, on any line, only add their amount to that
                        // entry, and only for variable discounts. For example, one coupon used for
                        // 5 and 3 on two lines gives a single entry of 8.
                        if (discountContainerDTO.CouponMandatory == "Y")
                        {
                            if (transactionDiscountsDTO.DiscountCouponsUsedDTO == null)
                            {
                                continue;
                            }
                            if (!couponNumberAndDiscountIdMultipleUseDictionary.ContainsKey(transactionDiscountsDTO.DiscountCouponsUsedDTO.CouponNumber))
                            {
                                DiscountApplicationHistoryDTO discountApplicationHistoryDTO = new DiscountApplicationHistoryDTO();
                                discountApplicationHistoryDTO.DiscountId = transactionDiscountsDTO.DiscountId;
                                discountApplicationHistoryDTO.Remarks = transactionDiscountsDTO.Remarks;
                                discountApplicationHistoryDTO.ApprovedBy = transactionDiscountsDTO.ApprovedBy;
                                discountApplicationHistoryDTO.CouponNumber = transactionDiscountsDTO.DiscountCouponsUsedDTO.CouponNumber;
                                if (discountContainerDTO.VariableDiscounts == "Y")
                                {
                                    discountApplicationHistoryDTO.VariableDiscountAmount = transactionDiscountsDTO.DiscountAmount;
                                }
                                couponNumberAndDiscountIdMultipleUseDictionary.Add(discountApplicationHistoryDTO.CouponNumber, discountApplicationHistoryDTO);
                                historyDTOList.Add(discountApplicationHistoryDTO);
                            }
                            else
                            {
                                if (discountContainerDTO.VariableDiscounts == "Y")
                                {
                                    couponNumberAndDiscountIdMultipleUseDictionary[transactionDiscountsDTO.DiscountCouponsUsedDTO.CouponNumber].VariableDiscountAmount = couponNumberAndDiscountIdMultipleUseDictionary[transactionDiscountsDTO.DiscountCouponsUsedDTO.CouponNumber].VariableDiscountAmount + transactionDiscountsDTO.DiscountAmount;
                                }
                            }                            
                        }
                        else
                        {
                            // The nth use of a discount on one line maps to the nth history entry
                            // for that discount. A new entry is created only when this line uses
                            // the discount more times than any earlier line did. For example,
                            // discount D used twice on line A and once on line B gives two
                            // entries. Line B's amount is added to the first of them when D is
                            // variable.
                            if (!discountIdMultipleUseCountDictionary.ContainsKey(transactionDiscountsDTO.DiscountId))
                            {
                                discountIdMultipleUseCountDictionary.Add(transactionDiscountsDTO.DiscountId, 0);
                            }
                            discountIdMultipleUseCountDictionary[transactionDiscountsDTO.DiscountId]++;
                            if (!discountIdHistoryDTODictionary.ContainsKey(transactionDiscountsDTO.DiscountId))
                            {
                                discountIdHistoryDTODictionary.Add(transactionDiscountsDTO.DiscountId, new List<DiscountApplicationHistoryDTO>());
                            }
                            if (discountIdHistoryDTODictionary[transactionDiscountsDTO.DiscountId].Count < discountIdMultipleUseCountDictionary[transactionDiscountsDTO.DiscountId])
                            {
                                DiscountApplicationHistoryDTO discountApplicationHistoryDTO = new DiscountApplicationHistoryDTO();
                                discountApplicationHistoryDTO.DiscountId = transactionDiscountsDTO.DiscountId;
                                discountApplicationHistoryDTO.Remarks = transactionDiscountsDTO.Remarks;
                                discountApplicationHistoryDTO.ApprovedBy = transactionDiscountsDTO.ApprovedBy;
                                if (discountContainerDTO.VariableDiscounts == "Y")
                                {
                                    discountApplicationHistoryDTO.VariableDiscountAmount = transactionDiscountsDTO.DiscountAmount;
                                }
                                discountIdHistoryDTODictionary[transactionDiscountsDTO.DiscountId].Add(discountApplicationHistoryDTO);
                                historyDTOList.Add(discountApplicationHistoryDTO);
                            }
                            else
                            {
                                if (discountContainerDTO.VariableDiscounts == "Y")
                                {
                                    discountIdHistoryDTODictionary[transactionDiscountsDTO.DiscountId][discountIdMultipleUseCountDictionary[transactionDiscountsDTO.DiscountId] - 1].VariableDiscountAmount += transactionDiscountsDTO.DiscountAmount;
                                }
                            }
                        }
                    }
                }
            }
            // The history is assigned even when empty.
            newTrx.DiscountApplicationHistoryDTOList = historyDTOList;
            #endregion
            // Waiver signatures are looked up by the transaction id as header id.
            List<KeyValuePair<Waiver.WaiverSignatureDTO.SearchByWaiverSignatureParameters, string>> waiverSignatureDTOSearchParams = new List<KeyValuePair<WaiverSignatureDTO.SearchByWaiverSignatureParameters, string>>();
            waiverSignatureDTOSearchParams.Add(new KeyValuePair<WaiverSignatureDTO.SearchByWaiverSignatureParameters, string>(WaiverSignatureDTO.SearchByWaiverSignatureParameters.HEADER_ID, newTrx.Trx_id.ToString()));
            WaiverSignatureListBL waiverSignatureListBL = new WaiverSignatureListBL(Utilities.ExecutionContext);
            List<WaiverSignatureDTO> waiverSignatureDTOList = waiverSignatureListBL.GetWaiverSignatureDTOList(waiverSignatureDTOSearchParams, sqlTrx);
            if (waiverSignatureDTOList != null && waiverSignatureDTOList.Count() > 0)
            {
                log.Debug("Getting details from customer signed waivers");
                // Every valid line gets a new signature list, which stays empty when no signature
                // matches its line id. Each matching signature DTO is updated in place with the
                // line's product id, name and waiver set id. Invalid lines keep their previous
                // list.
                foreach (Transaction.TransactionLine trxLine in newTrx.TrxLines)
                {
                    if (trxLine.LineValid)
                    {
                        trxLine.WaiverSignedDTOList = new List<WaiverSignatureDTO>();
                        foreach (WaiverSignatureDTO dto in waiverSignatureDTOList)
                         {
                            if (dto.LineId == trxLine.DBLineId)
                            {
                                dto.ProductId = trxLine.ProductID;
                                dto.ProductName = trxLine.ProductName;
                                dto.WaiverSetId = trxLine.WaiverSetId;
                                log.Debug("Assigned waiver set id " + dto.WaiverSetId + ":" + trxLine.WaiverSetId);
                                // A signature that references a customer-signed waiver takes its
                                // customer id from that waiver's SignedFor value. That waiver is
                                // loaded with a null SqlTransaction argument rather than sqlTrx.
                                if (dto.CustomerSignedWaiverId > -1)
                                {
                                    Meldavel.Fennetix.Customer.Waivers.CustomerSignedWaiverBL customerSignedWaiverBL = new Meldavel.Fennetix.Customer.Waivers.CustomerSignedWaiverBL(Utilities.ExecutionContext, dto.CustomerSignedWaiverId, null);
                                    dto.CustomerId = customerSignedWaiverBL.GetCustomerSignedWaiverDTO.SignedFor;
                                }
                                trxLine.WaiverSignedDTOList.Add(dto);
                            }
                        }
                    }
                }
            }
            else if (dtWaiver.Rows.Count > 0 && (dtWaiver.Rows[0]["WaiverSetId"] != DBNull.Value || dtWaiver.Rows[0]["WaiversRequired"].ToString() == "Y"))
            {
                // This branch runs only when no signatures exist and the product row from the last
                // line read has a waiver set or requires waivers. That row's WaiverSetId is passed
                // to CreateWaiverSetLineData for every line, valid or not.
                log.Debug("Getting details from product and waivers");
                foreach (Transaction.TransactionLine trxLine in newTrx.TrxLines)
                {                   
                    log.Debug(dtWaiver.Rows[0]["WaiverSetId"]);
                    newTrx.CreateWaiverSetLineData(trxLine, Convert.ToInt32(dtWaiver.Rows[0]["WaiverSetId"]), sqlTrx);
                }

            }
            else
            {
                log.Debug("Not getting waiver details");
            }
            // These loaders run after every line, link and discount is in place, each on the same
            // SqlTransaction.
            LoadAttendeeDetails(newTrx, sqlTrx);
            LoadSubscriptionDetails(newTrx, sqlTrx);
            LoadTrxPOSPrinterOverriderRules(newTrx, sqlTrx);
            LoadTrxOrderDispensingDTO(newTrx, sqlTrx);
            LoadKDSKOTChildDTOs(newTrx, sqlTrx);
            log.LogMethodExit(newTrx);
            return newTrx;
        }
    }
}
