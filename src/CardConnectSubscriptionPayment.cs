/*
 * Builds the TransactionPaymentsDTO objects for subscription payments that go through the
 * CardConnect gateway, with the same steps as the Adyen builders and a few differences. A
 * recurring charge stores the card's CreditCardNumber rather than its token and writes nothing to
 * Attribute1 or Attribute2. The mode lookup returns null instead of throwing when no CardConnect
 * entry exists. A refund leaves SubscriptionAuthorizationMode unassigned. An initial charge links
 * the payment to the customer's Guid through the base class, and a refund is a negated copy of the
 * original payment.
 */
using Meldavel.Fennetix.Device.PaymentGateway;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Reflection;
using Meldavel.Fennetix.Languages;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Customer;

namespace Meldavel.Fennetix.Transaction
{
    public class CardConnectSubscriptionPayment : SubscriptionPayment
    {
        private static readonly Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(MethodBase.GetCurrentMethod().DeclaringType);

        public CardConnectSubscriptionPayment(ExecutionContext executionContext, PaymentModeDTO paymentModeDTO, List<PaymentModeDTO> supportedPaymentModeDTOList)
                                                : base(executionContext, paymentModeDTO, supportedPaymentModeDTOList)
        {
            log.LogMethodEntry(executionContext, paymentModeDTO);
            log.LogMethodExit();
        }

        /// <summary>
        /// Builds the recurring charge for an existing transaction against a stored card profile. A
        /// null or inactive card, or one with a blank CardProfileId, throws a ValidationException
        /// with localized message 5631.
        /// </summary>
        public override TransactionPaymentsDTO GetSubscriptionPaymentDTO(CustomerCreditCardsDTO customerCreditCardsDTO, Transaction transaction, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(customerCreditCardsDTO, transaction);
            TransactionPaymentsDTO transactionPaymentsDTO = new TransactionPaymentsDTO();
            if (customerCreditCardsDTO != null
                && customerCreditCardsDTO.IsActive
                && string.IsNullOrWhiteSpace(customerCreditCardsDTO.CardProfileId) == false)
            {
                // The mode can be null when no CardConnect entry is configured, because
                // GetSupportedPaymentModeDTO does not throw here.
                PaymentModeDTO paymentModeDTO = GetSupportedPaymentModeDTO();
                transactionPaymentsDTO.PaymentModeId = paymentModeDTO.PaymentModeId;
                transactionPaymentsDTO.paymentModeDTO = paymentModeDTO;
                transactionPaymentsDTO.CreditCardExpiry = customerCreditCardsDTO.CardExpiry;
                transactionPaymentsDTO.TransactionId = transaction.Trx_id; 
                // The card's own CreditCardNumber value is copied, not its TokenId.
                transactionPaymentsDTO.CreditCardNumber = customerCreditCardsDTO.CreditCardNumber;
                transactionPaymentsDTO.Amount = transaction.Net_Transaction_Amount;
                transactionPaymentsDTO.NameOnCreditCard = customerCreditCardsDTO.CustomerNameOnCard;
                transactionPaymentsDTO.paymentModeDTO.GatewayLookUp = transactionPaymentsDTO.paymentModeDTO.GatewayLookUp;

                // The charge is marked RECURRING and carries the card's CardProfileId. Unlike the
                // Adyen builder, it writes no postal code or date to Attribute1 or Attribute2.
                transactionPaymentsDTO.SubscriptionAuthorizationMode = SubscriptionAuthorizationMode.RECURRING;
                transactionPaymentsDTO.CustomerCardProfileId = customerCreditCardsDTO.CardProfileId;
            }
            else
            {
                throw new ValidationException(MessageContainerList.GetMessage(executionContext, 5631));
            }
            log.LogMethodExit(transactionPaymentsDTO);
            return transactionPaymentsDTO;
        }


        /// <summary>
        /// Builds the first charge of a subscription from plain values. The amount and the
        /// transaction id come from the arguments, no card fields are filled, and
        /// CustomerCardProfileId becomes the customer's Guid.
        /// </summary>
        public override TransactionPaymentsDTO GetInitialSubscriptionPaymentDTO(CustomerCreditCardsDTO customerCreditCardsDTO, int customerId, double creditCardAmount, int transactionId)
        {
            log.LogMethodEntry(customerCreditCardsDTO, customerId, creditCardAmount, transactionId);
            TransactionPaymentsDTO transactionPaymentsDTO = new TransactionPaymentsDTO();
            PaymentModeDTO paymentModeDTO = GetSupportedPaymentModeDTO();
            transactionPaymentsDTO.PaymentModeId = paymentModeDTO.PaymentModeId;
            transactionPaymentsDTO.paymentModeDTO = paymentModeDTO;
            transactionPaymentsDTO.paymentModeDTO.GatewayLookUp = paymentModeDTO.GatewayLookUp;
            transactionPaymentsDTO.Amount = creditCardAmount;
            transactionPaymentsDTO.TransactionId = transactionId;

            transactionPaymentsDTO.SubscriptionAuthorizationMode = SubscriptionAuthorizationMode.INITIAL;
            // GetTrxCustomerGuid throws when the customer cannot be loaded, so an unsaved customer
            // stops the build here.
            transactionPaymentsDTO.CustomerCardProfileId = GetTrxCustomerGuid(customerId);
            log.LogMethodExit(transactionPaymentsDTO);
            return transactionPaymentsDTO;
        }

        /// <summary>
        /// Returns the first supported mode whose GatewayLookUp is CardConnect, or null when none
        /// matches. Later duplicates are ignored, and a null supported list fails on the call
        /// itself.
        /// </summary>
        public override PaymentModeDTO GetSupportedPaymentModeDTO()
        {
            log.LogMethodEntry();
            PaymentModeDTO paymentModeDTO = supportedPaymentModeDTOList.Find(pMode => pMode.GatewayLookUp == PaymentGateways.CardConnect);
            log.LogMethodExit(paymentModeDTO);
            return paymentModeDTO;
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
                // The copied PaymentId moves into ParentPaymentId before PaymentId is reset, so
                // swapping these two lines would lose the link. An original payment 75 gives
                // ParentPaymentId 75 and PaymentId -1.
                refundPaymentsDTO.ParentPaymentId = refundPaymentsDTO.PaymentId;
                refundPaymentsDTO.PaymentId = -1;
                // The current user from the execution context becomes the approver.
                refundPaymentsDTO.ApprovedBy = executionContext.GetUserId();
                // The signs flip so the refund offsets the original: Amount 30, TenderedAmount 40
                // and TipAmount 2 become -30, -40 and -2. TenderedAmount is changed only when it
                // has a value.
                refundPaymentsDTO.Amount = (-1) * refundPaymentsDTO.Amount;
                if (refundPaymentsDTO.TenderedAmount != null)
                {
                    refundPaymentsDTO.TenderedAmount = (-1) * refundPaymentsDTO.TenderedAmount;
                }
                refundPaymentsDTO.TipAmount = (-1) * refundPaymentsDTO.TipAmount;
                // SubscriptionAuthorizationMode is not assigned, so the refund keeps whatever the
                // constructor leaves there. The Adyen refund sets RECURRING instead.
                log.LogMethodExit(refundPaymentsDTO);
                return refundPaymentsDTO;
            }
            else
            {
                log.Error("Invalid Input");
                throw new Exception("Invalid Input");
            }
        }
    }
}
