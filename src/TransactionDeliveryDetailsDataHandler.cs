/*
 * Maps rows of the TransactionDeliveryDetails table to TransactionDeliveryDetailsDTO objects and
 * back. Reads use one batch select that joins the table to a list of dispensing ids. Insert and
 * Update share GetSqlParameters, which turns a rider id of -1 and a null login into database
 * nulls. Every statement gets the SqlTransaction handed to the constructor, so all work done
 * through one instance runs under the same transaction. Insert writes the new identity into the
 * DTO it was given and returns that same object.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Meldavel.Core.Utilities;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Reads and writes the delivery details of dispensed orders (table TransactionDeliveryDetails)
    /// </summary>
    internal class TransactionDeliveryDetailsDataHandler
    {
        private static readonly Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private readonly DataAccessHandler dataAccessHandler;
        /// <summary>
        /// Held for the life of the handler and passed to every query, so an instance built inside
        /// a caller's transaction keeps all its reads and writes in it.
        /// </summary>
        private readonly SqlTransaction sqlTransaction;

        /// <summary>
        /// Parameterized constructor
        /// </summary>
        internal TransactionDeliveryDetailsDataHandler(SqlTransaction sqlTransaction = null)
        {
            log.LogMethodEntry(sqlTransaction);
            dataAccessHandler = new DataAccessHandler();
            this.sqlTransaction = sqlTransaction;
            log.LogMethodExit();
        }

        /// <summary>
        /// Returns the delivery details of the given dispensed orders; only active ones when activeRecords is true
        /// </summary>
        internal List<TransactionDeliveryDetailsDTO> GetTransactionDeliveryDetailsDTOList(List<int> transactionOrderDispensingIdList, bool activeRecords)
        {
            log.LogMethodEntry(transactionOrderDispensingIdList, activeRecords);
            // The id list is joined as a table whose Id column holds the requested dispensing ids.
            // When @ActiveRecords is 0 every matching row is returned. Otherwise only rows whose
            // IsActive is 1 or null are returned, so a null flag counts as active. Rows come back
            // in ascending id order.
            string query = @"SELECT tdd.TransactionDeliveryDetailsId, tdd.TransactionOrderDispensingId, tdd.RiderId, tdd.IsActive
                               FROM TransactionDeliveryDetails AS tdd
                              INNER JOIN @TransactionOrderDispensingIdList List ON tdd.TransactionOrderDispensingId = List.Id
                              WHERE (@ActiveRecords = 0 OR ISNULL(tdd.IsActive, 1) = 1)
                              ORDER BY tdd.TransactionDeliveryDetailsId";
            DataTable dataTable = dataAccessHandler.BatchSelect(query, "@TransactionOrderDispensingIdList", transactionOrderDispensingIdList,
                                                                new SqlParameter[] { new SqlParameter("@ActiveRecords", activeRecords) }, sqlTransaction);
            List<TransactionDeliveryDetailsDTO> result = new List<TransactionDeliveryDetailsDTO>();
            foreach (DataRow dataRow in dataTable.Rows)
            {
                // A null RiderId reads as -1, the DTO's value for no rider, which GetSqlParameters
                // writes back as null. A null IsActive reads as true, the same rule as the WHERE
                // clause; the || stops Convert.ToBoolean from ever seeing DBNull.
                result.Add(new TransactionDeliveryDetailsDTO(Convert.ToInt32(dataRow["TransactionDeliveryDetailsId"]),
                                                             Convert.ToInt32(dataRow["TransactionOrderDispensingId"]),
                                                             dataRow["RiderId"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["RiderId"]),
                                                             dataRow["IsActive"] == DBNull.Value || Convert.ToBoolean(dataRow["IsActive"])));
            }
            log.LogMethodExit(result);
            return result;
        }

        /// <summary>
        /// Inserts the details and returns them with the id the database gave them
        /// </summary>
        internal TransactionDeliveryDetailsDTO Insert(TransactionDeliveryDetailsDTO transactionDeliveryDetailsDTO, string loginId, int siteId)
        {
            log.LogMethodEntry(transactionDeliveryDetailsDTO, loginId, siteId);
            // Two statements in one batch: the insert, then SCOPE_IDENTITY cast to int, which is
            // the identity made by this insert and is what executeScalar returns. CreatedBy and
            // LastUpdatedBy both get the login, and both dates come from the database server's
            // clock.
            string query = @"INSERT INTO TransactionDeliveryDetails
                                    (TransactionOrderDispensingId, RiderId, IsActive, site_id, CreatedBy, CreationDate, LastUpdatedBy, LastUpdateDate)
                             VALUES (@TransactionOrderDispensingId, @RiderId, @IsActive, @SiteId, @LoginId, GETDATE(), @LoginId, GETDATE());
                             SELECT CAST(SCOPE_IDENTITY() AS INT);";
            List<SqlParameter> parameters = GetSqlParameters(transactionDeliveryDetailsDTO, loginId);
            // A site id of -1 is stored as null instead of -1.
            parameters.Add(new SqlParameter("@SiteId", siteId == -1 ? (object)DBNull.Value : siteId));
            // The id is set on the caller's own DTO, so the caller sees it without using the
            // return value.
            transactionDeliveryDetailsDTO.TransactionDeliveryDetailsId = Convert.ToInt32(dataAccessHandler.executeScalar(query, parameters.ToArray(), sqlTransaction));
            log.LogMethodExit(transactionDeliveryDetailsDTO);
            return transactionDeliveryDetailsDTO;
        }

        /// <summary>
        /// Updates the details
        /// </summary>
        internal TransactionDeliveryDetailsDTO Update(TransactionDeliveryDetailsDTO transactionDeliveryDetailsDTO, string loginId)
        {
            log.LogMethodEntry(transactionDeliveryDetailsDTO, loginId);
            // CreatedBy, CreationDate and site_id are left as Insert wrote them; only the fields
            // from GetSqlParameters and the last-update pair change.
            string query = @"UPDATE TransactionDeliveryDetails
                                SET TransactionOrderDispensingId = @TransactionOrderDispensingId, RiderId = @RiderId, IsActive = @IsActive,
                                    LastUpdatedBy = @LoginId, LastUpdateDate = GETDATE()
                              WHERE TransactionDeliveryDetailsId = @TransactionDeliveryDetailsId";
            List<SqlParameter> parameters = GetSqlParameters(transactionDeliveryDetailsDTO, loginId);
            // Only Update needs the row id as a parameter; on insert the database assigns it.
            parameters.Add(new SqlParameter("@TransactionDeliveryDetailsId", transactionDeliveryDetailsDTO.TransactionDeliveryDetailsId));
            dataAccessHandler.executeUpdateQuery(query, parameters.ToArray(), sqlTransaction);
            log.LogMethodExit(transactionDeliveryDetailsDTO);
            return transactionDeliveryDetailsDTO;
        }

        /// <summary>
        /// Builds the parameters that Insert and Update have in common. A rider id of -1 and a null
        /// login are sent as DBNull, so the columns get NULL rather than the parameter counting as
        /// not supplied.
        /// </summary>
        private List<SqlParameter> GetSqlParameters(TransactionDeliveryDetailsDTO transactionDeliveryDetailsDTO, string loginId)
        {
            log.LogMethodEntry(transactionDeliveryDetailsDTO, loginId);
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@TransactionOrderDispensingId", transactionDeliveryDetailsDTO.TransactionOrderDispensingId));
            parameters.Add(new SqlParameter("@RiderId", transactionDeliveryDetailsDTO.RiderId == -1 ? (object)DBNull.Value : transactionDeliveryDetailsDTO.RiderId));
            parameters.Add(new SqlParameter("@IsActive", transactionDeliveryDetailsDTO.IsActive));
            parameters.Add(new SqlParameter("@LoginId", (object)loginId ?? DBNull.Value));
            log.LogMethodExit(parameters);
            return parameters;
        }
    }
}
