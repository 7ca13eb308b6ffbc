// Stand-in for the platform's accounts module (Meldavel.Fennetix.Customer.Accounts): card accounts in the
// table cards, which the library's SQL reads and updates too (their credit plus, game and discount lists are
// kept in memory only), account relationships kept in memory from the data folder (AccountRelationshipDTO.json)
// and credit plus types.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Meldavel.Core.Utilities;

namespace Meldavel.Fennetix.Customer.Accounts
{
    public enum CreditPlusType { CARDLOAD }

    /// <summary>Credit plus types as strings: the enum name; a name that is not one is user defined.</summary>
    public static class CreditPlusTypeConverter
    {
        public static string ToString(CreditPlusType creditPlusType) { return creditPlusType.ToString(); }
        public static string ToString(string creditPlusType) { return creditPlusType; }
        public static CreditPlusType FromString(string creditPlusType) { return (CreditPlusType)Enum.Parse(typeof(CreditPlusType), creditPlusType, true); }
        public static bool IsUserDefinedCreditPlusType(string creditPlusType)
        {
            return !Enum.GetNames(typeof(CreditPlusType)).Any(n => string.Equals(n, creditPlusType, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class AccountCreditPlusDTO
    {
        public CreditPlusType CreditPlusType { get; set; }
        public decimal CreditPlus { get; set; }
        public bool ExtendOnReload { get; set; }
        public DateTime? PeriodFrom { get; set; }
        public DateTime? PeriodTo { get; set; }
        public int TransactionId { get; set; } = -1;
        public int TransactionLineId { get; set; } = -1;
        public int SubscriptionBillingScheduleId { get; set; } = -1;
        public AccountDTO.AccountValidityStatus ValidityStatus { get; set; } = AccountDTO.AccountValidityStatus.ACTIVE;
    }

    public class AccountGameDTO
    {
        public DateTime? FromDate { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public int TransactionId { get; set; } = -1;
        public int TransactionLineId { get; set; } = -1;
        public int SubscriptionBillingScheduleId { get; set; } = -1;
        public AccountDTO.AccountValidityStatus ValidityStatus { get; set; } = AccountDTO.AccountValidityStatus.ACTIVE;
    }

    public class AccountDiscountDTO
    {
        public enum SearchByParameters { ACCOUNT_ID_LIST, ACTIVE_AT, IS_LINKED, SHOW_ONLY_AUTOMATIC_ACCOUNT_DISCOUNTS }
        public int DiscountId { get; set; } = -1;
        public DateTime? ExpiryDate { get; set; }
        public int TransactionId { get; set; } = -1;
        public int SubscriptionBillingScheduleId { get; set; } = -1;
        public AccountDTO.AccountValidityStatus ValidityStatus { get; set; } = AccountDTO.AccountValidityStatus.ACTIVE;
    }

    public class AccountDTO
    {
        public enum AccountValidityStatus { ACTIVE, PENDING }
        public enum SearchByParameters { CARD_NUMBER, CUSTOMER_ID, PRIMARY_CARD, CARD_EXPIRED, TECH_GAMEPLAY_ACTIVITY_EXISTS }
        public int AccountId { get; set; } = -1;
        public string TagNumber { get; set; }
        public int CustomerId { get; set; } = -1;
        public decimal? Credits { get; set; }
        public decimal? Bonus { get; set; }
        public decimal? Courtesy { get; set; }
        public decimal? Time { get; set; }
        public int? TicketCount { get; set; }
        public decimal? FaceValue { get; set; }
        public DateTime IssueDate { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public bool ValidFlag { get; set; } = true;
        public bool PrimaryAccount { get; set; }
        public string Guid { get; set; } = System.Guid.NewGuid().ToString();
        public DateTime LastUpdateDate { get; set; }
        public List<AccountCreditPlusDTO> AccountCreditPlusDTOList { get; set; } = new List<AccountCreditPlusDTO>();
        public List<AccountGameDTO> AccountGameDTOList { get; set; } = new List<AccountGameDTO>();
        public List<AccountDiscountDTO> AccountDiscountDTOList { get; set; } = new List<AccountDiscountDTO>();
    }

    /// <summary>The accounts as rows of the table cards.</summary>
    public static class Accounts
    {
        private static readonly Dictionary<string, string> columns = new Dictionary<string, string>
        {
            { "AccountId", "card_id" }, { "TagNumber", "card_number" }, { "CustomerId", "customer_id" }, { "TicketCount", "ticket_count" }, { "FaceValue", "face_value" },
            { "IssueDate", "issue_date" }, { "ValidFlag", "valid_flag" }, { "PrimaryAccount", "PrimaryCard" }, { "LastUpdateDate", "last_update_time" }
        };

        public static List<AccountDTO> All(SqlTransaction sqlTransaction = null)
        {
            return StandInTable.Select<AccountDTO>("cards", columns, "1 = 1 order by card_id", sqlTransaction);
        }

        public static AccountDTO Get(int accountId, SqlTransaction sqlTransaction = null)
        {
            return StandInTable.Select<AccountDTO>("cards", columns, "card_id = @cardId", sqlTransaction, new SqlParameter("@cardId", accountId)).FirstOrDefault();
        }

        public static void Save(AccountDTO accountDTO, SqlTransaction sqlTransaction)
        {
            StandInTable.Save("cards", "AccountId", columns, accountDTO, sqlTransaction);
        }
    }

    public class AccountBL
    {
        public AccountBL(ExecutionContext executionContext, AccountDTO accountDTO) { AccountDTO = accountDTO; }
        public AccountBL(ExecutionContext executionContext, int accountId, bool loadChildRecords = true, bool activeChildRecords = true, SqlTransaction sqlTransaction = null)
        {
            AccountDTO = Accounts.Get(accountId, sqlTransaction);
        }
        public AccountDTO AccountDTO { get; private set; }

        public void Save(SqlTransaction sqlTransaction = null)
        {
            AccountDTO.LastUpdateDate = ServerDateTime.Now;
            Accounts.Save(AccountDTO, sqlTransaction);
        }

        /// <summary>Roaming data goes to the other sites (a host): nothing to do here.</summary>
        public void CreateAccountRoamingDataForTransaction(int transactionId, SqlTransaction sqlTransaction) { }
        public decimal? GetCurrentPurchaseBalance() { return AccountDTO == null ? null : AccountDTO.Credits; }
        public DateTime GetLastAccountUpdateDateTime(int accountId, SqlTransaction sqlTransaction = null)
        {
            AccountDTO accountDTO = Accounts.Get(accountId, sqlTransaction);
            return accountDTO == null ? DateTime.MinValue : accountDTO.LastUpdateDate;
        }
        public bool IsAccountUpdatedByOthers(DateTime readTime, SqlTransaction sqlTransaction = null) { return AccountDTO != null && AccountDTO.LastUpdateDate > readTime; }
        public bool IsAccountUpdatedByOtherTransactions(DateTime readTime, SqlTransaction sqlTransaction = null) { return IsAccountUpdatedByOthers(readTime, sqlTransaction); }
    }

    public class AccountListBL
    {
        public AccountListBL(ExecutionContext executionContext) { }

        public List<AccountDTO> GetAccountDTOList(List<int> accountIdList, bool loadChildRecords, bool activeChildRecords, bool additionalRecords, SqlTransaction sqlTransaction = null)
        {
            return Accounts.All(sqlTransaction).Where(a => accountIdList.Contains(a.AccountId)).ToList();
        }

        public List<AccountDTO> GetAccountDTOList(List<KeyValuePair<AccountDTO.SearchByParameters, string>> searchParameters, bool loadChildRecords = false, bool activeChildRecords = false, SqlTransaction sqlTransaction = null)
        {
            IEnumerable<AccountDTO> result = Accounts.All(sqlTransaction);
            foreach (KeyValuePair<AccountDTO.SearchByParameters, string> p in searchParameters)
            {
                string v = p.Value;
                switch (p.Key)
                {
                    case AccountDTO.SearchByParameters.CARD_NUMBER: result = result.Where(a => a.TagNumber == v); break;
                    case AccountDTO.SearchByParameters.CUSTOMER_ID: result = result.Where(a => a.CustomerId.ToString() == v); break;
                    case AccountDTO.SearchByParameters.PRIMARY_CARD: result = result.Where(a => a.PrimaryAccount == (v == "Y")); break;
                    case AccountDTO.SearchByParameters.CARD_EXPIRED: result = result.Where(a => (a.ExpiryDate != null && a.ExpiryDate < ServerDateTime.Now) == (v == "Y")); break;
                }
            }
            return result.ToList();
        }
    }

    public class AccountDiscountListBL
    {
        public AccountDiscountListBL(ExecutionContext executionContext) { }

        public List<AccountDiscountDTO> GetAccountDiscountDTOList(List<KeyValuePair<AccountDiscountDTO.SearchByParameters, string>> searchParameters, SqlTransaction sqlTransaction = null)
        {
            IEnumerable<AccountDTO> accounts = Accounts.All(sqlTransaction);
            foreach (KeyValuePair<AccountDiscountDTO.SearchByParameters, string> p in searchParameters)
            {
                if (p.Key == AccountDiscountDTO.SearchByParameters.ACCOUNT_ID_LIST)
                {
                    List<string> ids = p.Value.Split(',').Select(s => s.Trim()).ToList();
                    accounts = accounts.Where(a => ids.Contains(a.AccountId.ToString()));
                }
            }
            IEnumerable<AccountDiscountDTO> result = accounts.SelectMany(a => a.AccountDiscountDTOList ?? new List<AccountDiscountDTO>());
            foreach (KeyValuePair<AccountDiscountDTO.SearchByParameters, string> p in searchParameters)
            {
                if (p.Key == AccountDiscountDTO.SearchByParameters.ACTIVE_AT)
                {
                    DateTime at = DateTime.Parse(p.Value, System.Globalization.CultureInfo.InvariantCulture);
                    result = result.Where(d => d.ValidityStatus == AccountDTO.AccountValidityStatus.ACTIVE && (d.ExpiryDate == null || d.ExpiryDate > at));
                }
            }
            return result.ToList();
        }
    }

    public class AccountRelationshipDTO
    {
        public enum SearchByParameters { RELATED_ACCOUNT_ID, IS_ACTIVE }
        public AccountRelationshipDTO() { }
        public AccountRelationshipDTO(int accountRelationshipId, int accountId, int relatedAccountId, bool isActive, int? dailyLimitPercentage)
        {
            AccountId = accountId; RelatedAccountId = relatedAccountId; IsActive = isActive;
        }
        public int AccountId { get; set; } = -1;
        public int RelatedAccountId { get; set; } = -1;
        public bool IsActive { get; set; } = true;
    }

    public class AccountRelationshipListBL
    {
        public AccountRelationshipListBL(ExecutionContext executionContext) { }

        public List<AccountRelationshipDTO> GetAccountRelationshipDTOList(List<KeyValuePair<AccountRelationshipDTO.SearchByParameters, string>> searchParameters, SqlTransaction sqlTransaction = null)
        {
            IEnumerable<AccountRelationshipDTO> result = StandInRecords.Get<AccountRelationshipDTO>();
            foreach (KeyValuePair<AccountRelationshipDTO.SearchByParameters, string> p in searchParameters)
            {
                string v = p.Value;
                switch (p.Key)
                {
                    case AccountRelationshipDTO.SearchByParameters.RELATED_ACCOUNT_ID: result = result.Where(r => r.RelatedAccountId.ToString() == v); break;
                    case AccountRelationshipDTO.SearchByParameters.IS_ACTIVE: result = result.Where(r => r.IsActive == (v == "1" || v == "Y")); break;
                }
            }
            return result.ToList();
        }
    }
}
