/*
 * Builds the figures of a transaction that a printed receipt or invoice draws on, reading from the
 * database through Utilities and storing results in fields of this partial class: TrxCards,
 * CardCPConsumptionInfo, PrimaryCardCreditPlusConsumptionBalance, totalPrintCount and
 * IsVirtualQueueEnabled. Each public populate method resets its own field before filling it, so a
 * call replaces what an earlier call left there. GetValidLineListSQLParameter and
 * GetSqlDataRecords turn a list of line ids into a table-valued parameter that both
 * GetTrxCardsInfo and IsTransactionVirtualQueueEnabled join against.
 * ChangeTransactionInfoCreditInvoice works only in memory and negates amounts when the transaction
 * credits an earlier one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Meldavel.Fennetix.logging;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;
using System.Data;

namespace Meldavel.Fennetix.Transaction
{
    public partial class Transaction
    {
        public partial class clsTransactionInfo
        {
            /// <summary>
            /// Negates every header amount and every amount in the line, tax, charge and discount
            /// lists, so that a transaction refunding an earlier one prints as negative figures.
            /// For example, a TenderedAmount of 100 becomes -100 and a line quantity of 2 becomes
            /// -2. The method has no guard against a repeat call, so a second call brings the
            /// original signs back.
            /// </summary>
            void ChangeTransactionInfoCreditInvoice()
            {
                log.LogMethodEntry();
                // A transaction counts as a credit only when OriginalTrxInfo is set and points at
                // a real original, so both a null OriginalTrxInfo and an OriginalTrxId of -1 leave
                // all amounts unchanged.
                if (OriginalTrxInfo == null || (OriginalTrxInfo != null && OriginalTrxInfo.OriginalTrxId == -1))
                {
                    log.LogMethodExit("Transaction is not credit transaction. Returning.");
                    return;
                }
                AdvancePaidAmount *= -1;

                amountInOtherCurrency *= -1;
                ChangeAmount *= -1;
                DiscountedTaxAmount *= -1;

                NonTaxableAmount *= -1;
                PaymentCashAmount *= -1;
                PaymentCreditCardAmount *= -1;
                PaymentGameCardAmount *= -1;
                PaymentOtherModeAmount *= -1;
                PaymentRoundOffAmount *= -1;

                rentalAmount *= -1;
                rentalDepositAmount *= -1;
                TaxableAmount *= -1;
                TenderedAmount *= -1;

                TotalPaymentAmount *= -1;
                TotalTipAmount *= -1;

                if (TrxProduct != null && TrxProduct.Count > 0)
                {
                    // Select is lazy, so the ToList call is what actually runs each lambda and
                    // applies the negation. The list field is then reassigned to the items that
                    // the lambdas returned, which now hold the negated values.
                    TrxProduct = TrxProduct.Select(x => { x.amount = x.amount * -1; return x; }).ToList();
                    TrxProduct = TrxProduct.Select(x => { x.tax = x.tax * -1; return x; }).ToList();
                    TrxProduct = TrxProduct.Select(x => { x.amountInclTax = x.amountInclTax * -1; return x; }).ToList();
                    TrxProduct = TrxProduct.Select(x => { x.preTaxAmount = x.preTaxAmount * -1; return x; }).ToList();
                    TrxProduct = TrxProduct.Select(x => { x.TotalAmountInclTax = x.TotalAmountInclTax * -1; return x; }).ToList();
                    // Quantities are negated along with the money fields, so a returned item shows
                    // a negative count as well as a negative amount.
                    TrxProduct = TrxProduct.Select(x => { x.quantity = x.quantity * -1; return x; }).ToList();
                    TrxProduct = TrxProduct.Select(x => { x.kotQuantity = x.kotQuantity * -1; return x; }).ToList();
                }

                if (ProductTrxTax != null && ProductTrxTax.Count > 0)
                {
                    ProductTrxTax = ProductTrxTax.Select(x => { x.TaxAmount = x.TaxAmount * -1; return x; }).ToList();
                }

                if (TrxTax != null && TrxTax.Count > 0)
                {
                    TrxTax = TrxTax.Select(x => { x.TaxAmount = x.TaxAmount * -1; return x; }).ToList();
                    TrxTax = TrxTax.Select(x => { x.ProductSplitAmount = x.ProductSplitAmount * -1; return x; }).ToList();
                }

                if (TrxTaxableCharges != null && TrxTaxableCharges.Count > 0)
                {
                    TrxTaxableCharges = TrxTaxableCharges.Select(x => { x.ChargeAmount = x.ChargeAmount * -1; return x; }).ToList();
                }

                if (TrxNonTaxableCharges != null && TrxNonTaxableCharges.Count > 0)
                {
                    TrxNonTaxableCharges = TrxNonTaxableCharges.Select(x => { x.ChargeAmount = x.ChargeAmount * -1; return x; }).ToList();
                }

                if (TrxDiscountInfo != null && TrxDiscountInfo.Count > 0)
                {
                    TrxDiscountInfo = TrxDiscountInfo.Select(x => { x.DiscAmount = x.DiscAmount * -1; return x; }).ToList();
                    TrxDiscountInfo = TrxDiscountInfo.Select(x => { x.DiscAmountWithTax = x.DiscAmountWithTax * -1; return x; }).ToList();
                }

                if (TrxDiscountSummaryInfo != null && TrxDiscountSummaryInfo.Count > 0)
                {
                    TrxDiscountSummaryInfo = TrxDiscountSummaryInfo.Select(x => { x.Amount = x.Amount * -1; return x; }).ToList();
                }
            }

            SqlParameter GetValidLineListSQLParameter(List<int> validTransactionLineIdList)
            {
                SqlParameter parameter = new SqlParameter("@LineIdList", SqlDbType.Structured);
                parameter.TypeName = "IntegerType";
                if (validTransactionLineIdList != null && validTransactionLineIdList.Any())
                {
                    parameter.Value = GetSqlDataRecords(validTransactionLineIdList);
                }
                else
                {
                    parameter.Value = GetSqlDataRecords(new List<int> { -1 });
                }
                return parameter;
            }

            /// <summary>
            /// Yields one single-column SqlDataRecord per integer, in list order. The iterator is
            /// deferred, so records are built only when ADO.NET reads the parameter during command
            /// execution, not when this method is called.
            /// </summary>
            IEnumerable<SqlDataRecord> GetSqlDataRecords(List<int> integerList)
            {
                SqlMetaData[] columnStructures = new SqlMetaData[1];
                columnStructures[0] = new SqlMetaData("Id", SqlDbType.Int);
                for (int i = 0; i < integerList.Count; i++)
                {
                    SqlDataRecord dataRecord = new SqlDataRecord(columnStructures);
                    dataRecord.SetValue(0, Convert.ToInt32(integerList[i]));
                    yield return dataRecord;
                }
            }

            /// <summary>
            /// Counts the earlier transactions on the current POS machine that have at least one
            /// line with a printed receipt. Only transactions with a lower TrxId count. Example: if
            /// transactions 10 and 12 printed receipts and 14 did not, then inTrxId 15 gives 2.
            /// </summary>
            public int getPrintCount(int inTrxId)
            {
                // The field is reset before the query, so a null or DBNull result leaves it and
                // the return value at 0 and not at a count from a previous call.
                totalPrintCount = 0;
                object retTrxCount = Utilities.executeScalar(@"SELECT SUM(CNT)
                                                                    FROM (
                                                                       SELECT COUNT(1) CNT
                                                                         FROM TRX_HEADER H
                                                                        WHERE POSMachineId = @POSMachineId
                                                                          AND TRXID < @TrxId
                                                                          AND EXISTS (SELECT 'X' 
                                                                                        FROM TRX_LINES L 
                                                                                       WHERE H.TRXID = L.TRXID 
                                                                                         AND L.ReceiptPrinted = 1)
                                                                    --UNION ALL
                                                                    --SELECT SUM(ReprintCount) 
                                                                    --    FROM TRX_HEADER H
                                                                    --    WHERE POSMachineId = @POSMachineId
                                                                          ) A", new SqlParameter("@POSMachineId", Utilities.FennetixEnv.POSMachineId)
                                                                             , new SqlParameter("@TrxId", inTrxId));
                log.LogVariableState("@POSMachineId",Utilities.FennetixEnv.POSMachineId);
                if (retTrxCount != null && retTrxCount != DBNull.Value)
                    totalPrintCount = Convert.ToInt32(retTrxCount);
                return totalPrintCount;
            }

            /// <summary>
            /// Returns the state description for a state id, or an empty string when the id is -1
            /// or when StateBL finds no StateDTO for the id.
            /// </summary>
            private string GetStateName(int stateId)
            {
                log.LogMethodEntry(stateId);
                string name = "";
                if(stateId != -1)
                {
                    Meldavel.Core.GenericUtilities.StateBL state = new Core.GenericUtilities.StateBL(stateId);
                    if (state.GetStateDTO != null)
                    {
                        name = state.GetStateDTO.Description;
                    }                
                }
                log.LogMethodExit(name);
                return name;
            }

            /// <summary>
            /// Rebuilds TrxCards with one CardInfo per card number and customer first name,
            /// covering only lines that are valid in memory and have a card. The method returns the
            /// TrxCards field itself, so later calls clear and refill the same list a caller may
            /// still hold.
            /// </summary>
            public List<CardInfo> GetTrxCardsInfo(int trxId, string passPhrase)
            {
                log.LogMethodEntry(trxId);
                TrxCards.Clear();
                // Redeemable value adds line credits to credit plus of types A, G and P, bonus
                // adds bonus and courtesy to type B, and time adds line time to type M. Amount is
                // price × quantity × (1 − discount) × (1 + tax% / 100), and the discount is the
                // summed DiscountPercentage divided by 100. Example: price 10, quantity 2, a 10%
                // discount and 5% tax give Amount 20 × 0.9 × 1.05 = 18.9 and TaxAmount 20 × 0.05 ×
                // 0.9 = 0.9. The inner query also groups by discount percentage, so the outer
                // query adds those groups back together per card and name.
                string cmdText = @"select card_number, customerName, sum(RedeemableValue) RedeemableValue, sum(BonusValue) BonusValue,
                                               sum(TimeValue) TimeValue, sum(Amount) Amount, sum(TaxAmount) TaxAmount, sum(FaceValue) FaceValue
                                        from (select p.card_number, prof.FirstName customerName, 
                                                isnull(sum(isnull(p.credits, 0) + isnull(cp.creditPlus, 0)), 0) RedeemableValue, 
                                                isnull(sum(isnull(p.bonus, 0) + isnull(p.courtesy, 0) + isnull(cpBonus.creditPlusBonus, 0)), 0) BonusValue, 
                                                isnull(sum(p.time + isnull(cpTime.creditPlusTime, 0)), 0) TimeValue, 
                                                sum(p.price * p.quantity * (1.0 - isnull(d.discountPercentage, 0)) * (1.0 + (isnull(p.tax_percentage, 0))/100.0)) Amount, 
                                                sum(p.price * p.quantity * isnull(p.tax_percentage, 0)/100.0) * (1.0 - isnull(d.discountPercentage, 0)) TaxAmount, 
                                                isnull(sum(prod.face_value), 0) FaceValue 
                                                from trx_lines p 
                                                inner join @LineIdList List On p.LineId = List.Id
                                                left outer join 
                                                    (select LineId, isnull(sum(CreditPlus), 0) creditPlus 
                                                        from CardCreditPlus 
                                                        where trxId = @TrxId 
                                                        and CreditPlusType in ('A', 'G', 'P') 
                                                        group by lineId) cp 
                                                    on cp.lineId = p.lineId 
                                                left outer join 
                                                    (select LineId, isnull(sum(CreditPlus), 0) creditPlusBonus 
                                                        from CardCreditPlus 
                                                        where trxId = @TrxId 
                                                        and CreditPlusType in ('B') 
                                                        group by lineId) cpBonus 
                                                    on cpBonus.lineId = p.lineId 
                                                left outer join 
                                                    (select LineId, isnull(sum(CreditPlus), 0) creditPlusTime 
                                                        from CardCreditPlus 
                                                        where trxId = @TrxId 
                                                        and CreditPlusType in ('M') 
                                                        group by lineId) cpTime 
                                                    on cpTime.lineId = p.lineId 
                                                left outer join cards ca 
                                                    on p.card_id = ca.card_id 
                                                left outer join customers cu on cu.customer_id = ca.customer_id 
                                                left outer join profile prof on cu.profileId = prof.id
                                                left outer join (select LineId, sum(DiscountPercentage)/100.0 discountPercentage
                                                                  from trxDiscounts
                                                                  where trxId = @TrxId group by LineId) d on d.LineId = p.LineId, 
                                                products prod 
                                                where p.trxId = @TrxId 
                                                and p.card_id is not null 
                                                and prod.product_id = p.product_id 
                                                group by p.card_number, prof.FirstName, d.discountPercentage) inview
                                          group by card_number, customerName";

                // The list is built from the in-memory TrxLines and not from the database, so a
                // line marked invalid here is left out of the totals even if its row still exists
                // in trx_lines.
                List<int> validTransactionLineIdList = trx.TrxLines.Where(x => x.LineValid).Select(x => x.DBLineId).ToList();

                SqlParameter paramterLineIdList = GetValidLineListSQLParameter(validTransactionLineIdList);
               
                DataTable dt = Utilities.executeDataTable(cmdText, 
                                                                  new SqlParameter("@TrxId", trxId),
                                                                  new SqlParameter("@passPhrase", passPhrase),
                                                                  paramterLineIdList);
                // Each column goes through Convert.ToDecimal, so a row whose aggregate came back
                // NULL raises an exception here and does not yield zero.
                for(int i = 0; i < dt.Rows.Count; i++)
                {
                    CardInfo c = new CardInfo();
                    c.CardNumber = dt.Rows[i]["Card_Number"].ToString();
                    c.CustomerName = dt.Rows[i]["CustomerName"].ToString();
                    c.FaceValue = Convert.ToDecimal(dt.Rows[i]["FaceValue"]);
                    c.RedeemableValue = Convert.ToDecimal(dt.Rows[i]["RedeemableValue"]);
                    c.BonusValue = Convert.ToDecimal(dt.Rows[i]["BonusValue"]);
                    c.TimeValue = Convert.ToDecimal(dt.Rows[i]["TimeValue"]);
                    c.TaxAmount = Convert.ToDecimal(dt.Rows[i]["TaxAmount"]);
                    c.Amount = Convert.ToDecimal(dt.Rows[i]["Amount"]);
                    TrxCards.Add(c);
                }
                log.LogMethodExit(TrxCards);
                return TrxCards;
            }

            /// <summary>
            /// Fills CardCPConsumptionInfo with one entry per credit plus remark and card used by
            /// payments of this transaction. When PrimaryCard is set, it also stores the total
            /// consumption balance of that card that was still valid at the transaction date.
            /// </summary>
            public void PopulateCreditPlusConsumptionInfo(int trxId)
            {
                log.LogMethodEntry();
                CardCPConsumptionInfo.Clear();
                PrimaryCardCreditPlusConsumptionBalance = 0;

                // A NULL PeriodTo is replaced by the payment date plus one day, which always
                // passes the greater-than test, so credit plus without an end date is treated as
                // unexpired. ConsumedCount counts distinct payments, so several consumption rows
                // under one payment count once.
                string cmdText = @"SELECT cp.remarks, cp.Card_id, ISNULL(sum(consumptionBalance), 0) ConsumptionBalance, 
                                              count(distinct tp.paymentid) ConsumedCount
                                          FROM CardCreditPlus cp,
	                                           TrxPayments tp,
	                                           CardCreditPlusConsumption ccpc
                                         WHERE tp.trxId = @TrxId
                                           AND cp.CardCreditPlusId = tp.CardCreditPlusId
                                           AND tp.cardCreditPlusId IS NOT NULL
                                           AND ccpc.CardCreditPlusId = cp.CardCreditPlusId
                                          AND ISNULL(cp.PERIODTO, tp.PaymentDate + 1) > tp.PaymentDate
                                           group by remarks, cp.card_Id";

                DataTable dt = Utilities.executeDataTable(cmdText,
                                                                  new SqlParameter("@TrxId", trxId));
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    CardCreditPlusConsumptionInfo c = new CardCreditPlusConsumptionInfo();
                    c.CardId = Convert.ToInt32(dt.Rows[i]["Card_id"]);
                    c.Remarks = dt.Rows[i]["Remarks"].ToString();
                    // Convert.ToInt32 rounds a fractional balance to the nearest integer, with
                    // halves going to the even number, so 2.5 is stored as 2 and 3.5 as 4.
                    c.CardCPConsumptionBalance = Convert.ToInt32(dt.Rows[i]["ConsumptionBalance"]);
                    c.CardCPConsumedQuantity = Convert.ToInt32(dt.Rows[i]["ConsumedCount"]);
                    CardCPConsumptionInfo.Add(c);
                }

                // Without a primary card the balance stays at the 0 set at the start of the
                // method.
                if (PrimaryCard != null)
                {
                    // @trxdate starts at the current time, and a SELECT that matches no header row
                    // leaves it unchanged. So an unknown transaction id measures validity against
                    // now, not against a NULL date.
                    cmdText = @"declare @trxdate datetime = getdate();
                                        SELECT @trxdate = trxdate from trx_header where trxid = @TrxId;
                                        SELECT sum(consumptionBalance) ConsumptionBalance
                                          FROM CardCreditPlus cp,
	                                           CardCreditPlusConsumption ccpc
                                          WHERE ccpc.CardCreditPlusId = cp.CardCreditPlusId
                                           AND cp.card_Id = @cardId
                                           AND ISNULL(cp.PERIODTO, @trxdate + 1) > @trxdate";
                    object returnValue = Utilities.executeScalar(cmdText,
                                                                  new SqlParameter("@cardId", PrimaryCard.card_id),
                                                                  new SqlParameter("@TrxId", trxId));
                    if (returnValue != null && returnValue != DBNull.Value)
                        PrimaryCardCreditPlusConsumptionBalance = Convert.ToInt32(returnValue);

                }
            }

            /// <summary>
            /// Sets IsVirtualQueueEnabled to true when at least one non-cancelled line, within the
            /// chosen scope, sells a product whose ExternalSystemReference is 'TET'. The flag is
            /// cleared first, so any path that runs no query, or whose query finds no row, leaves
            /// it false.
            /// </summary>
            public void IsTransactionVirtualQueueEnabled(int trxId, int splitId)
            {
                log.LogMethodEntry(trxId, splitId);
                IsVirtualQueueEnabled = false;
                string cmdText = string.Empty;
                List<SqlParameter> parameters = new List<SqlParameter>();
                parameters.Add(new SqlParameter("@TrxId", trxId));
                // This test reduces to splitId == -1 or splitCnt != -1, and in either case every
                // line of the transaction is checked. Only a split request with splitCnt equal to
                // -1 falls through to the per-line branch.
                if (splitId == -1 || (splitId != -1 && splitCnt != -1))
                {
                    cmdText = @"SELECT 1 
                                  FROM trx_lines l
                                 WHERE l.trxid = @trxid
                                   AND l.cancelledTime is null
                                   AND EXISTS (select 'x' from products p
                                                where l.product_id = p.product_id
					                                  and p.ExternalSystemReference = 'TET')";
                }
                else if (splitId != -1 && splitLineId != "-1")
                {
                    List<int> splitLineIdList = new List<int>();
                    if (!string.IsNullOrEmpty(splitLineId))
                    {
                        // Entries are trimmed and parsed one by one, and any entry that is not an
                        // integer is skipped without an error. For example, "12, 15,x" gives [12,
                        // 15]. If nothing parses, GetValidLineListSQLParameter substitutes its -1
                        // list.
                        foreach (string lineId in splitLineId.Split(','))
                        {
                            int id;
                            if (int.TryParse(lineId.Trim(), out id))
                                splitLineIdList.Add(id);
                        }
                    }
                    cmdText = @"SELECT 1 
                                  FROM trx_lines l
                                 WHERE l.trxid = @trxid
                                   AND l.cancelledTime is null
                                   AND l.lineId in (select Id from @LineIdList)
                                   AND EXISTS (select 'x' from products p
                                                where l.product_id = p.product_id
					                                  and p.ExternalSystemReference = 'TET')";
                    parameters.Add(GetValidLineListSQLParameter(splitLineIdList));
                }
                // An empty cmdText is short-circuited to null, so the database is contacted only
                // when one of the two branches chose a query.
                object returnValue = string.IsNullOrEmpty(cmdText) ? null : Utilities.executeScalar(cmdText, parameters.ToArray());
                if (returnValue != null && returnValue != DBNull.Value)
                    IsVirtualQueueEnabled = true;
                log.LogMethodExit();
            }
        }
    }
}
