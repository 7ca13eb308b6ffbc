/*
 * Turns the held transactionDTO into an in-memory transaction (newTrx) and saves it when asked,
 * settles a single gateway payment, and assigns or unassigns a delivery rider.
 * ApplyDebitCardPayment walks the DTO's lines, expands combos into child lines and builds
 * attraction lines through GetTransactionLine, then applies vouchers, discount and service charge.
 * SettleTransactionPayment relies on newTrx already holding a saved transaction, and closes it
 * once the payments cover the net amount and no gateway still has a settlement pending. The rider
 * methods check the transaction's status and dispensing details, then hand the work to
 * TransactionOrderDispensingBL. All of these share the class's transactionDTO, newTrx,
 * executionContext and log fields.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Meldavel.Core.GenericUtilities;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Customer;
using Meldavel.Fennetix.Languages;
using Meldavel.Fennetix.Product;
using Meldavel.Fennetix.User;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// TransactionBL
    /// </summary>
    public partial class TransactionBL
    {
        /// <summary>
        /// Builds or refreshes newTrx from transactionDTO and returns newTrx.TransactionDTO, not
        /// the input DTO. Each line takes one of four routes: expand a new combo, build a top-level
        /// attraction, build a child of a non-combo parent, or add a plain line. Vouchers, discount
        /// and service charge follow, and the transaction is saved only when the commit or close
        /// flag is set. Any failure is logged and rethrown, and a ValidationException carrying the
        /// gathered messages is thrown if newTrx is still null at the end.
        /// </summary>
        public TransactionDTO ApplyDebitCardPayment()
        {
            log.LogMethodEntry();

            // Collects messages from the ref argument of createTransactionLine and from the
            // strings returned by CreateTransactionLine and SaveTransaction. It becomes the
            // exception text when newTrx ends up null, and serves as the message key when a combo
            // line fails.
            string returnJSON = String.Empty;
            TransactionDTO returnTransactionJson = null;
            Utilities utilities = GetUtilities();

            try
            {
                // Both branches process lines the same way. Only the commit/close branch reloads
                // an existing transaction from the database, and it logs failures at Error level
                // rather than Info.
                if (transactionDTO.CommitTransaction || transactionDTO.CloseTransaction)
                {
                    try
                    {
                        log.Debug("In commit-close part");
                        // A positive TransactionId means a stored transaction exists, so newTrx is
                        // rebuilt from it before any line is added. A null result stops the method
                        // with "Transaction Not Found".
                        if (transactionDTO.TransactionId > 0)
                        {
                            TransactionUtils transactionUtils = new TransactionUtils(utilities);
                            newTrx = transactionUtils.CreateTransactionFromDB(transactionDTO.TransactionId, utilities);
                            if (newTrx == null)
                            {
                                throw new ValidationException("Transaction Not Found");
                            }
                            // Points the reloaded transaction at this call's utilities, so the
                            // line, voucher and save calls that follow run in the same execution
                            // context.
                            newTrx.Utilities = utilities;
                        }
                        // Runs after the optional reload and before any line is processed, in both
                        // branches.
                        CreateRefreshTransactionHeader(utilities);
                        // With a null or empty line list, nothing is added, and vouchers, discount
                        // and service charge are not applied either. Only the null check at the
                        // end and the optional save still run.
                        if (transactionDTO.TransactionLinesDTOList != null
                               && transactionDTO.TransactionLinesDTOList.Any())
                        {
                            foreach (TransactionLineDTO transactionLine in transactionDTO.TransactionLinesDTOList)
                            {
                                // The product type decides the route. A product missing from the
                                // container skips the COMBO and ATTRACTION routes, so it is either
                                // skipped as a child of another line in the list or added through
                                // CreateTransactionLine.
                                ProductsContainerDTO productContainerDTO = ProductsContainerList.GetProductsContainerDTO(utilities.ExecutionContext, transactionLine.ProductId);
                                if (productContainerDTO != null
                                    && productContainerDTO.ProductType == "COMBO")
                                {
                                    // Only new combo lines (LineId -1) are expanded. An existing
                                    // combo line adds nothing here, and its children are still
                                    // skipped further down because their parent is a combo.
                                    if (transactionLine.LineId == -1)
                                    {
                                        log.Info("CreateProduct() - COMBO ");
                                        Meldavel.Fennetix.Transaction.Transaction.TransactionLine trxLineObj = new Meldavel.Fennetix.Transaction.Transaction.TransactionLine();
                                        Meldavel.Fennetix.Transaction.Transaction.TransactionLine parentLine = null;
                                        // Seeds the client guid onto the line object so the
                                        // created parent line can be found by guid afterwards. A
                                        // non-zero return code from createTransactionLine means
                                        // failure, and the text it wrote into returnJSON is looked
                                        // up as the message.
                                        trxLineObj.guid = transactionLine.ClientGuid;
                                        if (newTrx.createTransactionLine(null, transactionLine.ProductId, -1, Convert.ToDecimal(transactionLine.Quantity), parentLine, ref returnJSON, trxLineObj, true) != 0)
                                        {
                                            throw new ValidationException(MessageContainerList.GetMessage(utilities.ExecutionContext, returnJSON));
                                        }
                                        // Finds the combo line just created by its client guid, so
                                        // its price can be read and children can be linked to it.
                                        parentLine = newTrx.TrxLines.FirstOrDefault(x => x.guid == transactionLine.ClientGuid);

                                        // The children are every line in the same DTO list whose
                                        // ParentLineGuid equals this combo's ClientGuid.
                                        List<TransactionLineDTO> comboProducts = transactionDTO.TransactionLinesDTOList.Where(x => !string.IsNullOrEmpty(x.ParentLineGuid) && x.ParentLineGuid.Equals(transactionLine.ClientGuid)).ToList();
                                        if (comboProducts != null && comboProducts.Any())
                                        {
                                            foreach (TransactionLineDTO comboProduct in comboProducts)
                                            {
                                                // If the combo itself carries a price, each child's
                                                // price and its booking's price are set to zero on
                                                // the input DTOs. For example, a combo at 50 with a
                                                // child at 20 leaves the child at 0, so the total
                                                // stays 50. A combo priced 0 keeps its children's
                                                // prices.
                                                if (parentLine.Price > 0)
                                                {
                                                    comboProduct.Price = 0;
                                                    if (comboProduct.AttractionBookingDTO != null)
                                                        comboProduct.AttractionBookingDTO.Price = 0;
                                                }

                                                // Children with a booking become attraction lines
                                                // linked to the combo line and go straight into
                                                // TrxLines. Other children go through the
                                                // CreateTransactionLine overload that also receives
                                                // the parent DTO.
                                                if (comboProduct.AttractionBookingDTO != null)
                                                {
                                                    Meldavel.Fennetix.Transaction.Transaction.TransactionLine childTransactionLine = GetTransactionLine(comboProduct, parentLine);
                                                    newTrx.TrxLines.Add(childTransactionLine);
                                                }
                                                else
                                                {
                                                    //Discounted price is already assigned in Line details                                                           
                                                    returnJSON += CreateTransactionLine(comboProduct, utilities, transactionLine);
                                                }
                                            }
                                        }
                                    }
                                }
                                else if (string.IsNullOrWhiteSpace(transactionLine.ParentLineGuid) && productContainerDTO != null
                                    && productContainerDTO.ProductType == "ATTRACTION")
                                {
                                    // A top-level attraction line (no parent guid) is built
                                    // directly from its booking with no parent line and appended
                                    // to TrxLines.
                                    Meldavel.Fennetix.Transaction.Transaction.TransactionLine trxLine = GetTransactionLine(transactionLine, null);
                                    newTrx.TrxLines.Add(trxLine);
                                }
                                else if (!string.IsNullOrWhiteSpace(transactionLine.ParentLineGuid)
                                          && transactionDTO.TransactionLinesDTOList.Exists(x => x.ClientGuid == transactionLine.ParentLineGuid))
                                {
                                    int parentProductId = transactionDTO.TransactionLinesDTOList.FirstOrDefault(x => x.ClientGuid == transactionLine.ParentLineGuid).ProductId;
                                    ProductsContainerDTO parentProduct = ProductsContainerList.GetProductsContainerDTO(utilities.ExecutionContext, parentProductId);
                                    // Children of combo parents are skipped because they were
                                    // added when the combo was expanded. Children of unknown
                                    // products are skipped too. In both cases continue also skips
                                    // the amount logging for that line.
                                    if (parentProduct == null || (parentProduct != null && parentProduct.ProductType == "COMBO"))
                                    {
                                        continue;
                                    }
                                    returnJSON += CreateTransactionLine(transactionLine, utilities);
                                }
                                else
                                {
                                    // Reached by non-combo, non-attraction lines without a parent,
                                    // by top-level lines of unknown products, and by lines whose
                                    // ParentLineGuid matches no line in the list.
                                    returnJSON += CreateTransactionLine(transactionLine, utilities);
                                }
                                log.Debug("Transaction Amount " + newTrx.Transaction_Amount);
                                log.Debug("Transaction Net Transaction Amount " + newTrx.Net_Transaction_Amount);
                            }

                            // Vouchers are tried only when a primary card with an id other than -1
                            // is attached. The success flag is only logged, so a failed voucher
                            // does not stop processing.
                            if (newTrx.PrimaryCard != null && newTrx.PrimaryCard.card_id != -1)
                            {
                                log.Debug("Calling apply vouchers");
                                bool bSts = newTrx.ApplyVoucher(newTrx.PrimaryCard, ref returnJSON);
                                log.Debug("Called apply vouchers: " + bSts.ToString() + ":" + returnJSON);
                            }
                            // Runs after all lines and vouchers are in place, with the discount
                            // applied before the service charge and gratuity.
                            ApplyTransactionDiscount();
                            ApplyServiceChargeAndGratuity();
                        }
                    }
                    catch (Exception exCommit)
                    {
                        log.Error(exCommit.Message);
                        // A bare throw keeps the original stack trace. The outer catch logs the
                        // same exception again.
                        throw;
                    }
                }
                else
                {
                    try
                    {
                        // This path does not reload from the database. It works on the newTrx the
                        // object already holds after CreateRefreshTransactionHeader.
                        log.Debug("In non commit-close part");
                        CreateRefreshTransactionHeader(utilities);
                        if (transactionDTO.TransactionLinesDTOList != null
                            && transactionDTO.TransactionLinesDTOList.Any())
                        {
                            foreach (TransactionLineDTO transactionLine in transactionDTO.TransactionLinesDTOList)
                            {
                                ProductsContainerDTO productContainerDTO = ProductsContainerList.GetProductsContainerDTO(utilities.ExecutionContext, transactionLine.ProductId);
                                if (productContainerDTO != null
                                    && productContainerDTO.ProductType == "COMBO")
                                {
                                    if (transactionLine.LineId == -1)
                                    {
                                        log.Info("CreateProduct() - COMBO ");
                                        Meldavel.Fennetix.Transaction.Transaction.TransactionLine trxLineObj = new Meldavel.Fennetix.Transaction.Transaction.TransactionLine();
                                        Meldavel.Fennetix.Transaction.Transaction.TransactionLine parentLine = null;
                                        trxLineObj.guid = transactionLine.ClientGuid;
                                        if (newTrx.createTransactionLine(null, transactionLine.ProductId, -1, Convert.ToDecimal(transactionLine.Quantity), parentLine, ref returnJSON, trxLineObj, true) != 0)
                                        {
                                            throw new ValidationException(MessageContainerList.GetMessage(utilities.ExecutionContext, returnJSON));
                                        }
                                        parentLine = newTrx.TrxLines.FirstOrDefault(x => x.guid == transactionLine.ClientGuid);

                                        List<TransactionLineDTO> comboProducts = transactionDTO.TransactionLinesDTOList.Where(x => !string.IsNullOrEmpty(x.ParentLineGuid) && x.ParentLineGuid.Equals(transactionLine.ClientGuid)).ToList();
                                        if (comboProducts != null && comboProducts.Any())
                                        {
                                            foreach (TransactionLineDTO comboProduct in comboProducts)
                                            {
                                                if (parentLine.Price > 0)
                                                {
                                                    comboProduct.Price = 0;
                                                    if (comboProduct.AttractionBookingDTO != null)
                                                        comboProduct.AttractionBookingDTO.Price = 0;
                                                }

                                                if (comboProduct.AttractionBookingDTO != null)
                                                {
                                                    Meldavel.Fennetix.Transaction.Transaction.TransactionLine childTransactionLine = GetTransactionLine(comboProduct, parentLine);
                                                    newTrx.TrxLines.Add(childTransactionLine);
                                                }
                                                else
                                                {
                                                    //Discounted price is already assigned in Line details                                                           
                                                    returnJSON += CreateTransactionLine(comboProduct, utilities, transactionLine);
                                                }
                                            }
                                        }
                                    }
                                }
                                else if (string.IsNullOrWhiteSpace(transactionLine.ParentLineGuid) && productContainerDTO != null
                                    && productContainerDTO.ProductType == "ATTRACTION")
                                {
                                    Meldavel.Fennetix.Transaction.Transaction.TransactionLine trxLine = GetTransactionLine(transactionLine, null);
                                    newTrx.TrxLines.Add(trxLine);
                                }
                                else if (!string.IsNullOrWhiteSpace(transactionLine.ParentLineGuid)
                                    && transactionDTO.TransactionLinesDTOList.Exists(x => x.ClientGuid == transactionLine.ParentLineGuid))
                                {
                                    int parentProductId = transactionDTO.TransactionLinesDTOList.FirstOrDefault(x => x.ClientGuid == transactionLine.ParentLineGuid).ProductId;
                                    ProductsContainerDTO parentProduct = ProductsContainerList.GetProductsContainerDTO(utilities.ExecutionContext, parentProductId);
                                    if (parentProduct == null || (parentProduct != null && parentProduct.ProductType == "COMBO"))
                                    {
                                        continue;
                                    }
                                    returnJSON += CreateTransactionLine(transactionLine, utilities);
                                }
                                else
                                {
                                    returnJSON += CreateTransactionLine(transactionLine, utilities);
                                }
                                log.Debug("Transaction Amount " + newTrx.Transaction_Amount);
                                log.Debug("Transaction Net Transaction Amount " + newTrx.Net_Transaction_Amount);
                            }
                            if (newTrx.PrimaryCard != null && newTrx.PrimaryCard.card_id != -1)
                            {
                                log.Debug("Calling apply vouchers");
                                bool bSts = newTrx.ApplyVoucher(newTrx.PrimaryCard, ref returnJSON);
                                log.Debug("Called apply vouchers: " + bSts.ToString() + ":" + returnJSON);
                            }
                            ApplyTransactionDiscount();
                            ApplyServiceChargeAndGratuity();
                        }
                    }
                    catch (Exception exNonCommit)
                    {
                        // Logged at Info level, unlike the commit path, then rethrown to the outer
                        // catch, which logs it at Error.
                        log.Info(exNonCommit.Message);
                        throw;
                    }
                }
                // If no transaction object was produced, the method fails with the gathered
                // messages instead of returning null.
                if (newTrx != null)
                {
                    log.Debug("Transaction Id " + newTrx.Trx_id);
                    log.Debug("Transaction Amount " + newTrx.Transaction_Amount);
                    log.Debug("Transaction Net Transaction Amount " + newTrx.Net_Transaction_Amount);
                    // Without the commit or close flag, the returned DTO reflects only the
                    // in-memory calculation and nothing is saved.
                    if (transactionDTO.CommitTransaction || transactionDTO.CloseTransaction)
                    {
                        log.Debug("calling save transaction");
                        returnJSON += SaveTransaction(utilities);
                    }
                    returnTransactionJson = newTrx.TransactionDTO;
                    // Carries over only the cancelled discount-history entries from the input. For
                    // example, an input with three entries of which one is cancelled appends that
                    // one entry, creating the list first if the result has none.
                    if (transactionDTO.DiscountApplicationHistoryDTOList != null && transactionDTO.DiscountApplicationHistoryDTOList.Any())
                    {
                        if (returnTransactionJson.DiscountApplicationHistoryDTOList == null)
                            returnTransactionJson.DiscountApplicationHistoryDTOList = new List<DiscountApplicationHistoryDTO>();
                        returnTransactionJson.DiscountApplicationHistoryDTOList.AddRange(transactionDTO.DiscountApplicationHistoryDTOList.Where(x => x.IsCancelled).ToList());
                    }
                }
                else
                {
                    log.Debug("Failed " + returnJSON);
                    throw new ValidationException(returnJSON);
                }
            }
            catch (Exception exMain)
            {
                // Every failure from either branch, the final null check or the save ends here, is
                // logged at Error and is rethrown unchanged.
                log.Error(exMain.Message);
                throw;
            }
            log.LogMethodExit(returnTransactionJson);
            return returnTransactionJson;
        }

        /// <summary>
        /// Builds an attraction TransactionLine directly from a line DTO and its booking, without
        /// going through createTransactionLine. It validates the product, the booking, the card
        /// rule and the booking expiry, picks or generates the card, shifts the booking times by
        /// the site's time-zone offset, then copies the DTO fields. The caller appends the result
        /// to TrxLines.
        /// </summary>
        private Meldavel.Fennetix.Transaction.Transaction.TransactionLine GetTransactionLine(TransactionLineDTO transactionLineDTO, Meldavel.Fennetix.Transaction.Transaction.TransactionLine parentLine)
        {
            log.LogMethodEntry(transactionLineDTO, parentLine);
            Utilities utilities = GetUtilities();
            Meldavel.Fennetix.Transaction.Transaction.TransactionLine trxLine = new Meldavel.Fennetix.Transaction.Transaction.TransactionLine();
            string returnJson = "";
            Card card = null;
            TransactionUtils transactionUtils = new TransactionUtils(utilities);
            CommonFuncs cf = new CommonFuncs(utilities);
            int productId = transactionLineDTO.ProductId;
            // A null Quantity counts as zero.
            decimal qty = transactionLineDTO.Quantity == null ? decimal.Zero : Convert.ToDecimal(transactionLineDTO.Quantity.ToString());
            TagNumberLengthList tagLengthList = new TagNumberLengthList(utilities.ExecutionContext);

            try
            {
                Products product = new Products(productId);

                // A product that fails to load, or loads with id -1, stops line creation with a
                // localized validation message.
                if (product.GetProductsDTO == null || product.GetProductsDTO.ProductId == -1)
                {
                    log.Info("Product not found");
                    throw new ValidationException(MessageContainerList.GetMessage(utilities.ExecutionContext, 111));
                }
                ProductsDTO productsDTO = product.GetProductsDTO;
                string productType = productsDTO.ProductType;

                // A card is only built when the DTO supplies a card number. Otherwise card stays
                // null and may be generated further down.
                if (!string.IsNullOrEmpty(transactionLineDTO.CardNumber))
                {
                    card = new Card(transactionLineDTO.CardNumber, utilities.FennetixEnv.LoginID, utilities);
                }
                // A missing booking is rejected before the card-mandatory rule is checked.
                if (transactionLineDTO.AttractionBookingDTO == null)
                {
                    log.Info("Failed to create transaction as attraction booking object is not found" + newTrx);
                    throw new ValidationException(MessageContainerList.GetMessage(newTrx.Utilities.ExecutionContext, 2097));
                }

                // When the card-mandatory setting is "Y", the line needs a card whose status is
                // not "NEW".
                if (utilities.FennetixEnv.CARD_MANDATORY_FOR_TRANSACTION == "Y")
                {
                    if (card == null || card.CardStatus == "NEW")
                    {
                        log.Info("Ends-CreateProduct() as Valid Card Mandatory for Transaction");
                        throw new ValidationException((MessageContainerList.GetMessage(utilities.ExecutionContext, 222)));
                    }
                }

                double price = transactionLineDTO.AttractionBookingDTO.Price;

                // Reloads the booking by BookingId rather than using the DTO's booking object, so
                // the schedule and expiry come from the loaded booking.
                AttractionBooking atb = new AttractionBooking(newTrx.Utilities.ExecutionContext,
                                                              transactionLineDTO.AttractionBookingDTO.BookingId, false);
                if (atb != null && atb.AttractionBookingDTO != null)
                {
                    // An expiry earlier than the schedule start is reset to the start plus the
                    // booking completion time limit in minutes. For example, a start of 10:00 with
                    // a 15-minute limit gives an expiry of 10:15.
                    if (atb.AttractionBookingDTO.ExpiryDate < atb.AttractionBookingDTO.ScheduleFromDate)
                        atb.AttractionBookingDTO.ExpiryDate = atb.AttractionBookingDTO.ScheduleFromDate.AddMinutes(atb.GetBookingCompletionTimeLimit());

                    Card attractionCard = null;
                    bool createCard = true;
                    // For products loaded to a single card, a consolidated card already in the
                    // transaction is reused, and no other card is chosen.
                    if (productsDTO.LoadToSingleCard)
                    {
                        string consCardNumber = newTrx.GetConsolidateCardFromTransaction(productsDTO, -1, false);
                        if (!string.IsNullOrEmpty(consCardNumber))
                        {
                            attractionCard = new Card(consCardNumber, newTrx.Utilities.ExecutionContext.GetUserId(), newTrx.Utilities);
                            createCard = false;
                        }
                    }
                    // Otherwise the line's own card is used. Failing that, a new number is
                    // generated: used as-is when AutoGenerateCardNumber is "Y", else its first
                    // character is replaced by "T" (so "A1B2" becomes "T1B2").
                    if (createCard)
                    {
                        if (card != null)
                            attractionCard = card;
                        else
                        {
                            RandomTagNumber tagNumber = new RandomTagNumber(utilities.ExecutionContext, tagLengthList);

                            attractionCard = new Card(productsDTO.AutoGenerateCardNumber == "Y" ? tagNumber.Value : "T" + tagNumber.Value.Substring(1),
                                                          newTrx.Utilities.ExecutionContext.GetUserId(), newTrx.Utilities);
                        }
                    }
                    // The booking gets a one-card list, which is dropped again when the product is
                    // not a card sale.
                    List<Card> cardList = new List<Card>();
                    cardList.Add(attractionCard);
                    atb.cardList = cardList;
                    if (!productsDTO.CardSale.Equals("Y"))
                    {
                        if (atb.cardList != null)
                            atb.cardList = null;
                    }
                    // The business-day start hour defaults to 6 when the setting is empty. It only
                    // fixes the moment at which the time-zone offset is measured: for a booking at
                    // 14:30, the offset is taken at 06:00 on that same day.
                    double businessDayStartHour = !string.IsNullOrEmpty(FennetixDefaultContainerList.GetFennetixDefault(executionContext, "BUSINESS_DAY_START_TIME")) ? FennetixDefaultContainerList.GetFennetixDefault<double>(executionContext, "BUSINESS_DAY_START_TIME") : 6;
                    TimeZoneUtil timeZone = new TimeZoneUtil();
                    DateTime attractionBookingFromDateTime = atb.AttractionBookingDTO.ScheduleFromDate;
                    var scheduleFromDateOffsetForTimeZone = 0;
                    attractionBookingFromDateTime = attractionBookingFromDateTime.Date.AddHours(businessDayStartHour);
                    // The offset is applied in seconds below. It is measured on the unshifted
                    // schedule date, so it has to be computed before any of the shifts.
                    scheduleFromDateOffsetForTimeZone = timeZone.GetOffSetDuration(atb.AttractionBookingDTO.SiteId, attractionBookingFromDateTime);

                    // The expiry check uses the possibly reset expiry, before the offset shift,
                    // against server time. An expired booking stops line creation.
                    if (atb.AttractionBookingDTO.ExpiryDate < newTrx.Utilities.getServerTime())
                    {
                        log.Debug("atb.AttractionBookingDTO.ExpiryDate : " + atb.AttractionBookingDTO.ExpiryDate);
                        log.Debug(" newTrx.Utilities.getServerTime()e : " + newTrx.Utilities.getServerTime());
                        returnJson = "Attraction Booking has expired";
                        log.Info(returnJson);
                        throw new ValidationException(MessageContainerList.GetMessage(utilities.ExecutionContext, returnJson));
                    }
                    // A null AvailableUnits is normalized to 0.
                    atb.AttractionBookingDTO.AvailableUnits = atb.AttractionBookingDTO.AvailableUnits == null ? 0 : atb.AttractionBookingDTO.AvailableUnits;

                    //Added offset code
                    log.Debug("Before offset & offset is " + scheduleFromDateOffsetForTimeZone);
                    log.Debug(atb.AttractionBookingDTO.BookingId + ":" + atb.AttractionBookingDTO.ScheduleFromDate + ":"
                              + atb.AttractionBookingDTO.ScheduleToDate);

                    // From, to and expiry all move back by the same offset. For example, an offset
                    // of 3600 moves each one hour earlier.
                    atb.AttractionBookingDTO.ScheduleFromDate = atb.AttractionBookingDTO.ScheduleFromDate.AddSeconds(-1 * scheduleFromDateOffsetForTimeZone);
                    atb.AttractionBookingDTO.ScheduleToDate = atb.AttractionBookingDTO.ScheduleToDate.AddSeconds(-1 * scheduleFromDateOffsetForTimeZone);
                    atb.AttractionBookingDTO.ExpiryDate = atb.AttractionBookingDTO.ExpiryDate.AddSeconds(-1 * scheduleFromDateOffsetForTimeZone);
                    log.Debug("After offset" + atb.AttractionBookingDTO.BookingId + ":" + atb.AttractionBookingDTO.ScheduleFromDate + ":"
                              + atb.AttractionBookingDTO.ScheduleToDate);

                    //Creating transaction details
                    trxLine.AttractionDetails = transactionLineDTO.ProductDetail;
                    trxLine.card = card;
                    if (card != null)
                    {
                        trxLine.CardNumber = card.CardNumber;
                    }
                    trxLine.Credits = transactionLineDTO.Credits.HasValue ? Convert.ToDouble(transactionLineDTO.Credits) : 0;
                    trxLine.Bonus = transactionLineDTO.Bonus.HasValue ? Convert.ToDouble(transactionLineDTO.Bonus) : 0;
                    trxLine.Courtesy = transactionLineDTO.Courtesy.HasValue ? Convert.ToDouble(transactionLineDTO.Courtesy) : 0;
                    trxLine.DBLineId = transactionLineDTO.LineId;
                    trxLine.IsWaiverRequired = transactionLineDTO.IsWaiverSignRequired;
                    trxLine.LineAmount = transactionLineDTO.Amount.HasValue ? Convert.ToDouble(transactionLineDTO.Amount) : 0;
                    trxLine.LineValid = true;
                    trxLine.MembershipId = transactionLineDTO.MembershipId;
                    trxLine.OriginalLineID = transactionLineDTO.OriginalLineId;
                    // This price comes from the line DTO, which may already have been set to 0 by
                    // a priced combo parent.
                    trxLine.Price = transactionLineDTO.Price.HasValue ? Convert.ToDouble(transactionLineDTO.Price) : 0;
                    // Links the child to its combo line. It is null for top-level attractions.
                    trxLine.ParentLine = parentLine;
                    trxLine.ProductID = productId;
                    trxLine.ProductName = transactionLineDTO.ProductName;
                    trxLine.LineAtb = atb;
                    trxLine.ProductTypeCode = transactionLineDTO.ProductTypeCode;
                    trxLine.PromotionId = transactionLineDTO.PromotionId;
                    trxLine.quantity = transactionLineDTO.Quantity.HasValue ? Convert.ToDecimal(transactionLineDTO.Quantity) : decimal.Zero;
                    trxLine.ReceiptPrinted = transactionLineDTO.ReceiptPrinted;
                    trxLine.Remarks = transactionLineDTO.Remarks;
                    trxLine.Time = transactionLineDTO.Time.HasValue ? Convert.ToDouble(transactionLineDTO.Time) : 0;
                    trxLine.LoyaltyPoints = transactionLineDTO.LoyaltyPoints.HasValue ? Convert.ToDouble(transactionLineDTO.LoyaltyPoints) : 0;
                    trxLine.TransactionDiscountsDTOList = transactionLineDTO.TransactionDiscountsDTOList;
                    trxLine.UserPrice = transactionLineDTO.UserPrice;
                    if (card != null)
                    {
                        trxLine.vip_card = card.vip_customer.ToString();
                    }
                    trxLine.WaiverSignedDTOList = transactionLineDTO.WaiverSignedDTOList;

                    trxLine.Tickets = transactionLineDTO.Tickets.HasValue ? Convert.ToInt32(transactionLineDTO.Tickets) : 0;
                    trxLine.SubscriptionHeaderDTO = transactionLineDTO.SubscriptionHeaderDTO;
                    // Marks the line as not yet processed.
                    trxLine.LineProcessed = false;
                    trxLine.KDSSent = transactionLineDTO.KDSSent;
                    
                    trxLine.KOTPrintCount = transactionLineDTO.KOTPrintCount;
                    trxLine.tax_id = transactionLineDTO.TaxId;
                    trxLine.tax_percentage = transactionLineDTO.TaxPercentage.HasValue ? Convert.ToDouble(transactionLineDTO.TaxPercentage) : 0;
                    // This second assignment replaces the one made earlier, turning an empty or
                    // whitespace value into "N".
                    trxLine.IsWaiverRequired = string.IsNullOrWhiteSpace(transactionLineDTO.IsWaiverSignRequired) ? "N" : transactionLineDTO.IsWaiverSignRequired;

                    // For tax-inclusive products with no tax amount supplied, the price is reduced
                    // to its pre-tax value: 118 at 18% becomes 118 / 1.18 = 100. In that case
                    // tax_amount stays 0 below.
                    if (productsDTO.TaxInclusivePrice.ToString() == "Y" && !transactionLineDTO.TaxAmount.HasValue)
                    {
                        trxLine.Price = trxLine.Price / (1 + (trxLine.tax_percentage / 100));
                    }
                    trxLine.tax_amount = transactionLineDTO.TaxAmount.HasValue ? Convert.ToDouble(transactionLineDTO.TaxAmount) : 0;
                   
                }
                else
                {
                    // A booking that loads without a DTO is rejected with the same message as a
                    // missing booking.
                    log.Info("Failed to create transaction as attraction booking object is not found" + newTrx);
                    throw new ValidationException(MessageContainerList.GetMessage(newTrx.Utilities.ExecutionContext, 2097));
                }
                log.LogMethodExit(trxLine);
                return trxLine;
            }
            catch (Exception)
            {
                // Every failure is logged at Info along with the transaction and rethrown
                // unchanged.
                log.Info("Failed to create transaction " + newTrx);
                throw;
            }
        }

        /// <summary>
        /// SettleTransactionPayment
        /// </summary>
        /// <param name="inputTrxPaymentDTO"></param>
        /// <param name="isUnAttended"></param>
        /// <returns></returns>
        public string SettleTransactionPayment(Device.PaymentGateway.TransactionPaymentsDTO inputTrxPaymentDTO, bool isUnAttended = true)
        {
            // Does nothing and returns null when no transactionDTO is held. Otherwise newTrx must
            // exist and be saved (Trx_id > 0), and an input payment must be given.
            log.LogMethodEntry(inputTrxPaymentDTO);
            string returnMessage = null;
            if (transactionDTO != null)
            {
                if (newTrx == null)
                {
                    throw new ValidationException("Transaction object is null");
                }
                if (newTrx.Trx_id <= 0)
                {
                    throw new ValidationException(MessageContainerList.GetMessage(executionContext, 665) + ". " + MessageContainerList.GetMessage(executionContext, "Settle Transaction Payment"));
                }
                if (inputTrxPaymentDTO == null)
                {
                    throw new ValidationException(MessageContainerList.GetMessage(executionContext, 1831) + " - " + MessageContainerList.GetMessage(executionContext, "TransactionPaymentsDTO"));
                }
                // Loads the stored payment by PaymentId and rejects it if it belongs to another
                // transaction. If nothing is loaded, the ownership check is skipped and settlement
                // still goes ahead.
                Device.PaymentGateway.TransactionPaymentsBL trxPaymentsBL = new Device.PaymentGateway.TransactionPaymentsBL(executionContext, inputTrxPaymentDTO.PaymentId);
                if (trxPaymentsBL.TransactionPaymentsDTO != null)
                {
                    if (trxPaymentsBL.TransactionPaymentsDTO.TransactionId != transactionDTO.TransactionId)
                    {
                        throw new ValidationException(MessageContainerList.GetMessage(executionContext, 4097, transactionDTO.TransactionId));
                    }
                }
                // Settlement happens before the paid total is compared, so a payment is settled
                // even when the transaction stays open.
                trxPaymentsBL.SettleTransactionPayment(inputTrxPaymentDTO);

                bool closeTransaction = true;
                // The reply starts with a localized settlement message, and completion or balance
                // text is appended to it.
                returnMessage = MessageContainerList.GetMessage(executionContext,2206);
                // Closing is considered only when the net amount exactly equals the total paid and
                // a payment list exists. Net 100 with 100 paid goes on to the gateway check, while
                // 100 with 80 paid, or a null payment list, returns the message that includes both
                // amounts.
                if (newTrx.Net_Transaction_Amount == newTrx.TotalPaidAmount
                    && transactionDTO.TrxPaymentsDTOList != null)
                {
                    // The gateway factory is initialized with the unattended flag before any
                    // gateway is looked up.
                    Device.PaymentGateway.PaymentGatewayFactory.GetInstance().Initialize(newTrx.Utilities, isUnAttended);
                    for (int i = 0; i < transactionDTO.TrxPaymentsDTOList.Count; i++)
                    {
                        // Payments without a gateway are ignored. The first gateway payment whose
                        // settlement is still pending keeps the transaction open and ends the
                        // loop.
                        if (transactionDTO.TrxPaymentsDTOList[i].PaymentModeDTO.GatewayLookUp != Device.PaymentGateway.PaymentGateways.None)
                        {
                            Device.PaymentGateway.PaymentGateway paymentGateway = Device.PaymentGateway.PaymentGatewayFactory.GetInstance().GetPaymentGateway(transactionDTO.TrxPaymentsDTOList[i].PaymentModeDTO.GatewayLookUp.ToString());
                            if (paymentGateway.IsSettlementPending(transactionDTO.TrxPaymentsDTOList[i]))
                            {
                                closeTransaction = false;
                                break;
                            }
                        }
                    }
                    if (closeTransaction)
                    {
                        // The close flag is set before saving so that SaveTransaction treats this
                        // save as a close.
                        transactionDTO.CloseTransaction = true;
                        string commit = SaveTransaction(newTrx.Utilities);
                        returnMessage += MessageContainerList.GetMessage(executionContext, "Transaction has been successfully completed");
                    }
                }
                else
                {
                    returnMessage += MessageContainerList.GetMessage(executionContext, 4998, newTrx.Net_Transaction_Amount, newTrx.TotalPaidAmount); 
                }
            }
            log.LogMethodExit(returnMessage);
            return returnMessage;
        }

        /// <summary>
        /// Assign Rider
        /// </summary>
        /// <param name="transactionDeliveryDetailsDTO"></param>
        /// <param name="sqlTransaction"></param>
        /// <returns></returns>
        public TransactionOrderDispensingDTO AssignRider(TransactionDeliveryDetailsDTO transactionDeliveryDetailsDTO, SqlTransaction sqlTransaction = null)
        {
            // Validates with CanAssignRider first, then assigns through a BL built from the
            // current dispensing DTO inside the optional SQL transaction. It returns a dispensing
            // DTO reloaded by id within that same transaction, so the result reflects what was
            // stored.
            log.LogMethodEntry(transactionDeliveryDetailsDTO, sqlTransaction);
            CanAssignRider();
            TransactionOrderDispensingBL transactionOrderDispensingBL = new TransactionOrderDispensingBL(executionContext, transactionDTO.TransctionOrderDispensingDTO, true, false, sqlTransaction);
            transactionOrderDispensingBL.AssignRider(transactionDeliveryDetailsDTO, sqlTransaction);
            TransactionOrderDispensingDTO transactionOrderDispensingDTO = new TransactionOrderDispensingBL(executionContext, transactionDTO.TransctionOrderDispensingDTO.TransactionOrderDispensingId, true, false, sqlTransaction).TransctionOrderDispensingDTO;
            log.LogMethodExit(transactionOrderDispensingDTO);
            return transactionOrderDispensingDTO;
        }

        /// <summary>
        /// Throws a ValidationException if the transaction is cancelled or abandoned by the system,
        /// and otherwise if it has no order-dispensing details. Status is checked first.
        /// </summary>
        private void CanAssignRider()
        {
            log.LogMethodEntry();

            if (transactionDTO.Status == Transaction.TrxStatus.CANCELLED.ToString() || transactionDTO.Status == Transaction.TrxStatus.SYSTEMABANDONED.ToString())
            {
                string cannotAssignRiderMessage = MessageContainerList.GetMessage(executionContext, 3044);
                log.Error(cannotAssignRiderMessage);
                throw new ValidationException(cannotAssignRiderMessage);
            }
            
            // Without dispensing details, AssignRider would have no record to assign the rider on.
            if (TransactionDTO.TransctionOrderDispensingDTO == null)
            {
                string orderDispensingDetailsMissingMessage = MessageContainerList.GetMessage(executionContext, "Cannot assign rider as order dispensing details are missing for the transaction");
                log.Error(orderDispensingDetailsMissingMessage);
                throw new ValidationException(orderDispensingDetailsMissingMessage);
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// UnAssign Rider
        /// </summary>
        /// <param name="transactionDeliveryDetailsDTO"></param>
        /// <param name="sqlTransaction"></param>
        /// <returns></returns>
        public TransactionOrderDispensingDTO UnAssignRider(TransactionDeliveryDetailsDTO transactionDeliveryDetailsDTO,SqlTransaction sqlTransaction = null)
        {
            // Works like AssignRider: CanUnAssignRider runs first, then the unassignment uses the
            // optional SQL transaction, and the dispensing DTO is reloaded by id to build the
            // result.
            log.LogMethodEntry(transactionDeliveryDetailsDTO,sqlTransaction);
            CanUnAssignRider();
            TransactionOrderDispensingBL transactionOrderDispensingBL = new TransactionOrderDispensingBL(executionContext, TransactionDTO.TransctionOrderDispensingDTO, true, false, sqlTransaction);
            transactionOrderDispensingBL.UnAssignRider(transactionDeliveryDetailsDTO,sqlTransaction);
            TransactionOrderDispensingDTO transactionOrderDispensingDTO = new TransactionOrderDispensingBL(executionContext, transactionDTO.TransctionOrderDispensingDTO.TransactionOrderDispensingId, true, false, sqlTransaction).TransctionOrderDispensingDTO;
            log.LogMethodExit(transactionOrderDispensingDTO);
            return transactionOrderDispensingDTO;
        }
    }
}
