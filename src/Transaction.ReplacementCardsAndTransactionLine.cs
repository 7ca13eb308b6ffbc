/*
 * Links each source card to a newly generated replacement card, turns a product line's tree of
 * modifier lines into a nested PurchasedProducts graph, and defines the TransactionLine data
 * class. The card map lives in attractionCardList on the Transaction instance.
 * GetNewCardInfo(Card, ...) creates or reuses an entry in that map, the string overload only reads
 * it, and ResetAttractionCardList empties it. Modifier handling goes from GenerateModifierDetails
 * through BuildPurchasedProducts, GetProductBL and GetModifierSetDTO. The last two cache loaded
 * product and modifier-set objects in per-transaction dictionaries by id. TransactionLine stores
 * its own approvals, discounts, waivers and reservation schedules, and builds DTO views of its
 * state on demand.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Meldavel.Fennetix.JobUtils;
using Meldavel.Core.Utilities;
using System.Reflection;
using Meldavel.Fennetix.Languages;
using Meldavel.Fennetix.Waiver;
using System.Windows.Forms;
using System.Data;
using System.Security.Cryptography;
using Meldavel.Fennetix.User;
using Meldavel.Core.GenericUtilities;
using System.Linq;
using Meldavel.Fennetix.Product;
using Meldavel.Fennetix.Discounts;
using Meldavel.Fennetix.Transaction.Weixin;
using Meldavel.Fennetix.CardCore;
using Meldavel.Fennetix.TransactionPayments;
using Meldavel.Fennetix.Customer;
using Meldavel.Fennetix.Printer;
using Meldavel.Fennetix.Communication;
using Meldavel.Fennetix.Social;
using Meldavel.Fennetix.TransactionAlerts;
using Meldavel.Fennetix.PaymentGateway;
using Meldavel.Fennetix.Site;
using Meldavel.Fennetix.ServiceProtocols;
using System.Timers;
using Meldavel.Fennetix.Transaction.Checkin;
using Meldavel.Fennetix.IntegrationWing;
using Meldavel.Fennetix.Device.PaymentGateway;
using Meldavel.Fennetix.Transaction.Tax;
using Meldavel.Fennetix.Transaction.KDS;
using Meldavel.Fennetix.Adapters;
using Meldavel.Fennetix.Device.Printer;
using Meldavel.Fennetix.Printer.BarcodePrinter;
using Meldavel.Fennetix.Device.Lockers;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Transaction with the all required parameters of the like with all params.
    /// </summary>
    public partial class Transaction
    {

        /// <summary>
        /// Clears every source-to-replacement card mapping. After this, the string overload of
        /// GetNewCardInfo throws for any card number until the Card overload maps it again.
        /// </summary>
        public void ResetAttractionCardList()
        {
            log.LogMethodEntry();
            // Assigns a new list instead of clearing the old one, so any caller holding the
            // previous list keeps its own entries.
            attractionCardList = new List<Tuple<Card, Card>>();
            log.LogMethodExit();
        }

        /// <summary>
        /// Returns the replacement card mapped to cardItem and creates it first when needed. A new
        /// card is generated when cardItem has no mapping yet, or when the product's type is "NEW".
        /// Each generated card is appended to attractionCardList as a (source, replacement) tuple,
        /// and the lookup afterwards reads the result back from that list.
        /// </summary>
        private Card GetNewCardInfo(ExecutionContext executionContext, Card cardItem, int productID)
        {
            log.LogMethodEntry(cardItem == null ? string.Empty : cardItem.CardNumber, productID);
            // Cards are matched by CardNumber, not by reference, so two Card objects with the same
            // number share one mapping.
            Tuple<Card, Card> cardMapTuple = attractionCardList.Find(tp => tp.Item1.CardNumber == cardItem.CardNumber);
            ProductsDTO productsDTO = GetProductsDTO(productID);
            // With an existing mapping and product type "NEW", a second tuple for the same source
            // card is appended. The Find at the end returns the earliest tuple, though, so the
            // card returned is the one mapped first.
            if (cardMapTuple == null || (cardMapTuple != null && productsDTO.ProductType == "NEW"))
            {
                RandomTagNumber genCard = new RandomTagNumber(executionContext);
                string newCardNumberreqforTrx = genCard.Value;
                // Keeps the length of the generated number and overwrites its first character with
                // "T". For a generated value X1234 the result is T1234. This happens when the
                // source card number already starts with "T", or when the product's
                // AutoGenerateCardNumber flag is "N".
                if (cardItem.CardNumber.StartsWith("T") || (productsDTO != null && productsDTO.AutoGenerateCardNumber.Equals("N")))
                {
                    newCardNumberreqforTrx = "T" + newCardNumberreqforTrx.Substring(1);
                }

                Card requiredNewCard = null;

                // The global MIFARE_CARD setting chooses between a MifareCard and a plain Card.
                // Both are built from the utilities' reader device and the context's user id.
                if (FennetixEnv.MIFARE_CARD)
                {
                    requiredNewCard = new MifareCard(Utilities.ReaderDevice, newCardNumberreqforTrx, executionContext.GetUserId(), Utilities);
                }
                else
                {
                    requiredNewCard = new Card(Utilities.ReaderDevice, newCardNumberreqforTrx, executionContext.GetUserId(), Utilities);
                }
                if (requiredNewCard != null)
                {
                    attractionCardList.Add(new Tuple<Card, Card>(cardItem, requiredNewCard));
                }
            }
            // Looks the card up again so that both branches return through the same list entry,
            // whether the tuple was just added or already present.
            cardMapTuple = attractionCardList.Find(tp => tp.Item1.CardNumber == cardItem.CardNumber);
            Card returnValue = cardMapTuple.Item2;
            log.LogMethodExit(returnValue == null ? string.Empty : returnValue.CardNumber);
            return returnValue;
        }

        /// <summary>
        /// String-only lookup of the replacement card number for an already mapped source card
        /// number; it never creates a mapping. It must follow a call to the Card overload for that
        /// number, or it throws a ValidationException built from message 2183 and logs it first.
        /// </summary>
        private string GetNewCardInfo(ExecutionContext executionContext, string cardNumberValue)
        {
            log.LogMethodEntry(executionContext, cardNumberValue);
            Tuple<Card, Card> cardMapTuple = attractionCardList.Find(tp => tp.Item1.CardNumber == cardNumberValue);
            if (cardMapTuple == null)
            {
                //Validation for mapping of Account {0} to {1} is missing.
                ValidationException ex = new ValidationException(MessageContainerList.GetMessage(executionContext, 2183, MessageContainerList.GetMessage(executionContext, "Card"), MessageContainerList.GetMessage(executionContext, "Card"), cardNumberValue));
                log.Error(ex);
                throw ex;
            }
            Card returnValue = cardMapTuple.Item2;
            // A mapping whose replacement card is null yields an empty string rather than an
            // exception.
            string result = returnValue == null ? string.Empty : returnValue.CardNumber;
            log.LogMethodExit(result);
            return result;
        }

        /// <summary>
        /// Compares the modifier lines under several combo child lines. The modifier lines of the
        /// first entry in combChildLines set the reference set of (ProductID, modifier set id)
        /// pairs. Every later entry's modifier lines are then checked against that set. The method
        /// returns false as soon as a later modifier line has a pair missing from the reference
        /// set, and true otherwise, including when combChildLines is empty.
        /// </summary>
        public bool AllHasSameModifiers(List<TransactionLine> combChildLines, List<TransactionLine> relatedProductTrxLines)
        {
            log.LogMethodEntry(combChildLines, relatedProductTrxLines);
            bool isHasSameModifiers = true;
            List<Tuple<int, int>> productModifierTupleList = new List<Tuple<int, int>>();
            bool isFirst = true;
            foreach (var item in combChildLines)
            {
                // Direct children are found by reference equality on ParentLine, so only lines
                // whose ParentLine is this exact object count. Deeper descendants are not
                // included.
                var childLines = relatedProductTrxLines.Where(tl => tl.ParentLine != null && tl.ParentLine == item).ToList();
                // The first entry only fills the reference set and never sets the result. If it
                // has no modifier lines, the set stays empty, and any later line with a valid
                // modifier set id makes the result false.
                if (isFirst)
                {
                    if (childLines != null && childLines.Any())
                    {
                        foreach (var childItem in childLines)
                        {
                            int mSetId = -1;
                            try
                            {
                                // Only a ModifierSetId that is non-null, not DBNull and parses as
                                // an int counts. Otherwise mSetId stays -1 and the line is ignored
                                // by the check below. The empty catch also absorbs any exception
                                // from ToString.
                                if (childItem.ModifierSetId != null && childItem.ModifierSetId != DBNull.Value)
                                {
                                    int.TryParse(childItem.ModifierSetId.ToString(), out mSetId);
                                }
                            }
                            catch { }
                            if (mSetId > -1)
                            {
                                // Skips duplicate pairs, so the reference set holds each (product,
                                // modifier set) pair once, however many lines repeat it.
                                if (!productModifierTupleList.Exists(pm => pm.Item1 == childItem.ProductID && pm.Item2 == mSetId))
                                {
                                    productModifierTupleList.Add(new Tuple<int, int>(childItem.ProductID, mSetId));
                                }
                            }
                        }
                    }
                    isFirst = false;
                }
                else
                {
                    foreach (var childItem in childLines)
                    {
                        int mSetId = -1;
                        try
                        {
                            // As in the first-line branch, DBNull is excluded here, so such
                            // lines keep mSetId at -1 and are skipped.
                            if (childItem.ModifierSetId != null && childItem.ModifierSetId != DBNull.Value)
                            {
                                int.TryParse(childItem.ModifierSetId.ToString(), out mSetId);
                            }
                        }
                        catch { }
                        if (mSetId > -1)
                        {
                            // Checks membership only in one direction. A pair that the first line
                            // has but a later line lacks does not change the result.
                            if (!productModifierTupleList.Exists(pm => pm.Item1 == childItem.ProductID && pm.Item2 == mSetId))
                            {
                                isHasSameModifiers = false;
                                break;
                            }
                        }
                    }
                }
                // Stops scanning further combo lines once one mismatch is found, because the
                // answer can no longer change.
                if (!isHasSameModifiers)
                    break;
            }

            log.LogMethodExit(isHasSameModifiers);
            return isHasSameModifiers;
        }

        /// <summary>
        /// Recursively builds a PurchasedProducts node for manualProductLine and hangs its modifier
        /// lines under it. The node's price is replaced by the price in the line's modifier set
        /// detail when that detail exists. Each direct child line becomes a child node, built
        /// recursively if it has children of its own. The child is then added to the parent's
        /// PurchasedModifierSetDTOList entry whose ModifierSetId equals the child's modifier set
        /// id.
        /// </summary>
        public PurchasedProducts GenerateModifierDetails(ExecutionContext executionContext, TransactionLine manualProductLine, List<TransactionLine> relatedProductTrxLines)
        {
            log.LogMethodEntry(executionContext, manualProductLine, relatedProductTrxLines);
            // Starts from the product's own default PurchasedProducts from the cached Products
            // object. The modifier-set price below may override it.
            PurchasedProducts purchasedProducts = BuildPurchasedProducts(manualProductLine.ProductID);
            int mSetIdPLine = -1;
            try
            {
                if (manualProductLine.ModifierSetId != null && manualProductLine.ModifierSetId != DBNull.Value)
                {
                    int.TryParse(manualProductLine.ModifierSetId.ToString(), out mSetIdPLine);
                }
            }
            catch { }
            // A line with no valid ModifierSetId (-1) keeps the product's default price.
            if (mSetIdPLine > -1)
            {
                ModifierSetDTO modifierSetDTO = GetModifierSetDTO(executionContext, mSetIdPLine);
                if (modifierSetDTO != null && modifierSetDTO.ModifierSetDetailsDTO != null && modifierSetDTO.ModifierSetDetailsDTO.Any())
                {
                    // The detail must match the modifier set id and this line's product, and have
                    // a non-negative price. For example, a detail with ModifierProductId equal to
                    // ProductID and Price 2.5 sets the node's price to 2.5. A detail with Price -1
                    // is passed over.
                    ModifierSetDetailsDTO modifierSetDetailsDTO = modifierSetDTO.ModifierSetDetailsDTO.Find(md => md.ModifierSetId == mSetIdPLine
                                                                                                     && md.ModifierProductId == manualProductLine.ProductID && md.Price >= 0);
                    if (modifierSetDetailsDTO != null)
                    {
                        purchasedProducts.Price = modifierSetDetailsDTO.Price;
                    }
                }
            }

            // Only lines whose ParentLine is this exact line object become children. Each level of
            // the recursion narrows the same relatedProductTrxLines list to its own direct
            // children.
            List<TransactionLine> pLines = relatedProductTrxLines.Where(tl => tl.ParentLine != null && tl.ParentLine == manualProductLine).ToList();
            if (pLines != null && pLines.Any())
            {
                List<PurchasedProducts> childModifierPurchasedProductsList = new List<PurchasedProducts>();
                foreach (var item in pLines)
                {
                    PurchasedProducts childPurchasedProducts = null;
                    List<TransactionLine> childLines = relatedProductTrxLines.Where(tl => tl.ParentLine != null && tl.ParentLine == item).ToList();
                    if (childLines != null && childLines.Any())
                    {
                        // Recursion depth follows the depth of the ParentLine chain inside
                        // relatedProductTrxLines. Leaf lines use the plain product node instead.
                        childPurchasedProducts = GenerateModifierDetails(executionContext, item, relatedProductTrxLines);
                    }
                    else
                    {
                        childPurchasedProducts = BuildPurchasedProducts(item.ProductID);
                    }

                    int mSetId = -1;
                    try
                    {
                        if (item.ModifierSetId != null && item.ModifierSetId != DBNull.Value)
                        {
                            int.TryParse(item.ModifierSetId.ToString(), out mSetId);
                        }
                    }
                    catch { }

                    // For a child with no valid modifier set id, mSetId is -1 and
                    // GetModifierSetDTO returns null. The child then keeps its default price and
                    // is not attached in the loop below.
                    ModifierSetDTO childModifierSetDTO = GetModifierSetDTO(executionContext, mSetId);
                    if (childModifierSetDTO != null && childModifierSetDTO.ModifierSetDetailsDTO != null && childModifierSetDTO.ModifierSetDetailsDTO.Any())
                    {
                        ModifierSetDetailsDTO modifierSetDetailsDTO = childModifierSetDTO.ModifierSetDetailsDTO.Find(md => md.ModifierSetId == mSetId
                                                                                                     && md.ModifierProductId == item.ProductID && md.Price >= 0);
                        if (modifierSetDetailsDTO != null)
                        {
                            childPurchasedProducts.Price = modifierSetDetailsDTO.Price;
                        }
                    }

                    // ParentModifierProductId of 0 or less means no parent modifier product is
                    // built. Otherwise its node is created, and it is repriced only when the child
                    // has a valid modifier set.
                    if (item.ParentModifierProductId > 0)
                    {
                        childPurchasedProducts.ParentModifierProduct = BuildPurchasedProducts(item.ParentModifierProductId);
                        if (childPurchasedProducts.ParentModifierProduct != null)
                        {
                            if (mSetId > -1)
                            {
                                Products productBL = new Products();
                                // The parent modifier price comes from
                                // Products.UpdateParentModifierPrice, using the child node and the
                                // child's cached modifier set.
                                childPurchasedProducts.ParentModifierProduct.Price = productBL.UpdateParentModifierPrice(childPurchasedProducts, childModifierSetDTO);
                            }
                        }
                    }

                    // Attaches the child only to the first modifier set entry on the parent node
                    // whose id matches the child's mSetId, creating that entry's list on first
                    // use. A child whose set has no entry in the parent's
                    // PurchasedModifierSetDTOList is not attached anywhere.
                    if (purchasedProducts.PurchasedModifierSetDTOList != null && purchasedProducts.PurchasedModifierSetDTOList.Any())
                    {
                        foreach (var purchasedModifierSetDTO in purchasedProducts.PurchasedModifierSetDTOList)
                        {
                            if (mSetId > -1 && purchasedModifierSetDTO.ModifierSetId == mSetId)
                            {
                                if (purchasedModifierSetDTO.PurchasedProductsList == null)
                                {
                                    purchasedModifierSetDTO.PurchasedProductsList = new List<PurchasedProducts>();
                                }
                                purchasedModifierSetDTO.PurchasedProductsList.Add(childPurchasedProducts);
                                break;
                            }
                        }
                    }
                }
            }
            log.LogMethodExit(purchasedProducts);
            return purchasedProducts;
        }

        /// <summary>
        /// Builds the purchase products.
        /// </summary>
        /// <returns>Purchased product object</returns>
        private PurchasedProducts BuildPurchasedProducts(int productId)
        {
            // Gets the Products object through the per-transaction cache, then asks it for a
            // PurchasedProducts built with -1 as its argument.
            log.LogMethodEntry(productId);
            PurchasedProducts purchasedProducts = null;
            Products productBL = GetProductBL(productId);
            purchasedProducts = productBL.GetPurchasedProducts(-1);
            log.LogMethodExit(purchasedProducts);
            return purchasedProducts;
        }

        /// <summary>
        /// Caches one Products object per product id in productBLDictionary for the life of this
        /// Transaction, so repeated lookups reuse the same instance instead of constructing it
        /// again.
        /// </summary>
        private Products GetProductBL(int productId)
        {
            log.LogMethodEntry(productId);
            Products productBL = null;
            // Ids below zero return null without touching the cache. Id 0 is accepted and cached
            // like any other.
            if (productId > -1)
            {
                if (!productBLDictionary.ContainsKey(productId))
                {
                    productBLDictionary.Add(productId, new Products(productId));
                }
                productBL = productBLDictionary[productId];
            }
            log.LogMethodExit(productBL != null ? "products" : "");
            return productBL;
        }

        /// <summary>
        /// Caches each loaded modifier set DTO by id in modifierSetDTODictonary. Repeated calls for
        /// the same set during modifier processing load it only once per Transaction.
        /// </summary>
        private ModifierSetDTO GetModifierSetDTO(ExecutionContext executionContext, int modifierSetId)
        {
            log.LogMethodEntry(executionContext, modifierSetId);
            ModifierSetDTO modifierSetDTO = null;
            // A modifierSetId of -1 or lower returns null. This is how GenerateModifierDetails
            // handles lines without a modifier set.
            if (modifierSetId > -1)
            {
                if (!modifierSetDTODictonary.ContainsKey(modifierSetId))
                {
                    // Asks ModifierSetBL to load the set's detail rows too, because
                    // GenerateModifierDetails searches ModifierSetDetailsDTO for prices.
                    bool loadModifierDetails = true;
                    ModifierSetBL modifierSetsBL = new ModifierSetBL(modifierSetId, executionContext, loadModifierDetails);
                    // Whatever GetModifierSetDTO returns is stored, a null result included, and
                    // later calls return it from the cache without reloading.
                    modifierSetDTODictonary.Add(modifierSetId, modifierSetsBL.GetModifierSetDTO);
                }
                modifierSetDTO = modifierSetDTODictonary[modifierSetId];
            }
            log.LogMethodExit(modifierSetDTO != null ? "modifierSetDTO" : "");
            return modifierSetDTO;
        }

        /// <summary>
        /// Plain field holder pairing a combo product id with one child product, its type, name,
        /// quantity, float price, optional subscription header and the card numbers it applies to.
        /// </summary>
        public class ComboCardProduct
        {
            public int ComboProductId = 0;
            public int ChildProductId = 0;
            public string ChildProductType;
            public string ChildProductName;
            public int Quantity = 0;
            public float Price = 0;
            /// <summary>
            /// Starts as an empty list so callers can add card numbers without a null check.
            /// </summary>
            public List<string> CardNumbers = new List<string>();
            public bool LoadToSingleCard = false;
            public SubscriptionHeaderDTO SubscriptionHeaderDTO = null;
        }

        /// <summary>
        /// Field holder like ComboCardProduct but without card or subscription data. It keeps its
        /// price as a decimal rather than a float.
        /// </summary>
        public class ComboManualProduct
        {
            public int ComboProductId = 0;
            public int ChildProductId = 0;
            public string ChildProductName;
            public int Quantity = 0;
            public decimal Price = 0;
        }

        /// <summary>
        /// Class for Transaction Lines
        /// </summary>
        public partial class TransactionLine
        {
            public TransactionLine ParentLine;
            public int ProductID;

            /// <summary>
            /// A single DTO instance kept for the line's lifetime. The TransactionLineDTO property
            /// refreshes its fields and returns this same object on every read.
            /// </summary>
            private TransactionLineDTO transactionLineDTO = new TransactionLineDTO();
            public int CategoryId = -1;
            public string CardNumber;
            public string ProductName;
            public string ProductTypeCode;
            public string ProductType;
            public double Price;
            public double OriginalPrice;
            public double Bonus = 0;
            public double Time = 0;
            public int Tickets = 0;
            public double Credits;
            public double Courtesy;
            public double LoyaltyPoints = 0;
            public double VariableCreditPlusCredits;
            public double LineAmount;
            public double DiscountAmount;
            public double Discount_Percentage;
            public bool LineValid;
            public bool LineProcessed;
            public double AllocatedProductPrice = 0;
            public float AllocatedProductAmount = 0;

            public Card card; // reference to card object
            public int tax_id = -1;
            public double tax_percentage;
            public double tax_amount;
            public string taxName = "";
            /// <summary>
            /// Quantity is a decimal defaulting to 1, so fractional quantities are possible.
            /// </summary>
            public decimal quantity = 1;
            public string ticket_allowed = "Y";
            public string vip_card = "N";
            public string InventoryProductCode;
            public float face_value = 0;
            public int CreditPlusConsumptionId = -1;
            public bool CreditPlusConsumptionApplied = false;
            public int PromotionId = -1;
            public string AttractionDetails = "";

            /// <summary>
            /// Held as object so that DBNull can stand for no count. The DTO getter turns DBNull or
            /// null into 0 and otherwise casts to int.
            /// </summary>
            public object KOTPrintCount = DBNull.Value;
            public bool PrintKOT = true;
            public bool KOTCountIncremented = false;
            public List<int> DiscountQualifierList = new List<int>();

            public string ApprovedBy = "";
            public string LockerMode = "";
            public string LockerMake = "";
            public int OriginalLineID = -1;
            public double RentalDeposit = 0;
            public int OrigRentalTrxId = -1;
            public int RentalProductId = -1;
            public bool UserPrice = false;
            public bool UsedInDiscounts = false;
            public bool ComboChildLine = false;
            public bool ModifierLine = false;
            public bool HasModifier = false;
            public bool AllowPriceOverride = false;
            public string TaxInclusivePrice;
            public bool AllowEdit = true;
            public bool AllowCancel = true;
            public bool ReceiptPrinted = false;
            public int LockerNumber;
            public string LockerName;
            public Meldavel.Fennetix.Device.Lockers.LockerAllocationDTO lockerAllocationDTO;
            public bool LinkAsChildCard = false;
            public AttractionBooking LineAtb;

            public CheckInDTO LineCheckInDTO;
            public CheckInDetailDTO LineCheckInDetailDTO;
            public CheckInDetailDTO LineCheckOutDetailDTO;
            public string Remarks;
            public string cancelCode;
            public int DBLineId = 0;
            /// <summary>
            /// Held as object and may be DBNull. The modifier methods above parse it with ToString
            /// and int.TryParse, and treat anything unparsable as -1.
            /// </summary>
            public object ModifierSetId = -1;

            public bool KDSSent = false;
            public bool SendToKDS = true;
            public string IsWaiverRequired = "N";
            public bool CancelledLine = false;
            public string LicenseType = "";
            List<TransactionDiscountsDTO> transactionDiscountsDTOList;
            List<Meldavel.Fennetix.Discounts.DiscountCouponsDTO> issuedDiscountCouponsDTOList;
            public int ParentModifierProductId;

            public string ParentModifierName;
            public double ParentModifierPrice;
            public int ParentModifierSetId;
            public int ParentModifierTaxId;
            public double ParentModiferTaxPercent;
            public string ParentModiferTaxInclusive;
            public long GameplayId = -1;
            public bool productSplitTaxExists = false;
            string discountTag;
            public string productHSNCode;
            public string userVerificationId;
            public string userVerificationName;
            public string userVerificationRemarks;
            public DateTime lastUpdateDate = DateTime.MinValue;
            public NotificationTagIssuedDTO NotificationTagIssuedDTO;
            public int TrxProfileId = -1;
            public int OrderTypeId = -1;
            public int MembershipId = -1;
            public int MembershipRewardsId = -1;
            public string ExpireWithMembership = "N";
            public string ForMembershipOnly = ProductsContainerDTO.ForMembershipOnlyEnum.N.ToString();
            public int WaiverSetId = -1;
            /// <summary>
            /// Maps an action name to its approval. AddApproval only inserts, so the first approval
            /// recorded for an action stays.
            /// </summary>
            public Dictionary<String, ApprovalAction> lineApprovals = new Dictionary<String, ApprovalAction>();
            private int comboproductId = -1;
            private bool multiPointConversionRequired = false;
            private string convertToTimeGuid = string.Empty;
            public string guid;
            /// <summary>
            /// Each line creates its own logger for the declaring type, which the line's methods
            /// use for entry, exit and error logging.
            /// </summary>
            public Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
            public string CardGuid;
            List<WaiverSignatureDTO> waiverSignedDTOList;

            List<TransactionReservationScheduleDTO> transactionReservationScheduleDTOList;
            private SubscriptionHeaderDTO subscriptionHeaderDTO;

            private List<KDSOrderLineDTO> kDSOrderLineDTOList;
            /// <summary>
            /// Records an approval for an action only if none exists yet. A second call for the
            /// same action is ignored, and nothing happens when lineApprovals has been set to null.
            /// </summary>
            public void AddApproval(String action, String approverId, DateTime? approvalTime)
            {
                if (lineApprovals != null)
                {
                    if (lineApprovals.ContainsKey(action) == false)
                    {
                        ApprovalAction approvalActionEntry = new ApprovalAction(approverId, approvalTime);
                        lineApprovals.Add(action, approvalActionEntry);
                    }
                }
            }
            /// <summary>
            /// Returns the stored approval for the action. When there is none, it returns a new
            /// ApprovalAction with an empty approver and a null time instead of null.
            /// </summary>
            public ApprovalAction GetApproval(String action)
            {
                ApprovalAction approvalEntry = new ApprovalAction("", null);
                if (lineApprovals != null)
                {
                    if (lineApprovals.ContainsKey(action))
                    {
                        return lineApprovals[action];
                    }
                }
                return approvalEntry;
            }
            public bool MultiPointConversionRequired
            {
                get { return multiPointConversionRequired; }
                set { multiPointConversionRequired = value; }
            }
            public string ConvertToTimeGuid
            {
                get { return convertToTimeGuid; }
                set { convertToTimeGuid = value; }
            }

            /// <summary>
            /// Copies the line's current public fields into the cached DTO on each read, then
            /// returns that same shared instance. If any step throws, the exception is logged as
            /// fatal and the DTO is returned with only the fields set before the failure updated.
            /// </summary>
            public TransactionLineDTO TransactionLineDTO
            {
                get
                {
                    try
                    {
                        transactionLineDTO.ProductId = this.ProductID;
                        transactionLineDTO.Amount = (decimal)this.LineAmount;
                        transactionLineDTO.Price = (decimal)this.Price;
                        transactionLineDTO.TaxId = this.tax_id;
                        transactionLineDTO.TaxPercentage = Convert.ToDecimal(tax_percentage);
                        transactionLineDTO.TaxName = taxName;
                        transactionLineDTO.TaxAmount = Convert.ToDecimal(tax_amount);
                        transactionLineDTO.Quantity = quantity;
                        // DBLineId 0 marks a line not yet saved and maps to LineId -1 in the DTO.
                        transactionLineDTO.LineId = this.DBLineId == 0 ? -1 : this.DBLineId;
                        transactionLineDTO.OriginalLineId = this.OriginalLineID;
                        // The explicit (int) unbox needs a boxed int. Any other boxed numeric type
                        // throws InvalidCastException here, which the catch below logs.
                        transactionLineDTO.KOTPrintCount = KOTPrintCount == null || KOTPrintCount == DBNull.Value ? 0 : (int)KOTPrintCount;
                        transactionLineDTO.LastUpdatedDate = lastUpdateDate;
                        transactionLineDTO.ProductTypeCode = this.ProductTypeCode;
                        transactionLineDTO.ProductName = this.ProductName;
                        transactionLineDTO.CardNumber = this.CardNumber;
                        transactionLineDTO.ReceiptPrinted = this.ReceiptPrinted;
                        transactionLineDTO.Remarks = Remarks;
                        transactionLineDTO.CardGuid = this.CardGuid;
                        transactionLineDTO.Guid = this.Guid;
                        transactionLineDTO.SiteId = -1;
                        transactionLineDTO.IsWaiverSignRequired = this.IsWaiverRequired;
                        // CardId, WaiverSignedDTOList, AttractionBookingDTO and
                        // SubscriptionHeaderDTO are only written when a source value exists.
                        // Otherwise the DTO keeps whatever value it held from an earlier read.
                        if (card != null)
                        {
                            transactionLineDTO.CardId = card.card_id;
                        }
                        // Uses the parent's DBLineId as stored. An unsaved parent therefore gives
                        // 0 here, while this line's own LineId maps 0 to -1.
                        transactionLineDTO.ParentLineId = ParentTransactionLine == null ? -1 : ParentTransactionLine.DBLineId;
                        transactionLineDTO.ParentLineGuid = ParentTransactionLine == null ? "" : ParentTransactionLine.Guid;
                        if (WaiverSignedDTOList != null)
                            transactionLineDTO.WaiverSignedDTOList = WaiverSignedDTOList;
                        if (this.LineAtb != null)
                            transactionLineDTO.AttractionBookingDTO = LineAtb.AttractionBookingDTO;
                        if (this.SubscriptionHeaderDTO != null)
                            transactionLineDTO.SubscriptionHeaderDTO = this.SubscriptionHeaderDTO;
                    }
                    catch (Exception ex)
                    {
                        // The error is only logged and not rethrown, so callers always receive the
                        // DTO object even after a failure.
                        log.Fatal("Failed to get transaction line " + ex.Message);
                    }
                    return transactionLineDTO;
                }
            }



            /// <summary>
            /// Builds a new CardCoreDTO from the attached card on every read, or returns null when
            /// the line has no card. Double card balances are converted to decimal, and loyalty
            /// points go through Convert.ToInt32, which rounds to the nearest integer with ties to
            /// even: 2.5 gives 2 and 3.5 gives 4. The remaining positional arguments are fixed
            /// literals.
            /// </summary>
            public CardCoreDTO CardCoreDTO
            {
                get
                {
                    CardCoreDTO result = null;
                    if (card != null)
                    {
                        result = new Meldavel.Fennetix.CardCore.CardCoreDTO(
                                        card.card_id,
                                        card.CardNumber,
                                        card.issue_date,
                                        card.face_value,
                                        card.refund_flag,
                                        card.refund_amount,
                                        card.refund_date,
                                        card.valid_flag,
                                        card.ticket_count,
                                        card.notes,
                                        card.last_update_time.ToString(),
                                        Convert.ToDecimal(card.credits),
                                        Convert.ToDecimal(card.courtesy),
                                        Convert.ToDecimal(card.bonus),
                                        Convert.ToDecimal(card.time),
                                        card.customer_id,
                                        Convert.ToDecimal(card.credits_played),
                                        card.ticket_allowed,
                                        card.real_ticket_mode,
                                        card.vip_customer,
                                        card.siteId,
                                        card.start_time,
                                        card.last_played_time,
                                        card.technician_card,
                                        card.tech_games,
                                        'N',
                                        Convert.ToInt32(card.loyalty_points),
                                        null,
                                        -1,
                                        null,
                                        -1,
                                        DateTime.MinValue,
                                        false,
                                        card.ExpiryDate,
                                        -1,
                                        DateTime.MinValue,
                                        -1,
                                        card.primaryCard);
                    }
                    return result;
                }
            }
            /// <summary>
            /// Read-only alias for the public ParentLine field. The DTO getter uses it to fill
            /// ParentLineId and ParentLineGuid.
            /// </summary>
            public TransactionLine ParentTransactionLine
            {
                get { return ParentLine; }
            }

            public List<TransactionDiscountsDTO> TransactionDiscountsDTOList
            {
                get
                {
                    return transactionDiscountsDTOList;
                }
                set
                {
                    transactionDiscountsDTOList = value;
                }
            }

            public int TransactionProfileId
            {
                get
                {
                    return TrxProfileId;
                }
            }

            public int TaxId
            {
                get
                {
                    return tax_id;
                }
            }

            /// <summary>
            /// Creates the discount list on first use and then appends to it. Duplicate entries are
            /// not filtered out.
            /// </summary>
            private void AddTransactionDiscountsDTO(TransactionDiscountsDTO transactionDiscountsDTO)
            {
                log.LogMethodEntry(transactionDiscountsDTO);
                if (transactionDiscountsDTOList == null)
                {
                    transactionDiscountsDTOList = new List<TransactionDiscountsDTO>();
                }
                transactionDiscountsDTOList.Add(transactionDiscountsDTO);
                log.LogMethodExit();
            }

            /// <summary>
            /// Removes every trace of one discount from the line. The id is dropped from
            /// DiscountQualifierList, and each saved entry for it is deleted through
            /// TransactionDiscountsBL. The entry list is then replaced by a new list without that
            /// discount. For entries with discount ids 5, 7 and 5, removing 5 deletes the saved
            /// rows for 5 and leaves only the entry for 7.
            /// </summary>
            public void RemoveDiscount(int discountId)
            {
                log.LogMethodEntry(discountId);
                // RemoveAll removes every occurrence, so an id added more than once is fully
                // cleared.
                if (DiscountQualifierList.Any(x => x == discountId))
                {
                    DiscountQualifierList.RemoveAll(x => x == discountId);
                }

                if (transactionDiscountsDTOList != null && transactionDiscountsDTOList.Count > 0)
                {
                    List<TransactionDiscountsDTO> transactionDiscountsDTOListFiltered = transactionDiscountsDTOList.FindAll(transactionDiscountsDTO => transactionDiscountsDTO.DiscountId == discountId);
                    if (transactionDiscountsDTOListFiltered != null && transactionDiscountsDTOListFiltered.Count > 0)
                    {
                        foreach (TransactionDiscountsDTO transactionDiscountsDTOItem in transactionDiscountsDTOListFiltered)
                        {
                            // Entries with TransactionDiscountId -1 were never saved, so they are
                            // only dropped from the list, with no database delete.
                            if (transactionDiscountsDTOItem.TransactionDiscountId != -1)
                            {
                                // Uses the static current execution context, because this method
                                // receives none as a parameter.
                                TransactionDiscountsBL transactionDiscountsBL = new TransactionDiscountsBL(ExecutionContext.GetExecutionContext(), transactionDiscountsDTOItem);
                                transactionDiscountsBL.Delete();
                            }
                        }
                    }
                    // FindAll returns a new list, so code still holding the old list reference
                    // keeps the removed entries.
                    List<TransactionDiscountsDTO> transactionDiscountsDTOListExcludingFiltered = transactionDiscountsDTOList.FindAll(transactionDiscountsDTO => transactionDiscountsDTO.DiscountId != discountId);
                    transactionDiscountsDTOList = transactionDiscountsDTOListExcludingFiltered;
                }
                log.LogMethodExit();
            }

            public List<Meldavel.Fennetix.Discounts.DiscountCouponsDTO> IssuedDiscountCouponsDTOList
            {
                get
                {
                    return issuedDiscountCouponsDTOList;
                }
                set
                {
                    issuedDiscountCouponsDTOList = value;
                }
            }
            public List<Meldavel.Fennetix.Waiver.WaiverSignatureDTO> WaiverSignedDTOList
            {
                get
                {
                    return waiverSignedDTOList;
                }
                set
                {
                    waiverSignedDTOList = value;
                }
            }
            public string Guid
            {
                get { return guid; }
                set { guid = value; }
            }

            /// <summary>
            /// Picks one schedule to treat as current, or returns null when the list is null or
            /// empty.
            /// </summary>
            public TransactionReservationScheduleDTO GetCurrentTransactionReservationScheduleDTO()
            {
                log.LogMethodEntry();
                TransactionReservationScheduleDTO result = null;
                if (transactionReservationScheduleDTOList != null && transactionReservationScheduleDTOList.Any())
                {
                    // Sorting on the Cancelled flag puts non-cancelled entries first (false before
                    // true). Within each group, the latest ExpiryDate comes first. For entries
                    // (cancelled, expiry 20), (active, expiry 10) and (active, expiry 15), the
                    // result is the active entry with expiry 15.
                    List<TransactionReservationScheduleDTO> currentTransactionResevationScheduleList = new List<TransactionReservationScheduleDTO>(transactionReservationScheduleDTOList
                                                                                                            .OrderBy(trs => trs.Cancelled) // 0 on top
                                                                                                            .ThenByDescending(trs => trs.ExpiryDate).ToList());
                    // Index 0 exists here because the guard above ensures at least one entry.
                    result = currentTransactionResevationScheduleList[0];
                }
                log.LogMethodExit(result);
                return result;
            }

            /// <summary>
            /// Adds or replaces a schedule in the line's list and ignores a null argument. A saved
            /// schedule (id above -1) replaces the entry with the same id. An unsaved one (id -1)
            /// replaces an unsaved entry with the same schedule, facility map and cancelled flag.
            /// Otherwise it is appended.
            /// </summary>
            public void SetTransactionReservationScheduleDTO(ExecutionContext executionContext, TransactionReservationScheduleDTO transactionReservationScheduleDTO)
            {
                log.LogMethodEntry();
                if (transactionReservationScheduleDTO != null)
                {
                    if (transactionReservationScheduleDTOList != null && transactionReservationScheduleDTOList.Any())
                    {
                        // Because the unsaved match also compares Cancelled, an unsaved schedule
                        // whose cancelled flag differs from an existing one is appended as a
                        // separate entry instead of replacing it.
                        TransactionReservationScheduleDTO currTransactionResevationScheduleDTO = transactionReservationScheduleDTOList
                                                                                                .Find(trs => (trs.TrxReservationScheduleId == transactionReservationScheduleDTO.TrxReservationScheduleId && transactionReservationScheduleDTO.TrxReservationScheduleId > -1)
                                                                                                || (trs.TrxReservationScheduleId == transactionReservationScheduleDTO.TrxReservationScheduleId
                                                                                                    && transactionReservationScheduleDTO.TrxReservationScheduleId == -1
                                                                                                    && trs.SchedulesId == transactionReservationScheduleDTO.SchedulesId
                                                                                                    && trs.FacilityMapId == transactionReservationScheduleDTO.FacilityMapId
                                                                                                    && trs.Cancelled == transactionReservationScheduleDTO.Cancelled));
                        if (currTransactionResevationScheduleDTO != null)
                        {
                            //Get the current index and update the object
                            int index = transactionReservationScheduleDTOList.IndexOf(currTransactionResevationScheduleDTO);
                            // Replacing in place at the found index keeps the entry's position, so
                            // order-based reads elsewhere see it where the old one was.
                            if (index > -1)
                            {
                                transactionReservationScheduleDTOList[index] = transactionReservationScheduleDTO;
                            }
                            else
                            {
                                throw new ValidationException(MessageContainerList.GetMessage(executionContext, 1800));
                            }
                        }
                        else
                        {
                            // No matching entry was found, so the schedule is appended and the
                            // list grows by one.
                            transactionReservationScheduleDTOList.Add(transactionReservationScheduleDTO);
                        }
                    }
                    else
                    {
                        // A null or empty list is replaced with a new list holding only this
                        // schedule.
                        transactionReservationScheduleDTOList = new List<TransactionReservationScheduleDTO>();
                        transactionReservationScheduleDTOList.Add(transactionReservationScheduleDTO);
                    }
                }
                log.LogMethodExit();
            }
            /// <summary>
            /// Exposes the list itself, so setting it replaces what
            /// GetCurrentTransactionReservationScheduleDTO and SetTransactionReservationScheduleDTO
            /// work on.
            /// </summary>
            public List<TransactionReservationScheduleDTO> TransactionReservationScheduleDTOList
            {
                get { return transactionReservationScheduleDTOList; }
                set { transactionReservationScheduleDTOList = value; }
            }
        }
    }
}
