/*
 * Works out a merchant category code (MCC) for the current transaction and handles payment records
 * for reversals, tips, totals and card surcharges. GetTransactionMCC adds up the amounts on
 * TrxLines by top-level category name, picks the largest total and maps it through the
 * MERCHANT_CATEGORY_CODE lookup. CreateReversePayment copies the original transaction's
 * non-reversed payments onto the reversal transaction, scaling them by the ratio of the two net
 * amounts. When the FISCAL_PRINTER default names SmartroKorea, it also prints a fiscal receipt for
 * each copied payment. The other methods share Utilities, Trx_id, site_id and FennetixEnv, and
 * they read or write rows through the SqlTransaction the caller passes in.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.logging;
using System.Data;
using Meldavel.Fennetix.Languages;
using Meldavel.Fennetix.Device.PaymentGateway;
using Meldavel.Fennetix.Device.Printer.FiscalPrint;
using Meldavel.Core.GenericUtilities;
using Meldavel.Fennetix.Customer;
using System.Collections.Concurrent;

namespace Meldavel.Fennetix.Transaction
{
    public partial class Transaction
    {
        /// <summary>
        /// This method is used to get the mcc code based on the transaction category line amount
        /// </summary>
        /// <returns></returns>
        string GetTransactionMCC()
        {
            // Any exception in the body is caught below and logged, and the method then returns an
            // empty string. That includes a database error or a category query that returns no
            // rows, so Rows[0] fails.
            log.LogMethodEntry();
            DataTable dtCategoryDetails = new DataTable(); 
            // Key is the name column of the category row chosen by the query, and value is the
            // summed price. Lines whose categories share that name add into one entry.
            Dictionary<string, double> categoryPrice = new Dictionary<string, double>();

            try
            {
                foreach (TransactionLine currentLine in TrxLines)
                {
                    if (currentLine.ProductTypeCode.Equals("COMBO"))
                    {
                        // A combo line counts only when it has a positive LineAmount and a
                        // category. A combo line with zero or negative amount adds nothing and
                        // logs nothing.
                        if (currentLine.LineAmount > 0 && currentLine.CategoryId > -1)
                        {
                            // Takes the single row of getCategoryParentList with the highest value
                            // in its fourth column. Only that row's Name is used as the grouping
                            // key.
                            dtCategoryDetails = Utilities.executeDataTable(@"select top(1) * from getCategoryParentList(@categoryId) order by 4 desc", new SqlParameter("@categoryId", currentLine.CategoryId));
                            if (categoryPrice.Keys.Contains(dtCategoryDetails.Rows[0]["Name"].ToString()))
                            {
                                categoryPrice[dtCategoryDetails.Rows[0]["Name"].ToString()] += currentLine.LineAmount;
                            }
                            else
                            {
                                categoryPrice.Add(dtCategoryDetails.Rows[0]["Name"].ToString(), currentLine.LineAmount);
                            }
                            // The loop then moves on to the next line, so lines after a priced
                            // combo line also count.
                            continue;
                        }
                    }
                    else
                    {
                        // Non-combo lines use the first positive price from this chain:
                        // LineAmount, then AllocatedProductPrice, then the product's master Price.
                        // A line with no category is logged and left out.
                        if (currentLine.CategoryId > -1)
                        {
                            dtCategoryDetails = Utilities.executeDataTable(@"select top(1) * from getCategoryParentList(@categoryId) order by 4 desc", new SqlParameter("@categoryId", currentLine.CategoryId));
                            if (currentLine.LineAmount > 0)
                            {
                                if (categoryPrice.Keys.Contains(dtCategoryDetails.Rows[0]["Name"].ToString()))
                                {
                                    categoryPrice[dtCategoryDetails.Rows[0]["Name"].ToString()] += currentLine.LineAmount;
                                }
                                else
                                {
                                    categoryPrice.Add(dtCategoryDetails.Rows[0]["Name"].ToString(), currentLine.LineAmount);
                                }
                            }
                            else if (currentLine.AllocatedProductPrice > 0)
                            {
                                if (categoryPrice.Keys.Contains(dtCategoryDetails.Rows[0]["Name"].ToString()))
                                {
                                    categoryPrice[dtCategoryDetails.Rows[0]["Name"].ToString()] += currentLine.AllocatedProductPrice;
                                }
                                else
                                {
                                    categoryPrice.Add(dtCategoryDetails.Rows[0]["Name"].ToString(), currentLine.AllocatedProductPrice);
                                }
                            }
                            else
                            {
                                // Neither line amount is positive, so the product master record is
                                // loaded by ProductID and its Price is counted instead.
                                Product.Products product = new Product.Products(currentLine.ProductID);
                                if (product.GetProductsDTO != null)
                                {
                                    if (categoryPrice.Keys.Contains(dtCategoryDetails.Rows[0]["Name"].ToString()))
                                    {
                                        categoryPrice[dtCategoryDetails.Rows[0]["Name"].ToString()] += Convert.ToDouble(product.GetProductsDTO.Price);
                                    }
                                    else
                                    {
                                        categoryPrice.Add(dtCategoryDetails.Rows[0]["Name"].ToString(), Convert.ToDouble(product.GetProductsDTO.Price));
                                    }
                                }
                                else
                                {
                                    log.Info("Failed to fetch the product dto of product id:" + currentLine.ProductID + " in mcc caalculation");
                                }
                            }   
                        }
                        else
                        {
                            log.Info("Credit card mcc calculation failed for product id:" + currentLine.ProductID + ". Transaction will process with default mcc");
                        }
                    }
                }

                // A default KeyValuePair has a null Key. So when no category was collected, the
                // check at the end of this block sends control to the empty-string return.
                KeyValuePair<string, double> res = new KeyValuePair<string, double>();
                // When several categories exist, the one with the highest total wins. res starts
                // as the first entry with that maximum, in the dictionary's enumeration order.
                if (categoryPrice.Count > 1)
                {
                    res = categoryPrice
                          .Where(x => x.Value == categoryPrice.Max(y => y.Value))
                          .First();

                    List<KeyValuePair<string, double>> resultList = new List<KeyValuePair<string, double>>();
                    // Collects the other categories whose totals tie the winner exactly. Example:
                    // Food 50, Arcade 50, Toys 20 gives res Food and resultList [Arcade].
                    resultList = categoryPrice
                          .Where(x => x.Value == res.Value && x.Key.Equals(res.Key) == false).ToList();

                    if (resultList != null && resultList.Count >= 1)
                    {
                        // When the top totals tie, "Arcade" is preferred. In the example res
                        // becomes Arcade, and if Arcade was already res it stays. Ties between
                        // other names keep the first one met.
                        if (resultList.Exists(x => x.Key.Equals("Arcade")))
                        {
                            res = resultList.Find(x => x.Key.Equals("Arcade"));
                        }
                    }
                }
                else if (categoryPrice.Count == 1)
                {
                    res = categoryPrice.First();
                }
                // Searches the MERCHANT_CATEGORY_CODE lookup by the winning category name. The
                // code returned is the Description of the first matching lookup value.
                if (string.IsNullOrEmpty(res.Key) == false && res.Key.Equals(string.Empty) == false)
                {
                    List<LookupValuesDTO> lookupValuesDTOList = new List<LookupValuesDTO>();
                    List<KeyValuePair<LookupValuesDTO.SearchByLookupValuesParameters, string>> lookupValuesDTOSearchParams = new List<KeyValuePair<LookupValuesDTO.SearchByLookupValuesParameters, string>>();
                    lookupValuesDTOSearchParams.Add(new KeyValuePair<LookupValuesDTO.SearchByLookupValuesParameters, string>(LookupValuesDTO.SearchByLookupValuesParameters.LOOKUP, "MERCHANT_CATEGORY_CODE"));
                    lookupValuesDTOSearchParams.Add(new KeyValuePair<LookupValuesDTO.SearchByLookupValuesParameters, string>(LookupValuesDTO.SearchByLookupValuesParameters.LOOKUP_VALUE, res.Key));
                    // The site filter is the environment's SiteId only when IsCorporate is set,
                    // and -1 otherwise.
                    lookupValuesDTOSearchParams.Add(new KeyValuePair<LookupValuesDTO.SearchByLookupValuesParameters, string>(LookupValuesDTO.SearchByLookupValuesParameters.SITE_ID, (Utilities.FennetixEnv.IsCorporate ? Utilities.FennetixEnv.SiteId : -1).ToString()));

                    LookupValuesList lookupValuesList = new LookupValuesList(Utilities.ExecutionContext);
                    lookupValuesDTOList = lookupValuesList.GetAllLookupValues(lookupValuesDTOSearchParams);

                    // When no lookup value matches the category name, control skips to the end of
                    // the method and returns an empty string.
                    if (lookupValuesDTOList != null && lookupValuesDTOList.Count > 0)
                    {
                        log.LogMethodExit(lookupValuesDTOList[0].Description);
                        return lookupValuesDTOList[0].Description;
                    }
                }
                else
                {
                    log.LogMethodExit(string.Empty);
                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                log.Error("Error in while getting mcc code", ex);
            }
            log.LogMethodExit();
            return string.Empty;
        }

        /// <summary>
        /// Create the reverse payment or payments for the reversal transaction
        /// </summary>
        /// <param name="origTrxId"></param>
        /// <param name="reversalTrxId"></param>
        /// <param name="sqlTrx"></param>
        public void CreateReversePayment(int origTrxId, int reversalTrxId, SqlTransaction sqlTrx)
        {
            log.LogMethodEntry(origTrxId, reversalTrxId, sqlTrx);

            // Both transactions are loaded through sqlTrx. Rows written earlier in the same
            // uncommitted database transaction are therefore visible here.
            TransactionDTO reversalTrxDTO = new TransactionBL(Utilities.ExecutionContext, reversalTrxId, sqlTrx).TransactionDTO;
            TransactionDTO origTrxDTO = new TransactionBL(Utilities.ExecutionContext, origTrxId, sqlTrx).TransactionDTO;
            if (reversalTrxDTO == null)
            {
                throw new Exception("Reversal Transaction does not exist. Trx Id: " + reversalTrxId);
            }
            // Stays true when the reversal's net amount is zero. Otherwise it takes the result of
            // TransactionIsPartiallyReversed. It decides only how TipAmount is set on each copied
            // payment.
            bool createExactReverseTransactionPayment = true;

            if (Convert.ToDouble(reversalTrxDTO.TransactionNetAmount) != 0)
            {
                createExactReverseTransactionPayment = TransactionIsPartiallyReversed(origTrxDTO, reversalTrxDTO, sqlTrx);
            }

            //get all the non reversed payment modes for the original transaction
            TransactionPaymentsListBL transactionPaymentsListBL = new TransactionPaymentsListBL();
            List<KeyValuePair<TransactionPaymentsDTO.SearchByParameters, string>> searchParams = new List<KeyValuePair<TransactionPaymentsDTO.SearchByParameters, string>>();
            searchParams.Add(new KeyValuePair<TransactionPaymentsDTO.SearchByParameters, string>(TransactionPaymentsDTO.SearchByParameters.TRANSACTION_ID, origTrxId.ToString()));

            // The DTOs returned here are changed in place and saved as the reversal's payments.
            // Their TransactionId and PaymentId are overwritten, so they no longer describe the
            // original rows.
            List<TransactionPaymentsDTO> transactionPaymentsDTOList = transactionPaymentsListBL.GetNonReversedTransactionPaymentsDTOListForReversal(searchParams, null, sqlTrx);


            if (transactionPaymentsDTOList != null && transactionPaymentsDTOList.Count > 0)
            {
                foreach (TransactionPaymentsDTO reversePaymentDTO in transactionPaymentsDTOList)
                {
                    log.LogVariableState("Transaction payment being inserted for Reversal Transaction", reversePaymentDTO);
                    reversePaymentDTO.TransactionId = reversalTrxId;
                    // PaymentId is reset to -1 before Save, together with the new TransactionId,
                    // so the saved payment carries no id from the original payment.
                    reversePaymentDTO.PaymentId = -1;
                    if (string.IsNullOrEmpty(reversePaymentDTO.PosMachine))
                        reversePaymentDTO.PosMachine = Utilities.FennetixEnv.POSMachine;
                    // Each amount is scaled by reversal net / original net. Example: payment 60,
                    // original net 100, reversal net -40 gives 60 * -40 / 100 = -24. When the
                    // original net is null or zero, the divisor becomes 1.
                    reversePaymentDTO.Amount = reversePaymentDTO.Amount * Convert.ToDouble(reversalTrxDTO.TransactionNetAmount) / (origTrxDTO.TransactionNetAmount.HasValue ? Convert.ToDouble(origTrxDTO.TransactionNetAmount == 0 ? 1 : origTrxDTO.TransactionNetAmount) : 1);
                    // When the flag is true the tip is dropped to zero. When it is false the
                    // original tip is copied with its sign flipped, for example 5 becomes -5.
                    if (createExactReverseTransactionPayment)
                    {
                        reversePaymentDTO.TipAmount = 0;
                    }
                    else
                    {
                        reversePaymentDTO.TipAmount = -1 * reversePaymentDTO.TipAmount;
                    }
                    // TenderedAmount is zeroed on the reversal copy.
                    reversePaymentDTO.TenderedAmount = 0;
                    if (reversePaymentDTO.CouponValue != null)
                    {
                        //required for coupon redemption reversal
                        reversePaymentDTO.CouponValue = -1 * reversePaymentDTO.CouponValue;
                    }

                    //Printing Fiscal Receipt for Reverse Payment
                    if (Utilities.getFennetixDefaults("FISCAL_PRINTER").Equals(FiscalPrinters.SmartroKorea.ToString())) //Check if FiscalPrinter Default is Smartro
                    {
                        log.Debug("FiscalPrinters.SmartroKorea  Reversal");
                        FiscalPrinterFactory fiscalPrinterFactory = FiscalPrinterFactory.GetInstance();
                        fiscalPrinterFactory.Initialize(Utilities);
                        FiscalPrinter smartroPrinter = fiscalPrinterFactory.GetFiscalPrinter(Utilities.getFennetixDefaults("FISCAL_PRINTER"));
                        string fiscalError = string.Empty;
                        var fiscalizationRequest = new FiscalizationRequest();
                        List<PaymentInfo> paymentInfoList = new List<PaymentInfo>();

                        PaymentInfo paymentInfo = new PaymentInfo();

                        // Cash amounts go from double to string to decimal, are rounded
                        // AwayFromZero to RoundingPrecision, and then have their sign flipped.
                        // Example: Amount -24.005 at precision 2 rounds to -24.01 and is sent as
                        // 24.01.
                        if (reversePaymentDTO.paymentModeDTO.IsCash)
                        {
                            paymentInfo.paymentMode = "Cash";
                            double order = reversePaymentDTO.Amount;
                            decimal smartroAmount = decimal.Parse(order.ToString());
                            log.Debug("smartroAmount:" + smartroAmount);
                            paymentInfo.amount = Math.Round(smartroAmount, FennetixEnv.RoundingPrecision, MidpointRounding.AwayFromZero) * -1;
                        }
                        else if (reversePaymentDTO.paymentModeDTO.IsCreditCard)
                        {
                            paymentInfo.paymentMode = "CreditCard";
                            // For card payments, Reference must be an integer string or null (null
                            // gives 0). Any other text makes Convert.ToInt32 throw, which ends the
                            // whole reversal. A payment that is neither cash nor card keeps
                            // PaymentInfo's default mode and amount.
                            paymentInfo.quantity = Convert.ToInt32(reversePaymentDTO.Reference);
                            paymentInfo.amount = (Convert.ToDecimal(reversePaymentDTO.Amount)) * -1;

                        }
                        paymentInfo.reference = reversePaymentDTO.CreditCardAuthorization;
                        // The payment date goes into the request as an eight-digit yyyyMMdd
                        // string.
                        paymentInfo.description = reversePaymentDTO.PaymentDate.ToString("yyyyMMdd");

                        log.LogVariableState("paymentInfo", paymentInfo);
                        paymentInfoList.Add(paymentInfo);
                        fiscalizationRequest.payments = paymentInfoList.ToArray();

                        fiscalizationRequest.isReversal = true;
                        fiscalizationRequest.extReference = reversePaymentDTO.Reference;
                        log.LogVariableState("fiscalizationRequest", fiscalizationRequest);

                        Device.Printer.FiscalPrint.TransactionLine transactionLine = new Device.Printer.FiscalPrint.TransactionLine();

                        // The VAT rate is taken only from the first reversal line's TaxPercentage.
                        // With no lines, the transaction line keeps its default VAT values.
                        if (reversalTrxDTO != null && reversalTrxDTO.TransactionLinesDTOList != null && reversalTrxDTO.TransactionLinesDTOList.Any())
                        {
                            transactionLine.VATRate = Convert.ToDecimal(reversalTrxDTO.TransactionLinesDTOList.First().TaxPercentage);
                            log.Debug("VATRate :" + transactionLine.VATRate);
                            if (transactionLine.VATRate > 0)
                            {
                                // VAT is extracted from a VAT-inclusive amount: amount * rate /
                                // (100 + rate). Example: amount 110 at rate 10 gives 110 * 10 /
                                // 110 = 10.
                                transactionLine.VATAmount = ((Convert.ToDecimal(paymentInfo.amount) * transactionLine.VATRate) / (100 + transactionLine.VATRate));
                                log.Debug("transactionLine.VATAmount :" + transactionLine.VATAmount);
                                // Rounding runs whenever there is a fractional part. Because
                                // paymentInfo.amount is negative, a negative VAT amount such as
                                // -10.4 has a negative remainder and is rounded as well.
                                if ((transactionLine.VATAmount % 1) != 0)
                                {
                                    transactionLine.VATAmount = Convert.ToDecimal(new CommonFuncs(Utilities).RoundOff(
                                                                                         Convert.ToDouble(transactionLine.VATAmount),
                                                                                         Utilities.FennetixEnv.RoundOffAmountTo,
                                                                                         Utilities.FennetixEnv.RoundingPrecision,
                                                                                         Utilities.FennetixEnv.RoundingType));
                                    log.Debug("transactionLine.VATAmount after rounding:" + transactionLine.VATAmount);
                                }
                            }
                            else
                            {
                                transactionLine.VATAmount = 0;
                                log.Debug("transactionLine.VATAmount :" + transactionLine.VATAmount);
                            }
                        }
                        // The receipt carries exactly one summary line, whatever the number of
                        // reversal lines.
                        fiscalizationRequest.transactionLines = new Device.Printer.FiscalPrint.TransactionLine[1] { transactionLine };
                        // PrintReceipt reports failure through its return value and fills
                        // fiscalError by reference. The error text is appended to the thrown
                        // message.
                        bool flag = smartroPrinter.PrintReceipt(fiscalizationRequest, ref fiscalError);
                        if (flag)
                        {

                            if (smartroPrinter != null && !string.IsNullOrWhiteSpace(fiscalizationRequest.extReference))
                            {
                                // After a successful print, the request's first payment
                                // description and its extReference are stored on the reversal
                                // payment as card number, authorization and external reference.
                                reversePaymentDTO.CreditCardNumber = fiscalizationRequest.payments[0].description;
                                reversePaymentDTO.CreditCardAuthorization = fiscalizationRequest.extReference;
                                reversePaymentDTO.ExternalSourceReference = fiscalizationRequest.payments[0].description;
                            }
                            else
                            {
                                log.Error("Payment reversal Failed");
                                smartroPrinter.ClosePort();
                                // Throwing here stops the loop before this payment is saved.
                                // Payments saved earlier in the loop were written through sqlTrx,
                                // so undoing them depends on the caller rolling that transaction
                                // back.
                                throw new Exception(MessageContainerList.GetMessage(Utilities.ExecutionContext, 4279) + fiscalError);
                            }
                        }
                        else
                        {
                            log.Error("Payment reversal Failed");
                            smartroPrinter.ClosePort();
                            throw new Exception(MessageContainerList.GetMessage(Utilities.ExecutionContext, 4279) + fiscalError);
                        }
                    }
                    // Each reversal payment is saved inside the caller's sqlTrx as soon as it is
                    // prepared, not in one batch after the loop.
                    TransactionPaymentsBL transactionPaymentsBL = new TransactionPaymentsBL(Utilities.ExecutionContext, reversePaymentDTO);
                    transactionPaymentsBL.Save(sqlTrx);
                }
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// save the TrxPayment Tip Details in tip payment table
        /// </summary>
        /// <param name="paymentId"></param>
        /// <param name="userIdList"></param>
        /// <param name="SQLTrx"></param>
        public bool CreateTipPayment(int paymentId, List<int> userIdList, SqlTransaction SQLTrx)
        {
            log.LogMethodEntry(paymentId, userIdList, SQLTrx);
            try
            {
                // One command is reused for every insert. Parameters are cleared on each pass, so
                // values from the previous user never carry over.
                SqlCommand cmd = Utilities.getCommand(SQLTrx);

                // Inserts one TipPayment row per user id, each linking the payment to that user.
                // An empty list inserts nothing and still returns true.
                foreach (int tUserId in userIdList)
                {
                    cmd.CommandText = "INSERT INTO TipPayment" +
                                " (PaymentId, user_id, CreatedBy, CreationDate)" +
                                " VALUES (@paymentId, @userIdList, @user, getdate()) ";

                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@paymentId", paymentId);
                    cmd.Parameters.AddWithValue("@userIdList", tUserId);
                    cmd.Parameters.AddWithValue("@user", FennetixEnv.Username);
                    cmd.ExecuteNonQuery();

                    log.LogVariableState("@paymentId", paymentId);
                    log.LogVariableState("@userIdList", tUserId);
                    log.LogVariableState("@user", FennetixEnv.Username);

                }
                log.LogMethodExit(true);
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including a null userIdList, returns false instead of throwing.
                // Rows already inserted stay in SQLTrx for the caller to commit or roll back.
                log.Error("",ex);
                log.LogMethodExit(false);
                return false;
            }
        }
        /// <summary>
        /// Get Total Paid Amount 
        /// </summary>
        /// <param name="SQLTrx"></param>
        public void getTotalPaidAmount(SqlTransaction SQLTrx)
        {
            log.LogMethodEntry(SQLTrx);
            // With no saved transaction id (zero or less), the three totals keep their current
            // values.
            if (Trx_id > 0)
            {
                // The three columns are the sum of payment amounts, the header's TrxNetAmount and
                // the sum of tip amounts. Each defaults to 0 when nothing matches, and the select
                // always returns exactly one row.
                DataTable dtTotalTrxAmount = Utilities.executeDataTable(@"select (select isnull(sum(amount), 0) 
																			from trxPayments 
																			where trxId = @trxId),
																			ISNULL((select TrxNetAmount from Trx_header where trxId = @trxId),0) TrxNetAmount,(select isnull(sum(TipAmount), 0)
																			from trxPayments 
																			where trxId = @trxId)", SQLTrx, new SqlParameter("@trxId", Trx_id));
                // Each total is rounded AwayFromZero to RoundingPrecision. Example: 12.345 at
                // precision 2 becomes 12.35.
                TotalPaidAmount = System.Math.Round(Convert.ToDouble(dtTotalTrxAmount.Rows[0][0]), FennetixEnv.RoundingPrecision, MidpointRounding.AwayFromZero);
                Net_Transaction_Amount = System.Math.Round(Convert.ToDouble(dtTotalTrxAmount.Rows[0][1]), FennetixEnv.RoundingPrecision, MidpointRounding.AwayFromZero);
                Tip_Amount = System.Math.Round(Convert.ToDouble(dtTotalTrxAmount.Rows[0][2]), FennetixEnv.RoundingPrecision, MidpointRounding.AwayFromZero);
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Create cc surcharege entry in trx lines
        /// </summary>
        /// <param name="paymentCCSurchargeAmount"></param>
        /// <param name="SQLTrx"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        bool CreateCreditCardSurcharge( double paymentCCSurchargeAmount, SqlTransaction SQLTrx, 
                                      ref string message)
        {
            log.LogMethodEntry(SQLTrx, message);
            // A zero or negative surcharge inserts nothing, leaves
            // PaymentCreditCardSurchargeAmount as it is, and returns true.
            if (paymentCCSurchargeAmount > 0)
            {
                SqlCommand updateCmd = Utilities.getCommand(SQLTrx);
                // A savepoint named CreditCardSurcharge is set on the caller's transaction before
                // the insert.
                SQLTrx.Save("CreditCardSurcharge");
                try
                {
                    updateCmd.CommandText = "insert into trx_lines " +
                                            " (    LineId, " +
                                            "      TrxId, " +
                                            "      product_id, " +
                                            "      price, " +
                                            "      quantity, " +
                                            "      amount" +
                                            "      , site_id" +
                                            " ) values (" +
                                            " (select isnull(max(LineId), 0) + 1 from trx_lines where trxId = @TrxId), " +
                                            "@TrxId, " +
                                            "@product_id, " +
                                            "@price, " +
                                            "1, " +
                                            "@price" +
                                            ", @site_id" +
                                            ")";

                    updateCmd.Parameters.Clear();
                    updateCmd.Parameters.AddWithValue("@TrxId", Trx_id);
                    updateCmd.Parameters.AddWithValue("@site_id", site_id);
                    // The surcharge becomes a quantity-1 line for the configured surcharge
                    // product, with the surcharge as both price and amount.
                    updateCmd.Parameters.AddWithValue("@product_id",Utilities.FennetixEnv.CreditCardSurchargeProductId);
                    updateCmd.Parameters.AddWithValue("@price", paymentCCSurchargeAmount);
                    updateCmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    log.Error("Unable to Insert details into trx_lines", ex);
                    // On failure the database error text is returned through message, and the
                    // method reports false.
                    message = ex.Message;
                    log.LogVariableState("message ", message);
                    log.LogMethodExit(false);
                    return false;
                }
                // After a successful insert the stored surcharge amount is cleared. The parameter
                // value passed in is not changed by this.
                PaymentCreditCardSurchargeAmount = 0;
            }

            log.LogVariableState("@TrxId", Trx_id);
            log.LogVariableState("@site_id", site_id);
            log.LogVariableState("@product_id", Utilities.FennetixEnv.CreditCardSurchargeProductId);
            log.LogVariableState("@price", paymentCCSurchargeAmount);
            log.LogVariableState("message ", message);
            log.LogMethodExit(true);

            return true;
        }

    }
}
