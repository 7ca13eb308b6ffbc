// Stand-in for the platform's card core module (Meldavel.Fennetix.CardCore): the card snapshot DTO,
// card discounts in the table cardDiscounts, which the library's SQL updates too, and parent-child card
// links in the table ParentChildCards (written when a card sale links child cards to their parent).
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using Meldavel.Core.Utilities;

namespace Meldavel.Fennetix.CardCore
{
    /// <summary>Snapshot of a card; nothing in this library reads its fields back.</summary>
    public class CardCoreDTO
    {
        public enum CardValidityStatus { HOLD, DATE_RANGE }

        public CardCoreDTO(int cardId, string cardNumber, DateTime issueDate, float faceValue, char refundFlag, double refundAmount, DateTime refundDate,
            char validFlag, int ticketCount, string notes, string lastUpdateDate, decimal credits, decimal courtesy, decimal bonus, decimal time,
            int customerId, decimal creditsPlayed, char ticketAllowed, char realTicketMode, char vipCustomer, int siteId, DateTime startTime,
            DateTime lastPlayedTime, char technicianCard, int techGames, char timerResetCard, int loyaltyPoints, string lastUpdatedBy, int cardTypeId,
            string guid, int uploadSiteId, DateTime uploadTime, bool synchStatus, DateTime expiryDate, int downloadBatchId, DateTime refreshFromHQTime,
            int masterEntityId, string primaryCard)
        {
        }
    }

    public class CardDiscountsDTO
    {
        public enum SearchByParameters { CARD_ID, DISCOUNT_ID, ACTIVE_FLAG, SITE_ID, TRANSACTION_ID, VALID_FROM }
        public int CardDiscountId { get; set; } = -1;
        public int CardId { get; set; } = -1;
        public int DiscountId { get; set; } = -1;
        public DateTime? ExpiryDate { get; set; }
        public int TransactionId { get; set; } = -1;
        public int LineId { get; set; } = -1;
        public string IsActive { get; set; } = "Y";
        public int MembershipId { get; set; } = -1;
        public int MembershipRewardsId { get; set; } = -1;
        public string ExpireWithMembership { get; set; } = "N";
        public int SubscriptionBillingScheduleId { get; set; } = -1;
        public CardCoreDTO.CardValidityStatus ValidityStatus { get; set; } = CardCoreDTO.CardValidityStatus.DATE_RANGE;
    }

    public class CardDiscountsBL
    {
        private readonly CardDiscountsDTO cardDiscountsDTO;
        public CardDiscountsBL(CardDiscountsDTO cardDiscountsDTO, ExecutionContext executionContext = null) { this.cardDiscountsDTO = cardDiscountsDTO; }

        public void Save(SqlTransaction sqlTransaction = null)
        {
            StandInTable.Save("cardDiscounts", "CardDiscountId", CardDiscountsListBL.Columns, cardDiscountsDTO, sqlTransaction);
        }
    }

    public class CardDiscountsListBL
    {
        /// <summary>The DTO's properties whose column in cardDiscounts has another name.</summary>
        internal static readonly Dictionary<string, string> Columns = new Dictionary<string, string>
        {
            { "CardId", "card_id" }, { "DiscountId", "discount_id" }, { "ExpiryDate", "Expiry_Date" }, { "IsActive", "active_flag" }
        };

        public List<CardDiscountsDTO> GetCardDiscountsDTOList(List<KeyValuePair<CardDiscountsDTO.SearchByParameters, string>> searchParameters, SqlTransaction sqlTransaction = null)
        {
            IEnumerable<CardDiscountsDTO> result = StandInTable.Select<CardDiscountsDTO>("cardDiscounts", Columns, "1 = 1 order by CardDiscountId", sqlTransaction);
            foreach (KeyValuePair<CardDiscountsDTO.SearchByParameters, string> p in searchParameters)
            {
                string v = p.Value;
                switch (p.Key)
                {
                    case CardDiscountsDTO.SearchByParameters.CARD_ID: result = result.Where(d => d.CardId.ToString() == v); break;
                    case CardDiscountsDTO.SearchByParameters.DISCOUNT_ID: result = result.Where(d => d.DiscountId.ToString() == v); break;
                    case CardDiscountsDTO.SearchByParameters.ACTIVE_FLAG: result = result.Where(d => d.IsActive == v); break;
                    case CardDiscountsDTO.SearchByParameters.TRANSACTION_ID: result = result.Where(d => d.TransactionId.ToString() == v); break;
                    case CardDiscountsDTO.SearchByParameters.VALID_FROM:
                        DateTime from = DateTime.Parse(v, CultureInfo.InvariantCulture);
                        result = result.Where(d => d.ExpiryDate == null || d.ExpiryDate > from);
                        break;
                }
            }
            return result.ToList();
        }
    }

    public class ParentChildCardsDTO
    {
        public enum SearchByParameters { CHILD_CARD_ID, IS_ACTIVE }
        public ParentChildCardsDTO() { }
        public ParentChildCardsDTO(int id, int parentCardId, int childCardId, bool isActive, int dailyLimitPercentage, string guid)
        {
            Id = id; ParentCardId = parentCardId; ChildCardId = childCardId; IsActive = isActive;
        }
        public int Id { get; set; } = -1;
        public int ParentCardId { get; set; } = -1;
        public int ChildCardId { get; set; } = -1;
        public bool IsActive { get; set; } = true;
    }

    public class ParentChildCardsListBL
    {
        public ParentChildCardsListBL(ExecutionContext executionContext) { }

        public List<ParentChildCardsDTO> GetParentChildCardsDTOList(List<KeyValuePair<ParentChildCardsDTO.SearchByParameters, string>> searchParameters, SqlTransaction sqlTransaction = null)
        {
            IEnumerable<ParentChildCardsDTO> result = StandInTable.Select<ParentChildCardsDTO>("ParentChildCards", null, "1 = 1 order by Id", sqlTransaction);
            foreach (KeyValuePair<ParentChildCardsDTO.SearchByParameters, string> p in searchParameters)
            {
                string v = p.Value;
                switch (p.Key)
                {
                    case ParentChildCardsDTO.SearchByParameters.CHILD_CARD_ID: result = result.Where(c => c.ChildCardId.ToString() == v); break;
                    case ParentChildCardsDTO.SearchByParameters.IS_ACTIVE: result = result.Where(c => c.IsActive == (v == "1" || v == "Y")); break;
                }
            }
            return result.ToList();
        }
    }
}
