// Stand-in for the platform's inventory module: stock per inventory product code and site, kept in
// the table InventoryStock (a later sale finds the stock an earlier one moved) and changed by
// updateStock inside the transaction of the command given. The files call it as Inventory.getStock
// (...) from namespace Meldavel.Fennetix.Transaction, where the name must find a class before the
// namespace Meldavel.Fennetix.Inventory that three of them import; so the class lives in
// Meldavel.Fennetix.Transaction and the namespace is declared here, empty.
using System.Data.SqlClient;
using System.Linq;
using Meldavel.Core.Utilities;

namespace Meldavel.Fennetix.Inventory
{
    public class InventoryDTO
    {
        public int InventoryStockId { get; set; } = -1;
        public string ProductCode { get; set; }
        public int SiteId { get; set; } = -1;
        public decimal Quantity { get; set; }
    }
}

namespace Meldavel.Fennetix.Transaction
{
    using Meldavel.Fennetix.Inventory;

    public static class Inventory
    {
        private static InventoryDTO Find(string productCode, int siteId, SqlCommand command)
        {
            return StandInTable.Select<InventoryDTO>("InventoryStock", null, "ProductCode = @productCode and (@siteId = -1 or SiteId = -1 or SiteId = @siteId)",
                command == null ? null : command.Transaction, new SqlParameter("@productCode", productCode), new SqlParameter("@siteId", siteId)).FirstOrDefault();
        }

        public static bool checkValidInvProduct(string productCode, SqlCommand command) { return Find(productCode, -1, command) != null; }

        public static decimal getStock(string productCode, SqlCommand command, string posMachine, int siteId)
        {
            InventoryDTO inventoryDTO = Find(productCode, siteId, command);
            return inventoryDTO == null ? 0 : inventoryDTO.Quantity;
        }

        /// <summary>Takes the quantity out of stock (a negative quantity puts it back).</summary>
        public static void updateStock(string productCode, SqlCommand command, decimal quantity, int posMachineId, string loginId, int trxId, int lineId,
            double price, double taxPercentage, string taxInclusivePrice, int siteId)
        {
            InventoryDTO inventoryDTO = Find(productCode, siteId, command);
            if (inventoryDTO != null)
            {
                inventoryDTO.Quantity -= quantity;
                StandInTable.Save("InventoryStock", "InventoryStockId", null, inventoryDTO, command == null ? null : command.Transaction);
            }
        }
    }
}
