-- The example's database rows, in T-SQL: what the jobs read from SQL Server. The ids are those of the JSON records in
-- this folder (facility maps 1 and 2, schedules 1 to 3, payment modes, product 101 and 201 of the facility maps); the rows of each group of jobs added later follow at the end.

INSERT INTO site (site_id, site_name, TimeZoneOffset) VALUES (1, N'Main site', 0);
INSERT INTO users (user_id, username) VALUES (1, N'example');
INSERT INTO TransactionOrderType (Id, Name, site_id) VALUES (1, N'Sale', 1), (2, N'Refund', 1), (3, N'Item Refund', 1);

-- Products, their types and taxes
INSERT INTO product_type (product_type_id, product_type, description, CardSale) VALUES
    (11, N'MANUAL', N'Manual', N'N'), (12, N'NEW', N'New card', N'Y'), (13, N'COMBO', N'Combo', N'N'), (14, N'CHECK-IN', N'Check-in', N'N'),
    (15, N'LOCKER', N'Locker', N'N'), (16, N'RECHARGE', N'Recharge', N'Y'), (17, N'CARDDEPOSIT', N'Card deposit', N'N'),
    (19, N'ATTRACTION', N'Attraction', N'N'), (20, N'BOOKINGS', N'Bookings', N'N');
INSERT INTO tax (tax_id, tax_name, tax_percentage) VALUES (1, N'VAT', 10), (2, N'GST', 18);
INSERT INTO TaxStructure (TaxStructureId, TaxId, StructureName, Percentage, ParentStructureId) VALUES (1, 1, N'VAT', 10, NULL), (2, 2, N'CGST', 9, NULL), (3, 2, N'SGST', 9, NULL);
INSERT INTO products (product_id, product_name, product_type_id, price, tax_id, face_value, credits, bonus, courtesy, time, tickets, TaxInclusivePrice,
                      AllowPriceOverride, ManagerApprovalRequired, WaiverRequired, CardSale, ticket_allowed, vip_card, AutoGenerateCardNumber) VALUES
    (101, N'Trampoline hour', 19, 15, 1, NULL, NULL, NULL, NULL, NULL, NULL, N'N', N'N', N'N', N'N', N'N', N'N', N'N', N'N'),
    (201, N'Party room', 20, 150, 1, NULL, NULL, NULL, NULL, NULL, NULL, N'N', N'N', N'N', N'N', N'N', N'N', N'N', N'N'),
    (301, N'Soda', 11, 2.5, 1, NULL, NULL, NULL, NULL, NULL, NULL, N'N', N'N', N'N', N'N', N'N', N'N', N'N', N'N'),
    (302, N'Pizza slice', 11, 4, 2, NULL, NULL, NULL, NULL, NULL, NULL, N'N', N'N', N'N', N'N', N'N', N'N', N'N', N'N'),
    (303, N'Ice cream', 11, 3, 1, NULL, NULL, NULL, NULL, NULL, NULL, N'N', N'N', N'N', N'N', N'N', N'N', N'N', N'N'),
    (311, N'Play card 20 credits', 12, 20, NULL, 2, 20, 5, 0, 0, 0, N'N', N'N', N'N', N'N', N'Y', N'Y', N'N', N'N'),
    (312, N'Recharge 10 credits', 16, 10, NULL, 0, 10, 0, 0, 0, 0, N'N', N'N', N'N', N'N', N'Y', N'Y', N'N', N'N'),
    (313, N'Card deposit', 17, 0, NULL, NULL, NULL, NULL, NULL, NULL, NULL, N'N', N'Y', N'N', N'N', N'N', N'N', N'N', N'N'),
    (321, N'Play zone check-in', 14, 8, 1, NULL, NULL, NULL, NULL, NULL, NULL, N'N', N'N', N'N', N'N', N'N', N'N', N'N', N'N'),
    (331, N'Locker for the day', 15, 3, 1, NULL, NULL, NULL, NULL, NULL, NULL, N'N', N'N', N'N', N'N', N'N', N'N', N'N', N'N'),
    (341, N'Party combo', 13, 12, 1, NULL, NULL, NULL, NULL, NULL, NULL, N'N', N'N', N'N', N'N', N'N', N'N', N'N', N'N');
INSERT INTO products (product_id, product_name, product_type_id, price, tax_id, active_flag) VALUES (304, N'Hot dog', 11, 3.5, 1, N'N');
INSERT INTO ComboProduct (Product_id, ChildProductId, Quantity, Price, IsActive, SortOrder) VALUES (341, 301, 2, 2, 1, 1), (341, 302, 1, 4, 1, 2);
INSERT INTO games (game_id, game_profile_id) VALUES (1, NULL);
INSERT INTO productGames (product_game_id, product_id, game_id, quantity, Frequency, EntitlementType) VALUES (1, 311, 1, 5, N'N', N'GAMES');

-- Facility maps, facilities, attraction plays and schedules
INSERT INTO FacilityMap (FacilityMapId, FacilityMapName, MasterScheduleId) VALUES (1, N'Trampoline Park', 1), (2, N'Party Rooms', 2);
INSERT INTO CheckInFacility (FacilityId, FacilityName, active_flag) VALUES (11, N'Jump Zone', N'Y'), (21, N'Party Room 1', N'Y');
INSERT INTO FacilityMapDetails (FacilityMapId, FacilityId, IsActive) VALUES (1, 11, 1), (2, 21, 1);
INSERT INTO ProductsAllowedInFacility (ProductsId, FacilityMapId, IsActive) VALUES (101, 1, 1), (201, 2, 1);
INSERT INTO AttractionPlays (AttractionPlayId, PlayName, price) VALUES (1, N'Jump session', 15);
INSERT INTO AttractionSchedules (AttractionScheduleId, ScheduleName, AttractionPlayId, AttractionMasterScheduleId, ScheduleTime, ScheduleToTime) VALUES
    (1, N'Morning jump', 1, 1, 10, 11), (2, N'Afternoon party', NULL, 2, 14, 16), (3, N'Late jump', 1, 1, 11, 12);
INSERT INTO DayAttractionSchedule (DayAttractionScheduleId, AttractionScheduleId, FacilityMapId, ScheduleDate, ScheduleDateTime, ScheduleToDateTime, ScheduleStatus,
                                   IsActive, Source, AttractionPlayId, site_id, CreatedBy, LastUpdatedBy) VALUES
    (1, 1, 1, '2030-01-18', '2030-01-18 10:00', '2030-01-18 11:00', N'OPEN', 1, N'POS', 1, 1, N'example', N'example'),
    (2, 3, 1, '2030-01-18', '2030-01-18 11:00', '2030-01-18 12:00', N'OPEN', 1, N'POS', 1, 1, N'example', N'example'),
    (3, 1, 1, '2030-01-17', '2030-01-17 10:00', '2030-01-17 11:00', N'OPEN', 1, N'POS', 1, 1, N'example', N'example');

-- Customers 1 and 2 (phone and e-mail encrypted with the default CUSTOMER_ENCRYPTION_PASS_PHRASE)
INSERT INTO Profile (Id, FirstName, LastName) VALUES (1, N'Ada', N'Moreau'), (2, N'Ben', N'Okafor');
INSERT INTO customers (customer_id, customer_name, ProfileId, Guid) VALUES
    (1, N'Ada', 1, '5b0e7a52-3c1d-4f7e-9a41-0d6c2b8e1f30'), (2, N'Ben', 2, 'c8d2f4e6-71a9-4b3c-8e05-6a9f1d2b7c44');
INSERT INTO ContactType (Id, Name) VALUES (1, N'PHONE'), (2, N'EMAIL');
INSERT INTO contact (Id, ProfileId, ContactTypeId, Attribute1, IsActive) VALUES
    (1, 1, 1, ENCRYPTBYPASSPHRASE(N'example-passphrase', N'+1 415 555 0101'), 1),
    (2, 1, 2, ENCRYPTBYPASSPHRASE(N'example-passphrase', N'ada@example.com'), 1);
INSERT INTO Address (Id, ProfileId, Line1, city, PostalCode, IsActive) VALUES (1, 1, ENCRYPTBYPASSPHRASE(N'example-passphrase', N'1 Market Street'), N'San Francisco', N'94105', 1);

-- A paid attraction sale of four jumps on 2030-01-18 at 10:00 and two on 2030-01-17, a paid party room reservation on 2030-01-18
-- in the afternoon, and the card payments of two subscription charges (transactions 501 and 502)
INSERT INTO trx_header (TrxId, TrxDate, TrxAmount, TaxAmount, TrxNetAmount, Trx_No, Status, CustomerId, user_id, POSMachineId, pos_machine, site_id, Remarks,
                        payment_mode, CashAmount, CreditCardAmount, GameCardAmount, OtherPaymentModeAmount) VALUES
    (1001, '2030-01-08 12:00', 99, 9, 99, N'INV-0901', N'CLOSED', 1, 1, 1, N'POS-1', 1, NULL, 1, 99, 0, 0, 0),
    (1002, '2030-01-09 15:30', 165, 15, 165, N'INV-0902', N'CLOSED', 1, 1, 1, N'POS-1', 1, N'Birthday, 12 guests', 2, 0, 165, 0, 0);
INSERT INTO trx_lines (TrxId, LineId, product_id, price, quantity, amount, tax_id, tax_percentage, site_id) VALUES
    (1001, 1, 101, 15, 4, 66, 1, 10, 1),
    (1001, 2, 101, 15, 2, 33, 1, 10, 1),
    (1002, 1, 201, 150, 1, 165, 1, 10, 1);
INSERT INTO TrxPayments (PaymentId, TrxId, PaymentModeId, amount, TenderedAmount, TipAmount, CreditCardNumber, NameOnCreditCard, CreditCardExpiry, Reference,
                         CustomerCardProfileId, PaymentDate, SubscriptionAuthorizationMode, site_id) VALUES
    (1, 501, 2, 49.99, 49.99, 5, N'TKN-8842', N'ADA MOREAU', N'1228', N'PSP-88213', N'PRF-1001', '2026-11-02 10:15', N'RECURRING', 1),
    (2, 502, 3, 30, NULL, 0, N'************4242', N'ADA MOREAU', N'1228', N'CC-40117', N'PRF-1001', '2026-11-03 09:00', N'RECURRING', 1),
    (3, 1001, 1, 99, 99, 0, NULL, NULL, NULL, NULL, NULL, '2030-01-08 12:00', NULL, 1),
    (4, 1002, 2, 165, 165, 0, NULL, NULL, NULL, NULL, NULL, '2030-01-09 15:30', NULL, 1);
INSERT INTO AttractionBookings (BookingId, DayAttractionScheduleId, TrxId, LineId, BookedUnits, ExpiryDate, AttractionProductId, site_id) VALUES
    (1, 1, 1001, 1, 4, NULL, 101, 1), (2, 3, 1001, 2, 2, NULL, 101, 1);
INSERT INTO Bookings (BookingId, BookingName, ReservationCode, TrxId, CardId, FromDate, ToDate, Quantity, Status, Remarks, site_id) VALUES
    (1, N'Ada birthday party', N'RSV-1002', 1002, NULL, '2030-01-18 14:00', '2030-01-18 16:00', 12, N'BOOKED', N'Cake at 3 pm', 1);
INSERT INTO TrxReservationSchedule (TrxId, LineId, GuestQuantity, SchedulesId, ScheduleFromDate, ScheduleToDate, Cancelled, FacilityMapId, ScheduleStatus, site_id, CreatedBy, LastUpdatedBy) VALUES
    (1002, 1, 12, 2, '2030-01-18 14:00', '2030-01-18 16:00', 0, 2, N'OPEN', 1, N'example', N'example');
INSERT INTO BookingAttendees (BookingId, Name, Age, Gender, PartyHost, IsActive, CustomerId, TrxId, site_id) VALUES (1, N'Ada Moreau', 9, N'F', 1, 1, 1, 1002, 1);

-- Transaction 1002 is printed as a tax invoice (the POS printer override option 1 of POSPrinterOverrideOptionsDTO.json)
INSERT INTO TrxPOSPrinterOverrideRules (TrxId, POSPrinterId, POSPrinterOverrideRuleId, POSPrinterOverrideOptionId, OptionItemCode, IsActive, site_id, CreatedBy, LastUpdatedBy) VALUES
    (1002, 1, 1, 1, N'Template', 1, 1, N'example', N'example');

-- Voucher jobs: card VOUCHER-01 of customer 2 prices two pizza slices at 1.50 (credit plus consumption of a voucher)
INSERT INTO cards (card_id, card_number, customer_id, credits, courtesy, bonus, time, ticket_count, face_value, issue_date, valid_flag, refund_flag) VALUES
    (4001, N'VOUCHER-01', 2, 0, 0, 0, 0, 0, 0, '2026-12-01', N'Y', N'N');
INSERT INTO CardCreditPlus (CardCreditPlusId, Card_Id, CreditPlus, CreditPlusBalance, CreditPlusType, PeriodFrom, PeriodTo, Remarks, site_id, IsActive) VALUES
    (4001, 4001, 0, 0, N'A', '2026-12-01', '2030-12-31', N'Pizza voucher', 1, 1);
INSERT INTO CardCreditPlusConsumption (PkId, CardCreditPlusId, Productid, DiscountedPrice, ConsumptionBalance, ConsumptionQty, site_id) VALUES
    (4001, 4001, 302, 1.5, 2, 2, 1);

-- Service charge and gratuity jobs: a dinner plate that takes both (ProductsContainerDTO.json), and the site's system products
INSERT INTO product_type (product_type_id, product_type, description, CardSale) VALUES
    (4001, N'SERVICECHARGE', N'Service charge', N'N'), (4002, N'GRATUITY', N'Gratuity', N'N');
INSERT INTO products (product_id, product_name, product_type_id, price, tax_id, TaxInclusivePrice, AllowPriceOverride, ManagerApprovalRequired, WaiverRequired, CardSale, ticket_allowed, vip_card, AutoGenerateCardNumber) VALUES
    (4101, N'Dinner plate', 11, 20, 1, N'N', N'N', N'N', N'N', N'N', N'N', N'N', N'N'),
    (4151, N'Service charge', 4001, 0, NULL, N'N', N'Y', N'N', N'N', N'N', N'N', N'N', N'N'),
    (4152, N'Gratuity', 4002, 0, NULL, N'N', N'Y', N'N', N'N', N'N', N'N', N'N', N'N');

-- Transaction profile jobs: profile 4001 exempts the SGST half of GST (tax 2), profile 4002 the whole VAT (tax 1)
INSERT INTO TrxProfiles (TrxProfileId, ProfileName, VerificationRequired) VALUES (4001, N'SGST exempt', N'N'), (4002, N'VAT exempt', N'N');
INSERT INTO TrxProfileTaxRules (TrxProfileId, TaxId, TaxStructureId, Exempt) VALUES (4001, 2, 3, N'Y'), (4002, 1, NULL, N'Y');

-- Payment modes as the payment mode records (PaymentModeDTO.json) have them; 4 is the round-off mode (the default RoundOffPaymentModeId), 2001 the game card
INSERT INTO PaymentModes (PaymentModeId, PaymentMode, isCash, isCreditCard, isDebitCard, isRoundOff) VALUES
    (1, N'Cash', N'Y', N'N', N'N', N'N'), (2, N'Card (Adyen)', N'N', N'Y', N'N', N'N'), (3, N'Card (CardConnect)', N'N', N'Y', N'N', N'N'), (4, N'Round off', N'N', N'N', N'N', N'Y'),
    (2001, N'Game card', N'N', N'N', N'Y', N'N');

-- Reservation jobs
-- A product that needs two signed waivers (waiver set 3001 of WaiversDTO.json), a party room rental (type RENTAL), a party package
-- under it, a cancellation fee (the cancellation product of facility map 2), and a jump for the party (an attraction).
INSERT INTO product_type (product_type_id, product_type, description, CardSale) VALUES (3001, N'RENTAL', N'Rental', N'N');
INSERT INTO products (product_id, product_name, product_type_id, price, tax_id, TaxInclusivePrice, AllowPriceOverride, ManagerApprovalRequired, WaiverRequired, WaiverSetId,
                      CardSale, ticket_allowed, vip_card, AutoGenerateCardNumber) VALUES
    (3001, N'Jump pass with waiver', 11, 12, 1, N'N', N'N', N'N', N'Y', 3001, N'N', N'N', N'N', N'N'),
    (3011, N'Party room rental', 3001, 100, 1, N'N', N'N', N'N', N'N', NULL, N'N', N'N', N'N', N'N'),
    (3012, N'Party package', 20, 50, 1, N'N', N'N', N'N', N'N', NULL, N'N', N'N', N'N', N'N'),
    (3013, N'Party cancellation fee', 11, 25, 1, N'N', N'N', N'N', N'N', NULL, N'N', N'N', N'N', N'N'),
    (3014, N'Party jump', 19, 10, 1, N'N', N'N', N'N', N'N', NULL, N'N', N'N', N'N', N'N');
-- Reservation 3001 (not yet paid, status BOOKING) of the party room on 2030-01-20 at 14:00 for ten guests: the rental line holds the
-- schedule, the package line is its child, and seventeen jumps are booked that morning at 10:00.
INSERT INTO trx_header (TrxId, TrxDate, TrxAmount, TaxAmount, TrxNetAmount, Trx_No, Status, CustomerId, user_id, POSMachineId, pos_machine, site_id, Remarks,
                        CashAmount, CreditCardAmount, GameCardAmount, OtherPaymentModeAmount) VALUES
    (3001, '2030-01-20 14:00', 352, 32, 352, NULL, N'BOOKING', 3001, 1, 1, N'POS-1', 1, N'Noah birthday, 10 guests', 0, 0, 0, 0);
INSERT INTO trx_lines (TrxId, LineId, product_id, price, quantity, amount, tax_id, tax_percentage, ParentLineId, site_id) VALUES
    (3001, 1, 3011, 100, 1, 110, 1, 10, NULL, 1), (3001, 2, 3012, 50, 1, 55, 1, 10, 1, 1), (3001, 3, 3014, 10, 17, 187, 1, 10, NULL, 1);
INSERT INTO DayAttractionSchedule (DayAttractionScheduleId, AttractionScheduleId, FacilityMapId, ScheduleDate, ScheduleDateTime, ScheduleToDateTime, ScheduleStatus,
                                   IsActive, Source, AttractionPlayId, site_id, CreatedBy, LastUpdatedBy) VALUES
    (3001, 1, 1, '2030-01-20', '2030-01-20 10:00', '2030-01-20 11:00', N'OPEN', 1, N'POS', 1, 1, N'example', N'example');
INSERT INTO AttractionBookings (BookingId, DayAttractionScheduleId, TrxId, LineId, BookedUnits, ExpiryDate, Price, AttractionProductId, Source, site_id) VALUES (3001, 3001, 3001, 3, 17, NULL, 10, 3014, N'POS', 1);
INSERT INTO Bookings (BookingId, BookingName, ReservationCode, TrxId, CardId, FromDate, ToDate, Quantity, Status, Remarks, site_id) VALUES
    (3001, N'Noah birthday party', N'RSV-3001', 3001, NULL, '2030-01-20 14:00', '2030-01-20 16:00', 10, N'BOOKED', NULL, 1);
INSERT INTO TrxReservationSchedule (TrxReservationScheduleId, TrxId, LineId, GuestQuantity, SchedulesId, ScheduleFromDate, ScheduleToDate, Cancelled, FacilityMapId, ScheduleStatus,
                                    site_id, CreatedBy, LastUpdatedBy) VALUES
    (3001, 3001, 1, 10, 2, '2030-01-20 14:00', '2030-01-20 16:00', 0, 2, N'OPEN', 1, N'example', N'example');
INSERT INTO Profile (Id, FirstName, LastName, Gender) VALUES (3001, N'Noah', N'Rossi', N'M'), (3002, N'Mia', N'Chen', N'F');
INSERT INTO customers (customer_id, customer_name, ProfileId, Guid) VALUES
    (3001, N'Noah', 3001, '0f6c1e2a-5d3b-4a7e-9c1f-3001a0b0c0d0'), (3002, N'Mia', 3002, '0f6c1e2a-5d3b-4a7e-9c1f-3002a0b0c0d0');
-- Reservation 3002: a booking whose schedule was never saved
INSERT INTO trx_header (TrxId, TrxDate, TrxAmount, TaxAmount, TrxNetAmount, Trx_No, Status, CustomerId, user_id, POSMachineId, pos_machine, site_id,
                        CashAmount, CreditCardAmount, GameCardAmount, OtherPaymentModeAmount) VALUES
    (3002, '2030-01-20 14:00', 55, 5, 55, NULL, N'BOOKING', 3002, 1, 1, N'POS-1', 1, 0, 0, 0, 0);
INSERT INTO trx_lines (TrxId, LineId, product_id, price, quantity, amount, tax_id, tax_percentage, site_id) VALUES (3002, 1, 3012, 50, 1, 55, 1, 10, 1);
INSERT INTO Bookings (BookingId, BookingName, ReservationCode, TrxId, CardId, FromDate, ToDate, Quantity, Status, Remarks, site_id) VALUES
    (3002, N'Mia birthday party', N'RSV-3002', 3002, NULL, '2030-01-20 14:00', '2030-01-20 16:00', 8, N'BOOKED', NULL, 1);
-- Card 3001 of customer 3001 (a member) and a membership reward: a recharge of three games
INSERT INTO cards (card_id, card_number, customer_id, credits, courtesy, bonus, time, ticket_count, face_value, issue_date, valid_flag, PrimaryCard) VALUES
    (3001, N'M3001', 3001, 5, 0, 0, 0, 0, 0, '2026-10-01 12:00', N'Y', N'Y');
INSERT INTO products (product_id, product_name, product_type_id, price, tax_id, face_value, credits, bonus, courtesy, time, tickets, TaxInclusivePrice,
                      AllowPriceOverride, ManagerApprovalRequired, WaiverRequired, CardSale, ticket_allowed, vip_card, AutoGenerateCardNumber) VALUES
    (3015, N'Member reward games', 16, 8, NULL, 0, 0, 0, 0, 0, 0, N'N', N'N', N'N', N'N', N'Y', N'Y', N'N', N'N');
INSERT INTO productGames (product_game_id, product_id, game_id, quantity, Frequency, EntitlementType) VALUES (3001, 3015, 1, 3, N'N', N'GAMES');

-- Receipt jobs
-- Transaction 2001: two sodas and a trampoline hour, paid in cash at POS-1 (POSMachineDTO.json 2001), receipt and tickets not printed yet
INSERT INTO trx_header (TrxId, TrxDate, TrxAmount, TaxAmount, TrxNetAmount, Trx_No, Status, CustomerId, user_id, POSMachineId, pos_machine, site_id, Remarks,
                        payment_mode, CashAmount, CreditCardAmount, GameCardAmount, OtherPaymentModeAmount) VALUES
    (2001, '2030-01-11 11:00', 22, 2, 22, N'INV-2001', N'CLOSED', 1, 1, 2001, N'POS-1', 1, NULL, 1, 22, 0, 0, 0);
INSERT INTO trx_lines (TrxId, LineId, product_id, price, quantity, amount, tax_id, tax_percentage, site_id) VALUES
    (2001, 1, 301, 2.5, 2, 5.5, 1, 10, 1), (2001, 2, 101, 15, 1, 16.5, 1, 10, 1);
INSERT INTO TrxPayments (PaymentId, TrxId, PaymentModeId, amount, TenderedAmount, TipAmount, PaymentDate, site_id) VALUES
    (2001, 2001, 1, 22, 22, 0, '2030-01-11 11:00', 1);
-- Card 2001 of customer 1 with 50 credits, which pay at the POS in the payment mode 2001 (game card) of PaymentModeDTO.json
INSERT INTO cards (card_id, card_number, customer_id, credits, bonus, courtesy, time, ticket_count, face_value, issue_date, last_update_time, valid_flag, PrimaryCard) VALUES
    (2001, N'GC002001', 1, 50, 0, 0, 0, 0, 0, '2026-01-10 12:00', '2026-01-10 12:00', 'Y', 'Y');
-- Transaction 2002: the open delivery order 2001 of two pizza slices for Ben, dispensed (2001) with rider 2001 assigned (delivery details 2001)
INSERT INTO users (user_id, username) VALUES (2001, N'rider.sam'), (2002, N'rider.kim');
INSERT INTO orderHeader (OrderId, OrderStatus, CustomerName, POSMachineId, UserId, TransactionOrderTypeId) VALUES (2001, N'OPEN', N'Ben', 2001, 1, 1);
INSERT INTO trx_header (TrxId, TrxDate, TrxAmount, TaxAmount, TrxNetAmount, Trx_No, Status, CustomerId, user_id, POSMachineId, pos_machine, site_id, OrderId,
                        CashAmount, CreditCardAmount, GameCardAmount, OtherPaymentModeAmount) VALUES
    (2002, '2030-01-12 18:00', 9.44, 1.44, 9.44, N'INV-2002', N'OPEN', 2, 1, 2001, N'POS-1', 1, 2001, 0, 0, 0, 0);
INSERT INTO trx_lines (TrxId, LineId, product_id, price, quantity, amount, tax_id, tax_percentage, site_id) VALUES (2002, 1, 302, 4, 2, 9.44, 2, 18, 1);
INSERT INTO TransactionOrderDispensing (TransactionOrderDispensingId, TrxId) VALUES (2001, 2002);
INSERT INTO TransactionDeliveryDetails (TransactionDeliveryDetailsId, TransactionOrderDispensingId, RiderId, IsActive, site_id, CreatedBy, LastUpdatedBy) VALUES
    (2001, 2001, 2001, 1, 1, N'example', N'example');
-- Transaction 2003: a play card and a recharge sold online for Ben on the temp cards T0002003 and T0002004 (cards 2002 and 2003),
-- to be executed at the POS onto physical cards
INSERT INTO cards (card_id, card_number, customer_id, credits, bonus, courtesy, time, ticket_count, face_value, issue_date, last_update_time, valid_flag, PrimaryCard) VALUES
    (2002, N'T0002003', 2, 20, 5, 0, 0, 0, 2, '2026-01-10 12:00', '2026-01-10 12:00', 'Y', 'Y'),
    (2003, N'T0002004', 2, 10, 0, 0, 0, 0, 0, '2026-01-10 12:00', '2026-01-10 12:00', 'Y', 'N');
INSERT INTO trx_header (TrxId, TrxDate, TrxAmount, TaxAmount, TrxNetAmount, Trx_No, Status, CustomerId, user_id, POSMachineId, pos_machine, site_id,
                        payment_mode, CashAmount, CreditCardAmount, GameCardAmount, OtherPaymentModeAmount) VALUES
    (2003, '2030-01-12 09:00', 30, 0, 30, N'WEB-2003', N'CLOSED', 2, 1, 2001, N'POS-1', 1, 2, 0, 30, 0, 0);
INSERT INTO trx_lines (TrxId, LineId, product_id, price, quantity, amount, card_id, card_number, credits, bonus, site_id) VALUES
    (2003, 1, 311, 20, 1, 20, 2002, N'T0002003', 20, 5, 1), (2003, 2, 312, 10, 1, 10, 2003, N'T0002004', 10, 0, 1);

-- Check-in, waiver and locker records (kept in their tables by the stand-ins)
-- The waivers customers have signed (once CustomerSignedWaiverDTO.json): Noah (3001) the jump rules and the liability waiver of waiver
-- set 3001, Mia (3002) the jump rules, expired.
INSERT INTO CustomerSignedWaiver (CustomerSignedWaiverId, SignedFor, WaiverSetDetailId, WaiverFileName, ExpiryDate, IsActive) VALUES
    (3001, 3001, 3001, N'jump-rules-noah.pdf', NULL, 1), (3002, 3001, 3002, N'liability-noah.pdf', '2030-12-31', 1), (3003, 3002, 3001, N'jump-rules-mia.pdf', '2026-06-30', 1);
-- Noah attends his party (reservation 3001); his two signed waivers are mapped to the party's jumps (line 3).
INSERT INTO BookingAttendees (Id, BookingId, Name, Age, Gender, PartyHost, IsActive, CustomerId, TrxId, site_id) VALUES (6001, 3001, N'Noah Rossi', 10, N'M', 1, 1, 3001, 3001, 1);
INSERT INTO WaiversSigned (WaiverSignedId, TrxId, LineId, WaiverSetDetailId, CustomerSignedWaiverId, IsActive, site_id) VALUES
    (6001, 3001, 3, 3001, 3001, 1, -1), (6002, 3001, 3, 3002, 3002, 1, -1);
-- A play card that issues a notification tag (profile 6001) with its sale.
INSERT INTO products (product_id, product_name, product_type_id, price, tax_id, face_value, credits, bonus, courtesy, time, tickets, TaxInclusivePrice,
                      AllowPriceOverride, ManagerApprovalRequired, WaiverRequired, CardSale, ticket_allowed, vip_card, AutoGenerateCardNumber, IssueNotificationDevice, NotificationTagProfileId) VALUES
    (6001, N'Play card with tag', 12, 20, NULL, 2, 20, 0, 0, 0, 0, N'N', N'N', N'N', N'N', N'Y', N'Y', N'N', N'N', 1, 6001);

-- Rental jobs (ids 9001-9099): a bouncy castle rental (type RENTAL, price 60 of which 20 is its deposit, face_value), taken from the
-- stock of inventory code CASTLE (two castles), the rental deposit product (type DEPOSIT, the default rentalDepositProductId) and the
-- rental return (type RENTAL_RETURN), whose line refunds the deposit.
INSERT INTO product_type (product_type_id, product_type, description, CardSale) VALUES (9001, N'DEPOSIT', N'Deposit', N'N'), (9002, N'RENTAL_RETURN', N'Rental return', N'N');
INSERT INTO products (product_id, product_name, product_type_id, price, tax_id, face_value, InventoryProductCode, TaxInclusivePrice, AllowPriceOverride, ManagerApprovalRequired,
                      WaiverRequired, CardSale, ticket_allowed, vip_card, AutoGenerateCardNumber) VALUES
    (9001, N'Bouncy castle rental', 3001, 60, 1, 20, N'CASTLE', N'N', N'N', N'N', N'N', N'N', N'N', N'N', N'N'),
    (9002, N'Rental deposit', 9001, 0, NULL, NULL, NULL, N'N', N'Y', N'N', N'N', N'N', N'N', N'N', N'N'),
    (9003, N'Rental return', 9002, 0, NULL, NULL, NULL, N'N', N'Y', N'N', N'N', N'N', N'N', N'N', N'N');
INSERT INTO InventoryStock (InventoryStockId, ProductCode, SiteId, Quantity) VALUES (9001, N'CASTLE', 1, 2);

-- Records the library reads back in a later run: the phones and e-mails of customers 3001 and 3002, the coupon sets
-- WELCOME5 (1) and SUMMER2025 (2, expired) of the discount 5, and the invoice series 1 (INV-, last number 1000)
INSERT INTO contact (Id, ProfileId, ContactTypeId, Attribute1, IsActive) VALUES
    (5001, 3001, 1, ENCRYPTBYPASSPHRASE(N'example-passphrase', N'+1 415 555 3001'), 1), (5002, 3001, 2, ENCRYPTBYPASSPHRASE(N'example-passphrase', N'noah@example.com'), 1),
    (5003, 3002, 1, ENCRYPTBYPASSPHRASE(N'example-passphrase', N'+1 415 555 3002'), 1), (5004, 3002, 2, ENCRYPTBYPASSPHRASE(N'example-passphrase', N'mia@example.com'), 1);
INSERT INTO DiscountCoupons (CouponSetId, DiscountId, FromNumber, StartDate, ExpiryDate, Count, UsedCount, IsActive) VALUES
    (1, 5, N'WELCOME5', '2026-01-01', '2030-12-31 23:59:59', 100, 0, 1), (2, 5, N'SUMMER2025', '2025-06-01', '2025-08-31 23:59:59', 100, 0, 1);
INSERT INTO InvoiceSequenceSetup (InvoiceSequenceSetupId, Prefix, CurrentValue, EndNumber, ExpiryDate) VALUES (1, N'INV-', 1000, 999999, NULL);

-- POS calls on a transaction
-- Transaction 8001: two sodas paid in cash at POS-1, to be reopened; 8002: a pending sale the POS cancelled, to be abandoned;
-- 8003: a paid pizza slice of Noah, whose receipt is reprinted and whose purchase message is built
INSERT INTO trx_header (TrxId, TrxDate, TrxAmount, TaxAmount, TrxNetAmount, Trx_No, Status, CustomerId, user_id, POSMachineId, pos_machine, site_id,
                        payment_mode, CashAmount, CreditCardAmount, GameCardAmount, OtherPaymentModeAmount, PrintCount) VALUES
    (8001, '2030-01-15 12:00', 5.5, 0.5, 5.5, N'INV-8001', N'CLOSED', 1, 1, 2001, N'POS-1', 1, 1, 5.5, 0, 0, 0, 1),
    (8002, '2030-01-15 12:30', 2.75, 0.25, 2.75, NULL, N'CANCELLED', NULL, 1, 2001, N'POS-1', 1, NULL, 0, 0, 0, 0, NULL),
    (8003, '2030-01-15 13:00', 4.72, 0.72, 4.72, N'INV-8003', N'CLOSED', 3001, 1, 2001, N'POS-1', 1, 1, 4.72, 0, 0, 0, 1);
INSERT INTO trx_lines (TrxId, LineId, product_id, price, quantity, amount, tax_id, tax_percentage, site_id) VALUES
    (8001, 1, 301, 2.5, 2, 5.5, 1, 10, 1), (8002, 1, 301, 2.5, 1, 2.75, 1, 10, 1), (8003, 1, 302, 4, 1, 4.72, 2, 18, 1);
INSERT INTO TrxPayments (PaymentId, TrxId, PaymentModeId, amount, TenderedAmount, TipAmount, PaymentDate, site_id) VALUES
    (8001, 8001, 1, 5.5, 5.5, 0, '2030-01-15 12:00', 1), (8003, 8003, 1, 4.72, 4.72, 0, '2030-01-15 13:00', 1);
-- Transaction 8004: an open order whose pizza slices and first soda went to the kitchen (a kitchen order ticket printed), the second soda not yet
INSERT INTO trx_header (TrxId, TrxDate, TrxAmount, TaxAmount, TrxNetAmount, Trx_No, Status, CustomerId, user_id, POSMachineId, pos_machine, site_id,
                        CashAmount, CreditCardAmount, GameCardAmount, OtherPaymentModeAmount) VALUES
    (8004, '2030-01-15 18:00', 14.94, 1.94, 14.94, N'INV-8004', N'OPEN', 2, 1, 2001, N'POS-1', 1, 0, 0, 0, 0);
INSERT INTO trx_lines (TrxId, LineId, product_id, price, quantity, amount, tax_id, tax_percentage, KOTPrintCount, site_id) VALUES
    (8004, 1, 302, 4, 2, 9.44, 2, 18, 1, 1), (8004, 2, 301, 2.5, 1, 2.75, 1, 10, 1, 1), (8004, 3, 301, 2.5, 1, 2.75, 1, 10, NULL, 1);
-- Transaction 8005: two sodas paid by credit card (payment mode 2, Adyen), to be reversed with the card payment refunded
INSERT INTO trx_header (TrxId, TrxDate, TrxAmount, TaxAmount, TrxNetAmount, Trx_No, Status, CustomerId, user_id, POSMachineId, pos_machine, site_id,
                        payment_mode, CashAmount, CreditCardAmount, GameCardAmount, OtherPaymentModeAmount) VALUES
    (8005, '2030-01-15 19:00', 5.5, 0.5, 5.5, N'INV-8005', N'CLOSED', 1, 1, 2001, N'POS-1', 1, 2, 0, 5.5, 0, 0);
INSERT INTO trx_lines (TrxId, LineId, product_id, price, quantity, amount, tax_id, tax_percentage, site_id) VALUES (8005, 1, 301, 2.5, 2, 5.5, 1, 10, 1);
INSERT INTO TrxPayments (PaymentId, TrxId, PaymentModeId, amount, TenderedAmount, TipAmount, CreditCardNumber, NameOnCreditCard, Reference, PaymentDate, site_id) VALUES
    (8005, 8005, 2, 5.5, 5.5, 0, N'************1111', N'ADA MOREAU', N'PSP-8005', '2030-01-15 19:00', 1);
-- Card LOYAL-8001 of Mia (customer 3002): its consumption rule prices a soda (301) at 1.00, a hundred times
INSERT INTO cards (card_id, card_number, customer_id, credits, courtesy, bonus, time, ticket_count, face_value, issue_date, valid_flag, refund_flag, PrimaryCard) VALUES
    (8001, N'LOYAL-8001', 3002, 0, 0, 0, 0, 0, 0, '2029-12-01', N'Y', N'N', N'Y');
INSERT INTO CardCreditPlus (CardCreditPlusId, Card_Id, CreditPlus, CreditPlusBalance, CreditPlusType, PeriodFrom, PeriodTo, Remarks, site_id, IsActive) VALUES
    (8001, 8001, 0, 0, N'A', '2029-12-01', '2030-12-31', N'Soda offer', 1, 1);
INSERT INTO CardCreditPlusConsumption (PkId, CardCreditPlusId, Productid, DiscountedPrice, ConsumptionBalance, ConsumptionQty, site_id) VALUES
    (8001, 8001, 301, 1, 100, 100, 1);
-- Reservation 8101 of Ben on 2030-01-16 at 14:00: the party package (a booking product) with the sodas and pizza slices of the package
-- (combo entries 8001 and 8002 of ComboProductDTO.json) and ten party jumps added (combo entry 8003)
INSERT INTO trx_header (TrxId, TrxDate, TrxAmount, TaxAmount, TrxNetAmount, Trx_No, Status, CustomerId, user_id, POSMachineId, pos_machine, site_id, Remarks,
                        CashAmount, CreditCardAmount, GameCardAmount, OtherPaymentModeAmount) VALUES
    (8101, '2030-01-16 14:00', 165, 15, 165, NULL, N'BOOKING', 2, 1, 2001, N'POS-1', 1, N'Ben birthday, 10 guests', 0, 0, 0, 0);
INSERT INTO trx_lines (TrxId, LineId, product_id, price, quantity, amount, tax_id, tax_percentage, ParentLineId, comboProductId, Remarks, site_id) VALUES
    (8101, 1, 3012, 50, 1, 55, 1, 10, NULL, NULL, NULL, 1), (8101, 2, 301, 0, 10, 0, 1, 10, 1, 8001, N'Served cold', 1),
    (8101, 3, 302, 0, 4, 0, 2, 18, 1, 8002, NULL, 1), (8101, 4, 3014, 10, 10, 110, 1, 10, 1, 8003, NULL, 1);
INSERT INTO Bookings (BookingId, BookingName, ReservationCode, TrxId, CardId, FromDate, ToDate, Quantity, Status, Remarks, site_id) VALUES
    (8101, N'Ben birthday party', N'RSV-8101', 8101, NULL, '2030-01-16 14:00', '2030-01-16 16:00', 10, N'BOOKED', NULL, 1);

-- Card entitlement jobs (ids 7000-7999, and card 1 of customer 1, moved here from AccountDTO.json with its id): POS task types, a variable card, cards with credit plus, an online sale whose temp card holds
-- entitlements, locker deposits
INSERT INTO task_type (task_type_id, task_type) VALUES (7001, N'SPECIALPRICING'), (7002, N'SALESRETURNEXCHANGE'), (7003, N'BALANCETRANSFER'), (7004, N'LINKCHILDCARD'),
    (7005, N'CONSOLIDATE'), (7006, N'TRANSFERCARD'), (7007, N'CONVERTCREDITSFORTIME');
INSERT INTO cards (card_id, card_number, customer_id, credits, bonus, courtesy, time, ticket_count, face_value, issue_date, last_update_time, valid_flag, PrimaryCard) VALUES
    (1, N'A1B2C3D4', 1, 25, 5, 0, 0, 0, 0, '2026-01-10 12:00', '2026-01-10 12:00', 'Y', 'Y');
-- A gift card of variable amount (loaded as card balance credit plus), a locker with a deposit of 5 (the default LockerDepositProductId 7002) and its return
INSERT INTO product_type (product_type_id, product_type, description, CardSale) VALUES
    (7001, N'VARIABLECARD', N'Variable card', N'Y'), (7002, N'LOCKERDEPOSIT', N'Locker deposit', N'N'), (7003, N'LOCKER_RETURN', N'Locker return', N'N');
INSERT INTO products (product_id, product_name, product_type_id, price, tax_id, face_value, credits, bonus, courtesy, time, tickets, TaxInclusivePrice,
                      AllowPriceOverride, ManagerApprovalRequired, WaiverRequired, CardSale, ticket_allowed, vip_card, AutoGenerateCardNumber) VALUES
    (7001, N'Gift card', 7001, 0, NULL, 0, 1, 0, 0, 0, 0, N'N', N'Y', N'N', N'N', N'Y', N'Y', N'N', N'N'),
    (7002, N'Locker deposit', 7002, 0, NULL, NULL, NULL, NULL, NULL, NULL, NULL, N'N', N'Y', N'N', N'N', N'N', N'N', N'N', N'N'),
    (7003, N'Locker with deposit', 15, 3, 1, 5, NULL, NULL, NULL, NULL, NULL, N'N', N'N', N'N', N'N', N'N', N'N', N'N', N'N'),
    (7004, N'Locker return', 7003, 0, NULL, NULL, NULL, NULL, NULL, NULL, NULL, N'N', N'N', N'N', N'N', N'N', N'N', N'N', N'N');
-- Cards GC007001 (the README's) and GC007002 of customer 1 with 20 of card balance credit plus (CARDLOAD) and no credits
INSERT INTO cards (card_id, card_number, customer_id, credits, bonus, courtesy, time, ticket_count, face_value, issue_date, last_update_time, valid_flag, PrimaryCard) VALUES
    (7001, N'GC007001', 1, 0, 0, 0, 0, 0, 0, '2026-01-10 12:00', '2026-01-10 12:00', 'Y', 'N'),
    (7002, N'GC007002', 1, 0, 0, 0, 0, 0, 0, '2026-01-10 12:00', '2026-01-10 12:00', 'Y', 'N');
INSERT INTO CardCreditPlus (CardCreditPlusId, Card_Id, CreditPlus, CreditPlusBalance, CreditPlusType, PeriodFrom, PeriodTo, ExtendOnReload, Remarks, site_id, IsActive) VALUES
    (7001, 7001, 20, 20, N'A', '2026-01-01', '2030-12-31', N'N', N'Gift card balance', 1, 1),
    (7002, 7002, 20, 20, N'A', '2026-01-01', '2030-12-31', N'N', N'Gift card balance', 1, 1);
-- Transaction 7001: a play card sold online for Ben on the temp card T0007001 (card 7003), which holds its games, a credit plus and a
-- discount, to be executed onto the issued card GC007004 (card 7004, no entitlements) with trx-execute-online 7001 GC007004
INSERT INTO cards (card_id, card_number, customer_id, credits, bonus, courtesy, time, ticket_count, face_value, issue_date, last_update_time, valid_flag, PrimaryCard) VALUES
    (7003, N'T0007001', 2, 20, 5, 0, 0, 0, 2, '2026-01-10 12:00', '2026-01-10 12:00', 'Y', 'N'),
    (7004, N'GC007004', 2, 10, 0, 0, 0, 0, 0, '2026-01-10 12:00', '2026-01-10 12:00', 'Y', 'N');
INSERT INTO trx_header (TrxId, TrxDate, TrxAmount, TaxAmount, TrxNetAmount, Trx_No, Status, CustomerId, user_id, POSMachineId, pos_machine, site_id,
                        payment_mode, CashAmount, CreditCardAmount, GameCardAmount, OtherPaymentModeAmount) VALUES
    (7001, '2030-01-14 09:00', 20, 0, 20, N'WEB-7001', N'CLOSED', 2, 1, 2001, N'POS-1', 1, 2, 0, 20, 0, 0);
INSERT INTO trx_lines (TrxId, LineId, product_id, price, quantity, amount, card_id, card_number, credits, bonus, site_id) VALUES
    (7001, 1, 311, 20, 1, 20, 7003, N'T0007001', 20, 5, 1);
INSERT INTO cardGames (card_game_id, card_id, game_id, quantity, BalanceGames, Frequency, TrxId, TrxLineId, EntitlementType, IsActive, site_id) VALUES
    (7001, 7003, 1, 5, 5, N'N', 7001, 1, N'GAMES', 1, 1);
INSERT INTO CardCreditPlus (CardCreditPlusId, Card_Id, CreditPlus, CreditPlusBalance, CreditPlusType, PeriodFrom, PeriodTo, ExtendOnReload, Remarks, TrxId, LineId, site_id, IsActive) VALUES
    (7003, 7003, 10, 10, N'A', '2026-01-01', '2030-12-31', N'N', N'Online bonus balance', 7001, 1, 1, 1);
INSERT INTO cardDiscounts (CardDiscountId, card_id, discount_id, TransactionId, LineId, Expiry_Date, active_flag, ValidityStatus) VALUES
    (7001, 7003, 2, 7001, 1, '2030-12-31', N'Y', N'DATE_RANGE');
-- Transaction 7002: the same online sale on the temp card T0007002 (card 7006), to be executed onto a card not yet issued
INSERT INTO cards (card_id, card_number, customer_id, credits, bonus, courtesy, time, ticket_count, face_value, issue_date, last_update_time, valid_flag, PrimaryCard) VALUES
    (7006, N'T0007002', 2, 20, 5, 0, 0, 0, 2, '2026-01-10 12:00', '2026-01-10 12:00', 'Y', 'N');
INSERT INTO trx_header (TrxId, TrxDate, TrxAmount, TaxAmount, TrxNetAmount, Trx_No, Status, CustomerId, user_id, POSMachineId, pos_machine, site_id,
                        payment_mode, CashAmount, CreditCardAmount, GameCardAmount, OtherPaymentModeAmount) VALUES
    (7002, '2030-01-14 09:30', 20, 0, 20, N'WEB-7002', N'CLOSED', 2, 1, 2001, N'POS-1', 1, 2, 0, 20, 0, 0);
INSERT INTO trx_lines (TrxId, LineId, product_id, price, quantity, amount, card_id, card_number, credits, bonus, site_id) VALUES
    (7002, 1, 311, 20, 1, 20, 7006, N'T0007002', 20, 5, 1);
INSERT INTO cardGames (card_game_id, card_id, game_id, quantity, BalanceGames, Frequency, TrxId, TrxLineId, EntitlementType, IsActive, site_id) VALUES
    (7002, 7006, 1, 5, 5, N'N', 7002, 1, N'GAMES', 1, 1);
INSERT INTO CardCreditPlus (CardCreditPlusId, Card_Id, CreditPlus, CreditPlusBalance, CreditPlusType, PeriodFrom, PeriodTo, ExtendOnReload, Remarks, TrxId, LineId, site_id, IsActive) VALUES
    (7004, 7006, 10, 10, N'A', '2026-01-01', '2030-12-31', N'N', N'Online bonus balance', 7002, 1, 1, 1);
INSERT INTO cardDiscounts (CardDiscountId, card_id, discount_id, TransactionId, LineId, Expiry_Date, active_flag, ValidityStatus) VALUES
    (7002, 7006, 2, 7002, 1, '2030-12-31', N'Y', N'DATE_RANGE');
-- Card GC007005 of customer 1, for lockers with a deposit
INSERT INTO cards (card_id, card_number, customer_id, credits, bonus, courtesy, time, ticket_count, face_value, issue_date, last_update_time, valid_flag, PrimaryCard) VALUES
    (7005, N'GC007005', 1, 0, 0, 0, 0, 0, 0, '2026-01-10 12:00', '2026-01-10 12:00', 'Y', 'N');
-- Two seats of the jump zone (facility 11), for attraction bookings with seats
INSERT INTO FacilitySeats (SeatId, SeatName, FacilityId) VALUES (7001, N'Trampoline A', 11), (7002, N'Trampoline B', 11);

-- Check-out, pause and resume jobs (ids 9501-9599): the product type CHECK-OUT; a play zone check-out (9501), a pause
-- (9502, a CHECK-OUT product whose PauseType in ProductsContainerDTO.json is Pause) and a resume (9503, a CHECK-IN product of
-- PauseType UnPause), at no charge. Transaction 9501 sold four play zone check-ins on 2030-01-15 (check-in 9501, a detail per
-- guest and line): Tag 9501 and Tag 9502 checked in, Tag 9503 paused, Tag 9504 not yet checked in at the gate (PENDING).
INSERT INTO product_type (product_type_id, product_type, description, CardSale) VALUES (9501, N'CHECK-OUT', N'Check-out', N'N');
INSERT INTO products (product_id, product_name, product_type_id, price, tax_id, face_value, credits, bonus, courtesy, time, tickets, TaxInclusivePrice,
                      AllowPriceOverride, ManagerApprovalRequired, WaiverRequired, CardSale, ticket_allowed, vip_card, AutoGenerateCardNumber) VALUES
    (9501, N'Play zone check-out', 9501, 0, NULL, NULL, NULL, NULL, NULL, NULL, NULL, N'N', N'N', N'N', N'N', N'N', N'N', N'N', N'N'),
    (9502, N'Play zone pause', 9501, 0, NULL, NULL, NULL, NULL, NULL, NULL, NULL, N'N', N'N', N'N', N'N', N'N', N'N', N'N', N'N'),
    (9503, N'Play zone resume', 14, 0, NULL, NULL, NULL, NULL, NULL, NULL, NULL, N'N', N'N', N'N', N'N', N'N', N'N', N'N', N'N');
INSERT INTO trx_header (TrxId, TrxDate, TrxAmount, TaxAmount, TrxNetAmount, Trx_No, Status, CustomerId, user_id, POSMachineId, pos_machine, site_id,
                        payment_mode, CashAmount, CreditCardAmount, GameCardAmount, OtherPaymentModeAmount) VALUES
    (9501, '2030-01-15 10:00', 35.2, 3.2, 35.2, N'INV-9501', N'CLOSED', NULL, 1, 2001, N'POS-1', 1, 1, 35.2, 0, 0, 0);
INSERT INTO trx_lines (TrxId, LineId, product_id, price, quantity, amount, tax_id, tax_percentage, site_id) VALUES
    (9501, 1, 321, 8, 1, 8.8, 1, 10, 1), (9501, 2, 321, 8, 1, 8.8, 1, 10, 1), (9501, 3, 321, 8, 1, 8.8, 1, 10, 1), (9501, 4, 321, 8, 1, 8.8, 1, 10, 1);
INSERT INTO TrxPayments (PaymentId, TrxId, PaymentModeId, amount, TenderedAmount, TipAmount, PaymentDate, site_id) VALUES (9501, 9501, 1, 35.2, 35.2, 0, '2030-01-15 10:00', 1);
INSERT INTO CheckIns (CheckInId, CheckInTrxId, CardId, AccountNumber, AllowedTimeInMinutes) VALUES (9501, 9501, -1, NULL, 0);
INSERT INTO CheckInDetails (CheckInDetailId, CheckInId, CardId, Detail, Status, CheckInTime, CheckOutTime, CheckInTrxId, CheckInTrxLineId, CheckOutTrxId, TrxLineId) VALUES
    (9501, 9501, -1, N'Tag 9501', N'CHECKEDIN', '2030-01-15 10:00', NULL, 9501, 1, -1, -1), (9502, 9501, -1, N'Tag 9502', N'CHECKEDIN', '2030-01-15 10:00', NULL, 9501, 2, -1, -1),
    (9503, 9501, -1, N'Tag 9503', N'PAUSED', '2030-01-15 10:00', NULL, 9501, 3, -1, -1), (9504, 9501, -1, N'Tag 9504', N'PENDING', NULL, NULL, 9501, 4, -1, -1);

-- Locker return and variable card jobs (ids 9800-9999): card GC009801 of customer 1 holds locker 9801 with its deposit of 5, sold in
-- transaction 9801 (the locker deposit line 1 and the locker line 2 of product 7003, paid in cash), for trx-locker-return 7004 GC009801;
-- a gift card of variable amount, tax inclusive, that loads 2 credits of card balance a unit of its net price (product 9801), and the
-- issued card GC009802 with no entitlements, for trx-card GC009802 9801 1 22; card GC009803 for its test
INSERT INTO cards (card_id, card_number, customer_id, credits, bonus, courtesy, time, ticket_count, face_value, issue_date, last_update_time, valid_flag, PrimaryCard) VALUES
    (9801, N'GC009801', 1, 0, 0, 0, 0, 0, 0, '2026-01-10 12:00', '2026-01-10 12:00', 'Y', 'N'),
    (9802, N'GC009802', 1, 0, 0, 0, 0, 0, 0, '2026-01-10 12:00', '2026-01-10 12:00', 'Y', 'N'),
    (9803, N'GC009803', 1, 0, 0, 0, 0, 0, 0, '2026-01-10 12:00', '2026-01-10 12:00', 'Y', 'N');
INSERT INTO trx_header (TrxId, TrxDate, TrxAmount, TaxAmount, TrxNetAmount, Trx_No, Status, CustomerId, user_id, POSMachineId, pos_machine, site_id,
                        payment_mode, CashAmount, CreditCardAmount, GameCardAmount, OtherPaymentModeAmount) VALUES
    (9801, '2030-01-14 10:00', 5, 0, 5, N'LCK-9801', N'CLOSED', 1, 1, 2001, N'POS-1', 1, 1, 5, 0, 0, 0);
INSERT INTO trx_lines (TrxId, LineId, product_id, price, quantity, amount, card_id, card_number, tax_id, tax_percentage, site_id) VALUES
    (9801, 1, 7002, 5, 1, 5, 9801, N'GC009801', NULL, 0, 1), (9801, 2, 7003, 0, 1, 0, 9801, N'GC009801', 1, 10, 1);
INSERT INTO TrxPayments (PaymentId, TrxId, PaymentModeId, amount, TenderedAmount, TipAmount, PaymentDate, site_id) VALUES
    (9801, 9801, 1, 5, 5, 0, '2030-01-14 10:00', 1);
INSERT INTO LockerAllocation (Id, LockerId, TrxId, TrxLineId, cardId, cardNumber, ValidFromTime, ValidToTime, Refunded) VALUES
    (9801, 9801, 9801, 2, 9801, N'GC009801', '2030-01-14 10:00', '2030-01-20 22:00', 0);
INSERT INTO products (product_id, product_name, product_type_id, price, tax_id, face_value, credits, bonus, courtesy, time, tickets, TaxInclusivePrice,
                      AllowPriceOverride, ManagerApprovalRequired, WaiverRequired, CardSale, ticket_allowed, vip_card, AutoGenerateCardNumber) VALUES
    (9801, N'Gift card 2 credits a unit', 7001, 0, 1, 0, 2, 0, 0, 0, 0, N'Y', N'Y', N'N', N'N', N'Y', N'Y', N'N', N'N');

-- Event code jobs (ids 9201-9299): a climbing pass that needs the climbing waiver (waiver 9201 of waiver set 9201, WaiverSetDTO.json and
-- WaiversDTO.json), which Noah (3001) has signed (9201); transaction 9201, an online sale of two passes for 2030-01-19 11:00 found by its
-- OTP 92019201, both passes still waiting for a signature
INSERT INTO products (product_id, product_name, product_type_id, price, tax_id, TaxInclusivePrice, AllowPriceOverride, ManagerApprovalRequired, WaiverRequired, WaiverSetId,
                      CardSale, ticket_allowed, vip_card, AutoGenerateCardNumber) VALUES
    (9201, N'Climbing pass with waiver', 11, 14, 1, N'N', N'N', N'N', N'Y', 9201, N'N', N'N', N'N', N'N');
INSERT INTO CustomerSignedWaiver (CustomerSignedWaiverId, SignedFor, WaiverSetDetailId, WaiverFileName, ExpiryDate, IsActive) VALUES (9201, 3001, 9201, N'climbing-noah.pdf', NULL, 1);
INSERT INTO trx_header (TrxId, TrxDate, TrxAmount, TaxAmount, TrxNetAmount, Trx_No, Status, CustomerId, user_id, POSMachineId, pos_machine, site_id,
                        payment_mode, CashAmount, CreditCardAmount, GameCardAmount, OtherPaymentModeAmount, TransactionOTP) VALUES
    (9201, '2030-01-19 11:00', 30.8, 2.8, 30.8, N'WEB-9201', N'CLOSED', 3001, 1, 2001, N'POS-1', 1, 2, 0, 30.8, 0, 0, N'92019201');
INSERT INTO trx_lines (TrxId, LineId, product_id, price, quantity, amount, tax_id, tax_percentage, site_id) VALUES
    (9201, 1, 9201, 14, 1, 15.4, 1, 10, 1), (9201, 2, 9201, 14, 1, 15.4, 1, 10, 1);
INSERT INTO WaiversSigned (WaiverSignedId, TrxId, LineId, WaiverSetDetailId, CustomerSignedWaiverId, IsActive, site_id) VALUES
    (9201, 9201, 1, 9201, -1, 1, -1), (9202, 9201, 2, 9201, -1, 1, -1);

-- Registration bonus and card surcharge jobs (ids 9401-9499): Liv (customer 9401) signed up at the kiosk on 2030-01-14 with the card
-- GC009401 issued to her with no balance, for customer-registration-bonus 9401 GC009401 (the default LOAD_PRODUCT_ON_REGISTRATION 312
-- loads 10 credits), and GC009402 for its test; the credit card surcharge product (type CREDITCARDSURCHARGE), the default CreditCardSurchargeProductId
INSERT INTO Profile (Id, FirstName, LastName) VALUES (9401, N'Liv', N'Berg');
INSERT INTO customers (customer_id, customer_name, ProfileId, Guid) VALUES (9401, N'Liv', 9401, '3f6c1e2a-9b47-4d05-8e1a-5c2d7b9f9401');
INSERT INTO cards (card_id, card_number, customer_id, credits, bonus, courtesy, time, ticket_count, face_value, issue_date, valid_flag, PrimaryCard) VALUES
    (9401, N'GC009401', 9401, 0, 0, 0, 0, 0, 0, '2030-01-14 09:00', 'Y', 'Y'), (9402, N'GC009402', 9401, 0, 0, 0, 0, 0, 0, '2030-01-14 09:00', 'Y', 'N');
INSERT INTO product_type (product_type_id, product_type, description, CardSale) VALUES (9401, N'CREDITCARDSURCHARGE', N'Credit card surcharge', N'N');
INSERT INTO products (product_id, product_name, product_type_id, price, tax_id, TaxInclusivePrice, AllowPriceOverride, ManagerApprovalRequired, WaiverRequired, CardSale, ticket_allowed, vip_card, AutoGenerateCardNumber) VALUES
    (9401, N'Credit card surcharge', 9401, 0, NULL, N'N', N'Y', N'N', N'N', N'N', N'N', N'N', N'N');

-- Subscription sale job (ids 9301-9399): the monthly jump pass (product 9301), sold as a subscription of three monthly cycles of 30 paid a
-- cycle at a time (ProductSubscriptionDTO.json); customer 9301 with her phone and e-mail, whose credit card is stored (CustomerCreditCardsDTO.json:
-- card profile PRF-9301, token TKN-9301) from an earlier card payment, the gateway's record of it (response 9301); the credit card payment
-- mode 9301 through CardConnect (PaymentModeDTO.json)
INSERT INTO products (product_id, product_name, product_type_id, price, tax_id) VALUES (9301, N'Monthly jump pass', 11, 30, 1);
INSERT INTO Profile (Id, FirstName, LastName) VALUES (9301, N'Lena', N'Fischer');
INSERT INTO customers (customer_id, customer_name, ProfileId, Guid) VALUES (9301, N'Lena', 9301, '9c3e5a71-2b4d-4e8f-a1c6-930193019301');
INSERT INTO contact (Id, ProfileId, ContactTypeId, Attribute1, IsActive) VALUES
    (9301, 9301, 1, ENCRYPTBYPASSPHRASE(N'example-passphrase', N'+1 415 555 9301'), 1), (9302, 9301, 2, ENCRYPTBYPASSPHRASE(N'example-passphrase', N'lena@example.com'), 1);
INSERT INTO CCTransactionsPGW (ResponseID, CustomerCardProfileId, TokenID, site_id) VALUES (9301, N'PRF-9301', N'TKN-9301', 1);
INSERT INTO PaymentModes (PaymentModeId, PaymentMode, isCash, isCreditCard, isDebitCard, isRoundOff) VALUES (9301, N'Credit card (CardConnect)', N'N', N'Y', N'N', N'N');

-- A product sold at most three a day (MaxQtyPerDay): the souvenir cup 9601
INSERT INTO products (product_id, product_name, product_type_id, price, tax_id, MaxQtyPerDay) VALUES (9601, N'Souvenir cup', 11, 5, 1, 3);
