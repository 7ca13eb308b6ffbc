/*
 * Fills the receipt information of a transaction from the in-memory transaction object trx,
 * narrowed to one split of the bill when a split id is given. The split is resolved first, either
 * to a set of line ids that filter the lines or to a split count that divides every amount. The
 * valid lines are then walked to build product rows, tax groups, charges, rental totals and one
 * discount entry per discount id, and the discounts are folded into totals. Next, the payments of
 * the split are grouped by payment mode. Last come the Populate calls, which read the remaining
 * parts from the database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Device.PaymentGateway;
using Meldavel.Fennetix.Discounts;

namespace Meldavel.Fennetix.Transaction
{
    public partial class Transaction
    {
        public partial class clsTransactionInfo
        {
            /// <summary>
            /// Builds the receipt information of a transaction, or of one split of its bill: order,
            /// profile and original transaction, the lines with their taxes, charges and
            /// discounts, the payments, the primary card, and what the other Populate methods read
            /// from the database (customer, waivers, cards, credit plus consumption, product
            /// summary, GST QR code, virtual queue and print count). A split with lines of its own
            /// shows only those lines; a split by count shows every line divided by the number of
            /// splits. The lines are those of the transaction object this information belongs to.
            /// For a reversal the amounts are shown negative.
            /// </summary>
            /// <param name="inTrxId">transaction id</param>
            /// <param name="splitId">split id, or -1 for the whole transaction</param>
            public void createTransactionInfo(int inTrxId, int splitId)
            {
                log.LogMethodEntry(inTrxId, splitId);
                // Every total below is built with += on this object's fields, so it must run on
                // the state Clear leaves, before any accumulation.
                Clear();
                if (splitId != -1)
                {
                    // Reads the line ids of the split and also requires the split to belong to
                    // this transaction. A split with several payment rows repeats its line ids,
                    // which does no harm to the Contains filter used later.
                    DataTable dtSplitLines = Utilities.executeDataTable(@"select sl.LineId
                                                                            from TrxSplitLines sl, TrxSplitPayments sp
                                                                           where sp.SplitId = @SplitId
                                                                             and sp.TrxId = @TrxId
                                                                             and sl.SplitId = sp.SplitId",
                                                                        new SqlParameter("@SplitId", splitId),
                                                                        new SqlParameter("@TrxId", inTrxId));
                    if (dtSplitLines.Rows.Count > 0)
                    {
                        splitLineId = string.Join(",", dtSplitLines.Rows.Cast<DataRow>().Select(row => row["LineId"].ToString()));
                    }
                    else
                    {
                        // A split with no lines of its own is treated as an equal share. The
                        // number of split payment rows of the transaction is the divisor: 3 rows
                        // give splitCnt 3, and zero rows give -1, which leaves the share at 1.
                        int splitCount = Convert.ToInt32(Utilities.executeScalar("select count(1) from TrxSplitPayments where TrxId = @TrxId",
                                                                                 new SqlParameter("@TrxId", inTrxId)));
                        splitCnt = splitCount > 0 ? splitCount : -1;
                    }
                }
                // When splitLineId holds "-1", the list stays null and the line filter lets every
                // valid line through. Otherwise "12,15" becomes [12, 15].
                List<int> splitLineIdList = splitLineId == "-1" ? null : splitLineId.Split(',').Select(id => Convert.ToInt32(id)).ToList();
                // The divisor for every amount: the split count when positive, else 1. A whole
                // transaction and a split with its own lines therefore keep full amounts. For
                // example, a line of 90 over 3 splits shows 30.
                double share = splitCnt > 0 ? splitCnt : 1;

                PrimaryCard = trx.PrimaryCard;
                if (trx.Order != null && trx.Order.OrderHeaderDTO != null)
                {
                    OrderId = trx.Order.OrderHeaderDTO.OrderId;
                    TableNumber = trx.Order.OrderHeaderDTO.TableNumber;
                    WaiterName = trx.Order.OrderHeaderDTO.WaiterName;
                    OrderCustomerName = trx.Order.OrderHeaderDTO.CustomerName;
                }
                if (trx.TrxProfileId != -1)
                {
                    object profileName = Utilities.executeScalar(@"select profileName from trxProfiles where trxProfileId = @profileId",
                                                                 new SqlParameter("@profileId", trx.TrxProfileId));
                    // A null scalar leaves the profile name empty.
                    TrxProfile = profileName == null ? "" : profileName.ToString();
                }
                // For a reversal, the remarks of this transaction become the reversal remarks. The
                // original number and date are filled only when its header row is found.
                if (trx.OriginalTrxId > -1)
                {
                    OriginalTrxInfo.OriginalTrxId = trx.OriginalTrxId;
                    OriginalTrxInfo.ReversalRemarks = trx.Remarks;
                    DataTable dtOriginalTrx = Utilities.executeDataTable(@"select Trx_No, TrxDate from trx_header where TrxId = @TrxId",
                                                                         new SqlParameter("@TrxId", trx.OriginalTrxId));
                    if (dtOriginalTrx.Rows.Count > 0)
                    {
                        OriginalTrxInfo.OriginalTrxNo = dtOriginalTrx.Rows[0]["Trx_No"].ToString();
                        OriginalTrxInfo.OriginalTrxDate = Convert.ToDateTime(dtOriginalTrx.Rows[0]["TrxDate"]);
                        originalTrxNo = OriginalTrxInfo.OriginalTrxNo;
                    }
                }

                // Keyed by discount id, so a discount used on several lines gives one receipt
                // entry holding the summed amounts.
                Dictionary<int, DiscountInfo> discountInfoDictionary = new Dictionary<int, DiscountInfo>();
                double lineTaxTotal = 0;
                // Only valid lines are used, and with a split line list only lines whose DBLineId
                // is in it.
                foreach (TransactionLine line in trx.TrxLines.Where(tl => tl.LineValid && (splitLineIdList == null || splitLineIdList.Contains(tl.DBLineId))))
                {
                    // For example, price 10, quantity 3 and share 2 give a pre-tax amount of 15.
                    // Tax and tax-inclusive amount are divided by the same share.
                    double preTaxAmount = line.Price * (double)line.quantity / share;
                    double taxAmount = line.tax_amount / share;
                    double amountInclTax = line.LineAmount / share;
                    double lineDiscountAmount = 0;
                    if (line.TransactionDiscountsDTOList != null)
                    {
                        foreach (TransactionDiscountsDTO transactionDiscountsDTO in line.TransactionDiscountsDTOList)
                        {
                            // A null discount amount counts as 0. The amount is treated as
                            // tax-inclusive and divided by the share like the line.
                            double discountWithTax = (double)(transactionDiscountsDTO.DiscountAmount ?? 0) / share;
                            lineDiscountAmount += discountWithTax;
                            if (!discountInfoDictionary.ContainsKey(transactionDiscountsDTO.DiscountId))
                            {
                                DiscountContainerDTO discountContainerDTO = DiscountContainerList.GetDiscountContainerDTOOrDefault(Utilities.ExecutionContext, transactionDiscountsDTO.DiscountId);
                                DiscountInfo newDiscountInfo = new DiscountInfo();
                                newDiscountInfo.DiscountId = transactionDiscountsDTO.DiscountId;
                                newDiscountInfo.DiscountName = discountContainerDTO == null ? "" : discountContainerDTO.DiscountName;
                                // Name and percentage are taken from the first line on which this
                                // discount id appears; an unknown discount gets an empty name.
                                newDiscountInfo.DiscPercentage = (double)(transactionDiscountsDTO.DiscountPercentage ?? 0);
                                discountInfoDictionary.Add(transactionDiscountsDTO.DiscountId, newDiscountInfo);
                            }
                            DiscountInfo discountInfo = discountInfoDictionary[transactionDiscountsDTO.DiscountId];
                            discountInfo.DiscAmountWithTax += discountWithTax;
                            // Takes the line's own tax out of the discount, since lines may carry
                            // different rates. For example, 11.8 on an 18% line adds 10 to
                            // DiscAmount.
                            discountInfo.DiscAmount += discountWithTax / (1 + line.tax_percentage / 100);
                        }
                    }

                    ProductInfo productInfo = new ProductInfo();
                    productInfo.DBLineId = line.DBLineId;
                    productInfo.productId = line.ProductID;
                    productInfo.productName = line.ProductName;
                    productInfo.hsnSacCode = line.productHSNCode;
                    // Quantity is divided too: 3 over 2 splits shows 1.5.
                    productInfo.quantity = line.quantity / (decimal)share;
                    productInfo.kotQuantity = productInfo.quantity;
                    productInfo.price = line.Price;
                    productInfo.taxPercentage = line.tax_percentage;
                    productInfo.preTaxAmount = preTaxAmount;
                    productInfo.tax = taxAmount;
                    productInfo.taxName = line.taxName;
                    productInfo.amount = preTaxAmount;
                    productInfo.amountInclTax = amountInclTax;
                    productInfo.TotalAmountInclTax = amountInclTax;
                    // Tax-inclusive amount less the tax-inclusive discounts: 118 - 11.8 = 106.2.
                    productInfo.amountInclDiscount = (decimal)(amountInclTax - lineDiscountAmount);
                    productInfo.cardNumber = line.CardNumber;
                    productInfo.productType = line.ProductTypeCode;
                    // Children point to their parent by database line id; top-level lines get -1.
                    productInfo.parentLineId = line.ParentLine == null ? -1 : line.ParentLine.DBLineId;
                    productInfo.remarks = line.Remarks;
                    productInfo.cancelledLine = line.CancelledLine;
                    // Cancelled lines stay in the product list but are marked not eligible for
                    // printing.
                    productInfo.printEligible = !line.CancelledLine;
                    productInfo.ApprovedBy = line.ApprovedBy;
                    TrxProduct.Add(productInfo);

                    // Summed for every line, taxable or not, and used below for the discounted
                    // tax.
                    lineTaxTotal += taxAmount;
                    // A line with a tax id adds a per-line tax row and goes into a group keyed by
                    // tax name and percentage. Two lines at GST 18% share one group, while a GST
                    // 5% line gets its own.
                    if (line.tax_id > -1)
                    {
                        TaxableAmount += preTaxAmount;
                        ProductTaxInfo productTaxInfo = new ProductTaxInfo();
                        productTaxInfo.TaxName = line.taxName;
                        productTaxInfo.Percentage = (decimal)line.tax_percentage;
                        productTaxInfo.TaxAmount = (decimal)taxAmount;
                        productTaxInfo.TaxStructureId = -1;
                        productTaxInfo.LineId = line.DBLineId;
                        ProductTrxTax.Add(productTaxInfo);
                        TaxInfo taxInfo = TrxTax.Find(x => x.TaxName == line.taxName && x.Percentage == (decimal)line.tax_percentage);
                        if (taxInfo == null)
                        {
                            taxInfo = new TaxInfo();
                            taxInfo.TaxName = line.taxName;
                            taxInfo.Percentage = (decimal)line.tax_percentage;
                            TrxTax.Add(taxInfo);
                        }
                        taxInfo.TaxAmount += (decimal)taxAmount;
                        taxInfo.ProductSplitAmount += (decimal)preTaxAmount;
                    }
                    else
                    {
                        NonTaxableAmount += preTaxAmount;
                    }
                    // Service charge and gratuity lines are also listed as charges at their
                    // tax-inclusive share, split by whether they carry a tax.
                    if (line.ProductTypeCode == "SERVICECHARGE" || line.ProductTypeCode == "GRATUITY")
                    {
                        ChargeInfo chargeInfo = new ChargeInfo();
                        chargeInfo.ChargeName = line.ProductName;
                        chargeInfo.ChargeAmount = (decimal)amountInclTax;
                        if (line.tax_id > -1)
                        {
                            TrxTaxableCharges.Add(chargeInfo);
                        }
                        else
                        {
                            TrxNonTaxableCharges.Add(chargeInfo);
                        }
                    }
                    if (line.ProductTypeCode == "RENTAL")
                    {
                        rentalAmount += amountInclTax;
                        // The rental deposit is divided by the share like the amount.
                        rentalDepositAmount += line.RentalDeposit / share;
                    }
                    // Only lines with a verification id get an entry.
                    if (!string.IsNullOrEmpty(line.userVerificationId))
                    {
                        UserVerificationInfo userVerificationInfo = new UserVerificationInfo();
                        userVerificationInfo.LineId = line.DBLineId;
                        userVerificationInfo.VerificationId = line.userVerificationId;
                        userVerificationInfo.UserName = line.userVerificationName;
                        userVerificationInfo.UserRemarks = line.userVerificationRemarks;
                        TrxUserVerificationInfo.Add(userVerificationInfo);
                    }
                    LoyaltyPoints += line.LoyaltyPoints / share;
                    Tickets += line.Tickets;
                }
                // Added once, after all lines, so each discount appears with its totals over the
                // whole selection.
                TrxDiscountInfo.AddRange(discountInfoDictionary.Values);
                DiscountAmountExclTax = TrxDiscountInfo.Sum(x => x.DiscAmount);
                // Line tax less the tax part of the discounts. For example, tax 18 with a discount
                // of 11.8 including tax and 10 excluding it gives 18 - 1.8 = 16.2.
                DiscountedTaxAmount = lineTaxTotal - (TrxDiscountInfo.Sum(x => x.DiscAmountWithTax) - DiscountAmountExclTax);
                // For example, taxable 100, non-taxable 0 and a pre-tax discount of 10 give 90.
                DiscountedPreTaxAmount = (decimal)(TaxableAmount + NonTaxableAmount - DiscountAmountExclTax);
                if (trx.DiscountsSummaryDTOList != null)
                {
                    // Sort keeps the order of trx.DiscountsSummaryDTOList.
                    int sort = 0;
                    foreach (DiscountsSummaryDTO discountsSummaryDTO in trx.DiscountsSummaryDTOList)
                    {
                        DiscountSummaryInfo discountSummaryInfo = new DiscountSummaryInfo();
                        discountSummaryInfo.DiscountText = discountsSummaryDTO.DiscountName;
                        discountSummaryInfo.Amount = (double)discountsSummaryDTO.DiscountAmount / share;
                        discountSummaryInfo.Sort = sort++;
                        TrxDiscountSummaryInfo.Add(discountSummaryInfo);
                    }
                }
                if (trx.IsGroupMeal)
                {
                    GroupMealTotal = trx.Net_Transaction_Amount / share;
                }

                double cashTendered = 0;
                if (trx.TransactionPaymentsDTOList != null)
                {
                    // With a split id, only payments tagged with that split are used.
                    foreach (TransactionPaymentsDTO transactionPaymentsDTO in trx.TransactionPaymentsDTOList.Where(x => splitId == -1 || x.SplitId == splitId))
                    {
                        TrxPaymentsDTOList.Add(transactionPaymentsDTO);
                        PaymentModeDTO paymentModeDTO = transactionPaymentsDTO.paymentModeDTO;
                        string paymentType = "";
                        // The mode flags are tested in a fixed order: round-off, cash, credit
                        // card, debit card. The first match decides the bucket. A payment with no
                        // mode falls into Other with an empty mode name.
                        if (paymentModeDTO != null && paymentModeDTO.IsRoundOff)
                        {
                            PaymentRoundOffAmount += transactionPaymentsDTO.Amount;
                            paymentType = "RoundOff";
                        }
                        else if (paymentModeDTO != null && paymentModeDTO.IsCash)
                        {
                            PaymentCashAmount += transactionPaymentsDTO.Amount;
                            // A null tendered amount falls back to the paid amount, so such a
                            // payment adds no change.
                            cashTendered += transactionPaymentsDTO.TenderedAmount ?? transactionPaymentsDTO.Amount;
                            paymentType = "Cash";
                        }
                        else if (paymentModeDTO != null && paymentModeDTO.IsCreditCard)
                        {
                            PaymentCreditCardAmount += transactionPaymentsDTO.Amount;
                            // With several card payments, the card details of the last one remain.
                            PaymentCreditCardNumber = transactionPaymentsDTO.CreditCardNumber;
                            creditCardName = transactionPaymentsDTO.CreditCardName;
                            nameOnCreditCard = transactionPaymentsDTO.NameOnCreditCard;
                            paymentType = "CreditCard";
                        }
                        else if (paymentModeDTO != null && paymentModeDTO.IsDebitCard)
                        {
                            // Debit-card mode payments count toward the game card amount and set
                            // the primary payment card.
                            PaymentGameCardAmount += transactionPaymentsDTO.Amount;
                            PrimaryPaymentCardId = transactionPaymentsDTO.CardId;
                            PrimaryPaymentCardNumber = trx.PaymentCardNumber;
                            paymentType = "DebitCard";
                        }
                        else
                        {
                            PaymentOtherModeAmount += transactionPaymentsDTO.Amount;
                            OtherPaymentMode = paymentModeDTO == null ? "" : paymentModeDTO.PaymentMode;
                            paymentType = "Other";
                        }
                        if (!string.IsNullOrEmpty(transactionPaymentsDTO.Reference))
                        {
                            // The last non-empty reference wins.
                            PaymentReference = transactionPaymentsDTO.Reference;
                        }
                        TotalTipAmount += transactionPaymentsDTO.TipAmount;
                        TotalCouponValue += transactionPaymentsDTO.CouponValue ?? 0;
                        TotalPaymentAmount += transactionPaymentsDTO.Amount;
                        PaymentInfoSummary.Add(new TrxPaymentInfo(paymentModeDTO == null ? "" : paymentModeDTO.PaymentMode, transactionPaymentsDTO.Amount,
                                                                  transactionPaymentsDTO.CreditCardName, transactionPaymentsDTO.NameOnCreditCard,
                                                                  transactionPaymentsDTO.CreditCardNumber, transactionPaymentsDTO.Reference, paymentType));
                    }
                }
                TenderedAmount = cashTendered;
                // Change is never negative. For example, 50 tendered against 42 of cash gives 8;
                // tendering less gives 0.
                ChangeAmount = cashTendered > PaymentCashAmount ? cashTendered - PaymentCashAmount : 0;

                if (PrimaryCard != null)
                {
                    PrimaryCardCreditBalance = PrimaryCard.credits;
                    PrimaryCardBonusBalance = PrimaryCard.bonus;
                    // The total balance is credits plus courtesy plus bonus.
                    PrimaryCardBalance = PrimaryCard.credits + PrimaryCard.courtesy + PrimaryCard.bonus;
                }

                // The customer pass phrase is read once and passed to each of the three methods
                // that read customer, waiver and card data.
                string passPhrase = FennetixDefaultContainerList.GetFennetixDefault(Utilities.ExecutionContext, "CUSTOMER_ENCRYPTION_PASS_PHRASE");
                PopulateCustomerInfo(inTrxId, passPhrase);
                PopulateTrxWaiverInfo(inTrxId, passPhrase);
                GetTrxCardsInfo(inTrxId, passPhrase);
                PopulateCreditPlusConsumptionInfo(inTrxId);
                // Tells the product summary whether any line of the transaction, in or out of the
                // split, is a modifier line.
                PopulateProductSummary(inTrxId, splitId, trx.TrxLines.Exists(tl => tl.ModifierLine));
                PopulateGSTQRCodeDictionary(inTrxId, splitId);
                IsTransactionVirtualQueueEnabled(inTrxId, splitId);
                getPrintCount(inTrxId);
                // Runs last, after every other part of the information is filled.
                ChangeTransactionInfoCreditInvoice();
                log.LogMethodExit();
            }
        }
    }
}
