/*
 * Resolves an execution context for the master site, applies manual service charges and credit
 * card surcharges, converts multi-point credits into time, and saves loyalty and guest contact
 * details on the transaction header. The master-site context is built once from three lookups:
 * user, POS machine and language, each with its own fallback. After that it stays cached in
 * masterSiteExecutionContext for later calls. Service charge and surcharge methods work on the
 * in-memory TrxLines list and read Transaction_Amount, Tax_Amount and
 * PaymentCreditCardSurchargeAmount; AddManuallyAppliedServiceCharges then calls updateAmounts to
 * recompute totals. Database writes use Trx_id, so those steps run or succeed only once the
 * transaction has been saved and Trx_id is positive.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using Meldavel.Core.GenericUtilities;
using Meldavel.Fennetix.TransactionPayments;
using Meldavel.Fennetix.Discounts;
using Meldavel.Fennetix.Product;
using Meldavel.Fennetix.Customer;
using Meldavel.Fennetix.Customer.Accounts;
using Meldavel.Fennetix.Device;
using Meldavel.Fennetix.JobUtils;
using Meldavel.Fennetix.Printer;
using Meldavel.Fennetix.Device.PaymentGateway;
using Meldavel.Fennetix.logging;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Languages;
using Meldavel.Fennetix.Site;
using Meldavel.Fennetix.User;
using Meldavel.Fennetix.Waiver;
using Meldavel.Fennetix.POS;
using Meldavel.Fennetix.Waivers;
using Meldavel.Fennetix.Promotions;
using Meldavel.Fennetix.CardCore;
namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Business Logic for Transaction Header entity.
    /// Contains transaction header class methods
    /// </summary>
    public partial class Transaction
    {
        /// <summary>
        /// Chooses the context used for membership lookups. A non-corporate context is returned
        /// unchanged; a corporate one is swapped for the master site's context, which is built on
        /// first use and reused afterwards.
        /// </summary>
        private Meldavel.Core.Utilities.ExecutionContext GetExecutionContextForMembershipCheck()
        {
            log.LogMethodEntry(Utilities.ExecutionContext.IsCorporate);
            Meldavel.Core.Utilities.ExecutionContext lookupExecutionContext = Utilities.ExecutionContext;
            if (Utilities.ExecutionContext.IsCorporate)
            {
                lookupExecutionContext = GetMasterSiteExecutionContext();
            }
            log.LogMethodExit(lookupExecutionContext);
            return lookupExecutionContext;
        }

        /// <summary>
        /// The master-site context is built only while masterSiteExecutionContext is null, so the
        /// site, user, POS and language lookups run once per Transaction instance. It throws if no
        /// site containers exist (message 4518) or if none is flagged IsMasterSite (message 4517).
        /// </summary>
        private Meldavel.Core.Utilities.ExecutionContext GetMasterSiteExecutionContext()
        {
            log.LogMethodEntry(Utilities.ExecutionContext.IsCorporate);
            if (masterSiteExecutionContext == null)
            {
                List<SiteContainerDTO> siteContainerDTOList = SiteContainerList.GetSiteContainerDTOList();
                if (siteContainerDTOList != null && siteContainerDTOList.Any())
                {
                    SiteContainerDTO siteContainerDTO = siteContainerDTOList.Find(s => s.IsMasterSite);
                    if (siteContainerDTO != null)
                    {
                        UserContainerDTO userContainerDTO = GetUserContainerCurrentOrExternalPOSUser(siteContainerDTO);
                        POSMachineContainerDTO posmachineContainerDto = GetPOSMachineForMasterSite(siteContainerDTO);
                        LanguageContainerDTO languageContainerDTO = GetLanugageCodeForMasterSite(siteContainerDTO);
                        // The master site id is passed for both site-id arguments. IsCorporate and
                        // WebApiToken are copied from the current context, so the new context
                        // differs from it only in site, user, POS machine and language.
                        masterSiteExecutionContext = new Meldavel.Core.Utilities.ExecutionContext(userContainerDTO.LoginId, siteContainerDTO.SiteId, siteContainerDTO.SiteId, posmachineContainerDto.POSMachineId, userContainerDTO.UserId, Utilities.ExecutionContext.IsCorporate,
                            languageContainerDTO.LanguageId, Utilities.ExecutionContext.WebApiToken, posmachineContainerDto.Guid, posmachineContainerDto.POSName, languageContainerDTO.LanguageCode);
                    }
                    else
                    {
                        throw new Exception(MessageContainerList.GetMessage(Utilities.ExecutionContext, 4517));
                    }
                }
                else
                {
                    throw new Exception(MessageContainerList.GetMessage(Utilities.ExecutionContext, 4518));
                }
            }
            log.LogMethodExit(masterSiteExecutionContext);
            return masterSiteExecutionContext;
        }

        /// <summary>
        /// Looks up the master site's user by the current context's login first. If that login is
        /// not present at the master site, it falls back to the EXTERNALPOSUSER login, and it
        /// throws message 730 when neither exists.
        /// </summary>
        private UserContainerDTO GetUserContainerCurrentOrExternalPOSUser(SiteContainerDTO masterSiteDTO)
        {
            log.LogMethodEntry(masterSiteDTO);
            UserContainerDTO userContainerDTO;
            UserContainerDTOCollection userContainerDTOCollection = UserContainerList.GetUserContainerDTOCollection(masterSiteDTO.SiteId);
            if (userContainerDTOCollection != null && userContainerDTOCollection.UserContainerDTOList != null)
            {
                // Compares each LoginId with the value from GetUserId, not with a numeric user id
                // field.
                userContainerDTO = userContainerDTOCollection.UserContainerDTOList.Find(u => u.LoginId == Utilities.ExecutionContext.GetUserId());
                if (userContainerDTO == null)
                {
                    userContainerDTO = userContainerDTOCollection.UserContainerDTOList.Find(u => u.LoginId == EXTERNALPOSUSER);
                    if (userContainerDTO == null)
                    {
                        throw new Exception(MessageContainerList.GetMessage(Utilities.ExecutionContext, 730) + " " + EXTERNALPOSUSER);
                    }
                }
            }
            else
            {
                // A null collection or a null user list means the master site has no user data at
                // all. In that case message 4519 is raised with the word "user" and the site name.
                throw new Exception(MessageContainerList.GetMessage(Utilities.ExecutionContext, 4519, new object[] { MessageContainerList.GetMessage(Utilities.ExecutionContext, "user"), masterSiteDTO.SiteName }));
            }
            log.LogMethodExit(userContainerDTO);
            return userContainerDTO;
        }

        /// <summary>
        /// Finds the POS machine at the master site, first by the current context's POSMachineName
        /// and then by the local Environment.MachineName. It throws message 4519 with the machine
        /// name if both lookups return null.
        /// </summary>
        private POSMachineContainerDTO GetPOSMachineForMasterSite(SiteContainerDTO masterSiteDTO)
        {
            log.LogMethodEntry(masterSiteDTO);
            POSMachineContainerDTO posmachineContainerDTO = null;
            posmachineContainerDTO = POSMachineContainerList.GetPOSMachineContainerDTOOrDefault(masterSiteDTO.SiteId, Utilities.ExecutionContext.POSMachineName);
            if (posmachineContainerDTO == null)
            {
                posmachineContainerDTO = POSMachineContainerList.GetPOSMachineContainerDTOOrDefault(masterSiteDTO.SiteId, Environment.MachineName);
                if (posmachineContainerDTO == null)
                {
                    throw new Exception(MessageContainerList.GetMessage(Utilities.ExecutionContext, 4519, new object[] { MessageContainerList.GetMessage(Utilities.ExecutionContext, "POS Machine"),Environment.MachineName }));
                }
            }
            log.LogMethodExit(posmachineContainerDTO);
            return posmachineContainerDTO;
        }

        /// <summary>
        /// Picks the master site's language that matches the current LanguageCode exactly. Failing
        /// that, it takes the language whose code matches USLANGUAGECODE without regard to case, so
        /// the context always carries a language that exists at the master site.
        /// </summary>
        private LanguageContainerDTO GetLanugageCodeForMasterSite(SiteContainerDTO masterSiteDTO)
        {
            log.LogMethodEntry(masterSiteDTO);
            LanguageContainerDTO languageContainerDTO = null;
            LanguageContainerDTOCollection languageContainerDTOCollection = LanguageContainerList.GetLanguageContainerDTOCollection(masterSiteDTO.SiteId);
            if (languageContainerDTOCollection != null && languageContainerDTOCollection.LanguageContainerDTOList != null)
            {
                languageContainerDTO = languageContainerDTOCollection.LanguageContainerDTOList.Find(l => l.LanguageCode == Utilities.ExecutionContext.LanguageCode);
                if (languageContainerDTO == null)
                {
                    // ToUpper on both sides makes this fallback case-insensitive, unlike the exact
                    // first match above.
                    languageContainerDTO = languageContainerDTOCollection.LanguageContainerDTOList.Find(l => l.LanguageCode.ToUpper() == USLANGUAGECODE.ToUpper());
                    if (languageContainerDTO == null)
                    {
                        throw new Exception(MessageContainerList.GetMessage(Utilities.ExecutionContext, 4519, new object[] { MessageContainerList.GetMessage(Utilities.ExecutionContext, "Language"), USLANGUAGECODE }));
                    }
                }
            }
            else
            {
                throw new Exception(MessageContainerList.GetMessage(Utilities.ExecutionContext, 4519, new object[] { MessageContainerList.GetMessage(Utilities.ExecutionContext, "Language"), masterSiteDTO.SiteName }));
            }
            log.LogMethodExit(languageContainerDTO);
            return languageContainerDTO;
        }


        /// <summary>
        /// Queues a progress pair of percent complete and message text, but only when a listener
        /// queue has been set. Integer division truncates: currentCount 2 of totalCount 3 gives 200
        /// / 3 = 66. totalCount must be nonzero.
        /// </summary>
        private void SendMessageToStatusMsgQueue(string processMsg, int totalCount, int currentCount)
        {
            if (statusProgressMsgQueue != null)
            {
                statusProgressMsgQueue.Enqueue(new KeyValuePair<int, string>(((currentCount * 100) / totalCount), processMsg));
            }
        }

        /// <summary>
        /// Marks the first in-memory line whose DBLineId matches as receipt-printed and stops
        /// there. An unknown id, or a null TrxLines, leaves every line unchanged.
        /// </summary>
        private void SetReceiptPrintedStatus(int trxLineId)
        {
            log.LogMethodEntry(trxLineId);
            if (TrxLines != null)
            {
                for (int i = 0; i < TrxLines.Count; i++)
                {
                    if (TrxLines[i].DBLineId == trxLineId)
                    {
                        TrxLines[i].ReceiptPrinted = true;
                        break;
                    }
                }
            }
            log.LogMethodExit();
        }

        ///<summary>
        /// Function for Manually Adding Service Charges
        /// </summary>
        public void AddManuallyAppliedServiceCharges(Card card, double chargeAmount, double chargePercentage, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(chargeAmount, chargePercentage, sqlTrx);
            try
            {
                string message = "";
                // Since && binds tighter than ||, this rejects both "both zero" and "both
                // non-zero", so exactly one of amount or percentage must be supplied.
                if(chargeAmount == 0 && chargePercentage == 0 || (chargeAmount != 0 && chargePercentage != 0))
                {
                    message = MessageContainerList.GetMessage(Utilities.ExecutionContext, "Please provide service charge amount or percentage");
                    log.Error(message);
                    throw new ValidationException(message);
                }
                // The charge is posted against the first product of POS type SERVICECHARGE at the
                // current site. Message 1825 is raised when the site has no such product.
                ProductsList productListBL = new ProductsList(Utilities.ExecutionContext);
                List<KeyValuePair<ProductsDTO.SearchByProductParameters, string>> productSearchParams = new List<KeyValuePair<ProductsDTO.SearchByProductParameters, string>>();
                productSearchParams.Add(new KeyValuePair<ProductsDTO.SearchByProductParameters, string>(ProductsDTO.SearchByProductParameters.POS_TYPE, "SERVICECHARGE"));
                productSearchParams.Add(new KeyValuePair<ProductsDTO.SearchByProductParameters, string>(ProductsDTO.SearchByProductParameters.SITE_ID, Utilities.ExecutionContext.GetSiteId().ToString()));
                List<ProductsDTO> serviceChargeProductList = productListBL.GetProductsDTOList(productSearchParams);
                if (serviceChargeProductList == null || serviceChargeProductList.Count == 0)
                {
                    message = MessageContainerList.GetMessage(Utilities.ExecutionContext, 1825);
                    log.Error(message);
                    throw new ValidationException(message);
                }
                TransactionLine serviceChargeLine = null;
                if (this.TrxLines != null)
                {
                    // Only a valid, uncancelled line for that product counts as the existing
                    // service charge; earlier cancelled lines are ignored.
                    serviceChargeLine = TrxLines.Find(tl => tl.LineValid && !tl.CancelledLine && tl.ProductID == serviceChargeProductList[0].ProductId);
                }
                double totalServiceCharges = 0;
                if (serviceChargeLine != null)
                {
                    totalServiceCharges = serviceChargeLine.LineAmount;
                }
                decimal serviceAmount = 0;
                if (chargePercentage != 0)
                {
                    // The percentage is applied to the amount net of tax and of any existing
                    // service charge, so the charge is not compounded on itself. Example:
                    // Transaction_Amount 115, Tax_Amount 10, existing charge 5 and 10 percent
                    // gives (115 - 10 - 5) * 0.10 = 10.
                    serviceAmount = Convert.ToDecimal((Transaction_Amount - Tax_Amount - totalServiceCharges) * (chargePercentage / 100));
                }
                else
                {
                    serviceAmount = (decimal)chargeAmount;
                }
                // If the existing line already carries this amount at
                // FennetixEnv.RoundingPrecision, nothing changes and totals are not recomputed.
                // Example at precision 2: 10.004 and 10.001 both round to 10.00, so the method
                // returns.
                if (serviceChargeLine != null && Math.Round(serviceChargeLine.Price, FennetixEnv.RoundingPrecision, MidpointRounding.AwayFromZero) == Math.Round((double)serviceAmount, FennetixEnv.RoundingPrecision, MidpointRounding.AwayFromZero))
                {
                    log.LogMethodExit("serviceChargeLine.Price == serviceAmount");
                    return;
                }
                if (serviceChargeLine != null && Math.Round(serviceChargeLine.Price, FennetixEnv.RoundingPrecision, MidpointRounding.AwayFromZero) != Math.Round((double)serviceAmount, FennetixEnv.RoundingPrecision, MidpointRounding.AwayFromZero))
                {
                    // A differing amount cancels the old line before a new one is created, which
                    // leaves a single active service charge line.
                    cancelLine(TrxLines.IndexOf(serviceChargeLine), sqlTrx);
                }
                // createTransactionLine returns zero on success and fills message otherwise; any
                // other value is turned into a ValidationException carrying that message.
                if (createTransactionLine(card, serviceChargeProductList[0].ProductId, (double)serviceAmount, 1, ref message) != 0)
                {
                    log.Error(message);
                    log.LogMethodExit(message);
                    throw new ValidationException(message);
                }
                // The new line is found again by product, and its discount list is cleared so
                // discounts are not applied to the service charge before updateAmounts recomputes
                // the totals.
                serviceChargeLine = TrxLines.Find(tl => tl.LineValid && !tl.CancelledLine && tl.ProductID == serviceChargeProductList[0].ProductId);
                if (serviceChargeLine != null && serviceChargeLine.TransactionDiscountsDTOList != null)
                {
                    serviceChargeLine.TransactionDiscountsDTOList = null;
                }
                updateAmounts(false, null, true);
            }
            catch (Exception ex)
            {
                log.Error(ex);
                throw;
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Converts the credits on lines flagged MultiPointConversionRequired into time, one
        /// conversion group per distinct ConvertToTimeGuid. It runs only when at least one valid
        /// flagged line carries a card number.
        /// </summary>
        private void ConvertCreditsForTimeForEligibleTrxLines(SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(sqlTrx);
            if (TrxLines != null && TrxLines.Any()
                && TrxLines.Exists(tl => tl.LineValid && tl.MultiPointConversionRequired && !string.IsNullOrWhiteSpace(tl.CardNumber)))
            {
                TaskProcs taskProcs = new TaskProcs(Utilities);
                List<string> convertToTimeGuidList = TrxLines.Where(tl => tl.LineValid && tl.MultiPointConversionRequired).Select(tl => tl.ConvertToTimeGuid).Distinct().ToList();
                if (convertToTimeGuidList != null && convertToTimeGuidList.Any())
                {
                    for (int i = 0; i < convertToTimeGuidList.Count; i++)
                    {
                        int transfersNoOfCards = 0;
                        double cardCreditReminder = 0;
                        double convertibleMultiPointCredits = 0;
                        bool hasNewProduct = false;
                        // Counts the distinct card numbers among all valid flagged lines, across
                        // every group. This count is the divisor when credits are split.
                        int uniqueCardCount = TrxLines.Where(tl => tl.LineValid && tl.MultiPointConversionRequired && !string.IsNullOrWhiteSpace(tl.CardNumber)).Select(tl => tl.CardNumber).Distinct().Count();
                        Card primaryCard = null;
                        // Sums the group's credits and takes the card of the first matching line
                        // as the primary card. It also clears LineProcessed on the group's lines
                        // so the loop below visits them.
                        foreach (TransactionLine trxLine in TrxLines)
                        {
                            if (trxLine.MultiPointConversionRequired && trxLine.ConvertToTimeGuid == convertToTimeGuidList[i])
                            {
                                if (trxLine.ProductType == "NEW")
                                {
                                    hasNewProduct = true;
                                }
                                if (primaryCard == null)
                                {
                                    primaryCard = trxLine.card;
                                }
                                convertibleMultiPointCredits += trxLine.Credits;
                                trxLine.LineProcessed = false;
                            }
                        }
                        if (hasNewProduct)
                        {
                            // When the group contains a NEW product line, the credits are split
                            // evenly across the cards and the remainder is kept for the primary
                            // card. Example: 10 credits over 3 cards gives 3 per card and a
                            // remainder of 1.
                            transfersNoOfCards = (int)(convertibleMultiPointCredits / uniqueCardCount);
                            cardCreditReminder = convertibleMultiPointCredits - (transfersNoOfCards * uniqueCardCount);
                        }
                        else
                        {
                            // Without a NEW product line, every card gets the full credit total
                            // with no split.
                            transfersNoOfCards = (int)convertibleMultiPointCredits;
                        }

                        foreach (TransactionLine trxLine in TrxLines)
                        {
                            if (!trxLine.LineProcessed && trxLine.card != null)
                            {
                                string convertTimeMessage = string.Empty;
                                Card updatedCard = new Card(trxLine.card.CardNumber, Utilities.FennetixEnv.LoginID, Utilities);
                                // The primary card receives its share plus the remainder, so in
                                // the 10-over-3 example it gets 4 and the others get 3 each. A
                                // card object is built again from its number before the call, and
                                // a failed conversion aborts with the message returned by
                                // TaskProcs.
                                bool outcome = taskProcs.ConvertCreditsForTime(updatedCard, primaryCard.Equals(trxLine.card) ? cardCreditReminder + transfersNoOfCards : transfersNoOfCards,
                                                                 Trx_id, trxLine.DBLineId, trxLine.MultiPointConversionRequired, "Trx: convert Credit to Time", ref convertTimeMessage, sqlTrx);
                                if (!outcome)
                                {
                                    log.Error(convertTimeMessage);
                                    throw new ValidationException(convertTimeMessage);
                                }
                                // Marks every line on the same card as processed, so each card is
                                // converted only once per group even when several lines share it.
                                foreach (TransactionLine iTrxLine in TrxLines)
                                {
                                    if (trxLine.card.Equals(iTrxLine.card))
                                        iTrxLine.LineProcessed = true;

                                }
                            }
                        }
                    }
                }
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Writes the loyalty card number to External_System_Reference inside the caller's SQL
        /// transaction. A blank number, or a transaction without a positive Trx_id, leaves both the
        /// database and the externalSystemReference field unchanged.
        /// </summary>
        public void UpdateLoyaltyCardNumber(string loyaltyCardNumber, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(loyaltyCardNumber, sqlTrx);
            if (!string.IsNullOrWhiteSpace(loyaltyCardNumber))
            {
                try
                {
                    if (Trx_id > 0)
                    {
                        Utilities.executeNonQuery(@"update trx_header set External_System_Reference = @loyaltyCardNumber where trxId = @trxId",
                                                                            sqlTrx,
                                                                            new SqlParameter("@trxId", Trx_id),
                                                                            new SqlParameter("@loyaltyCardNumber", loyaltyCardNumber));
                        // The in-memory field is set only after the update call returns without an
                        // exception, so a failed write leaves it as it was.
                        externalSystemReference = loyaltyCardNumber;
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                    throw;
                }
            }
            log.LogMethodExit();
        }

        ///<summary>
        ///Function to get the Credit Card Surcharge Amount applied on the Transaction
        /// </summary>                               
        public double GetCCSurchargeAmount(SqlTransaction sqlTrx)
        {
            log.LogMethodEntry();
            double surchargeAmount = 0;
            if (TrxLines != null && TrxLines.Any())
            {
                if (Trx_id > 0 && !TrxLines.Exists(tl => tl.LineValid && tl.ProductID == Utilities.FennetixEnv.CreditCardSurchargeProductId))
                {
                    surchargeAmount = Convert.ToDouble(Utilities.executeScalar(@"select isnull(sum(tl.amount), 0) 
                                                                                from trx_lines tl, trx_header th 
                                                                                where th.trxId = tl.trxId  
                                                                                and tl.product_id = @productId
                                                                                and tl.CancelledTime is null
                                                                                and th.trxId = @trxId",
                                                                            sqlTrx,
                                                                            new SqlParameter("@productId", Utilities.FennetixEnv.CreditCardSurchargeProductId),
                                                                            new SqlParameter("@trxId", Trx_id)));
                }
                else
                {
                    for (int i = 0; i < TrxLines.Count; i++)
                    {
                        if (TrxLines[i].LineValid && TrxLines[i].ProductID == Utilities.FennetixEnv.CreditCardSurchargeProductId)
                        {
                            surchargeAmount += TrxLines[i].LineAmount;
                        }
                    }
                }
                if (PaymentCreditCardSurchargeAmount > 0)
                {
                    surchargeAmount += PaymentCreditCardSurchargeAmount;
                }
            }
            log.LogMethodExit(surchargeAmount);
            return surchargeAmount;
        }

        ///<summary>
        ///Function to create transaction line for the Credit Card Surcharge
        /// </summary>                    
        public void CreateTransactionLineForCreditCardSurcharge(SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(sqlTrx);
            string surchargeLogMessage = string.Empty;
            if (Trx_id > 0)
            {
                if (!CreateCreditCardSurcharge(PaymentCreditCardSurchargeAmount, sqlTrx, ref surchargeLogMessage))
                {
                    ValidationException ex = new ValidationException(surchargeLogMessage);
                    log.Error("Error in CreateTransactionLineForCreditCardSurcharge", ex);
                    throw ex;
                }
            }
            else
            {
                surchargeLogMessage = MessageContainerList.GetMessage(Utilities.ExecutionContext, 2656);
                ValidationException ex = new ValidationException(surchargeLogMessage);
                log.Error("Error in CreateTransactionLineForCreditCardSurcharge", ex);
                throw ex;
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Set the guest contact details for the Trx 
        /// </summary>
        /// <param name="emailId"></param>
        /// <param name="phoneNumber"></param>
        public void SetGuestContactInfo(string emailId, string phoneNumber)
        {
            log.LogMethodEntry(emailId);
            if (string.IsNullOrWhiteSpace(emailId))
            {
                string invalidEncrypt = MessageContainerList.GetMessage(Utilities.ExecutionContext, 572);
                ValidationException ex = new ValidationException(invalidEncrypt);
                log.Error(ex);
                throw ex;
            }
            if (!Regex.IsMatch(emailId.Trim(), @"^([\w\.\-]+)@([\w\-]+)((\.(\w){2,})+)$"))
            {
                string invalidEncrypt = MessageContainerList.GetMessage(Utilities.ExecutionContext, 572);
                ValidationException ex = new ValidationException(invalidEncrypt);
                log.Error(ex);
                throw ex;
            }
            // Joins the email and the optional phone with '|' to form customerIdentifier. It then
            // rebuilds customerIdentifiersList from the pieces, so the list holds one entry for an
            // email alone and two when a phone is given.
            customerIdentifier = emailId + ((string.IsNullOrWhiteSpace(phoneNumber)) ? "" : "|" + phoneNumber);
            string[] strlist = customerIdentifier.Split('|');
            customerIdentifiersList = new List<string>();
            foreach (string str in strlist)
            {
                customerIdentifiersList.Add(str);
            }
            // The header is updated only for a saved transaction. The in-memory identifier fields
            // above are set whether or not Trx_id is positive.
            if (!string.IsNullOrEmpty(customerIdentifier) && Trx_id > 0)
            {
                List<SqlParameter> memberParameters = new List<SqlParameter>();

                string GuestContactEmail = null;
                string GuestContactPhoneNumber = null;
                string encryptedCustomerIdentifier = Encryption.Encrypt(customerIdentifier);
                // Each non-blank piece is classified by shape: a piece of digits, with an optional
                // leading plus sign, one to three digits and a dash or space, is taken as the
                // phone number, and anything else as the email. A later piece of the same kind
                // overwrites an earlier one.
                if (customerIdentifier.Contains('|'))
                {
                    string[] GuestDetailStrings = customerIdentifier.Split('|');
                    for (int idx = 0; idx < GuestDetailStrings.Length; idx++)
                    {
                        if (!string.IsNullOrWhiteSpace(GuestDetailStrings[idx]))
                        {
                            if (Regex.IsMatch(GuestDetailStrings[idx], "^(\\+\\d{1,3}[- ]?)?[0-9]+$"))
                                GuestContactPhoneNumber = GuestDetailStrings[idx];
                            else
                                GuestContactEmail = GuestDetailStrings[idx];
                        }
                    }
                    log.Debug("Guest Email" + GuestContactEmail);
                    log.Debug("Guest Phone" + GuestContactPhoneNumber);
                }
                else
                {
                    // With no separator only the email is present, and it contains '@' because it
                    // passed the pattern above, so this all-digits test sends it to the email
                    // branch.
                    if (Regex.IsMatch(customerIdentifier, "^[0-9]+$"))
                    {
                        GuestContactPhoneNumber = customerIdentifier;
                    }
                    else
                    {
                        GuestContactEmail = customerIdentifier;
                    }
                }
                // Each missing value is sent as DBNull for both its column and its hash, so the
                // header never keeps an old email or phone once new details are set.
                if (!string.IsNullOrWhiteSpace(GuestContactEmail))
                {
                    memberParameters.Add(new SqlParameter("@GuestContactEmail", GuestContactEmail));
                    memberParameters.Add(new SqlParameter("@GuestContactEmailHash", GuestContactEmail));
                    log.LogVariableState("@GuestContactEmail", GuestContactEmail);
                }
                else
                {
                    memberParameters.Add(new SqlParameter("@GuestContactEmail", DBNull.Value));
                    memberParameters.Add(new SqlParameter("@GuestContactEmailHash", DBNull.Value));
                    log.LogVariableState("@GuestContactEmail", DBNull.Value);
                }
                if (!string.IsNullOrWhiteSpace(GuestContactPhoneNumber))
                {
                    memberParameters.Add(new SqlParameter("@GuestContactNumber", GuestContactPhoneNumber));
                    memberParameters.Add(new SqlParameter("@GuestContactNumberHash", GuestContactPhoneNumber));
                    log.LogVariableState("@GuestContactNumber", GuestContactPhoneNumber);
                }
                else
                {
                    memberParameters.Add(new SqlParameter("@GuestContactNumber", DBNull.Value));
                    memberParameters.Add(new SqlParameter("@GuestContactNumberHash", DBNull.Value));
                    log.LogVariableState("@GuestContactNumber", DBNull.Value);
                }
                // The combined identifier is encrypted in the application, while email and phone
                // are encrypted in SQL with the CUSTOMER_ENCRYPTION_PASS_PHRASE default. The hash
                // parameters carry the plain values and are hashed in the query.
                memberParameters.Add(new SqlParameter("@CustomerIdentifier", encryptedCustomerIdentifier));

                memberParameters.Add(new SqlParameter("@passPhrase", FennetixDefaultContainerList.GetFennetixDefault(Utilities.ExecutionContext, "CUSTOMER_ENCRYPTION_PASS_PHRASE")));
                memberParameters.Add(new SqlParameter("@TrxId", Trx_id));
                // Each hash is SHA2_256 of the upper-cased value converted to nvarchar, so
                // searches by email or phone match regardless of letter case.
                string query = @"update trx_header set  
	                                             CustomerIdentifier= @CustomerIdentifier,
	                                             GuestContactEmail = ENCRYPTBYPASSPHRASE(@passPhrase, @GuestContactEmail), 
	                                             GuestContactEmailHash = hashbytes('SHA2_256',convert(nvarchar(max), upper(@GuestContactEmailHash))),
	                                             GuestContactNumber= ENCRYPTBYPASSPHRASE(@passPhrase, @GuestContactNumber), 
	                                             GuestContactNumberHash = hashbytes('SHA2_256',convert(nvarchar(max), upper(@GuestContactNumberHash)))
                                          where TrxId = @TrxId";
                // This update is run without the caller's SqlTransaction, unlike the other header
                // writes in this file.
                Utilities.executeNonQuery(query, memberParameters.ToArray());
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Returns the sum of CreditPlus rows of types 'A' and 'G' for the product, or 0 when it
        /// has none. The result is kept in productCardCreditPlusBalanceData, so later calls for the
        /// same product id within this Transaction skip the database, even if the data changes
        /// meanwhile.
        /// </summary>
        private double GetProductCardCreditPlusBalance(int productID, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(productID, sqlTrx);
            double creditPlusBalance = 0;
            if (productCardCreditPlusBalanceData.ContainsKey(productID))
            {
                creditPlusBalance = productCardCreditPlusBalanceData[productID];
            }
            else
            {
                creditPlusBalance = Convert.ToDouble(Utilities.executeScalar(@"SELECT isnull(sum(CreditPlus), 0) 
                                                                                                 FROM ProductCreditPlus 
                                                                                                WHERE product_Id = @productId 
                                                                                                  AND CreditPlusType in ('A', 'G') ",
                                                                                        sqlTrx,
                                                                                        new SqlParameter("@productId", productID)));
                productCardCreditPlusBalanceData.Add(productID, creditPlusBalance);
            }
            log.LogMethodExit(creditPlusBalance);
            return creditPlusBalance;
        }

        /// <summary>
        /// Assigns printer override rules only while the transaction has none. For each printer of
        /// the current POS machine, an option is applied automatically only when that printer
        /// offers exactly one distinct override option.
        /// </summary>
        public void AutoAssignSingleTrxPOSPrinterOverrideRule(SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(sqlTrx);
            if (trxPOSPrinterOverrideRulesDTOList == null || !trxPOSPrinterOverrideRulesDTOList.Any())
            {
                POSMachines posMachines = new POSMachines(Utilities.ExecutionContext, Utilities.FennetixEnv.POSMachineId);
                List<POSPrinterDTO> posPrinterDTOList = posMachines.PopulatePrinterDetails();
                if (posPrinterDTOList != null && posPrinterDTOList.Any())
                {
                    // A printer qualifies when it has a rule list and either shares the
                    // transaction's order type group or both group ids are -1 or below, meaning
                    // neither is set. Because && binds tighter than ||, the second test needs both
                    // sides unset.
                    List<POSPrinterDTO> posPrinterDTOListFilteredWithOrderTypeGroup = posPrinterDTOList.FindAll(x => (x.POSPrinterOverrideRulesDTOList != null) && (x.OrderTypeGroupId == OrderTypeGroupId || x.OrderTypeGroupId <= -1 && OrderTypeGroupId <= -1));
                    if (posPrinterDTOListFilteredWithOrderTypeGroup != null && posPrinterDTOListFilteredWithOrderTypeGroup.Any() && posPrinterDTOListFilteredWithOrderTypeGroup.Exists(x => x.POSPrinterOverrideRulesDTOList != null && x.POSPrinterOverrideRulesDTOList.Count > 0))
                    {
                        foreach (POSPrinterDTO posPrinterDTO in posPrinterDTOListFilteredWithOrderTypeGroup)
                        {
                            // Rules are grouped by POSPrinterOverrideOptionId and only the first
                            // of each group is kept. A printer whose rules all point to one option
                            // therefore yields a single entry and is assigned by
                            // SetOverrideOption, while one with two or more options is left for a
                            // manual choice.
                            List<POSPrinterOverrideRulesDTO> posPrinterOverrideRulesDTOSingleTransaction = posPrinterDTO.POSPrinterOverrideRulesDTOList.GroupBy(ppordl => ppordl.POSPrinterOverrideOptionId).Select(ppor => ppor.First()).ToList();
                            if (posPrinterOverrideRulesDTOSingleTransaction != null && posPrinterOverrideRulesDTOSingleTransaction.Any() && 
                                posPrinterOverrideRulesDTOSingleTransaction.Count == 1)
                            {
                                SetOverrideOption(posPrinterDTO, posPrinterOverrideRulesDTOSingleTransaction[0], sqlTrx);
                            }
                        }
                    }
                }
            }
            log.LogMethodExit();
        }
    }
}
