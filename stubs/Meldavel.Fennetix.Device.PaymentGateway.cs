// Stand-in for the platform's payments module (Meldavel.Fennetix.Device.PaymentGateway): payment records
// (TransactionPaymentsDTO) in the table TrxPayments, which the library's SQL reads too (StandInTable); payment
// modes (PaymentModeDTO) in memory, started from the data folder (StandInRecords); credit card gateway records
// (CCTransactionsPGWDTO) in the table CCTransactionsPGW. The payment gateways are
// billing services that are not here: every gateway answers declined (unpaid, settlement pending) until
// a test sets PaymentGateway.Approves; an approved card payment gets the gateway's record of it, for the card profile charged.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Meldavel.Core.Utilities;
using Newtonsoft.Json;

namespace Meldavel.Fennetix.Device.PaymentGateway
{
    public enum PaymentGateways { None, Other, Adyen, CardConnect, CenPOS, Ingenico }

    /// <summary>N_A: no subscription authorization asked for (the default of a new payment).</summary>
    public enum SubscriptionAuthorizationMode { N_A, AUTHORIZE, HOLD_FOR_FUTURE_USAGE, INITIAL, RECURRING }

    public class PaymentModeDTO
    {
        public enum SearchByParameters { IS_CASH, ISCASH, SITE_ID }

        public int PaymentModeId { get; set; } = -1;
        public string PaymentMode { get; set; }
        public bool IsCash { get; set; }
        public bool IsCreditCard { get; set; }
        public bool IsDebitCard { get; set; }
        public bool IsRoundOff { get; set; }
        public PaymentGateways GatewayLookUp { get; set; }
        public int SiteId { get; set; } = -1;
    }

    public class PaymentModeList
    {
        public PaymentModeList(ExecutionContext executionContext) { }

        /// <summary>The payment modes that match the search, or null when none does.</summary>
        public List<PaymentModeDTO> GetPaymentModeList(List<KeyValuePair<PaymentModeDTO.SearchByParameters, string>> searchParameters, SqlTransaction sqlTransaction = null)
        {
            IEnumerable<PaymentModeDTO> result = StandInRecords.Get<PaymentModeDTO>();
            foreach (KeyValuePair<PaymentModeDTO.SearchByParameters, string> p in searchParameters)
            {
                switch (p.Key)
                {
                    case PaymentModeDTO.SearchByParameters.IS_CASH:
                    case PaymentModeDTO.SearchByParameters.ISCASH: result = result.Where(x => StandInSearch.Flag(p.Value, x.IsCash)); break;
                    case PaymentModeDTO.SearchByParameters.SITE_ID: result = result.Where(x => StandInSearch.Id(p.Value, x.SiteId)); break;
                }
            }
            List<PaymentModeDTO> list = result.Select(StandInSearch.Copy).ToList();
            return list.Any() ? list : null;
        }
    }

    public class PaymentMode
    {
        private readonly PaymentModeDTO paymentModeDTO;

        public PaymentMode(ExecutionContext executionContext, int paymentModeId, SqlTransaction sqlTransaction, bool loadChildRecords, bool activeChildRecords)
        {
            paymentModeDTO = StandInSearch.Copy(StandInRecords.Get<PaymentModeDTO>().FirstOrDefault(x => x.PaymentModeId == paymentModeId));
        }

        public PaymentModeDTO GetPaymentModeDTO { get { return paymentModeDTO; } }
    }

    public class TransactionPaymentsDTO
    {
        public enum SearchByParameters { TRANSACTION_ID, TRX_ID, SITE_ID }

        public TransactionPaymentsDTO() { }

        public TransactionPaymentsDTO(int paymentId, int transactionId, int paymentModeId, double amount, string creditCardNumber, string nameOnCreditCard,
                                      string creditCardName, string creditCardExpiry, string creditCardAuthorization, int cardId, string cardEntitlementType,
                                      int cardCreditPlusId, int orderId, string reference, string guid, bool synchStatus, int siteId, int ccResponseId,
                                      string memo, DateTime paymentDate, string lastUpdatedUser, int parentPaymentId, double? tenderedAmount, double tipAmount,
                                      int splitId, string posMachine, int masterEntityId, string currencyCode, double? currencyRate)
        {
            PaymentId = paymentId; TransactionId = transactionId; PaymentModeId = paymentModeId; Amount = amount; CreditCardNumber = creditCardNumber;
            NameOnCreditCard = nameOnCreditCard; CreditCardName = creditCardName; CreditCardExpiry = creditCardExpiry; CreditCardAuthorization = creditCardAuthorization;
            CardId = cardId; CardEntitlementType = cardEntitlementType; CardCreditPlusId = cardCreditPlusId; OrderId = orderId; Reference = reference; Guid = guid;
            SynchStatus = synchStatus; SiteId = siteId; CCResponseId = ccResponseId; Memo = memo; PaymentDate = paymentDate; LastUpdatedUser = lastUpdatedUser;
            ParentPaymentId = parentPaymentId; TenderedAmount = tenderedAmount; TipAmount = tipAmount; SplitId = splitId; PosMachine = posMachine;
            MasterEntityId = masterEntityId; CurrencyCode = currencyCode; CurrencyRate = currencyRate;
        }

        public TransactionPaymentsDTO(int paymentId, int transactionId, int paymentModeId, double amount, string creditCardNumber, string nameOnCreditCard,
                                      string creditCardName, string creditCardExpiry, string creditCardAuthorization, int cardId, string cardEntitlementType,
                                      int cardCreditPlusId, double paymentUsedCreditPlus, int orderId, string reference, string guid, bool synchStatus, int siteId,
                                      int ccResponseId, string memo, DateTime paymentDate, string lastUpdatedUser, int parentPaymentId, double? tenderedAmount,
                                      double tipAmount, int splitId, string posMachine, int masterEntityId, string currencyCode, double? currencyRate)
            : this(paymentId, transactionId, paymentModeId, amount, creditCardNumber, nameOnCreditCard, creditCardName, creditCardExpiry, creditCardAuthorization,
                   cardId, cardEntitlementType, cardCreditPlusId, orderId, reference, guid, synchStatus, siteId, ccResponseId, memo, paymentDate, lastUpdatedUser,
                   parentPaymentId, tenderedAmount, tipAmount, splitId, posMachine, masterEntityId, currencyCode, currencyRate)
        {
            PaymentUsedCreditPlus = paymentUsedCreditPlus;
        }

        public TransactionPaymentsDTO(int paymentId, int transactionId, int paymentModeId, double amount, string creditCardNumber, string nameOnCreditCard,
                                      string creditCardName, string creditCardExpiry, string creditCardAuthorization, int cardId, string cardEntitlementType,
                                      int cardCreditPlusId, int orderId, string reference, string guid, bool synchStatus, int siteId, int ccResponseId,
                                      string memo, DateTime paymentDate, string lastUpdatedUser, int parentPaymentId, double? tenderedAmount, double tipAmount,
                                      int splitId, string posMachine, int masterEntityId, string currencyCode, double? currencyRate, bool isTaxable,
                                      double? couponValue, string createdBy, DateTime lastUpdateDate, DateTime creationDate, bool gatewayPaymentProcessed,
                                      string approvedBy, string customerCardProfileId, string externalSourceReference, string attribute1, string attribute2,
                                      string attribute3, string attribute4, string attribute5, string paymentModeOTP)
            : this(paymentId, transactionId, paymentModeId, amount, creditCardNumber, nameOnCreditCard, creditCardName, creditCardExpiry, creditCardAuthorization,
                   cardId, cardEntitlementType, cardCreditPlusId, orderId, reference, guid, synchStatus, siteId, ccResponseId, memo, paymentDate, lastUpdatedUser,
                   parentPaymentId, tenderedAmount, tipAmount, splitId, posMachine, masterEntityId, currencyCode, currencyRate)
        {
            IsTaxable = isTaxable; CouponValue = couponValue; CreatedBy = createdBy; LastUpdateDate = lastUpdateDate; CreationDate = creationDate;
            GatewayPaymentProcessed = gatewayPaymentProcessed; ApprovedBy = approvedBy; CustomerCardProfileId = customerCardProfileId;
            ExternalSourceReference = externalSourceReference; Attribute1 = attribute1; Attribute2 = attribute2; Attribute3 = attribute3;
            Attribute4 = attribute4; Attribute5 = attribute5; PaymentModeOTP = paymentModeOTP;
        }

        public int PaymentId { get; set; } = -1;
        public int TransactionId { get; set; } = -1;
        public int PaymentModeId { get; set; } = -1;
        public double Amount { get; set; }
        public string CreditCardNumber { get; set; }
        public string NameOnCreditCard { get; set; }
        public string CreditCardName { get; set; }
        public string CreditCardExpiry { get; set; }
        public string CreditCardAuthorization { get; set; }
        public int CardId { get; set; } = -1;
        public string CardEntitlementType { get; set; }
        public int CardCreditPlusId { get; set; } = -1;
        public double PaymentUsedCreditPlus { get; set; }
        public int OrderId { get; set; } = -1;
        public string Reference { get; set; }
        public string Guid { get; set; }
        public bool SynchStatus { get; set; }
        public int SiteId { get; set; } = -1;
        public int CCResponseId { get; set; } = -1;
        public string Memo { get; set; }
        public DateTime PaymentDate { get; set; }
        public string LastUpdatedUser { get; set; }
        public int ParentPaymentId { get; set; } = -1;
        public double? TenderedAmount { get; set; }
        public double TipAmount { get; set; }
        public int SplitId { get; set; } = -1;
        public string PosMachine { get; set; }
        public int MasterEntityId { get; set; } = -1;
        public string CurrencyCode { get; set; }
        public double? CurrencyRate { get; set; }
        public bool IsTaxable { get; set; }
        public double? CouponValue { get; set; }
        public int CouponSetId { get; set; } = -1;
        public string CreatedBy { get; set; }
        public DateTime LastUpdateDate { get; set; }
        public DateTime CreationDate { get; set; }
        public bool GatewayPaymentProcessed { get; set; }
        public string ApprovedBy { get; set; }
        public string CustomerCardProfileId { get; set; }
        public string ExternalSourceReference { get; set; }
        public string Attribute1 { get; set; }
        public string Attribute2 { get; set; }
        public string Attribute3 { get; set; }
        public string Attribute4 { get; set; }
        public string Attribute5 { get; set; }
        public string PaymentModeOTP { get; set; }
        public string MCC { get; set; }
        public SubscriptionAuthorizationMode SubscriptionAuthorizationMode { get; set; }
        public bool IsChanged { get; set; }
        public PaymentModeDTO paymentModeDTO { get; set; }
        [JsonIgnore]
        public PaymentModeDTO PaymentModeDTO { get { return paymentModeDTO; } set { paymentModeDTO = value; } }
    }

    public class TransactionPaymentsBL
    {
        public TransactionPaymentsBL(ExecutionContext executionContext, TransactionPaymentsDTO transactionPaymentsDTO) { TransactionPaymentsDTO = transactionPaymentsDTO; }

        public TransactionPaymentsBL(ExecutionContext executionContext, int paymentId)
        {
            TransactionPaymentsDTO = TransactionPaymentsListBL.Select("PaymentId = @id", null, new SqlParameter("@id", paymentId)).FirstOrDefault();
        }

        public TransactionPaymentsDTO TransactionPaymentsDTO { get; private set; }

        /// <summary>Adds a new payment (PaymentId -1 gets the table's next id) or updates the row of its id.</summary>
        public void Save(SqlTransaction sqlTransaction = null)
        {
            StandInTable.Save("TrxPayments", "PaymentId", TransactionPaymentsListBL.Columns, TransactionPaymentsDTO, sqlTransaction);
            TransactionPaymentsDTO.IsChanged = false;
        }

        /// <summary>Settlement goes through the payment's gateway, which declines unless a test lets it approve.</summary>
        public void SettleTransactionPayment(TransactionPaymentsDTO transactionPaymentsDTO)
        {
            if (!PaymentGateway.Approves)
            {
                throw new ValidationException("Payment gateway declined the settlement of payment " + transactionPaymentsDTO.PaymentId);
            }
            TransactionPaymentsDTO = transactionPaymentsDTO;
            Save();
        }
    }

    public class TransactionPaymentsListBL
    {
        public TransactionPaymentsListBL() { }
        public TransactionPaymentsListBL(ExecutionContext executionContext, List<TransactionPaymentsDTO> transactionPaymentsDTOList) { TransactionPaymentsDTOList = transactionPaymentsDTOList; }

        public List<TransactionPaymentsDTO> TransactionPaymentsDTOList { get; private set; }

        /// <summary>Leaves the payments as they are: the stand-in has nothing to clean.</summary>
        public void CleanupPaymentList(SqlTransaction sqlTransaction) { }

        /// <summary>The DTO's properties whose column in TrxPayments has another name.</summary>
        internal static readonly Dictionary<string, string> Columns = new Dictionary<string, string> { { "TransactionId", "TrxId" }, { "SiteId", "site_id" } };

        /// <summary>The payments of the rows that match, each with its payment mode.</summary>
        internal static List<TransactionPaymentsDTO> Select(string where, SqlTransaction sqlTransaction, params SqlParameter[] parameters)
        {
            List<TransactionPaymentsDTO> payments = StandInTable.Select<TransactionPaymentsDTO>("TrxPayments", Columns, where + " order by PaymentId", sqlTransaction, parameters);
            payments.ForEach(x => x.paymentModeDTO = StandInSearch.Copy(StandInRecords.Get<PaymentModeDTO>().FirstOrDefault(m => m.PaymentModeId == x.PaymentModeId)));
            return payments;
        }

        private static string Where(List<KeyValuePair<TransactionPaymentsDTO.SearchByParameters, string>> searchParameters, List<SqlParameter> parameters)
        {
            string where = "1 = 1";
            foreach (KeyValuePair<TransactionPaymentsDTO.SearchByParameters, string> p in searchParameters)
            {
                string column = p.Key == TransactionPaymentsDTO.SearchByParameters.SITE_ID ? "site_id" : "TrxId";
                where += " and (" + column + " = @" + p.Key + " or @" + p.Key + " = -1)";
                parameters.Add(new SqlParameter("@" + p.Key, Convert.ToInt32(p.Value)));
            }
            return where;
        }

        public List<TransactionPaymentsDTO> GetTransactionPaymentsDTOList(List<KeyValuePair<TransactionPaymentsDTO.SearchByParameters, string>> searchParameters, SqlTransaction sqlTransaction = null)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            return Select(Where(searchParameters, parameters), sqlTransaction, parameters.ToArray());
        }

        /// <summary>The matching payments that no other payment reverses (names them as its parent).</summary>
        public List<TransactionPaymentsDTO> GetNonReversedTransactionPaymentsDTOList(List<KeyValuePair<TransactionPaymentsDTO.SearchByParameters, string>> searchParameters, Utilities utilities, SqlTransaction sqlTransaction)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            return Select(Where(searchParameters, parameters) + " and PaymentId not in (select ParentPaymentId from TrxPayments where ParentPaymentId is not null)",
                sqlTransaction, parameters.ToArray());
        }

        public List<TransactionPaymentsDTO> GetNonReversedTransactionPaymentsDTOListForReversal(List<KeyValuePair<TransactionPaymentsDTO.SearchByParameters, string>> searchParameters, Utilities utilities, SqlTransaction sqlTransaction)
        {
            return GetNonReversedTransactionPaymentsDTOList(searchParameters, utilities, sqlTransaction);
        }
    }

    /// <summary>A payment gateway: not here, so it declines (settlement stays pending) unless a test sets Approves.</summary>
    public class PaymentGateway
    {
        /// <summary>The answer of every gateway stand-in; false (declined) unless a test sets it.</summary>
        public static bool Approves { get; set; }

        public bool IsSettlementPending(TransactionPaymentsDTO transactionPaymentsDTO) { return !Approves; }
    }

    public class PaymentGatewayFactory
    {
        private static readonly PaymentGatewayFactory instance = new PaymentGatewayFactory();
        public static PaymentGatewayFactory GetInstance() { return instance; }
        public void Initialize(Utilities utilities, bool isUnattended) { }
        public PaymentGateway GetPaymentGateway(string gateway) { return new PaymentGateway(); }
    }

    /// <summary>The credit card gateway calls: declined (false, with a message) unless a test sets PaymentGateway.Approves.</summary>
    public static class CreditCardPaymentGateway
    {
        /// <summary>
        /// Charges the payment; approved, the gateway records its response (CCTransactionsPGW) for the card profile the payment names,
        /// with the token the gateway holds for that profile (its earlier record of it), and the payment is processed with it.
        /// </summary>
        public static bool MakePayment(TransactionPaymentsDTO transactionPaymentsDTO, Utilities utilities, ref string message)
        {
            if (!PaymentGateway.Approves)
            {
                message = "Payment declined by the payment gateway";
                return false;
            }
            string profileId = transactionPaymentsDTO.CustomerCardProfileId;
            CCTransactionsPGWDTO response = new CCTransactionsPGWDTO { CustomerCardProfileId = profileId, SiteId = utilities.ExecutionContext.GetSiteId(),
                TokenID = string.IsNullOrWhiteSpace(profileId) ? null : CCTransactionsPGWListBL.Select("CustomerCardProfileId = @profileId", null, new SqlParameter("@profileId", profileId)).Select(r => r.TokenID).LastOrDefault() };
            StandInTable.Save("CCTransactionsPGW", "ResponseID", CCTransactionsPGWListBL.Columns, response, null);
            transactionPaymentsDTO.CCResponseId = response.ResponseID;
            transactionPaymentsDTO.GatewayPaymentProcessed = true;
            return true;
        }

        public static bool RefundAmount(TransactionPaymentsDTO transactionPaymentsDTO, Utilities utilities, ref string message)
        {
            if (!PaymentGateway.Approves)
            {
                message = "Refund declined by the payment gateway";
            }
            return PaymentGateway.Approves;
        }

        public static void PrintCCReceipt(TransactionPaymentsDTO transactionPaymentsDTO) { }
    }

    public class CCTransactionsPGWDTO
    {
        public enum SearchByParameters { CCRESPONSEID, CCTRANSACTIONS_PGW_ID, SITE_ID }

        public int ResponseID { get; set; } = -1;
        public string CustomerCardProfileId { get; set; }
        public string TokenID { get; set; }
        public int SiteId { get; set; } = -1;
    }

    public class CCTransactionsPGWListBL
    {
        internal static readonly Dictionary<string, string> Columns = new Dictionary<string, string> { { "SiteId", "site_id" } };

        internal static List<CCTransactionsPGWDTO> Select(string where, SqlTransaction sqlTransaction, params SqlParameter[] parameters)
        {
            return StandInTable.Select<CCTransactionsPGWDTO>("CCTransactionsPGW", Columns, where + " order by ResponseID", sqlTransaction, parameters);
        }

        /// <summary>The gateway records of the response id (and site) searched.</summary>
        public List<CCTransactionsPGWDTO> GetCCTransactionsPGWDTOList(List<KeyValuePair<CCTransactionsPGWDTO.SearchByParameters, string>> searchParameters, SqlTransaction sqlTransaction = null)
        {
            string where = "1 = 1";
            List<SqlParameter> parameters = new List<SqlParameter>();
            foreach (KeyValuePair<CCTransactionsPGWDTO.SearchByParameters, string> p in searchParameters)
            {
                where += p.Key == CCTransactionsPGWDTO.SearchByParameters.SITE_ID ? " and (site_id = @" + p.Key + " or @" + p.Key + " = -1)" : " and ResponseID = @" + p.Key;
                parameters.Add(new SqlParameter("@" + p.Key, Convert.ToInt32(p.Value)));
            }
            return Select(where, sqlTransaction, parameters.ToArray());
        }
    }
}
