// Stand-in for the platform's accounts module (Meldavel.Fennetix.Customer.Accounts): card accounts in the
// table cards, which the library's SQL reads and updates too, each loaded (when child records are asked for)
// and saved with its games (cardGames), credit plus (CardCreditPlus) and discounts (cardDiscounts, through the
// card core stand-in); the discounts of accounts read from cardDiscounts; account relationships kept in memory
// from the data folder (AccountRelationshipDTO.json); credit plus types and their codes in CardCreditPlus.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Meldavel.Core.Utilities;

namespace Meldavel.Fennetix.Customer.Accounts
{
    /// <summary>
    /// The credit plus types whose codes the library's SQL names: A and G are the card's balance (Transaction.MasterSiteAndSurcharge.cs), A, G and P
    /// count as credits, B as bonus and M as time (TransactionInfo.cs); CARDLOAD (A) is what a card load pays with.
    /// </summary>
    public enum CreditPlusType { CARDLOAD, GAMEPLAYCREDIT, LOYALTYPOINT, BONUS, TIME }

    /// <summary>Credit plus types as strings: the enum name or its code in CardCreditPlus; any other name is user defined.</summary>
    public static class CreditPlusTypeConverter
    {
        private const string CODES = "AGPBM";
        public static string ToString(CreditPlusType creditPlusType) { return creditPlusType.ToString(); }
        public static string ToString(string creditPlusType) { return creditPlusType; }
        public static string ToCode(CreditPlusType creditPlusType) { return CODES[(int)creditPlusType].ToString(); }
        public static CreditPlusType FromString(string creditPlusType)
        {
            return creditPlusType != null && creditPlusType.Length == 1 && CODES.Contains(creditPlusType) ? (CreditPlusType)CODES.IndexOf(creditPlusType)
                : (CreditPlusType)Enum.Parse(typeof(CreditPlusType), creditPlusType, true);
        }
        public static bool IsUserDefinedCreditPlusType(string creditPlusType)
        {
            return !(creditPlusType.Length == 1 && CODES.Contains(creditPlusType)) && !Enum.GetNames(typeof(CreditPlusType)).Any(n => string.Equals(n, creditPlusType, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class AccountCreditPlusDTO
    {
        public int AccountCreditPlusId { get; set; } = -1;
        public CreditPlusType CreditPlusType { get; set; }
        public decimal CreditPlus { get; set; }
        public decimal CreditPlusBalance { get; set; }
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
        public int AccountGameId { get; set; } = -1;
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
        public int AccountDiscountId { get; set; } = -1;
        public int AccountId { get; set; } = -1;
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

    /// <summary>The accounts as rows of the table cards, and their games, credit plus and discounts as rows of cardGames, CardCreditPlus and cardDiscounts.</summary>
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

        private static object Db(object value) { return value ?? DBNull.Value; }
        private static object Db(int id) { return id == -1 ? DBNull.Value : (object)id; }
        private static T Field<T>(System.Data.DataRow row, string column, T none)
        {
            return row[column] == DBNull.Value ? none : (T)Convert.ChangeType(row[column], Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
        }
        /// <summary>A held entitlement ('H') is pending; the rest are active.</summary>
        private static AccountDTO.AccountValidityStatus Status(object code) { return code as string == "H" ? AccountDTO.AccountValidityStatus.PENDING : AccountDTO.AccountValidityStatus.ACTIVE; }
        private static object Code(AccountDTO.AccountValidityStatus status) { return status == AccountDTO.AccountValidityStatus.PENDING ? (object)"H" : DBNull.Value; }

        /// <summary>The account with its games, credit plus (of the types the enum knows) and discounts; only the active ones when asked.</summary>
        public static AccountDTO WithChildren(AccountDTO accountDTO, bool activeChildRecords, SqlTransaction sqlTransaction)
        {
            if (accountDTO == null)
            {
                return null;
            }
            DataAccessHandler dataAccessHandler = new DataAccessHandler();
            string active = activeChildRecords ? " and isnull(IsActive, 1) = 1" : "";
            accountDTO.AccountGameDTOList = dataAccessHandler.executeSelectQuery(@"select card_game_id, FromDate, ExpiryDate, TrxId, TrxLineId, SubscriptionBillingScheduleId, ValidityStatus
                from cardGames where card_id = @cardId" + active + " order by card_game_id", new[] { new SqlParameter("@cardId", accountDTO.AccountId) }, sqlTransaction)
                .Rows.Cast<System.Data.DataRow>().Select(r => new AccountGameDTO
                {
                    AccountGameId = Convert.ToInt32(r["card_game_id"]), FromDate = Field<DateTime?>(r, "FromDate", null), ExpiryDate = Field<DateTime?>(r, "ExpiryDate", null),
                    TransactionId = Field(r, "TrxId", -1), TransactionLineId = Field(r, "TrxLineId", -1),
                    SubscriptionBillingScheduleId = Field(r, "SubscriptionBillingScheduleId", -1), ValidityStatus = Status(r["ValidityStatus"])
                }).ToList();
            accountDTO.AccountCreditPlusDTOList = dataAccessHandler.executeSelectQuery(@"select CardCreditPlusId, CreditPlusType, CreditPlus, CreditPlusBalance, ExtendOnReload, PeriodFrom,
                PeriodTo, TrxId, LineId, SubscriptionBillingScheduleId, ValidityStatus from CardCreditPlus where Card_Id = @cardId" + active + " order by CardCreditPlusId",
                new[] { new SqlParameter("@cardId", accountDTO.AccountId) }, sqlTransaction)
                .Rows.Cast<System.Data.DataRow>().Where(r => r["CreditPlusType"] != DBNull.Value && !CreditPlusTypeConverter.IsUserDefinedCreditPlusType(r["CreditPlusType"].ToString()))
                .Select(r => new AccountCreditPlusDTO
                {
                    AccountCreditPlusId = Convert.ToInt32(r["CardCreditPlusId"]), CreditPlusType = CreditPlusTypeConverter.FromString(r["CreditPlusType"].ToString()),
                    CreditPlus = Field(r, "CreditPlus", 0m), CreditPlusBalance = Field(r, "CreditPlusBalance", 0m), ExtendOnReload = r["ExtendOnReload"] as string == "Y",
                    PeriodFrom = Field<DateTime?>(r, "PeriodFrom", null), PeriodTo = Field<DateTime?>(r, "PeriodTo", null), TransactionId = Field(r, "TrxId", -1),
                    TransactionLineId = Field(r, "LineId", -1), SubscriptionBillingScheduleId = Field(r, "SubscriptionBillingScheduleId", -1), ValidityStatus = Status(r["ValidityStatus"])
                }).ToList();
            List<KeyValuePair<CardCore.CardDiscountsDTO.SearchByParameters, string>> search = new List<KeyValuePair<CardCore.CardDiscountsDTO.SearchByParameters, string>>
                { new KeyValuePair<CardCore.CardDiscountsDTO.SearchByParameters, string>(CardCore.CardDiscountsDTO.SearchByParameters.CARD_ID, accountDTO.AccountId.ToString()) };
            if (activeChildRecords)
            {
                search.Add(new KeyValuePair<CardCore.CardDiscountsDTO.SearchByParameters, string>(CardCore.CardDiscountsDTO.SearchByParameters.ACTIVE_FLAG, "Y"));
            }
            accountDTO.AccountDiscountDTOList = new CardCore.CardDiscountsListBL().GetCardDiscountsDTOList(search, sqlTransaction).Select(Discount).ToList();
            return accountDTO;
        }

        internal static AccountDiscountDTO Discount(CardCore.CardDiscountsDTO cardDiscountsDTO)
        {
            return new AccountDiscountDTO
            {
                AccountDiscountId = cardDiscountsDTO.CardDiscountId, AccountId = cardDiscountsDTO.CardId, DiscountId = cardDiscountsDTO.DiscountId, ExpiryDate = cardDiscountsDTO.ExpiryDate,
                TransactionId = cardDiscountsDTO.TransactionId, SubscriptionBillingScheduleId = cardDiscountsDTO.SubscriptionBillingScheduleId,
                ValidityStatus = cardDiscountsDTO.ValidityStatus == CardCore.CardCoreDTO.CardValidityStatus.HOLD ? AccountDTO.AccountValidityStatus.PENDING : AccountDTO.AccountValidityStatus.ACTIVE
            };
        }

        /// <summary>Writes the account's games, credit plus and discounts: a new one (id -1) is added to the account, the others are updated.</summary>
        public static void SaveChildren(AccountDTO accountDTO, SqlTransaction sqlTransaction)
        {
            DataAccessHandler dataAccessHandler = new DataAccessHandler();
            foreach (AccountGameDTO game in accountDTO.AccountGameDTOList ?? new List<AccountGameDTO>())
            {
                SqlParameter[] parameters =
                {
                    new SqlParameter("@id", game.AccountGameId), new SqlParameter("@cardId", accountDTO.AccountId), new SqlParameter("@fromDate", Db(game.FromDate)),
                    new SqlParameter("@expiryDate", Db(game.ExpiryDate)), new SqlParameter("@trxId", Db(game.TransactionId)), new SqlParameter("@lineId", Db(game.TransactionLineId)),
                    new SqlParameter("@scheduleId", Db(game.SubscriptionBillingScheduleId)), new SqlParameter("@status", Code(game.ValidityStatus))
                };
                if (game.AccountGameId < 0)
                {
                    game.AccountGameId = Convert.ToInt32(dataAccessHandler.executeScalar(@"insert into cardGames (card_id, FromDate, ExpiryDate, TrxId, TrxLineId, SubscriptionBillingScheduleId,
                        ValidityStatus, IsActive, last_update_date) values (@cardId, @fromDate, @expiryDate, @trxId, @lineId, @scheduleId, @status, 1, getdate()); select cast(scope_identity() as int)",
                        parameters, sqlTransaction));
                    continue;
                }
                dataAccessHandler.executeUpdateQuery(@"update cardGames set card_id = @cardId, FromDate = @fromDate, ExpiryDate = @expiryDate, TrxId = @trxId, TrxLineId = @lineId,
                    SubscriptionBillingScheduleId = @scheduleId, ValidityStatus = @status, last_update_date = getdate() where card_game_id = @id", parameters, sqlTransaction);
            }
            foreach (AccountCreditPlusDTO creditPlus in accountDTO.AccountCreditPlusDTOList ?? new List<AccountCreditPlusDTO>())
            {
                if (creditPlus.AccountCreditPlusId < 0)
                {
                    creditPlus.CreditPlusBalance = creditPlus.CreditPlus;
                }
                SqlParameter[] parameters =
                {
                    new SqlParameter("@id", creditPlus.AccountCreditPlusId), new SqlParameter("@cardId", accountDTO.AccountId), new SqlParameter("@type", CreditPlusTypeConverter.ToCode(creditPlus.CreditPlusType)),
                    new SqlParameter("@creditPlus", creditPlus.CreditPlus), new SqlParameter("@balance", creditPlus.CreditPlusBalance), new SqlParameter("@extend", creditPlus.ExtendOnReload ? "Y" : "N"),
                    new SqlParameter("@from", Db(creditPlus.PeriodFrom)), new SqlParameter("@to", Db(creditPlus.PeriodTo)), new SqlParameter("@trxId", Db(creditPlus.TransactionId)),
                    new SqlParameter("@lineId", Db(creditPlus.TransactionLineId)), new SqlParameter("@scheduleId", Db(creditPlus.SubscriptionBillingScheduleId)), new SqlParameter("@status", Code(creditPlus.ValidityStatus))
                };
                if (creditPlus.AccountCreditPlusId < 0)
                {
                    creditPlus.AccountCreditPlusId = Convert.ToInt32(dataAccessHandler.executeScalar(@"insert into CardCreditPlus (Card_Id, CreditPlusType, CreditPlus, CreditPlusBalance, ExtendOnReload,
                        PeriodFrom, PeriodTo, TrxId, LineId, SubscriptionBillingScheduleId, ValidityStatus, IsActive, CreationDate, LastupdatedDate) values (@cardId, @type, @creditPlus, @balance, @extend,
                        @from, @to, @trxId, @lineId, @scheduleId, @status, 1, getdate(), getdate()); select cast(scope_identity() as int)", parameters, sqlTransaction));
                    continue;
                }
                dataAccessHandler.executeUpdateQuery(@"update CardCreditPlus set Card_Id = @cardId, CreditPlusType = @type, CreditPlus = @creditPlus, CreditPlusBalance = @balance,
                    ExtendOnReload = @extend, PeriodFrom = @from, PeriodTo = @to, TrxId = @trxId, LineId = @lineId, SubscriptionBillingScheduleId = @scheduleId, ValidityStatus = @status,
                    LastupdatedDate = getdate() where CardCreditPlusId = @id", parameters, sqlTransaction);
            }
            foreach (AccountDiscountDTO discount in accountDTO.AccountDiscountDTOList ?? new List<AccountDiscountDTO>())
            {
                CardCore.CardDiscountsDTO cardDiscountsDTO = (discount.AccountDiscountId < 0 ? null : StandInTable.Select<CardCore.CardDiscountsDTO>("cardDiscounts", CardCore.CardDiscountsListBL.Columns,
                    "CardDiscountId = @id", sqlTransaction, new SqlParameter("@id", discount.AccountDiscountId)).FirstOrDefault()) ?? new CardCore.CardDiscountsDTO();
                cardDiscountsDTO.CardId = discount.AccountId = accountDTO.AccountId;
                cardDiscountsDTO.DiscountId = discount.DiscountId;
                cardDiscountsDTO.ExpiryDate = discount.ExpiryDate;
                cardDiscountsDTO.TransactionId = discount.TransactionId;
                cardDiscountsDTO.SubscriptionBillingScheduleId = discount.SubscriptionBillingScheduleId;
                cardDiscountsDTO.ValidityStatus = discount.ValidityStatus == AccountDTO.AccountValidityStatus.PENDING ? CardCore.CardCoreDTO.CardValidityStatus.HOLD : CardCore.CardCoreDTO.CardValidityStatus.DATE_RANGE;
                new CardCore.CardDiscountsBL(cardDiscountsDTO).Save(sqlTransaction);
                discount.AccountDiscountId = cardDiscountsDTO.CardDiscountId;
            }
        }

        /// <summary>The balance left on the account's active credit plus of the type, valid at the time given.</summary>
        public static decimal CreditPlusBalance(AccountDTO accountDTO, CreditPlusType creditPlusType, DateTime at)
        {
            return Usable(accountDTO, creditPlusType, at).Sum(c => c.CreditPlusBalance);
        }

        /// <summary>The account's active credit plus of the type with a balance at the time given, the one that ends first first.</summary>
        public static List<AccountCreditPlusDTO> Usable(AccountDTO accountDTO, CreditPlusType creditPlusType, DateTime at)
        {
            return (accountDTO == null || accountDTO.AccountCreditPlusDTOList == null ? new List<AccountCreditPlusDTO>() : accountDTO.AccountCreditPlusDTOList)
                .Where(c => c.CreditPlusType == creditPlusType && c.ValidityStatus == AccountDTO.AccountValidityStatus.ACTIVE && c.CreditPlusBalance > 0
                    && (c.PeriodFrom == null || c.PeriodFrom <= at) && (c.PeriodTo == null || c.PeriodTo > at))
                .OrderBy(c => c.PeriodTo ?? DateTime.MaxValue).ThenBy(c => c.AccountCreditPlusId).ToList();
        }
    }

    public class AccountBL
    {
        public AccountBL(ExecutionContext executionContext, AccountDTO accountDTO) { AccountDTO = accountDTO; }
        public AccountBL(ExecutionContext executionContext, int accountId, bool loadChildRecords = true, bool activeChildRecords = true, SqlTransaction sqlTransaction = null)
        {
            AccountDTO = Accounts.Get(accountId, sqlTransaction);
            if (loadChildRecords)
            {
                Accounts.WithChildren(AccountDTO, activeChildRecords, sqlTransaction);
            }
        }
        public AccountDTO AccountDTO { get; private set; }

        /// <summary>Saves the account's row and its games, credit plus and discounts.</summary>
        public void Save(SqlTransaction sqlTransaction = null)
        {
            AccountDTO.LastUpdateDate = ServerDateTime.Now;
            Accounts.Save(AccountDTO, sqlTransaction);
            Accounts.SaveChildren(AccountDTO, sqlTransaction);
        }

        /// <summary>Roaming data goes to the other sites (a host): nothing to do here.</summary>
        public void CreateAccountRoamingDataForTransaction(int transactionId, SqlTransaction sqlTransaction) { }
        /// <summary>What the account can pay with: its credits and its card balance credit plus (CARDLOAD) valid now, as loaded with the child records.</summary>
        public decimal? GetCurrentPurchaseBalance()
        {
            return AccountDTO == null ? null : (decimal?)((AccountDTO.Credits ?? 0) + Accounts.CreditPlusBalance(AccountDTO, CreditPlusType.CARDLOAD, ServerDateTime.Now));
        }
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
            return Accounts.All(sqlTransaction).Where(a => accountIdList.Contains(a.AccountId))
                .Select(a => loadChildRecords ? Accounts.WithChildren(a, activeChildRecords, sqlTransaction) : a).ToList();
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
            return result.Select(a => loadChildRecords ? Accounts.WithChildren(a, activeChildRecords, sqlTransaction) : a).ToList();
        }
    }

    /// <summary>
    /// The discounts held on accounts (the table cardDiscounts). Every discount held on a card is linked to it and applied
    /// automatically, so IS_LINKED and SHOW_ONLY_AUTOMATIC_ACCOUNT_DISCOUNTS keep them all; ACTIVE_AT keeps the active ones,
    /// not on hold, that have not expired at that time.
    /// </summary>
    public class AccountDiscountListBL
    {
        public AccountDiscountListBL(ExecutionContext executionContext) { }

        public List<AccountDiscountDTO> GetAccountDiscountDTOList(List<KeyValuePair<AccountDiscountDTO.SearchByParameters, string>> searchParameters, SqlTransaction sqlTransaction = null)
        {
            IEnumerable<CardCore.CardDiscountsDTO> result = new CardCore.CardDiscountsListBL().GetCardDiscountsDTOList(new List<KeyValuePair<CardCore.CardDiscountsDTO.SearchByParameters, string>>(), sqlTransaction);
            foreach (KeyValuePair<AccountDiscountDTO.SearchByParameters, string> p in searchParameters)
            {
                switch (p.Key)
                {
                    case AccountDiscountDTO.SearchByParameters.ACCOUNT_ID_LIST:
                        List<string> ids = p.Value.Split(',').Select(s => s.Trim()).ToList();
                        result = result.Where(d => ids.Contains(d.CardId.ToString()));
                        break;
                    case AccountDiscountDTO.SearchByParameters.ACTIVE_AT:
                        DateTime at = DateTime.Parse(p.Value, System.Globalization.CultureInfo.InvariantCulture);
                        result = result.Where(d => d.IsActive == "Y" && d.ValidityStatus != CardCore.CardCoreDTO.CardValidityStatus.HOLD && (d.ExpiryDate == null || d.ExpiryDate > at));
                        break;
                }
            }
            return result.Select(Accounts.Discount).ToList();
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
