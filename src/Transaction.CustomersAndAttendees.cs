/*
 * Provides the customer, registration-bonus, booking-attendee and waiver members of the partial
 * Transaction class. The in-memory bookingAttendeeList is shared by most of these members.
 * LoadAttendeeDetails fills the list from the database for a saved transaction, and the AddUpdate
 * and Remove methods edit it in memory. SaveTransactionAttendees and the SaveReservation methods
 * then stamp each attendee with the current Trx_id and an optional booking id before writing the
 * list. The registration bonus either becomes a product line with a cash payment saved on this
 * same transaction, or is deferred to a verification record. The waiver members scan TrxLines'
 * WaiverSignedDTOList entries to decide whether signatures are required or pending, and look up
 * the matching WaiversDTO rows by a comma-separated list of waiver set detail ids.
 */
using System;
using Meldavel.Core.GenericUtilities;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Customer;
using Meldavel.Fennetix.Printer;
using Meldavel.Fennetix.Device.PaymentGateway;
using Meldavel.Fennetix.logging;
using System.Collections.Generic;
using Meldavel.Fennetix.Waiver;
using Meldavel.Fennetix.User;
using Meldavel.Fennetix.POS;
using Meldavel.Fennetix.Device;
using Meldavel.Fennetix.Languages;
using System.Data;
using System.Linq;

namespace Meldavel.Fennetix.Transaction
{
    public partial class Transaction
    {
        /// <summary>
        /// Writes customerDTO through CustomerBL only when the customer is new (Id -1) or
        /// IsChangedRecursive reports a change somewhere in its object graph. When customerDTO is
        /// null or unchanged, no database call is made. The caller's SQL transaction is passed
        /// through, so the customer row commits or rolls back with the rest of the caller's work.
        /// </summary>
        public void SaveCustomer(System.Data.SqlClient.SqlTransaction sqlTrx)
        {
            log.LogMethodEntry();

            if (customerDTO != null &&
                (customerDTO.Id == -1 || customerDTO.IsChangedRecursive))
            { 
                CustomerBL customerBL = new CustomerBL(Utilities.ExecutionContext, customerDTO);
                customerBL.Save(sqlTrx);
            }

            log.LogMethodExit();
        }

        /// <summary>
        /// Reads the LOAD_PRODUCT_ON_REGISTRATION default as a product id. A value that is not
        /// numeric, or that is -1, makes the method do nothing. For example, "1234" gives productId
        /// 1234. Then, if REGISTRATION_BONUS_ON_VERIFICATION is "N", the bonus is loaded at once
        /// onto cardId; otherwise only a verification record is created and no bonus is loaded
        /// here.
        /// </summary>
        public void LoadRegistrationBonus(int customerId, int cardId, System.Data.SqlClient.SqlTransaction SQLTrx, String macAddress)
        {
            log.LogMethodEntry(customerId, cardId, SQLTrx, macAddress);

            int productId = -1;
            string prodId = FennetixDefaultContainerList.GetFennetixDefault(Utilities.ExecutionContext, "LOAD_PRODUCT_ON_REGISTRATION");
            // When TryParse fails, the && short-circuits, so the 0 it writes into productId never
            // reaches the branches below.
            if (Int32.TryParse(prodId, out productId) && productId != -1)
            {
                // Only the exact string "N" loads the bonus immediately. Any other value,
                // including "Y" or a lowercase "n", takes the verification branch.
                if (FennetixDefaultContainerList.GetFennetixDefault(Utilities.ExecutionContext, "REGISTRATION_BONUS_ON_VERIFICATION").Equals("N"))
                {
                    log.Debug("Call load bonus");
                    LoadBonusOnCustomerRegistration(customerId, cardId, productId, SQLTrx);
                }
                else
                {
                    // Instead of loading the product, this branch generates a verification record
                    // for the customer, carrying the login id and macAddress. The record is
                    // written inside the same SQL transaction as the caller's work.
                    CustomerVerificationBL customerVerificationBL = new CustomerVerificationBL(Utilities.ExecutionContext, customerId, true, true);
                    customerVerificationBL.GenerateVerificationRecord(customerId, Utilities.FennetixEnv.LoginID, macAddress, true, SQLTrx);
                }
            }

            log.LogMethodExit();
        }

        /// <summary>
        /// Adds one unit of productId as a line against the card, pays the transaction's net amount
        /// with the first cash payment mode found, and saves this transaction inside SQLTrx. It
        /// repeats the REGISTRATION_BONUS_ON_VERIFICATION and product-id checks, so a call that
        /// bypasses LoadRegistrationBonus still skips the load when verification is configured or
        /// the product id is -1.
        /// </summary>
        private void LoadBonusOnCustomerRegistration(int customerId, int cardId, int productId, System.Data.SqlClient.SqlTransaction SQLTrx)
        {
            log.LogMethodEntry(customerId, cardId, SQLTrx);

            if (FennetixDefaultContainerList.GetFennetixDefault(Utilities.ExecutionContext, "REGISTRATION_BONUS_ON_VERIFICATION").Equals("N"))
            {
                if (productId != -1)
                {
                    string message = "";
                    // Loads the card and its details through the same SQL transaction that the
                    // final save uses.
                    Card card = new Card(cardId, Utilities.FennetixEnv.LoginID, Utilities, SQLTrx);
                    card.getCardDetails(cardId, SQLTrx);
                    // Quantity is 1m. The return value of createTransactionLine is not checked
                    // here, and message carries any text it sets on to SaveTransacation below.
                    createTransactionLine(card, productId, 1m, ref message);

                    PaymentModeList paymentModeList = new PaymentModeList(Utilities.ExecutionContext);
                    List<KeyValuePair<PaymentModeDTO.SearchByParameters, string>> searchPaymentModeParams = new List<KeyValuePair<PaymentModeDTO.SearchByParameters, string>>();
                    // On a corporate setup the payment-mode search is filtered by the current site
                    // id; otherwise it uses -1. The ISCASH "Y" parameter restricts the search to
                    // cash payment modes.
                    searchPaymentModeParams.Add(new KeyValuePair<PaymentModeDTO.SearchByParameters, string>(PaymentModeDTO.SearchByParameters.SITE_ID, (Utilities.FennetixEnv.IsCorporate ? Utilities.FennetixEnv.SiteId : -1).ToString()));
                    searchPaymentModeParams.Add(new KeyValuePair<PaymentModeDTO.SearchByParameters, string>(PaymentModeDTO.SearchByParameters.ISCASH, "Y"));
                    List<PaymentModeDTO> paymentModeDTOList = paymentModeList.GetPaymentModeList(searchPaymentModeParams, null);
                    if (paymentModeDTOList != null)
                    {
                        // The first cash mode returned is used. The amount is
                        // Net_Transaction_Amount as it stands after the bonus line was created, so
                        // the payment equals the transaction's net amount at this point.
                        TransactionPaymentsDTO transactionPaymentsDTO = new TransactionPaymentsDTO(-1, -1, paymentModeDTOList[0].PaymentModeId, Net_Transaction_Amount,
                                                                                                   "", "", "", "", "", -1, "", -1, 0, -1, "", "", false, -1, -1, "",
                                                                                                   Utilities.getServerTime(), Utilities.FennetixEnv.LoginID, -1, null, 0, -1,
                                                                                                   Utilities.FennetixEnv.POSMachine, -1, "", null);
                        transactionPaymentsDTO.paymentModeDTO = paymentModeDTOList[0];
                        // The payment list is created lazily. Any payments already on the
                        // transaction stay in place, and the cash payment is appended after them.
                        if (TransactionPaymentsDTOList == null)
                        {
                            TransactionPaymentsDTOList = new List<TransactionPaymentsDTO>();
                        }
                        TransactionPaymentsDTOList.Add(transactionPaymentsDTO);
                    }

                    // A nonzero return code counts as failure. The save message is logged, and a
                    // generic exception is thrown so the caller can roll back SQLTrx.
                    int retCode = SaveTransacation(SQLTrx, ref message);
                    if (retCode != 0)
                    {
                        log.Error("Error while loading customer bonus " + message);
                        throw new Exception("Unable to Load Registration Bonus!");
                    }
                }
            }

            log.LogMethodExit();
        }

        /// <summary>
        /// Replaces bookingAttendeeList with the attendee rows stored for this Trx_id at the
        /// current site. For a transaction that is not yet saved (Trx_id 0 or less), the list is
        /// left exactly as it was. The optional sqlTrx lets the read see rows written earlier in an
        /// open transaction.
        /// </summary>
        internal void LoadAttendeeDetails(System.Data.SqlClient.SqlTransaction sqlTrx = null)
        {
            log.LogMethodEntry();

            if (Trx_id > 0)
            {
                BookingAttendeeList bookingAttendeeListBL = new BookingAttendeeList(Utilities.ExecutionContext);
                List<KeyValuePair<BookingAttendeeDTO.SearchByParameters, string>> searchParams = new List<KeyValuePair<BookingAttendeeDTO.SearchByParameters, string>>();
                searchParams.Add(new KeyValuePair<BookingAttendeeDTO.SearchByParameters, string>(BookingAttendeeDTO.SearchByParameters.TRX_ID, Trx_id.ToString()));
                searchParams.Add(new KeyValuePair<BookingAttendeeDTO.SearchByParameters, string>(BookingAttendeeDTO.SearchByParameters.SITE_ID, Utilities.ExecutionContext.GetSiteId().ToString()));
                bookingAttendeeList = bookingAttendeeListBL.GetAllBookingAttendeeList(searchParams, sqlTrx);
            }

            log.LogMethodExit();
        }

        //this method is for attendees added when we add users in next after confirm through attendees screen.
        internal void SaveReservationAttendees(int bookingId, string bookingGuid, System.Data.SqlClient.SqlTransaction sqlTrx)
        {
            // Saves the attendee list, stamped with bookingId. An event log entry is written only
            // when something was actually saved and a booking id and a non-blank GUID are both
            // present. The entry uses the localized texts "Reservation", message 2132 and "Book
            // Reservation", with type 'D' and the booking GUID as its key, inside the same sqlTrx.
            log.LogMethodEntry(bookingId, sqlTrx);
            bool bookingSaved = false;
            bookingSaved = SaveTransactionAttendees(sqlTrx, bookingId);
            // A bookingId of 0 passes this check, because the test is > -1.
            if (bookingSaved && bookingId > -1 && !String.IsNullOrWhiteSpace(bookingGuid))
            {
                //Event log booking 
                EventLog eventLog = new EventLog(Utilities.ExecutionContext);
                eventLog.logEvent(MessageContainerList.GetMessage(Utilities.ExecutionContext, "Reservation"), 'D', Utilities.ExecutionContext.GetUserId(),
                                                                MessageContainerList.GetMessage(Utilities.ExecutionContext, 2132),
                                                                MessageContainerList.GetMessage(Utilities.ExecutionContext, "Book Reservation"), 0, "",
                                                                bookingGuid.ToString(), sqlTrx);
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// This method is for attendees added when we add users in next after confirm through attendees screen.
        /// </summary>
        /// <param name="sqlTrx"></param>
        public bool SaveTransactionAttendees(System.Data.SqlClient.SqlTransaction sqlTrx, int bookingId = -1)
        {
            // Before saving, each attendee receives the current Trx_id and, when bookingId is
            // above -1, that booking id. The default of -1 leaves existing booking ids untouched.
            // The method returns true only when at least one attendee reports IsChanged and the
            // list was written; the list is then replaced by the one Save returns. A null or empty
            // list returns false without touching the database.
            log.LogMethodEntry(sqlTrx, bookingId);
            bool isSaved = false;
            if (bookingAttendeeList != null && bookingAttendeeList.Count > 0)
            {
                foreach (BookingAttendeeDTO bookingAttendees in bookingAttendeeList)
                {
                    if (bookingId > -1 && bookingAttendees.BookingId != bookingId)
                    {
                        bookingAttendees.BookingId = bookingId;
                    }
                    if (bookingAttendees.TrxId != Trx_id)
                    {
                        bookingAttendees.TrxId = Trx_id;
                    }
                }

                // When no attendee reports IsChanged after stamping, nothing is written and the
                // method returns false. SaveReservationAttendees then skips its event log entry as
                // well.
                if(bookingAttendeeList.Exists(ba=>ba.IsChanged))
                {
                    BookingAttendeeList bookingAttendeeListBL = new BookingAttendeeList(Utilities.ExecutionContext, bookingAttendeeList);
                    bookingAttendeeList = bookingAttendeeListBL.Save(sqlTrx);
                    isSaved = true;
                }

                
            }
            log.LogMethodExit(isSaved);
            return isSaved;
        }

        /// <summary>
        /// Merges a customer into the attendee list. An existing attendee matches when its name
        /// equals the customer's first name, ignoring case, and its phone, email or customer id
        /// also matches. A matching attendee is updated; otherwise a new one is appended. For
        /// example, attendee "anna" with phone 555 and customer "Anna" with phone 555 match, so the
        /// attendee is updated and receives the customer's id.
        /// </summary>
        public void AddUpdateCustomerAsTransactionAttendees(Meldavel.Fennetix.Customer.CustomerDTO customerDTO)
        {
            log.LogMethodEntry(customerDTO);

            BookingAttendeeDTO bookingAttendeesDTO = null;
            // Maps "M" to "Male" and "F" to "Female". A null, empty or any other gender code
            // becomes an empty string.
            string gender = string.IsNullOrEmpty(customerDTO.Gender) ? string.Empty : customerDTO.Gender == "M" ? "Male" : customerDTO.Gender == "F" ?
                                  "Female" : string.Empty;
            //if attendee list is null or count = 0 then just add
            if (bookingAttendeeList == null || !bookingAttendeeList.Any())
            {
                bookingAttendeeList = new List<BookingAttendeeDTO>();
                // The new attendee is built from the customer's first name, gender, phone, email
                // and date of birth, with the customer's id and the current Trx_id. The save
                // methods stamp the transaction and booking ids again later.
                bookingAttendeesDTO = new BookingAttendeeDTO(-1,
                                                            -1,
                                                            customerDTO.FirstName,
                                                            null,
                                                            gender,
                                                            string.Empty,
                                                            customerDTO.PhoneNumber,
                                                            customerDTO.Email,
                                                            false,
                                                            customerDTO.DateOfBirth,
                                                            true,
                                                            string.Empty,
                                                            customerDTO.Id,
                                                            Trx_id);
                bookingAttendeeList.Add(bookingAttendeesDTO);
            }
            else
            {
                // Find returns null when no attendee matches, and IndexOf(null) then gives -1,
                // which sends control to the add branch. A null customer email is compared as an
                // empty string. Attendees with an empty name or an empty contact field are not
                // matched on that field.
                BookingAttendeeDTO bookingAttendeeExistingDTO = bookingAttendeeList.Find(baDTO => (!string.IsNullOrEmpty(baDTO.Name) && (baDTO.Name.ToLower() == customerDTO.FirstName.ToLower())
                                                                                                    && ((!string.IsNullOrEmpty(baDTO.PhoneNumber) && baDTO.PhoneNumber == customerDTO.PhoneNumber)
                                                                                                                            || (!string.IsNullOrEmpty(baDTO.Email) && baDTO.Email.ToLower() == (customerDTO.Email ?? string.Empty).ToLower())
                                                                                                                            || customerDTO.Id == baDTO.CustomerId)));
                int index = bookingAttendeeList.IndexOf(bookingAttendeeExistingDTO);
                //if registered customer no exists in list, just add
                if (index != -1)
                {
                    //Updating existing customer
                    bookingAttendeeList[index].CustomerId = customerDTO.Id;
                    // Overwrites the matched attendee's contact details and sets IsActive, so an
                    // attendee that RemoveReservationAttendees had marked inactive becomes active
                    // again.
                    bookingAttendeeList[index].Email = customerDTO.Email;
                    bookingAttendeeList[index].PhoneNumber = customerDTO.PhoneNumber;
                    bookingAttendeeList[index].Name = customerDTO.FirstName;
                    bookingAttendeeList[index].Gender = gender;
                    bookingAttendeeList[index].DateofBirth = customerDTO.DateOfBirth;
                    bookingAttendeeList[index].IsActive = true;
                }
                else
                {
                    // No existing attendee matched, so a new unsaved attendee is appended with the
                    // same fields as in the empty-list branch.
                    bookingAttendeesDTO = new BookingAttendeeDTO(-1,
                                                                -1,
                                                                customerDTO.FirstName,
                                                                null,
                                                                gender,
                                                                string.Empty,
                                                                customerDTO.PhoneNumber,
                                                                customerDTO.Email,
                                                                false,
                                                                customerDTO.DateOfBirth,
                                                                true,
                                                                string.Empty,
                                                                customerDTO.Id,
                                                                Trx_id);
                    bookingAttendeeList.Add(bookingAttendeesDTO);
                }
            }

            log.LogMethodExit();
        }

        /// <summary>
        /// Adds the given attendee, or replaces an existing one. A match needs the same TrxId, the
        /// same Id and an identical, non-empty Name (the comparison is case-sensitive). A matched
        /// entry is swapped for the passed object as a whole. Because unsaved attendees all have
        /// the same Id, a second unsaved attendee with the same name and TrxId replaces the first
        /// instead of being added beside it.
        /// </summary>
        internal void AddUpdateReservationAttendees(BookingAttendeeDTO bookingAttendeesDTO)
        {
            log.LogMethodEntry(bookingAttendeesDTO);
            //if attendee list is null or count = 0 then just add
            if (bookingAttendeeList == null || !bookingAttendeeList.Any())
            {
                bookingAttendeeList = new List<BookingAttendeeDTO>();
                bookingAttendeeList.Add(bookingAttendeesDTO);
            }
            else
            {
                BookingAttendeeDTO bookingAttendeeExistingDTO = bookingAttendeeList.Find(baDTO => (baDTO.TrxId == bookingAttendeesDTO.TrxId) && (baDTO.Id == bookingAttendeesDTO.Id) 
                                                                                                && ((!string.IsNullOrEmpty(baDTO.Name))&& (baDTO.Name == bookingAttendeesDTO.Name) ));
                                                                                                                         

                // IndexOf(null) returns -1 when Find matched nothing, and that leads to the append
                // below.
                int index = bookingAttendeeList.IndexOf(bookingAttendeeExistingDTO);
                //if existing BookingAttendee no exists in list, just add
                if (index != -1)
                {
                    //Updating existing attendee
                    bookingAttendeeList[index] = bookingAttendeesDTO;
                }
                else
                {
                    bookingAttendeeList.Add(bookingAttendeesDTO);
                }

            }

            log.LogMethodExit();
        }

        /// <summary>
        /// Removes an attendee from the list using the same TrxId, Id and Name match as
        /// AddUpdateReservationAttendees. An empty or null list raises a ValidationException built
        /// from message 2154. An unsaved attendee (Id -1) is dropped from the list outright. A
        /// saved attendee is instead marked inactive and left in the list, so the next save
        /// persists the change.
        /// </summary>
        public void RemoveReservationAttendees(BookingAttendeeDTO bookingAttendeesDTO)
        {
            log.LogMethodEntry(bookingAttendeesDTO);

            if (bookingAttendeeList == null || !bookingAttendeeList.Any())
            {
                // Attendees list is empty. Nothing to remove.
                throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, 
                                                                                2154,
                                                                                MessageContainerList.GetMessage(Utilities.ExecutionContext, "Attendee")));
            }


            if (bookingAttendeeList != null && bookingAttendeeList.Any())
            {
                // First throws InvalidOperationException when no attendee matches, so control
                // leaves before the index check below.
                BookingAttendeeDTO bookingAttendeeExistingDTO = bookingAttendeeList.Where(baDTO => (baDTO.TrxId == bookingAttendeesDTO.TrxId) && (baDTO.Id == bookingAttendeesDTO.Id)
                                                                                                && ((!string.IsNullOrEmpty(baDTO.Name)) && (baDTO.Name == bookingAttendeesDTO.Name))).First();


                int index = bookingAttendeeList.IndexOf(bookingAttendeeExistingDTO);
                if (index != -1)
                {
                    // Because of the filter above, the passed Id equals the matched entry's Id, so
                    // this test classifies the stored attendee as saved or unsaved.
                    if (bookingAttendeesDTO.Id == -1)
                    {
                        bookingAttendeeList.RemoveAt(index);
                    }
                    else
                    {

                        // Only a saved attendee linked to a customer is checked against
                        // GetMappedCustomerIdListForWaiver. When that customer id appears in the
                        // list, removal is refused with a ValidationException built from message
                        // 2358, and the list is left unchanged.
                        if (bookingAttendeesDTO.CustomerId > -1)
                        {
                            //check if id is registerd for waiver or not
                            List<int> customerIds = GetMappedCustomerIdListForWaiver();

                            if (customerIds != null && customerIds.Any())
                            {
                                if(customerIds.Exists(custId=> custId == bookingAttendeesDTO.CustomerId))
                                {
                                    // Not permitted if registered for the waivers.
                                    throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext,
                                                                                               2358));
                                }
                               
                            }
                        }
                        //if active then mark is a inactive..
                        //and let the save handle create,update, delete
                        bookingAttendeesDTO.IsActive = false;
                        // The passed object, now inactive, replaces the stored entry, so it
                        // remains in the list and reports its changes to the next save.
                        bookingAttendeeList[index] = bookingAttendeesDTO;
                    }
                }
                

            }

            log.LogMethodExit();
        }


        /// <summary>
        /// Saves only the attendees, for use outside a full transaction save. An empty or null list
        /// raises the same ValidationException (message 2154) as removal. When no sqlTrx is
        /// supplied, the method opens its own FennetixDBTransaction, commits it after
        /// SaveReservationAttendees succeeds, and rolls it back on any exception. A transaction
        /// supplied by the caller is neither committed nor rolled back here.
        /// </summary>
        internal void SaveReservationAttendeesOnly(int bookingId, string bookingGuId, System.Data.SqlClient.SqlTransaction sqlTrx = null)
        {
            log.LogMethodEntry(bookingId, bookingGuId, sqlTrx);

            if (bookingAttendeeList == null || !bookingAttendeeList.Any())
            {
                // Attendee list is empty.
                throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext,
                                                                                2154,
                                                                                MessageContainerList.GetMessage(Utilities.ExecutionContext, "Attendee")));
            }

            FennetixDBTransaction fennetixDBTransaction = null;  //Begin Transaction
            try
            {
                if (sqlTrx == null)
                {
                    fennetixDBTransaction = new FennetixDBTransaction();
                    fennetixDBTransaction.BeginTransaction();
                    sqlTrx = fennetixDBTransaction.SQLTrx;
                }
                SaveReservationAttendees(bookingId, bookingGuId, sqlTrx);
                if (fennetixDBTransaction != null)
                {
                    fennetixDBTransaction.EndTransaction();
                    // Clearing sqlTrx only affects the local parameter; the caller's variable is
                    // not changed.
                    sqlTrx = null;
                    fennetixDBTransaction.Dispose();
                }

            }
            catch (Exception ex)
            {
                log.Error(ex);
                if (fennetixDBTransaction != null)
                {
                    fennetixDBTransaction.RollBack();
                    fennetixDBTransaction.Dispose();
                    sqlTrx = null;
                }
                // Rethrows with throw; so the original exception and its stack trace reach the
                // caller after the rollback.
                throw;
            }

            log.LogMethodExit();
        }

        /// <summary>
        /// Returns true when the list holds at least one attendee with IsActive set. Attendees
        /// marked inactive by RemoveReservationAttendees are not counted, so a list holding only
        /// removed attendees returns false.
        /// </summary>
        public bool HasActiveAttendeeList()
        {
            log.LogMethodEntry();
            bool isActiveBookingAttendeesRecord = false;
            if (bookingAttendeeList != null && bookingAttendeeList.Exists(at=>at.IsActive))
            {
                isActiveBookingAttendeesRecord = true;
            }
            log.LogMethodExit(isActiveBookingAttendeesRecord);
            return isActiveBookingAttendeesRecord;
        }

        /// <summary>
        /// A waiver signature is pending when any valid line has an active waiver entry whose
        /// CustomerSignedWaiverId is still -1. For example, a line with two entries, one of them
        /// signed (id 42) and one active with id -1, makes this return true. Lines with LineValid
        /// false are ignored.
        /// </summary>
        public bool IsWaiverSignaturePending()
        {
            log.LogMethodEntry();
            bool isWaiverSignaturePending = false;
            if (TrxLines != null)
            {
                isWaiverSignaturePending = TrxLines.Exists(tl => tl.LineValid &&
                                                                tl.WaiverSignedDTOList != null &&
                                                                tl.WaiverSignedDTOList.Any() &&
                                                                tl.WaiverSignedDTOList.Exists(ws => ws.CustomerSignedWaiverId == -1 && ws.IsActive));
            }
            log.LogMethodExit(isWaiverSignaturePending);
            return isWaiverSignaturePending;
        }

        /// <summary>
        /// lineId is used as a position in TrxLines, so a value outside the list's range throws
        /// ArgumentOutOfRangeException. Unlike the parameterless overload, this version does not
        /// test LineValid.
        /// </summary>
        public bool IsWaiverSignaturePending(int lineId)
        {
            log.LogMethodEntry(lineId);
            bool isWaiverSignaturePending = false;
            if (TrxLines != null)
            {
                isWaiverSignaturePending =  TrxLines[lineId].WaiverSignedDTOList != null &&
                                                  TrxLines[lineId].WaiverSignedDTOList.Any() &&
                                                  TrxLines[lineId].WaiverSignedDTOList.Exists(ws => ws.CustomerSignedWaiverId == -1 && ws.IsActive);
            }
            log.LogMethodExit(isWaiverSignaturePending);
            return isWaiverSignaturePending;
        }

        /// <summary>
        /// Returns true when any valid line has at least one waiver entry, whether that entry is
        /// signed or unsigned, active or inactive.
        /// </summary>
        public bool WaiverSignatureRequired()
        {
            log.LogMethodEntry();
            bool waiverSignatureRequired = false;
            if (TrxLines != null)
            {
                waiverSignatureRequired = TrxLines.Exists(tl => tl.LineValid && 
                                                                tl.WaiverSignedDTOList != null && 
                                                                tl.WaiverSignedDTOList.Any());
            }
            log.LogMethodExit(waiverSignatureRequired);
            return waiverSignatureRequired;
        }
        /// <summary>
        /// Gathers the distinct WaiverSetDetailIds from every valid line that has waiver entries,
        /// joins them into a comma-separated string, and fetches the matching waivers for the
        /// current site. For example, lines with detail ids {3,5} and {5} produce "3,5". The result
        /// is an empty list, not null, when no line has waivers or when the lookup returns null.
        /// </summary>
        public List<WaiversDTO> GetWaiversDTOList()
        {
            log.LogMethodEntry();
            List<WaiversDTO> waiversDTOList = new List<WaiversDTO>();
            if (TrxLines != null)
            {
                List<TransactionLine> transactionLines = TrxLines.Where(tl => tl.LineValid &&
                                                                tl.WaiverSignedDTOList != null &&
                                                                tl.WaiverSignedDTOList.Any())
                                                                .ToList();

                // Where followed by ToList does not return null, so only the emptiness check can
                // skip the lookup.
                if (transactionLines != null && transactionLines.Any())
                {
                    List<int> waiverSetDetailIds = new List<int>();
                    for (int i = 0; i < transactionLines.Count; i++)
                    {
                        waiverSetDetailIds.AddRange(transactionLines[i].WaiverSignedDTOList.Select(ws => ws.WaiverSetDetailId).Distinct().ToList());
                    }
                    if (waiverSetDetailIds != null && waiverSetDetailIds.Any())
                    {
                        // Ids are de-duplicated per line above and again here across all lines, so
                        // a detail id shared by several lines appears only once in the query.
                        waiverSetDetailIds = waiverSetDetailIds.Distinct().ToList();
                        string ids = string.Empty;
                        for (int i = 0; i < waiverSetDetailIds.Count; i++)
                        {
                            ids = ids + waiverSetDetailIds[i].ToString() + ",";
                        }
                        // Drops the trailing comma. The loop has run at least once because the
                        // list was checked as non-empty.
                        ids = ids.Substring(0, ids.Length - 1);
                        WaiversListBL waiversListBL = new WaiversListBL(Utilities.ExecutionContext);
                        List<KeyValuePair<WaiversDTO.SearchByWaivers, string>> searchParams = new List<KeyValuePair<WaiversDTO.SearchByWaivers, string>>();
                        searchParams.Add(new KeyValuePair<WaiversDTO.SearchByWaivers, string>(WaiversDTO.SearchByWaivers.WAIVER_SET_DETAIL_ID_LIST, ids));
                        searchParams.Add(new KeyValuePair<WaiversDTO.SearchByWaivers, string>(WaiversDTO.SearchByWaivers.SITE_ID, Utilities.ExecutionContext.GetSiteId().ToString()));
                        waiversDTOList = waiversListBL.GetWaiversDTOList(searchParams);
                        // A null result from WaiversListBL is turned into an empty list, so
                        // callers can enumerate the result without a null check.
                        if (waiversDTOList == null)
                        {
                            waiversDTOList = new List<WaiversDTO>();
                        }
                    }
                }
            }
            // The caller receives a new list object. Adding or removing elements in it does not
            // change waiversDTOList.
            List<WaiversDTO> result = new List<WaiversDTO>(waiversDTOList);
            log.LogMethodExit(result);
            return result;
        }
        /// <summary>
        /// Works like GetWaiversDTOList, but collects only active waiver entries whose
        /// CustomerSignedWaiverId is -1, and it does not filter lines on LineValid. When every
        /// entry is signed or inactive, no lookup is made and an empty list is returned.
        /// </summary>
        public List<WaiversDTO> GetPendingWaiversDTOList()
        {
            log.LogMethodEntry();
            List<WaiversDTO> waiversDTOList = new List<WaiversDTO>();
            if (TrxLines != null)
            {
                List<TransactionLine> transactionLines = TrxLines.Where(tl => tl.WaiverSignedDTOList != null &&
                                                                tl.WaiverSignedDTOList.Any())
                                                                .ToList();

                if (transactionLines != null && transactionLines.Any())
                {
                    List<int> waiverSetDetailIds = new List<int>();
                    for (int i = 0; i < transactionLines.Count; i++)
                    {
                        // Lines whose entries are all signed or inactive add nothing here, so the
                        // id list can stay empty even when transactionLines is not.
                        waiverSetDetailIds.AddRange(transactionLines[i].WaiverSignedDTOList.Where(ws=>ws.CustomerSignedWaiverId == -1 && ws.IsActive == true)
                                                                                .Select(ws => ws.WaiverSetDetailId).Distinct().ToList());
                    }
                    if (waiverSetDetailIds != null && waiverSetDetailIds.Any())
                    {
                        waiverSetDetailIds = waiverSetDetailIds.Distinct().ToList();
                        string ids = string.Empty;
                        for (int i = 0; i < waiverSetDetailIds.Count; i++)
                        {
                            ids = ids + waiverSetDetailIds[i].ToString() + ",";
                        }
                        // Drops the trailing comma from the joined ids. The list was checked as
                        // non-empty, so at least one id and one comma are present.
                        ids = ids.Substring(0, ids.Length - 1);
                        WaiversListBL waiversListBL = new WaiversListBL(Utilities.ExecutionContext);
                        List<KeyValuePair<WaiversDTO.SearchByWaivers, string>> searchParams = new List<KeyValuePair<WaiversDTO.SearchByWaivers, string>>();
                        searchParams.Add(new KeyValuePair<WaiversDTO.SearchByWaivers, string>(WaiversDTO.SearchByWaivers.WAIVER_SET_DETAIL_ID_LIST, ids));
                        searchParams.Add(new KeyValuePair<WaiversDTO.SearchByWaivers, string>(WaiversDTO.SearchByWaivers.SITE_ID, Utilities.ExecutionContext.GetSiteId().ToString()));
                        waiversDTOList = waiversListBL.GetWaiversDTOList(searchParams);
                        if (waiversDTOList == null)
                        {
                            waiversDTOList = new List<WaiversDTO>();
                        }
                    }
                }
            }
            List<WaiversDTO> result = new List<WaiversDTO>(waiversDTOList);
            log.LogMethodExit(result);
            return result;
        }
        /// <summary>
        /// Looks up all the waivers of one line, addressed by its position in TrxLines, with no
        /// check on signed state, IsActive or LineValid. Unlike the parameterless overload, it
        /// returns null rather than an empty list when TrxLines is null, when the line has no
        /// waiver entries, or when WaiversListBL returns null.
        /// </summary>
        public List<WaiversDTO> GetWaiversDTOList(int lineId)
        {
            log.LogMethodEntry(lineId);
            List<WaiversDTO> waiversDTOList = null;
            if (TrxLines != null)
            {
                if (TrxLines[lineId].WaiverSignedDTOList != null && TrxLines[lineId].WaiverSignedDTOList.Any())
                {

                    List<int> waiverSetDetailIds = new List<int>();

                    // The Distinct here already yields unique ids for this single line, so the
                    // later de-duplication leaves the list unchanged.
                    waiverSetDetailIds = TrxLines[lineId].WaiverSignedDTOList.Select(ws => ws.WaiverSetDetailId).Distinct().ToList();
                    if (waiverSetDetailIds != null && waiverSetDetailIds.Any())
                    {
                        waiverSetDetailIds = waiverSetDetailIds.Distinct().ToList();
                        string ids = string.Empty;
                        for (int i = 0; i < waiverSetDetailIds.Count; i++)
                        {
                            ids = ids + waiverSetDetailIds[i].ToString() + ",";
                        }
                        // Drops the trailing comma before the ids are passed as the
                        // WAIVER_SET_DETAIL_ID_LIST search value for the current site.
                        ids = ids.Substring(0, ids.Length - 1);
                        WaiversListBL waiversListBL = new WaiversListBL(Utilities.ExecutionContext);
                        List<KeyValuePair<WaiversDTO.SearchByWaivers, string>> searchParams = new List<KeyValuePair<WaiversDTO.SearchByWaivers, string>>();
                        searchParams.Add(new KeyValuePair<WaiversDTO.SearchByWaivers, string>(WaiversDTO.SearchByWaivers.WAIVER_SET_DETAIL_ID_LIST, ids));
                        searchParams.Add(new KeyValuePair<WaiversDTO.SearchByWaivers, string>(WaiversDTO.SearchByWaivers.SITE_ID, Utilities.ExecutionContext.GetSiteId().ToString()));
                        waiversDTOList = waiversListBL.GetWaiversDTOList(searchParams);
                    }

                }
            }
            log.LogMethodExit(waiversDTOList);
            return waiversDTOList;
        }
    }
}
