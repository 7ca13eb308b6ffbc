/********************************************************************************************
 * Class Name - Transaction
 * Description - Bussiness logic of Transaction creation
 ********************************************************************************************/
using System;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Data.OleDb;

using System.Drawing.Printing;
using System.Collections.Generic;
using System.Data;
using Meldavel.Fennetix.Device.Printer;

using Meldavel.Fennetix.DBSynch;
using Meldavel.Fennetix.Product;
using Meldavel.Fennetix.Waivers;
using system = System;

using Meldavel.Core.Utilities;
using System.Linq;
using Meldavel.Fennetix.DeliveryIntegration;
using Newtonsoft.Json;
using Meldavel.Fennetix.Game;
using Meldavel.Fennetix.Site;
using Meldavel.Fennetix.Discounts;
using Meldavel.Fennetix.Customer;
using Meldavel.Fennetix.Languages;
using Meldavel.Fennetix.Promotions;
using Meldavel.Fennetix.Tags;
using Meldavel.Fennetix.Lockers;

namespace Meldavel.Fennetix.Transaction
{
    public partial class Transaction
    {
        public partial class clsTransactionInfo
        {
            /// <summary>
            /// Fills the TrxProductSummary field with one entry per grouped, uncancelled line of
            /// transaction trxId. The lines come from a SQL query over trx_lines, limited to the
            /// lines the in-memory transaction marks valid. splitId and the class fields splitCnt
            /// and splitLineId choose between the whole-transaction query and one limited to listed
            /// line ids. When splitCnt is not -1, amounts and quantities are divided evenly by it.
            /// showModifierLines changes the grouping so card numbers and parent lines keep rows
            /// apart. All figures turn negative when OriginalTrxInfo names an original transaction.
            /// </summary>
            public void PopulateProductSummary(int trxId, int splitId, bool showModifierLines)
            {
                // Records the three inputs on entry.
                log.LogMethodEntry(trxId, splitId, showModifierLines);
                // Cleared first so a repeated call replaces the summary instead of appending to
                // the previous result.
                TrxProductSummary.Clear();
                // Holds the SQL text. It stays empty when splitId is set, splitCnt is -1 and
                // splitLineId is "-1", because neither branch below assigns it.
                string lineQty = string.Empty;
                // The full query runs when no split is chosen, or when a split is chosen with
                // splitCnt set. An even split shares every line and divides the figures after
                // reading them. A split without splitCnt uses the line-id list in splitLineId
                // instead.
                if ((splitId == -1)
                    ||
                    (splitId != -1 && splitCnt != -1))
                {
                    // @bookingTrx is 1 when any bookings row has this trxid, otherwise null. CTE n
                    // walks parent-child links from root lines (Level 1) downward, each child one
                    // level deeper, only over ids in @LineIdList. productgroup lists products
                    // whose uncancelled child lines sit under more than one distinct parent. Rows
                    // are grouped by product, price, amount, description, tax, remarks, locker,
                    // attraction details and td.discountCount, the sum of discount ids on the
                    // line. With showModifierLines, the card number and, for productgroup
                    // products, the parent line id are added as keys. LOYALTY, SERVICECHARGE and
                    // GRATUITY products and lines with CancelledBy set are excluded.
                    lineQty = @"declare @bookingTrx bit = (select top 1 1 from bookings where trxid = @TrxId);
                                   with n(lineId, ParentLIneId, Level) as
                                    (select lineId, ParentLIneId, 1 as Level
                                      from trx_lines, @LineIdList List
                                     where ParentlineId is null
                                       and trxid = @TrxId
                                       and trx_lines.LineId = List.Id
                                     union all
                                     select l.lineId, l.ParentLIneId, n.Level + 1
                                      from trx_lines l, n, @LineIdList List
                                     where l.ParentLIneId = n.Lineid
                                       and l.trxid = @TrxId
                                       and l.LineId = List.Id),
                                  productgroup( productId, cnt) as
                                (select  product_id, count(distinct parentlineId)
                                 from trx_lines, @LineIdList List
                                 where trxid= @TrxId
                                 and parentlineId is not null
                                 and cancelledTime is null
                                 and trx_lines.LineId = List.Id
                                 group by product_id
                                 having count(distinct parentlineId) > 1)
                                    SELECT l.trxid, 
                                        l.PRODUCT_ID, 
                                        ISNULL(STUFF(( SELECT ' ' + (SELECT TOP 1 code FROM (SELECT discount_id, (case rownumber % 5 
                                           when 0 then '$ '
                                           when 1 then '* '
                                           when 2 then '^ '
                                           when 3 then '# '
                                           when 4 then '@ '
                                           else ''
                                           end) code
                                           FROM(
                                          SELECT  discount_id, ROW_NUMBER() over (order by discount_id asc) rownumber
                                          FROM TrxDiscounts, discounts
                                          WHERE TrxDiscounts.DiscountId = discounts.discount_id AND TrxDiscounts.TrxId = l.TrxId
                                          GROUP BY discount_id)A)B
                                          WHERE discount_id = TrxDiscounts.DiscountId )
                                          FROM TrxDiscounts
                                          WHERE TrxDiscounts.LineId = min(l.LineId) AND TrxDiscounts.TrxId = min(l.TrxId)
                                          FOR XML PATH('') 
                                          ), 1, 1, ''), '')  + 
                                        case when min(l.parentlineid) is not null
                                         and pt.product_type != 'CHECK-IN'
                                         and pt.product_type != 'CHECK-OUT' 
                                            then ISNULL((select top 1 replicate(' ', (Level-1)*3 + 1) 
                                                from n where ParentLineId = min(l.ParentLineId)) + N'└ ', '')
                                            else '' end  
                                                + case when l.ProductDescription is not null
                                                        then l.ProductDescription
                                                        else p.product_name
                                                    end
                                                + min(case when pt.product_type = 'LOCKER' and la.lockername is not null
                                                        then '-Locker:' + lockername
                                                        when pt.product_type = 'LOCKER' and la.lockername is null
                                                        then '-Locker:Free Mode'
                                                        else ''
                                                    end)
                                                + min(case when pt.product_type = 'ATTRACTION' and ATB.productDetails is not null
                                                        then atb.productDetails
                                                        else ''
                                                    end) product_name, 
                                        l.price, 
                                        ISNULL(t.tax_percentage, 0) tax_percentage, 
                                        l.price * sum(quantity) PreTaxAmount, 
                                        l.price * isnull(min(l.tax_percentage),0)/100 * sum(quantity) Tax,
                                        sum(l.price * (1 + isnull(case when l.tax_percentage = 0 and l.TrxProfileId is not null
                                                                        then (ISNULL(linetax.tax_percentage,0))
                                                                        else l.tax_percentage
                                                                        end
                                                                        ,0)/100))/sum(quantity) AmountInclTax,
                                        sum(l.amount) amount,
                                        sum(l.amount + case when l.tax_percentage = 0 and l.trxProfileId is not null
                                                            then l.price * (isnull(linetax.tax_percentage,0)/100) * l.quantity
                                                            else 0
                                                            end) TotalAmountInclTax,
                                        t.tax_name,
                                        ISNULL(p.HsnSacCode, '') HSNCode, 
                                        SUM(QUANTITY) Quantity, 
                                        min(case when @bookingTrx = 1
                                                 then ''
                                                 else " + (showModifierLines ? " CARD_NUMBER end) " : " '' end) ") + @" card_number, 
                                        min(case when pt.CardSale = 'Y' then 'Card' else 'Manual' end) ProductType,
                                        min(ISNULL(l.ParentLineId, -1)) ParentLineId,
                                        ISNULL(remarks, '') remarks,
                                        min(l.lineid) DBLineId,
                                        min(case when @bookingTrx = 1
                                                 then l.lineId
                                                 else case when l.parentLineId IS NULL then l.lineId
                                                           when l.parentlineId = -1 then l.lineId
                                                           else cast(l.parentlineId as numeric(10,4)) + (l.parentlineId/cast(l.lineId * 100 as numeric(10,4))) 
                                                      end
                                              end) sortableLineId,
                                        sum(l.Price * (1 - isnull(tdamount.discountPercentage, 0))) discountedAmount
                                    from trx_lines l 
                                             outer apply (select sum(td.discountId) discountCount
                                             from TrxDiscounts td
                                             where td.lineId = l.lineId and td.trxId = l.trxId
                                             group by td.lineId)td
                                             left outer join (select cnt, productid from productgroup) productgroup on productid = l.product_id
                                               inner join @LineIdList List On l.LineId = List.Id                                               
                                               left outer join (select sum(discountPercentage)/100.0 discountPercentage, 
                                                                      sum(discountAmount) discAmt, trxid, lineId 
                                                                  from TrxDiscounts
                                                                 where trxid = @TrxId 
                                                                group by trxid, lineid) tdamount on l.trxid = tdamount.TrxId and l.LineId = tdamount.LineId
                                               left outer join tax linetax on l.tax_id = linetax.tax_id
                                                    left outer join (SELECT lockername, la.trxid, la.trxLineId
                                                                        from LockerAllocation la, lockers l
                                                                        WHERE la.trxid = @TrxId 
                                                                        AND l.lockerId = la.lockerId) la
                                                                    on la.trxId = l.trxId
                                                                and la.trxLineId = l.LineId
                                                    LEFT OUTER JOIN (SELECT atb.trxid, atb.lineid, ap.PlayName + 
                                                                            ':' + replace(Convert(varchar(11), da.ScheduleDateTime, 106), ' ', '-') + ' ' + LTRIM(RIGHT(CONVERT(VARCHAR(20), (SELECT dbo.FromTimeZoneOffset(da.ScheduleDateTime, isnull(da.site_id,-1)) as ScheduleDate), 100), 7)) +
                                                                            ':' + ISNULL(ats.SeatName, '') productDetails, atb.ExpiryDate
                                                                    FROM AttractionBookings atb
                                                                    left outer join (SELECT atb.BookingId, stuff((select ', '+ cast(SeatName as nvarchar(250))
                                                                                    FROM FacilitySeats fs, AttractionBookingSeats atbs
                                                                                    WHERE fs.seatId = atbs.SeatId 
                                                                                    and atbs.BookingId = atb.BookingId
                                                                                    GROUP BY SeatName
                                                                                    FOR XML PATH('')
                                                                                    )
                                                                                    , 1, 1, '') SeatName 
                                                                                    from AttractionBookings atb
                                                                                    WHERE ATB.TRXID = @TrxId
                                                                                    ) ats on atb.BookingId = ats.BookingId,
                                                                    AttractionPlays ap,
                                                                    DayAttractionSchedule da 
                                                                    WHERE atb.DayAttractionScheduleId = da.DayAttractionScheduleId and da.AttractionPlayId = ap.AttractionPlayId) atb on atb.trxid = l.trxid and atb.LineId = l.LineId and (atb.ExpiryDate is null or atb.ExpiryDate > getdate())
                                                    , 
                                        product_type pt, products p left outer join tax t on p.tax_id = t.tax_id
                                    where l.trxid = @TrxId 
                                    and l.product_id = p.product_id
                                    and l.CancelledBy is null
                                    and pt.product_type NOT IN ( 'LOYALTY','SERVICECHARGE','GRATUITY')
                                    and pt.product_type_id = p.product_type_id
                                group by l.trxid, l.PRODUCT_ID, l.productDescription, pt.product_type, p.product_name, 
                                            l.price, t.tax_percentage, l.amount, t.tax_name, 
                                            p.HsnSacCode, 
                                            " + (showModifierLines ? @" case when @bookingTrx = 1
                                             then '1'
                                             else CARD_NUMBER end, " : " ") + (showModifierLines ? @" case when @bookingTrx = 1
                                             then 1
                                             else (case when ISNULL(productgroup.cnt, 1) > 1
                                                  then l.ParentLineId
                                                  else 1 end)
                                             end, " : " ") + @"  remarks, lockername, atb.productdetails, td.discountCount
                                order by sortableLineId -- min(l.LineId)
                              ";
                }
                else
                {
                    // Reached only when a split id is given and splitCnt is -1. The split then
                    // covers an explicit comma-separated list of line ids in splitLineId, and "-1"
                    // there means no list, which leaves lineQty empty.
                    if (splitId != -1 && splitLineId != "-1")
                    {
                        // The id list is pasted into the SQL text, so each token is trimmed and
                        // kept only if int.TryParse accepts it; for example "12, 15,x" becomes
                        // "12,15". A null splitLineId is read as empty. A list with no numeric
                        // token yields an empty string, which leaves "in ()" in the query.
                        string safeSplitLineIds = string.Join(",", (splitLineId ?? string.Empty).Split(',')
                                                                   .Select(x => x.Trim())
                                                                   .Where(x => { int id; return int.TryParse(x, out id); }));
                        // Same columns, grouping and order as the full query, with two extra
                        // limits: trx_lines must have lineId in the split list, and the seat-name
                        // lookup reads only bookings on those lines. Lines must still be in
                        // @LineIdList because of the inner join on it. The attraction suffix in
                        // both queries is the play name, ':', the schedule date in style 106 with
                        // spaces turned to dashes, the time of day from dbo.FromTimeZoneOffset
                        // such as 2:30PM, ':' and comma-joined seat names. Bookings with an
                        // ExpiryDate already passed add nothing.
                        lineQty = @"declare @bookingTrx bit = (select top 1 1 from bookings where trxid = @TrxId);
                                    with n(lineId, ParentLIneId, Level) as
                                    (select lineId, ParentLIneId, 1 as Level
                                      from trx_lines, @LineIdList List
                                     where ParentlineId is null
                                       and trxid = @TrxId
                                       and trx_lines.LineId = List.Id
                                     union all
                                     select l.lineId, l.ParentLIneId, n.Level + 1
                                      from trx_lines l, n, @LineIdList List
                                     where l.ParentLIneId = n.Lineid
                                       and l.trxid = @TrxId
                                       and l.LineId = List.Id),
                                      productgroup( productId, cnt) as
                                    (select  product_id, count(distinct parentlineId)
                                     from trx_lines, @LineIdList List
                                     where trxid= @TrxId
                                        and trx_lines.LineId = List.Id
                                        and parentlineId is not null
                                        and cancelledTime is null
                                    group by product_id
                                    having count(distinct parentlineId) > 1)
                                    SELECT l.trxid, 
                                            l.PRODUCT_ID, 
                                            ISNULL(STUFF(( SELECT ' ' + (SELECT TOP 1 code FROM (SELECT discount_id, (case rownumber % 5 
                                                                   when 0 then '$ '
                                                                   when 1 then '* '
                                                                   when 2 then '^ '
                                                                   when 3 then '# '
                                                                   when 4 then '@ '
                                                                   else ''
                                                                   end) code
                                                                   FROM(
                                      SELECT  discount_id, ROW_NUMBER() over (order by discount_id asc) rownumber
                                      FROM TrxDiscounts, discounts
                                      WHERE TrxDiscounts.DiscountId = discounts.discount_id AND TrxDiscounts.TrxId = l.TrxId
                                      GROUP BY discount_id)A)B
                                      WHERE discount_id = TrxDiscounts.DiscountId )
                                      FROM TrxDiscounts
                                      WHERE TrxDiscounts.LineId = min(l.LineId) AND TrxDiscounts.TrxId = min(l.TrxId)
                                      FOR XML PATH('') 
                                      ), 1, 1, ''), '')  + 
                                            case when min(l.parentlineid) is not null
                                                  and pt.product_type != 'CHECK-IN'
                                                  and pt.product_type != 'CHECK-OUT' 
                                                 then ISNULL((select top 1 replicate(' ', (Level-1)*3 + 1) 
                                                         from n where ParentLineId = min(l.ParentLineId)) + N'└ ', '') 
                                                 else '' end  
                                                    + case when l.ProductDescription is not null
                                                            then l.ProductDescription
                                                            else p.product_name
                                                        end
                                                    + min(case when pt.product_type = 'LOCKER' and la.lockername is not null
                                                            then '-Locker:' + lockername
                                                            when pt.product_type = 'LOCKER' and la.lockername is null
                                                            then '-Locker:Free Mode'
                                                            else ''
                                                        end)
                                                    + min(case when pt.product_type = 'ATTRACTION' and ATB.productDetails is not null
                                                            then atb.productDetails
                                                            else ''
                                                        end) product_name, 
                                            l.price, 
                                            ISNULL(t.tax_percentage, 0) tax_percentage, 
                                            l.price * sum(quantity) PreTaxAmount, 
                                            l.price * isnull(min(l.tax_percentage),0)/100 * sum(quantity) Tax,
                                            sum(l.price * (1 + isnull(case when l.tax_percentage = 0 and l.TrxProfileId is not null
                                                                            then (ISNULL(linetax.tax_percentage,0))
                                                                            else l.tax_percentage
                                                                            end
                                                                            ,0)/100))/sum(quantity) AmountInclTax,
                                            sum(l.amount) amount,
                                            sum(l.amount + case when l.tax_percentage = 0 and l.trxProfileId is not null
                                                                then l.price * (isnull(linetax.tax_percentage,0)/100) * l.quantity
                                                                else 0
                                                                end) TotalAmountInclTax,
                                            t.tax_name,
                                            ISNULL(p.HsnSacCode, '') HSNCode, 
                                            SUM(QUANTITY) Quantity, 
                                            min(case when @bookingTrx = 1
                                                     then ''
                                                     else " + (showModifierLines ? " CARD_NUMBER end) " : " '' end) ") + @" card_number, --isnull(CARD_NUMBER, '')
                                            min(case when pt.CardSale = 'Y' then 'Card' else 'Manual' end) ProductType,
                                            min(ISNULL(l.ParentLineId, -1)) ParentLineId,
                                            ISNULL(remarks, '') remarks,
                                            min(l.lineid) DBLineId,
                                            min(case when @bookingTrx = 1
                                                     then l.lineId
                                                     else case when l.parentLineId IS NULL then l.lineId
                                                               when l.parentlineId = -1 then l.lineId
                                                               else cast(l.parentlineId as numeric(10,4)) + (l.parentlineId/cast(l.lineId * 100 as numeric(10,4))) 
                                                          end
                                                  end) sortableLineId,
                                            sum(l.Price * (1 - isnull(tdamount.discountPercentage, 0))) discountedAmount
                                        from trx_lines l  
                                              outer apply (select sum(td.discountId) discountCount
                                             from TrxDiscounts td
                                             where td.lineId = l.lineId and td.trxId = l.trxId
                                             group by td.lineId)td
                                             left outer join (select cnt, productid from productgroup) productgroup on productid = l.product_id
                                               inner join @LineIdList List On l.LineId = List.Id                                               
                                               left outer join (select sum(discountPercentage)/100.0 discountPercentage, 
                                                                      sum(discountAmount) discAmt, trxid, lineId 
                                                                  from TrxDiscounts
                                                                 where trxid = @TrxId 
                                                                group by trxid, lineid) tdamount on l.trxid = tdamount.TrxId and l.LineId = tdamount.LineId
                                               left outer join tax linetax on l.tax_id = linetax.tax_id
                                                        left outer join (SELECT lockername, la.trxid, la.trxLineId
                                                                            from LockerAllocation la, lockers l
                                                                            WHERE la.trxid = @TrxId 
                                                                            AND l.lockerId = la.lockerId) la
                                                                        on la.trxId = l.trxId
                                                                    and la.trxLineId = l.LineId
                                                        LEFT OUTER JOIN (SELECT atb.trxid, atb.lineid, ap.PlayName + 
                                                                                ':' + replace(Convert(varchar(11), da.ScheduleDateTime, 106), ' ', '-') + ' ' + LTRIM(RIGHT(CONVERT(VARCHAR(20), (SELECT dbo.FromTimeZoneOffset(da.ScheduleDateTime, isnull(da.site_id,-1)) as ScheduleDate), 100), 7)) +
                                                                                ':' + ISNULL(ats.SeatName, '') productDetails, atb.ExpiryDate
                                                                        FROM AttractionBookings atb
                                                                        left outer join (SELECT atb.BookingId, stuff((select ', '+ cast(SeatName as nvarchar(250))
                                                                                        FROM FacilitySeats fs, AttractionBookingSeats atbs
                                                                                        WHERE fs.seatId = atbs.SeatId 
                                                                                        and atbs.BookingId = atb.BookingId
                                                                                        GROUP BY SeatName
                                                                                        FOR XML PATH('')
                                                                                        )
                                                                                        , 1, 1, '') SeatName 
                                                                                        from AttractionBookings atb
                                                                                        WHERE ATB.TRXID = @TrxId
                                                                                           and ATB.lineId in (" + safeSplitLineIds + @")
                                                                                        ) ats on atb.BookingId = ats.BookingId,
                                                                        AttractionPlays ap,
                                                                        DayAttractionSchedule da 
                                                                        WHERE atb.DayAttractionScheduleId = da.DayAttractionScheduleId and da.AttractionPlayId = ap.AttractionPlayId) atb on atb.trxid = l.trxid and atb.LineId = l.LineId and (atb.ExpiryDate is null or atb.ExpiryDate > getdate())
                                                        , 
                                            product_type pt, products p left outer join tax t on p.tax_id = t.tax_id
                                        where l.trxid = @TrxId 
                                        and l.lineId in (" + safeSplitLineIds + @")
                                        and l.product_id = p.product_id
                                        and l.CancelledBy is null
                                        and pt.product_type NOT IN ( 'LOYALTY','SERVICECHARGE','GRATUITY')
                                        and pt.product_type_id = p.product_type_id
                                    group by l.trxid, l.PRODUCT_ID, l.productDescription, pt.product_type, p.product_name, 
                                                l.price, t.tax_percentage, l.amount, t.tax_name, 
                                                p.HsnSacCode, 
                                           " + (showModifierLines ? @" case when @bookingTrx = 1
                                             then '1'
                                             else CARD_NUMBER end, " : " ") + (showModifierLines ? @" case when @bookingTrx = 1
                                             then 1
                                             else (case when ISNULL(productgroup.cnt, 1) > 1
                                                  then l.ParentLineId
                                                  else 1 end)
                                             end, " : " ") + @" remarks, lockername, atb.productdetails, td.discountCount
                                    order by sortableLineId --min(l.LineId)
                                   ";
                    }
                }
                // Only lines the in-memory transaction flags LineValid are sent, by their
                // DBLineId. The query joins on this list, so any line missing from it is left out
                // of the summary even if it exists in trx_lines for the transaction.
                List<int> validLineIds = trx.TrxLines.Where(x => x.LineValid).Select(x => x.DBLineId).ToList();
                // The parameter built here is the one the query reads as @LineIdList, the table
                // its CTEs and main select join on by Id.
                SqlParameter validLineListSqlParameter = GetValidLineListSQLParameter(validLineIds);
                // @TrxId limits every part of the query, including the discount, locker, booking
                // and attraction lookups.
                DataTable dt = Utilities.executeDataTable(lineQty
                   , new System.Data.SqlClient.SqlParameter("@TrxId", trxId),
                   validLineListSqlParameter);

                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    // One ProductInfo per grouped row. When several trx_lines collapse into one
                    // row, it carries the smallest line id and the summed quantity and amounts.
                    ProductInfo tempPI = new ProductInfo();
                    // DBLineId is min(l.lineid) of the group, so it names the first of the merged
                    // lines, not all of them.
                    tempPI.DBLineId = Convert.ToInt32(dt.Rows[i]["DBLineId"]);
                    // product_id is a grouping key, so every merged line is for this product.
                    tempPI.productId = Convert.ToInt32(dt.Rows[i]["product_id"]);
                    // HsnSacCode is a grouping key and a missing code arrives as an empty string
                    // from ISNULL in SQL.
                    tempPI.hsnSacCode = dt.Rows[i]["HSNCode"].ToString();
                    // product_name is built in SQL. It starts with symbols for the discounts on
                    // the group's first line: each discount in the transaction is numbered by
                    // ascending id from 1, and number % 5 picks '* ', '^ ', '# ', '@ ', '$ ' in
                    // that order, repeating from the sixth. A child line that is not CHECK-IN or
                    // CHECK-OUT then gets (Level-1)*3+1 spaces and '└ ', with Level taken from a
                    // sibling in n, so a second-level line gets 4 spaces. ProductDescription or
                    // the product name follows, then '-Locker:' with the locker name or 'Free
                    // Mode', or attraction details.
                    tempPI.productName = dt.Rows[i]["product_name"].ToString();
                    // 'Card' when any merged line's product type has CardSale 'Y', because min
                    // over 'Card' and 'Manual' picks 'Card'. Otherwise 'Manual'.
                    tempPI.productType = dt.Rows[i]["ProductType"].ToString();
                    // Empty for booking transactions and always empty when showModifierLines is
                    // false. Otherwise it is the card number of the merged lines, a single value
                    // because the card number is then a grouping key.
                    tempPI.cardNumber = dt.Rows[i]["card_number"].ToString();
                    // remarks is a grouping key with nulls turned into empty strings in SQL, so
                    // lines with different remarks never merge.
                    tempPI.remarks = dt.Rows[i]["remarks"].ToString();
                    // tax_name and tax_percentage come from the product's own tax record, not the
                    // line's. A product with no tax record gives tax_percentage 0 through ISNULL
                    // and a DBNull name that ToString turns into an empty string.
                    tempPI.taxName = dt.Rows[i]["tax_name"].ToString();
                    // Neither tax percentage nor price is divided by splitCnt, because they are
                    // rates rather than totals.
                    tempPI.taxPercentage = Convert.ToDouble(dt.Rows[i]["tax_percentage"]);
                    // Tax is price * min(line tax %) / 100 * summed quantity, using the line's
                    // stored percentage. Price 50 at 8% with quantity 3 gives 12, and with
                    // splitCnt 3 each share gets 4.
                    tempPI.tax = splitCnt == -1 ? Convert.ToDouble(dt.Rows[i]["Tax"]) : Convert.ToDouble(dt.Rows[i]["Tax"]) / splitCnt;
                    // Amount is the summed trx_lines amount. A splitCnt of -1 means no even split;
                    // any other value divides the figure by the number of shares, so 90 with
                    // splitCnt 3 gives 30.
                    tempPI.amount = splitCnt == -1? Convert.ToDouble(dt.Rows[i]["Amount"]) : Convert.ToDouble(dt.Rows[i]["Amount"]) / splitCnt;
                    // TotalAmountInclTax adds tax to a line's amount only when the line's own tax
                    // % is 0 but it carries a TrxProfileId. The added tax is price * (rate of the
                    // tax linked by the line's tax_id)/100 * quantity. Price 20, quantity 2 and a
                    // linked rate of 5% add 2.
                    tempPI.TotalAmountInclTax = splitCnt == -1 ? Convert.ToDouble(dt.Rows[i]["TotalAmountInclTax"]) : Convert.ToDouble(dt.Rows[i]["TotalAmountInclTax"]) / splitCnt;
                    // amountInclTax sums price * (1 + rate/100) over the merged lines, with the
                    // same tax-profile fallback rate, then divides by the group's summed quantity.
                    // Any splitCnt division is applied on top of that.
                    tempPI.amountInclTax = splitCnt == -1 ? Convert.ToDouble(dt.Rows[i]["amountInclTax"]) : Convert.ToDouble(dt.Rows[i]["amountInclTax"]) / splitCnt;
                    // False for every entry because the query already drops lines with CancelledBy
                    // set.
                    tempPI.cancelledLine = false;
                    // Every entry read here is marked printable.
                    tempPI.printEligible = true;
                    // PreTaxAmount is price times the summed quantity, so discounts do not affect
                    // it.
                    tempPI.preTaxAmount = splitCnt == -1 ? Convert.ToDouble(dt.Rows[i]["PreTaxAmount"]) : Convert.ToDouble(dt.Rows[i]["PreTaxAmount"]) / splitCnt;
                    // price is a grouping key, so every merged line shares this unit price.
                    tempPI.price = Convert.ToDouble(dt.Rows[i]["price"]);
                    // Read as decimal so an even split can give fractional shares: quantity 1 with
                    // splitCnt 3 becomes about 0.3333.
                    tempPI.quantity = splitCnt == -1 ? Convert.ToDecimal(dt.Rows[i]["Quantity"]) : Convert.ToDecimal(dt.Rows[i]["Quantity"]) / splitCnt;
                    // Starts at 0 for every entry.
                    tempPI.kotQuantity = 0;
                    // The SQL turns a null parent into -1 with ISNULL, so -1 marks a top-level
                    // line ("P") and any other value marks a child ("C").
                    tempPI.lineType = Convert.ToInt32(dt.Rows[i]["ParentLineId"]) == -1 ? "P" : "C";
                    // This is the smallest parent id in the group, with -1 for top-level lines.
                    // Because -1 is below any positive id, a group mixing top-level and child
                    // lines reads as top-level.
                    tempPI.parentLineId = Convert.ToInt32(dt.Rows[i]["ParentLineId"]);
                    // discountedAmount sums price * (1 - the line's total discount percentage /
                    // 100). Price 20 with discounts of 10% and 5% gives 17.
                    tempPI.amountInclDiscount = splitCnt == -1 ? Convert.ToDecimal(dt.Rows[i]["discountedAmount"]) : Convert.ToDecimal(dt.Rows[i]["discountedAmount"]) / splitCnt;

                    // Entries are added in query order, so TrxProductSummary follows
                    // sortableLineId order.
                    TrxProductSummary.Add(tempPI);

                }
                 
                // A set OriginalTrxInfo with OriginalTrxId above -1 ties this transaction to an
                // earlier one, and the figures below are negated.
                if (OriginalTrxInfo != null && OriginalTrxInfo.OriginalTrxId > -1)
                {
                    // With no rows there is nothing to negate, so the passes are skipped.
                    if (TrxProductSummary != null && TrxProductSummary.Count > 0)
                    {

                        // Each pass rewrites one field on every entry and rebuilds the list, so
                        // amount 30 becomes -30. Price, tax percentage and amountInclDiscount keep
                        // their signs.
                        TrxProductSummary = TrxProductSummary.Select(x => { x.amount = (x.amount * (-1)); return x; }).ToList();
                        TrxProductSummary = TrxProductSummary.Select(x => { x.tax = (x.tax * (-1)); return x; }).ToList();
                        TrxProductSummary = TrxProductSummary.Select(x => { x.amountInclTax = (x.amountInclTax * (-1)); return x; }).ToList();
                        TrxProductSummary = TrxProductSummary.Select(x => { x.preTaxAmount = (x.preTaxAmount * (-1)); return x; }).ToList();
                        TrxProductSummary = TrxProductSummary.Select(x => { x.TotalAmountInclTax = (x.TotalAmountInclTax * (-1)); return x; }).ToList();
                        // Quantities turn negative along with the amounts, so a quantity of 2
                        // becomes -2.
                        TrxProductSummary = TrxProductSummary.Select(x => { x.quantity = (x.quantity * (-1)); return x; }).ToList();
                        // kotQuantity was set to 0 above, so negating it leaves 0.
                        TrxProductSummary = TrxProductSummary.Select(x => { x.kotQuantity = (x.kotQuantity * (-1)); return x; }).ToList();
                    }
                }

                // Records the finished summary on exit. The result is left in the
                // TrxProductSummary field rather than returned.
                log.LogMethodExit(TrxProductSummary);
            }

        }
    }
}
