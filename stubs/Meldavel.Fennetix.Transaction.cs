// Stand-ins of other platform modules that the Transaction files use in this library's namespace
// (Meldavel.Fennetix.Transaction). Cards: Card and MifareCard read and write their account through the
// accounts stand-in (the table cards, the credit plus figures from CardCreditPlus; the deposits held for a
// locker allocation are the saved deposit lines of its transaction) and their customer through the customer stand-in; the card
// reader is a device, so nothing is read from or written to a physical card. Notification tags issued
// with a line (the table NotificationTagIssued, StandInTable); random tag numbers of the lengths in the default
// TAG_NUMBER_LENGTH (comma-separated) that no account uses yet.
// Of the product module: subscription headers and their billing schedules (the tables SubscriptionHeader and
// SubscriptionBillingSchedule, StandInTable), reservations by booking
// reference (the table Bookings), moving the attraction bookings of a day schedule, and promotion prices
// (ProductPromotionPrice.json); a reservation's booking transaction is loaded through TransactionUtils.
// Credit plus consumption (CreditPlus): a card's consumption rules of the table CardCreditPlusConsumption price a
// product while their balance lasts: their quantity less the saved lines that use them; a card pays with its
// card balance credit plus (CardCreditPlus), each part taken a payment of the transaction. DiscountApplicationHistoryDTO: one discount or coupon applied to a transaction.
namespace Meldavel.Fennetix.Transaction
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Globalization;
    using System.Linq;
    using Meldavel.Core.Utilities;
    using Meldavel.Fennetix.Customer;
    using Meldavel.Fennetix.Customer.Accounts;
    using Meldavel.Fennetix.Device.Lockers;

    public class Card
    {
        public int card_id = -1;
        public string CardNumber;
        public string CardStatus = "NEW";
        public int customer_id = -1;
        public CustomerDTO customerDTO;
        public DateTime issue_date;
        public DateTime ExpiryDate;
        public DateTime last_update_time;
        public DateTime refund_date;
        public DateTime start_time;
        public DateTime last_played_time;
        public float face_value;
        public char refund_flag = 'N';
        public double refund_amount;
        public char valid_flag = 'Y';
        public int ticket_count;
        public string notes;
        public double credits;
        public double courtesy;
        public double bonus;
        public double time;
        public double credits_played;
        public double loyalty_points;
        public double CreditPlusCredits;
        public double CreditPlusCardBalance;
        public char ticket_allowed = 'Y';
        public char real_ticket_mode = 'N';
        public char vip_customer = 'N';
        public char technician_card = 'N';
        public int tech_games;
        public int siteId = -1;
        public string primaryCard = "N";
        public bool isMifare;
        public double addCredits;
        public double addCourtesy;
        public double addBonus;
        public double addTime;
        public double addCreditPlusCardBalance;
        public int addTicketCount;
        public double TotalRechargeAmount;
        public Meldavel.Core.Utilities.Utilities Utilities;
        public DeviceClass ReaderDevice;

        public Card(Meldavel.Core.Utilities.Utilities utilities)
        {
            Utilities = utilities;
            ReaderDevice = utilities == null ? null : utilities.ReaderDevice;
        }
        public Card(string cardNumber, string loginId, Meldavel.Core.Utilities.Utilities utilities, SqlTransaction sqlTransaction = null) : this(utilities)
        {
            CardNumber = cardNumber;
            Load(Accounts.WithChildren(Accounts.All(sqlTransaction).FirstOrDefault(a => a.TagNumber == cardNumber && a.ValidFlag), true, sqlTransaction));
        }
        public Card(int cardId, string loginId, Meldavel.Core.Utilities.Utilities utilities, SqlTransaction sqlTransaction = null) : this(utilities)
        {
            getCardDetails(cardId, sqlTransaction);
        }
        public Card(DeviceClass readerDevice, string cardNumber, string loginId, Meldavel.Core.Utilities.Utilities utilities) : this(cardNumber, loginId, utilities)
        {
            ReaderDevice = readerDevice;
        }
        public Card(DeviceClass readerDevice, int cardId, string loginId, Meldavel.Core.Utilities.Utilities utilities) : this(cardId, loginId, utilities)
        {
            ReaderDevice = readerDevice;
        }

        private AccountDTO Account(SqlTransaction sqlTransaction)
        {
            AccountDTO accountDTO = Accounts.Get(card_id, sqlTransaction);
            if (accountDTO == null)
            {
                throw new EntityNotFoundException("Card " + CardNumber + " has no account");
            }
            return accountDTO;
        }

        /// <summary>Takes the card's fields from its account (loaded with its child records); no account leaves a NEW card.</summary>
        private void Load(AccountDTO accountDTO)
        {
            if (accountDTO == null)
            {
                return;
            }
            card_id = accountDTO.AccountId;
            CardNumber = accountDTO.TagNumber;
            CardStatus = "ISSUED";
            customer_id = accountDTO.CustomerId;
            customerDTO = customer_id < 0 ? null : new CustomerBL(Utilities == null ? null : Utilities.ExecutionContext, customer_id, true, true, null).CustomerDTO;
            credits = Convert.ToDouble(accountDTO.Credits ?? 0);
            bonus = Convert.ToDouble(accountDTO.Bonus ?? 0);
            courtesy = Convert.ToDouble(accountDTO.Courtesy ?? 0);
            time = Convert.ToDouble(accountDTO.Time ?? 0);
            ticket_count = accountDTO.TicketCount ?? 0;
            face_value = Convert.ToSingle(accountDTO.FaceValue ?? 0);
            issue_date = accountDTO.IssueDate;
            ExpiryDate = accountDTO.ExpiryDate ?? DateTime.MinValue;
            valid_flag = accountDTO.ValidFlag ? 'Y' : 'N';
            primaryCard = accountDTO.PrimaryAccount ? "Y" : "N";
            last_update_time = accountDTO.LastUpdateDate;
            CreditPlusCardBalance = Convert.ToDouble(Accounts.CreditPlusBalance(accountDTO, CreditPlusType.CARDLOAD, ServerDateTime.Now));
            CreditPlusCredits = Convert.ToDouble(Accounts.CreditPlusBalance(accountDTO, CreditPlusType.GAMEPLAYCREDIT, ServerDateTime.Now));
        }

        private void SaveAccount(AccountDTO accountDTO, SqlTransaction sqlTransaction)
        {
            new AccountBL(Utilities == null ? null : Utilities.ExecutionContext, accountDTO).Save(sqlTransaction);
            getCardDetails(accountDTO.AccountId, sqlTransaction);
        }

        public void getCardDetails(int cardId, SqlTransaction sqlTransaction)
        {
            Load(Accounts.WithChildren(Accounts.Get(cardId, sqlTransaction), true, sqlTransaction));
        }

        /// <summary>Creates the card's account with what this sale adds to it.</summary>
        public void createCard(SqlTransaction sqlTransaction)
        {
            AccountDTO accountDTO = new AccountDTO
            {
                TagNumber = CardNumber, CustomerId = customer_id, FaceValue = Convert.ToDecimal(face_value), IssueDate = ServerDateTime.Now,
                ExpiryDate = ExpiryDate == DateTime.MinValue ? (DateTime?)null : ExpiryDate, PrimaryAccount = primaryCard == "Y",
                Credits = Convert.ToDecimal(addCredits), Bonus = Convert.ToDecimal(addBonus), Courtesy = Convert.ToDecimal(addCourtesy),
                Time = Convert.ToDecimal(addTime), TicketCount = addTicketCount
            };
            SaveAccount(accountDTO, sqlTransaction);
        }

        /// <summary>Adds what this sale adds to the card's account.</summary>
        public void rechargeCard(SqlTransaction sqlTransaction)
        {
            AccountDTO accountDTO = Account(sqlTransaction);
            accountDTO.Credits = (accountDTO.Credits ?? 0) + Convert.ToDecimal(addCredits);
            accountDTO.Bonus = (accountDTO.Bonus ?? 0) + Convert.ToDecimal(addBonus);
            accountDTO.Courtesy = (accountDTO.Courtesy ?? 0) + Convert.ToDecimal(addCourtesy);
            accountDTO.Time = (accountDTO.Time ?? 0) + Convert.ToDecimal(addTime);
            accountDTO.TicketCount = (accountDTO.TicketCount ?? 0) + addTicketCount;
            SaveAccount(accountDTO, sqlTransaction);
        }

        /// <summary>Adds credits (negative: deducts) to the card's account; false with a message when the card has no account.</summary>
        public bool AddCreditsToCard(double creditsToAdd, SqlTransaction sqlTransaction, ref string message, double creditsPlayed, double creditPlusToAdd)
        {
            AccountDTO accountDTO = Accounts.Get(card_id, sqlTransaction);
            if (accountDTO == null)
            {
                message = "Card " + CardNumber + " has no account";
                return false;
            }
            accountDTO.Credits = (accountDTO.Credits ?? 0) + Convert.ToDecimal(creditsToAdd);
            SaveAccount(accountDTO, sqlTransaction);
            return true;
        }

        public void invalidateCard(SqlTransaction sqlTransaction)
        {
            AccountDTO accountDTO = Account(sqlTransaction);
            accountDTO.ValidFlag = false;
            SaveAccount(accountDTO, sqlTransaction);
        }

        public void updateCustomer(SqlTransaction sqlTransaction)
        {
            AccountDTO accountDTO = Account(sqlTransaction);
            accountDTO.CustomerId = customer_id;
            SaveAccount(accountDTO, sqlTransaction);
        }

        /// <summary>Saves the card's customer and links it to the card.</summary>
        public void SaveCustomer(SqlTransaction sqlTransaction)
        {
            if (customerDTO == null)
            {
                return;
            }
            new CustomerBL(Utilities == null ? null : Utilities.ExecutionContext, customerDTO).Save(sqlTransaction);
            customer_id = customerDTO.Id;
            if (card_id > -1)
            {
                updateCustomer(sqlTransaction);
            }
        }

        public void updateCardTime(SqlTransaction sqlTransaction)
        {
            SaveAccount(Account(sqlTransaction), sqlTransaction);
        }

        /// <summary>The deposits (not the card deposit) held on the card for the allocation: the saved, not cancelled deposit lines of its transaction.</summary>
        public double getOtherDeposits(LockerAllocationDTO lockerAllocationDTO)
        {
            if (lockerAllocationDTO == null)
            {
                return 0;
            }
            return Convert.ToDouble(new DataAccessHandler().executeScalar(@"select isnull(sum(l.price * l.quantity), 0) from trx_lines l, products p, product_type t
                where l.TrxId = @trxId and l.card_id = @cardId and l.CancelledTime is null and p.product_id = l.product_id and t.product_type_id = p.product_type_id
                  and t.product_type in ('DEPOSIT', 'LOCKERDEPOSIT')", new[] { new SqlParameter("@trxId", lockerAllocationDTO.TrxId),
                new SqlParameter("@cardId", lockerAllocationDTO.CardId > -1 ? lockerAllocationDTO.CardId : card_id) }));
        }

        /// <summary>Entitlements that a Mifare card carries on the card itself (a device): nothing is written or read.</summary>
        public void AddEntitlements(int productId) { }
        public void GetCardEntitlements(int fromCardId) { }
    }

    public class MifareCard : Card
    {
        public MifareCard(DeviceClass readerDevice, string cardNumber, string loginId, Meldavel.Core.Utilities.Utilities utilities) : base(readerDevice, cardNumber, loginId, utilities)
        {
            isMifare = true;
        }
    }

    public class NotificationTagIssuedDTO
    {
        public enum SearchByParameters { SITE_ID, CARDID, ISRETURNED, IS_RETURNED, CHECK_IN_TRANSACTION_ID, CHECK_IN_TRANSACTION_LINE_ID, EXPIRY_DATE_NULL_AFTER }
        public NotificationTagIssuedDTO() { }
        public NotificationTagIssuedDTO(int notificationTagIssuedId, int cardId, DateTime issueDate, DateTime startDate, DateTime expiryDate, int transactionId,
                                        int lineId, bool isReturned, DateTime returnDate, int notificationTagProfileId, DateTime lastSessionAlertTime,
                                        DateTime lastAlertTimeBeforeExpiry, DateTime lastAlertTimeOnExpiry, bool isActive)
        {
            NotificationTagIssuedId = notificationTagIssuedId; CardId = cardId; IssueDate = issueDate; StartDate = startDate; ExpiryDate = expiryDate;
            TransactionId = transactionId; LineId = lineId; IsReturned = isReturned; ReturnDate = returnDate; NotificationTagProfileId = notificationTagProfileId;
            LastSessionAlertTime = lastSessionAlertTime; LastAlertTimeBeforeExpiry = lastAlertTimeBeforeExpiry; LastAlertTimeOnExpiry = lastAlertTimeOnExpiry;
        }
        public int NotificationTagIssuedId { get; set; } = -1;
        public int CardId { get; set; } = -1;
        public DateTime IssueDate { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime ExpiryDate { get; set; }
        public int TransactionId { get; set; } = -1;
        public int LineId { get; set; } = -1;
        public bool IsReturned { get; set; }
        public DateTime ReturnDate { get; set; }
        public int NotificationTagProfileId { get; set; } = -1;
        public DateTime LastSessionAlertTime { get; set; }
        public DateTime LastAlertTimeBeforeExpiry { get; set; }
        public DateTime LastAlertTimeOnExpiry { get; set; }
    }

    public class NotificationTagIssuedBL
    {
        public NotificationTagIssuedBL(ExecutionContext executionContext, NotificationTagIssuedDTO notificationTagIssuedDTO) { GetNotificationTagIssuedDTO = notificationTagIssuedDTO; }
        public NotificationTagIssuedBL(ExecutionContext executionContext, int notificationTagIssuedId, SqlTransaction sqlTransaction = null)
        {
            GetNotificationTagIssuedDTO = NotificationTagIssuedListBL.Select("NotificationTagIssuedId = @id", sqlTransaction, new SqlParameter("@id", notificationTagIssuedId)).FirstOrDefault();
        }
        public NotificationTagIssuedDTO GetNotificationTagIssuedDTO { get; private set; }

        /// <summary>Adds the tag issued (NotificationTagIssuedId -1 gets the table's next id) or updates the row of its id.</summary>
        public void Save(SqlTransaction sqlTransaction = null)
        {
            StandInTable.Save("NotificationTagIssued", "NotificationTagIssuedId", NotificationTagIssuedListBL.Columns, GetNotificationTagIssuedDTO, sqlTransaction);
        }
    }

    public class NotificationTagIssuedListBL
    {
        public NotificationTagIssuedListBL(ExecutionContext executionContext) { }

        /// <summary>The DTO's properties whose column in NotificationTagIssued has another name.</summary>
        internal static readonly Dictionary<string, string> Columns = new Dictionary<string, string> { { "TransactionId", "TrxId" } };

        internal static List<NotificationTagIssuedDTO> Select(string where, SqlTransaction sqlTransaction, params SqlParameter[] parameters)
        {
            return StandInTable.Select<NotificationTagIssuedDTO>("NotificationTagIssued", Columns, where + " order by NotificationTagIssuedId", sqlTransaction, parameters);
        }

        public List<NotificationTagIssuedDTO> GetAllNotificationTagIssuedDTOList(List<KeyValuePair<NotificationTagIssuedDTO.SearchByParameters, string>> searchParameters, SqlTransaction sqlTransaction = null)
        {
            IEnumerable<NotificationTagIssuedDTO> result = Select("1 = 1", sqlTransaction);
            foreach (KeyValuePair<NotificationTagIssuedDTO.SearchByParameters, string> p in searchParameters)
            {
                string v = p.Value;
                switch (p.Key)
                {
                    case NotificationTagIssuedDTO.SearchByParameters.CARDID: result = result.Where(t => t.CardId.ToString() == v); break;
                    case NotificationTagIssuedDTO.SearchByParameters.ISRETURNED:
                    case NotificationTagIssuedDTO.SearchByParameters.IS_RETURNED: result = result.Where(t => t.IsReturned == (v == "1" || v == "Y")); break;
                    case NotificationTagIssuedDTO.SearchByParameters.CHECK_IN_TRANSACTION_ID: result = result.Where(t => t.TransactionId.ToString() == v); break;
                    case NotificationTagIssuedDTO.SearchByParameters.CHECK_IN_TRANSACTION_LINE_ID: result = result.Where(t => t.LineId.ToString() == v); break;
                    case NotificationTagIssuedDTO.SearchByParameters.EXPIRY_DATE_NULL_AFTER:
                        DateTime after = DateTime.Parse(v, CultureInfo.InvariantCulture);
                        result = result.Where(t => t.ExpiryDate == DateTime.MinValue || t.ExpiryDate > after);
                        break;
                }
            }
            return result.ToList();
        }
    }

    /// <summary>The tag number lengths of the default TAG_NUMBER_LENGTH (comma-separated).</summary>
    public class TagNumberLengthList
    {
        public TagNumberLengthList(ExecutionContext executionContext)
        {
            Lengths = FennetixDefaultContainerList.GetFennetixDefault(executionContext, "TAG_NUMBER_LENGTH").Split(',')
                .Select(s => s.Trim()).Where(s => s != "").Select(s => Convert.ToInt32(s, CultureInfo.InvariantCulture)).ToList();
        }
        public List<int> Lengths { get; private set; }
    }

    /// <summary>A random tag number of the first configured length that no account uses yet.</summary>
    public class RandomTagNumber
    {
        public RandomTagNumber(ExecutionContext executionContext) : this(executionContext, new TagNumberLengthList(executionContext)) { }
        public RandomTagNumber(ExecutionContext executionContext, TagNumberLengthList tagNumberLengthList)
        {
            if (!tagNumberLengthList.Lengths.Any())
            {
                throw new ValidationException("No tag number length is set up (TAG_NUMBER_LENGTH)");
            }
            Meldavel.Core.Utilities.Utilities utilities = new Meldavel.Core.Utilities.Utilities(executionContext);
            do
            {
                Value = utilities.GenerateRandomNumber(tagNumberLengthList.Lengths[0], Meldavel.Core.Utilities.Utilities.RandomNumberType.Numeric);
            }
            while (Accounts.All().Exists(a => a.TagNumber == Value));
        }
        public string Value { get; private set; }
    }
}

namespace Meldavel.Fennetix.Transaction
{
    // Stand-ins of the product module that the Transaction files use without importing Meldavel.Fennetix.Product:
    // subscriptions, reservations by booking reference (ReservationBL.BookingTransaction is in
    // Meldavel.Fennetix.Product.Transactions.cs), moving attraction bookings, and promotion prices.
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Linq;
    using Meldavel.Core.Utilities;
    using Meldavel.Fennetix.Product;

    public class SubscriptionHeaderDTO
    {
        public enum SearchByParameters { SITE_ID, TRANSACTION_ID, TRANSACTION_LINE_ID }
        public int SubscriptionHeaderId { get; set; } = -1;
        public int SourceSubscriptionHeaderId { get; set; } = -1;
        public int TransactionId { get; set; } = -1;
        public int TransactionLineId { get; set; } = -1;
        public int ProductsId { get; set; } = -1;
        public int CustomerId { get; set; } = -1;
        public int CustomerContactId { get; set; } = -1;
        public int CustomerCreditCardsId { get; set; } = -1;
        public string SelectedPaymentCollectionMode { get; set; }
        public DateTime SubscriptionStartDate { get; set; }
        public DateTime SubscriptionEndDate { get; set; }
        public List<SubscriptionBillingScheduleDTO> SubscriptionBillingScheduleDTOList { get; set; } = new List<SubscriptionBillingScheduleDTO>();
    }

    public class SubscriptionHeaderBL
    {
        private readonly SubscriptionHeaderDTO subscriptionHeaderDTO;
        public SubscriptionHeaderBL(ExecutionContext executionContext, SubscriptionHeaderDTO subscriptionHeaderDTO) { this.subscriptionHeaderDTO = subscriptionHeaderDTO; }

        /// <summary>Saves the header and its billing schedule (the tables SubscriptionHeader and SubscriptionBillingSchedule), each schedule tied to the header.</summary>
        public void Save(SqlTransaction sqlTransaction)
        {
            StandInTable.Save("SubscriptionHeader", "SubscriptionHeaderId", null, subscriptionHeaderDTO, sqlTransaction);
            foreach (SubscriptionBillingScheduleDTO schedule in subscriptionHeaderDTO.SubscriptionBillingScheduleDTOList ?? new List<SubscriptionBillingScheduleDTO>())
            {
                schedule.SubscriptionHeaderId = subscriptionHeaderDTO.SubscriptionHeaderId;
                StandInTable.Save("SubscriptionBillingSchedule", "SubscriptionBillingScheduleId", null, schedule, sqlTransaction);
            }
        }

        /// <summary>Ends the subscription's entitlements: its billing schedules not yet billed (no transaction) turn inactive.</summary>
        public void ClearSubscriptionEntity(string reference, SqlTransaction sqlTransaction)
        {
            foreach (SubscriptionBillingScheduleDTO schedule in (subscriptionHeaderDTO.SubscriptionBillingScheduleDTOList ?? new List<SubscriptionBillingScheduleDTO>())
                                                                 .Where(s => s.IsActive && s.TransactionId == -1))
            {
                schedule.IsActive = false;
            }
            Save(sqlTransaction);
        }
    }

    public class SubscriptionHeaderListBL
    {
        public SubscriptionHeaderListBL(ExecutionContext executionContext) { }

        /// <summary>The saved subscriptions of the transaction (and line) searched, with their billing schedules when loadChildRecords.</summary>
        public List<SubscriptionHeaderDTO> GetSubscriptionHeaderDTOList(List<KeyValuePair<SubscriptionHeaderDTO.SearchByParameters, string>> searchParameters,
                                                                        Meldavel.Core.Utilities.Utilities utilities, bool loadChildRecords = false, SqlTransaction sqlTransaction = null)
        {
            string where = "1 = 1";
            List<SqlParameter> parameters = new List<SqlParameter>();
            foreach (KeyValuePair<SubscriptionHeaderDTO.SearchByParameters, string> p in (searchParameters ?? new List<KeyValuePair<SubscriptionHeaderDTO.SearchByParameters, string>>())
                                                                                            .Where(p => p.Key != SubscriptionHeaderDTO.SearchByParameters.SITE_ID))
            {
                where += " and " + (p.Key == SubscriptionHeaderDTO.SearchByParameters.TRANSACTION_ID ? "TransactionId" : "TransactionLineId") + " = @" + p.Key;
                parameters.Add(new SqlParameter("@" + p.Key, Convert.ToInt32(p.Value)));
            }
            List<SubscriptionHeaderDTO> result = StandInTable.Select<SubscriptionHeaderDTO>("SubscriptionHeader", null, where + " order by SubscriptionHeaderId", sqlTransaction, parameters.ToArray());
            if (loadChildRecords)
            {
                result.ForEach(h => h.SubscriptionBillingScheduleDTOList = StandInTable.Select<SubscriptionBillingScheduleDTO>("SubscriptionBillingSchedule", null,
                    "SubscriptionHeaderId = @id order by BillFromDate", sqlTransaction, new SqlParameter("@id", h.SubscriptionHeaderId)));
            }
            return result;
        }
    }

    public class ReservationListBL
    {
        public ReservationListBL(ExecutionContext executionContext) { }
        /// <summary>True when a reservation has this booking reference.</summary>
        public bool ValidEventCode(string eventCode)
        {
            return !string.IsNullOrWhiteSpace(eventCode) && ReservationBL.Find(eventCode) != null;
        }
    }

    public class ReservationBL
    {
        /// <summary>The reservation's transaction, loaded from the database; null when the reservation has none.</summary>
        public Transaction BookingTransaction
        {
            get
            {
                return reservationDTO == null || reservationDTO.TrxId < 0 ? null : new TransactionUtils(utilities).CreateTransactionFromDB(reservationDTO.TrxId, utilities);
            }
        }
        private readonly Meldavel.Core.Utilities.Utilities utilities;
        private readonly ReservationDTO reservationDTO;
        public ReservationBL(ExecutionContext executionContext, Meldavel.Core.Utilities.Utilities utilities, string reservationCode)
        {
            this.utilities = utilities;
            reservationDTO = Find(reservationCode);
        }
        /// <summary>The reservation of the booking reference, read from the table Bookings; null when none has it.</summary>
        internal static ReservationDTO Find(string reservationCode)
        {
            return StandInTable.Select<ReservationDTO>("Bookings", null, "ReservationCode = @reservationCode", null, new SqlParameter("@reservationCode", reservationCode)).FirstOrDefault();
        }
    }

    /// <summary>Moves the attraction bookings of one day schedule to another.</summary>
    public class RescheduleAttractionBookingsBL
    {
        private readonly ExecutionContext executionContext;
        private readonly DayAttractionScheduleDTO sourceDayAttractionScheduleDTO;
        private readonly DayAttractionScheduleDTO targetDayAttractionScheduleDTO;

        public RescheduleAttractionBookingsBL(ExecutionContext executionContext, DayAttractionScheduleDTO sourceDayAttractionScheduleDTO, DayAttractionScheduleDTO targetDayAttractionScheduleDTO)
        {
            this.executionContext = executionContext;
            this.sourceDayAttractionScheduleDTO = sourceDayAttractionScheduleDTO;
            this.targetDayAttractionScheduleDTO = targetDayAttractionScheduleDTO;
        }

        /// <summary>Saves the target day schedule and moves the source's bookings to it.</summary>
        public void MoveAttractionSchedules(SqlTransaction sqlTrx)
        {
            new DayAttractionScheduleBL(executionContext, targetDayAttractionScheduleDTO).Save(sqlTrx);
            MoveAttractionBookings(sqlTrx);
        }

        /// <summary>The live bookings of the source day schedule move to the target's (an active one of its slot, made when there is none).</summary>
        public void MoveAttractionBookings(SqlTransaction sqlTrx)
        {
            int target = AttractionBookings.DayAttractionScheduleId(executionContext, targetDayAttractionScheduleDTO.AttractionScheduleId, targetDayAttractionScheduleDTO.FacilityMapId,
                targetDayAttractionScheduleDTO.ScheduleDateTime, targetDayAttractionScheduleDTO.ScheduleToDateTime, targetDayAttractionScheduleDTO.AttractionPlayId, sqlTrx);
            new DataAccessHandler().executeUpdateQuery(@"UPDATE AttractionBookings SET DayAttractionScheduleId = @target
                                                          WHERE DayAttractionScheduleId = @source AND (ExpiryDate IS NULL OR ExpiryDate > getdate())",
                new[] { new SqlParameter("@target", target), new SqlParameter("@source", sourceDayAttractionScheduleDTO.DayAttractionScheduleId) }, sqlTrx);
        }
    }

    /// <summary>Promotion prices of products, from ProductPromotionPrice.json.</summary>
    public static class Promotions
    {
        public class ProductPromotionPrice
        {
            public int PromotionId { get; set; } = -1;
            public int ProductId { get; set; } = -1;
            public int CategoryId { get; set; } = -1;
            public double Price { get; set; }
            public DateTime FromDate { get; set; } = DateTime.MinValue;
            public DateTime ToDate { get; set; } = DateTime.MaxValue;
        }

        /// <summary>The promotion in force at the date (now when not given) for the product or its category: sets its price and returns its id, -1 when none.</summary>
        public static int getProductPromotionPrice(Meldavel.Fennetix.Customer.CustomerDTO customerDTO, int productId, object categoryId, string taxInclusivePrice,
                                                   double taxPercentage, ref double price, Meldavel.Core.Utilities.Utilities utilities, DateTime? promotionDate = null)
        {
            DateTime date = promotionDate ?? ServerDateTime.Now;
            string category = categoryId == null || categoryId == DBNull.Value ? "-1" : categoryId.ToString();
            ProductPromotionPrice promotion = StandInRecords.Get<ProductPromotionPrice>().Find(p => (p.ProductId == productId || (p.ProductId == -1 && p.CategoryId.ToString() == category))
                                                                                             && p.FromDate <= date && date < p.ToDate);
            if (promotion == null)
            {
                return -1;
            }
            price = promotion.Price;
            return promotion.PromotionId;
        }
    }
}

namespace Meldavel.Fennetix.Transaction
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Linq;
    using Meldavel.Core.Utilities;
    using Meldavel.Fennetix.Customer.Accounts;

    public class CreditPlus
    {
        private readonly Meldavel.Core.Utilities.Utilities utilities;

        public CreditPlus(Meldavel.Core.Utilities.Utilities utilities) { this.utilities = utilities; }

        /// <summary>
        /// The product's price by the card's first valid consumption rule for it with balance left over what the
        /// transaction's lines already use: its discounted price, else the price less its percentage or amount; -1 when none applies.
        /// </summary>
        public double getPromotionPriceForProduct(int cardId, int productId, int posTypeId, Transaction transaction,
                                                  ref int creditPlusConsumptionId, ref bool fullConsumption, ref int orderTypeId)
        {
            System.Data.DataTable rules = utilities.executeDataTable(@"select c.PkId, c.DiscountedPrice, c.DiscountPercentage, c.DiscountAmount, c.OrderTypeId, c.ConsumptionBalance, p.price
                from CardCreditPlusConsumption c join CardCreditPlus cp on cp.CardCreditPlusId = c.CardCreditPlusId join products p on p.product_id = c.Productid
                where cp.Card_Id = @cardId and c.Productid = @productId and c.ConsumptionBalance > 0 and (c.POSTypeId is null or c.POSTypeId = @posTypeId)
                  and (c.ExpiryDate is null or c.ExpiryDate >= getdate()) and (cp.PeriodTo is null or cp.PeriodTo >= getdate()) order by c.PkId",
                new SqlParameter("@cardId", cardId), new SqlParameter("@productId", productId), new SqlParameter("@posTypeId", posTypeId));
            foreach (System.Data.DataRow rule in rules.Rows)
            {
                int pkId = Convert.ToInt32(rule["PkId"]);
                int used = transaction == null ? 0 : transaction.TrxLines.Count(l => l.LineValid && l.CreditPlusConsumptionId == pkId);
                int balance = Convert.ToInt32(rule["ConsumptionBalance"]);
                if (balance <= used)
                {
                    continue;
                }
                creditPlusConsumptionId = pkId;
                fullConsumption = balance - used == 1;
                orderTypeId = rule["OrderTypeId"] == DBNull.Value ? -1 : Convert.ToInt32(rule["OrderTypeId"]);
                double price = Convert.ToDouble(rule["price"]);
                return rule["DiscountedPrice"] != DBNull.Value ? Convert.ToDouble(rule["DiscountedPrice"])
                    : rule["DiscountPercentage"] != DBNull.Value ? price * (1 - Convert.ToDouble(rule["DiscountPercentage"]) / 100)
                    : Math.Max(0, price - (rule["DiscountAmount"] == DBNull.Value ? 0 : Convert.ToDouble(rule["DiscountAmount"])));
            }
            return -1;
        }

        /// <summary>
        /// The balance of each consumption rule that a valid line uses becomes its quantity less the saved lines, not cancelled,
        /// that use it; false when that is below 0.
        /// </summary>
        public bool deductCreditPlusConsumptionBalance(Transaction transaction, SqlTransaction sqlTransaction)
        {
            foreach (int pkId in transaction.TrxLines.Where(l => l.LineValid && l.CreditPlusConsumptionId != -1).Select(l => l.CreditPlusConsumptionId).Distinct())
            {
                object balance = utilities.executeScalar(@"update CardCreditPlusConsumption set LastUpdatedDate = getdate(), ConsumptionBalance = ConsumptionQty
                    - (select count(*) from trx_lines where CreditPlusConsumptionId = @pkId and CancelledTime is null) where PkId = @pkId;
                    select ConsumptionBalance from CardCreditPlusConsumption where PkId = @pkId", sqlTransaction, new SqlParameter("@pkId", pkId));
                if (balance == null || balance == DBNull.Value || Convert.ToInt32(balance) < 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Takes the amount off the card's card balance credit plus valid now, the one that ends first first, each part a payment of
        /// the transaction in the debit card payment's mode with its CardCreditPlusId; throws when the balance is too small.
        /// </summary>
        public void deductCreditPlus(int transactionId, int cardId, double creditPlusToDeduct, Transaction transaction, SqlTransaction sqlTransaction,
                                     int posTypeId, string loginId, int splitId, string paymentModeOTP)
        {
            AccountBL accountBL = new AccountBL(utilities.ExecutionContext, cardId, true, true, sqlTransaction);
            List<AccountCreditPlusDTO> creditPlusList = Accounts.Usable(accountBL.AccountDTO, CreditPlusType.CARDLOAD, ServerDateTime.Now);
            decimal left = Convert.ToDecimal(creditPlusToDeduct);
            if (left < 0 || creditPlusList.Sum(c => c.CreditPlusBalance) < left)
            {
                throw new ValidationException("Card has too little credit plus balance for " + creditPlusToDeduct);
            }
            Device.PaymentGateway.TransactionPaymentsDTO cardPayment = (transaction.TransactionPaymentsDTOList ?? new List<Device.PaymentGateway.TransactionPaymentsDTO>())
                .Find(p => p.CardId == cardId && p.PaymentId == -1 && p.PaymentUsedCreditPlus == creditPlusToDeduct);
            foreach (AccountCreditPlusDTO creditPlus in creditPlusList.TakeWhile(c => left > 0))
            {
                decimal taken = Math.Min(creditPlus.CreditPlusBalance, left);
                creditPlus.CreditPlusBalance -= taken;
                left -= taken;
                new Device.PaymentGateway.TransactionPaymentsBL(utilities.ExecutionContext, new Device.PaymentGateway.TransactionPaymentsDTO
                {
                    TransactionId = transactionId, PaymentModeId = cardPayment == null ? -1 : cardPayment.PaymentModeId, CardId = cardId,
                    CardCreditPlusId = creditPlus.AccountCreditPlusId, Amount = Convert.ToDouble(taken), PaymentDate = ServerDateTime.Now, SplitId = splitId,
                    PaymentModeOTP = paymentModeOTP, CreatedBy = loginId, PosMachine = utilities.FennetixEnv.POSMachine, SiteId = utilities.ExecutionContext.GetSiteId()
                }).Save(sqlTransaction);
            }
            accountBL.Save(sqlTransaction);
        }
    }
}

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>One discount or coupon applied to the transaction; to one line when TransactionLineBL is set.</summary>
    public class DiscountApplicationHistoryDTO
    {
        public int DiscountId { get; set; } = -1;
        public string CouponNumber { get; set; }
        public decimal? VariableDiscountAmount { get; set; }
        public string Remarks { get; set; }
        public int ApprovedBy { get; set; } = -1;
        public bool IsCancelled { get; set; }
        public Transaction.TransactionLine TransactionLineBL { get; set; }
        public string TransactionLineGuid { get; set; }
    }
}
