/*
 * Links the transaction's lines to customer signed waivers and reports which customers those
 * waivers cover. Each line carries a WaiverSignedDTOList whose active entries name a waiver set
 * detail. A CustomerSignedWaiverId of -1 marks an entry still waiting for a signature, and a
 * higher value ties it to a signed waiver record. MapCustomerWaiversToLine and
 * MapCustomerSignedWaiver fill that id and RemoveMappedWaivers clears it, while the query methods
 * filter lines on it or resolve it to customers through the record's SignedFor field. Methods that
 * take lineId use it as an index into TrxLines, and waiver dates come from the attraction
 * schedule, then TrxDate, then TransactionDate, then server time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using Meldavel.Fennetix.logging;
using Meldavel.Fennetix.Languages;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Customer;
using Meldavel.Fennetix.Product;
using Meldavel.Fennetix.Waiver;
using Meldavel.Fennetix.Customer.Waivers;
using Meldavel.Fennetix.Customer.Accounts;
using Meldavel.Fennetix.Game;
using Meldavel.Fennetix.Site;
using Meldavel.Fennetix.Attraction;
using Meldavel.Fennetix.Halls;
using Meldavel.Fennetix.TableSetup;
using Meldavel.Fennetix.POS;

namespace Meldavel.Fennetix.Transaction
{
    public partial class Transaction
    {
        /// <summary>
        /// Gets all the mapped Customers in the Transaction
        /// </summary>
        public List<Meldavel.Fennetix.Customer.CustomerDTO> GetAttendeeCustomers()
        {
            log.LogMethodEntry();
            List<Meldavel.Fennetix.Customer.CustomerDTO> attendeeCustomerList = new List<Meldavel.Fennetix.Customer.CustomerDTO>();
            if (bookingAttendeeList != null && bookingAttendeeList.Any())
            {
                // Only active attendees with a CustomerId above -1 count, and duplicates are
                // dropped before the lookup, so a customer who attends twice is fetched once. With
                // no attendee list or no qualifying attendee, the empty default is returned and
                // CustomerListBL is never created.
                List<int> customerIdList = bookingAttendeeList.Where(attendee => attendee.IsActive && attendee.CustomerId > -1)
                                                             .Select(attendee => attendee.CustomerId).Distinct().ToList();
                if (customerIdList != null && customerIdList.Any())
                {
                    CustomerListBL customerListBL = new CustomerListBL(Utilities.ExecutionContext);
                    // All ids go to a single GetCustomerDTOList call, and its result replaces the
                    // empty default, so the returned contents and order follow that call rather
                    // than bookingAttendeeList.
                    attendeeCustomerList = customerListBL.GetCustomerDTOList(customerIdList, true);
                }
            }
            log.LogMethodExit(attendeeCustomerList);
            return attendeeCustomerList;
        }

        /// <summary>
        /// Gets all the mapped Customer Ids in the Transaction
        /// </summary>
        public List<int> GetAttendeeCustomerIds()
        {
            log.LogMethodEntry();
            List<int> customerIdList = new List<int>();
            if (bookingAttendeeList != null && bookingAttendeeList.Any())
            {
                // Uses the same filter as GetAttendeeCustomers but stops at the ids, so no
                // customer data is loaded; e.g. attendees with ids 7, 7 and -1 plus an inactive 9
                // give [7].
                customerIdList = bookingAttendeeList.Where(attendee => attendee.IsActive && attendee.CustomerId > -1)
                                                    .Select(attendee => attendee.CustomerId).Distinct().ToList();
            }
            log.LogMethodExit(customerIdList);
            return customerIdList;
        }

        /// <summary>
        /// Gets all the lines which has waivers attached
        /// </summary>
        /// <returns>List of Transaction lines</returns>
        public List<TransactionLine> GetWaiverTransactionLines()
        {
            log.LogMethodEntry();
            List<TransactionLine> transactionLineList = new List<TransactionLine>();
            if (TrxLines != null)
            {
                // A line qualifies when it is valid and at least one of its waiver entries is
                // active, so a line whose entries are all inactive is left out even though its
                // list is non-empty. A null TrxLines gives an empty list.
                transactionLineList = TrxLines.Where(tl => tl.LineValid && tl.WaiverSignedDTOList != null && tl.WaiverSignedDTOList.Any() &&
                                                            tl.WaiverSignedDTOList.Exists(ws => ws.IsActive)).ToList();
                if (transactionLineList == null)
                {
                    transactionLineList = new List<TransactionLine>();
                }
            }
            log.LogMethodExit(transactionLineList);
            return transactionLineList;
        }

        /// <summary>
        /// Gets transaction lines for which waiver needs to be signed
        /// </summary>
        /// <returns>List of Transaction Lines</returns>
        public List<TransactionLine> GetTransactionLinesPendingWaiverSign()
        {
            log.LogMethodEntry();
            List<TransactionLine> transactionLineList = new List<TransactionLine>();
            if (TrxLines != null)
            {
                // Works on a copy of GetWaiverTransactionLines' result, so narrowing it never
                // affects the list that method built.
                transactionLineList = new List<TransactionLine>(GetWaiverTransactionLines());
                if (transactionLineList != null && transactionLineList.Any())
                {
                    // Keeps lines where some active entry still has CustomerSignedWaiverId -1; a
                    // line with one mapped and one unmapped active entry still counts as pending.
                    transactionLineList = transactionLineList.Where(tl => tl.LineValid && tl.WaiverSignedDTOList != null &&
                                                                          tl.WaiverSignedDTOList.Exists(ws => ws.IsActive && 
                                                                                                              ws.CustomerSignedWaiverId == -1)).ToList();
                    if (transactionLineList == null)
                    {
                        transactionLineList = new List<TransactionLine>();
                    }
                }
            }
            log.LogMethodExit(transactionLineList);
            return transactionLineList;
        }

        /// <summary>
        /// Gets the Mapped Customer for the Waiver by Line Id
        /// </summary>
        /// <param name="lineId"> LineId for which Customer needs to be returned</param>
        /// <returns>Mapped Customer</returns>
        public Meldavel.Fennetix.Customer.CustomerDTO GetMappedCustomerForWaiver(int lineId)
        {
            log.LogMethodEntry(lineId);
            Meldavel.Fennetix.Customer.CustomerDTO customerDTO = null;
            // lineId is a position in TrxLines, not a stored line id; an index outside the list,
            // or a line without waiver entries, yields null.
            if (TrxLines != null && lineId >= 0 && lineId < TrxLines.Count)
            {
                int signedWaiverId = -1;
                if (TrxLines[lineId].WaiverSignedDTOList != null && TrxLines[lineId].WaiverSignedDTOList.Any())
                {
                    // Only the first active entry that already carries a signed waiver id is used;
                    // e.g. entries with ids -1, 42 and 57 resolve to 42, so the customer behind 57
                    // is not returned here.
                    signedWaiverId = (TrxLines[lineId].WaiverSignedDTOList.Find(ws => ws.IsActive && ws.CustomerSignedWaiverId > -1) == null) ? -1 : TrxLines[lineId].WaiverSignedDTOList.Find(ws => ws.IsActive && ws.CustomerSignedWaiverId > -1).CustomerSignedWaiverId;
                    if (signedWaiverId > -1)
                    {
                        // The signed waiver record is loaded by id, and its SignedFor value is the
                        // customer id that is then loaded through CustomerBL.
                        CustomerSignedWaiverBL customeSignedWaiverBL = new CustomerSignedWaiverBL(Utilities.ExecutionContext, signedWaiverId);
                        if (customeSignedWaiverBL.GetCustomerSignedWaiverDTO != null)
                        {
                            CustomerBL customerbl = new CustomerBL(Utilities.ExecutionContext, customeSignedWaiverBL.GetCustomerSignedWaiverDTO.SignedFor);
                            // A missing customer DTO or an Id of -1 leaves the result null instead
                            // of returning that object.
                            if (customerbl.CustomerDTO != null && customerbl.CustomerDTO.Id > -1)
                            {
                                customerDTO = customerbl.CustomerDTO;
                            }
                        }
                        else
                        {
                            // An id on the line that no longer resolves to a signed waiver record
                            // raises a ValidationException with message 2317 instead of returning
                            // null, so callers must be ready to catch it.
                            throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, 2317, MessageContainerList.GetMessage(Utilities.ExecutionContext, "Customer Signed Waiver")));
                        }
                    }
                }
            }
            log.LogMethodExit(customerDTO);
            return customerDTO;
        }

        /// <summary>
        /// Gets the Customer DTO list for which Waiver is mapped
        /// </summary>
        /// <returns>Customer DTO List</returns>
        public List<Meldavel.Fennetix.Customer.CustomerDTO> GetMappedCustomerDTOListForWaiver()
        {
            log.LogMethodEntry();
            List<Meldavel.Fennetix.Customer.CustomerDTO> customerDTOList = new List<Meldavel.Fennetix.Customer.CustomerDTO>();
            List<int> signedWaiverId = new List<int>();
            if (TrxLines != null)
            {
                // Each valid line contributes at most one id: the id of its first active entry
                // that is already mapped.
                for (int i = 0; i < TrxLines.Count; i++)
                {
                    if (TrxLines[i].LineValid && TrxLines[i].WaiverSignedDTOList != null && TrxLines[i].WaiverSignedDTOList.Any())
                    {
                        int swId = (TrxLines[i].WaiverSignedDTOList.Find(ws => ws.IsActive && ws.CustomerSignedWaiverId > -1) == null) ? -1 : TrxLines[i].WaiverSignedDTOList.Find(ws => ws.IsActive && ws.CustomerSignedWaiverId > -1).CustomerSignedWaiverId;
                        if (swId > -1)
                        {
                            signedWaiverId.Add(swId);
                        }
                    }
                }
                if (signedWaiverId != null && signedWaiverId.Any())
                {
                    // Ids are deduplicated and joined with commas for the
                    // CUSTOMER_SIGNED_WAIVER_ID_LIST search; e.g. 5, 9, 5 becomes "5,9," and the
                    // Substring strips the trailing comma to give "5,9". The list is known to be
                    // non-empty here, so there is always a comma to trim.
                    signedWaiverId = signedWaiverId.Distinct().ToList();
                    string customerSignedWaiverIdList = string.Empty;
                    for (int i = 0; i < signedWaiverId.Count; i++)
                    {
                        customerSignedWaiverIdList += signedWaiverId[i] + ",";
                    }
                    customerSignedWaiverIdList = customerSignedWaiverIdList.Substring(0, customerSignedWaiverIdList.Length - 1);
                    CustomerSignedWaiverListBL customerSignedWaiverListBL = new CustomerSignedWaiverListBL(Utilities.ExecutionContext);
                    List<KeyValuePair<CustomerSignedWaiverDTO.SearchByCSWParameters, string>> searchParameters = new List<KeyValuePair<CustomerSignedWaiverDTO.SearchByCSWParameters, string>>();
                    searchParameters.Add(new KeyValuePair<CustomerSignedWaiverDTO.SearchByCSWParameters, string>(CustomerSignedWaiverDTO.SearchByCSWParameters.CUSTOMER_SIGNED_WAIVER_ID_LIST, customerSignedWaiverIdList));
                    // One search fetches every referenced signed waiver record at once, unlike
                    // GetMappedCustomerForWaiver, which loads a single record by id.
                    List <CustomerSignedWaiverDTO> customerSignedWaiverDTOList = customerSignedWaiverListBL.GetAllCustomerSignedWaiverList(searchParameters);
                    if (customerSignedWaiverDTOList != null && customerSignedWaiverDTOList.Any())
                    {
                        List<int> customerIdList = new List<int>();
                        for (int i = 0; i < customerSignedWaiverDTOList.Count; i++)
                        {
                            // Several waivers can be signed for the same customer, so SignedFor
                            // values are deduplicated before the single GetCustomerDTOList call.
                            customerIdList.Add(customerSignedWaiverDTOList[i].SignedFor);
                        }
                        if (customerIdList != null)
                        {
                            customerIdList = customerIdList.Distinct().ToList();
                        }
                        CustomerListBL customerListBL = new CustomerListBL(Utilities.ExecutionContext);
                        customerDTOList = customerListBL.GetCustomerDTOList(customerIdList, true);
                    }
                }
            }
            log.LogMethodExit(customerDTOList);
            return customerDTOList;
        }

        /// <summary>
        /// Gets the mapped Customer Id list for which waiver is mapped on transaction
        /// </summary>
        /// <returns>List of Customer Ids</returns>
        public List<int> GetMappedCustomerIdListForWaiver()
        {
            // Runs the same collection and search as GetMappedCustomerDTOListForWaiver but returns
            // only the distinct SignedFor ids and skips the customer lookup. The list is empty
            // when nothing on the transaction is mapped.
            log.LogMethodEntry();
            List<int> customerIdList = new List<int>();
            List<int> signedWaiverId = new List<int>();
            if (TrxLines != null)
            {
                for (int i = 0; i < TrxLines.Count; i++)
                {
                    if (TrxLines[i].LineValid && TrxLines[i].WaiverSignedDTOList != null && TrxLines[i].WaiverSignedDTOList.Any())
                    {
                        int swId = (TrxLines[i].WaiverSignedDTOList.Find(ws => ws.IsActive && ws.CustomerSignedWaiverId > -1) == null) ? -1 : TrxLines[i].WaiverSignedDTOList.Find(ws => ws.IsActive && ws.CustomerSignedWaiverId > -1).CustomerSignedWaiverId;
                        if (swId > -1)
                        {
                            signedWaiverId.Add(swId);
                        }
                    }
                }
                if (signedWaiverId != null && signedWaiverId.Any())
                {
                    signedWaiverId = signedWaiverId.Distinct().ToList();
                    string customerSignedWaiverIdList = string.Empty;
                    for (int i = 0; i < signedWaiverId.Count; i++)
                    {
                        customerSignedWaiverIdList += signedWaiverId[i] + ",";
                    }
                    customerSignedWaiverIdList = customerSignedWaiverIdList.Substring(0, customerSignedWaiverIdList.Length - 1);
                    CustomerSignedWaiverListBL customerSignedWaiverListBL = new CustomerSignedWaiverListBL(Utilities.ExecutionContext);
                    List<KeyValuePair<CustomerSignedWaiverDTO.SearchByCSWParameters, string>> searchParameters = new List<KeyValuePair<CustomerSignedWaiverDTO.SearchByCSWParameters, string>>();
                    searchParameters.Add(new KeyValuePair<CustomerSignedWaiverDTO.SearchByCSWParameters, string>(CustomerSignedWaiverDTO.SearchByCSWParameters.CUSTOMER_SIGNED_WAIVER_ID_LIST, customerSignedWaiverIdList));
                    List<CustomerSignedWaiverDTO> customerSignedWaiverDTOList = customerSignedWaiverListBL.GetAllCustomerSignedWaiverList(searchParameters);
                    if (customerSignedWaiverDTOList != null && customerSignedWaiverDTOList.Any())
                    {
                        for (int i = 0; i < customerSignedWaiverDTOList.Count; i++)
                        {
                            customerIdList.Add(customerSignedWaiverDTOList[i].SignedFor);
                        }
                        if (customerIdList != null)
                        {
                            customerIdList = customerIdList.Distinct().ToList();
                        }
                    }
                }
            }
            log.LogMethodExit(customerIdList);
            return customerIdList;
        }

        /// <summary>
        /// Unmaps every active waiver entry on the line at index lineId. Each entry's signed waiver
        /// id is reset to -1 and its file name and signed mode are cleared, which puts the line
        /// back into GetTransactionLinesPendingWaiverSign's result. Inactive entries are left
        /// untouched. Only TrxLines itself is checked for null, so lineId has to be a valid index.
        /// </summary>
        public void RemoveMappedWaivers(int lineId)
        {
            log.LogMethodEntry();
            if (TrxLines != null)
            {
                if (TrxLines[lineId].WaiverSignedDTOList != null && TrxLines[lineId].WaiverSignedDTOList.Any())
                {
                    for (int j = 0; j < TrxLines[lineId].WaiverSignedDTOList.Count; j++)
                    {
                        if (TrxLines[lineId].WaiverSignedDTOList[j].IsActive)
                        {
                            TrxLines[lineId].WaiverSignedDTOList[j].CustomerSignedWaiverId = -1;
                            TrxLines[lineId].WaiverSignedDTOList[j].CustomerSignedWaiverFileName = string.Empty;
                            TrxLines[lineId].WaiverSignedDTOList[j].SignedMode = string.Empty;
                        }
                    }
                }
            }

            log.LogMethodExit();
        }

        /// <summary>
        /// Gets the Waiver Set DTO List for all the transaction lines
        /// </summary>
        /// <returns>List of Waiver Set DTOList</returns>
        public List<WaiverSetDTO> GetWaiverSetDTOList()
        {
            log.LogMethodEntry();
            List<WaiverSetDTO> waiverSetDTOListCopy = new List<WaiverSetDTO>();
            if (TrxLines != null)
            {
                // Lines are picked without looking at entry activity, but only active entries'
                // WaiverSetDetailIds are taken, so a line whose entries are all inactive adds
                // nothing.
                List<TransactionLine> transactionLineList = TrxLines.Where(tl => tl.LineValid && tl.WaiverSignedDTOList != null && tl.WaiverSignedDTOList.Any()).ToList();
                if (transactionLineList != null && transactionLineList.Any())
                {
                    List<int> waiversIdList = new List<int>();
                    for (int i = 0; i < transactionLineList.Count; i++)
                    {
                        List<int> waiverSetDetailIdList = transactionLineList[i].WaiverSignedDTOList.Where(ws => ws.IsActive)
                            .Select(ws => ws.WaiverSetDetailId).ToList();
                        if (waiverSetDetailIdList != null && waiverSetDetailIdList.Any())
                        {
                            waiversIdList.AddRange(waiverSetDetailIdList);
                        }
                    }
                    // Detail ids are deduplicated across lines, so each id is compared against the
                    // waiver sets only once.
                    waiversIdList = waiversIdList.Distinct().ToList();
                    if (waiversIdList != null && waiversIdList.Any())
                    {
                        WaiverSetContainer waiverSetContainer = null;
                        try
                        {
                            // Any failure to obtain the WaiverSetContainer instance is logged and
                            // rethrown as a ValidationException with message 2435, so callers deal
                            // with a single exception type.
                            waiverSetContainer = WaiverSetContainer.GetInstance;
                        }
                        catch (Exception ex)
                        {
                            log.Error(ex);
                            throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, 2435));
                        }
                        // Waiver sets are read for the site id of the current execution context.
                        List<WaiverSetDTO> waiverSetDTOList = waiverSetContainer.GetWaiverSetDTOList(Utilities.ExecutionContext.GetSiteId());
                        if (waiverSetDTOList != null && waiverSetDTOList.Any())
                        {
                            for (int i = 0; i < waiverSetDTOList.Count; i++)
                            {
                                if (waiverSetDTOList[i].WaiverSetDetailDTOList != null && waiverSetDTOList[i].WaiverSetDetailDTOList.Any())
                                {
                                    for (int j = 0; j < waiversIdList.Count; j++)
                                    {
                                        // A set is included when any of its active details matches
                                        // any collected id, and the break stops the scan after the
                                        // first hit; e.g. sets A with details 1 and 2 and B with
                                        // detail 3, checked against ids [2], give [A]. The
                                        // Contains check keeps a set from being added twice, and
                                        // the result follows the container's order, not the order
                                        // of the lines.
                                        if (waiverSetDTOList[i].WaiverSetDetailDTOList.Exists(ws => ws.IsActive &&
                                                                                                    ws.WaiverSetDetailId == waiversIdList[j]))
                                        {
                                            if (!waiverSetDTOListCopy.Contains(waiverSetDTOList[i]))
                                            {
                                                waiverSetDTOListCopy.Add(waiverSetDTOList[i]);
                                            }
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            log.LogMethodExit(waiverSetDTOListCopy);
            return waiverSetDTOListCopy;
        }


        /// <summary>
        /// Maps customer waivers to the line
        /// </summary>
        /// <param name="lineId">lineId</param>
        /// <param name="customerDTO">customerDTO</param>
        public void MapCustomerWaiversToLine(int lineId, CustomerDTO customerDTO)
        {
            log.LogMethodEntry(lineId, customerDTO);
            if (TrxLines != null)
            {
                if (TrxLines.Count > lineId && lineId > -1)
                {
                    if (TrxLines[lineId].WaiverSignedDTOList != null &&
                        TrxLines[lineId].WaiverSignedDTOList.Any() && TrxLines[lineId].WaiverSignedDTOList.Exists(ws => ws.IsActive))
                    {
                        // hasSigned starts true and becomes false as soon as any active entry
                        // cannot be mapped. Entries that did map keep their new id, so a partial
                        // mapping stays on the line.
                        bool hasSigned = true;
                        CustomerBL customerBL = new CustomerBL(Utilities.ExecutionContext, customerDTO);
                        // Base date for the signature check: TrxDate if it is set, else
                        // TransactionDate, else the server time.
                        DateTime cswDate = (TrxDate == DateTime.MinValue ? (TransactionDate == DateTime.MinValue ? Utilities.getServerTime() : TransactionDate) : TrxDate);
                        for (int i = 0; i < TrxLines[lineId].WaiverSignedDTOList.Count; i++)
                        {
                            if (TrxLines[lineId].WaiverSignedDTOList[i].IsActive)
                            {
                                DateTime attractionScheduleDate = DateTime.MinValue;
                                if (TrxLines[lineId].LineAtb != null && TrxLines[lineId].LineAtb.AttractionBookingDTO != null)
                                {
                                    // An attraction booking on the line replaces the base date
                                    // with the schedule start, so the waiver is checked for the
                                    // booked slot; e.g. a transaction on the 1st for a slot on the
                                    // 10th is checked against the 10th.
                                    attractionScheduleDate = TrxLines[lineId].LineAtb.AttractionBookingDTO.ScheduleFromDate;
                                    log.Info("Taking attraction schedule date: " + attractionScheduleDate.ToString(Utilities.FennetixEnv.DATETIME_FORMAT));
                                }
                                cswDate = (attractionScheduleDate == DateTime.MinValue ? cswDate : attractionScheduleDate);
                                // Mapping needs two things: a signed waiver for this detail on
                                // that date, and an empty result from
                                // CheckLicenseForCustomerAndCard for the line's LicenseType and
                                // the customer's Id. A non-empty string from the license check
                                // counts as a failure even when the waiver is signed.
                                if (customerBL.HasSigned(TrxLines[lineId].WaiverSignedDTOList[i].WaiverSetDetailId, cswDate) &&
                                    string.IsNullOrEmpty(CheckLicenseForCustomerAndCard(null, TrxLines[lineId].LicenseType, 
                                                                                        cswDate, customerDTO.Id)))
                                {
                                    // The entry takes the id the customer holds for this detail
                                    // and date, overwriting any id it already had.
                                    TrxLines[lineId].WaiverSignedDTOList[i].CustomerSignedWaiverId = customerBL.GetCustomerSignedWaiverId(TrxLines[lineId].WaiverSignedDTOList[i].WaiverSetDetailId, cswDate);
                                }
                                else
                                {
                                    hasSigned = false;
                                }
                            }
                        }

                        // The customer becomes an attendee only when every active entry mapped and
                        // the transaction has at least one valid BOOKINGS or ATTRACTION line,
                        // which need not be this one. E.g. with two active entries where the
                        // second is unsigned, the first stays mapped but no attendee is added.
                        if (hasSigned && TrxLines.Exists(tl => tl.LineValid && 
                                                               (tl.ProductTypeCode == "BOOKINGS" || 
                                                                tl.ProductTypeCode == "ATTRACTION")))
                        {
                            AddUpdateCustomerAsTransactionAttendees(customerDTO);
                        }
                    }
                }
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Validates Customer Signed Waiever Expiry Date, and returns validation error list
        /// </summary>
        /// <param name="mappedCustomerDTO">mappedCustomerDTO</param>
        /// <param name="lineId">lineId</param>
        public List<ValidationError> ValidateCustomerSignedWaiverExpiryDate(Meldavel.Fennetix.Customer.CustomerDTO mappedCustomerDTO, int lineId)
        {
            log.LogMethodEntry(lineId);
            List<ValidationError> customerSignedWaiverDTOExpiryValidationErrorList = new List<ValidationError>();
            // The check runs only when the customer has signed waiver records and lineId is
            // non-negative; otherwise the empty list is returned.
            if (mappedCustomerDTO != null && mappedCustomerDTO.CustomerSignedWaiverDTOList != null &&
                mappedCustomerDTO.CustomerSignedWaiverDTOList.Any() && lineId > -1)
            {
                if (TrxLines[lineId].WaiverSignedDTOList != null && TrxLines[lineId].WaiverSignedDTOList.Exists(ws => ws.IsActive && ws.CustomerSignedWaiverId == -1))
                {
                    // Only active entries that are not yet mapped are checked. Their detail ids
                    // are deduplicated, so at most one error is raised per detail.
                    List<int> waiverIdList = TrxLines[lineId].WaiverSignedDTOList.Where(ws => ws.IsActive && ws.CustomerSignedWaiverId == -1)
                                                                                 .Select(ws => ws.WaiverSetDetailId).ToList();
                    if (waiverIdList != null && waiverIdList.Any())
                    {
                        waiverIdList = waiverIdList.Distinct().ToList();
                        // Uses the same date rule as MapCustomerWaiversToLine: attraction schedule
                        // start, else TrxDate, else TransactionDate, else server time.
                        DateTime trxDateValue = (TrxDate == DateTime.MinValue ? (TransactionDate == DateTime.MinValue ? Utilities.getServerTime() : TransactionDate) : TrxDate);
                        DateTime attractionScheduleDate = DateTime.MinValue;
                        if (TrxLines[lineId].LineAtb != null && TrxLines[lineId].LineAtb.AttractionBookingDTO != null)
                        {
                            attractionScheduleDate = TrxLines[lineId].LineAtb.AttractionBookingDTO.ScheduleFromDate;
                        }
                        trxDateValue = (attractionScheduleDate == DateTime.MinValue ? trxDateValue : attractionScheduleDate);
                        for (int i = 0; i < waiverIdList.Count(); i++)
                        {
                            // A record counts as expired when it is active, belongs to this detail
                            // and has an ExpiryDate strictly before the chosen date; a null
                            // ExpiryDate never matches. E.g. an expiry on the 9th against a
                            // schedule date on the 10th yields an error, while an expiry at the
                            // exact same moment does not.
                            CustomerSignedWaiverDTO customerSignedWaiverDTO = mappedCustomerDTO.CustomerSignedWaiverDTOList.Find(csw => csw.WaiverSetDetailId == waiverIdList[i] &&
                                                                                                                                         csw.IsActive == true &&
                                                                                                                                         csw.ExpiryDate != null && csw.ExpiryDate < trxDateValue);
                            if (customerSignedWaiverDTO != null)
                            {
                                // A missing first name is passed as an empty string, so message
                                // 2615 can still be built from the file name, the expiry date and
                                // the checked date, all formatted with DATETIME_FORMAT.
                                string customerFirstName = string.IsNullOrEmpty(mappedCustomerDTO.FirstName) ? "" : mappedCustomerDTO.FirstName;
                                DateTime expiryDate = ((DateTime)customerSignedWaiverDTO.ExpiryDate);
                                string validationErrorMsg = MessageContainerList.GetMessage(Utilities.ExecutionContext, 2615, customerFirstName, customerSignedWaiverDTO.WaiverFileName, expiryDate.ToString(Utilities.FennetixEnv.DATETIME_FORMAT), trxDateValue.ToString(Utilities.FennetixEnv.DATETIME_FORMAT));
                                // Errors are collected rather than thrown, so the caller gets
                                // every expired waiver for this line and customer in one pass.
                                customerSignedWaiverDTOExpiryValidationErrorList.Add(new ValidationError(MessageContainerList.GetMessage(Utilities.ExecutionContext, "Waiver"), MessageContainerList.GetMessage(Utilities.ExecutionContext, "Expiry Date"), validationErrorMsg, -1, -1));
                            }
                        }
                    }
                }
            }
            log.LogMethodExit(customerSignedWaiverDTOExpiryValidationErrorList);
            return customerSignedWaiverDTOExpiryValidationErrorList;
        }

        /// <summary>
        /// Maps the signed waiver to the transaction line
        /// </summary>
        /// <param name="waiversDTO">waiversDTO</param>
        /// <param name="customerSignedWaiverId">customerSignedWaiverId</param>
        public void MapCustomerSignedWaiver(WaiversDTO waiversDTO, int customerSignedWaiverId)
        {
            log.LogMethodEntry(waiversDTO, customerSignedWaiverId);
            // Nothing is changed for a null waiver or for a signed waiver id of -1 or below.
            if (TrxLines != null && waiversDTO != null && customerSignedWaiverId > -1)
            {
                for (int i = 0; i < TrxLines.Count; i++)
                {
                    if (TrxLines[i].WaiverSignedDTOList != null && TrxLines[i].WaiverSignedDTOList.Any())
                    {
                        for (int j = 0; j < TrxLines[i].WaiverSignedDTOList.Count; j++)
                        {
                            if (TrxLines[i].WaiverSignedDTOList[j].WaiverSetDetailId == waiversDTO.WaiverSetDetailId &&
                                TrxLines[i].WaiverSignedDTOList[j].CustomerSignedWaiverId == -1 && 
                                TrxLines[i].WaiverSignedDTOList[j].IsActive)
                            {
                                TrxLines[i].WaiverSignedDTOList[j].CustomerSignedWaiverId = customerSignedWaiverId;
                            }
                        }
                    }
                }
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Saves the primary card customer
        /// </summary>
        public void SavePrimaryCardCustomer(SqlTransaction sqlTrx)
        {
            log.LogMethodEntry();
            // Passes the caller's SqlTransaction through to PrimaryCard.SaveCustomer, and does
            // nothing when the transaction has no primary card.
            if (PrimaryCard != null)
            {
                PrimaryCard.SaveCustomer(sqlTrx);
            }
            log.LogMethodExit();
        }
    }
}
