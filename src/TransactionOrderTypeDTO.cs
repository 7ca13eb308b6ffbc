namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// An order type of transactions, such as Sale, Refund or Item Refund (table TransactionOrderType)
    /// </summary>
    public class TransactionOrderTypeDTO
    {
        private static readonly Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Search keys of the order types
        /// </summary>
        public enum SearchByParameters
        {
            /// <summary>
            /// Site of the order type; -1 matches every site
            /// </summary>
            SITE_ID
        }

        private int id;
        private string name;

        /// <summary>
        /// Default constructor
        /// </summary>
        public TransactionOrderTypeDTO()
        {
            log.LogMethodEntry();
            id = -1;
            log.LogMethodExit();
        }

        /// <summary>
        /// Parameterized constructor
        /// </summary>
        public TransactionOrderTypeDTO(int id, string name) : this()
        {
            log.LogMethodEntry(id, name);
            this.id = id;
            this.name = name;
            log.LogMethodExit();
        }

        /// <summary>
        /// Get/Set method of the Id field
        /// </summary>
        public int Id { get { return id; } set { id = value; } }

        /// <summary>
        /// Get/Set method of the Name field
        /// </summary>
        public string Name { get { return name; } set { name = value; } }
    }
}
