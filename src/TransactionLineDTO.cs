using System;
using System.Collections.Generic;
using Meldavel.Fennetix.Discounts;
using Meldavel.Fennetix.Product;
using Meldavel.Fennetix.Transaction.KDS;
using Meldavel.Fennetix.Waiver;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// One line of a transaction (trx_lines)
    /// </summary>
    public class TransactionLineDTO
    {
        private static readonly Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private int transactionId;
        private int lineId;
        private int productId;
        private string productName;
        private string productTypeCode;
        private string productDetail;
        private decimal? price;
        private decimal? quantity;
        private decimal? amount;
        private int cardId;
        private string cardNumber;
        private string cardGuid;
        private decimal? credits;
        private decimal? courtesy;
        private decimal? bonus;
        private decimal? time;
        private decimal? tickets;
        private decimal? loyaltyPoints;
        private int taxId;
        private string taxName;
        private decimal? taxPercentage;
        private decimal? taxAmount;
        private string remarks;
        private int promotionId;
        private int parentLineId;
        private string parentLineGuid;
        private string clientGuid;
        private string guid;
        private int originalLineId;
        private bool receiptPrinted;
        private bool userPrice;
        private int kOTPrintCount;
        private bool kDSSent;
        private string isWaiverSignRequired;
        private int membershipId;
        private DateTime? cancelledTime;
        private DateTime lastUpdatedDate;
        private int siteId;
        private AttractionBookingDTO attractionBookingDTO;
        private SubscriptionHeaderDTO subscriptionHeaderDTO;
        private List<WaiverSignatureDTO> waiverSignedDTOList;
        private List<TransactionDiscountsDTO> transactionDiscountsDTOList;
        private List<KDSOrderLineDTO> kDSOrderLineDTOList;

        /// <summary>
        /// Default constructor: ids start at -1, meaning no value yet
        /// </summary>
        public TransactionLineDTO()
        {
            log.LogMethodEntry();
            transactionId = -1;
            lineId = -1;
            productId = -1;
            cardId = -1;
            taxId = -1;
            promotionId = -1;
            parentLineId = -1;
            originalLineId = -1;
            isWaiverSignRequired = "N";
            membershipId = -1;
            siteId = -1;
            log.LogMethodExit();
        }

        /// <summary>
        /// Copy constructor: the copy gets its own lists, holding the same items
        /// </summary>
        public TransactionLineDTO(TransactionLineDTO transactionLineDTO) : this()
        {
            log.LogMethodEntry(transactionLineDTO);
            transactionId = transactionLineDTO.transactionId;
            lineId = transactionLineDTO.lineId;
            productId = transactionLineDTO.productId;
            productName = transactionLineDTO.productName;
            productTypeCode = transactionLineDTO.productTypeCode;
            productDetail = transactionLineDTO.productDetail;
            price = transactionLineDTO.price;
            quantity = transactionLineDTO.quantity;
            amount = transactionLineDTO.amount;
            cardId = transactionLineDTO.cardId;
            cardNumber = transactionLineDTO.cardNumber;
            cardGuid = transactionLineDTO.cardGuid;
            credits = transactionLineDTO.credits;
            courtesy = transactionLineDTO.courtesy;
            bonus = transactionLineDTO.bonus;
            time = transactionLineDTO.time;
            tickets = transactionLineDTO.tickets;
            loyaltyPoints = transactionLineDTO.loyaltyPoints;
            taxId = transactionLineDTO.taxId;
            taxName = transactionLineDTO.taxName;
            taxPercentage = transactionLineDTO.taxPercentage;
            taxAmount = transactionLineDTO.taxAmount;
            remarks = transactionLineDTO.remarks;
            promotionId = transactionLineDTO.promotionId;
            parentLineId = transactionLineDTO.parentLineId;
            parentLineGuid = transactionLineDTO.parentLineGuid;
            clientGuid = transactionLineDTO.clientGuid;
            guid = transactionLineDTO.guid;
            originalLineId = transactionLineDTO.originalLineId;
            receiptPrinted = transactionLineDTO.receiptPrinted;
            userPrice = transactionLineDTO.userPrice;
            kOTPrintCount = transactionLineDTO.kOTPrintCount;
            kDSSent = transactionLineDTO.kDSSent;
            isWaiverSignRequired = transactionLineDTO.isWaiverSignRequired;
            membershipId = transactionLineDTO.membershipId;
            cancelledTime = transactionLineDTO.cancelledTime;
            lastUpdatedDate = transactionLineDTO.lastUpdatedDate;
            siteId = transactionLineDTO.siteId;
            attractionBookingDTO = transactionLineDTO.attractionBookingDTO;
            subscriptionHeaderDTO = transactionLineDTO.subscriptionHeaderDTO;
            waiverSignedDTOList = transactionLineDTO.waiverSignedDTOList == null ? null : new List<WaiverSignatureDTO>(transactionLineDTO.waiverSignedDTOList);
            transactionDiscountsDTOList = transactionLineDTO.transactionDiscountsDTOList == null ? null : new List<TransactionDiscountsDTO>(transactionLineDTO.transactionDiscountsDTOList);
            kDSOrderLineDTOList = transactionLineDTO.kDSOrderLineDTOList == null ? null : new List<KDSOrderLineDTO>(transactionLineDTO.kDSOrderLineDTOList);
            log.LogMethodExit();
        }

        /// <summary>
        /// Get/Set method of the TransactionId field: Id of the transaction (trx_header.TrxId) the line belongs to
        /// </summary>
        public int TransactionId { get { return transactionId; } set { transactionId = value; } }

        /// <summary>
        /// Get/Set method of the LineId field: Line id within the transaction (trx_lines.LineId); -1 for a line not yet saved
        /// </summary>
        public int LineId { get { return lineId; } set { lineId = value; } }

        /// <summary>
        /// Get/Set method of the ProductId field: Product of the line
        /// </summary>
        public int ProductId { get { return productId; } set { productId = value; } }

        /// <summary>
        /// Get/Set method of the ProductName field: Product name
        /// </summary>
        public string ProductName { get { return productName; } set { productName = value; } }

        /// <summary>
        /// Get/Set method of the ProductTypeCode field: Product type code (product_type.product_type)
        /// </summary>
        public string ProductTypeCode { get { return productTypeCode; } set { productTypeCode = value; } }

        /// <summary>
        /// Get/Set method of the ProductDetail field: Free text detail of the product line, e.g. attraction details
        /// </summary>
        public string ProductDetail { get { return productDetail; } set { productDetail = value; } }

        /// <summary>
        /// Get/Set method of the Price field: Unit price
        /// </summary>
        public decimal? Price { get { return price; } set { price = value; } }

        /// <summary>
        /// Get/Set method of the Quantity field: Quantity
        /// </summary>
        public decimal? Quantity { get { return quantity; } set { quantity = value; } }

        /// <summary>
        /// Get/Set method of the Amount field: Line amount
        /// </summary>
        public decimal? Amount { get { return amount; } set { amount = value; } }

        /// <summary>
        /// Get/Set method of the CardId field: Card of the line
        /// </summary>
        public int CardId { get { return cardId; } set { cardId = value; } }

        /// <summary>
        /// Get/Set method of the CardNumber field: Card number of the line
        /// </summary>
        public string CardNumber { get { return cardNumber; } set { cardNumber = value; } }

        /// <summary>
        /// Get/Set method of the CardGuid field: Guid of the card of the line
        /// </summary>
        public string CardGuid { get { return cardGuid; } set { cardGuid = value; } }

        /// <summary>
        /// Get/Set method of the Credits field: Credits loaded by the line
        /// </summary>
        public decimal? Credits { get { return credits; } set { credits = value; } }

        /// <summary>
        /// Get/Set method of the Courtesy field: Courtesy loaded by the line
        /// </summary>
        public decimal? Courtesy { get { return courtesy; } set { courtesy = value; } }

        /// <summary>
        /// Get/Set method of the Bonus field: Bonus loaded by the line
        /// </summary>
        public decimal? Bonus { get { return bonus; } set { bonus = value; } }

        /// <summary>
        /// Get/Set method of the Time field: Time loaded by the line
        /// </summary>
        public decimal? Time { get { return time; } set { time = value; } }

        /// <summary>
        /// Get/Set method of the Tickets field: Tickets loaded by the line
        /// </summary>
        public decimal? Tickets { get { return tickets; } set { tickets = value; } }

        /// <summary>
        /// Get/Set method of the LoyaltyPoints field: Loyalty points of the line
        /// </summary>
        public decimal? LoyaltyPoints { get { return loyaltyPoints; } set { loyaltyPoints = value; } }

        /// <summary>
        /// Get/Set method of the TaxId field: Tax of the line
        /// </summary>
        public int TaxId { get { return taxId; } set { taxId = value; } }

        /// <summary>
        /// Get/Set method of the TaxName field: Tax name
        /// </summary>
        public string TaxName { get { return taxName; } set { taxName = value; } }

        /// <summary>
        /// Get/Set method of the TaxPercentage field: Tax percentage
        /// </summary>
        public decimal? TaxPercentage { get { return taxPercentage; } set { taxPercentage = value; } }

        /// <summary>
        /// Get/Set method of the TaxAmount field: Tax amount
        /// </summary>
        public decimal? TaxAmount { get { return taxAmount; } set { taxAmount = value; } }

        /// <summary>
        /// Get/Set method of the Remarks field: Remarks
        /// </summary>
        public string Remarks { get { return remarks; } set { remarks = value; } }

        /// <summary>
        /// Get/Set method of the PromotionId field: Promotion applied to the line
        /// </summary>
        public int PromotionId { get { return promotionId; } set { promotionId = value; } }

        /// <summary>
        /// Get/Set method of the ParentLineId field: LineId of the parent line; -1 when the line has no parent
        /// </summary>
        public int ParentLineId { get { return parentLineId; } set { parentLineId = value; } }

        /// <summary>
        /// Get/Set method of the ParentLineGuid field: Client guid of the parent line, which ties a child to a parent not yet saved
        /// </summary>
        public string ParentLineGuid { get { return parentLineGuid; } set { parentLineGuid = value; } }

        /// <summary>
        /// Get/Set method of the ClientGuid field: Guid the client gives the line before it is saved
        /// </summary>
        public string ClientGuid { get { return clientGuid; } set { clientGuid = value; } }

        /// <summary>
        /// Get/Set method of the Guid field: Guid of the line
        /// </summary>
        public string Guid { get { return guid; } set { guid = value; } }

        /// <summary>
        /// Get/Set method of the OriginalLineId field: Line of the original transaction that this line reverses; -1 when none
        /// </summary>
        public int OriginalLineId { get { return originalLineId; } set { originalLineId = value; } }

        /// <summary>
        /// Get/Set method of the ReceiptPrinted field: Whether the receipt of the line was printed
        /// </summary>
        public bool ReceiptPrinted { get { return receiptPrinted; } set { receiptPrinted = value; } }

        /// <summary>
        /// Get/Set method of the UserPrice field: Whether the price was entered by the user
        /// </summary>
        public bool UserPrice { get { return userPrice; } set { userPrice = value; } }

        /// <summary>
        /// Get/Set method of the KOTPrintCount field: Number of times the kitchen order ticket was printed
        /// </summary>
        public int KOTPrintCount { get { return kOTPrintCount; } set { kOTPrintCount = value; } }

        /// <summary>
        /// Get/Set method of the KDSSent field: Whether the line was sent to the kitchen display
        /// </summary>
        public bool KDSSent { get { return kDSSent; } set { kDSSent = value; } }

        /// <summary>
        /// Get/Set method of the IsWaiverSignRequired field: Y when the line needs a signed waiver
        /// </summary>
        public string IsWaiverSignRequired { get { return isWaiverSignRequired; } set { isWaiverSignRequired = value; } }

        /// <summary>
        /// Get/Set method of the MembershipId field: Membership the line was sold under
        /// </summary>
        public int MembershipId { get { return membershipId; } set { membershipId = value; } }

        /// <summary>
        /// Get/Set method of the CancelledTime field: Time the line was cancelled; null for an active line
        /// </summary>
        public DateTime? CancelledTime { get { return cancelledTime; } set { cancelledTime = value; } }

        /// <summary>
        /// Get/Set method of the LastUpdatedDate field: Last update time of the line
        /// </summary>
        public DateTime LastUpdatedDate { get { return lastUpdatedDate; } set { lastUpdatedDate = value; } }

        /// <summary>
        /// Get/Set method of the SiteId field: Site of the line
        /// </summary>
        public int SiteId { get { return siteId; } set { siteId = value; } }

        /// <summary>
        /// Get/Set method of the AttractionBookingDTO field: Attraction booking of the line
        /// </summary>
        public AttractionBookingDTO AttractionBookingDTO { get { return attractionBookingDTO; } set { attractionBookingDTO = value; } }

        /// <summary>
        /// Get/Set method of the SubscriptionHeaderDTO field: Subscription sold by the line
        /// </summary>
        public SubscriptionHeaderDTO SubscriptionHeaderDTO { get { return subscriptionHeaderDTO; } set { subscriptionHeaderDTO = value; } }

        /// <summary>
        /// Get/Set method of the WaiverSignedDTOList field: Waivers signed for the line
        /// </summary>
        public List<WaiverSignatureDTO> WaiverSignedDTOList { get { return waiverSignedDTOList; } set { waiverSignedDTOList = value; } }

        /// <summary>
        /// Get/Set method of the TransactionDiscountsDTOList field: Discounts applied to the line
        /// </summary>
        public List<TransactionDiscountsDTO> TransactionDiscountsDTOList { get { return transactionDiscountsDTOList; } set { transactionDiscountsDTOList = value; } }

        /// <summary>
        /// Get/Set method of the KDSOrderLineDTOList field: Kitchen display order lines of the line
        /// </summary>
        public List<KDSOrderLineDTO> KDSOrderLineDTOList { get { return kDSOrderLineDTOList; } set { kDSOrderLineDTOList = value; } }
    }
}
