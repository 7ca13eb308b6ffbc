/*
 * Validates and saves one TrxPOSPrinterOverrideRulesDTO, using the ExecutionContext for the user
 * and site stored with it and for the language of messages. Save runs Validate first, then inserts
 * a rule whose id is negative or updates one whose IsChanged is set, through a
 * TrxPOSPrinterOverrideRulesDataHandler bound to the given SqlTransaction, and keeps the DTO the
 * data handler returns.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Languages;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Validates and saves one POS printer override rule of a transaction
    /// </summary>
    public class TrxPOSPrinterOverrideRulesBL
    {
        private static readonly Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private readonly ExecutionContext executionContext;
        /// <summary>
        /// Not readonly because Save replaces it with the DTO returned by the data handler; the
        /// property then exposes that one.
        /// </summary>
        private TrxPOSPrinterOverrideRulesDTO trxPOSPrinterOverrideRulesDTO;

        /// <summary>
        /// Parameterized constructor
        /// </summary>
        public TrxPOSPrinterOverrideRulesBL(ExecutionContext executionContext, TrxPOSPrinterOverrideRulesDTO trxPOSPrinterOverrideRulesDTO)
        {
            log.LogMethodEntry(executionContext, trxPOSPrinterOverrideRulesDTO);
            this.executionContext = executionContext;
            this.trxPOSPrinterOverrideRulesDTO = trxPOSPrinterOverrideRulesDTO;
            log.LogMethodExit();
        }

        /// <summary>
        /// Throws a ValidationException when the rule is missing or is not taken from a POS printer override rule
        /// </summary>
        public void Validate()
        {
            log.LogMethodEntry();
            List<ValidationError> validationErrorList = new List<ValidationError>();
            // The else-if means a null rule reports one error and the id test is never reached on
            // null.
            if (trxPOSPrinterOverrideRulesDTO == null)
            {
                validationErrorList.Add(new ValidationError("TrxPOSPrinterOverrideRules", "TrxPOSPrinterOverrideRulesDTO",
                                                            MessageContainerList.GetMessage(executionContext, "The printer override rule is empty")));
            }
            else if (trxPOSPrinterOverrideRulesDTO.POSPrinterOverrideRuleId < 0)
            {
                // The message's placeholder is filled with the rule's own
                // TrxPOSPrinterOverrideRuleId, -1 for a rule not yet saved.
                validationErrorList.Add(new ValidationError("TrxPOSPrinterOverrideRules", "POSPrinterOverrideRuleId",
                                                            MessageContainerList.GetMessage(executionContext, "The printer override rule {0} does not name a POS printer override rule",
                                                                                            trxPOSPrinterOverrideRulesDTO.TrxPOSPrinterOverrideRuleId)));
            }
            if (validationErrorList.Any())
            {
                log.LogMethodExit(null, "Throwing Validation Exception - " + string.Join(Environment.NewLine, validationErrorList.Select(x => x.Message)));
                throw new ValidationException(MessageContainerList.GetMessage(executionContext, "Validation Failed."), validationErrorList);
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Inserts a rule not yet saved, updates a changed one; validates first
        /// </summary>
        public void Save(SqlTransaction sqlTransaction = null)
        {
            log.LogMethodEntry(sqlTransaction);
            // Validation runs before the data handler is built, so a null rule ends in a
            // ValidationException instead of a NullReferenceException below.
            Validate();
            TrxPOSPrinterOverrideRulesDataHandler trxPOSPrinterOverrideRulesDataHandler = new TrxPOSPrinterOverrideRulesDataHandler(sqlTransaction);
            // This test must come first: IsChanged is also true for a negative id, so checking it
            // first would send a new rule to Update.
            if (trxPOSPrinterOverrideRulesDTO.TrxPOSPrinterOverrideRuleId < 0)
            {
                trxPOSPrinterOverrideRulesDTO = trxPOSPrinterOverrideRulesDataHandler.Insert(trxPOSPrinterOverrideRulesDTO, executionContext.GetUserId(), executionContext.GetSiteId());
                // Clears the changed flag on the returned DTO; a saved rule that is not edited
                // again then takes neither branch and makes no database call.
                trxPOSPrinterOverrideRulesDTO.AcceptChanges();
            }
            else if (trxPOSPrinterOverrideRulesDTO.IsChanged)
            {
                trxPOSPrinterOverrideRulesDTO = trxPOSPrinterOverrideRulesDataHandler.Update(trxPOSPrinterOverrideRulesDTO, executionContext.GetUserId(), executionContext.GetSiteId());
                trxPOSPrinterOverrideRulesDTO.AcceptChanges();
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Gets the TrxPOSPrinterOverrideRulesDTO
        /// </summary>
        public TrxPOSPrinterOverrideRulesDTO TrxPOSPrinterOverrideRulesDTO
        {
            get { return trxPOSPrinterOverrideRulesDTO; }
        }
    }
}
