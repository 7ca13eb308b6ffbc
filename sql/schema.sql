-- The library's database schema, in T-SQL as SQL Server holds it: every table and column that the library's SQL reads or writes.
-- The SQL Server stand-in (stubs/SqlServer) creates it in a new database.

-- Transaction headers; used by src/AttractionBookingSummaryViewDataHandler.cs, FacilityMapReservationScheduleViewDataHandler.cs, ReservationCalendarMonthViewDataHandler.cs, ReservationSummaryViewDataHandler.cs, TransactionDataHandler.cs, Transaction.Reservations.cs, stubs/Meldavel.Core.Utilities.cs, stubs/Meldavel.Fennetix.POS.cs
-- Transaction headers (TrxId from @@identity, guid read back after insert); used by src/Transaction.SaveTransaction.cs, Transaction.CancelLines.cs, Transaction.CreateTransactionLine.cs, Transaction.TagsAndMemberships.cs, Transaction.CompleteTransaction.cs, Transaction.PrintStatusRentalsAndRoundOff.cs, Transaction.ReversePaymentsAndTips.cs, Transaction.RescheduleValidation.cs, Transaction.PrinterOverrideRules.cs, Transaction.MasterSiteAndSurcharge.cs, TransactionInfo.CustomersAndWaivers.cs, Transaction.AmountsCancellationAndReprint.cs, TransactionInfo.cs, TransactionInfo.CreateTransactionInfo.cs, TransactionUtils.CreateTransactionFromDB.cs, TransactionUtils.EventCodesAndReopen.cs, TransactionInfo.GSTQRCode.cs
CREATE TABLE trx_header (
    TrxId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Trx_No nvarchar(50) NULL,
    TrxDate datetime NULL,
    TrxAmount decimal(18,4) NULL,
    TrxDiscountPercentage decimal(18,4) NULL,
    TaxAmount decimal(18,4) NULL,
    TrxNetAmount decimal(18,4) NULL,
    pos_machine nvarchar(50) NULL,
    POSMachineId int NULL,
    POSTypeId int NULL,
    CustomerId int NULL,
    CustomerIdentifier nvarchar(max) NULL,
    PrimaryCardId int NULL,
    OrderId int NULL,
    OriginalTrxID int NULL,
    Original_System_Reference nvarchar(100) NULL,
    External_System_Reference nvarchar(200) NULL,
    TransactionOTP nvarchar(100) NULL,
    Status nvarchar(20) NULL,
    Remarks nvarchar(2000) NULL,
    site_id int NULL,
    Guid uniqueidentifier NULL DEFAULT newid(),
    user_id int NULL,
    CashAmount decimal(18,4) NULL,
    CreditCardAmount decimal(18,4) NULL,
    GameCardAmount decimal(18,4) NULL,
    OtherPaymentModeAmount decimal(18,4) NULL,
    PaymentReference nvarchar(200) NULL,
    TrxProfileId int NULL,
    LastUpdateTime datetime NULL,
    LastUpdatedBy nvarchar(50) NULL,
    CreatedBy int NULL,
    OrderTypeGroupId int NULL,
    CreationDate datetime NULL,
    GuestContactEmail varbinary(max) NULL,
    GuestContactEmailHash varbinary(max) NULL,
    GuestContactNumber varbinary(max) NULL,
    GuestContactNumberHash varbinary(max) NULL,
    SaveStartTime datetime NULL,
    SaveEndTime datetime NULL,
    PrintStartTime datetime NULL,
    PrintEndTime datetime NULL,
    TrxInitiatedTime datetime NULL,
    TokenNumber nvarchar(50) NULL,
    payment_mode int NULL,
    TransactionClosedBy nvarchar(50) NULL,
    PrintCount int NULL,
    ReprintCount int NULL DEFAULT 0
);
GO

-- Transaction lines (key TrxId + LineId, LineId given by the code); used by src/AttractionBookingSummaryViewDataHandler.cs, FacilityMapAttractionScheduleViewDataHandler.cs, ReservationCalendarMonthViewDataHandler.cs, ReservationSummaryViewDataHandler.cs, TransactionLineDataHandler.cs, TransactionReservationScheduleDatahandler.cs, stubs/Meldavel.Fennetix.Product.cs
-- Transaction lines (key TrxId + LineId, LineId given by the code and read back with a direct (int) cast; card_id read with (Int32)); used by src/Transaction.SaveTransaction.cs, Transaction.CreateTransactionLine.cs, Transaction.CancelLines.cs, Transaction.SaveOrder.cs, Transaction.TransferCard.cs, Transaction.CompleteTransaction.cs, Transaction.PrintStatusRentalsAndRoundOff.cs, Transaction.ReversePaymentsAndTips.cs, Transaction.RescheduleValidation.cs, Transaction.RescheduleAndSubscriptions.cs, Transaction.ServiceChargesAndGratuity.cs, Transaction.MasterSiteAndSurcharge.cs, TransactionInfo.ProductSummary.cs, TransactionInfo.CustomersAndWaivers.cs, Transaction.AmountsCancellationAndReprint.cs, TransactionInfo.cs, TransactionUtils.CreateTransactionFromDB.cs, TransactionUtils.ReverseCardsAndPostTransaction.cs, TransactionInfo.GSTQRCode.cs
CREATE TABLE trx_lines (
    TrxId int NULL,
    LineId int NULL,
    product_id int NULL,
    price decimal(18,4) NULL,
    quantity decimal(18,4) NULL,
    amount decimal(18,4) NULL,
    card_id int NULL,
    card_number nvarchar(50) NULL,
    credits decimal(18,4) NULL,
    courtesy decimal(18,4) NULL,
    bonus decimal(18,4) NULL,
    time decimal(18,4) NULL,
    tickets decimal(18,4) NULL,
    loyalty_points decimal(18,4) NULL,
    tax_id int NULL,
    tax_percentage decimal(18,4) NULL,
    Remarks nvarchar(2000) NULL,
    Promotion_id int NULL,
    ParentLineId int NULL,
    OriginalLineID int NULL,
    ReceiptPrinted bit NULL,
    UserPrice bit NULL,
    KOTPrintCount int NULL,
    KDSSent bit NULL,
    IsWaiverSignRequired char(1) NULL,
    MembershipId int NULL,
    CancelledTime datetime NULL,
    LastUpdateDate datetime NULL DEFAULT getdate(),
    site_id int NULL,
    Guid uniqueidentifier NULL DEFAULT newid(),
    CreditPlusConsumptionId int NULL,
    ProductDescription nvarchar(200) NULL,
    GameplayId int NULL,
    AllocatedProductPrice decimal(18,4) NULL,
    AllocatedProductAmount decimal(18,4) NULL,
    TrxProfileId int NULL,
    createdBy nvarchar(50) NULL,
    creationDate datetime NULL,
    LastUpdatedBy nvarchar(50) NULL,
    OrderTypeId int NULL,
    ModifierSetId int NULL,
    comboProductId int NULL,
    ApprovedBy nvarchar(50) NULL,
    CancelledBy nvarchar(50) NULL,
    cancelCode nvarchar(50) NULL,
    MembershipRewardsId int NULL
);
GO

-- Game cards; used by src/AttractionBookingSummaryViewDataHandler.cs, ReservationSummaryViewDataHandler.cs, TransactionDataHandler.cs, TransactionLineDataHandler.cs
-- Game cards, written by the accounts stand-in; also used by src/Transaction.SaveTransaction.cs, Transaction.CancelLines.cs, Transaction.TransferCard.cs, Transaction.CardGamesAndCreditPlus.cs, Transaction.RescheduleValidation.cs, Transaction.RescheduleAndSubscriptions.cs, TransactionInfo.cs, TransactionUtils.CreateTransactionFromDB.cs, TransactionUtils.ReverseCardsAndPostTransaction.cs
CREATE TABLE cards (
    card_id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    card_number nvarchar(50) NULL,
    customer_id int NULL,
    guid uniqueidentifier NULL DEFAULT newid(),
    ExpiryDate datetime NULL,
    last_update_time datetime NULL,
    LastUpdatedBy nvarchar(50) NULL,
    refund_flag char(1) NULL,
    credits decimal(18,4) NULL,
    courtesy decimal(18,4) NULL,
    bonus decimal(18,4) NULL,
    time decimal(18,4) NULL,
    ticket_count int NULL,
    vip_customer char(1) NULL,
    face_value decimal(18,4) NULL,
    issue_date datetime NULL,
    valid_flag char(1) NULL DEFAULT 'Y',
    PrimaryCard char(1) NULL
);
GO

-- Game entitlements held on cards; used by src/TransactionDataHandler.cs
-- Game entitlements on cards (card_game_id from @@identity, Guid read back for override dates; day flags 'Y'/'N'); used by src/Transaction.cs, Transaction.CardGamesAndCreditPlus.cs, Transaction.RescheduleValidation.cs, TransactionUtils.ReverseCardsAndPostTransaction.cs
CREATE TABLE cardGames (
    card_id int NULL,
    game_id int NULL,
    BalanceGames int NULL,
    ExpiryDate datetime NULL,
    card_game_id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    game_profile_id int NULL,
    quantity int NULL,
    FromDate datetime NULL,
    Frequency char(1) NULL,
    TrxId int NULL,
    TrxLineId int NULL,
    EntitlementType nvarchar(50) NULL,
    OptionalAttribute nvarchar(50) NULL,
    last_update_date datetime NULL,
    CustomDataSetId int NULL,
    TicketAllowed bit NULL,
    site_id int NULL,
    Monday char(1) NULL,
    Tuesday char(1) NULL,
    Wednesday char(1) NULL,
    Thursday char(1) NULL,
    Friday char(1) NULL,
    Saturday char(1) NULL,
    Sunday char(1) NULL,
    ExpireWithMembership char(1) NULL,
    MembershipId int NULL,
    MembershipRewardsId int NULL,
    CreatedBy nvarchar(50) NULL,
    CreationDate datetime NULL,
    LastUpdatedBy nvarchar(50) NULL,
    IsActive bit NULL,
    ValidityStatus char(1) NULL,
    SubscriptionBillingScheduleId int NULL,
    Guid uniqueidentifier NULL DEFAULT newid()
);
GO

-- Games and the game profile each belongs to; read only by the body of dbo.GetGameProfileValue (called in src/TransactionDataHandler.cs)
CREATE TABLE games (
    game_id int NOT NULL PRIMARY KEY,
    game_profile_id int NULL
);
GO

-- Game profile attribute names; read only by the body of dbo.GetGameProfileValue (called in src/TransactionDataHandler.cs)
-- Game profile attribute names; used by src/Transaction.PrinterOverrideRules.cs
CREATE TABLE GameProfileAttributes (
    AttributeId int NOT NULL PRIMARY KEY,
    Attribute nvarchar(100) NULL,
    site_id int NULL
);
GO

-- Game profile attribute values, per game profile or per game; read only by the body of dbo.GetGameProfileValue (called in src/TransactionDataHandler.cs)
-- Game profile attribute values; used by src/Transaction.PrinterOverrideRules.cs
CREATE TABLE GameProfileAttributeValues (
    AttributeId int NULL,
    AttributeValue nvarchar(200) NULL,
    game_profile_id int NULL,
    game_id int NULL
);
GO

-- Products; used by src/AttractionBookingSummaryViewDataHandler.cs, ReservationCalendarMonthViewDataHandler.cs, ReservationSummaryViewDataHandler.cs, TransactionLineDataHandler.cs, TransactionReservationScheduleDatahandler.cs
-- Products (catalogue row of getProductDetails, Y/N flags as text); used by src/Transaction.CreateTransactionLine.cs, Transaction.PromotionsAndVouchers.cs, Transaction.LicensesAndDiscounts.cs, Transaction.ComboProducts.cs, Transaction.CancelLines.cs, Transaction.RescheduleValidation.cs, Transaction.ServiceChargesAndGratuity.cs, TransactionInfo.ProductSummary.cs, TransactionInfo.CustomersAndWaivers.cs, TransactionInfo.cs, TransactionUtils.CreateTransactionFromDB.cs, TransactionUtils.ReverseCardsAndPostTransaction.cs
CREATE TABLE products (
    product_id int NOT NULL PRIMARY KEY,
    product_name nvarchar(100) NULL,
    product_type_id int NULL,
    ButtonColor nvarchar(50) NULL,
    price decimal(18,4) NULL,
    tax_id int NULL,
    face_value decimal(18,4) NULL,
    credits decimal(18,4) NULL,
    courtesy decimal(18,4) NULL,
    bonus decimal(18,4) NULL,
    time decimal(18,4) NULL,
    tickets int NULL,
    ticket_allowed char(1) NULL,
    vip_card char(1) NULL,
    CardSale char(1) NULL,
    ManagerApprovalRequired char(1) NULL,
    OrderTypeId int NULL,
    WaiverRequired char(1) NULL,
    WaiverSetId int NULL,
    MaxQtyPerDay int NULL,
    MaxSellableQty int NULL,
    MaximumQuantity int NULL,
    MinimumUserPrice decimal(18,4) NULL,
    TaxInclusivePrice char(1) NULL,
    HsnSacCode nvarchar(50) NULL,
    AllowPriceOverride char(1) NULL,
    CategoryId int NULL,
    MembershipID int NULL,
    InventoryProductCode nvarchar(50) NULL,
    AutoGenerateCardNumber char(1) NULL,
    CardExpiryDate datetime NULL,
    CardValidFor int NULL,
    LockerExpiryDate datetime NULL,
    IssueNotificationDevice bit NULL,
    NotificationTagProfileId int NULL,
    LinkChildCard bit NULL,
    LicenseType nvarchar(50) NULL,
    ZoneId int NULL,
    CustomDataSetId int NULL,
    isGroupMeal char(1) NULL,
    ExternalSystemReference nvarchar(100) NULL,
    active_flag char(1) NULL DEFAULT 'Y'
);
GO

-- Product types (code such as BOOKINGS); used by src/ReservationCalendarMonthViewDataHandler.cs, ReservationSummaryViewDataHandler.cs, TransactionLineDataHandler.cs
-- Product types (code such as MANUAL, ATTRACTION, CHECK-IN); used by src/Transaction.CreateTransactionLine.cs, Transaction.ComboProducts.cs, Transaction.ServiceChargesAndGratuity.cs, TransactionInfo.ProductSummary.cs, TransactionInfo.CustomersAndWaivers.cs, TransactionUtils.CreateTransactionFromDB.cs, TransactionUtils.ReverseCardsAndPostTransaction.cs
CREATE TABLE product_type (
    product_type_id int NOT NULL PRIMARY KEY,
    product_type nvarchar(50) NULL,
    description nvarchar(100) NULL,
    CardSale char(1) NULL
);
GO

-- Taxes; used by src/TransactionLineDataHandler.cs
-- Taxes and their rates; used by src/Transaction.PromotionsAndVouchers.cs, TransactionInfo.ProductSummary.cs, Transaction.AmountsCancellationAndReprint.cs, TransactionUtils.CreateTransactionFromDB.cs, TransactionUtils.ReverseCardsAndPostTransaction.cs
CREATE TABLE tax (
    tax_id int NOT NULL PRIMARY KEY,
    tax_name nvarchar(100) NULL,
    tax_percentage decimal(18,4) NULL
);
GO

-- Customers; used by src/AttractionBookingSummaryViewDataHandler.cs, ReservationSummaryViewDataHandler.cs
-- Customers; used by src/Transaction.CardGamesAndCreditPlus.cs, TransactionInfo.CustomersAndWaivers.cs, TransactionInfo.cs; written by the customer stand-in (guid, membership, fiscal name)
CREATE TABLE customers (
    customer_id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    customer_name nvarchar(200) NULL,
    ProfileId int NULL,
    CustomDataSetId int NULL,
    Guid uniqueidentifier NULL DEFAULT newid(),
    MembershipId int NULL,
    FiscalName nvarchar(200) NULL,
    LastUpdateDate datetime NULL
);
GO

-- Personal profiles of customers (names); used by src/ReservationSummaryViewDataHandler.cs
-- Personal profiles of customers (birth date, anniversary, unique id and tax code encrypted with ENCRYPTBYPASSPHRASE; read through Profile.*); used by src/Transaction.CardGamesAndCreditPlus.cs, TransactionInfo.CustomersAndWaivers.cs, TransactionInfo.cs; written by the customer stand-in (gender)
CREATE TABLE Profile (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FirstName nvarchar(100) NULL,
    MiddleName nvarchar(100) NULL,
    LastName nvarchar(100) NULL,
    DateOfBirth varbinary(max) NULL,
    Anniversary varbinary(max) NULL,
    UniqueId varbinary(max) NULL,
    TaxCode varbinary(max) NULL,
    PhotoURL nvarchar(500) NULL,
    Gender nvarchar(10) NULL
);
GO

-- Addresses of profiles, first line encrypted with ENCRYPTBYPASSPHRASE; used by src/ReservationSummaryViewDataHandler.cs
-- Addresses of profiles, lines encrypted with ENCRYPTBYPASSPHRASE (read through Address.*); used by src/TransactionInfo.CustomersAndWaivers.cs; written by the customer stand-in (postal code)
CREATE TABLE Address (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ProfileId int NULL,
    Line1 varbinary(max) NULL,
    city nvarchar(100) NULL,
    stateId int NULL,
    CountryId int NULL,
    IsActive bit NULL DEFAULT 1,
    Line2 varbinary(max) NULL,
    Line3 varbinary(max) NULL,
    PostalCode nvarchar(20) NULL,
    LastUpdateDate datetime NULL
);
GO

-- States of addresses; used by src/ReservationSummaryViewDataHandler.cs
-- States of addresses; used by src/TransactionInfo.CustomersAndWaivers.cs
CREATE TABLE state (
    stateId int NOT NULL PRIMARY KEY,
    Description nvarchar(100) NULL
);
GO

-- Countries of addresses; used by src/ReservationSummaryViewDataHandler.cs
-- Countries of addresses; used by src/TransactionInfo.CustomersAndWaivers.cs
CREATE TABLE country (
    CountryId int NOT NULL PRIMARY KEY,
    CountryName nvarchar(100) NULL
);
GO

-- Contacts (phone, email) of profiles, value encrypted with ENCRYPTBYPASSPHRASE; used by src/ReservationSummaryViewDataHandler.cs
-- Contacts (phones) of profiles, value encrypted with ENCRYPTBYPASSPHRASE (read through Contact.*); used by src/TransactionInfo.CustomersAndWaivers.cs; written by the customer stand-in
CREATE TABLE contact (
    ProfileId int NULL,
    ContactTypeId int NULL,
    Attribute1 varbinary(max) NULL,
    IsActive bit NULL DEFAULT 1,
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    LastUpdateDate datetime NULL
);
GO

-- Contact types (PHONE, EMAIL); used by src/ReservationSummaryViewDataHandler.cs
-- Contact types (PHONE); used by src/TransactionInfo.CustomersAndWaivers.cs
CREATE TABLE ContactType (
    Id int NOT NULL PRIMARY KEY,
    Name nvarchar(50) NULL
);
GO

-- Waivers signed by customers; used by src/ReservationSummaryViewDataHandler.cs
-- Waivers signed by customers; used by src/TransactionInfo.CustomersAndWaivers.cs; kept by the customer waivers stand-in
CREATE TABLE CustomerSignedWaiver (
    SignedFor int NULL,
    WaiverSetDetailId int NULL,
    ExpiryDate datetime NULL,
    CustomerSignedWaiverId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    WaiverFileName nvarchar(200) NULL,
    IsActive bit NULL DEFAULT 1
);
GO

-- Waivers signed for transactions; used by src/ReservationSummaryViewDataHandler.cs
-- Waivers signed for transaction lines; used by src/Transaction.SaveOrder.cs, TransactionInfo.CustomersAndWaivers.cs; kept by the waiver stand-in (waiver signatures)
CREATE TABLE WaiversSigned (
    WaiverSignedId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    TrxId int NULL,
    WaiverSetDetailId int NULL,
    IsActive bit NULL DEFAULT 1,
    LineId int NULL,
    CustomerSignedWaiverId int NULL,
    SignedMode nvarchar(50) NULL,
    IsOverriden bit NULL,
    site_id int NULL,
    lastUpdatedDate datetime NULL,
    LastUpdatedBy nvarchar(50) NULL
);
GO

-- Payments of transactions; used by src/ReservationSummaryViewDataHandler.cs
-- Payments of transactions (payment_mode and amount split computed from them on closing), written by the payments stand-in; also used by src/Transaction.SaveTransaction.cs, Transaction.CompleteTransaction.cs, Transaction.ReversePaymentsAndTips.cs, Transaction.AmountsCancellationAndReprint.cs, TransactionInfo.cs, TransactionUtils.ReverseCardsAndPostTransaction.cs, TransactionInfo.GSTQRCode.cs
CREATE TABLE TrxPayments (
    TrxId int NULL,
    amount decimal(18,4) NULL,
    PaymentId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    PaymentModeId int NULL,
    ParentPaymentId int NULL,
    TipAmount decimal(18,4) NULL,
    CouponValue decimal(18,4) NULL,
    IsTaxable char(1) NULL,
    CardId int NULL,
    CardCreditPlusId int NULL,
    PaymentDate datetime NULL,
    CCResponseId int NULL,
    TenderedAmount decimal(18,4) NULL,
    CreditCardNumber nvarchar(100) NULL,
    NameOnCreditCard nvarchar(100) NULL,
    CreditCardName nvarchar(50) NULL,
    CreditCardExpiry nvarchar(20) NULL,
    CreditCardAuthorization nvarchar(100) NULL,
    CardEntitlementType nvarchar(10) NULL,
    PaymentUsedCreditPlus decimal(18,4) NULL,
    OrderId int NULL,
    Reference nvarchar(100) NULL,
    Guid uniqueidentifier NULL DEFAULT newid(),
    site_id int NULL,
    Memo nvarchar(500) NULL,
    SplitId int NULL,
    PosMachine nvarchar(50) NULL,
    CurrencyCode nvarchar(10) NULL,
    CurrencyRate decimal(18,6) NULL,
    CustomerCardProfileId nvarchar(100) NULL,
    ExternalSourceReference nvarchar(100) NULL,
    PaymentModeOTP nvarchar(50) NULL,
    SubscriptionAuthorizationMode nvarchar(30) NULL,
    GatewayPaymentProcessed bit NULL,
    ApprovedBy nvarchar(50) NULL,
    CreatedBy nvarchar(50) NULL,
    CreationDate datetime NULL DEFAULT getdate(),
    LastUpdatedUser nvarchar(50) NULL,
    LastUpdateDate datetime NULL DEFAULT getdate()
);
GO

-- Reservations (party bookings) and their transactions; used by src/AttractionBookingSummaryViewDataHandler.cs, FacilityMapReservationScheduleViewDataHandler.cs, ReservationCalendarMonthViewDataHandler.cs, ReservationSummaryViewDataHandler.cs, TransactionDataHandler.cs, Transaction.Reservations.cs
-- Reservations of transactions; used by src/TransactionInfo.ProductSummary.cs, TransactionInfo.CustomersAndWaivers.cs, TransactionUtils.EventCodesAndReopen.cs
CREATE TABLE Bookings (
    BookingId int NOT NULL PRIMARY KEY,
    BookingName nvarchar(200) NULL,
    ReservationCode nvarchar(50) NULL,
    TrxId int NULL,
    CardId int NULL,
    FromDate datetime NULL,
    ToDate datetime NULL,
    Quantity int NULL,
    Status nvarchar(20) NULL,
    Remarks nvarchar(2000) NULL,
    ExpiryTime datetime NULL,
    recur_flag char(1) NULL,
    recur_end_date datetime NULL,
    site_id int NULL,
    LastUpdatedDate datetime NULL DEFAULT getdate(),
    LastUpdatedBy nvarchar(50) NULL
);
GO

-- Attendees of reservations; used by src/BookingAttendeesDatahandler.cs, ReservationSummaryViewDataHandler.cs
CREATE TABLE BookingAttendees (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    BookingId int NULL,
    Name nvarchar(200) NULL,
    Age int NULL,
    Gender nvarchar(20) NULL,
    SpecialRequest nvarchar(2000) NULL,
    PhoneNumber nvarchar(50) NULL,
    Email nvarchar(200) NULL,
    PartyHost bit NULL,
    DateofBirth datetime NULL,
    IsActive bit NULL DEFAULT 1,
    Remarks nvarchar(2000) NULL,
    CustomerId int NULL,
    TrxId int NULL,
    site_id int NULL,
    CreatedBy nvarchar(50) NULL,
    CreationDate datetime NULL DEFAULT getdate(),
    LastUpdatedBy nvarchar(50) NULL,
    LastUpdateDate datetime NULL DEFAULT getdate()
);
GO

-- Attraction bookings of transaction lines on day attraction schedules; used by src/AttractionBookingSummaryViewDataHandler.cs, FacilityMapAttractionScheduleViewDataHandler.cs; written by the product module stand-in
-- Attraction bookings of transaction lines; used by src/Transaction.SaveOrder.cs, TransactionInfo.ProductSummary.cs, TransactionInfo.CustomersAndWaivers.cs, TransactionUtils.CreateTransactionFromDB.cs, TransactionUtils.ReverseCardsAndPostTransaction.cs
CREATE TABLE AttractionBookings (
    BookingId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    DayAttractionScheduleId int NULL,
    TrxId int NULL,
    LineId int NULL,
    BookedUnits int NULL,
    ExpiryDate datetime NULL,
    Price float NULL,
    PromotionId int NULL,
    AttractionProductId int NULL,
    Source nvarchar(50) NULL,
    ExternalSystemReference nvarchar(100) NULL,
    site_id int NULL
);
GO

-- Seats of attraction bookings; used by src/AttractionBookingSummaryViewDataHandler.cs
-- Seats of attraction bookings (with the card each seat is for), written by the product module stand-in; used by src/Transaction.SaveOrder.cs, TransactionInfo.ProductSummary.cs, TransactionInfo.CustomersAndWaivers.cs, TransactionUtils.ReverseCardsAndPostTransaction.cs
CREATE TABLE AttractionBookingSeats (
    BookingSeatId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    BookingId int NULL,
    SeatId int NULL,
    CardId int NULL
);
GO

-- Seats of facilities; used by src/AttractionBookingSummaryViewDataHandler.cs
-- Seats of facilities (the facility each is in, read by the product module stand-in); used by src/TransactionInfo.ProductSummary.cs, TransactionInfo.CustomersAndWaivers.cs
CREATE TABLE FacilitySeats (
    SeatId int NOT NULL PRIMARY KEY,
    SeatName nvarchar(100) NULL,
    FacilityId int NULL
);
GO

-- Attraction schedule slots of a day on a facility map (with block state); used by src/AttractionBookingSummaryViewDataHandler.cs, DayAttractionScheduleDataHandler.cs, FacilityMapAttractionScheduleViewDataHandler.cs
-- Attraction schedule slots of a day; used by src/TransactionInfo.ProductSummary.cs, TransactionInfo.CustomersAndWaivers.cs, TransactionUtils.CreateTransactionFromDB.cs
CREATE TABLE DayAttractionSchedule (
    DayAttractionScheduleId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    AttractionScheduleId int NULL,
    FacilityMapId int NULL,
    ScheduleDate date NULL,
    ScheduleDateTime datetime NULL,
    ScheduleToDateTime datetime NULL,
    ScheduleStatus nvarchar(20) NULL,
    ExpiryTime datetime NULL,
    IsActive bit NULL DEFAULT 1,
    Source nvarchar(50) NULL,
    AttractionPlayId int NULL,
    Reason nvarchar(500) NULL,
    Remarks nvarchar(2000) NULL,
    ApprovedBy nvarchar(50) NULL,
    site_id int NULL,
    CreatedBy nvarchar(50) NULL,
    CreationDate datetime NULL DEFAULT getdate(),
    LastUpdatedBy nvarchar(50) NULL,
    LastUpdateDate datetime NULL DEFAULT getdate()
);
GO

-- Attraction (master) schedules; used by src/AttractionBookingSummaryViewDataHandler.cs, DayAttractionScheduleDataHandler.cs, TransactionReservationScheduleDatahandler.cs
-- Attraction (master) schedules, times as hours.minutes; used by src/Transaction.CreateTransactionLine.cs, TransactionUtils.CreateTransactionFromDB.cs
CREATE TABLE AttractionSchedules (
    AttractionScheduleId int NOT NULL PRIMARY KEY,
    ScheduleName nvarchar(100) NULL,
    AttractionPlayId int NULL,
    AttractionMasterScheduleId int NULL,
    ScheduleTime decimal(18,4) NULL,
    ScheduleToTime decimal(18,4) NULL
);
GO

-- Attraction plays; used by src/DayAttractionScheduleDataHandler.cs
-- Attraction plays and their price; used by src/Transaction.CreateTransactionLine.cs, TransactionInfo.ProductSummary.cs, TransactionInfo.CustomersAndWaivers.cs
CREATE TABLE AttractionPlays (
    AttractionPlayId int NOT NULL PRIMARY KEY,
    PlayName nvarchar(100) NULL,
    price decimal(18,4) NULL
);
GO

-- Facility maps; used by src/AttractionBookingSummaryViewDataHandler.cs, ReservationCalendarMonthViewDataHandler.cs, TransactionReservationScheduleDatahandler.cs
-- Facility maps; used by src/Transaction.CreateTransactionLine.cs, TransactionInfo.CustomersAndWaivers.cs
CREATE TABLE FacilityMap (
    FacilityMapId int NOT NULL PRIMARY KEY,
    FacilityMapName nvarchar(100) NULL,
    MasterScheduleId int NULL
);
GO

-- Facilities of facility maps; used by src/AttractionBookingSummaryViewDataHandler.cs, FacilityMapAttractionScheduleViewDataHandler.cs, FacilityMapReservationScheduleViewDataHandler.cs, ReservationCalendarMonthViewDataHandler.cs, ReservationSummaryViewDataHandler.cs
-- Facilities of facility maps; used by src/TransactionInfo.CustomersAndWaivers.cs, TransactionUtils.CreateTransactionFromDB.cs
CREATE TABLE FacilityMapDetails (
    FacilityMapId int NULL,
    FacilityId int NULL,
    IsActive bit NULL DEFAULT 1
);
GO

-- Check-in facilities; used by src/AttractionBookingSummaryViewDataHandler.cs, FacilityMapReservationScheduleViewDataHandler.cs, ReservationSummaryViewDataHandler.cs
-- Check-in facilities; used by src/TransactionInfo.CustomersAndWaivers.cs
CREATE TABLE CheckInFacility (
    FacilityId int NOT NULL PRIMARY KEY,
    FacilityName nvarchar(100) NULL,
    active_flag char(1) NULL
);
GO

-- Reservation schedules of transaction lines on facility maps (guests, block state); used by src/FacilityMapReservationScheduleViewDataHandler.cs, ReservationCalendarMonthViewDataHandler.cs, ReservationSummaryViewDataHandler.cs, TransactionReservationScheduleDatahandler.cs, stubs/Meldavel.Fennetix.Product.cs
CREATE TABLE TrxReservationSchedule (
    TrxReservationScheduleId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    TrxId int NULL,
    LineId int NULL,
    GuestQuantity int NULL,
    SchedulesId int NULL,
    ScheduleFromDate datetime NULL,
    ScheduleToDate datetime NULL,
    Cancelled bit NULL DEFAULT 0,
    CancelledBy nvarchar(50) NULL,
    ExpiryDate datetime NULL,
    FacilityMapId int NULL,
    ScheduleStatus nvarchar(20) NULL,
    BlockReason nvarchar(500) NULL,
    BlockRemarks nvarchar(2000) NULL,
    ApprovedBy nvarchar(50) NULL,
    site_id int NULL,
    CreatedBy nvarchar(50) NULL,
    CreationDate datetime NULL DEFAULT getdate(),
    LastUpdatedBy nvarchar(50) NULL,
    LastUpdateDate datetime NULL DEFAULT getdate()
);
GO

-- Order dispensing records of transactions; used by src/TransactionOrderDispensingDataHandler.cs
CREATE TABLE TransactionOrderDispensing (
    TransactionOrderDispensingId int NOT NULL PRIMARY KEY,
    TrxId int NULL
);
GO

-- Delivery details (rider) of dispensed orders; used by src/TransactionDeliveryDetailsDataHandler.cs
CREATE TABLE TransactionDeliveryDetails (
    TransactionDeliveryDetailsId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    TransactionOrderDispensingId int NULL,
    RiderId int NULL,
    IsActive bit NULL,
    site_id int NULL,
    CreatedBy nvarchar(50) NULL,
    CreationDate datetime NULL DEFAULT getdate(),
    LastUpdatedBy nvarchar(50) NULL,
    LastUpdateDate datetime NULL DEFAULT getdate()
);
GO

-- Order types of transactions; used by src/TransactionOrderTypeDataHandler.cs
CREATE TABLE TransactionOrderType (
    Id int NOT NULL PRIMARY KEY,
    Name nvarchar(100) NULL,
    site_id int NULL
);
GO

-- External attributes (external ids, QR, invoice hash) of transaction headers; used by src/TrxExternalAttributeDataHandler.cs
CREATE TABLE TrxExternalAttributes (
    TrxExternalAttributeId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    TrxId int NULL,
    ExternalTrxId int NULL,
    ExternalTransactionNumber nvarchar(100) NULL,
    ExternalReservationCode nvarchar(100) NULL,
    QRString nvarchar(max) NULL,
    QRImage nvarchar(max) NULL,
    InvoiceHash nvarchar(max) NULL,
    PreviousNoteHash nvarchar(max) NULL,
    AuthorizedDate datetime NULL,
    IsActive bit NULL,
    CreatedBy nvarchar(50) NULL,
    CreationDate datetime NULL DEFAULT getdate(),
    LastUpdatedBy nvarchar(50) NULL,
    LastUpdateDate datetime NULL DEFAULT getdate(),
    Guid uniqueidentifier NULL DEFAULT newid(),
    site_id int NULL,
    SynchStatus bit NULL,
    MasterEntityId int NULL
);
GO

-- POS printer override rules applied to transactions; used by src/TrxPOSPrinterOverrideRulesDataHandler.cs
CREATE TABLE TrxPOSPrinterOverrideRules (
    TrxPOSPrinterOverrideRuleId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    TrxId int NULL,
    POSPrinterId int NULL,
    POSPrinterOverrideRuleId int NULL,
    POSPrinterOverrideOptionId int NULL,
    OptionItemCode nvarchar(50) NULL,
    ItemSourceColumnGuid uniqueidentifier NULL,
    IsActive bit NULL,
    PrinterId int NULL,
    site_id int NULL,
    CreatedBy nvarchar(50) NULL,
    CreationDate datetime NULL DEFAULT getdate(),
    LastUpdatedBy nvarchar(50) NULL,
    LastUpdateDate datetime NULL DEFAULT getdate()
);
GO

-- Number sequences, found by guid; used by src/TrxPOSPrinterOverrideRulesDataHandler.cs; their prefix and current value kept by the invoice stand-in
CREATE TABLE Sequences (
    SequenceId int NOT NULL PRIMARY KEY,
    Guid uniqueidentifier NULL DEFAULT newid(),
    Prefix nvarchar(50) NULL,
    CurrentValue int NULL
);
GO

-- Print templates, found by guid; used by src/TrxPOSPrinterOverrideRulesDataHandler.cs
CREATE TABLE PrintTemplate (
    PrintTemplateId int NOT NULL PRIMARY KEY,
    Guid uniqueidentifier NULL DEFAULT newid()
);
GO

-- Log of user actions on transactions (key read back with SCOPE_IDENTITY); used by src/TrxUserLogsDataHandler.cs
CREATE TABLE TrxUserLogs (
    TrxUserLogId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    TrxId int NULL,
    LineId int NULL,
    LoginId nvarchar(50) NULL,
    ActivityDate datetime NULL,
    POSMachineId int NULL,
    Action nvarchar(100) NULL,
    Activity nvarchar(2000) NULL,
    ApproverId nvarchar(50) NULL,
    ApprovalTime datetime NULL,
    site_id int NULL,
    CreatedBy nvarchar(50) NULL,
    CreationDate datetime NULL DEFAULT getdate(),
    LastUpdatedBy nvarchar(50) NULL,
    LastUpdateDate datetime NULL DEFAULT getdate()
);
GO

-- Tax split of transaction lines, one row per tax (structure) component, written only by CreateTrxTaxLines, deleted per line or per transaction, read (sum of Percentage and Amount per line) by the QR-code receipt; used by src/Transaction.SaveOrder.cs, Transaction.SaveTransaction.cs, Transaction.AmountsCancellationAndReprint.cs, TransactionInfo.GSTQRCode.cs
CREATE TABLE TrxTaxLines (
    TrxId int NULL,
    LineId int NULL,
    TaxId int NULL,
    TaxStructureId int NULL,
    Percentage decimal(18,4) NULL,
    Amount decimal(18,4) NULL
);
GO

-- Discounts applied to transaction lines, written by the discounts stand-in; also used by src/Transaction.LicensesAndDiscounts.cs, Transaction.SaveOrder.cs, TransactionInfo.ProductSummary.cs, Transaction.AmountsCancellationAndReprint.cs, TransactionInfo.cs, TransactionInfo.GSTQRCode.cs
CREATE TABLE TrxDiscounts (
    TrxDiscountId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    TrxId int NULL,
    LineId int NULL,
    DiscountId int NULL,
    DiscountPercentage decimal(18,4) NULL,
    DiscountAmount decimal(18,4) NULL,
    Remarks nvarchar(2000) NULL,
    ApprovedBy int NULL,
    Applicability nvarchar(20) NULL,
    site_id int NULL
);
GO

-- Discount definitions (only the key, to rank a sale's discounts for the receipt markers); used by src/TransactionInfo.ProductSummary.cs
CREATE TABLE discounts (
    discount_id int NOT NULL PRIMARY KEY
);
GO

-- Coupon sets and their used count, written by the discounts stand-in; also used by src/Transaction.LicensesAndDiscounts.cs
CREATE TABLE DiscountCoupons (
    CouponSetId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    UsedCount int NULL,
    DiscountCouponHeaderId int NULL,
    DiscountId int NULL,
    FromNumber nvarchar(50) NULL,
    TrxId int NULL,
    LineId int NULL,
    StartDate datetime NULL,
    ExpiryDate datetime NULL,
    Count int NULL,
    IsActive bit NULL DEFAULT 1,
    site_id int NULL
);
GO

-- Coupons used by transactions, written by the discounts stand-in; also used by src/Transaction.LicensesAndDiscounts.cs
CREATE TABLE DiscountCouponsUsed (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CouponSetId int NULL,
    CouponNumber nvarchar(50) NULL,
    TrxId int NULL,
    LineId int NULL,
    DiscountCouponHeaderId int NULL,
    IsActive bit NULL DEFAULT 1,
    site_id int NULL
);
GO

-- Invoice number series (prefix, last number given, end number, expiry), kept by the invoice stand-in; the library has no SQL on them
CREATE TABLE InvoiceSequenceSetup (
    InvoiceSequenceSetupId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Prefix nvarchar(50) NULL,
    CurrentValue int NULL,
    EndNumber int NULL,
    ExpiryDate datetime NULL
);
GO

-- Security tokens of objects (a transaction's guid), kept by the communication stand-in; the library has no SQL on them
CREATE TABLE SecurityTokens (
    TokenId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Token nvarchar(100) NULL,
    ObjectGuid nvarchar(100) NULL,
    ObjectType nvarchar(50) NULL,
    LoginId nvarchar(50) NULL,
    IsAutoGenerated bit NULL,
    IsVerified bit NULL,
    ActiveFlag bit NULL DEFAULT 1,
    ExpiryTime datetime NULL
);
GO

-- Payment modes with Y/N flags (concatenated as text: isCash+isCreditCard+isDebitCard = 'NNN'); used by src/Transaction.CompleteTransaction.cs, TransactionInfo.GSTQRCode.cs
CREATE TABLE PaymentModes (
    PaymentModeId int NOT NULL PRIMARY KEY,
    PaymentMode nvarchar(100) NULL,
    isCash char(1) NULL,
    isCreditCard char(1) NULL,
    isDebitCard char(1) NULL,
    isRoundOff char(1) NULL
);
GO

-- Credit card gateway responses of payments (with the card profile and token charged), kept by the payments stand-in (read through it by src/Transaction.RescheduleAndSubscriptions.cs, Transaction.PrinterOverrideRules.cs); used by src/TransactionInfo.GSTQRCode.cs
CREATE TABLE CCTransactionsPGW (
    ResponseID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    AuthCode nvarchar(100) NULL,
    AcqRefData nvarchar(500) NULL,
    CustomerCardProfileId nvarchar(100) NULL,
    TokenID nvarchar(100) NULL,
    site_id int NULL
);
GO

-- Tip shares of a payment per user; used by src/Transaction.ReversePaymentsAndTips.cs
CREATE TABLE TipPayment (
    PaymentId int NULL,
    user_id int NULL,
    CreatedBy nvarchar(50) NULL,
    CreationDate datetime NULL
);
GO

-- Splits of a transaction's bill; used by src/Transaction.SaveOrder.cs, TransactionInfo.CreateTransactionInfo.cs
CREATE TABLE TrxSplitPayments (
    SplitId int NOT NULL PRIMARY KEY,
    TrxId int NULL
);
GO

-- Transaction lines of each bill split; used by src/Transaction.SaveOrder.cs, TransactionInfo.CreateTransactionInfo.cs
CREATE TABLE TrxSplitLines (
    SplitId int NULL,
    LineId int NULL
);
GO

-- Compliance (user verification) details of transaction lines, IsActive 'Y'/'N'; used by src/Transaction.SaveOrder.cs, Transaction.SaveTransaction.cs, Transaction.AmountsCancellationAndReprint.cs, TransactionUtils.CreateTransactionFromDB.cs
CREATE TABLE TrxUserVerificationDetails (
    TrxId int NULL,
    LineId int NULL,
    VerificationId nvarchar(50) NULL,
    VerificationName nvarchar(200) NULL,
    VerificationRemarks nvarchar(2000) NULL,
    IsActive char(1) NULL,
    GUID uniqueidentifier NULL,
    site_id int NULL,
    CreatedBy nvarchar(50) NULL,
    CreationDate datetime NULL,
    LastUpdatedBy nvarchar(50) NULL,
    LastUpdateDate datetime NULL
);
GO

-- Parent product of manual modifier lines; used by src/Transaction.SaveTransaction.cs, TransactionUtils.CreateTransactionFromDB.cs, TransactionUtils.EventCodesAndReopen.cs
CREATE TABLE TrxParentModifierDetails (
    TrxId int NULL,
    LineId int NULL,
    ParentModifierId int NULL,
    ParentProductId int NULL,
    ParentProductName nvarchar(100) NULL,
    ParentPrice decimal(18,4) NULL,
    LastUpdatedBy nvarchar(50) NULL,
    LastUpdatedTime datetime NULL
);
GO

-- Transaction profiles (tax exemption profiles); used by src/Transaction.PromotionsAndVouchers.cs, TransactionInfo.CreateTransactionInfo.cs, TransactionUtils.CreateTransactionFromDB.cs
CREATE TABLE TrxProfiles (
    TrxProfileId int NOT NULL PRIMARY KEY,
    ProfileName nvarchar(100) NULL,
    VerificationRequired char(1) NULL
);
GO

-- Tax and tax-structure exemptions of transaction profiles (Exempt 'Y'); used by src/Transaction.PromotionsAndVouchers.cs (and the CreateTrxTaxLines body below)
CREATE TABLE TrxProfileTaxRules (
    TrxProfileId int NULL,
    TaxId int NULL,
    TaxStructureId int NULL,
    Exempt char(1) NULL
);
GO

-- Components of a tax, a child's Percentage being a percentage of its parent's (ParentStructureId); used by src/Transaction.CreateTransactionLine.cs, Transaction.PromotionsAndVouchers.cs (and the CreateTrxTaxLines body below)
CREATE TABLE TaxStructure (
    TaxStructureId int NOT NULL PRIMARY KEY,
    TaxId int NULL,
    StructureName nvarchar(100) NULL,
    Percentage decimal(18,4) NULL,
    ParentStructureId int NULL
);
GO

-- Price share of a product taxed by each tax structure; used by src/Transaction.CreateTransactionLine.cs
CREATE TABLE ProductTaxStructurePricing (
    ProductId int NULL,
    TaxId int NULL,
    TaxStructureId int NULL,
    Price decimal(18,4) NULL,
    Active bit NULL
);
GO

-- Child products and categories of combo products (Quantity read with a direct (int) cast of its SUM); used by src/Transaction.CreateTransactionLine.cs, Transaction.LicensesAndDiscounts.cs, Transaction.ComboProducts.cs
CREATE TABLE ComboProduct (
    Product_id int NULL,
    ChildProductId int NULL,
    CategoryId int NULL,
    Quantity int NULL,
    Price decimal(18,4) NULL,
    IsActive bit NULL,
    SortOrder int NULL
);
GO

-- Modifier sets of products; used by src/TransactionUtils.CreateTransactionFromDB.cs
CREATE TABLE ProductModifiers (
    ProductId int NULL,
    ModifierSetId int NULL
);
GO

-- Special pricing schemes; used by src/Transaction.PromotionsAndVouchers.cs
CREATE TABLE specialPricing (
    pricingId int NOT NULL PRIMARY KEY,
    percentage decimal(18,4) NULL
);
GO

-- Special prices of products per pricing scheme; used by src/Transaction.PromotionsAndVouchers.cs
CREATE TABLE productSpecialPricing (
    productId int NULL,
    pricingId int NULL,
    price decimal(18,4) NULL
);
GO

-- Game entitlements of products (copied to cardGames; ExpiryTime as hours.minutes, day flags bit); used by src/Transaction.cs, Transaction.CardGamesAndCreditPlus.cs
CREATE TABLE productGames (
    product_game_id int NOT NULL PRIMARY KEY,
    product_id int NULL,
    game_id int NULL,
    game_profile_id int NULL,
    quantity int NULL,
    ExpiryDate datetime NULL,
    ExpiryTime decimal(18,4) NULL,
    FromDate datetime NULL,
    ValidMinutesDays char(1) NULL,
    EffectiveAfterDays int NULL,
    ValidFor int NULL,
    Frequency char(1) NULL,
    EntitlementType nvarchar(50) NULL,
    OptionalAttribute nvarchar(50) NULL,
    CustomDataSetId int NULL,
    TicketAllowed bit NULL,
    Monday bit NULL,
    Tuesday bit NULL,
    Wednesday bit NULL,
    Thursday bit NULL,
    Friday bit NULL,
    Saturday bit NULL,
    Sunday bit NULL,
    Guid uniqueidentifier NULL DEFAULT newid()
);
GO

-- Per-game settings of card game entitlements; used by src/Transaction.CardGamesAndCreditPlus.cs
CREATE TABLE cardGameExtended (
    cardGameId int NULL,
    GameId int NULL,
    GameProfileId int NULL,
    Exclude bit NULL,
    site_id int NULL,
    PlayLimitPerGame int NULL
);
GO

-- Per-game settings of product game entitlements; used by src/Transaction.CardGamesAndCreditPlus.cs
CREATE TABLE productGameExtended (
    productGameId int NULL,
    GameId int NULL,
    GameProfileId int NULL,
    Exclude bit NULL,
    site_id int NULL,
    PlayLimitPerGame int NULL
);
GO

-- Include/exclude dates of entitlements, keyed by the entity's Guid; used by src/Transaction.CardGamesAndCreditPlus.cs, Transaction.CreditPlusLinesAndCardDiscounts.cs
CREATE TABLE EntityOverrideDates (
    EntityName nvarchar(50) NULL,
    EntityGuid uniqueidentifier NULL,
    OverrideDate datetime NULL,
    IncludeExcludeFlag bit NULL,
    Day int NULL,
    Remarks nvarchar(2000) NULL,
    LastUpdatedBy nvarchar(50) NULL,
    LastUpdatedDate datetime NULL,
    site_id int NULL
);
GO

-- Credit plus entitlements of products (read with pcp.* into a DataRow; day flags bit); used by src/Transaction.SaveTransaction.cs, Transaction.CardGamesAndCreditPlus.cs, Transaction.CreditPlusLinesAndCardDiscounts.cs, Transaction.MasterSiteAndSurcharge.cs
CREATE TABLE ProductCreditPlus (
    ProductCreditPlusId int NOT NULL PRIMARY KEY,
    product_id int NULL,
    CreditPlus decimal(18,4) NULL,
    CreditPlusType nvarchar(50) NULL,
    Refundable char(1) NULL,
    Remarks nvarchar(2000) NULL,
    PeriodFrom datetime NULL,
    PeriodTo datetime NULL,
    ValidForDays int NULL,
    Minutes int NULL,
    EffectiveAfterMinutes int NULL,
    Frequency char(1) NULL,
    ExtendOnReload char(1) NULL,
    TimeFrom decimal(18,4) NULL,
    TimeTo decimal(18,4) NULL,
    Monday bit NULL,
    Tuesday bit NULL,
    Wednesday bit NULL,
    Thursday bit NULL,
    Friday bit NULL,
    Saturday bit NULL,
    Sunday bit NULL,
    TicketAllowed bit NULL,
    PauseAllowed bit NULL,
    Guid uniqueidentifier NULL DEFAULT newid()
);
GO

-- Credit plus entitlements on cards (CardCreditPlusId from @@identity, Guid read back for override dates; day flags 'Y'/'N'); used by src/Transaction.SaveOrder.cs, Transaction.CardGamesAndCreditPlus.cs, Transaction.CreditPlusLinesAndCardDiscounts.cs, Transaction.RescheduleValidation.cs, TransactionInfo.cs, TransactionUtils.ReverseCardsAndPostTransaction.cs
CREATE TABLE CardCreditPlus (
    CardCreditPlusId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Card_Id int NULL,
    CreditPlus decimal(18,4) NULL,
    CreditPlusBalance decimal(18,4) NULL,
    Refundable char(1) NULL,
    Remarks nvarchar(2000) NULL,
    TrxId int NULL,
    LineId int NULL,
    CreditPlusType nvarchar(50) NULL,
    PeriodFrom datetime NULL,
    PeriodTo datetime NULL,
    NumberOfDays int NULL,
    ExtendOnReload char(1) NULL,
    TimeFrom decimal(18,4) NULL,
    TimeTo decimal(18,4) NULL,
    Monday char(1) NULL,
    Tuesday char(1) NULL,
    Wednesday char(1) NULL,
    Thursday char(1) NULL,
    Friday char(1) NULL,
    Saturday char(1) NULL,
    Sunday char(1) NULL,
    CreationDate datetime NULL,
    LastupdatedDate datetime NULL,
    LastUpdatedBy nvarchar(50) NULL,
    TicketAllowed bit NULL,
    site_id int NULL,
    ForMembershipOnly char(1) NULL,
    ExpireWithMembership char(1) NULL,
    MembershipId int NULL,
    MembershipRewardsId int NULL,
    PauseAllowed bit NULL,
    CreatedBy nvarchar(50) NULL,
    IsActive bit NULL,
    ValidityStatus char(1) NULL,
    SubscriptionBillingScheduleId int NULL,
    Guid uniqueidentifier NULL DEFAULT newid()
);
GO

-- Consumption rules and balances of card credit plus (PkId never supplied on insert; trx_lines.CreditPlusConsumptionId points to it); used by src/Transaction.SaveOrder.cs, Transaction.CreditPlusLinesAndCardDiscounts.cs, TransactionInfo.cs
CREATE TABLE CardCreditPlusConsumption (
    PkId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CardCreditPlusId int NULL,
    POSTypeId int NULL,
    CategoryId int NULL,
    GameId int NULL,
    GameProfileId int NULL,
    ExpiryDate datetime NULL,
    Productid int NULL,
    OrderTypeId int NULL,
    DiscountPercentage decimal(18,4) NULL,
    DiscountAmount decimal(18,4) NULL,
    DiscountedPrice decimal(18,4) NULL,
    ConsumptionBalance int NULL,
    QuantityLimit int NULL,
    site_id int NULL,
    ConsumptionQty int NULL,
    LastUpdatedDate datetime NULL
);
GO

-- Consumption rules of product credit plus (copied to CardCreditPlusConsumption); used by src/Transaction.CreditPlusLinesAndCardDiscounts.cs
CREATE TABLE ProductCreditPlusConsumption (
    ProductCreditPlusId int NULL,
    product_id int NULL,
    POSTypeId int NULL,
    CategoryId int NULL,
    GameId int NULL,
    GameProfileId int NULL,
    ExpiryDate datetime NULL,
    OrderTypeId int NULL,
    DiscountPercentage decimal(18,4) NULL,
    DiscountAmount decimal(18,4) NULL,
    DiscountedPrice decimal(18,4) NULL,
    Quantity int NULL,
    QuantityLimit int NULL
);
GO

-- Discounts held on cards by transaction line, written by the card core stand-in; also used by src/Transaction.RescheduleValidation.cs
CREATE TABLE cardDiscounts (
    CardDiscountId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    card_id int NULL,
    discount_id int NULL,
    TransactionId int NULL,
    LineId int NULL,
    Expiry_Date datetime NULL,
    active_flag char(1) NULL DEFAULT 'Y',
    MembershipId int NULL,
    MembershipRewardsId int NULL,
    ExpireWithMembership char(1) NULL,
    SubscriptionBillingScheduleId int NULL,
    ValidityStatus nvarchar(20) NULL,
    last_updated_user nvarchar(50) NULL,
    last_updated_date datetime NULL DEFAULT getdate()
);
GO

-- Parent and child card links, written by the POS stand-in when a card sale links child cards to their parent; read by the card core stand-in (src/Transaction.PaymentInfoAndCardLinks.cs)
CREATE TABLE ParentChildCards (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ParentCardId int NULL,
    ChildCardId int NULL,
    IsActive bit NULL DEFAULT 1,
    LastUpdatedDate datetime NULL DEFAULT getdate()
);
GO

-- Custom data values by custom data set (a view in the real platform, written here as a plain table); used by src/TransactionInfo.CustomersAndWaivers.cs
CREATE TABLE CustomDataView (
    CustomDataSetId int NULL,
    Applicability nvarchar(50) NULL,
    Name nvarchar(100) NULL,
    ValueChar nvarchar(500) NULL
);
GO

-- POS users; used by src/TransactionUtils.CreateTransactionFromDB.cs
CREATE TABLE users (
    user_id int NOT NULL PRIMARY KEY,
    username nvarchar(100) NULL
);
GO

-- Orders of transactions, written by the product module stand-in; also used by src/Transaction.AmountsCancellationAndReprint.cs
CREATE TABLE orderHeader (
    OrderId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    OrderStatus nvarchar(50) NULL,
    CardId int NULL,
    CustomerName nvarchar(200) NULL,
    POSMachineId int NULL,
    UserId int NULL,
    GuestCount int NULL,
    TableNumber nvarchar(50) NULL,
    WaiterName nvarchar(100) NULL,
    TransactionOrderTypeId int NULL
);
GO

-- Products allowed in facility maps; used by src/Transaction.CreateTransactionLine.cs, TransactionUtils.CreateTransactionFromDB.cs
CREATE TABLE ProductsAllowedInFacility (
    ProductsId int NULL,
    FacilityMapId int NULL,
    IsActive bit NULL DEFAULT 1
);
GO

-- Waivers required by facilities; used by src/TransactionUtils.CreateTransactionFromDB.cs
CREATE TABLE FacilityWaiver (
    FacilityId int NULL,
    IsActive bit NULL DEFAULT 1,
    EffectiveFrom datetime NULL,
    EffectiveTo datetime NULL
);
GO

-- Check-ins of transactions; used by src/TransactionUtils.CreateTransactionFromDB.cs; kept by the product stand-in
CREATE TABLE CheckIns (
    CheckInId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CheckInTrxId int NULL,
    CardId int NULL,
    AccountNumber nvarchar(50) NULL,
    AllowedTimeInMinutes int NULL
);
GO

-- Check-in and check-out details of transaction lines; used by src/TransactionUtils.CreateTransactionFromDB.cs; kept by the product stand-in
CREATE TABLE CheckInDetails (
    CheckInDetailId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CheckInId int NULL,
    CardId int NULL,
    AccountNumber nvarchar(50) NULL,
    Detail nvarchar(200) NULL,
    Status nvarchar(20) NULL,
    CheckInTime datetime NULL,
    CheckOutTime datetime NULL,
    CheckInTrxId int NULL,
    CheckInTrxLineId int NULL,
    CheckOutTrxId int NULL,
    TrxLineId int NULL
);
GO

-- Locker zones with their locker mode and make; used by src/TransactionUtils.CreateTransactionFromDB.cs, TransactionUtils.ReverseCardsAndPostTransaction.cs
CREATE TABLE LockerZones (
    ZoneId int NOT NULL PRIMARY KEY,
    ZoneCode nvarchar(50) NULL,
    ZoneName nvarchar(100) NULL,
    LockerMode nvarchar(50) NULL,
    LockerMake nvarchar(50) NULL
);
GO

-- Locker panels of zones; used by src/TransactionUtils.CreateTransactionFromDB.cs
CREATE TABLE LockerPanels (
    PanelId int NOT NULL PRIMARY KEY,
    ZoneId int NULL
);
GO

-- Lockers (read through locks.*, so no zone columns here); used by src/TransactionInfo.ProductSummary.cs, TransactionUtils.CreateTransactionFromDB.cs
CREATE TABLE Lockers (
    LockerId int NOT NULL PRIMARY KEY,
    LockerName nvarchar(100) NULL,
    Identifier int NULL,
    PanelId int NULL
);
GO

-- Lockers allocated to cards by transaction line; used by src/Transaction.SaveOrder.cs, Transaction.TransferCard.cs, TransactionInfo.ProductSummary.cs, TransactionUtils.CreateTransactionFromDB.cs; kept by the locker stand-in
CREATE TABLE LockerAllocation (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    LockerId int NULL,
    TrxId int NULL,
    TrxLineId int NULL,
    cardId int NULL,
    cardNumber nvarchar(50) NULL,
    ValidFromTime datetime NULL,
    ValidToTime datetime NULL,
    Refunded bit NULL DEFAULT 0,
    ZoneCode nvarchar(50) NULL
);
GO

-- Rental products issued by transaction line (id never supplied on insert); used by src/Transaction.TransferCard.cs, Transaction.PrintStatusRentalsAndRoundOff.cs
CREATE TABLE RentalAllocation (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CardId int NULL,
    CardNumber nvarchar(50) NULL,
    IssuedBy nvarchar(50) NULL,
    IssuedTime datetime NULL,
    creationTime datetime NULL,
    createdBy nvarchar(50) NULL,
    LastUpdatedTime datetime NULL,
    LastUpdatedBy nvarchar(50) NULL,
    Site_Id int NULL,
    TrxId int NULL,
    TrxLineId int NULL,
    ProductId int NULL,
    DepositAmount decimal(18,4) NULL,
    Refunded bit NULL,
    ReturnTrxId int NULL
);
GO

-- Stock per inventory product code and site, kept by the inventory stand-in (stubs/Meldavel.Fennetix.Inventory.cs); moved by src/Transaction.SaveTransaction.cs, Transaction.SaveOrder.cs, Transaction.AmountsCancellationAndReprint.cs
CREATE TABLE InventoryStock (
    InventoryStockId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ProductCode nvarchar(50) NULL,
    SiteId int NULL,
    Quantity decimal(18,4) NULL
);
GO

-- Notification tags (devices) issued to cards by transaction line; used by src/Transaction.SaveOrder.cs, Transaction.TransferCard.cs, TransactionUtils.CreateTransactionFromDB.cs; kept by the stand-in NotificationTagIssuedBL
CREATE TABLE NotificationTagIssued (
    NotificationTagIssuedId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    cardId int NULL,
    TrxId int NULL,
    LineId int NULL,
    NotificationTagProfileId int NULL,
    IssueDate datetime NULL,
    StartDate datetime NULL,
    IsReturned bit NULL,
    ReturnDate datetime NULL,
    ExpiryDate datetime NULL,
    LastSessionAlertTime datetime NULL,
    LastAlertTimeBeforeExpiry datetime NULL,
    LastAlertTimeOnExpiry datetime NULL,
    LastUpdateDate datetime NULL,
    LastUpdatedBy nvarchar(50) NULL
);
GO

-- Card tasks (special pricing, sales return, transfers, consolidations, child card links, credits to time), written by the POS stand-in; used by src/Transaction.CancelLines.cs, Transaction.SaveTransaction.cs, TransactionUtils.CreateTransactionFromDB.cs
CREATE TABLE tasks (
    task_id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    task_type_id int NULL,
    TrxId int NULL,
    card_id int NULL,
    value_loaded decimal(18,4) NULL,
    Attribute1 int NULL,
    Attribute2 int NULL,
    transfer_to_card_id int NULL,
    consolidate_card1 int NULL,
    consolidate_card2 int NULL,
    consolidate_card3 int NULL,
    consolidate_card4 int NULL,
    consolidate_card5 int NULL,
    task_date datetime NULL,
    Remarks nvarchar(2000) NULL
);
GO

-- Task types; used by src/Transaction.CancelLines.cs, Transaction.SaveTransaction.cs, TransactionUtils.CreateTransactionFromDB.cs
CREATE TABLE task_type (
    task_type_id int NOT NULL PRIMARY KEY,
    task_type nvarchar(50) NULL
);
GO

-- Game plays of cards; used by src/Transaction.CancelLines.cs
CREATE TABLE gameplay (
    gameplay_id int NOT NULL PRIMARY KEY,
    card_id int NULL,
    play_date datetime NULL
);
GO

-- Game plays mapped to transaction lines; used by src/Transaction.CancelLines.cs
CREATE TABLE TransactionLineGamePlayMapping (
    TrxId int NULL,
    LineId int NULL,
    GamePlayId int NULL,
    IsActive bit NULL DEFAULT 1
);
GO

-- Ticket redemptions; used by src/Transaction.CancelLines.cs
CREATE TABLE redemption (
    redemption_id int NOT NULL PRIMARY KEY,
    redeemed_date datetime NULL
);
GO

-- Cards of ticket redemptions; used by src/Transaction.CancelLines.cs
CREATE TABLE Redemption_cards (
    redemption_id int NULL,
    card_id int NULL,
    ticket_count int NULL
);
GO

-- Scalar function: the value of a game profile attribute for a game (a value set on the game itself wins over its profile's); called in src/TransactionDataHandler.cs
CREATE FUNCTION dbo.GetGameProfileValue (@GameId int, @AttributeName nvarchar(100)) RETURNS nvarchar(max) AS BEGIN RETURN (select top 1 gpav.AttributeValue from GameProfileAttributes gpa, GameProfileAttributeValues gpav where gpa.Attribute = @AttributeName and gpav.AttributeId = gpa.AttributeId and (gpav.game_id = @GameId or (gpav.game_id is null and gpav.game_profile_id = (select g.game_profile_id from games g where g.game_id = @GameId))) order by case when gpav.game_id = @GameId then 0 else 1 end) END
GO

-- Builds the tax split (TrxTaxLines) of the valid lines of a transaction from trx_lines, TaxStructure (parent structures, child Percentage a percentage of the parent's) and TrxProfileTaxRules; run by src/Transaction.SaveTransaction.cs after every save: lines that still have rows keep them (callers delete a line's rows first to get them rebuilt), the rows of a line sum to its tax_percentage and to price * quantity * tax_percentage / 100
CREATE PROCEDURE CreateTrxTaxLines @TrxId int AS
BEGIN
    SET NOCOUNT ON;

    -- Rows written by this run are marked by TaxId NULL until the last step; meanwhile Amount holds
    -- the weight of the row's component (its compounded structure percentage).

    -- 1. Root structures of the line's tax (not exempted by the line's transaction profile).
    INSERT INTO TrxTaxLines (TrxId, LineId, TaxId, TaxStructureId, Percentage, Amount)
    SELECT l.TrxId, l.LineId, NULL, s0.TaxStructureId, NULL, s0.Percentage
      FROM trx_lines l, TaxStructure s0
     WHERE l.TrxId = @TrxId
       AND l.CancelledTime IS NULL
       AND l.tax_id IS NOT NULL
       AND ISNULL(l.tax_percentage, 0) <> 0
       AND NOT EXISTS (SELECT 1 FROM TrxTaxLines x
                        WHERE x.TrxId = l.TrxId AND x.LineId = l.LineId AND x.TaxId IS NOT NULL)
       AND s0.TaxId = l.tax_id
       AND s0.ParentStructureId IS NULL
       AND ISNULL(s0.Percentage, 0) > 0
       AND NOT EXISTS (SELECT 1 FROM TrxProfileTaxRules r
                        WHERE r.TrxProfileId = l.TrxProfileId AND r.Exempt = 'Y' AND r.TaxStructureId = s0.TaxStructureId);

    -- 2. Child structures: weight = root % * child % / 100 (an exempted root takes its children with it).
    INSERT INTO TrxTaxLines (TrxId, LineId, TaxId, TaxStructureId, Percentage, Amount)
    SELECT l.TrxId, l.LineId, NULL, s1.TaxStructureId, NULL, s0.Percentage * s1.Percentage / 100
      FROM trx_lines l, TaxStructure s0, TaxStructure s1
     WHERE l.TrxId = @TrxId
       AND l.CancelledTime IS NULL
       AND l.tax_id IS NOT NULL
       AND ISNULL(l.tax_percentage, 0) <> 0
       AND NOT EXISTS (SELECT 1 FROM TrxTaxLines x
                        WHERE x.TrxId = l.TrxId AND x.LineId = l.LineId AND x.TaxId IS NOT NULL)
       AND s0.TaxId = l.tax_id
       AND s0.ParentStructureId IS NULL
       AND ISNULL(s0.Percentage, 0) > 0
       AND s1.ParentStructureId = s0.TaxStructureId
       AND ISNULL(s1.Percentage, 0) > 0
       AND NOT EXISTS (SELECT 1 FROM TrxProfileTaxRules r
                        WHERE r.TrxProfileId = l.TrxProfileId AND r.Exempt = 'Y' AND r.TaxStructureId = s0.TaxStructureId)
       AND NOT EXISTS (SELECT 1 FROM TrxProfileTaxRules r
                        WHERE r.TrxProfileId = l.TrxProfileId AND r.Exempt = 'Y' AND r.TaxStructureId = s1.TaxStructureId);

    -- 3. Grandchild structures: weight = root % * child % * grandchild % / 10000.
    INSERT INTO TrxTaxLines (TrxId, LineId, TaxId, TaxStructureId, Percentage, Amount)
    SELECT l.TrxId, l.LineId, NULL, s2.TaxStructureId, NULL, s0.Percentage * s1.Percentage * s2.Percentage / 10000
      FROM trx_lines l, TaxStructure s0, TaxStructure s1, TaxStructure s2
     WHERE l.TrxId = @TrxId
       AND l.CancelledTime IS NULL
       AND l.tax_id IS NOT NULL
       AND ISNULL(l.tax_percentage, 0) <> 0
       AND NOT EXISTS (SELECT 1 FROM TrxTaxLines x
                        WHERE x.TrxId = l.TrxId AND x.LineId = l.LineId AND x.TaxId IS NOT NULL)
       AND s0.TaxId = l.tax_id
       AND s0.ParentStructureId IS NULL
       AND ISNULL(s0.Percentage, 0) > 0
       AND s1.ParentStructureId = s0.TaxStructureId
       AND ISNULL(s1.Percentage, 0) > 0
       AND s2.ParentStructureId = s1.TaxStructureId
       AND ISNULL(s2.Percentage, 0) > 0
       AND NOT EXISTS (SELECT 1 FROM TrxProfileTaxRules r
                        WHERE r.TrxProfileId = l.TrxProfileId AND r.Exempt = 'Y' AND r.TaxStructureId = s0.TaxStructureId)
       AND NOT EXISTS (SELECT 1 FROM TrxProfileTaxRules r
                        WHERE r.TrxProfileId = l.TrxProfileId AND r.Exempt = 'Y' AND r.TaxStructureId = s2.TaxStructureId);

    -- 4. A taxed line without (non-exempt) structures gets one row for its whole rate.
    INSERT INTO TrxTaxLines (TrxId, LineId, TaxId, TaxStructureId, Percentage, Amount)
    SELECT l.TrxId, l.LineId, NULL, NULL, NULL, 1
      FROM trx_lines l
     WHERE l.TrxId = @TrxId
       AND l.CancelledTime IS NULL
       AND l.tax_id IS NOT NULL
       AND ISNULL(l.tax_percentage, 0) <> 0
       AND NOT EXISTS (SELECT 1 FROM TrxTaxLines x
                        WHERE x.TrxId = l.TrxId AND x.LineId = l.LineId);

    -- 5. Percentage temporarily holds the line's total weight.
    UPDATE TrxTaxLines
       SET Percentage = (SELECT SUM(x.Amount) FROM TrxTaxLines x
                          WHERE x.TrxId = TrxTaxLines.TrxId AND x.LineId = TrxTaxLines.LineId AND x.TaxId IS NULL)
     WHERE TrxId = @TrxId
       AND TaxId IS NULL;

    -- 6. The line's tax_percentage is shared out by weight, so the rows of a line add up to it.
    UPDATE TrxTaxLines
       SET Percentage = (SELECT l.tax_percentage FROM trx_lines l
                          WHERE l.TrxId = TrxTaxLines.TrxId AND l.LineId = TrxTaxLines.LineId) * Amount / Percentage
     WHERE TrxId = @TrxId
       AND TaxId IS NULL;

    -- 7. Amount = price * quantity * Percentage / 100 (before discounts, as the C# line tax_amount), and the rows get their tax.
    UPDATE TrxTaxLines
       SET Amount = (SELECT l.price * l.quantity FROM trx_lines l
                      WHERE l.TrxId = TrxTaxLines.TrxId AND l.LineId = TrxTaxLines.LineId) * Percentage / 100,
           TaxId = (SELECT l.tax_id FROM trx_lines l
                     WHERE l.TrxId = TrxTaxLines.TrxId AND l.LineId = TrxTaxLines.LineId)
     WHERE TrxId = @TrxId
       AND TaxId IS NULL;
END
GO

-- Post-transaction processing hook of the site, run with the transaction id by src/Transaction.SaveTransaction.cs (after the commit, on a background thread, when isolated) and TransactionUtils.ReverseCardsAndPostTransaction.cs (inside the sale's SQL transaction, when not isolated); its callers expect nothing back and read nothing it writes, so the body only sets NOCOUNT
CREATE PROCEDURE SPPosttransactionprocessing @TrxId int AS
BEGIN
    SET NOCOUNT ON;
END
GO

-- Product categories and their parent categories; read through getCategoryParentList
CREATE TABLE Category (
    CategoryId int NOT NULL PRIMARY KEY,
    Name nvarchar(100) NULL,
    ParentCategoryId int NULL
);
GO

-- A category and the categories above it, the top one with the highest Level; a table-valued function read by src/Transaction.ReversePaymentsAndTips.cs
CREATE FUNCTION dbo.getCategoryParentList (@CategoryId int) RETURNS TABLE AS RETURN
WITH parents AS (
    SELECT CategoryId, Name, ParentCategoryId, 1 AS Level FROM Category WHERE CategoryId = @CategoryId
    UNION ALL
    SELECT c.CategoryId, c.Name, c.ParentCategoryId, p.Level + 1 FROM Category c, parents p WHERE c.CategoryId = p.ParentCategoryId
)
SELECT CategoryId, Name, ParentCategoryId, Level FROM parents
GO

-- Customers with their names, phone, e-mail (decrypted with the passphrase given) and custom data; a table-valued function of the
-- customer module, read by src/TransactionInfo.CustomersAndWaivers.cs
CREATE FUNCTION dbo.CustomerView (@PassPhrase nvarchar(100)) RETURNS TABLE AS RETURN (
    SELECT c.customer_id, c.customer_name, p.LastName AS last_name,
           (SELECT TOP 1 CONVERT(NVARCHAR(MAX), DECRYPTBYPASSPHRASE(@PassPhrase, ct.Attribute1)) FROM contact ct, ContactType t
             WHERE ct.ProfileId = p.Id AND ct.ContactTypeId = t.Id AND t.Name = 'PHONE' AND ct.IsActive = 1) AS contact_phone1,
           (SELECT TOP 1 CONVERT(NVARCHAR(MAX), DECRYPTBYPASSPHRASE(@PassPhrase, ct.Attribute1)) FROM contact ct, ContactType t
             WHERE ct.ProfileId = p.Id AND ct.ContactTypeId = t.Id AND t.Name = 'EMAIL' AND ct.IsActive = 1) AS email,
           CONVERT(NVARCHAR(100), NULL) AS membershipName, c.CustomDataSetId
      FROM customers c LEFT OUTER JOIN Profile p ON p.Id = c.ProfileId
)
GO

-- The type of a table-valued parameter of ids (a column Id), sent by src/TransactionInfo.cs
CREATE TYPE IntegerType AS TABLE (Id int)
GO

-- Sites and the offset of their time zone from the server's, in minutes; read through FromTimeZoneOffset
CREATE TABLE site (
    site_id int NOT NULL PRIMARY KEY,
    site_name nvarchar(100) NULL,
    TimeZoneOffset int NULL
);
GO

-- A server date and time in the time zone of the site (unchanged for a site without an offset); called in src/TransactionInfo.ProductSummary.cs
CREATE FUNCTION dbo.FromTimeZoneOffset (@DateTime datetime, @SiteId int) RETURNS datetime AS
BEGIN RETURN (SELECT DATEADD(MINUTE, ISNULL((SELECT TimeZoneOffset FROM site WHERE site_id = @SiteId), 0), @DateTime)) END
GO

-- Verification records of customers (the code sent to the customer at sign-up, to be verified later), kept by the customer stand-in
-- CustomerVerificationBL; written when src/Transaction.CustomersAndAttendees.cs defers a registration bonus to the verification
CREATE TABLE CustomerVerification (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CustomerId int NULL,
    VerificationCode nvarchar(20) NULL,
    MacAddress nvarchar(50) NULL,
    CreatedBy nvarchar(50) NULL,
    CreationDate datetime NULL,
    IsVerified bit NULL DEFAULT 0
);
GO

-- Subscriptions sold on transaction lines, with the customer, contact and stored credit card they bill; saved by the subscription
-- stand-in (SubscriptionHeaderBL) from src/Transaction.PrinterOverrideRules.cs, read back by src/TransactionUtils.EventCodesAndReopen.cs
CREATE TABLE SubscriptionHeader (
    SubscriptionHeaderId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    SourceSubscriptionHeaderId int NULL,
    TransactionId int NULL,
    TransactionLineId int NULL,
    ProductsId int NULL,
    CustomerId int NULL,
    CustomerContactId int NULL,
    CustomerCreditCardsId int NULL,
    SelectedPaymentCollectionMode nvarchar(10) NULL,
    SubscriptionStartDate datetime NULL,
    SubscriptionEndDate datetime NULL
);
GO

-- Billing cycles of subscriptions (their ids written to cardGames, CardCreditPlus and cardDiscounts by src/Transaction.CardGamesAndCreditPlus.cs,
-- Transaction.CreditPlusLinesAndCardDiscounts.cs); saved with their subscription, read by src/Transaction.CompleteTransaction.cs
CREATE TABLE SubscriptionBillingSchedule (
    SubscriptionBillingScheduleId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    SubscriptionHeaderId int NULL,
    TransactionId int NULL,
    TransactionLineId int NULL,
    BillFromDate datetime NULL,
    BillToDate datetime NULL,
    IsActive bit NULL
);
GO
