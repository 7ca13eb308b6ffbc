/*
 * Handles lists of transaction external attribute DTOs: it reads them by search parameters or by
 * id list, fetches the last invoice hash, and saves a list one record at a time. Save sends each
 * new or changed DTO through TrxExternalAttributeBL, so every item gets the same validation and
 * the same choice between insert and update. SQL errors are turned into ValidationException with
 * localized messages, and any other failure is logged with the item's index and rethrown. Each
 * method builds its own data handler from the transaction it receives.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Languages;

namespace Meldavel.Fennetix.Transaction
{
    public class TrxExternalAttributeListBL
    {
        private readonly ExecutionContext executionContext;
        private readonly SqlTransaction sqlTransaction;
        /// <summary>
        /// Starts empty, so Save on an object built with only the context returns at once; the list
        /// constructor may set this to null, and Save treats null as empty too.
        /// </summary>
        private List<TrxExternalAttributeDTO> TrxExternalAttributeDTOList = new List<TrxExternalAttributeDTO>();
        private static readonly Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public TrxExternalAttributeListBL(ExecutionContext executionContext)
        {
            log.LogMethodEntry(executionContext);
            this.executionContext = executionContext;
            log.LogMethodExit();
        }
        public TrxExternalAttributeListBL(ExecutionContext executionContext, List<TrxExternalAttributeDTO> trxExternalAttributeDTOList, SqlTransaction sqlTransaction = null)
           : this(executionContext)
        {
            log.LogMethodEntry(executionContext, trxExternalAttributeDTOList);
            this.TrxExternalAttributeDTOList = trxExternalAttributeDTOList;
            this.sqlTransaction = sqlTransaction;
            log.LogMethodExit();
        }

        public List<TrxExternalAttributeDTO> GetTrxExternalAttributeDTOList(List<KeyValuePair<TrxExternalAttributeDTO.SearchByParameters, string>> searchParameters, SqlTransaction sqlTransaction = null)
        {
            log.LogMethodEntry(searchParameters, sqlTransaction);
            TrxExternalAttributeDataHandler trxExternalAttributeDataHandler = new TrxExternalAttributeDataHandler(sqlTransaction);
            List<TrxExternalAttributeDTO> returnValue = trxExternalAttributeDataHandler.GetTrxExternalAttributeDTOList(searchParameters);
            log.LogMethodExit(returnValue);
            return returnValue;
        }

        public List<TrxExternalAttributeDTO> GetTrxExternalAttributeDTOList(List<int> TrxExternalAttributeIdList, SqlTransaction sqlTransaction, bool activeRecords = true)
        {
            log.LogMethodEntry(TrxExternalAttributeIdList, sqlTransaction);
            TrxExternalAttributeDataHandler TrxExternalAttributeDataHandler = new TrxExternalAttributeDataHandler(sqlTransaction);
            List<TrxExternalAttributeDTO> returnValue = TrxExternalAttributeDataHandler.GetTrxExternalAttributeDTOList(TrxExternalAttributeIdList, activeRecords);
            log.LogMethodExit(returnValue);
            return returnValue;
        }


        public string GetInvoiceHash(SqlTransaction sqlTransaction)
        {
            TrxExternalAttributeDataHandler  trxExtAttributeHandler = new TrxExternalAttributeDataHandler(sqlTransaction);
            string lastTransactionInvoice = trxExtAttributeHandler.GetLastTransactionInvoiceHash();
            return lastTransactionInvoice;
        }

        /// <summary>
        /// Transaction id 1 is treated as the first in the chain, with no earlier invoice, so a
        /// fixed Base64 value built from the integer zero is returned without touching the
        /// database. Any other id gets the same lookup as GetInvoiceHash, and the id itself is not
        /// passed on.
        /// </summary>
        public string GetPreviousInvoiceHash(TransactionDTO trx, SqlTransaction sqlTransaction)
        {
            if (trx.TransactionId == 1)
            {
                byte[] bytes = BitConverter.GetBytes(0);
                return (Convert.ToBase64String(bytes));
            }
            else
            {
                TrxExternalAttributeDataHandler trxExtAttributeHandler = new TrxExternalAttributeDataHandler(sqlTransaction);
                string lastTransactionInvoice = trxExtAttributeHandler.GetLastTransactionInvoiceHash();
                return lastTransactionInvoice;
            }
        }

        /// <summary>
        /// Saves the TrxExternalAttribute list
        /// </summary>
        public void Save(SqlTransaction sqlTransaction = null)
        {
            log.LogMethodEntry(sqlTransaction);
            // A transaction passed to this call takes priority; otherwise the one given to the
            // constructor is used, and either may be null.
            sqlTransaction = sqlTransaction ?? this.sqlTransaction;
            if (TrxExternalAttributeDTOList == null ||
                TrxExternalAttributeDTOList.Any() == false)
            {
                log.LogMethodExit(null, "List is empty");
                return;
            }
            // The first failure ends the loop, so items before it have already been written
            // through the shared transaction and later items are not attempted.
            for (int i = 0; i < TrxExternalAttributeDTOList.Count; i++)
            {
                var trxExternalAttributeDTO = TrxExternalAttributeDTOList[i];
                // A negative id marks a new record that must be inserted even when IsChanged is
                // false; stored records without edits are skipped.
                if (trxExternalAttributeDTO.IsChanged || trxExternalAttributeDTO.TrxExternalAttributeId < 0)
                {
                    try
                    {
                        TrxExternalAttributeBL trxExternalAttributeBL = new TrxExternalAttributeBL(executionContext, trxExternalAttributeDTO, sqlTransaction);
                        trxExternalAttributeBL.Save(sqlTransaction);
                    }
                    catch (SqlException sqlEx)
                    {
                        log.Error(sqlEx);
                        // SQL Server reports 2601 for a duplicate key in a unique index, and that
                        // case maps to message 1872. Error 547 maps to 1869, and any other number
                        // uses the server's message text as the lookup key.
                        if (sqlEx.Number == 2601)
                        {
                            // Catch clauses of one try do not handle each other's exceptions, so
                            // this ValidationException leaves Save without the index logging
                            // below.
                            throw new ValidationException(MessageContainerList.GetMessage(executionContext, 1872));
                        }
                        else if (sqlEx.Number == 547)//foreign key constrains
                        {
                            throw new ValidationException(MessageContainerList.GetMessage(executionContext, 1869));
                        }
                        else
                        {
                            throw new ValidationException(MessageContainerList.GetMessage(executionContext, sqlEx.Message));
                        }
                    }
                    catch (Exception ex)
                    {
                        // Non-SQL failures, including a ValidationException from
                        // TrxExternalAttributeBL.Save, are logged with the failing index and DTO
                        // and then rethrown with their original stack trace.
                        log.Error("Error occurred while saving TrxExternalAttributeDTO.", ex);
                        log.LogVariableState("Record Index ", i);
                        log.LogVariableState("TrxExternalAttributeDTO", trxExternalAttributeDTO);
                        throw;
                    }
                }
            }
            log.LogMethodExit();
        }
    }
}
