using System;

namespace Meldavel.Fennetix.Transaction
{
    public partial class Transaction
    {
        /// <summary>
        /// The transaction header's status values can be 
        /// Initiated, Booking, Ordered, Reserved, Open, Prepared, Cancelled, Closed, Pending or SystemAbandoned.
        /// </summary>
        public enum TrxStatus
        {
            /// <summary>
            /// Members have no explicit values, so they number from zero in declaration order;
            /// inserting or reordering shifts every later member's value.
            /// </summary>
            INITIATED,
            BOOKING,
            ORDERED,
            RESERVED,
            OPEN,
            PREPARED,
            CANCELLED,
            CLOSED,
            PENDING,
            SYSTEMABANDONED
        }

    }
    public class TransactionVisitDate
    {
        /// <summary>
        /// Holds DateTime.MinValue until assigned.
        /// </summary>
        public DateTime VisitDate;
    }
}
