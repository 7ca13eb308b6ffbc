/*
 * Rebuilds an in-memory transaction, `newTrx`, from the client-supplied `transactionDTO`, replays
 * its discount history, and produces emails, tokens and invoice types for it. `ApplyDiscounts`
 * creates or refreshes the header and then adds each line. Combo lines are built together with
 * their children, top-level attraction lines are built directly, and other lines go through
 * `CreateTransactionLine`. It then recomputes amounts and calls `ApplyTransactionDiscount`, which
 * uses `IsDiscountApplied` so that no history entry already on `newTrx` is applied twice. The
 * email methods look up a template by code for the current site and render it from `newTrx`.
 * `GenerateTransactionBasedToken` reuses or creates a token keyed to the transaction guid. All of
 * these methods share the `transactionDTO` and `newTrx` fields of the partial class, so the lines
 * must exist on `newTrx` before discounts are replayed.
 */
using Meldavel.Core.BusinessLogic;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Communication;
using Meldavel.Fennetix.Device.Payment;
using Meldavel.Fennetix.Discounts;
using Meldavel.Fennetix.Game;
using Meldavel.Fennetix.Languages;
using Meldavel.Fennetix.logging;
using Meldavel.Fennetix.Maintenance;
using Meldavel.Fennetix.POS;
using Meldavel.Fennetix.Printer;
using Meldavel.Fennetix.Product;
using Meldavel.Fennetix.Site;
using Meldavel.Fennetix.User;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
namespace Meldavel.Fennetix.Transaction
{
    public partial class TransactionBL
    {
        /// <summary>
        /// Walks the incoming discount history in list order and does nothing when the list is null
        /// or empty. A non-cancelled entry that `IsDiscountApplied` does not find on `newTrx` is
        /// applied in one of two ways. A coupon entry is validated and then applied as a coupon.
        /// Any other entry is applied only when its discount container is found with
        /// `AutomaticApply` equal to "N". A cancelled entry cancels its discount line on `newTrx`,
        /// unless its `DiscountId` is -1.
        /// </summary>
        private void ApplyTransactionDiscount()
        {
            if (transactionDTO.DiscountApplicationHistoryDTOList != null && transactionDTO.DiscountApplicationHistoryDTOList.Any())
            {
                foreach (var discountApplicationHistoryDTO in transactionDTO.DiscountApplicationHistoryDTOList)
                {
                    if (discountApplicationHistoryDTO.IsCancelled == false)
                    {
                        // Stays null when the entry has no line guid or when no line on `newTrx`
                        // carries that guid. In that case a null line is passed to
                        // `ApplyDiscount`.
                        Meldavel.Fennetix.Transaction.Transaction.TransactionLine correspondingTrxLine = null;
                        if (!string.IsNullOrEmpty(discountApplicationHistoryDTO.TransactionLineGuid))
                        {
                            List<Meldavel.Fennetix.Transaction.Transaction.TransactionLine> trxLines = newTrx.TrxLines.Where(x => x.Guid == discountApplicationHistoryDTO.TransactionLineGuid).ToList();
                            if (trxLines != null && trxLines.Any())
                            {
                                // If several lines share the guid, only the first one in
                                // `TrxLines` order is used.
                                correspondingTrxLine = trxLines[0];
                            }
                        }
                        // Skipping entries already present lets the same history be replayed on a
                        // transaction loaded from the database without stacking the same discount
                        // twice.
                        if (IsDiscountApplied(discountApplicationHistoryDTO) == false)
                        {
                            if (!string.IsNullOrEmpty(discountApplicationHistoryDTO.CouponNumber))
                            {
                                DiscountCouponsBL discountCouponsBL = new DiscountCouponsBL(newTrx.Utilities.ExecutionContext, discountApplicationHistoryDTO.CouponNumber);
                                // The coupon is validated before `ApplyCoupon` runs. The -1
                                // argument is passed as it stands.
                                discountCouponsBL.ValidateCouponApplication(-1);
                                // Remarks, approver and variable amount from the history entry are
                                // passed through unchanged. No line is passed here, so coupons are
                                // not tied to `correspondingTrxLine`.
                                newTrx.ApplyCoupon(discountApplicationHistoryDTO.CouponNumber, discountApplicationHistoryDTO.Remarks, discountApplicationHistoryDTO.ApprovedBy, discountApplicationHistoryDTO.VariableDiscountAmount);
                            }
                            else
                            {
                                // A discount whose container is missing, or whose `AutomaticApply`
                                // is anything other than "N", is skipped without logging. For
                                // example, an entry for a discount marked "Y" is not applied by
                                // this loop.
                                DiscountContainerDTO discountContainerDTO = DiscountContainerList.GetDiscountContainerDTOOrDefault(executionContext, discountApplicationHistoryDTO.DiscountId);
                                if (discountContainerDTO != null && discountContainerDTO.AutomaticApply.CompareTo("N") == 0)
                                    newTrx.ApplyDiscount(discountApplicationHistoryDTO.DiscountId, discountApplicationHistoryDTO.Remarks, discountApplicationHistoryDTO.ApprovedBy, discountApplicationHistoryDTO.VariableDiscountAmount, correspondingTrxLine);
                            }
                        }
                        else
                        {
                            log.Debug("Discount is already applied, ignore" + discountApplicationHistoryDTO.CouponNumber);
                        }
                    }
                    else
                    {
                        // An id of -1 marks an entry that was never applied, so there is nothing
                        // on `newTrx` to cancel and it is only logged.
                        if (discountApplicationHistoryDTO.DiscountId > -1)
                        {
                            log.Debug("Cancelling discount" + discountApplicationHistoryDTO.DiscountId + discountApplicationHistoryDTO.CouponNumber);
                            // Cancellation is keyed by discount id alone, not by coupon number or
                            // line guid.
                            newTrx.cancelDiscountLine(discountApplicationHistoryDTO.DiscountId);
                        }
                        else
                        {
                            log.Debug("New discount is applied in cancelled state, ignore" + discountApplicationHistoryDTO.CouponNumber);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True when the entry is already on newTrx. Coupons match by discount id plus coupon
        /// number. Line-level discounts match by discount id on the same line guid. Other
        /// discounts match by discount id. If there is no history on newTrx, the result is always
        /// false.
        /// </summary>
        private bool IsDiscountApplied(DiscountApplicationHistoryDTO discountApplicationHistoryDTO)
        {
            bool isExists = false;
            // Returns false whenever `newTrx` has no history list, even if
            // `DiscountsSummaryDTODictionary` already holds the coupon.
            if (newTrx.DiscountApplicationHistoryDTOList == null)
                return isExists;
            if (!string.IsNullOrEmpty(discountApplicationHistoryDTO.CouponNumber))
            {
                // Example: an entry with `DiscountId` 5 and coupon "A1" counts as applied only
                // when key 5 exists and its `CouponNumbers` contains "A1". A different coupon
                // under the same discount id gives false.
                if (newTrx.DiscountsSummaryDTODictionary.ContainsKey(discountApplicationHistoryDTO.DiscountId)
                    && newTrx.DiscountsSummaryDTODictionary[discountApplicationHistoryDTO.DiscountId].CouponNumbers != null
                    && newTrx.DiscountsSummaryDTODictionary[discountApplicationHistoryDTO.DiscountId].CouponNumbers.Contains(discountApplicationHistoryDTO.CouponNumber))
                {
                    isExists = true;
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(discountApplicationHistoryDTO.TransactionLineGuid))
                {
                    // The match is by line guid and discount id, so only the same discount already
                    // on that line counts as applied.
                    List<DiscountApplicationHistoryDTO> correspondingDiscountAppliedHistoryEntity = newTrx.DiscountApplicationHistoryDTOList.Where(x => x.TransactionLineBL != null && x.TransactionLineBL.Guid == discountApplicationHistoryDTO.TransactionLineGuid && x.DiscountId == discountApplicationHistoryDTO.DiscountId).ToList();
                    if (correspondingDiscountAppliedHistoryEntity != null && correspondingDiscountAppliedHistoryEntity.Any())
                    {
                        isExists = true;
                    }
                }
                else
                {
                    // With no line guid, any history entry on `newTrx` with the same discount id
                    // matches, including one attached to a line. So discount 7 already applied on
                    // any line makes a header entry for 7 count as applied.
                    List<DiscountApplicationHistoryDTO> correspondingDiscountAppliedHistoryEntity = newTrx.DiscountApplicationHistoryDTOList.Where(x => x.DiscountId == discountApplicationHistoryDTO.DiscountId).ToList();
                    if (correspondingDiscountAppliedHistoryEntity != null && correspondingDiscountAppliedHistoryEntity.Any())
                    {
                        isExists = true;
                    }
                }
            }
            return isExists;
        }

        /// <summary>
        /// GenerateReceiptEMailFromTemplate
        /// </summary>        
        public string GenerateReceiptEMailFromTemplate(string templateName)
        {
            log.LogMethodEntry(templateName);
            string emailBody = "";
            try
            {
                // An unsaved transaction is not an error here: the caller gets "" back.
                if (newTrx.Trx_id > 0)
                {
                    int emailTemplateId = -1;
                    if (!string.IsNullOrEmpty(templateName))
                    {
                        EmailTemplateListBL emailTemplateList = new EmailTemplateListBL(newTrx.Utilities.ExecutionContext);
                        List<KeyValuePair<EmailTemplateDTO.SearchByParameters, string>> searchByParameters = new List<KeyValuePair<EmailTemplateDTO.SearchByParameters, string>>();
                        searchByParameters.Add(new KeyValuePair<EmailTemplateDTO.SearchByParameters, string>(EmailTemplateDTO.SearchByParameters.CODE, templateName));
                        // The site filter is the execution context's site id, so a template
                        // defined under another site is not found.
                        searchByParameters.Add(new KeyValuePair<EmailTemplateDTO.SearchByParameters, string>(EmailTemplateDTO.SearchByParameters.SITE_ID, newTrx.Utilities.ExecutionContext.GetSiteId().ToString()));
                        List<EmailTemplateDTO> emailTemplateDTOList = emailTemplateList.GetEmailTemplateDTOList(searchByParameters);
                        if (emailTemplateDTOList != null && emailTemplateDTOList.Any())
                        {
                            // If several templates share the code at the site, the first one in
                            // the returned list is used.
                            emailTemplateId = emailTemplateDTOList[0].EmailTemplateId;
                        }
                    }

                    // The id stays -1 both when the name is empty and when no template matched.
                    // Either way the localized text is thrown with the template name appended.
                    if (emailTemplateId < 0)
                    {
                        throw new Exception(Fennetix.Languages.MessageContainerList.GetMessage(newTrx.Utilities.ExecutionContext, "Email template for ONLINE_RECEIPT_EMAIL_TEMPLATE is not set : ") + templateName);
                    }

                    TransactionEmailTemplatePrint templatePrint = new TransactionEmailTemplatePrint(newTrx.Utilities.ExecutionContext, newTrx.Utilities, emailTemplateId, newTrx);
                    // The false argument is passed as it stands. The rendered content is what the
                    // method returns.
                    emailBody = templatePrint.GenerateEmailTemplateContent(false);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
                // A bare `throw` keeps the original stack trace after logging.
                throw;
            }
            log.LogMethodExit();
            return emailBody;
        }

        /// <summary>
        /// GenerateTicketEMailFromTemplate
        /// </summary>        
        public string GenerateTicketEMailFromTemplate(string templateName)
        {
            log.LogMethodEntry(templateName);
            string emailBody = "";
            try
            {
                if (newTrx.Trx_id > 0)
                {
                    int emailTemplateId = -1;
                    if (!string.IsNullOrEmpty(templateName))
                    {
                        EmailTemplateListBL emailTemplateList = new EmailTemplateListBL(newTrx.Utilities.ExecutionContext);
                        List<KeyValuePair<EmailTemplateDTO.SearchByParameters, string>> searchByParameters = new List<KeyValuePair<EmailTemplateDTO.SearchByParameters, string>>();
                        searchByParameters.Add(new KeyValuePair<EmailTemplateDTO.SearchByParameters, string>(EmailTemplateDTO.SearchByParameters.CODE, templateName));
                        searchByParameters.Add(new KeyValuePair<EmailTemplateDTO.SearchByParameters, string>(EmailTemplateDTO.SearchByParameters.SITE_ID, newTrx.Utilities.ExecutionContext.GetSiteId().ToString()));
                        List<EmailTemplateDTO> emailTemplateDTOList = emailTemplateList.GetEmailTemplateDTOList(searchByParameters);
                        if (emailTemplateDTOList != null && emailTemplateDTOList.Any())
                        {
                            emailTemplateId = emailTemplateDTOList[0].EmailTemplateId;
                        }
                    }

                    if (emailTemplateId < 0)
                    {
                        // The message is fetched by number from `MessageContainerList`, and the
                        // template name is appended to it.
                        throw new Exception(Fennetix.Languages.MessageContainerList.GetMessage(newTrx.Utilities.ExecutionContext, 1962) + templateName);
                    }

                    TransactionEmailTemplatePrint templatePrint = new TransactionEmailTemplatePrint(newTrx.Utilities.ExecutionContext, newTrx.Utilities, emailTemplateId, newTrx);
                    emailBody = templatePrint.GenerateTicketEmailTemplateContent();
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
                throw;
            }
            log.LogMethodExit();
            return emailBody;
        }

        /// <summary>
        /// GenerateTransactionBasedToken
        /// </summary>
        /// <returns>Returns the token</returns>
        public string GenerateTransactionBasedToken()
        {
            log.LogMethodEntry();
            string token = string.Empty;
            if (transactionDTO != null && transactionDTO.TransactionId > -1)
            {
                SecurityTokenListBL securityTokenListBL = new SecurityTokenListBL();
                List<KeyValuePair<SecurityTokenDTO.SearchByParameters, string>> searchTokenParameters =
                                                                                        new List<KeyValuePair<SecurityTokenDTO.SearchByParameters, string>>();
                // Tokens are matched by the transaction guid, not by the numeric id, and the
                // context code separates transaction tokens from other kinds.
                searchTokenParameters.Add(new KeyValuePair<SecurityTokenDTO.SearchByParameters, string>(SecurityTokenDTO.SearchByParameters.REFERENCE_ID, transactionDTO.Guid));
                searchTokenParameters.Add(new KeyValuePair<SecurityTokenDTO.SearchByParameters, string>(SecurityTokenDTO.SearchByParameters.TOKEN_CONTEXT, TRXTOKENOBJECTCODE));
                searchTokenParameters.Add(new KeyValuePair<SecurityTokenDTO.SearchByParameters, string>(SecurityTokenDTO.SearchByParameters.TOKEN_ACTIVE_FLAG, "Y"));
                searchTokenParameters.Add(new KeyValuePair<SecurityTokenDTO.SearchByParameters, string>(SecurityTokenDTO.SearchByParameters.SHOW_EXPIRED_TOKEN, "N"));

                List<SecurityTokenDTO> securityTokenDTOList = securityTokenListBL.GetSecurityTokenDTOList(searchTokenParameters);
                if (securityTokenDTOList != null && securityTokenDTOList.Any())
                {
                    // Reusing an existing token means repeated calls return the same value until
                    // that token expires or is deactivated.
                    token = securityTokenDTOList[0].Token;
                }
                else
                {
                    try
                    {
                        SecurityTokenBL securityTokenBL = new SecurityTokenBL(executionContext);
                        // The empty third argument is passed as it stands. The new token is read
                        // back from the BL object after generation.
                        securityTokenBL.GenerateToken(transactionDTO.Guid, TRXTOKENOBJECTCODE, "");
                        token = securityTokenBL.GetSecurityTokenDTO.Token;
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex);
                        string message = MessageContainerList.GetMessage(executionContext, "Unexpected error while generating security token");
                        // The original exception is only logged. The caller receives a new
                        // exception carrying the generic localized message instead.
                        throw new Exception(message);
                    }

                }
            }
            log.LogMethodExit(token);
            return token;
        }

        /// <summary>
        /// Returns "" when `newTrx` is null. Otherwise it returns whatever `newTrx.GetInvoiceType`
        /// gives for the supplied `SqlTransaction`, which is passed through unchanged.
        /// </summary>
        public string GetInvoiceType(SqlTransaction sqlTransaction = null)
        {
            log.LogMethodEntry(sqlTransaction);
            string invoiceType = string.Empty;
            if (newTrx != null)
            {
                invoiceType = newTrx.GetInvoiceType(sqlTransaction);
            }
            log.LogMethodExit(invoiceType);
            return invoiceType;
        }

        /// <summary>
        /// Rebuilds `newTrx` from `transactionDTO`, replays discounts and service charge, and
        /// returns `newTrx`'s own DTO. The commit/close branch and the other branch add lines the
        /// same way. The commit/close branch additionally reloads `newTrx` from the database first
        /// when the DTO carries a saved id.
        /// </summary>
        public TransactionDTO ApplyDiscounts()
        {
            log.LogMethodEntry();
            string message = string.Empty;
            TransactionDTO updatedTransactionDTO = null;

            Meldavel.Core.Utilities.Utilities utilities = GetUtilities();

            try
            {
                // With either flag set and `TransactionId` above 0, work starts from the stored
                // transaction. Otherwise it starts from whatever `newTrx` already holds.
                if (this.transactionDTO.CommitTransaction || this.transactionDTO.CloseTransaction)
                {


                    try
                    {
                        if (this.transactionDTO.TransactionId > 0)
                        {
                            var transactionUtils = new TransactionUtils(utilities);


                            // The false, false and null arguments are passed as they stand. A null
                            // result is turned into a `ValidationException`.
                            newTrx = transactionUtils.CreateTransactionFromDB(this.transactionDTO.TransactionId, utilities, false, false, null);

                            if (newTrx == null)
                            {
                                throw new ValidationException("Transaction Not Found");
                            }

                            // Replaces the loaded transaction's utilities so that later calls use
                            // this BL's execution context.
                            newTrx.Utilities = utilities;
                        }

                        // The header must exist before any line is added to `newTrx`.
                        CreateRefreshTransactionHeader(utilities);


                        // With no lines, amounts, discount history and service charge are all left
                        // untouched. So a header-only DTO never replays its discounts.
                        if (transactionDTO.TransactionLinesDTOList != null && transactionDTO.TransactionLinesDTOList.Any())
                        {
                            foreach (TransactionLineDTO transactionLine in transactionDTO.TransactionLinesDTOList)
                            {
                                ProductsContainerDTO productsContainerDTO = ProductsContainerList.GetProductsContainerDTO(utilities.ExecutionContext, transactionLine.ProductId);
                                // Each DTO line takes one of four paths: a combo parent, a
                                // top-level attraction, a child whose parent is in the list, or
                                // everything else.
                                if (productsContainerDTO != null && productsContainerDTO.ProductType == "COMBO")
                                {
                                    // Only new combos (`LineId` -1) are built. An existing combo
                                    // adds nothing here, and its children are skipped by the
                                    // parent-combo check below.
                                    if (transactionLine.LineId == -1)
                                    {
                                        log.Info("CreateProduct() - COMBO " );
                                        Meldavel.Fennetix.Transaction.Transaction.TransactionLine trxLine = new Meldavel.Fennetix.Transaction.Transaction.TransactionLine();
                                        Meldavel.Fennetix.Transaction.Transaction.TransactionLine comboTrxLine = null;
                                        // The client guid is set on the line first so that the
                                        // created line can be found again by that guid straight
                                        // after creation.
                                        trxLine.guid = transactionLine.ClientGuid;
                                        // A nonzero return means failure. The text filled into
                                        // `message` through `ref` is localized and thrown.
                                        if (newTrx.createTransactionLine(null, transactionLine.ProductId, -1, Convert.ToDecimal(transactionLine.Quantity), comboTrxLine, ref message, trxLine) != 0)
                                        {
                                            throw new ValidationException(MessageContainerList.GetMessage(utilities.ExecutionContext, message));
                                        }
                                        comboTrxLine = newTrx.TrxLines.FirstOrDefault(x => x.guid == transactionLine.ClientGuid);
                                        // The children are the DTO lines whose `ParentLineGuid`
                                        // equals this combo's `ClientGuid`.
                                        List<TransactionLineDTO> childTransactionLineDTOList = transactionDTO.TransactionLinesDTOList.Where(x => !string.IsNullOrEmpty(x.ParentLineGuid) && x.ParentLineGuid.Equals(transactionLine.ClientGuid)).ToList();
                                        if (childTransactionLineDTOList != null && childTransactionLineDTOList.Any())
                                        {
                                            foreach (TransactionLineDTO childTransactionLine in childTransactionLineDTOList)
                                            {
                                                // When the combo line has a price, its children are
                                                // zeroed so that only the combo is charged. For
                                                // example, a combo at 20 with a child at 5 leaves
                                                // the child at 0, including the child's attraction
                                                // booking price.
                                                if (comboTrxLine.Price > 0)
                                                {
                                                    childTransactionLine.Price = 0;
                                                    if (childTransactionLine.AttractionBookingDTO != null)
                                                        childTransactionLine.AttractionBookingDTO.Price = 0;
                                                }

                                                // A child with an attraction booking is built by
                                                // `GetTransactionLine` with the combo line as its
                                                // parent and added straight to `TrxLines`. Other
                                                // children go through `CreateTransactionLine` with
                                                // the parent DTO, and its returned text is appended
                                                // to `message`.
                                                if (childTransactionLine.AttractionBookingDTO != null)
                                                {
                                                    Meldavel.Fennetix.Transaction.Transaction.TransactionLine attTransactionLine = GetTransactionLine(childTransactionLine, comboTrxLine);
                                                    newTrx.TrxLines.Add(attTransactionLine);
                                                }
                                                else
                                                {
                                                    message = message + CreateTransactionLine(childTransactionLine, utilities, transactionLine);
                                                }
                                            }
                                        }

                                    }
                                }
                                else if (string.IsNullOrWhiteSpace(transactionLine.ParentLineGuid) && productsContainerDTO != null && productsContainerDTO.ProductType == "ATTRACTION")
                                {
                                    // A top-level attraction line bypasses
                                    // `createTransactionLine`. It is built by `GetTransactionLine`
                                    // with no parent and added to `TrxLines` directly.
                                    Meldavel.Fennetix.Transaction.Transaction.TransactionLine trxLine = GetTransactionLine(transactionLine, null);
                                    newTrx.TrxLines.Add(trxLine);
                                }
                                else if (!string.IsNullOrWhiteSpace(transactionLine.ParentLineGuid) && transactionDTO.TransactionLinesDTOList.Exists(x => x.ClientGuid == transactionLine.ParentLineGuid) == true)
                                {
                                    // The `Exists` check in the condition guarantees that
                                    // `FirstOrDefault` finds the parent DTO here.
                                    int parentProduct = transactionDTO.TransactionLinesDTOList.FirstOrDefault(x => x.ClientGuid == transactionLine.ParentLineGuid).ProductId;
                                    ProductsContainerDTO parentProductsContainerDTO = ProductsContainerList.GetProductsContainerDTO(utilities.ExecutionContext, parentProduct);
                                    // Children of combos were already added inside the combo
                                    // branch, so they are skipped to avoid adding them twice.
                                    // Children whose parent product has no container are skipped
                                    // as well.
                                    if (parentProductsContainerDTO == null || (parentProductsContainerDTO != null && parentProductsContainerDTO.ProductType == "COMBO"))
                                    {
                                        continue;
                                    }
                                    message = message + CreateTransactionLine(transactionLine, utilities, null);
                                }
                                else
                                {
                                    // This covers lines with no parent that are not attractions or
                                    // combos, and lines whose parent guid matches no `ClientGuid`
                                    // in the list.
                                    message = message + CreateTransactionLine(transactionLine, utilities, null);
                                }
                            }

                            // Amounts are recomputed only after every line is in place. Discount
                            // replay then runs before service charge and gratuity, and it needs
                            // the lines present to match line guids.
                            newTrx.updateAmounts();
                            //apply the header level discount
                            ApplyTransactionDiscount();
                            ApplyServiceChargeAndGratuity();
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex.Message);
                        throw;
                    }
                }
                else
                {
                    try
                    {
                        // This branch does not reload from the database, so lines are added to
                        // whatever `newTrx` the header step leaves in place.
                        CreateRefreshTransactionHeader(utilities);

              
                        if (transactionDTO.TransactionLinesDTOList != null && transactionDTO.TransactionLinesDTOList.Any())
                        {
                            foreach (TransactionLineDTO transactionLine in transactionDTO.TransactionLinesDTOList)
                            {
                                ProductsContainerDTO productsContainerDTO = ProductsContainerList.GetProductsContainerDTO(utilities.ExecutionContext, transactionLine.ProductId);
                                if (productsContainerDTO != null && productsContainerDTO.ProductType == "COMBO")
                                {

                                    if (transactionLine.LineId == -1)
                                    {
                                        log.Info("CreateProduct() - COMBO ");
                                        Meldavel.Fennetix.Transaction.Transaction.TransactionLine trxLine = new Meldavel.Fennetix.Transaction.Transaction.TransactionLine();
                                        Meldavel.Fennetix.Transaction.Transaction.TransactionLine comboTrxLine = null;
                                        trxLine.guid = transactionLine.ClientGuid;
                                        if (newTrx.createTransactionLine(null, transactionLine.ProductId, -1, Convert.ToDecimal(transactionLine.Quantity), comboTrxLine, ref message, trxLine) != 0)
                                        {
                                            throw new ValidationException(MessageContainerList.GetMessage(utilities.ExecutionContext, message));
                                        }
                                        comboTrxLine = newTrx.TrxLines.FirstOrDefault(x => x.guid == transactionLine.ClientGuid);
                                        List<TransactionLineDTO> childTransactionLineDTOList = transactionDTO.TransactionLinesDTOList.Where(x => !string.IsNullOrEmpty(x.ParentLineGuid) && x.ParentLineGuid.Equals(transactionLine.ClientGuid)).ToList();
                                        if (childTransactionLineDTOList != null && childTransactionLineDTOList.Any())
                                        {
                                            foreach (TransactionLineDTO childTransactionLine in childTransactionLineDTOList)
                                            {
                          
                                                if (comboTrxLine.Price > 0)
                                                {
                                                    childTransactionLine.Price = 0;
                                                    if (childTransactionLine.AttractionBookingDTO != null)
                                                        childTransactionLine.AttractionBookingDTO.Price = 0;
                                                }

                                                if (childTransactionLine.AttractionBookingDTO != null)
                                                {
                                                    Meldavel.Fennetix.Transaction.Transaction.TransactionLine attTransactionLine = GetTransactionLine(childTransactionLine, comboTrxLine);
                                                    newTrx.TrxLines.Add(attTransactionLine);
                                                }
                                                else
                                                {
                                                    message = message + CreateTransactionLine(childTransactionLine, utilities, transactionLine);
                                                }
                                            }
                                        }
                                    }
                                }
                                else if (string.IsNullOrWhiteSpace(transactionLine.ParentLineGuid) && productsContainerDTO != null && productsContainerDTO.ProductType == "ATTRACTION")
                                {
                                    Meldavel.Fennetix.Transaction.Transaction.TransactionLine trxLine = GetTransactionLine(transactionLine, null);
                                    newTrx.TrxLines.Add(trxLine);
                                }
                                else if (!string.IsNullOrWhiteSpace(transactionLine.ParentLineGuid) && transactionDTO.TransactionLinesDTOList.Exists(x => x.ClientGuid == transactionLine.ParentLineGuid) == true)
                                {
                                    int parentProduct = transactionDTO.TransactionLinesDTOList.FirstOrDefault(x => x.ClientGuid == transactionLine.ParentLineGuid).ProductId;
                                    ProductsContainerDTO parentProductsContainerDTO = ProductsContainerList.GetProductsContainerDTO(utilities.ExecutionContext, parentProduct);
                                    if (parentProductsContainerDTO == null || (parentProductsContainerDTO != null && parentProductsContainerDTO.ProductType == "COMBO"))
                                    {
                                        continue;
                                    }
                                    message = message + CreateTransactionLine(transactionLine, utilities, null);
                                }
                                else
                                {
                                    message = message + CreateTransactionLine(transactionLine, utilities, null);
                                }
                            }

                            newTrx.updateAmounts();
                            ApplyTransactionDiscount();
                            ApplyServiceChargeAndGratuity();
                        }
                    }
                    catch (Exception ex)
                    {
                        // The exception is logged and rethrown unchanged, then logged again by the
                        // outer handler.
                        log.Info(ex.Message);
                        throw;
                    }
                }

                // A null `newTrx` means no transaction object was built. The text accumulated in
                // `message` is thrown instead of a result.
                if (newTrx != null)
                {
                    log.LogMethodExit("Success");  
                    // The result is `newTrx`'s own DTO, not the input DTO, so lines and discounts
                    // reflect what `newTrx` actually holds.
                    updatedTransactionDTO = newTrx.TransactionDTO;

                    // Only the input's cancelled history entries are copied across. For example,
                    // an input with two applied entries and one cancelled entry appends just the
                    // cancelled one to whatever history `newTrx` reports.
                    if (this.transactionDTO.DiscountApplicationHistoryDTOList != null && this.transactionDTO.DiscountApplicationHistoryDTOList.Any())
                    {
                        if (updatedTransactionDTO.DiscountApplicationHistoryDTOList == null)
                            updatedTransactionDTO.DiscountApplicationHistoryDTOList = new List<DiscountApplicationHistoryDTO>();
                        updatedTransactionDTO.DiscountApplicationHistoryDTOList.AddRange(this.transactionDTO.DiscountApplicationHistoryDTOList.Where(x => x.IsCancelled == true).ToList());
                    }

                }
                else
                {
                    // Here `message` holds the concatenated results of the line-creation calls, so
                    // it may be empty.
                    throw new Exception(message);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
                throw;
            }
            log.LogMethodExit(updatedTransactionDTO);
            return updatedTransactionDTO;
        }
    }
}
