/*
 * Wraps TrxPOSPrinterOverrideRulesDataHandler for callers in three ways: list reads, saving a
 * batch of rule DTOs one by one through TrxPOSPrinterOverrideRulesBL, and turning rules into a
 * sequence id or a print template id. Each method creates its own data handler with the
 * transaction given to that method, so reads and lookups do not use the transaction held by the
 * instance; only Save falls back to it. The constructor taking a list is needed for Save to do
 * anything, since the plain constructor leaves the list null.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Languages;
using Meldavel.Fennetix.POS;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// Reads and saves the POS printer override rules of transactions, and resolves the sequence
    /// and the print template that the rules point at
    /// </summary>
    public class TrxPOSPrinterOverrideRulesListBL
    {
        private static readonly Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private readonly ExecutionContext executionContext;
        private readonly SqlTransaction sqlTransaction;
        /// <summary>
        /// Set only by the second constructor; Save reads it and writes nothing when it is null or
        /// empty.
        /// </summary>
        private List<TrxPOSPrinterOverrideRulesDTO> trxPOSPrinterOverrideRulesDTOList;

        /// <summary>
        /// Parameterized constructor
        /// </summary>
        public TrxPOSPrinterOverrideRulesListBL(ExecutionContext executionContext)
        {
            log.LogMethodEntry(executionContext);
            this.executionContext = executionContext;
            log.LogMethodExit();
        }

        /// <summary>
        /// Parameterized constructor with the rules to save
        /// </summary>
        public TrxPOSPrinterOverrideRulesListBL(ExecutionContext executionContext, List<TrxPOSPrinterOverrideRulesDTO> trxPOSPrinterOverrideRulesDTOList, SqlTransaction sqlTransaction = null)
            : this(executionContext)
        {
            log.LogMethodEntry(executionContext, trxPOSPrinterOverrideRulesDTOList, sqlTransaction);
            this.trxPOSPrinterOverrideRulesDTOList = trxPOSPrinterOverrideRulesDTOList;
            this.sqlTransaction = sqlTransaction;
            log.LogMethodExit();
        }

        /// <summary>
        /// Returns the rules matching the search parameters
        /// </summary>
        public List<TrxPOSPrinterOverrideRulesDTO> GetTrxPOSPrinterOverrideRulesDTOList(List<KeyValuePair<TrxPOSPrinterOverrideRulesDTO.SearchByParameters, string>> searchParameters, SqlTransaction sqlTransaction = null)
        {
            log.LogMethodEntry(searchParameters, sqlTransaction);
            // Uses only the transaction passed here, not the one given to the constructor.
            TrxPOSPrinterOverrideRulesDataHandler trxPOSPrinterOverrideRulesDataHandler = new TrxPOSPrinterOverrideRulesDataHandler(sqlTransaction);
            List<TrxPOSPrinterOverrideRulesDTO> result = trxPOSPrinterOverrideRulesDataHandler.GetTrxPOSPrinterOverrideRulesDTOList(searchParameters);
            log.LogMethodExit(result);
            return result;
        }

        /// <summary>
        /// Saves the rules given to the constructor that are new or changed
        /// </summary>
        public void Save(SqlTransaction sqlTransaction = null)
        {
            log.LogMethodEntry(sqlTransaction);
            if (trxPOSPrinterOverrideRulesDTOList == null || !trxPOSPrinterOverrideRulesDTOList.Any())
            {
                log.LogMethodExit(null, "List is empty");
                return;
            }
            // A transaction passed to Save takes precedence over the one from the constructor; if
            // both are null, null is passed on.
            SqlTransaction transaction = sqlTransaction ?? this.sqlTransaction;
            foreach (TrxPOSPrinterOverrideRulesDTO trxPOSPrinterOverrideRulesDTO in trxPOSPrinterOverrideRulesDTOList)
            {
                // Unchanged DTOs are skipped, and the others are saved one at a time in list
                // order. An exception stops the loop with the earlier DTOs already written.
                if (trxPOSPrinterOverrideRulesDTO.IsChanged)
                {
                    TrxPOSPrinterOverrideRulesBL trxPOSPrinterOverrideRulesBL = new TrxPOSPrinterOverrideRulesBL(executionContext, trxPOSPrinterOverrideRulesDTO);
                    trxPOSPrinterOverrideRulesBL.Save(transaction);
                }
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Returns the id of the sequence that a Sequence rule points at through its ItemSourceColumnGuid
        /// </summary>
        public int GetSequenceId(TrxPOSPrinterOverrideRulesDTO trxPOSPrinterOverrideRulesDTO, SqlTransaction sqlTransaction = null)
        {
            log.LogMethodEntry(trxPOSPrinterOverrideRulesDTO, sqlTransaction);
            // A null DTO, or a rule with any other item code, throws ValidationException before
            // the database is queried.
            if (trxPOSPrinterOverrideRulesDTO == null || trxPOSPrinterOverrideRulesDTO.OptionItemCode != POSPrinterOverrideOptionItemCode.Sequence)
            {
                string message = MessageContainerList.GetMessage(executionContext, "The printer override rule is not a sequence rule");
                log.LogMethodExit(null, "Throwing Validation Exception - " + message);
                throw new ValidationException(message);
            }
            TrxPOSPrinterOverrideRulesDataHandler trxPOSPrinterOverrideRulesDataHandler = new TrxPOSPrinterOverrideRulesDataHandler(sqlTransaction);
            // The rule's ItemSourceColumnGuid is matched against Sequences.Guid. No match throws
            // below, so callers never get a sentinel value here, unlike GetTemplateId.
            int? sequenceId = trxPOSPrinterOverrideRulesDataHandler.GetSequenceId(trxPOSPrinterOverrideRulesDTO.ItemSourceColumnGuid);
            if (sequenceId == null)
            {
                string message = MessageContainerList.GetMessage(executionContext, "The sequence {0} of the printer override rule is not found", trxPOSPrinterOverrideRulesDTO.ItemSourceColumnGuid);
                log.LogMethodExit(null, "Throwing Validation Exception - " + message);
                throw new ValidationException(message);
            }
            log.LogMethodExit(sequenceId.Value);
            return sequenceId.Value;
        }

        /// <summary>
        /// Returns the print template that the transaction's override options give the POS printer:
        /// the printer's active Template rule for one of the options of the transaction's rules.
        /// Returns -1 when the printer has no such rule, so that its own template stays.
        /// </summary>
        public int GetTemplateId(List<TrxPOSPrinterOverrideRulesDTO> trxPOSPrinterOverrideRulesDTOList, POSPrinterDTO posPrinterDTO, SqlTransaction sqlTransaction = null)
        {
            log.LogMethodEntry(trxPOSPrinterOverrideRulesDTOList, posPrinterDTO, sqlTransaction);
            int templateId = -1;
            // Any null input skips the lookup and returns -1 rather than throwing.
            if (trxPOSPrinterOverrideRulesDTOList != null && posPrinterDTO != null && posPrinterDTO.POSPrinterOverrideRulesDTOList != null)
            {
                // Inactive transaction rules are ignored; for example, active rules with options 3
                // and 5 and an inactive one with 7 give the set {3, 5}.
                HashSet<int> optionIdSet = new HashSet<int>(trxPOSPrinterOverrideRulesDTOList.Where(rule => rule.IsActive).Select(rule => rule.POSPrinterOverrideOptionId));
                // Takes the first matching rule in the printer's list order: with Template rules
                // for options 5 and 3, where 5 comes first, option 5's rule wins. OptionItemCode
                // is text here and is compared case-insensitively to the enum name.
                POSPrinterOverrideRulesDTO templateRuleDTO = posPrinterDTO.POSPrinterOverrideRulesDTOList.FirstOrDefault(rule => rule.IsActive
                                                                && optionIdSet.Contains(rule.POSPrinterOverrideOptionId)
                                                                && POSPrinterOverrideOptionItemCode.Template.ToString().Equals(rule.OptionItemCode, StringComparison.OrdinalIgnoreCase));
                if (templateRuleDTO != null)
                {
                    TrxPOSPrinterOverrideRulesDataHandler trxPOSPrinterOverrideRulesDataHandler = new TrxPOSPrinterOverrideRulesDataHandler(sqlTransaction);
                    // The guid is taken from the printer's rule, not from the transaction's rules;
                    // a guid with no PrintTemplate row leaves templateId at -1.
                    int? printTemplateId = trxPOSPrinterOverrideRulesDataHandler.GetPrintTemplateId(templateRuleDTO.ItemSourceColumnGuid);
                    if (printTemplateId != null)
                    {
                        templateId = printTemplateId.Value;
                    }
                }
            }
            log.LogMethodExit(templateId);
            return templateId;
        }
    }
}
