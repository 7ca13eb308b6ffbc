/*
 * Builds the TransactionPaymentsDTO objects for subscription payments that go through the Adyen
 * gateway. The two charge builders pick the Adyen entry from the supported payment mode list with
 * GetSupportedPaymentModeDTO, which throws when there is none, and attach that entry to the
 * result. A recurring charge runs against the card's stored profile and also carries the
 * customer's first postal code and the transaction date. An initial charge ties the payment to the
 * customer's Guid, and a refund is a negated copy of an earlier payment.
 */
using Meldavel.Fennetix.Device.PaymentGateway;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using Meldavel.Fennetix.Languages;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Customer;

namespace Meldavel.Fennetix.Transaction
{
    public class AdyenSubscriptionPayment : SubscriptionPayment
    {
        private static readonly Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Hands all three arguments to SubscriptionPayment, which stores them for the builders.
        /// Nothing is checked here, so a null supported list only fails later, when
        /// GetSupportedPaymentModeDTO is called.
        /// </summary>
        public AdyenSubscriptionPayment(ExecutionContext executionContext, PaymentModeDTO paymentModeDTO, List<PaymentModeDTO> supportedPaymentModeDTOList)
            : base(executionContext, paymentModeDTO, supportedPaymentModeDTOList)
        {
            log.LogMethodEntry(executionContext, paymentModeDTO);
            log.LogMethodExit();
        }

        /// <summary>
        /// Builds the recurring charge for an existing transaction against the customer's stored
        /// card profile. The card must be non-null and active and must have a non-blank
        /// CardProfileId. Otherwise a ValidationException with localized message 5631 is thrown and
        /// nothing is returned.
        /// </summary>
        public override TransactionPaymentsDTO GetSubscriptionPaymentDTO(CustomerCreditCardsDTO customerCreditCardsDTO, Transaction transaction, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(customerCreditCardsDTO, transaction);
            TransactionPaymentsDTO transactionPaymentsDTO = new TransactionPaymentsDTO();
            if (customerCreditCardsDTO != null
                && customerCreditCardsDTO.IsActive
                && string.IsNullOrWhiteSpace(customerCreditCardsDTO.CardProfileId) == false)
            {
                // Throws 'Not supported' when no Adyen mode is configured. The card checks above
                // run before this lookup.
                PaymentModeDTO paymentModeDTO = GetSupportedPaymentModeDTO();
                transactionPaymentsDTO.PaymentModeId = paymentModeDTO.PaymentModeId;
                transactionPaymentsDTO.paymentModeDTO = paymentModeDTO;
                transactionPaymentsDTO.CreditCardExpiry = customerCreditCardsDTO.CardExpiry;
                transactionPaymentsDTO.TransactionId = transaction.Trx_id;
                // The gateway token is stored in CreditCardNumber, not a card number. The
                // CardConnect builder stores the card's CreditCardNumber instead.
                transactionPaymentsDTO.CreditCardNumber = customerCreditCardsDTO.TokenId;
                transactionPaymentsDTO.Amount = transaction.Net_Transaction_Amount;
                transactionPaymentsDTO.NameOnCreditCard = customerCreditCardsDTO.CustomerNameOnCard;
                transactionPaymentsDTO.paymentModeDTO.GatewayLookUp = transactionPaymentsDTO.paymentModeDTO.GatewayLookUp;

                // RECURRING marks a repeat charge on a profile that is already stored, unlike the
                // INITIAL mode that GetInitialSubscriptionPaymentDTO sets.
                transactionPaymentsDTO.SubscriptionAuthorizationMode = SubscriptionAuthorizationMode.RECURRING;
                transactionPaymentsDTO.CustomerCardProfileId = customerCreditCardsDTO.CardProfileId;
                // Attribute1 carries the postal code of the customer's first address, or an empty
                // string when the customer has no address. The customer is loaded again through
                // CustomerBL on every call.
                transactionPaymentsDTO.Attribute1 = GetPostalCode(customerCreditCardsDTO.CustomerId);
                // Attribute2 carries the transaction date as a four-digit year, a two-digit month
                // and a two-digit day, joined by hyphens, with the time of day dropped.
                transactionPaymentsDTO.Attribute2 = transaction.TrxDate.ToString("yyyy-MM-dd");
            }
            else
            {
                throw new ValidationException(MessageContainerList.GetMessage(executionContext, 5631));
            }
            log.LogMethodExit(transactionPaymentsDTO);
            return transactionPaymentsDTO;
        }

        /// <summary>
        /// Builds the first charge of a subscription from plain values: the amount and the
        /// transaction id come straight from the arguments and no card fields are filled. The
        /// payment is tied to the customer's Guid.
        /// </summary>
        public override TransactionPaymentsDTO GetInitialSubscriptionPaymentDTO(CustomerCreditCardsDTO customerCreditCardsDTO, int customerId, double creditCardAmount, int transactionId)
        {
            log.LogMethodEntry(customerCreditCardsDTO, customerId, creditCardAmount, transactionId);
            TransactionPaymentsDTO transactionPaymentsDTO = new TransactionPaymentsDTO();
            // Throws when no Adyen mode is configured. The Guid lookup below can also throw, so
            // both must succeed before a DTO is returned.
            PaymentModeDTO paymentModeDTO = GetSupportedPaymentModeDTO();
            transactionPaymentsDTO.PaymentModeId = paymentModeDTO.PaymentModeId;
            transactionPaymentsDTO.paymentModeDTO = paymentModeDTO;
            transactionPaymentsDTO.paymentModeDTO.GatewayLookUp = paymentModeDTO.GatewayLookUp;
            transactionPaymentsDTO.Amount = creditCardAmount;
            transactionPaymentsDTO.TransactionId = transactionId;

            transactionPaymentsDTO.SubscriptionAuthorizationMode = SubscriptionAuthorizationMode.INITIAL;
            // CustomerCardProfileId receives the customer's Guid, so customerId must refer to a
            // customer that can be loaded. Otherwise the base method throws and asks for the
            // customer details to be saved first.
            transactionPaymentsDTO.CustomerCardProfileId = GetTrxCustomerGuid(customerId);
            log.LogMethodExit(transactionPaymentsDTO);
            return transactionPaymentsDTO;
        }

        /// <summary>
        /// Returns the postal code of the customer's first address. Returns an empty string when
        /// the customer DTO, its profile or its address list is null, or when the list is empty.
        /// </summary>
        private string GetPostalCode(int customerId)
        {
            log.LogMethodEntry(customerId);
            string result = string.Empty;
            CustomerBL customer = new CustomerBL(executionContext, customerId, true, true, null);
            CustomerDTO customerDTO = customer.CustomerDTO;
            if (customerDTO != null && customerDTO.ProfileDTO != null && customerDTO.ProfileDTO.AddressDTOList != null && customerDTO.ProfileDTO.AddressDTOList.Any())
            {
                // Only the first address is read, so the order of the list decides which postal
                // code is sent.
                result = customerDTO.ProfileDTO.AddressDTOList[0].PostalCode;
            }
            log.LogMethodExit(result);
            return result;
        }

        /// <summary>
        /// Creates the reversing entry for an earlier payment. It copies every field the
        /// constructor takes, links the copy to the original and negates its money values. A null
        /// input is logged and rejected with a plain Exception.
        /// </summary>
        public override TransactionPaymentsDTO GetRefundTransactionPaymentDTO(TransactionPaymentsDTO transactionPaymentsDTO)
        {
            log.LogMethodEntry(transactionPaymentsDTO);
            if (transactionPaymentsDTO != null)
            {
                TransactionPaymentsDTO refundPaymentsDTO = new TransactionPaymentsDTO(transactionPaymentsDTO.PaymentId,
                                                                transactionPaymentsDTO.TransactionId,
                                                                transactionPaymentsDTO.PaymentModeId,
                                                                transactionPaymentsDTO.Amount,
                                                                transactionPaymentsDTO.CreditCardNumber,
                                                                transactionPaymentsDTO.NameOnCreditCard,
                                                                transactionPaymentsDTO.CreditCardName,
                                                                transactionPaymentsDTO.CreditCardExpiry,
                                                                transactionPaymentsDTO.CreditCardAuthorization,
                                                                transactionPaymentsDTO.CardId,
                                                                transactionPaymentsDTO.CardEntitlementType,
                                                                transactionPaymentsDTO.CardCreditPlusId,
                                                                transactionPaymentsDTO.OrderId,
                                                                transactionPaymentsDTO.Reference,
                                                                transactionPaymentsDTO.Guid,
                                                                transactionPaymentsDTO.SynchStatus,
                                                                transactionPaymentsDTO.SiteId,
                                                                transactionPaymentsDTO.CCResponseId,
                                                                transactionPaymentsDTO.Memo,
                                                                transactionPaymentsDTO.PaymentDate,
                                                                transactionPaymentsDTO.LastUpdatedUser,
                                                                transactionPaymentsDTO.ParentPaymentId,
                                                                transactionPaymentsDTO.TenderedAmount,
                                                                transactionPaymentsDTO.TipAmount,
                                                                transactionPaymentsDTO.SplitId,
                                                                transactionPaymentsDTO.PosMachine,
                                                                transactionPaymentsDTO.MasterEntityId,
                                                                transactionPaymentsDTO.CurrencyCode,
                                                                transactionPaymentsDTO.CurrencyRate,
                                                                transactionPaymentsDTO.IsTaxable,
                                                                transactionPaymentsDTO.CouponValue,
                                                                transactionPaymentsDTO.CreatedBy,
                                                                transactionPaymentsDTO.LastUpdateDate,
                                                                transactionPaymentsDTO.CreationDate,
                                                                transactionPaymentsDTO.GatewayPaymentProcessed,
                                                                transactionPaymentsDTO.ApprovedBy,
                                                                transactionPaymentsDTO.CustomerCardProfileId,
                                                                transactionPaymentsDTO.ExternalSourceReference,
                                                                transactionPaymentsDTO.Attribute1,
                                                                transactionPaymentsDTO.Attribute2,
                                                                transactionPaymentsDTO.Attribute3,
                                                                transactionPaymentsDTO.Attribute4,
                                                                transactionPaymentsDTO.Attribute5,
                                                                transactionPaymentsDTO.PaymentModeOTP);

                // The refund is given the original's PaymentModeDTO object, which the
                // field-by-field constructor does not take.
                refundPaymentsDTO.paymentModeDTO = transactionPaymentsDTO.paymentModeDTO;
                // ParentPaymentId must be read before PaymentId is reset, because it takes the
                // copied id. For an original payment 120, the refund gets ParentPaymentId 120 and
                // PaymentId -1.
                refundPaymentsDTO.ParentPaymentId = refundPaymentsDTO.PaymentId;
                refundPaymentsDTO.PaymentId = -1;
                // The approver becomes the current user from the execution context, not the
                // approver of the original payment.
                refundPaymentsDTO.ApprovedBy = executionContext.GetUserId();
                // The signs flip so the refund offsets the original: Amount 50 and TipAmount 5
                // become -50 and -5. TenderedAmount is negated only when it holds a value.
                refundPaymentsDTO.Amount = (-1) * refundPaymentsDTO.Amount;
                if (refundPaymentsDTO.TenderedAmount != null)
                {
                    refundPaymentsDTO.TenderedAmount = (-1) * refundPaymentsDTO.TenderedAmount;
                }
                refundPaymentsDTO.TipAmount = (-1) * refundPaymentsDTO.TipAmount;
                // The refund is marked RECURRING, like the charges built from stored profiles.
                refundPaymentsDTO.SubscriptionAuthorizationMode = SubscriptionAuthorizationMode.RECURRING;
                log.LogMethodExit(refundPaymentsDTO);
                return refundPaymentsDTO;
            }
            else
            {
                log.Error("Invalid Input");
                throw new Exception("Invalid Input");
            }
        }

        /// <summary>
        /// Picks the first supported mode whose GatewayLookUp is Adyen and ignores any later
        /// duplicates. An empty list, or a list without Adyen, throws 'Not supported'.
        /// </summary>
        public override PaymentModeDTO GetSupportedPaymentModeDTO()
        {
            log.LogMethodEntry();
            PaymentModeDTO paymentModeDTO = supportedPaymentModeDTOList.FirstOrDefault(pMode => pMode.GatewayLookUp == PaymentGateways.Adyen);
            if (paymentModeDTO == null)
            {
                throw new Exception("Not supported");
            }
            log.LogMethodExit(paymentModeDTO);
            return paymentModeDTO;
        }
    }
}
