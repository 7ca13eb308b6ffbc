using System;
using System.Collections.Generic;
using System.Linq;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Customer;

namespace Meldavel.Fennetix.Transaction.Example
{
    /// <summary>
    /// Jobs of waivers on lines, reservations (reschedule, cancellation charges, attendees), the transaction's customer
    /// and membership reward lines. The reservation of the data is transaction 3001 (party room, 2027-01-17 14:00).
    /// </summary>
    internal static class ReservationJobs
    {
        internal static readonly Dictionary<string, Func<ExecutionContext, string[], object>> Jobs = new Dictionary<string, Func<ExecutionContext, string[], object>>
        {
            { "trx-waivers", (c, a) =>
                {
                    // a line of a product that needs waivers, and the customer's signed waivers mapped to it as the POS maps them
                    Utilities u = new Utilities(c);
                    Transaction trx = new Transaction(u);
                    string message = string.Empty;
                    if (trx.createTransactionLine(null, Int(a, 0), 1, ref message) != 0)
                    {
                        return message;
                    }
                    CustomerDTO customer = new CustomerBL(c, Int(a, 1)).CustomerDTO;
                    List<int> pending = trx.GetPendingWaiversDTOList().Select(w => w.WaiverSetDetailId).ToList();
                    List<ValidationError> expired = trx.ValidateCustomerSignedWaiverExpiryDate(customer, 0);
                    if (expired.Any())
                    {
                        return string.Join("; ", expired.Select(e => e.Message));
                    }
                    trx.MapCustomerWaiversToLine(0, customer);
                    return new
                    {
                        Required = trx.WaiverSignatureRequired(), PendingBefore = pending,
                        Signed = trx.TrxLines[0].WaiverSignedDTOList.Select(w => new { w.WaiverSetDetailId, w.CustomerSignedWaiverId }),
                        PendingAfter = trx.GetPendingWaiversDTOList().Select(w => w.WaiverSetDetailId), StillPending = trx.IsWaiverSignaturePending()
                    };
                } },
        };

        private static int Int(string[] args, int index) { return int.Parse(args[index]); }
    }
}
