/*
 * Part of the Transaction class that saves subscription data, checks subscription card payments,
 * and manages the printer override rules attached to the transaction. Adding or saving a rule runs
 * ValidateTrxPosPrinterOverride. That call loads and caches the FISCAL_OPTION_VALIDATION_LOOKUP
 * values, may assign a default customer found through FISCAL_CUSTOMER_VALIDATION_LOOKUP, and then
 * checks customer profile and address properties by reflection through ValidateItem and
 * ValidateProperty. The transaction's customerDTO field is shared state here:
 * AssignDefaultCustomer can set it, and the validators read it. The rest of the file checks
 * whether reversals cover every active line, resets overridden waivers, and caches a game
 * queue-setup flag.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.User;
using Meldavel.Fennetix.Customer;
using Meldavel.Fennetix.Maintenance;
using Meldavel.Fennetix.POS;
using Meldavel.Fennetix.logging;
using Meldavel.Fennetix.Waiver;
using Meldavel.Fennetix.Device.PaymentGateway;
using Meldavel.Fennetix.Languages;
using Meldavel.Fennetix.Site;
using System.Reflection;
using System.Threading;
using Meldavel.Fennetix.Device.PrintTemplateLayout;
using Meldavel.Fennetix.Promotions;
using Meldavel.Fennetix.Device;
using Meldavel.Fennetix.Printer;
using Meldavel.Fennetix.Product;
using Meldavel.Fennetix.Game;

namespace Meldavel.Fennetix.Transaction
{
    public partial class Transaction
    {
        /// <summary>
        /// Links a line's subscription header to this transaction and saves it inside
        /// TrxTransacation. lineNumber becomes the header's TransactionLineId. When
        /// closeTransaction is true it can also save a pending customer, and it refuses to save a
        /// header that has no customer.
        /// </summary>
        void SaveSubscriptionDetails(TransactionLine trxLine, int lineNumber, bool closeTransaction, SqlTransaction TrxTransacation)
        {
            log.LogMethodEntry(trxLine, lineNumber, closeTransaction, TrxTransacation);
            if (trxLine.SubscriptionHeaderDTO != null)
            {
                trxLine.SubscriptionHeaderDTO.TransactionId = Trx_id;
                trxLine.SubscriptionHeaderDTO.TransactionLineId = lineNumber;
                // In "F" mode every billing schedule row gets the transaction and line ids. In any
                // other mode only the first row is stamped, and only when
                // SourceSubscriptionHeaderId is -1.
                if (trxLine.SubscriptionHeaderDTO.SelectedPaymentCollectionMode == "F")
                {
                    for (int i = 0; i < trxLine.SubscriptionHeaderDTO.SubscriptionBillingScheduleDTOList.Count; i++)
                    {
                        trxLine.SubscriptionHeaderDTO.SubscriptionBillingScheduleDTOList[i].TransactionId = Trx_id;
                        trxLine.SubscriptionHeaderDTO.SubscriptionBillingScheduleDTOList[i].TransactionLineId = lineNumber;
                    }
                }
                else
                {
                    if (trxLine.SubscriptionHeaderDTO.SourceSubscriptionHeaderId == -1)
                    {
                        trxLine.SubscriptionHeaderDTO.SubscriptionBillingScheduleDTOList[0].TransactionId = Trx_id;
                        trxLine.SubscriptionHeaderDTO.SubscriptionBillingScheduleDTOList[0].TransactionLineId = lineNumber;
                    }
                }

                // Picks a customer that has not been saved yet (Id == -1). The primary card's
                // customer is tried before the transaction's own customer.
                CustomerDTO customerDTO = PrimaryCard != null && PrimaryCard.customerDTO != null && PrimaryCard.customerDTO.Id == -1 ? PrimaryCard.customerDTO :
                                   this.customerDTO != null && this.customerDTO.Id == -1 ? this.customerDTO : null;
                // The customer is saved only on close, so an open transaction can carry a
                // subscription before its customer exists in the database.
                if (closeTransaction && customerDTO != null && customerDTO.Id == -1)
                {
                    SaveCustomer(TrxTransacation);
                }
                if (trxLine.SubscriptionHeaderDTO.SourceSubscriptionHeaderId == -1)
                {
                    // Card details are stored only for headers with no source header. The returned
                    // id replaces CustomerCreditCardsId on the header.
                    int customerCreditCardId = SaveCustomerCreditCardDetailsForSubscription(trxLine, closeTransaction, TrxTransacation);
                    trxLine.SubscriptionHeaderDTO.CustomerCreditCardsId = customerCreditCardId;
                }

                // This second pick looks for an already saved customer (Id > -1). It runs after
                // SaveCustomer and the card step, so any Id those calls set is seen here.
                CustomerDTO customerDTOInTrx = PrimaryCard != null && PrimaryCard.customerDTO != null && PrimaryCard.customerDTO.Id > -1 ? PrimaryCard.customerDTO :
                                   this.customerDTO != null && this.customerDTO.Id > -1 ? this.customerDTO : null;

                // An existing CustomerId is kept. Only an unset one (-1) is filled from the
                // transaction, and it stays -1 if no saved customer is found.
                if (trxLine.SubscriptionHeaderDTO.CustomerId == -1)
                {
                    trxLine.SubscriptionHeaderDTO.CustomerId = customerDTOInTrx != null ? customerDTOInTrx.Id : -1;
                }
                if (trxLine.SubscriptionHeaderDTO.CustomerContactId == -1)
                {
                    // Contact choice: the first active PHONE contact with a non-blank Attribute1,
                    // else the first such EMAIL contact, else -1.
                    ContactDTO contactDTO = customerDTOInTrx != null
                                            && customerDTOInTrx.ContactDTOList != null
                                            && customerDTOInTrx.ContactDTOList.Any()
                                                ? customerDTOInTrx.ContactDTOList.Find(cont => cont.IsActive && cont.ContactType == ContactType.PHONE && !string.IsNullOrWhiteSpace(cont.Attribute1))
                                                : null;
                    if (contactDTO == null)
                    {
                        contactDTO = customerDTOInTrx != null && customerDTOInTrx.ContactDTOList != null
                                                                && customerDTOInTrx.ContactDTOList.Any()
                                                ? customerDTOInTrx.ContactDTOList.Find(cont => cont.IsActive && cont.ContactType == ContactType.EMAIL && !string.IsNullOrWhiteSpace(cont.Attribute1))
                                                : null;
                    }
                    trxLine.SubscriptionHeaderDTO.CustomerContactId = contactDTO != null ? contactDTO.Id : -1;
                }
                // Only closing requires a customer. An open transaction may save the header with
                // CustomerId still -1.
                if (closeTransaction)
                {
                    if (trxLine.SubscriptionHeaderDTO.CustomerId == -1)
                    {
                        throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, 2157));
                    }
                }
                SubscriptionHeaderBL subscriptionHeaderBL = new SubscriptionHeaderBL(Utilities.ExecutionContext, trxLine.SubscriptionHeaderDTO);
                subscriptionHeaderBL.Save(TrxTransacation);
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Despite the name this returns nothing. It throws a ValidationException when the
        /// transaction has subscription products and no usable card payment, and it does nothing
        /// when there are no subscription products.
        /// </summary>
        public void HasSubScriptionPaymentDetails(SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(sqlTrx);
            if (HasSubscriptionProducts())
            {
                if (TransactionPaymentsDTOList != null && TransactionPaymentsDTOList.Any())
                {
                    // Only the first credit-card payment that is in AUTHORIZE mode or carries a
                    // customer card profile id is checked. Other qualifying payments are ignored.
                    TransactionPaymentsDTO ccTransactionPaymentsDTO = TransactionPaymentsDTOList.Find(tp => tp.paymentModeDTO != null && tp.paymentModeDTO.IsCreditCard && (tp.SubscriptionAuthorizationMode == SubscriptionAuthorizationMode.AUTHORIZE || !string.IsNullOrWhiteSpace(tp.CustomerCardProfileId)));
                    if(ccTransactionPaymentsDTO != null)
                    {
                        CCTransactionsPGWListBL cCTransactionsPGWListBL = new CCTransactionsPGWListBL();
                        List<KeyValuePair<CCTransactionsPGWDTO.SearchByParameters, string>> searchByCreditCardTransactionParameters = new List<KeyValuePair<CCTransactionsPGWDTO.SearchByParameters, string>>();
                        // Looks up gateway records for that payment's CCResponseId at the current
                        // site. An empty result means the payment was never recorded by the
                        // gateway, and 2880 is raised.
                        searchByCreditCardTransactionParameters.Add(new KeyValuePair<CCTransactionsPGWDTO.SearchByParameters, string>(CCTransactionsPGWDTO.SearchByParameters.CCRESPONSEID, ccTransactionPaymentsDTO.CCResponseId.ToString()));
                        searchByCreditCardTransactionParameters.Add(new KeyValuePair<CCTransactionsPGWDTO.SearchByParameters, string>(CCTransactionsPGWDTO.SearchByParameters.SITE_ID, Utilities.ExecutionContext.GetSiteId().ToString()));
                        List< CCTransactionsPGWDTO > ccTransactionsPGWList = cCTransactionsPGWListBL.GetCCTransactionsPGWDTOList(searchByCreditCardTransactionParameters, sqlTrx);
                        if (ccTransactionsPGWList == null || !ccTransactionsPGWList.Any())
                        {
                            throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, 2880));
                        }
                    }
                    else
                    {
                        throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, 2878));
                    }
                }
                else
                {
                    // Message 526 is raised when there are no payments at all. Message 2878 is
                    // raised when payments exist but none qualifies.
                    throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, 526));
                }
            }
            log.LogMethodExit();
        }
        /// <summary>
        /// Returns the option name of the first printer override rule only. It returns an empty
        /// string when there are no rules or that rule's option id is -1. Errors are logged and
        /// rethrown unchanged.
        /// </summary>
        public string GetInvoiceType(SqlTransaction sqlTrx = null)
        {
            log.LogMethodEntry();
            string returnValue = string.Empty;
            try
            {
                if (TrxPOSPrinterOverrideRulesDTOList != null && TrxPOSPrinterOverrideRulesDTOList.Any() && TrxPOSPrinterOverrideRulesDTOList[0].POSPrinterOverrideOptionId > -1)
                {
                    POSPrinterOverrideOptionsBL posPrinterOverrideOptionsImplementationBL = new POSPrinterOverrideOptionsBL(Utilities.ExecutionContext, TrxPOSPrinterOverrideRulesDTOList[0].POSPrinterOverrideOptionId, sqlTrx);
                    POSPrinterOverrideOptionsDTO posPrinterOverrideOptionsDTO = posPrinterOverrideOptionsImplementationBL.POSPrinterOverrideOptionsDTO;
                    returnValue = posPrinterOverrideOptionsDTO.OptionName;
                }
            }
            catch (Exception ex)
            {
                log.Error("Get Invoice Type Error", ex);
                log.LogMethodExit(null, "Throwing Exception in Get Invoice Type-" + ex.Message);
                throw;
            }
            log.LogMethodExit(returnValue);
            return returnValue;
        }

        /// <summary>
        /// Runs before the rules are persisted. Each rule's option is validated first, which can
        /// throw or assign a default customer. Each rule is then stamped with the current Trx_id,
        /// and the whole list is saved in one call inside sqlTransaction.
        /// </summary>
        public void SaveTrxPOSPrinterOverrideRulesDTOList(SqlTransaction sqlTransaction)
        {
            log.LogMethodEntry(trxPOSPrinterOverrideRulesDTOList, sqlTransaction);
            if (trxPOSPrinterOverrideRulesDTOList != null && trxPOSPrinterOverrideRulesDTOList.Any())
            {
                for (int i = 0; i < trxPOSPrinterOverrideRulesDTOList.Count; i++)
                {
                    // Because validation runs before the save, one failing rule stops the save of
                    // the whole list.
                    ValidateTrxPosPrinterOverride(trxPOSPrinterOverrideRulesDTOList[i].POSPrinterOverrideOptionId, sqlTransaction);
                    if (trxPOSPrinterOverrideRulesDTOList[i].TransactionId != Trx_id)
                    {
                        trxPOSPrinterOverrideRulesDTOList[i].TransactionId = Trx_id;
                    }
                }
                TrxPOSPrinterOverrideRulesListBL trxPOSPrinterOverrideRulesListBL = new TrxPOSPrinterOverrideRulesListBL(Utilities.ExecutionContext, trxPOSPrinterOverrideRulesDTOList, sqlTransaction);
                trxPOSPrinterOverrideRulesListBL.Save(sqlTransaction);
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Validates the rule twice: first through the rule BL's own Validate, then against the
        /// option's fiscal validation setup. Only after both pass is it added to the in-memory
        /// list; nothing is written to the database here.
        /// </summary>
        public void AddTrxPOSPrinterOverrideRulesDTO(TrxPOSPrinterOverrideRulesDTO trxPOSPrinterOverrideRulesDTO, SqlTransaction sqlTransaction)
        {
            log.LogMethodEntry(trxPOSPrinterOverrideRulesDTO, sqlTransaction);
            TrxPOSPrinterOverrideRulesBL trxPOSPrinterOverrideRulesBL = new TrxPOSPrinterOverrideRulesBL(Utilities.ExecutionContext, trxPOSPrinterOverrideRulesDTO);
            trxPOSPrinterOverrideRulesBL.Validate();
            ValidateTrxPosPrinterOverride(trxPOSPrinterOverrideRulesDTO.POSPrinterOverrideOptionId, sqlTransaction);
            if (trxPOSPrinterOverrideRulesDTOList != null && trxPOSPrinterOverrideRulesDTOList.Any())
            {
                // A rule with the same option id and OptionItemCode as an existing one is silently
                // dropped, so adding the same rule twice leaves a single entry.
                if (!trxPOSPrinterOverrideRulesDTOList.Exists(tppor => tppor.POSPrinterOverrideOptionId == trxPOSPrinterOverrideRulesDTO.POSPrinterOverrideOptionId && tppor.OptionItemCode == trxPOSPrinterOverrideRulesDTO.OptionItemCode))
                {
                    trxPOSPrinterOverrideRulesDTOList.Add(trxPOSPrinterOverrideRulesDTO);
                }
            }
            else
            {
                // A null or empty list is replaced by a fresh list, which avoids a null list on
                // the first add.
                trxPOSPrinterOverrideRulesDTOList = new List<TrxPOSPrinterOverrideRulesDTO>();
                trxPOSPrinterOverrideRulesDTOList.Add(trxPOSPrinterOverrideRulesDTO);
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Option ids of -1 or less skip all checks. Otherwise the option is loaded and, if the
        /// transaction has no customer, a default one may be assigned. The customer is then checked
        /// against the '|'-separated rules stored in the Description of the lookup value whose
        /// LookupValue equals the option name.
        /// </summary>
        private void ValidateTrxPosPrinterOverride(int posPrinterOverrideOptionId, SqlTransaction sqlTransaction)
        {
            log.LogMethodEntry(posPrinterOverrideOptionId, sqlTransaction);
            if (posPrinterOverrideOptionId > -1)
            {
                // Fills the cached lookup list first, because the matching step below reads it.
                LoadValidationFromLookup(sqlTransaction);
                POSPrinterOverrideOptionsDTO posPrinterOverrideOptionsDTO = null;
                POSPrinterOverrideOptionsBL posPrinterOverrideOptionsImplementationBL = new POSPrinterOverrideOptionsBL(Utilities.ExecutionContext, posPrinterOverrideOptionId, sqlTransaction);
                posPrinterOverrideOptionsDTO = posPrinterOverrideOptionsImplementationBL.POSPrinterOverrideOptionsDTO;

                // Unlike SaveSubscriptionDetails, this prefers the transaction's own customer over
                // the primary card's customer, whatever their Id.
                CustomerDTO customer = this.customerDTO != null ? this.customerDTO : PrimaryCard != null && PrimaryCard.customerDTO != null ? PrimaryCard.customerDTO : null;

                if (posPrinterOverrideOptionsDTO != null && customer == null)
                {
                    // A default customer is tried only when there is no customer at all. It is
                    // assigned before the field checks below, so those checks run against it.
                    AssignDefaultCustomer(posPrinterOverrideOptionsDTO.OptionName, sqlTransaction);
                }

                if (posPrinterOverrideOptionsDTO != null && peruValidationLookupValuesDTOList != null && peruValidationLookupValuesDTOList.Any() && posPrinterOverrideOptionsDTO != null && peruValidationLookupValuesDTOList.Exists(vld => vld.LookupValue == posPrinterOverrideOptionsDTO.OptionName))
                {
                    LookupValuesDTO lookupValuesDTO = peruValidationLookupValuesDTOList.First(vld => vld.LookupValue == posPrinterOverrideOptionsDTO.OptionName);
                    // Example: a Description of "Profile-A|Address-B" yields the items "Profile-A"
                    // and "Address-B", and each item is checked in order. The first failure throws
                    // and stops the rest.
                    string[] collection = lookupValuesDTO.Description.Split(new char[] { '|' });
                    foreach (string value in collection)
                    {
                        ValidateItem(value);
                    }
                }
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// An item has the form Section-PropertyName. Section must be exactly "Profile" or
        /// "Address"; any other section passes without a check. Only the first two '-' parts are
        /// read, so "Profile-A-B" checks property A.
        /// </summary>
        private void ValidateItem(string validationItem)
        {
            log.LogMethodEntry(validationItem);
            string[] validationItems = validationItem.Split(new char[] { '-' });
            // Fewer than two parts, such as "Profile", means the lookup is set up wrongly. The
            // error message names FISCAL_OPTION_VALIDATION_LOOKUP.
            if (validationItems == null || validationItems.Count() < 2)
            {
                log.Error("Invalid setup for FISCAL_OPTION_VALIDATION_LOOKUP");
                throw new Exception(MessageContainerList.GetMessage(Utilities.ExecutionContext, 2933, FISCAL_OPTION_VALIDATION_LOOKUP));
            }

            CustomerDTO customer = this.customerDTO != null ? this.customerDTO : PrimaryCard != null && PrimaryCard.customerDTO != null ? PrimaryCard.customerDTO : null;

            // Any validation item requires a customer, whatever its section. With no customer,
            // message 2934 is thrown.
            if (customer != null)
            {
                if (validationItems[0] == "Profile")
                {
                    if (customer.ProfileDTO == null)
                    {
                        log.Error("Customer profile is empty. Please enter a value.");
                        throw new Exception(MessageContainerList.GetMessage(Utilities.ExecutionContext, 2934));
                    }
                    else
                    {
                        ValidateProperty(validationItems[1], customer.ProfileDTO);
                    }
                }
                else if (validationItems[0] == "Address")
                {
                    if (customer.ProfileDTO.AddressDTOList == null || !customer.ProfileDTO.AddressDTOList.Any())
                    {
                        log.Error("Address is mandatory. Please enter a value.");
                        throw new Exception(MessageContainerList.GetMessage(Utilities.ExecutionContext, 249, "AddressLine"));
                    }
                    else
                    {
                        // Only the first address in the profile's list is checked.
                        ValidateProperty(validationItems[1], customer.ProfileDTO.AddressDTOList[0]);
                    }
                }
            }
            else
            {
                log.Error("Customer must be selected for the transaction");
                throw new Exception(MessageContainerList.GetMessage(Utilities.ExecutionContext, 2934));
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Finds the named public property on the profile by reflection, and throws message 249
        /// with that name when the property does not exist or its value turns into a null or empty
        /// string. Convert.ToString gives an empty string for null, so a null value fails, while a
        /// numeric 0 becomes "0" and passes.
        /// </summary>
        private void ValidateProperty(string validationItems, ProfileDTO profileDTO)
        {
            log.LogMethodEntry(validationItems, profileDTO);
            Type customerType = profileDTO.GetType();
            PropertyInfo propertyInfo = customerType.GetProperty(validationItems);
            if (propertyInfo == null || string.IsNullOrEmpty(Convert.ToString(propertyInfo.GetValue(profileDTO))))
            {
                throw new Exception(MessageContainerList.GetMessage(Utilities.ExecutionContext, 249, validationItems));
            }
            log.LogMethodExit();
        }
        /// <summary>
        /// Same reflection check as the profile overload, applied to an address. The property name
        /// is matched case-sensitively, so it must match exactly.
        /// </summary>
        private void ValidateProperty(string validationItems, AddressDTO addressDTO)
        {
            log.LogMethodEntry(validationItems, addressDTO);
            Type customerAddressType = addressDTO.GetType();
            PropertyInfo propertyInfo = customerAddressType.GetProperty(validationItems);
            if (propertyInfo == null || string.IsNullOrEmpty(Convert.ToString(propertyInfo.GetValue(addressDTO))))
            {
                throw new Exception(MessageContainerList.GetMessage(Utilities.ExecutionContext, 249, validationItems));
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Loads the FISCAL_OPTION_VALIDATION_LOOKUP values for the current site into the cached
        /// field. A null or empty cache triggers a reload, so a site with no values queries again
        /// on every call.
        /// </summary>
        private void LoadValidationFromLookup(SqlTransaction sqlTransaction = null)
        {
            log.LogMethodEntry(sqlTransaction);
            if (peruValidationLookupValuesDTOList == null || !peruValidationLookupValuesDTOList.Any())
            {
                LookupValuesList lstLookupValues = new LookupValuesList(Utilities.ExecutionContext);
                List<KeyValuePair<LookupValuesDTO.SearchByLookupValuesParameters, string>> searchByLookupValueParameters = new List<KeyValuePair<LookupValuesDTO.SearchByLookupValuesParameters, string>>();
                searchByLookupValueParameters.Add(new KeyValuePair<LookupValuesDTO.SearchByLookupValuesParameters, string>(LookupValuesDTO.SearchByLookupValuesParameters.SITE_ID, Utilities.ExecutionContext.GetSiteId().ToString()));
                searchByLookupValueParameters.Add(new KeyValuePair<LookupValuesDTO.SearchByLookupValuesParameters, string>(LookupValuesDTO.SearchByLookupValuesParameters.LOOKUP_NAME, FISCAL_OPTION_VALIDATION_LOOKUP));
                peruValidationLookupValuesDTOList = lstLookupValues.GetAllLookupValues(searchByLookupValueParameters, sqlTransaction);
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Returns true when some active line of the original transaction is not yet reversed. It
        /// also returns true when originalTransactionDTO is null. Example: active line ids {1,2,3},
        /// with reversal lines whose OriginalLineId is 1 and 2, leave {3}, so the result is true.
        /// If 3 is reversed as well the list empties and the result is false.
        /// </summary>
        private bool TransactionIsPartiallyReversed(TransactionDTO originalTransactionDTO, TransactionDTO reversalTransactionDTO, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(originalTransactionDTO != null ? originalTransactionDTO.TransactionId : -1,
                                reversalTransactionDTO != null ? reversalTransactionDTO.TransactionId : -1, sqlTrx);
            bool returnValue = true;
            List<int> orginalTransactionLineIdList = new List<int>();
            if (originalTransactionDTO != null)
            {
                // Cancelled lines (CancelledTime set) are excluded, so they never need a reversal.
                List<TransactionLineDTO> filteredActiveTransactionLineDTOs = originalTransactionDTO.TransactionLinesDTOList.Where(tl => tl.CancelledTime == null).ToList();
                if (filteredActiveTransactionLineDTOs != null && filteredActiveTransactionLineDTOs.Any())
                {
                    orginalTransactionLineIdList = filteredActiveTransactionLineDTOs.Select(tl => tl.LineId).Distinct().ToList();
                }
                if (orginalTransactionLineIdList != null && orginalTransactionLineIdList.Any())
                {
                    TransactionListBL transactionListBL = new TransactionListBL(Utilities.ExecutionContext);
                    List<KeyValuePair<TransactionDTO.SearchByParameters, string>> searchParameters = new List<KeyValuePair<TransactionDTO.SearchByParameters, string>>();
                    searchParameters.Add(new KeyValuePair<TransactionDTO.SearchByParameters, string>(TransactionDTO.SearchByParameters.ORIGINAL_TRX_ID, originalTransactionDTO.TransactionId.ToString()));

                    List<TransactionDTO> transactionDTOList = transactionListBL.GetTransactionDTOList(searchParameters, Utilities);
                    if (transactionDTOList == null)
                    {
                        transactionDTOList = new List<TransactionDTO>();
                    }
                    // The passed reversal is added when the search did not return it, so a
                    // reversal not yet found by the search still counts.
                    if (reversalTransactionDTO != null && !transactionDTOList.Exists(th => th.TransactionId == reversalTransactionDTO.TransactionId))
                    {
                        transactionDTOList.Add(reversalTransactionDTO);
                    }

                    if (transactionDTOList != null && transactionDTOList.Any())
                    {
                        for (int j = 0; j < transactionDTOList.Count; j++)
                        {
                            TransactionDTO th = transactionDTOList[j];
                            if (th.TransactionLinesDTOList != null)
                            {
                                for (int k = 0; k < th.TransactionLinesDTOList.Count; k++)
                                {
                                    TransactionLineDTO tl = th.TransactionLinesDTOList[k];
                                    if (tl.OriginalLineId > -1 && orginalTransactionLineIdList != null && orginalTransactionLineIdList.Any())
                                    {
                                        // Ids were made distinct above, so each Remove takes away
                                        // that line id at most once. Ids that are not in the list
                                        // are ignored.
                                        orginalTransactionLineIdList.Remove(tl.OriginalLineId);
                                    }
                                }
                            }
                        }
                        if (orginalTransactionLineIdList == null || !orginalTransactionLineIdList.Any())
                        {
                            returnValue = false;
                        }
                    }
                }
                else
                {
                    // An original with no active lines has nothing left to reverse, so the result
                    // is false.
                    returnValue = false;
                }
            }
            log.LogMethodExit(returnValue);
            return returnValue;
        }

        /// <summary>
        /// Looks up the option name in FISCAL_CUSTOMER_VALIDATION_LOOKUP and uses that value's
        /// Description as a fiscal name to search for customers. The first customer found becomes
        /// the transaction's customerDTO. When nothing matches, the customer is left unchanged.
        /// </summary>
        private void AssignDefaultCustomer(string posPrinterOverrideOptionName, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(posPrinterOverrideOptionName, sqlTrx);
            LookupsContainerDTO lookupsContainerDTO = LookupsContainerList.GetLookupsContainerDTO(Utilities.ExecutionContext.GetSiteId(), FISCAL_CUSTOMER_VALIDATION_LOOKUP, Utilities.ExecutionContext);
            if (lookupsContainerDTO.LookupValuesContainerDTOList != null && lookupsContainerDTO.LookupValuesContainerDTOList.Any())
            {
                log.LogVariableState("LookupValuesContainerDTOList", lookupsContainerDTO.LookupValuesContainerDTOList);
                // The option name match is an exact, case-sensitive Equals.
                LookupValuesContainerDTO lookupValuesContainerDTO = lookupsContainerDTO.LookupValuesContainerDTOList.FirstOrDefault(x => x.LookupValue.Equals(posPrinterOverrideOptionName));
                if (lookupValuesContainerDTO != null && !string.IsNullOrEmpty(lookupValuesContainerDTO.Description))
                {
                    List<KeyValuePair<CustomerSearchByParameters, string>> customerSearchParameters = new List<KeyValuePair<CustomerSearchByParameters, string>>();
                    customerSearchParameters.Add(new KeyValuePair<CustomerSearchByParameters, string>(CustomerSearchByParameters.FISCAL_NAME, lookupValuesContainerDTO.Description.ToString()));
                    CustomerListBL customerListBL = new CustomerListBL(Utilities.ExecutionContext);
                    //Gets the default customer based on fiscal name. 
                    List<CustomerDTO> customerDTOs = customerListBL.GetCustomerDTOList(customerSearchParameters, true, true);
                    if (customerDTOs != null && customerDTOs.Count > 0) //Default customer will be retrieved.
                    {
                        customerDTO = customerDTOs.FirstOrDefault();
                        // A transaction already in the database (Trx_id > 0) also gets its
                        // header's CustomerId updated within sqlTrx. An unsaved transaction only
                        // changes in memory.
                        if (Trx_id > 0)
                        {
                            log.Info("Updating customer Id: " + customerDTO.Id.ToString() + " into Trx Header");
                            Utilities.executeNonQuery(@"update trx_header 
                                                               set CustomerId = @customerId
                                                             where TrxId = @TrxId", sqlTrx,
                                                             new SqlParameter("@trxId", Trx_id),
                                                             new SqlParameter("@customerId", customerDTO.Id));
                        }
                    }
                }
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Re-enables waivers that were overridden but never signed, and records a
        /// RESET_OVERRIDEN_WAIVER approval for each one. When the
        /// WAIVER_OVERRIDE_NEEDS_MANAGER_APPROVAL default is true, a manager id of -1 throws.
        /// Otherwise the approval is recorded with an empty user name.
        /// </summary>
        public void ResetOverridenWaivers(int mgrId, DateTime approvalTime)
        {
            log.LogMethodEntry(mgrId, approvalTime);
            if (TrxLines != null)
            {
                string managerUserName = string.Empty;
                if (FennetixDefaultContainerList.GetFennetixDefault<bool>(Utilities.ExecutionContext,"WAIVER_OVERRIDE_NEEDS_MANAGER_APPROVAL"))
                {
                    if (mgrId == -1)
                    {
                        throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, "Manager Approval Required"));
                    }
                }

                if (mgrId > -1)
                {
                    // The manager's LoginId is stored on each approval, so the lookup is done once
                    // before the loop.
                    Users users = new Users(Utilities.ExecutionContext, mgrId, false);
                    managerUserName = users.UserDTO.LoginId;
                }

                for (int i = 0; i < TrxLines.Count; i++)
                {
                    if (TrxLines[i].LineValid && TrxLines[i].WaiverSignedDTOList != null && TrxLines[i].WaiverSignedDTOList.Any())
                    {
                        for (int j = 0; j < TrxLines[i].WaiverSignedDTOList.Count; j++)
                        {
                            // Only waivers with no signed record (CustomerSignedWaiverId == -1)
                            // that are flagged IsOverriden are reset. Already signed waivers stay
                            // as they are.
                            if (TrxLines[i].WaiverSignedDTOList[j].CustomerSignedWaiverId == -1 && TrxLines[i].WaiverSignedDTOList[j].IsOverriden)
                            {
                                TrxLines[i].WaiverSignedDTOList[j].IsActive = true;
                                TrxLines[i].WaiverSignedDTOList[j].IsOverriden = false;
                                // The approval is added once per reset waiver, so a line with two
                                // such waivers gets two approvals.
                                TrxLines[i].AddApproval(ApprovalAction.GetApprovalActionType(ApprovalAction.ApprovalActionType.RESET_OVERRIDEN_WAIVER), managerUserName, approvalTime);
                                // Changes are saved at once only when both the transaction and the
                                // line already exist in the database. Otherwise they stay in
                                // memory until the line is saved. The save runs without a SQL
                                // transaction.
                                if (Trx_id > 0 && TrxLines[i].DBLineId > 0)
                                {
                                    SaveWaiverSignedData(Trx_id, TrxLines[i], null);
                                }
                            }
                        }
                    }
                }
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Returns whether any game profile attribute QUEUE_SETUP_REQUIRED has the value "1". The
        /// result is cached in queueSetupReqForGames, so the query runs at most once per
        /// Transaction instance.
        /// </summary>
        private bool IsQueueSetupRequiredForGames(SqlTransaction sqlTrx)
        {
            log.LogMethodEntry();
            bool retValue = false;
            if (!queueSetupReqForGames.HasValue)
            {
                int siteId = -1;
                // Results are filtered by site only for a corporate environment with a positive
                // SiteId. A siteId of -1 makes the @siteId = -1 clause match every site.
                if (Utilities.FennetixEnv.IsCorporate && Utilities.FennetixEnv.SiteId > 0)
                {
                    siteId = Utilities.FennetixEnv.SiteId;
                }
                else
                {
                    siteId = -1;
                }
                // TOP 1 without ORDER BY means the first value the database returns is used.
                // ISNULL turns no match into 0, which maps to false.
                object value = Utilities.executeScalar(@"SELECT ISNULL((SELECT top 1 gpav.AttributeValue
			                                                          FROM GameProfileAttributes gpa, 
			                                                           GameProfileAttributeValues gpav
			                                                         WHERE gpa.Attribute='QUEUE_SETUP_REQUIRED'
                                                                       AND (gpa.site_id = @siteId OR @siteId = -1)
			                                                           AND gpa.AttributeId = gpav.attributeId ), 0)", sqlTrx,
                                        new System.Data.SqlClient.SqlParameter("@siteId", siteId));
                if (value != null)
                {
                    queueSetupReqForGames = value.ToString() == "1";
                }
            }
            retValue = queueSetupReqForGames.Value;
            log.LogMethodExit(retValue);
            return retValue;
        }


    }
}
