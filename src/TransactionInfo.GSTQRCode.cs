/*
 * Builds the labelled values for a GST invoice QR code. One SQL statement totals a transaction's
 * uncancelled lines, their discounts and their tax lines into a single row, optionally limited to
 * the lines of a split. The same statement also picks a credit-card payment when one exists.
 * PopulateGSTQRCodeDictionary replaces the GSTComputeQRCode field with a fresh dictionary. It
 * fills it first with label/value pairs from the site's ADDITIONAL_PRINT_FIELDS lookup, then with
 * the invoice number, date, amounts and payment mode. The instance fields splitCnt and splitLineId
 * decide which statement runs, so they must hold the split's state before the call.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using System.Drawing.Imaging;

using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Customer;
using Meldavel.Fennetix.Device.Payment;
using Meldavel.Fennetix.DeliveryIntegration;

namespace Meldavel.Fennetix.Transaction
{
    public partial class Transaction
    {
        public partial class clsTransactionInfo
        {
            /// <summary>
            /// Reads one transaction (or a split of it) and leaves GSTComputeQRCode holding
            /// label-to-text pairs for the QR code. The dictionary ends up empty when the query
            /// returns no row or the lookup has no entries. Dictionary.Add throws ArgumentException
            /// if any two labels collide, so lookup labels must differ from each other and from the
            /// fixed labels added at the end.
            /// </summary>
            public void PopulateGSTQRCodeDictionary(int trxId, int splitId)
            {
                // A new dictionary on every call means entries from an earlier transaction never
                // survive; early exits below leave it empty rather than stale.
                GSTComputeQRCode = new Dictionary<string, string>();
                string qryGetTrxForQRCode = string.Empty;
                List<SqlParameter> queryParameters = new List<SqlParameter>();
                queryParameters.Add(new SqlParameter("@TrxId", trxId));
                // The whole-transaction statement runs when there is no split, or when splitCnt is
                // not -1 even for a split. For example, splitId 3 with splitCnt 2 totals every
                // line, while splitId 3 with splitCnt -1 and splitLineId "4,7" falls to the
                // line-filtered branch.
                if (splitId == -1 || (splitId != -1 && splitCnt != -1))
                {

                    // TrxDiscounts are summed per line, with the percentage turned into a fraction
                    // by dividing by 100.0; TrxTaxLines are summed per line into a total rate and
                    // amount. RevisedDiscAmount divides by, then multiplies by, the same
                    // fraction/100, which cancels out. That leaves the discount divided by (1 +
                    // rate/100), so a 118 discount on a line taxed at 18% gives 100. NULLIF and
                    // ISNULL make it 0 for a line whose discount percentage is zero. TaxValue is
                    // half the tax reduced by the discount fraction, so tax 36 with a 10% discount
                    // gives 16.2. GrandTotal is 100×2 grossed up at 18%, less a raw discount of
                    // 20: 216.
                    qryGetTrxForQRCode = @"SELECT h.trxid, h.trx_no, h.trxdate, 
                                                [TaxableValue], 
                                                [DiscountValue], 
		                                        [RevisedDiscAmount],
		                                        [DiscTaxValue],
		                                        [TaxableValue] - [RevisedDiscAmount] [PostDiscountTaxableValue],
                                                [TaxValue], [GrandTotal],
	                                            ISNULL(PMT.PaymentMode, 'Cash') PaymentMode,
	                                            ISNULL(PMT.AuthCode, h.trxid) PaymentId
                                            FROM TRX_HEADER H
                                                LEFT OUTER JOIN (select top 1 tp.trxid, PM.PaymentMode, pgw.AuthCode, pgw.AcqRefData
						                                            from trxPayments tp left outer join CCTransactionsPGW pgw on tp.CCResponseId = pgw.ResponseID, 
							                                            PaymentModes PM
						                                            where trxid = @TrxId
						                                            and tp.PaymentModeId = PM.PaymentModeId
						                                            and tp.ParentPaymentId is null
                                                                    and not exists (select 'x' 
                                                                                        from trxpayments tp1 
					                                                                        where tp.PaymentId = tp1.ParentPaymentId 
					                                                                        and tp1.ParentPaymentId is not null 
                                                                                            and tp1.trxid = @TrxId)
						                                            and PM.isCreditCard = 'Y') Pmt on h.trxid = pmt.trxid,
                                                (SELECT L.TRXID, 
	                                                    SUM(PRICE*QUANTITY) [TaxableValue],
			                                            sum(isnull(discAmt, 0)) [DiscountValue],
				                                        sum(ISNULL((((tdamount.discAmt/(NULLIF(tdamount.DiscountPercentage, 0)/100))/(1 + isnull(ttl.percentage,0)/100)
					                                        ) 
					                                        * (tdamount.DiscountPercentage/100)
					                                        ), 0)) RevisedDiscAmount,
			                                            sum((l.Price* l.Quantity) - isnull(discAmt, 0)) [PostDiscountTaxableValue],
			                                            sum(ISNULL(ttl.disamt * (1 - isnull(tdamount.discountPercentage, 0)),0)/2) [TaxValue],
				                                        sum(ISNULL(ttl.disamt * (1 - isnull(tdamount.discountPercentage, 0)),0)
						                                         ) discTaxValue,
			                                            sum((((l.Price* l.Quantity)) * (1 + isnull(ttl.percentage, 0)/100)) - isnull(discAmt, 0)) [GrandTotal]  
	                                                FROM TRX_LINES L
		                                                left outer join (select sum(isnull(discountPercentage, 0))/100.0 discountPercentage, 
                                                                                                                sum(isnull(discountAmount,0)) discAmt, trxid, lineId 
						                                                        from TrxDiscounts
						                                                        where trxid = @TrxId 
						                                                        group by trxid, lineid) tdamount 
				                                        on l.trxid = tdamount.TrxId and l.LineId = tdamount.LineId
				                                        Left Outer Join (select sum(isnull(percentage,0)) percentage, sum(isnull(amount,0)) disamt, trxid, lineId  
							                                                        from TrxTaxLines
							                                                        where trxid = @trxid
							                                                        group by trxid, lineId) TTL
				                                        on l.trxid = TTL.TrxId and l.LineId = TTL.LineId
		                                            WHERE l.CancelledTime is null
		                                            and l.trxid = @TRXID
		                                        group by l.trxid
		                                        ) l
                                            where h.trxid = @TRXID
                                            and (OriginalTrxID IS NULL
		                                        OR (OriginalTrxID IS NOT NULL and PaymentReference = 'Exchange'))";
                }
                else if (splitId != -1 && splitLineId != "-1")
                {
                    // Each id gets its own parameter so only parameter names, never the ids
                    // themselves, reach the SQL text.
                    List<string> lineIdParameterNames = new List<string>();
                    // A null splitLineId counts as empty. Entries that do not parse as integers,
                    // such as the blank in "4,,7", are skipped without error, so "4, 7" yields two
                    // parameters holding 4 and 7.
                    foreach (string lineIdText in (splitLineId ?? string.Empty).Split(','))
                    {
                        int lineId;
                        if (int.TryParse(lineIdText.Trim(), out lineId))
                        {
                            // Naming by the current count keeps the names unique and numbered from
                            // @SplitLineId0 in list order.
                            string parameterName = "@SplitLineId" + lineIdParameterNames.Count;
                            lineIdParameterNames.Add(parameterName);
                            queryParameters.Add(new SqlParameter(parameterName, lineId));
                        }
                    }
                    // When no id parses, the filter becomes IN (NULL), which matches no line. The
                    // grouped subquery then returns no row, the outer query returns nothing, and
                    // the dictionary stays empty.
                    string lineIdList = lineIdParameterNames.Count > 0 ? string.Join(", ", lineIdParameterNames) : "NULL";

                    // Identical to the whole-transaction statement apart from the lineId IN
                    // filter, so any change to the amount formulas has to be made in both
                    // statements.
                    qryGetTrxForQRCode = @"SELECT h.trxid, h.trx_no, h.trxdate, 
                                                    [TaxableValue], 
                                                    [DiscountValue], 
		                                            [RevisedDiscAmount],
		                                            [DiscTaxValue],
		                                            [TaxableValue] - [RevisedDiscAmount] [PostDiscountTaxableValue],
                                                    [TaxValue], [GrandTotal],
	                                                ISNULL(PMT.PaymentMode, 'Cash') PaymentMode,
	                                                ISNULL(PMT.AuthCode, h.trxid) PaymentId
                                                FROM TRX_HEADER H
                                                    LEFT OUTER JOIN (select top 1 tp.trxid, PM.PaymentMode, pgw.AuthCode, pgw.AcqRefData
						                                                from trxPayments tp left outer join CCTransactionsPGW pgw on tp.CCResponseId = pgw.ResponseID, 
							                                                PaymentModes PM
						                                                where trxid = @TrxId
						                                                and tp.PaymentModeId = PM.PaymentModeId
						                                                and tp.ParentPaymentId is null
                                                                        and not exists (select 'x' 
                                                                                            from trxpayments tp1 
					                                                                            where tp.PaymentId = tp1.ParentPaymentId 
					                                                                            and tp1.ParentPaymentId is not null 
                                                                                                and tp1.trxid = @TrxId)
						                                                and PM.isCreditCard = 'Y') Pmt on h.trxid = pmt.trxid,
                                                    (SELECT L.TRXID, 
	                                                        SUM(PRICE*QUANTITY) [TaxableValue],
			                                                sum(isnull(discAmt, 0)) [DiscountValue],
				                                            sum(ISNULL((((tdamount.discAmt/(NULLIF(tdamount.DiscountPercentage, 0)/100))/(1 + isnull(ttl.percentage,0)/100)
					                                            ) 
					                                            * (tdamount.DiscountPercentage/100)
					                                            ), 0)) RevisedDiscAmount,
			                                                sum((l.Price* l.Quantity) - isnull(discAmt, 0)) [PostDiscountTaxableValue],
			                                                sum(ISNULL(ttl.disamt * (1 - isnull(tdamount.discountPercentage, 0)),0)/2) [TaxValue],
				                                            sum(ISNULL(ttl.disamt * (1 - isnull(tdamount.discountPercentage, 0)),0)
						                                             ) discTaxValue,
			                                                sum((((l.Price* l.Quantity)) * (1 + isnull(ttl.percentage, 0)/100)) - isnull(discAmt, 0)) [GrandTotal]  
	                                                    FROM TRX_LINES L
		                                                    left outer join (select sum(isnull(discountPercentage, 0))/100.0 discountPercentage, 
                                                                                                                    sum(isnull(discountAmount,0)) discAmt, trxid, lineId 
						                                                    from TrxDiscounts
						                                                    where trxid = @TrxId 
						                                                    group by trxid, lineid) tdamount 
				                                            on l.trxid = tdamount.TrxId and l.LineId = tdamount.LineId
				                                            Left Outer Join (select sum(isnull(percentage,0)) percentage, sum(isnull(amount,0)) disamt, trxid, lineId  
							                                                    from TrxTaxLines
							                                                    where trxid = @trxid
							                                                    group by trxid, lineId) TTL
				                                            on l.trxid = TTL.TrxId and l.LineId = TTL.LineId
		                                                WHERE l.CancelledTime is null
                                                       AND l.lineId in (" + lineIdList + @")
		                                               and l.trxid = @TRXID
		                                            group by l.trxid
		                                            ) l
                                             where h.trxid = @TRXID
                                               and (OriginalTrxID IS NULL
						                        OR (OriginalTrxID IS NOT NULL and PaymentReference = 'Exchange'))";
                }

                // The query returns at most one row: the header cross-joined with the single
                // grouped line total. With no uncancelled lines there is no group and so no row. A
                // header with an OriginalTrxID is also dropped unless its PaymentReference is
                // 'Exchange'. Payment mode comes from one top-level credit-card payment that has
                // no child payments; without one, 'Cash' and the transaction id are used.
                DataTable dtTrx = Utilities.executeDataTable(qryGetTrxForQRCode,
                                                                    queryParameters.ToArray());


                // No matching row means the method ends with the empty dictionary created above.
                if (dtTrx != null && dtTrx.Rows.Count > 0)
                {
                    string fieldLookVal = string.Empty;
                    List<LookupValuesDTO> lookupValuesDTOList;
                    // The lookup is filtered to the current site, so each site supplies its own
                    // bank, UPI and GSTN labels and values.
                    LookupValuesList lookupValuesListBL = new LookupValuesList(Utilities.ExecutionContext);
                    List<KeyValuePair<LookupValuesDTO.SearchByLookupValuesParameters, string>> lookupsearchParam = new List<KeyValuePair<LookupValuesDTO.SearchByLookupValuesParameters, string>>();
                    lookupsearchParam.Add(new KeyValuePair<LookupValuesDTO.SearchByLookupValuesParameters, string>(LookupValuesDTO.SearchByLookupValuesParameters.SITE_ID, Utilities.ExecutionContext.GetSiteId().ToString()));
                    lookupsearchParam.Add(new KeyValuePair<LookupValuesDTO.SearchByLookupValuesParameters, string>(LookupValuesDTO.SearchByLookupValuesParameters.LOOKUP_NAME, "ADDITIONAL_PRINT_FIELDS"));
                    lookupValuesDTOList = lookupValuesListBL.GetAllLookupValues(lookupsearchParam);
                    // Without lookup entries nothing is added at all, not even the invoice number
                    // or amounts, even though the transaction row was found.
                    if (lookupValuesDTOList != null && lookupValuesDTOList.Count > 0)
                    {
                        string strKey = string.Empty;
                        string lookupValueText = string.Empty;

                        lookupValueText = "UPI ID Text";
                        // Each "Text"/"Value" pair is read from the lookup. A missing or blank
                        // label in the Text entry leaves that field out.
                        strKey = lookupValuesDTOList.Find(x => x.LookupValue == lookupValueText)?.Description;
                        lookupValueText = "UPI ID Value";
                        // Find returns the first entry with that LookupValue. A missing Value
                        // entry leaves fieldLookVal null, and the label is still added with a null
                        // value.
                        fieldLookVal = lookupValuesDTOList.Find(x => x.LookupValue == lookupValueText)?.Description;
                        // Only the label decides inclusion; a blank value does not suppress the
                        // pair.
                        if (!string.IsNullOrWhiteSpace(strKey)) GSTComputeQRCode.Add(strKey, fieldLookVal);

                        // The variables are cleared between pairs, but each pair's Find calls
                        // overwrite them anyway; the next label and value come only from the next
                        // pair of lookups.
                        strKey = string.Empty;
                        lookupValueText = string.Empty;

                        lookupValueText = "Bank A/C Text";
                        strKey = lookupValuesDTOList.Find(x => x.LookupValue == lookupValueText)?.Description;
                        lookupValueText = "Bank A/C Value";
                        fieldLookVal = lookupValuesDTOList.Find(x => x.LookupValue == lookupValueText)?.Description;
                        if (!string.IsNullOrWhiteSpace(strKey)) GSTComputeQRCode.Add(strKey, fieldLookVal);

                        strKey = string.Empty;
                        lookupValueText = string.Empty;

                        lookupValueText = "Bank IFSC Text";
                        strKey = lookupValuesDTOList.Find(x => x.LookupValue == lookupValueText)?.Description;
                        lookupValueText = "Bank IFSC Value";
                        fieldLookVal = lookupValuesDTOList.Find(x => x.LookupValue == lookupValueText)?.Description;
                        if (!string.IsNullOrWhiteSpace(strKey)) GSTComputeQRCode.Add(strKey, fieldLookVal);

                        strKey = string.Empty;
                        lookupValueText = string.Empty;

                        lookupValueText = "GSTN Text";
                        strKey = lookupValuesDTOList.Find(x => x.LookupValue == lookupValueText)?.Description;
                        lookupValueText = "GSTN Value";
                        fieldLookVal = lookupValuesDTOList.Find(x => x.LookupValue == lookupValueText)?.Description;
                        if (!string.IsNullOrWhiteSpace(strKey)) GSTComputeQRCode.Add(strKey, fieldLookVal);

                        strKey = "Invoice No:";
                        // The invoice number is the header's trx_no as text, not the numeric
                        // trxid.
                        fieldLookVal = dtTrx.Rows[0]["trx_no"].ToString();
                        if (!string.IsNullOrWhiteSpace(strKey)) GSTComputeQRCode.Add(strKey, fieldLookVal);

                        strKey = "Date:";
                        // The date is written as day-month-four-digit-year separated by dashes,
                        // independent of the machine's culture pattern.
                        fieldLookVal = Convert.ToDateTime(dtTrx.Rows[0]["trxDate"]).ToString("dd-MM-yyyy");
                        GSTComputeQRCode.Add(strKey, fieldLookVal);

                        strKey = "Transaction Total:";
                        // "Transaction Total:" is TaxableValue, the sum of price×quantity before
                        // discount and tax, not GrandTotal. All amounts use the environment's
                        // AMOUNT_FORMAT string.
                        fieldLookVal = Convert.ToDecimal(dtTrx.Rows[0]["TaxableValue"]).ToString(Utilities.FennetixEnv.AMOUNT_FORMAT);
                        if (!string.IsNullOrWhiteSpace(strKey)) GSTComputeQRCode.Add(strKey, fieldLookVal);

                        strKey = "Discount:";
                        // The discount shown is the tax-exclusive RevisedDiscAmount rather than
                        // the raw DiscountValue, so it matches the taxable value on the next
                        // entry.
                        fieldLookVal = Convert.ToDecimal(dtTrx.Rows[0]["RevisedDiscAmount"]).ToString(Utilities.FennetixEnv.AMOUNT_FORMAT);
                        GSTComputeQRCode.Add(strKey, fieldLookVal);

                        strKey = "Taxable Value:";
                        // This is the outer select's TaxableValue minus RevisedDiscAmount; with
                        // lines totalling 200 and a revised discount of 100 it shows 100.
                        fieldLookVal = Convert.ToDecimal(dtTrx.Rows[0]["PostDiscountTaxableValue"]).ToString(Utilities.FennetixEnv.AMOUNT_FORMAT);
                        if (!string.IsNullOrWhiteSpace(strKey)) GSTComputeQRCode.Add(strKey, fieldLookVal);

                        strKey = "CGST:";
                        // CGST and SGST both read TaxValue, which the query has already halved, so
                        // the two entries are always equal and together make up the discounted
                        // tax.
                        fieldLookVal = Convert.ToDecimal(dtTrx.Rows[0]["TaxValue"]).ToString(Utilities.FennetixEnv.AMOUNT_FORMAT);
                        if (!string.IsNullOrWhiteSpace(strKey)) GSTComputeQRCode.Add(strKey, fieldLookVal);

                        strKey = "SGST:";
                        fieldLookVal = Convert.ToDecimal(dtTrx.Rows[0]["TaxValue"]).ToString(Utilities.FennetixEnv.AMOUNT_FORMAT);
                        if (!string.IsNullOrWhiteSpace(strKey)) GSTComputeQRCode.Add(strKey, fieldLookVal);

                        strKey = "Grand Total:";
                        // Grand total includes tax at each line's summed rate and subtracts the
                        // raw, tax-inclusive discount amounts.
                        fieldLookVal = Convert.ToDecimal(dtTrx.Rows[0]["GrandTotal"]).ToString(Utilities.FennetixEnv.AMOUNT_FORMAT);
                        if (!string.IsNullOrWhiteSpace(strKey)) GSTComputeQRCode.Add(strKey, fieldLookVal);

                        strKey = "Payment Mode:";
                        // This is the payment mode name of the chosen credit-card payment, or
                        // "Cash" when the query found none.
                        fieldLookVal = dtTrx.Rows[0]["PaymentMode"].ToString();
                        if (!string.IsNullOrWhiteSpace(strKey)) GSTComputeQRCode.Add(strKey, fieldLookVal);
                    }
                }
            }
        }
    }
}
