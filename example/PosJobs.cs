using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Communication;
using Meldavel.Fennetix.POS;

namespace Meldavel.Fennetix.Transaction.Example
{
    /// <summary>
    /// The POS's other calls on a transaction: reopening and abandoning, reprints, kitchen orders, a card applied to an open sale,
    /// cancelling a discount, a service charge entered by hand, refunding the card payments of a reversal, overriding pending
    /// waivers, the purchase message, a booking's package and additional products, the coupons of a sale and a product's quantity sold.
    /// </summary>
    internal static class PosJobs
    {
        internal static readonly Dictionary<string, Func<ExecutionContext, string[], object>> Jobs = new Dictionary<string, Func<ExecutionContext, string[], object>>
        {
            { "trx-reopen", (c, a) =>
                {
                    // the saved sale is saved again as a new open transaction with its lines and payments; the original is abandoned
                    Utilities u = new Utilities(c);
                    Transaction trx = new TransactionUtils(u).CreateTransactionFromDB(Int(a, 0), u);
                    // a transaction id without lines loads as no transaction, which the code refuses with its message
                    int reopenedId = new TransactionUtils(u).ReopenTransaction(trx.TrxLines.Any() ? trx : null, null);
                    return new { Original = Header(u, Int(a, 0)), Reopened = Header(u, reopenedId), Lines = Lines(u, reopenedId), Payments = Payments(u, reopenedId) };
                } },
            { "trx-abandon", (c, a) =>
                {
                    // a cancelled transaction (a pending sale the POS gave up) is marked abandoned by the system; any other status stays
                    Utilities u = new Utilities(c);
                    object before = Header(u, Int(a, 0));
                    new TransactionUtils(u).SetStatusAsSystemAbandoned(Int(a, 0), null);
                    return new { Before = before, After = Header(u, Int(a, 0)) };
                } },
            { "trx-reprint", (c, a) =>
                {
                    // a reprint of the receipt, made when the library allows it and needs no manager's approval for it (none is given here):
                    // under ALLOW_ONE_TRANSACTION_REPRINT_WITH_APPROVAL a transaction is reprinted once and refused after that
                    Utilities u = new Utilities(c);
                    Transaction trx = Load(u, Int(a, 0));
                    bool allowed = trx.CheckReprintAllowed(trx.Trx_id);
                    bool withoutApproval = trx.CanAllowFirstTransactionReprintWithoutApproval(trx.Trx_id);
                    bool requiresApproval = trx.ReprintNeedsApproval();
                    bool reprinted = allowed && (!requiresApproval || withoutApproval);
                    if (reprinted)
                    {
                        trx.UpdatePrintCount();
                        trx.updateReprintCount();
                    }
                    return new { trx.Trx_id, Allowed = allowed, FirstWithoutApproval = withoutApproval, RequiresManagerApproval = requiresApproval, Reprinted = reprinted, Counts = Counts(u, trx.Trx_id) };
                } },
            { "trx-kitchen", (c, a) =>
                {
                    // the line of the saved order is marked sent to the kitchen display, then the kitchen orders already printed are cancelled
                    // on the POS machine's printers (the printers print nothing here)
                    Utilities u = new Utilities(c);
                    Transaction trx = Load(u, Int(a, 0));
                    Transaction.TransactionLine line = trx.TrxLines[Int(a, 1)];
                    line.KDSSent = true;
                    trx.updateTrxLinesKDSSentStatus(line);
                    POSMachineDTO pos = new POSMachineList(c).GetAllPOSMachines(new List<KeyValuePair<POSMachineDTO.SearchByPOSMachineParameters, string>>
                        { new KeyValuePair<POSMachineDTO.SearchByPOSMachineParameters, string>(POSMachineDTO.SearchByPOSMachineParameters.POS_MACHINE, c.POSMachineName) }).Single();
                    trx.cancelOrderedKOT(null, new POSMachines(c, pos.POSMachineId).PopulatePrinterDetails());
                    return new
                    {
                        trx.Trx_id, Lines = trx.TrxLines.Select(l => new { l.DBLineId, l.ProductName, l.KOTPrintCount, l.CancelledLine, l.PrintKOT }),
                        KDSSent = u.executeDataTable("select LineId, KDSSent from trx_lines where TrxId = @trxId order by LineId", new SqlParameter("@trxId", trx.Trx_id))
                    };
                } },
            { "trx-apply-card", (c, a) =>
                {
                    // the card read at the POS becomes the sale's primary card and its customer the sale's customer; applying it prices the
                    // lines its consumption rules cover; the saved sale takes the loyalty card number given
                    Utilities u = new Utilities(c);
                    Card card = new Card(a[0], c.GetUserId(), u);
                    Transaction trx = new Transaction(u);
                    string message = string.Empty;
                    foreach (string productId in a.Skip(2))
                    {
                        if (trx.createTransactionLine(null, int.Parse(productId), 1, ref message) != 0)
                        {
                            return message;
                        }
                    }
                    trx.PrimaryCard = card;
                    trx.customerDTO = card.customerDTO;
                    trx.applyCard(ref message);
                    if (!string.IsNullOrEmpty(message) || trx.SaveOrder(ref message) != 0)
                    {
                        return message;
                    }
                    trx.UpdateLoyaltyCardNumber(a[1], null);
                    return new
                    {
                        trx.Trx_id, PrimaryCard = trx.PrimaryCard.CardNumber, Customer = trx.customerDTO == null ? null : trx.customerDTO.FirstName, trx.Net_Transaction_Amount,
                        Lines = trx.TrxLines.Select(l => new { l.ProductName, l.Price, l.CreditPlusConsumptionId, l.LineAmount }),
                        Saved = u.executeDataTable("select h.CustomerId, h.PrimaryCardId, h.External_System_Reference, h.TrxNetAmount from trx_header h where h.TrxId = @trxId",
                            new SqlParameter("@trxId", trx.Trx_id))
                    };
                } },
            { "trx-cancel-discount", (c, a) =>
                {
                    // the discount applied to the line given (0 is the first line) of the sale, then cancelled on it
                    Utilities u = new Utilities(c);
                    Transaction trx = new Transaction(u);
                    string message = string.Empty;
                    foreach (string productId in a.Skip(2))
                    {
                        if (trx.createTransactionLine(null, int.Parse(productId), 1, ref message) != 0)
                        {
                            return message;
                        }
                    }
                    // a line the sale lacks takes no discount, and the code refuses to cancel on it
                    if (Int(a, 1) < trx.TrxLines.Count)
                    {
                        trx.ApplyDiscount(Int(a, 0), "example", -1, null, trx.TrxLines[Int(a, 1)]);
                    }
                    object before = Discounts(trx);
                    bool cancelled = trx.CancelDiscountLine(Int(a, 0), Int(a, 1));
                    return new { Applied = before, Cancelled = cancelled, After = Discounts(trx) };
                } },
            { "trx-service-charge", (c, a) =>
                {
                    // a service charge entered by hand: an amount, or a percentage of the sale before tax (e.g. 10%)
                    Utilities u = new Utilities(c);
                    Transaction trx = new Transaction(u);
                    string message = string.Empty;
                    if (trx.createTransactionLine(null, Int(a, 0), Dec(a, 1), ref message) != 0)
                    {
                        return message;
                    }
                    trx.updateAmounts();
                    bool percentage = a[2].EndsWith("%");
                    double value = double.Parse(a[2].TrimEnd('%'), CultureInfo.InvariantCulture);
                    trx.AddManuallyAppliedServiceCharges(null, percentage ? 0 : value, percentage ? value : 0, null);
                    return new
                    {
                        trx.Transaction_Amount, trx.Tax_Amount, trx.Net_Transaction_Amount,
                        Lines = trx.TrxLines.Where(l => l.LineValid).Select(l => new { l.ProductID, l.ProductName, l.Price, l.quantity, l.LineAmount })
                    };
                } },
            { "trx-refund-cards", (c, a) =>
                {
                    // the sale reversed as trx-reverse does it, then its credit card payments refunded through the gateway, in one database
                    // transaction: the gateway stand-in declines, so the reversal is rolled back with the decline message
                    Utilities u = new Utilities(c);
                    string message = string.Empty;
                    Transaction reversal = TransactionJobs.Reverse(u, Int(a, 0), ref message,
                        (Transaction t, Transaction r, SqlTransaction sqlTransaction, ref string m) => r.refundCreditCardPayments(t.Trx_id, r.Trx_id, sqlTransaction, ref m));
                    return reversal == null ? (object)message : new { Reversal = Header(u, reversal.Trx_id), Payments = Payments(u, reversal.Trx_id) };
                } },
            { "trx-waiver-override", (c, a) =>
                {
                    // a line of a product that needs waivers: the manager overrides its pending waivers, then resets them
                    Utilities u = new Utilities(c);
                    Transaction trx = new Transaction(u);
                    string message = string.Empty;
                    if (trx.createTransactionLine(null, Int(a, 0), 1, ref message) != 0)
                    {
                        return message;
                    }
                    object pending = Waivers(trx);
                    trx.OverridePendingWaivers(Int(a, 1), ServerDateTime.Now);
                    object overridden = Waivers(trx);
                    trx.ResetOverridenWaivers(Int(a, 1), ServerDateTime.Now);
                    return new { Pending = pending, Overridden = overridden, Reset = Waivers(trx) };
                } },
            { "trx-purchase-message", (c, a) =>
                {
                    // the purchase message of a saved sale, as the POS sends it after the save: the messaging host sends nothing, the
                    // message built is shown
                    Utilities u = new Utilities(c);
                    Transaction trx = Load(u, Int(a, 0));
                    int count = StandInRecords.Get<MessagingRequestDTO>().Count;
                    trx.SendTransactionPurchaseMessage(MessagingClientDTO.MessagingChanelType.NONE, null);
                    List<MessagingRequestDTO> messages = StandInRecords.Get<MessagingRequestDTO>().Skip(count).ToList();
                    return messages.Any() ? (object)messages : "No purchase message for transaction " + a[0] + " (" + trx.Status + ")";
                } },
            { "trx-booking-content", (c, a) =>
                {
                    // the package and additional products of a reservation, as its confirmation lists them
                    Transaction trx = Load(new Utilities(c), Int(a, 0));
                    return new { Reservation = trx.IsReservationTransaction(), Package = trx.GenerateBookingPkgProductContent(), Additional = trx.GenerateBookingAdditionalProductContent() };
                } },
            { "trx-coupons", (c, a) =>
                {
                    // a sale with the coupon applied, saved as an order; the coupons used on it, and the product's lines sold on its business day
                    Utilities u = new Utilities(c);
                    Transaction trx = new Transaction(u);
                    string message = string.Empty;
                    if (trx.createTransactionLine(null, Int(a, 0), Dec(a, 1), ref message) != 0)
                    {
                        return message;
                    }
                    int before = trx.GetProductQuantity(Int(a, 0), ServerDateTime.Now);
                    trx.ApplyCoupon(a[2], "example");
                    if (trx.SaveOrder(ref message) != 0)
                    {
                        return message;
                    }
                    return new
                    {
                        trx.Trx_id, trx.Net_Transaction_Amount, Coupons = trx.GetCouponsList(trx.Trx_id), LinesSoldTodayBefore = before,
                        LinesSoldToday = trx.GetProductQuantity(Int(a, 0), ServerDateTime.Now), QuantitySoldInSixMonths = trx.GetProductQuantity(Int(a, 0))
                    };
                } },
        };

        private static object Discounts(Transaction trx)
        {
            return new { trx.Discount_Amount, trx.Net_Transaction_Amount, Lines = trx.TrxLines.Where(l => l.LineValid).Select(l => new { l.ProductName, l.LineAmount, Discount = l.GetDiscountAmount() }).ToList() };
        }

        private static object Waivers(Transaction trx)
        {
            return trx.TrxLines.Select(l => new
            {
                l.ProductName, Waivers = (l.WaiverSignedDTOList ?? new List<Meldavel.Fennetix.Waiver.WaiverSignatureDTO>()).Select(w => new { w.WaiverSetDetailId, w.IsActive, w.IsOverriden }).ToList(),
                OverriddenBy = l.GetApproval("OVERRIDE_WAIVER").ApproverId, ResetBy = l.GetApproval("RESET_OVERRIDEN_WAIVER").ApproverId
            }).ToList();
        }

        private static object Header(Utilities u, int trxId)
        {
            return u.executeDataTable("select TrxId, Trx_No, Status, TrxNetAmount, Remarks from trx_header where TrxId = @trxId", new SqlParameter("@trxId", trxId));
        }

        private static object Lines(Utilities u, int trxId)
        {
            return u.executeDataTable("select LineId, product_id, quantity, amount from trx_lines where TrxId = @trxId order by LineId", new SqlParameter("@trxId", trxId));
        }

        private static object Payments(Utilities u, int trxId)
        {
            return u.executeDataTable("select PaymentId, PaymentModeId, Amount from TrxPayments where TrxId = @trxId order by PaymentId", new SqlParameter("@trxId", trxId));
        }

        private static object Counts(Utilities u, int trxId)
        {
            return u.executeDataTable("select PrintCount, ReprintCount from trx_header where TrxId = @trxId", new SqlParameter("@trxId", trxId));
        }

        private static Transaction Load(Utilities utilities, int trxId) { return TransactionJobs.Load(utilities, trxId); }

        private static int Int(string[] args, int index) { return int.Parse(args[index]); }

        private static decimal Dec(string[] args, int index) { return args.Length > index ? decimal.Parse(args[index], CultureInfo.InvariantCulture) : 1; }
    }
}
