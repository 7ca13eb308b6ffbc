/*
 * Wraps one transaction external attribute DTO and writes it to the database through
 * TrxExternalAttributeDataHandler. A caller either hands in an existing DTO or an id; with an id,
 * the record is loaded at construction and a missing row raises EntityNotFoundException. Save
 * calls Validate first, then inserts when the id is negative or updates when the DTO reports
 * changes. It then replaces the held DTO with the one the data handler returns and marks it
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Languages;


namespace Meldavel.Fennetix.Transaction
{
    public class TrxExternalAttributeBL
    {
        /// <summary>
        /// Save replaces this with whatever Insert or Update returns, so callers should read it
        /// again through the TrxExternalAttributeDTO property after saving.
        /// </summary>
        private TrxExternalAttributeDTO trxExternalAttributeDTO;
        private readonly ExecutionContext executionContext;
        private readonly SqlTransaction sqlTransaction;
        private static readonly Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Shared by both public constructors; the context set here supplies the user and site ids
        /// in Save and the language for messages in the id constructor.
        /// </summary>
        private TrxExternalAttributeBL(ExecutionContext executionContext)
        {
            log.LogMethodEntry(executionContext);
            this.executionContext = executionContext;
            log.LogMethodExit();
        }

        public TrxExternalAttributeBL(ExecutionContext executionContext, TrxExternalAttributeDTO trxExternalAttributeDTO, SqlTransaction sqlTransaction = null)
            : this(executionContext)
        {
            log.LogMethodEntry(executionContext, trxExternalAttributeDTO);
            this.trxExternalAttributeDTO = trxExternalAttributeDTO;
            this.sqlTransaction = sqlTransaction;
            log.LogMethodExit();
        }

        /// <summary>
        /// Loads the record through a data handler built on the given transaction; a null result
        /// raises EntityNotFoundException with a localized message that carries the id.
        /// </summary>
        public TrxExternalAttributeBL(ExecutionContext executionContext, int TrxExternalAttributeId, SqlTransaction sqlTransaction = null)
            : this(executionContext)
        {
            log.LogMethodEntry(executionContext, TrxExternalAttributeId, sqlTransaction);
            TrxExternalAttributeDataHandler TrxExternalAttributeDataHandler = new TrxExternalAttributeDataHandler(sqlTransaction);
            trxExternalAttributeDTO = TrxExternalAttributeDataHandler.GetTrxExternalAttributeDTO(TrxExternalAttributeId);
            // The property returns the field assigned just above, so this tests the loaded result.
            if (TrxExternalAttributeDTO == null)
            {
                string message = MessageContainerList.GetMessage(executionContext, 2196, "TrxExternalAttribute", TrxExternalAttributeId);
                log.LogMethodExit(null, "Throwing Exception - " + message);
                throw new EntityNotFoundException(message);
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Saves the TrxExternalAttribute
        /// Checks if the TrxExternalAttributeId is less than 0
        /// If it is less than 0, then inserts
        /// else updates
        /// </summary>
        public void Save(SqlTransaction sqlTransaction = null)
        {
            log.LogMethodEntry();
            TrxExternalAttributeDataHandler trxExternalAttributeDataHandler = new TrxExternalAttributeDataHandler(sqlTransaction);
            // Validation runs before any database work, so a record with errors causes no insert
            // or update, and all error messages are joined into the log before the exception is
            // thrown.
            List<ValidationError> validationErrors = Validate();
            if (validationErrors.Any())
            {
                log.LogMethodExit(null, "Thowing Validation Exception" + string.Join(Environment.NewLine, validationErrors.Select(x => x.Message)));
                throw new ValidationException("Validation Failed.", validationErrors);
            }
            // A negative id marks a record that has never been stored; for example, -1 takes the
            // insert branch while 42 takes the update branch.
            if (trxExternalAttributeDTO.TrxExternalAttributeId < 0)
            {
                trxExternalAttributeDTO = trxExternalAttributeDataHandler.Insert(trxExternalAttributeDTO, executionContext.GetUserId(), executionContext.GetSiteId());
                // AcceptChanges is called on the returned object so that IsChanged reads false and
                // a second Save without edits writes nothing.
                TrxExternalAttributeDTO.AcceptChanges();
            }
            else
            {
                // Stored records with no edits skip the database entirely.
                if (trxExternalAttributeDTO.IsChanged)
                {
                    trxExternalAttributeDTO = trxExternalAttributeDataHandler.Update(trxExternalAttributeDTO, executionContext.GetUserId(), executionContext.GetSiteId());
                    TrxExternalAttributeDTO.AcceptChanges();
                }
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Validates Transaction Headers external attributes
        /// </summary>
        public List<ValidationError> Validate(SqlTransaction sqlTransaction = null)
        {
            log.LogMethodEntry(sqlTransaction);
            List<ValidationError> validationErrorList = new List<ValidationError>();
            string errorMessage = string.Empty;
            log.LogMethodExit(validationErrorList);
            return validationErrorList;
        }

        /// <summary>
        /// Gets the TrxExternalAttributeDTO
        /// </summary>
        public TrxExternalAttributeDTO TrxExternalAttributeDTO
        {
            get
            {
                return trxExternalAttributeDTO;
            }
        }
    }
}
