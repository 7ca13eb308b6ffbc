/*
 * Reads transaction lines for a batch of transaction ids in one query and turns each row into a
 * TransactionLineDTO. GetTransactionLineDTOList runs the query and maps each row through
 * GetTransactionLineDTO. It then makes a second pass that links each child line to its parent by
 * copying the parent's ClientGuid into ParentLineGuid. Both methods share the optional
 * SqlTransaction given to the constructor, so when one is passed the reads take part in the
 * caller's transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Meldavel.Core.Utilities;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Reads the lines of transactions (table trx_lines)
    /// </summary>
    internal class TransactionLineDataHandler
    {
        private static readonly Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private readonly DataAccessHandler dataAccessHandler;
        /// <summary>
        /// Null when the handler is used outside a transaction; it is handed to the BatchSelect
        /// call so the read runs inside that transaction.
        /// </summary>
        private readonly SqlTransaction sqlTransaction;

        /// <summary>
        /// Parameterized constructor
        /// </summary>
        internal TransactionLineDataHandler(SqlTransaction sqlTransaction = null)
        {
            log.LogMethodEntry(sqlTransaction);
            dataAccessHandler = new DataAccessHandler();
            this.sqlTransaction = sqlTransaction;
            log.LogMethodExit();
        }

        /// <summary>
        /// Returns the lines of the given transactions in line order; without the cancelled lines when
        /// activeLinesOnly is true. A child line carries the guid of its parent line as ParentLineGuid.
        /// </summary>
        internal List<TransactionLineDTO> GetTransactionLineDTOList(List<int> transactionIdList, bool activeLinesOnly)
        {
            log.LogMethodEntry(transactionIdList, activeLinesOnly);
            // The id list is joined as a table on its Id column, so only lines of the listed
            // transactions come back. The left joins keep a line whose product, product type, tax
            // or card row is missing, and those looked-up columns are then DBNull. With
            // @ActiveLinesOnly 0 every line is returned; with 1 only lines whose CancelledTime is
            // null are returned. Ordering by TrxId then LineId gives, for example, (7,1), (7,2),
            // (9,1).
            string query = @"SELECT tl.TrxId, tl.LineId, tl.product_id, p.product_name, pt.product_type, tl.price, tl.quantity, tl.amount,
                                    tl.card_id, tl.card_number, cl.guid AS CardGuid, tl.credits, tl.courtesy, tl.bonus, tl.time, tl.tickets,
                                    tl.loyalty_points, tl.tax_id, t.tax_name, tl.tax_percentage, tl.Remarks, tl.Promotion_id, tl.ParentLineId,
                                    tl.OriginalLineID, tl.ReceiptPrinted, tl.UserPrice, tl.KOTPrintCount, tl.KDSSent, tl.IsWaiverSignRequired,
                                    tl.MembershipId, tl.CancelledTime, tl.LastUpdateDate, tl.site_id, tl.Guid
                               FROM trx_lines tl
                              INNER JOIN @TransactionIdList List ON tl.TrxId = List.Id
                               LEFT OUTER JOIN products p ON p.product_id = tl.product_id
                               LEFT OUTER JOIN product_type pt ON pt.product_type_id = p.product_type_id
                               LEFT OUTER JOIN tax t ON t.tax_id = tl.tax_id
                               LEFT OUTER JOIN cards cl ON cl.card_id = tl.card_id
                              WHERE (@ActiveLinesOnly = 0 OR tl.CancelledTime IS NULL)
                              ORDER BY tl.TrxId, tl.LineId";
            // The list goes in as @TransactionIdList and the flag as a bool parameter, so false
            // compares as 0 and true as 1 in the WHERE test.
            DataTable dataTable = dataAccessHandler.BatchSelect(query, "@TransactionIdList", transactionIdList,
                                                                new SqlParameter[] { new SqlParameter("@ActiveLinesOnly", activeLinesOnly) }, sqlTransaction);
            // Rows are mapped in query order, so the list keeps the TrxId, LineId order.
            List<TransactionLineDTO> result = new List<TransactionLineDTO>();
            foreach (DataRow dataRow in dataTable.Rows)
            {
                result.Add(GetTransactionLineDTO(dataRow));
            }
            // This pass runs after every row is mapped, so a parent is found whatever its position
            // in the list. Only lines with a parent id take part, because -1 marks a line without
            // one.
            foreach (TransactionLineDTO transactionLineDTO in result.Where(x => x.ParentLineId > -1))
            {
                TransactionLineDTO parentLineDTO = result.Find(x => x.TransactionId == transactionLineDTO.TransactionId && x.LineId == transactionLineDTO.ParentLineId);
                // The parent can be absent, for example a cancelled parent filtered out when
                // activeLinesOnly is true. The child's ParentLineGuid is then not set here.
                if (parentLineDTO != null)
                {
                    transactionLineDTO.ParentLineGuid = parentLineDTO.ClientGuid;
                }
            }
            log.LogMethodExit(result);
            return result;
        }

        /// <summary>
        /// Maps one query row, turning DBNull from nullable or left-joined columns into fixed
        /// defaults: -1, null, false, 0, "N" or DateTime.MinValue depending on the column.
        /// </summary>
        private TransactionLineDTO GetTransactionLineDTO(DataRow dataRow)
        {
            log.LogMethodEntry(dataRow);
            TransactionLineDTO transactionLineDTO = new TransactionLineDTO();
            // TrxId and LineId are the only columns read without a DBNull check.
            transactionLineDTO.TransactionId = Convert.ToInt32(dataRow["TrxId"]);
            transactionLineDTO.LineId = Convert.ToInt32(dataRow["LineId"]);
            // Absent ids become -1, the same value the parent pass tests against with ParentLineId
            // > -1.
            transactionLineDTO.ProductId = dataRow["product_id"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["product_id"]);
            transactionLineDTO.ProductName = dataRow["product_name"] == DBNull.Value ? null : dataRow["product_name"].ToString();
            transactionLineDTO.ProductTypeCode = dataRow["product_type"] == DBNull.Value ? null : dataRow["product_type"].ToString();
            // Money and count columns stay null rather than becoming 0, so an absent value can be
            // told apart from a zero one.
            transactionLineDTO.Price = dataRow["price"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(dataRow["price"]);
            transactionLineDTO.Quantity = dataRow["quantity"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(dataRow["quantity"]);
            transactionLineDTO.Amount = dataRow["amount"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(dataRow["amount"]);
            transactionLineDTO.CardId = dataRow["card_id"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["card_id"]);
            transactionLineDTO.CardNumber = dataRow["card_number"] == DBNull.Value ? null : dataRow["card_number"].ToString();
            transactionLineDTO.CardGuid = dataRow["CardGuid"] == DBNull.Value ? null : dataRow["CardGuid"].ToString();
            transactionLineDTO.Credits = dataRow["credits"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(dataRow["credits"]);
            transactionLineDTO.Courtesy = dataRow["courtesy"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(dataRow["courtesy"]);
            transactionLineDTO.Bonus = dataRow["bonus"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(dataRow["bonus"]);
            transactionLineDTO.Time = dataRow["time"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(dataRow["time"]);
            transactionLineDTO.Tickets = dataRow["tickets"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(dataRow["tickets"]);
            transactionLineDTO.LoyaltyPoints = dataRow["loyalty_points"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(dataRow["loyalty_points"]);
            transactionLineDTO.TaxId = dataRow["tax_id"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["tax_id"]);
            transactionLineDTO.TaxName = dataRow["tax_name"] == DBNull.Value ? null : dataRow["tax_name"].ToString();
            transactionLineDTO.TaxPercentage = dataRow["tax_percentage"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(dataRow["tax_percentage"]);
            transactionLineDTO.Remarks = dataRow["Remarks"] == DBNull.Value ? null : dataRow["Remarks"].ToString();
            transactionLineDTO.PromotionId = dataRow["Promotion_id"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["Promotion_id"]);
            transactionLineDTO.ParentLineId = dataRow["ParentLineId"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["ParentLineId"]);
            transactionLineDTO.OriginalLineId = dataRow["OriginalLineID"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["OriginalLineID"]);
            // Flags read false when DBNull; the && short-circuit keeps Convert.ToBoolean from ever
            // seeing DBNull.
            transactionLineDTO.ReceiptPrinted = dataRow["ReceiptPrinted"] != DBNull.Value && Convert.ToBoolean(dataRow["ReceiptPrinted"]);
            transactionLineDTO.UserPrice = dataRow["UserPrice"] != DBNull.Value && Convert.ToBoolean(dataRow["UserPrice"]);
            transactionLineDTO.KOTPrintCount = dataRow["KOTPrintCount"] == DBNull.Value ? 0 : Convert.ToInt32(dataRow["KOTPrintCount"]);
            transactionLineDTO.KDSSent = dataRow["KDSSent"] != DBNull.Value && Convert.ToBoolean(dataRow["KDSSent"]);
            // A missing waiver flag reads as the string "N"; otherwise the stored text is kept as
            // it is.
            transactionLineDTO.IsWaiverSignRequired = dataRow["IsWaiverSignRequired"] == DBNull.Value ? "N" : dataRow["IsWaiverSignRequired"].ToString();
            transactionLineDTO.MembershipId = dataRow["MembershipId"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["MembershipId"]);
            // CancelledTime stays null for a line that is not cancelled, matching the IS NULL test
            // in the query.
            transactionLineDTO.CancelledTime = dataRow["CancelledTime"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(dataRow["CancelledTime"]);
            // A missing last update date becomes DateTime.MinValue instead of null.
            transactionLineDTO.LastUpdatedDate = dataRow["LastUpdateDate"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(dataRow["LastUpdateDate"]);
            transactionLineDTO.SiteId = dataRow["site_id"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["site_id"]);
            // Guid may be null, and ClientGuid copies it below, so children of such a line get a
            // null ParentLineGuid.
            transactionLineDTO.Guid = dataRow["Guid"] == DBNull.Value ? null : dataRow["Guid"].ToString();
            // A saved line is its own client-side line, so its guid also ties its children to it.
            transactionLineDTO.ClientGuid = transactionLineDTO.Guid;
            log.LogMethodExit(transactionLineDTO);
            return transactionLineDTO;
        }
    }
}
