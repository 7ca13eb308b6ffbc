using System.Data.SqlClient;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.POS;
using Meldavel.Fennetix.Product;

namespace Meldavel.Fennetix.Transaction
{
    public partial class Transaction
    {
        /// <summary>
        /// Creates a check-in or check-out line without a subscription.
        /// </summary>
        /// <returns>0 on success; a positive error code otherwise</returns>
        public int createTransactionLine(Card inCard, int productId, CheckInDTO checkInDTO, CheckInDetailDTO checkInDetailDTO, double in_price, decimal in_quantity, ref string message)
        {
            log.LogMethodEntry(inCard, productId, checkInDTO, checkInDetailDTO, in_price, in_quantity, message);
            int returnValue = createTransactionLine(inCard, productId, checkInDTO, checkInDetailDTO, in_price, in_quantity, ref message, null);
            log.LogMethodExit(returnValue);
            return returnValue;
        }

        /// <summary>
        /// Returns the active line of a product type, outside any SQL transaction.
        /// </summary>
        public TransactionLine GetActiveLineForType(string productTypeValue)
        {
            log.LogMethodEntry(productTypeValue);
            TransactionLine lineForProductType = GetActiveLineForType(productTypeValue, null);
            log.LogMethodExit(lineForProductType);
            return lineForProductType;
        }

        /// <summary>
        /// Returns the quantity of a product sold without a date: the recent total.
        /// </summary>
        public int GetProductQuantity(int productId)
        {
            log.LogMethodEntry(productId);
            int quantity = GetProductQuantity(productId, null);
            log.LogMethodExit(quantity);
            return quantity;
        }

        /// <summary>
        /// Saves the signed waivers of a line outside any SQL transaction.
        /// </summary>
        private bool SaveWaiverSignedData(int TrxId, TransactionLine inTrxLine)
        {
            log.LogMethodEntry(TrxId, inTrxLine);
            bool saved = SaveWaiverSignedData(TrxId, inTrxLine, null);
            log.LogMethodExit(saved);
            return saved;
        }

        /// <summary>
        /// Tells whether this is a reservation transaction, outside any SQL transaction.
        /// </summary>
        public bool IsReservationTransaction()
        {
            log.LogMethodEntry();
            bool reservationTransaction = IsReservationTransaction(null);
            log.LogMethodExit(reservationTransaction);
            return reservationTransaction;
        }

        /// <summary>
        /// Creates the card games of a line that has no subscription billing; whether the
        /// transaction is a reservation is read as the save does.
        /// </summary>
        public void CreateCardGames(SqlTransaction SQLTrx, int CardId, int ProductId, int TrxId, int LineId, TransactionLine Line)
        {
            log.LogMethodEntry(SQLTrx, CardId, ProductId, TrxId, LineId, Line);
            CreateCardGames(SQLTrx, CardId, ProductId, TrxId, LineId, Line, null, IsReservationTransaction(SQLTrx));
            log.LogMethodExit();
        }

        /// <summary>
        /// Creates the card credit plus of a line that has no subscription billing; whether the
        /// transaction is a reservation is read as the save does.
        /// </summary>
        public void CreateCardCreditPlus(SqlTransaction SQLTrx, int CardId, int ProductId, int TrxId, int LineId, TransactionLine Line)
        {
            log.LogMethodEntry(SQLTrx, CardId, ProductId, TrxId, LineId, Line);
            CreateCardCreditPlus(SQLTrx, CardId, ProductId, TrxId, LineId, Line, null, IsReservationTransaction(SQLTrx));
            log.LogMethodExit();
        }

        /// <summary>
        /// Creates the card discounts of a line that has no subscription billing; whether the
        /// transaction is a reservation is read as the save does.
        /// </summary>
        public void CreateCardDiscounts(SqlTransaction SQLTrx, int transactionId, int lineId, long CardId, int ProductId, TransactionLine Line)
        {
            log.LogMethodEntry(SQLTrx, transactionId, lineId, CardId, ProductId, Line);
            CreateCardDiscounts(SQLTrx, transactionId, lineId, CardId, ProductId, Line, null, IsReservationTransaction(SQLTrx));
            log.LogMethodExit();
        }

        public partial class TransactionLine
        {
            private POSMachineDTO posMachine;

            /// <summary>
            /// Product id of the line, as the printer mapping names it.
            /// </summary>
            public int product_id
            {
                get { return ProductID; }
            }

            /// <summary>
            /// POS machine the line is handled on: the machine of the current execution context,
            /// read once. Its POS area picks the printers that serve only that area.
            /// </summary>
            public POSMachineDTO PosMachine
            {
                get
                {
                    if (posMachine == null)
                    {
                        ExecutionContext executionContext = ExecutionContext.GetExecutionContext();
                        posMachine = new POSMachines(executionContext, executionContext.GetMachineId()).POSMachineDTO;
                        log.LogVariableState("PosMachine", posMachine);
                    }
                    return posMachine;
                }
            }
        }
    }
}
