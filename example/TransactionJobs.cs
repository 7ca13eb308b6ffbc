using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Meldavel.Core.GenericUtilities;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Customer;
using Meldavel.Fennetix.Customer.Accounts;
using Meldavel.Fennetix.Device.Lockers;
using Meldavel.Fennetix.Device.PaymentGateway;
using Meldavel.Fennetix.Discounts;
using Meldavel.Fennetix.Product;

namespace Meldavel.Fennetix.Transaction.Example
{
    /// <summary>
    /// Jobs of transactions and subscription payments. A transaction starts as the POS starts it,
    /// new Transaction(utilities); each trx-* job builds, prices, pays, saves, loads, reverses or
    /// cancels it through the library's methods on the database, and prints the transaction or
    /// the code's message. The subscription payments and the line discounts run on the records of
    /// the data folder.
    /// </summary>
    internal static class TransactionJobs
    {
        private delegate int LineMaker(Transaction trx, ref string message);

        internal static readonly Dictionary<string, Func<ExecutionContext, string[], object>> Jobs = new Dictionary<string, Func<ExecutionContext, string[], object>>
        {
            { "trx-product", (c, a) => Sale(new Utilities(c), (Transaction t, ref string m) => t.createTransactionLine(null, Int(a, 0), Dec(a, 1), ref m)) },
            { "trx-card", (c, a) =>
                {
                    // the card sale paid in cash and saved: the card is issued with what its product gives
                    Utilities u = new Utilities(c);
                    Card card = new Card(a[0], c.GetUserId(), u);
                    Transaction trx = new Transaction(u);
                    string message = string.Empty;
                    if ((a.Length > 3 ? trx.createTransactionLine(card, Int(a, 1), double.Parse(a[3], CultureInfo.InvariantCulture), Dec(a, 2), ref message)
                        : trx.createTransactionLine(card, Int(a, 1), Dec(a, 2), ref message)) != 0 || Pay(trx, 1, ref message) != 0)
                    {
                        return message;
                    }
                    Card saved = new Card(a[0], c.GetUserId(), u);
                    AccountDTO account = new AccountBL(c, saved.card_id).AccountDTO;
                    System.Data.SqlClient.SqlParameter cardId = new System.Data.SqlClient.SqlParameter("@cardId", account.AccountId);
                    return new
                    {
                        Sale = Summary(trx, message),
                        Card = new { account.AccountId, account.TagNumber, account.Credits, account.Bonus, account.Courtesy, account.FaceValue, saved.CreditPlusCardBalance },
                        Games = u.executeDataTable("select game_id, quantity, BalanceGames, FromDate, ExpiryDate from cardGames where card_id = @cardId", cardId),
                        CreditPlus = u.executeDataTable("select CreditPlusType, CreditPlus, CreditPlusBalance, PeriodFrom, PeriodTo from CardCreditPlus where Card_Id = @cardId", cardId),
                        Discounts = new Meldavel.Fennetix.CardCore.CardDiscountsListBL().GetCardDiscountsDTOList(new List<KeyValuePair<Meldavel.Fennetix.CardCore.CardDiscountsDTO.SearchByParameters, string>>
                            { new KeyValuePair<Meldavel.Fennetix.CardCore.CardDiscountsDTO.SearchByParameters, string>(Meldavel.Fennetix.CardCore.CardDiscountsDTO.SearchByParameters.CARD_ID, account.AccountId.ToString()) })
                            .Select(d => new { d.DiscountId, d.ExpiryDate })
                    };
                } },
            { "trx-card-children", (c, a) =>
                {
                    // a card sale whose lines for the child cards (a card deposit, or a variable card on issued cards, at the price given) are
                    // children of the parent card's line: the save moves that line's credits, bonus, courtesy and tickets to the child cards and links them
                    Utilities u = new Utilities(c);
                    Transaction trx = new Transaction(u);
                    string message = string.Empty;
                    Transaction.TransactionLine parentLine = new Transaction.TransactionLine();
                    if (trx.createTransactionLine(new Card(a[0], c.GetUserId(), u), Int(a, 1), -1, 1, null, ref message, parentLine) != 0)
                    {
                        return message;
                    }
                    foreach (string child in a.Skip(4))
                    {
                        if (trx.createTransactionLine(new Card(child, c.GetUserId(), u), Int(a, 2), double.Parse(a[3], CultureInfo.InvariantCulture), 1, parentLine, ref message) != 0)
                        {
                            return message;
                        }
                    }
                    if (Pay(trx, 1, ref message) != 0)
                    {
                        return message;
                    }
                    return new { Sale = Summary(trx, message), Cards = Cards(u, new[] { a[0] }.Concat(a.Skip(4))), Links = a.Skip(4).Select(n => new Card(n, c.GetUserId(), u)).Select(child => new
                        {
                            child.CardNumber, ParentCardIds = new Meldavel.Fennetix.CardCore.ParentChildCardsListBL(c).GetParentChildCardsDTOList(new List<KeyValuePair<Meldavel.Fennetix.CardCore.ParentChildCardsDTO.SearchByParameters, string>>
                            {
                                new KeyValuePair<Meldavel.Fennetix.CardCore.ParentChildCardsDTO.SearchByParameters, string>(Meldavel.Fennetix.CardCore.ParentChildCardsDTO.SearchByParameters.CHILD_CARD_ID, child.card_id.ToString()),
                                new KeyValuePair<Meldavel.Fennetix.CardCore.ParentChildCardsDTO.SearchByParameters, string>(Meldavel.Fennetix.CardCore.ParentChildCardsDTO.SearchByParameters.IS_ACTIVE, "1")
                            }).Select(l => l.ParentCardId)
                        }) };
                } },
            { "trx-card-time", (c, a) =>
                {
                    // a card sale whose card lines the POS marks for conversion into play time: the save turns their credits into minutes
                    Utilities u = new Utilities(c);
                    Transaction trx = new Transaction(u);
                    string message = string.Empty;
                    string conversion = Guid.NewGuid().ToString();
                    if (trx.createTransactionLine(new Card(a[0], c.GetUserId(), u), Int(a, 1), Dec(a, 2), ref message) != 0
                        || Pay(trx, 1, ref message, t => t.TrxLines.Where(l => l.LineValid && l.card != null).ToList().ForEach(l => { l.MultiPointConversionRequired = true; l.ConvertToTimeGuid = conversion; })) != 0)
                    {
                        return message;
                    }
                    return new { Sale = Summary(trx, message), Cards = Cards(u, new[] { a[0] }) };
                } },
            { "trx-attraction", (c, a) =>
                {
                    // the booking of the slot as the POS takes it from the attraction schedule view: its times and the units still free
                    DateTime from = DateTime.ParseExact(a[4], "yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture);
                    FacilityMapAttractionScheduleViewDTO slot = new FacilityMapAttractionScheduleViewBL(c, null).GetFacilityMapAttractionScheduleViewDTOList(from.Date, null, -1, -1, true)
                        .Find(s => s.FacilityMapId == Int(a, 2) && s.ScheduleId == Int(a, 3) && s.ScheduleDateFrom == from);
                    if (slot == null)
                    {
                        return "No schedule " + a[3] + " of facility map " + a[2] + " at " + a[4];
                    }
                    AttractionBooking booking = new AttractionBooking(c, new AttractionBookingDTO { AttractionProductId = Int(a, 0), BookedUnits = Int(a, 1), FacilityMapId = slot.FacilityMapId,
                        AttractionScheduleId = slot.ScheduleId, ScheduleName = slot.ScheduleName, ScheduleFromDate = slot.ScheduleDateFrom, ScheduleToDate = slot.ScheduleDateTo,
                        ScheduleFromTime = slot.ScheduleTimeFrom, ScheduleToTime = slot.ScheduleTimeTo, AvailableUnits = (slot.ScheduleCapacity ?? 0) - (slot.BookedUnits ?? 0) });
                    // the POS checks that the units fit the day schedule before it adds the lines, as a reschedule does
                    try
                    {
                        booking.ValidateDayAttractionBooking(null);
                    }
                    catch (ValidationException e)
                    {
                        return e.Message;
                    }
                    return Sale(new Utilities(c), (Transaction t, ref string m) => t.CreateAttractionProduct(Int(a, 0), -1, Int(a, 1), -1, booking, null, ref m));
                } },
            { "trx-checkin", (c, a) =>
                {
                    // the check-in sold, paid in cash and saved; the transaction read back has its check-in and detail
                    Utilities u = new Utilities(c);
                    CheckInDetailDTO detail = new CheckInDetailDTO { Detail = a[1], CheckInTime = ServerDateTime.Now };
                    Transaction trx = new Transaction(u);
                    string message = string.Empty;
                    if (trx.createTransactionLine(null, Int(a, 0), new CheckInDTO(), detail, -1, 1, ref message) != 0 || Pay(trx, 1, ref message) != 0)
                    {
                        return message;
                    }
                    Transaction.TransactionLine line = Load(u, trx.Trx_id).TrxLines.Single(l => l.LineCheckInDetailDTO != null);
                    return new
                    {
                        Sale = Summary(trx, message),
                        CheckIn = new { line.LineCheckInDTO.CheckInId, line.LineCheckInDTO.CheckInTrxId, line.LineCheckInDetailDTO.CheckInDetailId, line.LineCheckInDetailDTO.CheckInTrxLineId,
                                        line.LineCheckInDetailDTO.Detail, line.LineCheckInDetailDTO.CheckInTime, Status = line.LineCheckInDetailDTO.Status.ToString(), line.ProductName }
                    };
                } },
            { "trx-locker", (c, a) =>
                {
                    // the locker sold on the card, paid in cash and saved; the transaction read back has the card's allocation
                    Utilities u = new Utilities(c);
                    Card card = new Card(a[1], c.GetUserId(), u);
                    LockerAllocationDTO allocation = new LockerAllocationDTO { LockerId = Int(a, 2), CardId = card.card_id, CardNumber = card.CardNumber,
                        ValidFromTime = ServerDateTime.Now, ValidToTime = ServerDateTime.Now.AddHours(Int(a, 3)) };
                    Transaction trx = new Transaction(u);
                    string message = string.Empty;
                    if (trx.createLockerProduct(card, Int(a, 0), -1, 1, allocation, FennetixLockCardHandlerDTO.LockerMake.NONE.ToString(), null, ref message, null) != 0 || Pay(trx, 1, ref message) != 0)
                    {
                        return message;
                    }
                    Transaction.TransactionLine line = Load(u, trx.Trx_id).TrxLines.Single(l => l.lockerAllocationDTO != null);
                    return new
                    {
                        Sale = Summary(trx, message),
                        Allocation = new { line.lockerAllocationDTO.Id, line.lockerAllocationDTO.LockerId, line.lockerAllocationDTO.CardNumber, line.lockerAllocationDTO.TrxId,
                                           line.lockerAllocationDTO.TrxLineId, line.lockerAllocationDTO.ValidFromTime, line.lockerAllocationDTO.ValidToTime, line.lockerAllocationDTO.Refunded, line.LockerName }
                    };
                } },
            { "trx-combo", (c, a) => Sale(new Utilities(c), (Transaction t, ref string m) => t.CreateComboProduct(Int(a, 0), -1, Dec(a, 1), ref m, null, null, null)) },
            { "trx-modifiers", (c, a) =>
                {
                    PurchasedProducts choice = new PurchasedProducts { ProductId = Int(a, 0) };
                    choice.PurchasedModifierSetDTOList.Add(new PurchasedModifierSet { ModifierSetId = Int(a, 1), PurchasedProductsList = new List<PurchasedProducts> { new PurchasedProducts { ProductId = Int(a, 2) } } });
                    return Sale(new Utilities(c), (Transaction t, ref string m) =>
                        t.createTransactionLine(null, Int(a, 0), 1, ref m) != 0 ? 1 : t.CreateProductModifiers(t.TrxLines.Last(), false, choice) ? 0 : 1);
                } },
            { "trx-amounts", (c, a) => Sale(new Utilities(c), (Transaction t, ref string m) =>
                  t.createTransactionLine(null, Int(a, 0), Dec(a, 1), ref m) != 0 ? 1 : t.ApplyDiscount(Int(a, 2), "example") ? 0 : 1) },
            { "trx-payment", (c, a) =>
                {
                    Utilities u = new Utilities(c);
                    Transaction trx = new Transaction(u);
                    string message = string.Empty;
                    if (trx.createTransactionLine(null, Int(a, 0), 1, ref message) != 0)
                    {
                        return message;
                    }
                    return Pay(trx, Int(a, 1), ref message) == 0 ? Summary(trx, message) : message;
                } },
            { "trx-save", (c, a) =>
                {
                    Transaction trx = new Transaction(new Utilities(c));
                    string message = string.Empty;
                    return trx.createTransactionLine(null, Int(a, 0), Dec(a, 1), ref message) == 0 && trx.SaveOrder(ref message) == 0 ? Summary(trx, message) : message;
                } },
            { "trx-order", (c, a) => new TransactionBL(c, new TransactionDTO { CommitTransaction = true, TransactionLinesDTOList = new List<TransactionLineDTO>
                  { new TransactionLineDTO { ProductId = Int(a, 0), Quantity = Dec(a, 1), ClientGuid = Guid.NewGuid().ToString() } },
                  DiscountApplicationHistoryDTOList = a.Length > 2 ? new List<DiscountApplicationHistoryDTO> { new DiscountApplicationHistoryDTO { DiscountId = Int(a, 2), Remarks = "example" } } : null })
                  .ApplyDebitCardPayment() },
            { "trx-load", (c, a) => Summary(Load(new Utilities(c), Int(a, 0)), string.Empty) },
            { "trx-reverse", (c, a) =>
                {
                    Utilities u = new Utilities(c);
                    string message = string.Empty;
                    Transaction reversal = Reverse(u, Int(a, 0), ref message, null);
                    return reversal == null ? message : Summary(Load(u, reversal.Trx_id), message);
                } },
            { "trx-cancel-line", (c, a) =>
                {
                    // cancels the line of the saved order at the position given (0 is the first line)
                    Utilities u = new Utilities(c);
                    Transaction trx = Load(u, Int(a, 0));
                    string message = string.Empty;
                    trx.cancelLine(Int(a, 1));
                    trx.updateAmounts();
                    return trx.SaveOrder(ref message) == 0 ? Saved(c, trx.Trx_id, message) : message;
                } },
            { "trx-cancel", (c, a) =>
                {
                    Utilities u = new Utilities(c);
                    Transaction trx = Load(u, Int(a, 0));
                    string message = string.Empty;
                    return trx.cancelTransaction(ref message) ? Saved(c, trx.Trx_id, message) : message;
                } },
            { "trx-receipt", (c, a) =>
                {
                    Transaction.clsTransactionInfo info = Load(new Utilities(c), Int(a, 0)).TransactionInfo;
                    info.createTransactionInfo(Int(a, 0));
                    return new { info.TrxCustomerName, info.TaxableAmount, info.NonTaxableAmount, info.DiscountAmountExclTax, info.TrxTax, info.TrxProductSummary,
                                 info.PaymentCashAmount, info.PaymentCreditCardAmount, info.TotalPaymentAmount, info.ChangeAmount };
                } },
            { "trx-token", (c, a) => new TransactionBL(c, Int(a, 0)).GenerateTransactionBasedToken() },
            { "trx-invoice-type", (c, a) => Prepared(c, Int(a, 0)).GetInvoiceType() },
            { "trx-settle", (c, a) =>
                {
                    // the gateway stand-in declines, so the settlement ends in the code's decline path
                    TransactionBL transactionBL = Prepared(c, Int(a, 0));
                    return transactionBL.SettleTransactionPayment(new TransactionPaymentsBL(c, Int(a, 1)).TransactionPaymentsDTO);
                } },
            { "trx-coupon", (c, a) => Sale(new Utilities(c), (Transaction t, ref string m) =>
                  t.createTransactionLine(null, Int(a, 0), Dec(a, 1), ref m) != 0 ? 1 : t.ApplyCoupon(a[2], "example") ? 0 : 1) },
            { "trx-voucher", (c, a) =>
                {
                    // the voucher card prices the lines it has a consumption rule for; the saved order takes units off its balance
                    Utilities u = new Utilities(c);
                    Transaction trx = new Transaction(u);
                    string message = string.Empty;
                    foreach (string productId in a.Skip(1))
                    {
                        if (trx.createTransactionLine(null, int.Parse(productId), 1, ref message) != 0)
                        {
                            return message;
                        }
                    }
                    if (!trx.ApplyVoucher(new Card(a[0], c.GetUserId(), u), ref message))
                    {
                        return string.IsNullOrEmpty(message) ? "The voucher prices no line" : message;
                    }
                    return trx.SaveOrder(ref message) != 0 ? message : (object)new { Sale = Summary(trx, message), Voucher = u.executeDataTable(
                        "select c.Productid, c.DiscountedPrice, c.ConsumptionBalance from CardCreditPlusConsumption c join CardCreditPlus cp on cp.CardCreditPlusId = c.CardCreditPlusId join cards on cards.card_id = cp.Card_Id where cards.card_number = @number",
                        new System.Data.SqlClient.SqlParameter("@number", a[0])) };
                } },
            { "trx-charges", (c, a) => Sale(new Utilities(c), (Transaction t, ref string m) =>
                {
                    // the service charge and the gratuity of the lines' products; with "cancel" both lines are cancelled again
                    if (t.createTransactionLine(null, Int(a, 0), Dec(a, 1), ref m) != 0)
                    {
                        return 1;
                    }
                    t.ApplyServiceCharges(null);
                    t.SetAutoGratuityAmount(null);
                    if (a.Length > 2 && a[2] == "cancel")
                    {
                        t.CancelServiceChargeLine(null);
                        t.CancelAutoGratuityLine(null);
                    }
                    return 0;
                }) },
            { "trx-profile", (c, a) =>
                {
                    // the sale saved as an order, then the profile applied to the whole transaction (which saves it again with its tax lines)
                    Utilities u = new Utilities(c);
                    Transaction trx = new Transaction(u);
                    string message = string.Empty;
                    if (trx.createTransactionLine(null, Int(a, 1), Dec(a, 2), ref message) != 0 || trx.SaveOrder(ref message) != 0)
                    {
                        return message;
                    }
                    trx.ApplyProfile(Int(a, 0));
                    return new { Sale = Summary(trx, message), TaxLines = u.executeDataTable("select LineId, TaxId, TaxStructureId, Percentage, Amount from TrxTaxLines where TrxId = @trxId order by LineId, TaxStructureId",
                        new System.Data.SqlClient.SqlParameter("@trxId", trx.Trx_id)) };
                } },
            { "trx-roundoff", (c, a) =>
                {
                    // paid in cash rounded to the default RoundOffAmountTo, the difference a payment of the round-off payment mode
                    Transaction trx = new Transaction(new Utilities(c));
                    string message = string.Empty;
                    return trx.createTransactionLine(null, Int(a, 0), Dec(a, 1), ref message) == 0 && Pay(trx, 1, ref message, t => t.CreateRoundOffPayment()) == 0 ? Summary(trx, message) : message;
                } },
            { "trx-tip", (c, a) =>
                {
                    // paid in cash with a tip, which is shared by the users given
                    Utilities u = new Utilities(c);
                    Transaction trx = new Transaction(u);
                    string message = string.Empty;
                    if (trx.createTransactionLine(null, Int(a, 0), 1, ref message) != 0
                        || Pay(trx, 1, ref message, t => t.TransactionPaymentsDTOList[0].TipAmount = double.Parse(a[1], CultureInfo.InvariantCulture)) != 0)
                    {
                        return message;
                    }
                    int paymentId = trx.TransactionPaymentsDTOList[0].PaymentId;
                    if (!trx.CreateTipPayment(paymentId, a.Skip(2).Select(int.Parse).ToList(), null))
                    {
                        return "The tip of payment " + paymentId + " was not shared";
                    }
                    trx.getTotalPaidAmount(null);
                    return new { Sale = Summary(trx, message), trx.Tip_Amount, Shares = u.executeDataTable("select PaymentId, user_id from TipPayment where PaymentId = @paymentId",
                        new System.Data.SqlClient.SqlParameter("@paymentId", paymentId)) };
                } },
            { "line-discounts", (c, a) => LineDiscounts(c, a) },
            { "subscription-initial", (c, a) => Subscription(c, a[0]).GetInitialSubscriptionPaymentDTO(CreditCard(c, Int(a, 1)), Int(a, 1), double.Parse(a[2], CultureInfo.InvariantCulture), Int(a, 3)) },
            { "subscription-recurring", (c, a) => Subscription(c, a[0]).GetSubscriptionPaymentDTO(CreditCard(c, Int(a, 1)),
                  new Transaction { Trx_id = Int(a, 2), Net_Transaction_Amount = double.Parse(a[3], CultureInfo.InvariantCulture), TrxDate = DateTime.ParseExact(a[4], "yyyy-MM-dd", CultureInfo.InvariantCulture) }, null) },
            { "subscription-refund", (c, a) => Subscription(c, a[0]).GetRefundTransactionPaymentDTO(new TransactionPaymentsBL(c, Int(a, 1)).TransactionPaymentsDTO) },
            { "trx-subscription", (c, a) =>
                {
                    // the product sold to the customer as a subscription of its setup, as the POS sells it: paid in the payment mode given, a credit
                    // card payment charging the customer's stored card through the payment gateway first (the stand-in declines); the payments
                    // checked for the subscription, the sale saved, and the subscription read back with its billing schedule
                    Utilities u = new Utilities(c);
                    Transaction trx = new Transaction(u) { customerDTO = new CustomerBL(c, Int(a, 1)).CustomerDTO };
                    string message = string.Empty;
                    if (trx.createTransactionLine(null, Int(a, 0), 1, ref message, new SubscriptionHeaderDTO { ProductsId = Int(a, 0) }) != 0)
                    {
                        return message;
                    }
                    trx.updateAmounts();
                    PaymentModeDTO mode = new PaymentMode(c, Int(a, 2), null, false, false).GetPaymentModeDTO;
                    TransactionPaymentsDTO payment = new TransactionPaymentsDTO { PaymentModeId = mode.PaymentModeId, paymentModeDTO = mode, Amount = trx.Net_Transaction_Amount,
                        TenderedAmount = trx.Net_Transaction_Amount, PaymentDate = ServerDateTime.Now, PosMachine = u.FennetixEnv.POSMachine };
                    if (mode.IsCreditCard)
                    {
                        CustomerCreditCardsDTO card = CreditCard(c, Int(a, 1));
                        if (card == null)
                        {
                            return "Customer " + a[1] + " has no stored credit card";
                        }
                        payment.CreditCardNumber = card.CreditCardNumber;
                        payment.NameOnCreditCard = card.CustomerNameOnCard;
                        payment.CreditCardExpiry = card.CardExpiry;
                        payment.CustomerCardProfileId = card.CardProfileId;
                        payment.SubscriptionAuthorizationMode = SubscriptionAuthorizationMode.AUTHORIZE;
                        if (!CreditCardPaymentGateway.MakePayment(payment, u, ref message))
                        {
                            return message;
                        }
                    }
                    trx.TransactionPaymentsDTOList.Add(payment);
                    try
                    {
                        trx.HasSubScriptionPaymentDetails(null);
                    }
                    catch (ValidationException e)
                    {
                        return e.Message;
                    }
                    if (trx.SaveTransacation(ref message) != 0)
                    {
                        return message;
                    }
                    SubscriptionHeaderDTO saved = Load(u, trx.Trx_id).TrxLines.Single(l => l.SubscriptionHeaderDTO != null).SubscriptionHeaderDTO;
                    return new
                    {
                        Sale = Summary(trx, message), payment.CCResponseId,
                        Subscription = new { saved.SubscriptionHeaderId, saved.ProductsId, saved.TransactionId, saved.TransactionLineId, saved.CustomerId, saved.CustomerContactId,
                            saved.CustomerCreditCardsId, saved.SelectedPaymentCollectionMode, saved.SubscriptionStartDate, saved.SubscriptionEndDate,
                            BillingSchedule = saved.SubscriptionBillingScheduleDTOList.Select(s => new { s.SubscriptionBillingScheduleId, s.BillFromDate, s.BillToDate, s.TransactionId, s.TransactionLineId, s.IsActive }) }
                    };
                } },
            { "trx-rental", (c, a) =>
                {
                    // the rental sold with its deposit line, paid in cash and saved: each rental unit's allocation kept, the stock taken
                    Transaction trx = new Transaction(new Utilities(c));
                    string message = string.Empty;
                    return trx.createTransactionLine(null, Int(a, 0), Dec(a, 1), ref message) == 0 && Pay(trx, 1, ref message) == 0 ? Rental(trx, Int(a, 0), message) : message;
                } },
            { "trx-rental-return", (c, a) =>
                {
                    // as the POS takes back the rentals of a transaction: a return line for each rental allocated by it, refunding its
                    // deposit, the refund paid in cash and the sale saved (the allocations marked returned, the stock put back)
                    Utilities u = new Utilities(c);
                    Transaction trx = new Transaction(u);
                    string message = string.Empty;
                    int rentalProductId = -1;
                    foreach (System.Data.DataRow allocation in u.executeDataTable("select ProductId, DepositAmount from RentalAllocation where TrxId = @trxId order by id",
                        new System.Data.SqlClient.SqlParameter("@trxId", Int(a, 0))).Rows)
                    {
                        rentalProductId = Convert.ToInt32(allocation["ProductId"]);
                        if (trx.createTransactionLine(null, Int(a, 1), Convert.ToDouble(allocation["DepositAmount"]), 1, ref message) != 0)
                        {
                            return message;
                        }
                        trx.TrxLines.Last().OrigRentalTrxId = Int(a, 0);
                        trx.TrxLines.Last().RentalProductId = rentalProductId;
                    }
                    if (rentalProductId == -1)
                    {
                        return "Transaction " + a[0] + " rented nothing";
                    }
                    return Pay(trx, 1, ref message) == 0 ? Rental(trx, rentalProductId, message) : message;
                } },
            { "trx-checkout", (c, a) => CheckInStatusSale(c, Int(a, 0), Int(a, 1)) },
            { "trx-checkin-pause", (c, a) => CheckInStatusSale(c, Int(a, 0), Int(a, 1)) },
            { "trx-checkin-unpause", (c, a) => CheckInStatusSale(c, Int(a, 0), Int(a, 1)) },
            { "trx-locker-return", (c, a) =>
                {
                    // the return of each card's locker in one sale: a return line refunding the deposit held for the card's allocation
                    // (a card named twice is refused), the refund paid in cash and the sale saved; the cards' allocations read back
                    Utilities u = new Utilities(c);
                    Transaction trx = new Transaction(u);
                    string message = string.Empty;
                    foreach (string cardNumber in a.Skip(1))
                    {
                        if (trx.createTransactionLine(new Card(cardNumber, c.GetUserId(), u), Int(a, 0), 1, ref message) != 0)
                        {
                            return message;
                        }
                    }
                    if (Pay(trx, 1, ref message) != 0)
                    {
                        return message;
                    }
                    return new { Sale = Summary(trx, message), OrderType = trx.TransactionOrderTypes.First(t => t.Value == trx.Order.OrderHeaderDTO.TransactionOrderTypeId).Key, Allocations = trx.TrxLines.Select(l => l.card.card_id).Distinct().SelectMany(cardId => new LockerAllocationList().GetAllLockerAllocations(
                        new List<KeyValuePair<LockerAllocationDTO.SearchByLockerAllocationParameters, string>>
                        { new KeyValuePair<LockerAllocationDTO.SearchByLockerAllocationParameters, string>(LockerAllocationDTO.SearchByLockerAllocationParameters.CARD_ID, cardId.ToString()) }))
                        .Select(l => new { l.Id, l.LockerId, l.CardNumber, l.TrxId, l.TrxLineId, l.ValidToTime, l.Refunded }) };
                } },
            { "customer-registration-bonus", (c, a) =>
                {
                    // as the kiosk or web sign-up calls it for the new customer's card: the product of LOAD_PRODUCT_ON_REGISTRATION loaded
                    // on the card in a sale paid in cash (REGISTRATION_BONUS_ON_VERIFICATION N), else a verification record written
                    Utilities u = new Utilities(c);
                    object before = Cards(u, new[] { a[1] });
                    Transaction trx = new Transaction(u);
                    trx.LoadRegistrationBonus(Int(a, 0), new Card(a[1], c.GetUserId(), u).card_id, null, System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                        .Select(n => n.GetPhysicalAddress().ToString()).FirstOrDefault(m => m.Trim('0').Length > 0));
                    return new { Sale = Summary(trx, string.Empty), Before = before, After = Cards(u, new[] { a[1] }) };
                } },
            { "trx-surcharge", (c, a) =>
                {
                    // the sale saved as an order; the payment screen's surcharge of the card payment set on it and its line created in
                    // the same database transaction; the saved order and the surcharge read back from the database
                    Transaction trx = new Transaction(new Utilities(c));
                    string message = string.Empty;
                    if (trx.createTransactionLine(null, Int(a, 0), Dec(a, 1), ref message) != 0)
                    {
                        return message;
                    }
                    trx.updateAmounts();
                    using (FennetixDBTransaction dbTransaction = new FennetixDBTransaction())
                    {
                        dbTransaction.BeginTransaction();
                        if (trx.SaveOrder(ref message, dbTransaction.SQLTrx) != 0)
                        {
                            dbTransaction.RollBack();
                            return message;
                        }
                        trx.PaymentCreditCardSurchargeAmount = double.Parse(a[2], CultureInfo.InvariantCulture);
                        trx.CreateTransactionLineForCreditCardSurcharge(dbTransaction.SQLTrx);
                        dbTransaction.EndTransaction();
                    }
                    return new { Order = Saved(c, trx.Trx_id, message), Surcharge = trx.GetCCSurchargeAmount(null) };
                } },
        };

        /// <summary>A new sale with one line made by addLine, priced; the refusal message when the line is refused.</summary>
        private static object Sale(Utilities utilities, LineMaker addLine)
        {
            Transaction trx = new Transaction(utilities);
            string message = string.Empty;
            if (addLine(trx, ref message) != 0)
            {
                return message;
            }
            trx.updateAmounts();
            return Summary(trx, message);
        }

        /// <summary>TransactionBL on a saved transaction, rebuilt from the database as a commit of the POS rebuilds it.</summary>
        internal static TransactionBL Prepared(ExecutionContext c, int trxId)
        {
            TransactionBL transactionBL = new TransactionBL(c, new TransactionDTO { TransactionId = trxId, CommitTransaction = true });
            transactionBL.ApplyDiscounts();
            return transactionBL;
        }

        internal delegate bool ReversalStep(Transaction trx, Transaction reversal, System.Data.SqlClient.SqlTransaction sqlTransaction, ref string message);

        /// <summary>
        /// Reverses a saved transaction: a new transaction with the original's lines at negative quantities, saved in one database
        /// transaction with the original's cards and bookings reversed and its payments made again, negated; lastStep, when given, runs
        /// last and rolls it all back when it fails. Null, with the message, when the reversal is refused.
        /// </summary>
        internal static Transaction Reverse(Utilities u, int trxId, ref string message, ReversalStep lastStep)
        {
            Transaction trx = Load(u, trxId);
            Transaction reversal = new Transaction(u) { OriginalTrxId = trx.Trx_id };
            TransactionUtils transactionUtils = new TransactionUtils(u);
            foreach (Transaction.TransactionLine line in trx.TrxLines.Where(l => l.LineValid && l.ParentLine == null).ToList())
            {
                if (reversal.createTransactionLine(line.card, line.ProductID, line.Price, -line.quantity, ref message) != 0)
                {
                    return null;
                }
            }
            reversal.updateAmounts();
            using (FennetixDBTransaction dbTransaction = new FennetixDBTransaction())
            {
                dbTransaction.BeginTransaction();
                if (reversal.SaveOrder(ref message, dbTransaction.SQLTrx) != 0
                    || !transactionUtils.ReverseCard(trx.Trx_id, -1, u.FennetixEnv.LoginID, true, ref message, -1, dbTransaction.SQLTrx, dbTransaction.SQLTrx.Connection))
                {
                    dbTransaction.RollBack();
                    return null;
                }
                transactionUtils.reverseAttractionBookings(trx.Trx_id, -1, dbTransaction.SQLTrx);
                reversal.CreateReversePayment(trx.Trx_id, reversal.Trx_id, dbTransaction.SQLTrx);
                if (lastStep != null && !lastStep(trx, reversal, dbTransaction.SQLTrx, ref message))
                {
                    dbTransaction.RollBack();
                    return null;
                }
                dbTransaction.EndTransaction();
            }
            return reversal;
        }

        /// <summary>Pays the net amount in the payment mode given and saves the transaction closed.</summary>
        internal static int Pay(Transaction trx, int paymentModeId, ref string message, Action<Transaction> beforeSave = null)
        {
            trx.updateAmounts();
            PaymentModeDTO mode = new PaymentMode(trx.Utilities.ExecutionContext, paymentModeId, null, false, false).GetPaymentModeDTO;
            trx.TransactionPaymentsDTOList.Add(new TransactionPaymentsDTO { PaymentModeId = paymentModeId, paymentModeDTO = mode, Amount = trx.Net_Transaction_Amount,
                TenderedAmount = trx.Net_Transaction_Amount, PaymentDate = ServerDateTime.Now, PosMachine = trx.Utilities.FennetixEnv.POSMachine });
            beforeSave?.Invoke(trx);
            return trx.SaveTransacation(ref message);
        }

        internal static Transaction Load(Utilities utilities, int trxId)
        {
            Transaction trx = new TransactionUtils(utilities).CreateTransactionFromDB(trxId, utilities);
            if (trx == null)
            {
                throw new EntityNotFoundException("Transaction " + trxId + " not found");
            }
            return trx;
        }

        /// <summary>The transaction as the database holds it: header, and each line with the time it was cancelled.</summary>
        private static object Saved(ExecutionContext c, int trxId, string message)
        {
            TransactionDTO dto = new TransactionBL(c, trxId).TransactionDTO;
            return new
            {
                dto.TransactionId, dto.TransactionNumber, dto.Status, dto.TransactionAmount, dto.TaxAmount, dto.TransactionNetAmount,
                Lines = (dto.TransactionLinesDTOList ?? new List<TransactionLineDTO>()).Select(l => new { l.LineId, l.ProductName, l.Amount, l.CancelledTime }),
                Message = message
            };
        }

        /// <summary>The balances of the cards as their rows hold them.</summary>
        private static object Cards(Utilities utilities, IEnumerable<string> cardNumbers)
        {
            List<string> numbers = cardNumbers.ToList();
            return utilities.executeDataTable("select card_id, card_number, credits, bonus, courtesy, time, ticket_count from cards where valid_flag = 'Y' and card_number in ("
                + string.Join(", ", numbers.Select((n, i) => "@n" + i)) + ") order by card_id", numbers.Select((n, i) => new System.Data.SqlClient.SqlParameter("@n" + i, n)).ToArray());
        }

        internal static object Summary(Transaction trx, string message)
        {
            return new
            {
                trx.Trx_id, trx.Trx_No, Status = trx.Status.ToString(), trx.Transaction_Amount, trx.Tax_Amount, trx.Discount_Amount, trx.Net_Transaction_Amount, trx.TotalPaidAmount,
                Lines = trx.TrxLines.Where(l => l.LineValid).Select(l => new { l.ProductID, l.ProductName, l.CardNumber, l.Price, l.quantity, l.tax_amount, l.LineAmount }),
                Payments = trx.TransactionPaymentsDTOList.Select(p => new { p.PaymentModeId, p.Amount, p.TipAmount }),
                Message = message
            };
        }

        /// <summary>The saved sale, the rental allocations it made or returned, and the stock left of the rental product.</summary>
        private static object Rental(Transaction trx, int rentalProductId, string message)
        {
            string inventoryCode = trx.getProductDetails(rentalProductId)["InventoryProductCode"].ToString();
            return new
            {
                Sale = Summary(trx, message),
                Allocations = trx.Utilities.executeDataTable("select TrxId, TrxLineId, ProductId, DepositAmount, Refunded, ReturnTrxId from RentalAllocation where TrxId = @trxId or ReturnTrxId = @trxId order by id",
                    new System.Data.SqlClient.SqlParameter("@trxId", trx.Trx_id)),
                Stock = new { InventoryProductCode = inventoryCode, Quantity = Inventory.getStock(inventoryCode, null, trx.Utilities.FennetixEnv.POSMachine, trx.Utilities.ExecutionContext.GetSiteId()) }
            };
        }

        /// <summary>
        /// A check-out, pause or unpause (resume) line of the product given for a guest of a check-in, as the POS makes it from the guest's
        /// check-in detail and its check-in read back, paid in cash and saved; the detail's status read back after the save.
        /// </summary>
        private static object CheckInStatusSale(ExecutionContext c, int productId, int checkInDetailId)
        {
            CheckInDetailDTO detail = new CheckInDetailBL(c, checkInDetailId, false, false, null).CheckInDetailDTO;
            if (detail == null)
            {
                return "No check-in detail " + checkInDetailId;
            }
            Transaction trx = new Transaction(new Utilities(c));
            string message = string.Empty;
            if (trx.createTransactionLine(null, productId, new CheckInBL(c, detail.CheckInId, true, true, null).CheckInDTO, detail, -1, 1, ref message) != 0 || Pay(trx, 1, ref message) != 0)
            {
                return message;
            }
            CheckInDetailDTO saved = new CheckInDetailBL(c, checkInDetailId, false, false, null).CheckInDetailDTO;
            return new
            {
                Sale = Summary(trx, message),
                CheckInDetail = new { saved.CheckInDetailId, saved.CheckInId, saved.Detail, saved.CheckInTime, saved.CheckOutTime, saved.CheckOutTrxId, Status = saved.Status.ToString() }
            };
        }

        /// <summary>
        /// line-discounts productId lineAmount discountId:amount ...: each discount of the data folder that the line can take
        /// is applied for the amount given; the line keeps what it took and what is left to discount.
        /// </summary>
        private static object LineDiscounts(ExecutionContext c, string[] a)
        {
            Transaction.TransactionLine line = new Transaction.TransactionLine { ProductID = Int(a, 0), LineAmount = double.Parse(a[1], CultureInfo.InvariantCulture), LineValid = true };
            List<string> refused = new List<string>();
            foreach (string[] discount in a.Skip(2).Select(d => d.Split(':')))
            {
                DiscountContainerDTO discountContainerDTO = DiscountContainerList.GetDiscountContainerDTO(c, int.Parse(discount[0]));
                if (line.CanBeDiscounted(c, discountContainerDTO))
                {
                    line.ApplyDiscountAmount(discountContainerDTO.DiscountId, decimal.Parse(discount[1], CultureInfo.InvariantCulture), "example", -1, DiscountApplicability.LINE);
                }
                else
                {
                    refused.Add(discountContainerDTO.DiscountName);
                }
            }
            return new { line.LineAmount, Discounts = line.TransactionDiscountsDTOList, DiscountAmount = line.GetDiscountAmount(), Discountable = line.GetDiscountableAmount(), Refused = refused };
        }

        /// <summary>The subscription payment of the gateway named (Adyen or CardConnect) over the site's payment modes.</summary>
        private static SubscriptionPayment Subscription(ExecutionContext c, string gateway)
        {
            PaymentGateways paymentGateway = (PaymentGateways)Enum.Parse(typeof(PaymentGateways), gateway, true);
            List<PaymentModeDTO> modes = new PaymentModeList(c).GetPaymentModeList(new SearchParameterList<PaymentModeDTO.SearchByParameters>
                { { PaymentModeDTO.SearchByParameters.SITE_ID, c.GetSiteId().ToString() } }) ?? new List<PaymentModeDTO>();
            PaymentModeDTO mode = modes.Find(m => m.GatewayLookUp == paymentGateway);
            if (paymentGateway == PaymentGateways.Adyen)
            {
                return new AdyenSubscriptionPayment(c, mode, modes);
            }
            if (paymentGateway == PaymentGateways.CardConnect)
            {
                return new CardConnectSubscriptionPayment(c, mode, modes);
            }
            throw new ArgumentException("No subscription payments through " + gateway);
        }

        /// <summary>The customer's stored credit card (the first one), or null when there is none.</summary>
        private static CustomerCreditCardsDTO CreditCard(ExecutionContext c, int customerId)
        {
            return new CustomerCreditCardsListBL(c).GetCustomerCreditCardsDTOList(new SearchParameterList<CustomerCreditCardsDTO.SearchByParameters>
                { { CustomerCreditCardsDTO.SearchByParameters.CUSTOMER_ID, customerId.ToString() } }).FirstOrDefault();
        }

        private static int Int(string[] args, int index) { return int.Parse(args[index]); }

        private static decimal Dec(string[] args, int index) { return args.Length > index ? decimal.Parse(args[index], CultureInfo.InvariantCulture) : 1; }
    }
}
