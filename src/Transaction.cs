/*
 * Holds the in-memory state of a point-of-sale transaction: header values, amounts, lines,
 * payments, discounts and per-instance lookup caches, most of them exposed as public fields. The
 * constructor taking Utilities copies login and POS identity from the environment, stamps server
 * times, marks the transaction OPEN and loads the order-type name-to-id map; the other non-default
 * constructors chain to it. The line-creation overloads first store extra context (attraction
 * booking, reservation schedule, check-in or check-out detail, locker allocation) in private
 * fields and then delegate to the full createTransactionLine overload, so those fields must be set
 * before that call. Order-type groups are loaded on first use and matched by highest precedence.
 */
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Customer;
using Meldavel.Fennetix.Customer.Accounts;
using Meldavel.Fennetix.Device;
using Meldavel.Fennetix.Device.Billing;
using Meldavel.Fennetix.Device.Lockers;
using Meldavel.Fennetix.Device.PaymentGateway;
using Meldavel.Fennetix.logging;
using Meldavel.Fennetix.Discounts;
using Meldavel.Fennetix.Languages;
using Meldavel.Fennetix.POS;
using Meldavel.Fennetix.Product;
using Meldavel.Fennetix.TrxUpload;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Meldavel.Fennetix.Waiver;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// The transaction class
    /// </summary>
    public partial class Transaction
    {

        private TransactionDTO transactionDTO = new TransactionDTO();

        /// <summary>
        /// Returns TransactionId
        /// </summary>
        public int Trx_id;
        /// <summary>
        /// Returns TransactionNumber
        /// </summary>
        public string Trx_No = "";
        /// <summary>
        /// Returns Start time of Trx save operation
        /// </summary>
        public DateTime? TrxInitiatedTime = null;
        public OrderHeaderBL Order;
        private List<TransactionLine> transactionLineList = new List<TransactionLine>();
        /// <summary>
        /// Returns list of transaction lines
        /// </summary>
        public List<TransactionLine> TrxLines;

        /// <summary>
        /// Returns the login id of user who created transaction
        /// </summary>
        public string LoginID;
        /// <summary>
        /// Returns the Username of the user who created transaction
        /// </summary>
        public string Username;
        public string Remarks = "";
        public string POSMachine;
        /// <summary>
        /// Returns the posmachineid 
        /// </summary>
        public int POSMachineId = -1;
        /// <summary>
        /// Both defaults of -1 stay only on instances built with the parameterless constructor; the
        /// Utilities constructor overwrites POSMachineId and POSTypeId from the environment.
        /// </summary>
        public int POSTypeId = -1;
        public int TrxProfileId = -1;
        /// <summary>
        /// Stays at DateTime.MinValue unless set by a caller or by the ReservationDTO constructor,
        /// which copies the reservation's FromDate here.
        /// </summary>
        public DateTime TrxDate = DateTime.MinValue;

        /// <summary>
        /// Typed as object so it can hold DBNull.Value, its default, in place of a numeric site id.
        /// </summary>
        public object site_id = DBNull.Value;
        /// <summary>
        /// Returns the total of transaction
        /// </summary>
        public double Transaction_Amount;
        /// <summary>
        /// Returns the total discount applied for transaction
        /// </summary>
        public double Discount_Amount;
        /// <summary>
        /// Returns the net transaction amount
        /// </summary>
        public double Net_Transaction_Amount;
        public double Pre_TaxAmount;
        public double Tip_Amount;
        public double Tax_Amount;
        /// <summary>
        /// Returns the db time of transaction
        /// </summary>
        public DateTime TransactionDate;
        
        /// <summary>
        /// Defaults to -1 and is not assigned anywhere in this code.
        /// </summary>
        public int OriginalTrxId = -1;

        /// <summary>
        /// A field initializer, so it runs for every constructor, including the parameterless one
        /// that does not set TransactionDate.
        /// </summary>
        public DateTime DBReadTime = ServerDateTime.Now;

        /// <summary>
        /// The four per-mode amounts start at zero and are not updated by any code shown here.
        /// </summary>
        public double CashAmount = 0;
        public double CreditCardAmount = 0;
        public double GameCardAmount = 0;
        public double OtherModeAmount = 0;
        /// <summary>
        /// Created empty by the Utilities constructor; with the parameterless constructor it stays
        /// null.
        /// </summary>
        public List<Device.PaymentGateway.TransactionPaymentsDTO> TransactionPaymentsDTOList;
        public double PaymentUsedCreditPlus;
        public string PaymentCardNumber;
        public double TotalPaidAmount = 0;
        public string ZoneCode = "";
        /// <summary>
        /// This field and the next two back the public properties declared after ContainsCardLine
        /// and start as null until assigned through them.
        /// </summary>
        private List<Discounts.DiscountsSummaryDTO> discountsSummaryDTOList;
        private Dictionary<int, Discounts.DiscountsSummaryDTO> discountsSummaryDTODictionary;
        private List<DiscountApplicationHistoryDTO> discountApplicationHistoryDTOList;
        /// <summary>
        /// Has no initializer and no accessor, so it stays null until assigned inside the class.
        /// </summary>
        private HashSet<int> manuallyRemovedDiscountIdList;
        private bool applyProductPrice = false;
        internal FrmProductModifier.TransactionModifier transactionModifier = new FrmProductModifier.TransactionModifier();
        private Product.PurchasedProducts purchasedProduct = new Product.PurchasedProducts();
        /// <summary>
        /// These lookup caches are keyed by int and created empty with each instance, so cached
        /// data is held per transaction and is never shared between instances.
        /// </summary>
        private Dictionary<int, DataRow> productDictionary = new Dictionary<int, DataRow>();
        private Dictionary<int, DataTable> comboManualChildDictionary = new Dictionary<int, DataTable>();
        private Dictionary<int, List<ComboProductDTO>> comboProductSetupDataDictionary = new Dictionary<int, List<ComboProductDTO>>();
        private Dictionary<int, List<ProductsDTO>> attractionCategroyProductDictionary = new Dictionary<int, List<ProductsDTO>>();

        /// <summary>
        /// Keyed by string rather than by an int id, unlike the caches above it.
        /// </summary>
        private Dictionary<string, bool> inventoryProductStatusDictionary = new Dictionary<string, bool>();

        /// <summary>
        /// Each entry carries four ints as a Tuple; the list starts empty.
        /// </summary>
        private List<Tuple<int, int, int, int>> childComboQtyList = new List<Tuple<int, int, int, int>>();

        public int PaymentMode;
        public string PaymentReference;
        List<BookingAttendeeDTO> bookingAttendeeList = new List<BookingAttendeeDTO>();

        /// <summary>
        /// Returns list of attendee detail for attraction bookings associated with transaction
        /// </summary>
        public List<BookingAttendeeDTO> BookingAttendeeList
        {
            get { return bookingAttendeeList; }
            // The setter replaces the list reference, so a caller can assign null and later
            // readers then get null.
            set { bookingAttendeeList = value; }
        }

        private Dictionary<int, ProductsDTO> productDTODictionary = new Dictionary<int, ProductsDTO>();
        private Dictionary<int, ComboProductDTO> comboProductDTODictionary = new Dictionary<int, ComboProductDTO>();
        /// <summary>
        /// Starts as null rather than as an empty list.
        /// </summary>
        private List<MasterScheduleBL> masterScheduleBLList = null;
        /// <summary>
        /// Returns Token Number
        /// </summary>
        public string TokenNumber;

        /// <summary>
        /// Set only by the ReservationDTO constructor in this code, to the same FromDate as
        /// TrxDate.
        /// </summary>
        public DateTime EntitlementReferenceDate;

        /// <summary>
        /// Pairs a transaction line with the validation errors raised for it; a line can appear
        /// with its own error list.
        /// </summary>
        List<KeyValuePair<TransactionLine, List<ValidationError>>>
            rescheduleReservationValidationList = new List<KeyValuePair<TransactionLine, List<ValidationError>>>();

        private List<TrxPOSPrinterOverrideRulesDTO> trxPOSPrinterOverrideRulesDTOList = new List<TrxPOSPrinterOverrideRulesDTO>();
        public List<TrxPOSPrinterOverrideRulesDTO> TrxPOSPrinterOverrideRulesDTOList
        {
            get { return trxPOSPrinterOverrideRulesDTOList; }
            set { trxPOSPrinterOverrideRulesDTOList = value; }
        }

        public string originalSystemReference;
        public string transactionOTP;
        /// <summary>
        /// Returns external System Reference
        /// </summary>
        public string externalSystemReference;
        /// <summary>
        /// Returns customer Identifier
        /// </summary>
        public string customerIdentifier;
        public List<string> customerIdentifiersList;
        public DateTime GameCardReadTime;
        public Card PrimaryCard;
        public Utilities Utilities;
        private TransactionUtils TransactionUtils;
        private FennetixEnv FennetixEnv;
        private List<LookupValuesDTO> peruValidationLookupValuesDTOList = new List<LookupValuesDTO>();
        private string trxGuid;

        public string TrxGuid
        {
            get { return trxGuid; }
            set { trxGuid = value; }
        }

        // Lookup/Defaults
        const string DAYSTILLRESERVATIONRESCHEDULE = "DAYS_TILL_RESERVATION_RESCHEDULE";
        const string TRXTOKENOBJECTCODE = "TRX_HEADER";
        const string FISCAL_OPTION_VALIDATION_LOOKUP = "FISCAL_OPTION_VALIDATION";
        const string FISCAL_CUSTOMER_VALIDATION_LOOKUP = "FISCAL_CUSTOMER_VALIDATION";
        private TransactionOrderDispensingDTO transctionOrderDispensingDTO;

        /// <summary>
        /// Transaction order dispensing DTO
        /// </summary>
        public TransactionOrderDispensingDTO TransctionOrderDispensingDTO
        {
            get { return transctionOrderDispensingDTO; }
            set { transctionOrderDispensingDTO = value; }
        }
        /// <summary>
        /// Starts as null, a third state distinct from true and false.
        /// </summary>
        private bool? queueSetupReqForGames = null;

        private ConcurrentQueue<KeyValuePair<int, string>> statusProgressMsgQueue = null;
        /// <summary>
        /// Write-only; CreateAttractionProduct reports each created line through
        /// SendMessageToStatusMsgQueue. ConcurrentQueue supports enqueuing and dequeuing from
        /// different threads.
        /// </summary>
        public ConcurrentQueue<KeyValuePair<int, string>> SetStatusProgressMsgQueue { set { statusProgressMsgQueue = value; } }
        const string EXTERNALPOSUSER = "External POS";
        const string USLANGUAGECODE = "en-US";

        /// <summary>
        /// Returns the status of the transaction. possible values OPEN or CLOSE
        /// </summary>
        public TrxStatus Status;
        /// <summary>
        /// Keyed by a product-type string; starts empty.
        /// </summary>
        Dictionary<string, bool> dbHasCancelledLineForProductType = new Dictionary<string, bool>();
        ExecutionContext masterSiteExecutionContext = null;
        public List<EligibleTrxLinesPrinterMapper> EligibleTrxLinesPrinterMapperList;
        public List<ValidTrxLinePrinterListMapper> ValidTrxLinePrinterListMapperList;
        Dictionary<int, double> productCardCreditPlusBalanceData = new Dictionary<int, double>();
        List<Tuple<Card, Card>> attractionCardList = new List<Tuple<Card, Card>>();
        private Dictionary<int, Product.Products> productBLDictionary = new Dictionary<int, Product.Products>();
        public clsTransactionInfo TransactionInfo;
        private Dictionary<int, ModifierSetDTO> modifierSetDTODictonary = new Dictionary<int, ModifierSetDTO>();
        /// <summary>
        /// Null until LoadTransactionOrderType runs, which the Utilities constructor calls, so it
        /// is filled for every instance built through that constructor.
        /// </summary>
        public Dictionary<string, int> TransactionOrderTypes = null;
        public CustomerDTO customerDTO;
        public int ReprintCount;
        private HashSet<int> orderTypeIdSet;
        public WaiverSigningMode WaiverSignedMode;
        public List<POSPrinterDTO> POSPrinterDTOList;

        public string ParentModifierName = "";
        public int ParentModifierProductId = -1;
        public decimal ParentModifierProductPrice = 0;
        public int ParentModifierSetId = 0;
        public bool isModifierPriceApplied = false;
        public int PrintCount = 0;

        public bool IsOrderPrinted = false;
        /// <summary>
        /// ApplyBookingDatePromotionPrice
        /// </summary>
        public bool ApplyBookingDatePromotionPrice = false;
        public bool IsGroupMeal = false;
        /// <summary>
        /// Context fields used by the line-creation overloads: each overload writes its own field
        /// and then delegates, because the delegated call carries no parameter for that context.
        /// </summary>
        AttractionBooking gATB;
        CheckInDTO gCheckInDTO;
        CheckInDetailDTO gCheckInDetailDTO;
        /// <summary>
        /// Receives the detail only when its CheckInId is not -1; otherwise the check-in overload
        /// writes gCheckInDetailDTO instead.
        /// </summary>
        CheckInDetailDTO gCheckOutDetailDTO;
        TransactionReservationScheduleDTO gtransactionReservationScheduleDTO;
        /// <summary>
        /// Both locker fields are written by createLockerProduct before it delegates line creation.
        /// </summary>
        private Device.Lockers.LockerAllocationDTO lineLockerAllocation;
        private string lockerMakeType;

        public DateTime? SaveStartTime = null;
        public DateTime? SaveEndTime = null;
        public DateTime? PrintStartTime = null;
        public DateTime? PrintEndTime = null;
        public int OrderTypeGroupId = -1;
        /// <summary>
        /// Offset of calender for extended period
        /// </summary>
        public int offSetDuration = 0;
        /// <summary>
        /// Payment Credit Card Surcharge Amount
        /// </summary>
        public double PaymentCreditCardSurchargeAmount = 0;

        /// <summary>
        /// The constructor taking a ReservationDTO reads only its FromDate and does not store the
        /// DTO in this field.
        /// </summary>
        private ReservationDTO reservationDTO;
        HashSet<int> couponSetIdHashSet = new HashSet<int>();
        /// <summary>
        /// Keyed by string; starts empty with each instance.
        /// </summary>
        public Dictionary<string, ApprovalAction> transactionApprovals = new Dictionary<string, ApprovalAction>();

        /// <summary>
        /// One static logger per type, named from the declaring type's full name.
        /// </summary>
        private static readonly Logger log = new Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName);


        /// <summary>
        /// default constructor
        /// </summary>
        public Transaction()
        {

        }

        /// <summary>
        /// Runs the Utilities constructor first, then stores the given printer list; after both
        /// steps POSPrinterDTOList holds exactly posPrinterDTOList, so a null argument leaves it
        /// null.
        /// </summary>
        public Transaction(List<POSPrinterDTO> posPrinterDTOList, Utilities pUtilities) : this(pUtilities)
        {
            if (POSPrinterDTOList == null)
                POSPrinterDTOList = new List<POSPrinterDTO>();
            POSPrinterDTOList = posPrinterDTOList;
        }

        /// <summary>
        /// The chained Utilities constructor has already run, including the order-type load, before
        /// the null check; a null reservation then throws a ValidationException whose text comes
        /// from the message list for the current execution context.
        /// </summary>
        internal Transaction(Utilities pUtilities, ReservationDTO reservationDTO)
            : this(pUtilities)
        {
            log.LogMethodEntry(reservationDTO);
            if (reservationDTO == null)
            {
                throw new ValidationException(MessageContainerList.GetMessage(Utilities.ExecutionContext, 2131));
            }
            TrxDate = reservationDTO.FromDate;
            EntitlementReferenceDate = reservationDTO.FromDate;
            // Turns on booking-date pricing so that TrxDate and EntitlementReferenceDate, both set
            // from the reservation, can drive the price.
            ApplyBookingDatePromotionPrice = true;
            log.LogMethodExit();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns>bool value based on cardnumber in transaction lines exists</returns>
        public bool ContainsCardLine()
        {
            log.LogMethodEntry();
            bool Result = false;
            foreach (TransactionLine trxLine in TrxLines)
            {
                if (!String.IsNullOrEmpty(trxLine.CardNumber) && trxLine.LineValid == true)
                {
                    Result = true;
                    break;
                }
            }
            log.LogMethodExit(Result);
            return Result;
        }

        /// <summary>
        /// Returns the applied discounts on transaction
        /// </summary>
        public List<Discounts.DiscountsSummaryDTO> DiscountsSummaryDTOList { get { return discountsSummaryDTOList; } set { discountsSummaryDTOList = value; } }
        public List<DiscountApplicationHistoryDTO> DiscountApplicationHistoryDTOList { get { return discountApplicationHistoryDTOList; } set { discountApplicationHistoryDTOList = value; } }
        public Dictionary<int, Discounts.DiscountsSummaryDTO> DiscountsSummaryDTODictionary { get { return discountsSummaryDTODictionary; } set { discountsSummaryDTODictionary = value; } }

        /// <summary>
        /// Main constructor that the other non-default constructors chain to; it needs a non-null
        /// Utilities because it reads FennetixEnv and server time from it.
        /// </summary>
        public Transaction(Utilities pUtilities)
        {
            log.LogMethodEntry(pUtilities);
            Utilities = pUtilities;
            FennetixEnv = Utilities.FennetixEnv;
            // The info object receives this before TrxLines and the later fields are assigned.
            TransactionInfo = new clsTransactionInfo(Utilities, this);
            TransactionPaymentsDTOList = new List<Device.PaymentGateway.TransactionPaymentsDTO>();
            LoginID = Utilities.FennetixEnv.LoginID;
            Username = Utilities.FennetixEnv.Username;
            POSMachine = Utilities.FennetixEnv.POSMachine;
            POSMachineId = Utilities.FennetixEnv.POSMachineId;
            POSTypeId = Utilities.FennetixEnv.POSTypeId;
            Transaction_Amount = 0;
            Discount_Amount = 0;
            Net_Transaction_Amount = 0;
            // Server time is read three times, so TransactionDate, GameCardReadTime and
            // TrxInitiatedTime can differ by the time between the calls.
            TransactionDate = Utilities.getServerTime();
            TrxLines = new List<TransactionLine>();
            GameCardReadTime = Utilities.getServerTime();
            log.Fatal("GSA Transaction.Transaction() GameCardReadTime: " + GameCardReadTime.ToString());
            TrxInitiatedTime = Utilities.getServerTime();
            Status = TrxStatus.OPEN;
            // TransactionOrderTypes is still null here, so this always queries the database; on a
            // non-corporate site with no order types it throws and construction fails.
            TransactionOrderTypes = LoadTransactionOrderType();
            // Created after the order-type load, so it is never built when that load throws.
            TransactionUtils = new TransactionUtils(Utilities);
            EligibleTrxLinesPrinterMapperList = new List<EligibleTrxLinesPrinterMapper>();
            ValidTrxLinePrinterListMapperList = new List<ValidTrxLinePrinterListMapper>();
            log.LogMethodExit();
        }

        /// <summary>
        /// Overloaded constructor with additional parameters
        /// </summary>
        /// <param name="inCard"></param>
        /// <param name="productId"></param>
        /// <param name="atb"></param>
        /// <param name="in_price"></param>
        /// <param name="in_quantity"></param>
        /// <param name="message"></param>
        /// <param name="comboProductId"></param>
        /// <returns></returns>
        public int createTransactionLine(Card inCard, int productId, AttractionBooking atb, double in_price,
                                      decimal in_quantity, ref string message, int comboProductId = -1, SubscriptionHeaderDTO subscriptionHeaderDTO = null)
        {
            log.LogMethodEntry(inCard, productId, atb, in_price, in_quantity, message, comboProductId, subscriptionHeaderDTO);
            gATB = atb;
            int returnValue = createTransactionLine(inCard, productId, in_price,
                                        in_quantity, ref message, null, true, null, comboProductId, null, subscriptionHeaderDTO);
            log.LogMethodExit(returnValue);
            return returnValue;
        }
        /// <summary>
        /// Stores the schedule in gtransactionReservationScheduleDTO, then delegates with
        /// outTrxLine as the line to fill and child-line creation on.
        /// </summary>
        public int createTransactionLine(Card inCard, int productId, TransactionReservationScheduleDTO transactionReservationScheduleDTO, TransactionLine outTrxLine,
                                      double in_price, decimal in_quantity, ref string message)
        {
            log.LogMethodEntry(inCard, productId, transactionReservationScheduleDTO, outTrxLine, in_price, in_quantity, message);
            gtransactionReservationScheduleDTO = transactionReservationScheduleDTO;
            int returnValue = createTransactionLine(inCard, productId, in_price, in_quantity, ref message, outTrxLine, true);
            log.LogMethodExit(returnValue);
            return returnValue;
        }

        /// <summary>
        /// Routes the detail by its CheckInId: for example, CheckInId 42 goes to
        /// gCheckOutDetailDTO, while -1 or a null detail goes to gCheckInDetailDTO.
        /// </summary>
        public int createTransactionLine(Card inCard, int productId, CheckInDTO checkInDTO, CheckInDetailDTO checkInDetailDTO, double in_price, decimal in_quantity, ref string message, SubscriptionHeaderDTO subscriptionHeaderDTO)
        {
            log.LogMethodEntry(inCard, productId, checkInDTO, checkInDetailDTO, in_price, in_quantity, message);
            gCheckInDTO = checkInDTO;
            if (checkInDetailDTO != null
                && checkInDetailDTO.CheckInId != -1)
                gCheckOutDetailDTO = checkInDetailDTO;
            else
                gCheckInDetailDTO = checkInDetailDTO;
            int returnValue = createTransactionLine(inCard, productId, in_price, in_quantity, ref message, subscriptionHeaderDTO);
            log.LogMethodExit(returnValue);
            return returnValue;
        }
        /// <summary>
        /// Returns false when the product would conflict with queue-setup games and true otherwise,
        /// including when IsQueueSetupRequiredForGames reports that no queue setup is needed.
        /// </summary>
        private bool checkForQueueProducts(Card inCard, int productId, SqlTransaction sqlTrx = null)
        {
            log.LogMethodEntry(inCard, productId);
            if (IsQueueSetupRequiredForGames(sqlTrx))
            {
                // The list is seeded with -1 so the IN clause stays valid when no line qualifies;
                // for example, valid lines for products 5 and 9 give "(-1, 5, 9)".
                string queueProductIds = "(-1";
                for (int i = 0; i < TrxLines.Count; i++)
                {
                    // Counts only valid lines with a positive product id; with a card, only lines
                    // whose CardNumber equals that card's number are included.
                    if (TrxLines[i].LineValid && TrxLines[i].ProductID > 0
                        && (inCard == null || inCard.CardNumber.Equals(TrxLines[i].CardNumber)))
                        queueProductIds += ", " + TrxLines[i].ProductID.ToString();
                }
                queueProductIds += ")";
                // Finds a row only when the new product has a queue-setup game and either the card
                // holds unexpired games with a positive balance on a queue-setup game or a listed
                // product has one; @card_id is -1 when no card is given.
                object var = Utilities.executeScalar(@"select top 1 1 
                                      from (select 1 a) v
                                    where (exists (select 1 
                                                     from cardGames cg
                                                    where cg.card_id = @card_id
                                                      and cg.BalanceGames > 0
                                                      and (cg.ExpiryDate is null or cg.ExpiryDate > getdate())
                                                      and dbo.GetGameProfileValue(cg.game_id, 'QUEUE_SETUP_REQUIRED') = '1')
                                        or exists (select 1 
                                                   from productGames pg
                                                  where pg.product_id in " + queueProductIds + "and dbo.GetGameProfileValue(pg.game_id, 'QUEUE_SETUP_REQUIRED') = '1'))" + @"
                                      and exists (select 1 
                                                   from productGames pg
                                                  where pg.product_id = @product_id
                                                    and dbo.GetGameProfileValue(pg.game_id, 'QUEUE_SETUP_REQUIRED') = '1')", sqlTrx, new System.Data.SqlClient.SqlParameter("@card_id", inCard == null ? -1 : inCard.card_id),
                                                      new System.Data.SqlClient.SqlParameter("@product_id", productId));
                // A returned row means a conflict, so the method reports false.
                if (var != null)
                {
                    log.LogMethodExit(false);
                    return false;
                }
            }
            log.LogMethodExit(true);
            return true;
        }
        /// <summary>
        /// Creates a locker product transaction line
        /// </summary>
        /// <param name="inCard">card that has to be associated with transaction</param>
        /// <param name="productId">product of transaction</param>
        /// <param name="price">price of the transaction</param>
        /// <param name="quantity">quantity of transaction</param>
        /// <param name="lockerAllocationDTO">lockerAllocationDTO</param>
        /// <param name="lockerMake">lockerMake</param>
        /// <param name="parentLine">the parent transactionline</param>
        /// <param name="message">out param of execution</param>
        /// <param name="subscriptionHeaderDTO">subscriptionHeaderDTO</param>
        /// <returns>returns 0 if successful</returns>
        public int createLockerProduct(Card inCard, int productId, double price, int quantity, Device.Lockers.LockerAllocationDTO lockerAllocationDTO, string lockerMake, TransactionLine parentLine, ref string message, SubscriptionHeaderDTO subscriptionHeaderDTO)
        {
            log.LogMethodEntry(inCard, productId, price, quantity, lockerAllocationDTO, lockerMake, parentLine, message, subscriptionHeaderDTO);
            lineLockerAllocation = lockerAllocationDTO;
            lockerMakeType = lockerMake;
            log.LogVariableState("message ", message);
            int returnValue = -1;
            if (parentLine != null)
                returnValue = createTransactionLine(inCard, productId, price, quantity, parentLine, ref message, null, false, -1, subscriptionHeaderDTO);
            else
                returnValue = createTransactionLine(inCard, productId, price, quantity, ref message, subscriptionHeaderDTO);
            log.LogMethodExit(returnValue);
            return returnValue;
        }

        /// <summary>
        /// Creates a attraction product transaction line
        /// </summary>
        /// <param name="product_id">product of transaction</param>
        /// <param name="price">price of the transaction</param>
        /// <param name="quantity">quantity of transaction</param>
        /// <param name="parentLineId">the parentLineId</param>
        /// <param name="atb">atb</param>
        /// <param name="cardList">cardList that has to be associated with transaction</param>
        /// <param name="message">out param of execution</param>
        /// <param name="comboProductId">comboProductId</param>
        /// <returns>returns 0 if successful</returns>
        public int CreateAttractionProduct(int product_id, double price, int quantity, int parentLineId, AttractionBooking atb, List<Card> cardList, ref string message, int comboProductId = -1)
        {
            log.LogMethodEntry(product_id, price, quantity, parentLineId, atb, cardList, message, comboProductId);
            // With a card list, it must hold at least one card per unit; a null list is allowed
            // and gives every line a null card.
            if (cardList != null && cardList.Count < quantity)
            {
                message = "Please provide required number of Cards";
                return -1;
            }
            int retValue = 0;
            int linesCreated = 0;
            int totalLinecount = quantity;
            int currentLineCount = 1;
            string appResource = MessageContainerList.GetMessage(Utilities.ExecutionContext, "of");
            // A quantity of zero or less skips the loop and returns 0 without creating lines.
            while (linesCreated < quantity)
            {
                Card card = null;
                if (cardList != null)
                {
                    // The card at position linesCreated goes to the line created in that pass, so
                    // card order follows line order.
                    card = cardList[linesCreated];
                }
                if (atb == null)
                {
                    // A null booking selects the booking overload, which sets gATB to null before
                    // the line is built.
                    retValue = createTransactionLine(card, product_id, null, price, 1, ref message, comboProductId);
                    // Returns on the first failure; lines created in earlier passes stay in
                    // TrxLines.
                    if (retValue != 0)
                        return retValue;
                }
                else
                {
                    AttractionBookingDTO attractionBookingDTO = new AttractionBookingDTO();
                    AttractionBooking bookingAttraction = new AttractionBooking(Utilities.ExecutionContext, attractionBookingDTO);
                    // Each line gets its own clone of the booking, sized by CloneObject, and the
                    // clone's BookedUnits becomes the line quantity.
                    bookingAttraction.CloneObject(atb, 1);
                    bookingAttraction.AttractionBookingDTO.AttractionProductId = atb.AttractionBookingDTO.AttractionProductId;

                    retValue = createTransactionLine(card, product_id, bookingAttraction, price, bookingAttraction.AttractionBookingDTO.BookedUnits, ref message, comboProductId);
                    if (retValue == 0)
                    {
                        //Computes Booked Units based on Play Start time and Ride Duration
                        atb.ReduceBookedUnits(1);
                        bookingAttraction.Save();
                        //If this is a child attraction
                        if (parentLineId != -1)
                        {
                            // Treats the new line as the last entry of TrxLines; parentLineId is
                            // used as an index into TrxLines, not as a line id.
                            TrxLines[TrxLines.Count - 1].ParentLine = TrxLines[parentLineId];
                        }
                    }
                    else
                        return retValue;
                }
                // For example, with quantity 3 the passes report "1 of 3", "2 of 3" and "3 of 3",
                // using the localized words, plus the play name and schedule date when there is a
                // booking.
                string msg = atb != null ? currentLineCount + " " + appResource + " " + totalLinecount + " " +
                                           MessageContainerList.GetMessage(Utilities.ExecutionContext, "for") + " " +
                                           atb.AttractionBookingDTO.AttractionPlayName + ":" +
                                           atb.AttractionBookingDTO.ScheduleFromDate.ToString("d-MMM-yyyy h:mm tt") :
                                            currentLineCount + " " + appResource + " " + totalLinecount;
                SendMessageToStatusMsgQueue(msg, totalLinecount, currentLineCount);
                currentLineCount++;
                linesCreated++;
            }
            return 0;
        }

        /// <summary>
        /// Creates a transaction line
        /// </summary>
        /// <param name="inCard">Card that has to be associated with transaction-optional parameter</param>
        /// <param name="productId">product of transaction</param>
        /// <param name="in_quantity">quantity of transaction</param>
        /// <param name="message">out param of execution</param>
        /// <returns>returns 0 if successful</returns>
        public int createTransactionLine(Card inCard, int productId, decimal in_quantity, ref string message)
        {
            log.LogMethodEntry(inCard, productId, in_quantity, message);
            log.LogVariableState("message", message);
            int returnValue = createTransactionLine(inCard, productId, -1.00, in_quantity, ref message, null, true, null, -1, null, null);
            log.LogMethodExit(returnValue);
            return returnValue;
        }

        /// <summary>
        /// Creates a transaction line
        /// </summary>
        /// <param name="inCard">Card that has to be associated with transaction-optional parameter</param>
        /// <param name="productId">product of transaction</param>
        /// <param name="in_price">price of the transaction</param>
        /// <param name="in_quantity">quantity of transaction</param>
        /// <param name="message">out param of execution</param>
        /// <returns>returns 0 if successful</returns>
        public int createTransactionLine(Card inCard, int productId, double in_price, decimal in_quantity, ref string message)
        {
            log.LogMethodEntry(inCard, productId, in_price, in_quantity, message);
            log.LogVariableState("message", message);
            int returnValue = createTransactionLine(inCard, productId, in_price, in_quantity, ref message, null, true, null, -1, null, null);
            log.LogMethodExit(returnValue);
            return returnValue;
        }

        /// <summary>
        /// Creates a transaction line
        /// </summary>
        /// <param name="inCard">Card that has to be associated with transaction-optional parameter</param>
        /// <param name="productId">product of transaction</param>
        /// <param name="in_price">price of the transaction</param>
        /// <param name="in_quantity">quantity of transaction</param>
        /// <param name="ParentLine"></param>
        /// <param name="message">out param of execution</param>
        /// <param name="outTrxLine"></param>
        /// <param name="CreateChildLines"></param>
        /// <param name="comboProductId"></param>
        /// <param name="subscriptionHeaderDTO"></param>
        /// <returns>returns 0 if successful</returns>
        public int createTransactionLine(Card inCard, int productId, double in_price, decimal in_quantity
                                       , TransactionLine ParentLine, ref string message
                                       , TransactionLine outTrxLine = null, bool CreateChildLines = true, int comboProductId = -1, SubscriptionHeaderDTO subscriptionHeaderDTO = null)
        {
            log.LogMethodEntry(inCard, productId, in_price, in_quantity, ParentLine, message, outTrxLine, CreateChildLines, comboProductId, subscriptionHeaderDTO);
            TransactionLine outTrxLine1 = null;
            if (outTrxLine == null)
                outTrxLine = outTrxLine1 = new TransactionLine();
            else
                outTrxLine1 = outTrxLine;
            int retValue = createTransactionLine(inCard, productId, in_price, in_quantity
                                            , ref message, outTrxLine1, CreateChildLines, null, comboProductId, null, subscriptionHeaderDTO);
            if (retValue == 0)
            {
                outTrxLine1.ParentLine = ParentLine;
            }
            log.LogMethodExit(retValue);
            return retValue;
        }
        /// <summary>
        /// Cache of active order-type groups, null until GetOrderTypeGroup first needs it and then
        /// reused for the life of this instance.
        /// </summary>
        List<OrderTypeGroupBL> orderTypeGroupBLList;

        //This function is responsible to populate orderTypeGroupBL
        private void PopulateOrderTypeGroupBLList()
        {
            log.LogMethodEntry();
            OrderTypeGroupListBL orderTypeGroupListBL = new OrderTypeGroupListBL(Utilities.ExecutionContext);
            List<KeyValuePair<OrderTypeGroupDTO.SearchByParameters, string>> searchParam = new List<KeyValuePair<OrderTypeGroupDTO.SearchByParameters, string>>();
            searchParam.Add(new KeyValuePair<OrderTypeGroupDTO.SearchByParameters, string>(OrderTypeGroupDTO.SearchByParameters.SITE_ID,
                (Utilities.FennetixEnv.IsCorporate ? Utilities.FennetixEnv.SiteId : -1).ToString()));
            searchParam.Add(new KeyValuePair<OrderTypeGroupDTO.SearchByParameters, string>(OrderTypeGroupDTO.SearchByParameters.IS_ACTIVE,
                1.ToString()));
            List<OrderTypeGroupDTO> orderTypeGroupDTOList = orderTypeGroupListBL.GetOrderTypeGroupDTOList(searchParam);
            orderTypeGroupBLList = new List<OrderTypeGroupBL>();
            if (orderTypeGroupDTOList != null)
            {
                foreach (var orderTypeGroupDTO in orderTypeGroupDTOList)
                {
                    orderTypeGroupBLList.Add(new OrderTypeGroupBL(Utilities.ExecutionContext, orderTypeGroupDTO));
                }
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Among groups whose Match accepts the set, the strictly higher Precedence wins, so ties
        /// keep the earlier group: precedences 2, 5, 5 return the first group with 5. Returns null
        /// when none match.
        /// </summary>
        private OrderTypeGroupDTO GetOrderTypeGroup(HashSet<int> orderTypeIdSet)
        {
            log.LogMethodEntry(orderTypeIdSet);
            OrderTypeGroupDTO matchedOrderTypeGroupDTO = null;
            if (orderTypeGroupBLList == null)
            {
                PopulateOrderTypeGroupBLList();
            }
            foreach (OrderTypeGroupBL orderTypeGroupBL in orderTypeGroupBLList)
            {
                if (orderTypeGroupBL.Match(orderTypeIdSet))
                {
                    if (matchedOrderTypeGroupDTO == null || matchedOrderTypeGroupDTO.Precedence < orderTypeGroupBL.OrderTypeGroupDTO.Precedence)
                    {
                        matchedOrderTypeGroupDTO = orderTypeGroupBL.OrderTypeGroupDTO;
                    }
                }
            }
            log.LogMethodExit(matchedOrderTypeGroupDTO);
            return matchedOrderTypeGroupDTO;
        }

        /// <summary>
        /// LoadTransactionOrderType loads the data in the TransactionOrderTypes dictionary from 
        /// the database incase the dictionary is null
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, int> LoadTransactionOrderType()
        {
            log.LogMethodEntry();
            if (TransactionOrderTypes == null)
            {
                Dictionary<string, int> transactionOrderTypeDict = new Dictionary<string, int>();
                TransactionOrderTypeList transactionOrderTypeList = new TransactionOrderTypeList(Utilities.ExecutionContext);
                List<KeyValuePair<TransactionOrderTypeDTO.SearchByParameters, string>> searchParameters = new List<KeyValuePair<TransactionOrderTypeDTO.SearchByParameters, string>>();
                searchParameters.Add(new KeyValuePair<TransactionOrderTypeDTO.SearchByParameters, string>(TransactionOrderTypeDTO.SearchByParameters.SITE_ID, Utilities.ExecutionContext.GetSiteId().ToString()));
                var trxOrderTypeDTOsList = transactionOrderTypeList.GetAllTransactionOrderTypes(searchParameters);
                if (trxOrderTypeDTOsList != null
                    && trxOrderTypeDTOsList.Count > 0)
                {
                    foreach (TransactionOrderTypeDTO tranorderTypeDTO in trxOrderTypeDTOsList)
                    {
                        // Duplicate names keep the id of the first DTO returned.
                        if (!transactionOrderTypeDict.ContainsKey(tranorderTypeDTO.Name))
                            transactionOrderTypeDict.Add(tranorderTypeDTO.Name, tranorderTypeDTO.Id);
                    }
                }
                else if (Utilities.ExecutionContext.GetIsCorporate())
                {
                    log.Error("Transaction order types not found for site " + Utilities.ExecutionContext.GetSiteId() + ":corpflag:" + Utilities.ExecutionContext.GetIsCorporate());
                }
                else
                {
                    log.LogMethodEntry("Transaction order types not found");
                    // On a non-corporate context an empty or null result throws and leaves
                    // TransactionOrderTypes null.
                    throw new Exception("Transaction order types not found");
                }
                TransactionOrderTypes = transactionOrderTypeDict;
            }
            log.LogMethodExit(TransactionOrderTypes);
            return TransactionOrderTypes;
        }
    }
}
