/*
 * Base class for the gateway-specific subscription payment builders. It stores the execution
 * context, a payment mode and the list of supported payment modes given by the caller, and
 * declares the four operations each gateway class overrides. It also finds a customer's Guid,
 * which the gateway classes put into CustomerCardProfileId on initial charges.
 */
using Meldavel.Fennetix.Device.PaymentGateway;
using Meldavel.Fennetix.Customer;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Reflection;
using Meldavel.Core.Utilities;

namespace Meldavel.Fennetix.Transaction
{
    public abstract class SubscriptionPayment
    {
        private static readonly Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(MethodBase.GetCurrentMethod().DeclaringType);
        protected ExecutionContext executionContext;
        protected PaymentModeDTO paymentModeDTO;
        /// <summary>
        /// The constructor always replaces this empty list with its argument, which may be null.
        /// </summary>
        protected List<PaymentModeDTO> supportedPaymentModeDTOList = new List<PaymentModeDTO>();

        public SubscriptionPayment(ExecutionContext executionContext, PaymentModeDTO paymentModeDTO, List<PaymentModeDTO> supportedPaymentModeDTOList)
        {
            log.LogMethodEntry(executionContext, paymentModeDTO);
            this.executionContext = executionContext;
            this.paymentModeDTO = paymentModeDTO;
            this.supportedPaymentModeDTOList = supportedPaymentModeDTOList;
            log.LogMethodExit();
        }

        /// <summary>
        /// Loads the customer through CustomerBL and returns its Guid. Any exception raised while
        /// loading or reading the customer is replaced by a plain Exception asking for the customer
        /// details to be saved. The original exception is only logged.
        /// </summary>
        public string GetTrxCustomerGuid(int customerId)
        {
            log.LogMethodEntry(customerId);
            try
            {
                CustomerBL customer = new CustomerBL(executionContext, customerId, true, true, null);
                string result = customer.CustomerDTO.Guid;
                log.LogMethodExit(result);
                return result;
            }
            catch (Exception e)
            {
                log.LogMethodExit(e);
                throw new Exception("Save Customer details before Initiating Subscription Payment");
            }
        }

        public abstract TransactionPaymentsDTO GetSubscriptionPaymentDTO(CustomerCreditCardsDTO customerCreditCardsDTO, 
                                    Transaction transaction,
                                    SqlTransaction sqlTrx);

        public abstract TransactionPaymentsDTO GetInitialSubscriptionPaymentDTO(CustomerCreditCardsDTO customerCreditCardsDTO, 
                                    int customerId, 
                                    double creditCardAmount,
                                    int transactionId);

        public abstract PaymentModeDTO GetSupportedPaymentModeDTO();

        public abstract TransactionPaymentsDTO GetRefundTransactionPaymentDTO(TransactionPaymentsDTO transactionPaymentsDTO);
    }
}
