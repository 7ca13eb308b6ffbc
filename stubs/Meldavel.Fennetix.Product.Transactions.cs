// Stand-ins of the product module that use this library's Transaction class, kept apart from
// Meldavel.Fennetix.Product.cs and Meldavel.Fennetix.Transaction.cs because they compile only together with
// the Transaction files: the order of a transaction loaded by its id (OrderHeaderBL, Meldavel.Fennetix.Product)
// and the transaction of a reservation found by its booking reference (ReservationBL, Meldavel.Fennetix.Transaction).
namespace Meldavel.Fennetix.Product
{
    using System.Data.SqlClient;
    using Meldavel.Core.Utilities;

    public partial class OrderHeaderBL
    {
        public OrderHeaderBL(ExecutionContext executionContext, int orderId, Meldavel.Fennetix.Transaction.Transaction transaction, bool loadChildRecords, SqlTransaction sqlTransaction)
        {
            OrderHeaderDTO = StandInRecords.Get<OrderHeaderDTO>().Find(o => o.OrderId == orderId);
        }
    }
}

namespace Meldavel.Fennetix.Transaction
{
    public partial class ReservationBL
    {
        /// <summary>The reservation's transaction, loaded from the database; null when the reservation has none.</summary>
        public Transaction BookingTransaction
        {
            get
            {
                return reservationDTO == null || reservationDTO.TrxId < 0 ? null : new TransactionUtils(utilities).CreateTransactionFromDB(reservationDTO.TrxId, utilities);
            }
        }
    }
}
