/*
 * Tests how subscription payment DTOs are built for two gateway classes: initial, recurring and
 * refund payments made from a stored card and a transaction. It also tests refusal of an unknown
 * customer, an unusable card, null input and a list with no matching mode, and a full sale of the
 * pass through SellPass. site1, modes, card and december are shared read-only fixtures. The
 * constructor points the data folder at the example so that customers, cards and the pass product
 * can be found. The payment-mode ids the tests expect, 2 and 3, match the modes entries for each
 * gateway.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Meldavel.Core.GenericUtilities;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Customer;
using Meldavel.Fennetix.Device.PaymentGateway;
using Xunit;

namespace Meldavel.Fennetix.Transaction.Tests
{
    /// <summary>
    /// Adyen and CardConnect subscription payment records for the example's customers 1 (postal code 94105) and 2 (no address); the monthly
    /// jump pass (product 9301) sold as a subscription to customer 9301, as the job trx-subscription sells it.
    /// </summary>
    public class SubscriptionPaymentTests
    {
        /// <summary>
        /// The user name given here, "clerk", is the ApprovedBy value the refund test expects.
        /// </summary>
        private static readonly ExecutionContext site1 = new ExecutionContext("clerk", 1, 1, -1, -1, false, -1);
        /// <summary>
        /// Each gateway has one entry. The built payments report PaymentModeId 2 for
        /// AdyenSubscriptionPayment and 3 for CardConnectSubscriptionPayment, the ids of these
        /// entries.
        /// </summary>
        private static readonly List<PaymentModeDTO> modes = new List<PaymentModeDTO>
        {
            new PaymentModeDTO { PaymentModeId = 2, GatewayLookUp = PaymentGateways.Adyen },
            new PaymentModeDTO { PaymentModeId = 3, GatewayLookUp = PaymentGateways.CardConnect }
        };
        /// <summary>
        /// This is customer 1's card, so its second argument is the customer id; noAddress changes
        /// it to 2. The assertions read back profile PRF-1, token TKN-1, holder name, masked number
        /// and expiry from the built payments.
        /// </summary>
        private static readonly CustomerCreditCardsDTO card = new CustomerCreditCardsDTO(1, 1, "PRF-1", 2, "TKN-1", "ADA", "****4242", "1228");
        /// <summary>
        /// The recurring charges take their transaction id, amount and date from this object. Its
        /// TrxDate becomes Attribute2 on the AdyenSubscriptionPayment result.
        /// </summary>
        private static readonly Transaction december = new Transaction { Trx_id = 601, Net_Transaction_Amount = 49.99, TrxDate = new DateTime(2026, 12, 1) };

        public SubscriptionPaymentTests()
        {
            Example.Use();
        }

        [Fact]
        public void InitialChargeTakesTheCustomersGuidAsCardProfileAndNoCardDetails()
        {
            // The initial charge takes amount and transaction id as arguments rather than from a
            // Transaction object.
            TransactionPaymentsDTO payment = new AdyenSubscriptionPayment(site1, null, modes).GetInitialSubscriptionPaymentDTO(card, 1, 49.99, 601);
            // The expected profile id is the fixed Guid string listed here, not the card's PRF-1,
            // and CreditCardNumber stays null.
            Assert.Equal(new object[] { 2, 49.99, 601, SubscriptionAuthorizationMode.INITIAL, "5b0e7a52-3c1d-4f7e-9a41-0d6c2b8e1f30", null },
                         new object[] { payment.PaymentModeId, payment.Amount, payment.TransactionId, payment.SubscriptionAuthorizationMode, payment.CustomerCardProfileId, payment.CreditCardNumber });
        }

        [Fact]
        public void InitialChargeForACustomerThatCannotBeLoadedAsksToSaveTheCustomerFirst()
        {
            // No customer 9 exists in the example data, so the load fails and a plain Exception
            // asks for the customer to be saved first.
            Exception e = Assert.Throws<Exception>(() => new CardConnectSubscriptionPayment(site1, null, modes).GetInitialSubscriptionPaymentDTO(card, 9, 10, 603));
            Assert.Equal("Save Customer details before Initiating Subscription Payment", e.Message);
        }

        [Fact]
        public void AdyenRecurringChargeSendsTheTokenWithTheFirstPostalCodeAndTheTransactionDate()
        {
            TransactionPaymentsDTO payment = new AdyenSubscriptionPayment(site1, null, modes).GetSubscriptionPaymentDTO(card, december, null);
            // For AdyenSubscriptionPayment, CreditCardNumber carries the token TKN-1 instead of
            // the masked number. Attribute1 is customer 1's postal code, and Attribute2 is the
            // transaction date formatted year-month-day.
            Assert.Equal(new object[] { 2, 601, 49.99, "TKN-1", "ADA", "1228", "PRF-1", SubscriptionAuthorizationMode.RECURRING, "94105", "2026-12-01" },
                         new object[] { payment.PaymentModeId, payment.TransactionId, payment.Amount, payment.CreditCardNumber, payment.NameOnCreditCard, payment.CreditCardExpiry,
                                        payment.CustomerCardProfileId, payment.SubscriptionAuthorizationMode, payment.Attribute1, payment.Attribute2 });
            CustomerCreditCardsDTO noAddress = new CustomerCreditCardsDTO(4, 2, "PRF-4", 2, "TKN-4", "BEN", "****1111", "0130");
            // Customer 2 has no address, so Attribute1 is an empty string, not null.
            Assert.Equal(string.Empty, new AdyenSubscriptionPayment(site1, null, modes).GetSubscriptionPaymentDTO(noAddress, december, null).Attribute1);
        }

        [Fact]
        public void CardConnectRecurringChargeSendsTheStoredCardNumberWithoutAttributes()
        {
            TransactionPaymentsDTO payment = new CardConnectSubscriptionPayment(site1, null, modes).GetSubscriptionPaymentDTO(card, december, null);
            // The CardConnect payment sends the masked stored number as CreditCardNumber and
            // leaves both attributes null.
            Assert.Equal(new object[] { 3, "****4242", 49.99, SubscriptionAuthorizationMode.RECURRING, "PRF-1", null, null },
                         new object[] { payment.PaymentModeId, payment.CreditCardNumber, payment.Amount, payment.SubscriptionAuthorizationMode, payment.CustomerCardProfileId, payment.Attribute1, payment.Attribute2 });
        }

        [Fact]
        public void RecurringChargeNeedsAnActiveCardWithAProfile()
        {
            CustomerCreditCardsDTO inactive = new CustomerCreditCardsDTO(2, 1, "PRF-2", 2, "TKN-2", "ADA", "****0005", "0327") { IsActive = false };
            CustomerCreditCardsDTO noProfile = new CustomerCreditCardsDTO(3, 1, " ", 2, "TKN-3", "ADA", "****0009", "0327");
            // A null card, an inactive card and a profile id of only whitespace are each tried on
            // both builders. Only the AdyenSubscriptionPayment message text is compared.
            foreach (CustomerCreditCardsDTO refused in new[] { null, inactive, noProfile })
            {
                Assert.Equal("Message 5631", Assert.Throws<ValidationException>(() => new AdyenSubscriptionPayment(site1, null, modes).GetSubscriptionPaymentDTO(refused, december, null)).Message);
                Assert.Throws<ValidationException>(() => new CardConnectSubscriptionPayment(site1, null, modes).GetSubscriptionPaymentDTO(refused, december, null));
            }
        }

        [Fact]
        public void RefundIsANewPaymentWithNegatedAmountsLinkedToTheOriginal()
        {
            // The tendered amount of 50 and the tip of 5 differ from the 49.99 amount, so each
            // field's negation can be checked separately.
            TransactionPaymentsDTO original = new TransactionPaymentsDTO { PaymentId = 7, TransactionId = 501, PaymentModeId = 2, Amount = 49.99, TenderedAmount = 50, TipAmount = 5,
                                                                           Reference = "PSP-1", CustomerCardProfileId = "PRF-1", paymentModeDTO = modes[0] };
            TransactionPaymentsDTO adyen = new AdyenSubscriptionPayment(site1, null, modes).GetRefundTransactionPaymentDTO(original);
            // The refund is a new payment: PaymentId -1 and ParentPaymentId 7, the original's id.
            // Each amount is negated (49.99 becomes -49.99, 50 becomes -50, 5 becomes -5), and
            // ApprovedBy comes from the context user. Reference and profile are copied, and the
            // mode is RECURRING.
            Assert.Equal(new object[] { -1, 7, 501, -49.99, -50.0, -5.0, "clerk", "PSP-1", "PRF-1", SubscriptionAuthorizationMode.RECURRING },
                         new object[] { adyen.PaymentId, adyen.ParentPaymentId, adyen.TransactionId, adyen.Amount, adyen.TenderedAmount, adyen.TipAmount, adyen.ApprovedBy,
                                        adyen.Reference, adyen.CustomerCardProfileId, adyen.SubscriptionAuthorizationMode });
            // A null tendered amount stays null in the refund rather than being negated. The
            // CardConnect refund is marked N_A instead of RECURRING.
            original.TenderedAmount = null;
            TransactionPaymentsDTO cardConnect = new CardConnectSubscriptionPayment(site1, null, modes).GetRefundTransactionPaymentDTO(original);
            Assert.Equal(new object[] { 7, -49.99, null, SubscriptionAuthorizationMode.N_A },
                         new object[] { cardConnect.ParentPaymentId, cardConnect.Amount, cardConnect.TenderedAmount, cardConnect.SubscriptionAuthorizationMode });
            Assert.Equal("Invalid Input", Assert.Throws<Exception>(() => new AdyenSubscriptionPayment(site1, null, modes).GetRefundTransactionPaymentDTO(null)).Message);
        }

        [Fact]
        public void AGatewayWithoutItsPaymentModeIsRefusedByAdyen()
        {
            // The list holds only a cash mode and no mode for the gateway, so building any payment
            // fails with "Not supported".
            List<PaymentModeDTO> cashOnly = new List<PaymentModeDTO> { new PaymentModeDTO { PaymentModeId = 1, IsCash = true } };
            Assert.Equal("Not supported", Assert.Throws<Exception>(() => new AdyenSubscriptionPayment(site1, null, cashOnly).GetInitialSubscriptionPaymentDTO(card, 1, 10, 1)).Message);
        }

        /// <summary>
        /// The monthly jump pass sold to customer 9301 as the job sells it, paid in the payment mode given: a credit card payment charges her
        /// stored card (profile PRF-9301) at the gateway first; the payments are checked for the subscription, then the sale is saved.
        /// </summary>
        private static Transaction SellPass(int paymentModeId)
        {
            Utilities utilities = new Utilities(Example.Site1);
            // The customer is loaded before the line is created, so the subscription can take the
            // customer's id, contact and card from trx.
            Transaction trx = new Transaction(utilities) { customerDTO = new CustomerBL(Example.Site1, 9301).CustomerDTO };
            string message = string.Empty;
            // Passing a SubscriptionHeaderDTO for product 9301 makes this line a subscription
            // line, not a plain sale.
            Assert.True(trx.createTransactionLine(null, 9301, 1, ref message, new SubscriptionHeaderDTO { ProductsId = 9301 }) == 0, message);
            // updateAmounts fills Net_Transaction_Amount, which becomes the payment's Amount on
            // the next lines.
            trx.updateAmounts();
            PaymentModeDTO mode = new PaymentMode(Example.Site1, paymentModeId, null, false, false).GetPaymentModeDTO;
            TransactionPaymentsDTO payment = new TransactionPaymentsDTO { PaymentModeId = paymentModeId, paymentModeDTO = mode, Amount = trx.Net_Transaction_Amount, PaymentDate = ServerDateTime.Now };
            // Only credit-card modes are charged at the gateway here; a cash payment goes straight
            // to the subscription check.
            if (mode.IsCreditCard)
            {
                // Single also asserts that customer 9301 has exactly one stored card.
                CustomerCreditCardsDTO stored = new CustomerCreditCardsListBL(Example.Site1).GetCustomerCreditCardsDTOList(new SearchParameterList<CustomerCreditCardsDTO.SearchByParameters>
                    { { CustomerCreditCardsDTO.SearchByParameters.CUSTOMER_ID, "9301" } }).Single();
                payment.CreditCardNumber = stored.CreditCardNumber;
                payment.CustomerCardProfileId = stored.CardProfileId;
                payment.SubscriptionAuthorizationMode = SubscriptionAuthorizationMode.AUTHORIZE;
                // MakePayment returns false when the gateway refuses, and message then explains
                // why.
                Assert.True(CreditCardPaymentGateway.MakePayment(payment, utilities, ref message), message);
            }
            // The payment must be in the list before HasSubScriptionPaymentDetails runs, because
            // that call checks the payments. For a cash payment it throws, as the last test shows.
            trx.TransactionPaymentsDTOList.Add(payment);
            trx.HasSubScriptionPaymentDetails(null);
            Assert.True(trx.SaveTransacation(ref message) == 0, message);
            return trx;
        }

        [Fact]
        public void ASubscriptionPaidByAnApprovedCardIsSavedWithTheCustomerHerContactAndStoredCardAndEachSaleGetsANewOne()
        {
            // Approves is static, so it is shared by every test. It is reset in finally so that a
            // failing assertion cannot leave approval switched on for other tests.
            PaymentGateway.Approves = true;
            try
            {
                Transaction first = SellPass(9301);
                Transaction second = SellPass(9301);
                Utilities utilities = new Utilities(Example.Site1);
                // The subscription header is read back from the database for the first sale, not
                // taken from the in-memory transaction.
                SubscriptionHeaderDTO saved = new TransactionUtils(utilities).CreateTransactionFromDB(first.Trx_id, utilities).TrxLines.Single().SubscriptionHeaderDTO;
                // In the example data, product, customer, contact and card ids are all 9301. The
                // schedule list has three billing rows, and the first is tied to the first sale.
                Assert.Equal(new object[] { 9301, 9301, 9301, 9301, 3, first.Trx_id },
                             new object[] { saved.ProductsId, saved.CustomerId, saved.CustomerContactId, saved.CustomerCreditCardsId, saved.SubscriptionBillingScheduleDTOList.Count,
                                            saved.SubscriptionBillingScheduleDTOList[0].TransactionId });
                // The second sale gets its own header with a larger id instead of reusing the
                // first.
                Assert.True(second.TrxLines.Single().SubscriptionHeaderDTO.SubscriptionHeaderId > saved.SubscriptionHeaderId);
            }
            finally
            {
                PaymentGateway.Approves = false;
            }
        }

        [Fact]
        public void ASubscriptionPaidInCashOnlyIsRefusedWithMessage2878()
        {
            Assert.Equal("Message 2878", Assert.Throws<ValidationException>(() => SellPass(1)).Message);
        }
    }
}
