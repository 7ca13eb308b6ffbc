/*
 * Posts a transaction's invoice to an external fiscalization module right away when the
 * transaction's printer override rules ask for it. Rules are read by transaction id. If any exist,
 * the override option of the first rule decides whether posting happens and which fiscalization
 * type to use. A factory type is found by reflection; it supplies an implementation whose
 * PostInvoice runs inside the caller's SQL transaction. If a rule asks for it, error entries in
 * the returned sync log become a ValidationException. All failures are logged and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Data.SqlClient;
using Meldavel.Fennetix.logging;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.JobUtils;
using Meldavel.Fennetix.POS;
using Meldavel.Fennetix.Languages;
namespace Meldavel.Fennetix.Transaction
{
    public partial class TransactionUtils 
    {

        /// <summary>
        /// trxId only selects the override rules; revTrxId is the id handed to PostInvoice.
        /// sqlTransaction is passed to both the rule lookup and PostInvoice, so the reads and the
        /// posting share the caller's transaction.
        /// </summary>
        private void DoImmediatePostForFiscalization(int trxId, int revTrxId, System.Data.SqlClient.SqlTransaction sqlTransaction = null)
        {
            log.LogMethodEntry(trxId, revTrxId, sqlTransaction);
            try
            {
                TrxPOSPrinterOverrideRulesListBL trxPOSPrinterOverrideRulesList = new TrxPOSPrinterOverrideRulesListBL(Utilities.ExecutionContext);
                List<KeyValuePair<TrxPOSPrinterOverrideRulesDTO.SearchByParameters, string>> searchParams = new List<KeyValuePair<TrxPOSPrinterOverrideRulesDTO.SearchByParameters, string>>();
                searchParams.Add(new KeyValuePair<TrxPOSPrinterOverrideRulesDTO.SearchByParameters, string>(TrxPOSPrinterOverrideRulesDTO.SearchByParameters.TRANSACTION_ID, trxId.ToString()));
                List<TrxPOSPrinterOverrideRulesDTO> trxPOSPrinterOverrideRulesDTOList = trxPOSPrinterOverrideRulesList.GetTrxPOSPrinterOverrideRulesDTOList(searchParams, sqlTransaction);
                log.LogVariableState("TrxPOSPrinterOverrideRulesDTOList", trxPOSPrinterOverrideRulesDTOList);
                if (trxPOSPrinterOverrideRulesDTOList != null && trxPOSPrinterOverrideRulesDTOList.Any())
                {
                    // Only the first rule's option id is used. The other rules matter only for the
                    // throw-on-failure check further down.
                    POSPrinterOverrideOptionsBL posPrinterOverrideOptionsBL = new POSPrinterOverrideOptionsBL(Utilities.ExecutionContext, trxPOSPrinterOverrideRulesDTOList[0].POSPrinterOverrideOptionId, null);
                    POSPrinterOverrideOptionsDTO posPrinterOverrideOptionsDTO = posPrinterOverrideOptionsBL.POSPrinterOverrideOptionsDTO;
                    List<ExSysSynchLogDTO> exsystemSynchLogDTOList = new List<ExSysSynchLogDTO>();
                    DateTime serverTime = Utilities.getServerTime().Date;
                    if (posPrinterOverrideOptionsDTO != null && posPrinterOverrideOptionsDTO.DoImmediatePost)
                    {
                        ExecutionContext executionContext = Utilities.ExecutionContext;
                        Utilities utilities = Utilities;
                        // Type.GetType returns null rather than throwing when the assembly or type
                        // cannot be found. That null case leads to the exception in the final else
                        // branch.
                        Type fiscalizationFactory = Type.GetType("Meldavel.Fennetix.Fiscalization.FiscalizationFactory,Fiscalization");
                        if (fiscalizationFactory != null)
                        {
                            // GetMethod with a type array matches only a public method with
                            // exactly this parameter list. It is invoked with a null target, so it
                            // must be static.
                            MethodInfo getFennetixFiscalizationsMethod = fiscalizationFactory.GetMethod("GetFennetixFiscalizations", new Type[] { typeof(string), typeof(ExecutionContext), typeof(Utilities) });
                            if (getFennetixFiscalizationsMethod != null)
                            {
                                object[] parameters = new object[] { posPrinterOverrideOptionsDTO.FiscalizationType.ToString(), executionContext, utilities };
                                object invoiceObj = getFennetixFiscalizationsMethod.Invoke(null, parameters);
                                if (invoiceObj != null)
                                {
                                    // Looked up on the runtime type of the returned object, so any
                                    // implementation exposing PostInvoice(int, SqlTransaction) is
                                    // accepted.
                                    MethodInfo postInvoiceMethod = invoiceObj.GetType().GetMethod("PostInvoice", new Type[] { typeof(int), typeof(SqlTransaction) });
                                    if (postInvoiceMethod != null)
                                    {
                                        object[] argumentList = new object[] { revTrxId, sqlTransaction };
                                        // The cast requires PostInvoice to return a List of
                                        // ExSysSynchLogDTO; any other type throws
                                        // InvalidCastException, which the catch below logs and
                                        // rethrows.
                                        List<ExSysSynchLogDTO> result = (List<ExSysSynchLogDTO>)postInvoiceMethod.Invoke(invoiceObj, argumentList);
                                        log.LogVariableState("postInvoiceMethod result", result);
                                        // Checked across every rule for the transaction, not just
                                        // the first, so any one rule with this item code turns
                                        // failed entries into an exception.
                                        bool isErrorSahallArrows = trxPOSPrinterOverrideRulesDTOList.Any(rule => rule.OptionItemCode == POSPrinterOverrideOptionItemCode.ThrowErrorOnFailedFiscalization);
                                        if (isErrorSahallArrows)
                                        {
                                            List<ValidationError> validationErrors = new List<ValidationError>();
                                            foreach (ExSysSynchLogDTO exsysSynchLog in result)
                                            {
                                                // An entry counts only when all four conditions
                                                // hold. For example, an entry with Status "Error"
                                                // and IsSuccessFul false but empty Data is skipped.
                                                // Data is passed to GetMessage as the message to
                                                // show.
                                                if (!string.IsNullOrEmpty(exsysSynchLog.FennetixObjectGuid) && exsysSynchLog.Status == "Error" && !exsysSynchLog.IsSuccessFul && !string.IsNullOrEmpty(exsysSynchLog.Data))
                                                {
                                                    validationErrors.Add(new ValidationError("ExSysSynchLog", "Data", MessageContainerList.GetMessage(Utilities.ExecutionContext, exsysSynchLog.Data), -1, -1));
                                                }
                                            }
                                            if (validationErrors != null && validationErrors.Any())
                                            {
                                                // Errors are gathered over the whole result first,
                                                // so one exception reports every failed entry.
                                                throw new ValidationException("Validation Failed", validationErrors);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Each missing reflection piece raises message 1479 with
                                        // the name of the missing piece as its argument, so the
                                        // text shows which step failed.
                                        throw new Exception(MessageContainerList.GetMessage(executionContext, 1479, "Fiscalization.PostInvoice"));
                                    }
                                }
                                else
                                {
                                    throw new Exception(MessageContainerList.GetMessage(executionContext, 1479, "Fiscalization"));
                                }
                            }
                            else
                            {
                                throw new Exception(MessageContainerList.GetMessage(executionContext, 1479, "FiscalizationFactory.GetFennetixFiscalizations"));
                            }
                        }
                        else
                        {
                            throw new Exception(MessageContainerList.GetMessage(executionContext, 1479, "FiscalizationFactory"));
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                // Also catches the exceptions thrown in the branches above; the bare throw keeps
                // the original stack trace.
                log.Error(exp);
                log.LogMethodExit(exp.Message);
                throw;
            }
            // Reached as well when no rules exist or DoImmediatePost is false; in those cases
            // nothing is posted.
            log.LogMethodExit();
        }
    }
}
