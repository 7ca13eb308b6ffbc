/*
 * Loads a transaction's customer contact details and its signed-waiver lines from SQL Server into
 * members of clsTransactionInfo, and declares the plain data holders used alongside them.
 * PopulateCustomerInfo reads one customer row and sets the customer fields. PopulateTrxWaiverInfo
 * rebuilds TrxWaiverList with one TrxWaiverInfo per row of its waiver query. Both methods pass the
 * caller's passphrase to the query, where DECRYPTBYPASSPHRASE decrypts the encrypted profile
 * columns. SQL Server returns NULL for a wrong passphrase, and these columns then reach the fields
 * as empty strings. The nested classes below the methods are field-only records, except that
 * TrxPaymentInfo also has a constructor that fills every field.
 */
using System;
using System.Data;
using System.Data.SqlClient;

using Meldavel.Fennetix.CardType;
using Meldavel.Fennetix.Site;

using System.Linq;
using Meldavel.Fennetix.Device.Printer;
using Meldavel.Fennetix.Languages;
using Meldavel.Fennetix.User;
using Meldavel.Fennetix.Customer.Waiver;
using Meldavel.Fennetix.DiscountCoupons;
using Meldavel.Fennetix.logging;
using Meldavel.Core.Utilities;

namespace Meldavel.Fennetix.Transaction
{
    public partial class Transaction
    {
        public partial class clsTransactionInfo
        {
            /// <summary>
            /// Fills the customer fields of this object from the customer linked to transaction
            /// trxId. passPhrase is sent to the query as a parameter and is needed to read the
            /// encrypted address, phone, unique id and tax code columns. If no row matches, the
            /// method sets nothing and the fields keep their earlier values.
            /// </summary>
            public void PopulateCustomerInfo(int trxId, string passPhrase)
            {

                // The profile join takes the most recent active address per profile (ROW_NUMBER by
                // LastUpdateDate descending, rank 1). For phones, it ranks active PHONE contacts
                // by LastUpdateDate then Id, both descending. Rank 1 becomes contact_phone1 and
                // rank 2 becomes contact_phone2. The left outer join keeps the customer row even
                // with no profile, address or phone, and those columns then come back NULL. The
                // header must have a customerId that matches a customers row, or no row is
                // returned.
                DataTable dtCustomer = Utilities.executeDataTable(@"SELECT p.FirstName customer_name,
                                                                               p.LastName last_name,
							                                                   CONVERT(NVARCHAR(MAX),DECRYPTBYPASSPHRASE(@PassphraseEnteredByUser, p.Line1)) address1,
							                                                   CONVERT(NVARCHAR(MAX),DECRYPTBYPASSPHRASE(@PassphraseEnteredByUser, p.Line2)) address2,
							                                                   CONVERT(NVARCHAR(MAX),DECRYPTBYPASSPHRASE(@PassphraseEnteredByUser, p.Line3)) address3,
							                                                   p.city City,
							                                                   p.StateName  state,
							                                                   p.PostalCode pin,
							                                                   CONVERT(NVARCHAR(MAX),DECRYPTBYPASSPHRASE(@PassphraseEnteredByUser,p.contact_phone1)) contact_phone1 ,
							                                                   CONVERT(NVARCHAR(MAX),DECRYPTBYPASSPHRASE(@PassphraseEnteredByUser,p.contact_phone2)) contact_phone2,
							                                                   CONVERT(NVARCHAR(MAX),DECRYPTBYPASSPHRASE(@PassphraseEnteredByUser,p.UniqueId)) Unique_ID,
							                                                   p.PhotoURL PhotoFileName,
							                                                   CONVERT(NVARCHAR(MAX),DECRYPTBYPASSPHRASE(@PassphraseEnteredByUser,p.TaxCode)) TaxCode
                                                                        FROM Trx_Header h, customers c
                                                                        left outer join ((SELECT Profile.*, 
								                                                                Address.Line1, Address.Line2, Address.Line3,Address.City, Address.StateName, Address.CountryName, Address.PostalCode ,
								                                                                ContactPhone1.Attribute1 contact_phone1, 
								                                                                ContactPhone2.Attribute1 contact_phone2 
						                                                                   FROM Profile
								                                                                LEFT OUTER JOIN( SELECT Address.* , State.Description StateName, Country.CountryName, ROW_NUMBER() OVER(PARTITION BY Address.ProfileId ORDER BY Address.LastUpdateDate DESC) rnk
								                                                                                 FROM Address 
								                                                                                 LEFT OUTER JOIN State ON State.StateId = Address.StateId
								                                                                                 LEFT OUTER JOIN Country ON Country.CountryId = Address.CountryId
								                                                                                 WHERE Address.IsActive = 1) Address ON Address.ProfileId = Profile.Id AND Address.rnk = 1
								                                                                LEFT OUTER JOIN (SELECT Contact.* , DENSE_RANK() OVER(PARTITION BY Contact.ProfileId ORDER BY Contact.LastUpdateDate DESC, Contact.Id DESC) rnk
								                                                                                 FROM Contact
								                                                                                 INNER JOIN ContactType ON ContactType.Id = Contact.ContactTypeId
								                                                                                 WHERE Contact.IsActive = 1 AND ContactType.Name = 'PHONE') ContactPhone1 ON ContactPhone1.ProfileId = Profile.Id AND ContactPhone1.rnk = 1
								                                                                LEFT OUTER JOIN (SELECT Contact.* , DENSE_RANK() OVER(PARTITION BY Contact.ProfileId ORDER BY Contact.LastUpdateDate DESC, Contact.Id DESC) rnk
								                                                                                 FROM Contact
								                                                                                 INNER JOIN ContactType ON ContactType.Id = Contact.ContactTypeId
								                                                                                 WHERE Contact.IsActive = 1 AND ContactType.Name = 'PHONE') ContactPhone2 ON ContactPhone2.ProfileId = Profile.Id AND ContactPhone2.rnk = 2
                                                                                          )) p on c.profileId = p.id
                                                                       WHERE h.trxId = @TrxId
                                                                         AND h.customerId = c.customer_id",
                                                                                                            new SqlParameter("@TrxId", trxId),
                                                                                                            new SqlParameter("@PassphraseEnteredByUser", passPhrase));
                // Only the first row is read. An empty result, for example a transaction with no
                // customer, leaves every field untouched.
                if (dtCustomer.Rows.Count > 0)
                {
                    // First and last name are joined with one space. A missing last name converts
                    // from DBNull to "", which leaves a trailing space: "Ana" with no last name
                    // gives "Ana ".
                    PrimaryCustomerName = dtCustomer.Rows[0]["customer_name"].ToString() + " " + dtCustomer.Rows[0]["last_name"].ToString();
                    Address = dtCustomer.Rows[0]["address1"].ToString() + " " + dtCustomer.Rows[0]["address2"].ToString() + " " + dtCustomer.Rows[0]["address3"].ToString(); ;
                    City = dtCustomer.Rows[0]["City"].ToString();
                    State = dtCustomer.Rows[0]["state"].ToString();
                    // Pin comes from the profile PostalCode column, which the query returns
                    // unencrypted.
                    Pin = dtCustomer.Rows[0]["pin"].ToString();
                    // UniqueId and TaxCode come from decrypted columns, so a wrong or empty
                    // passphrase leaves them as empty strings rather than raising an error.
                    UniqueId = dtCustomer.Rows[0]["Unique_ID"].ToString();
                    CustomerTaxCode = dtCustomer.Rows[0]["TaxCode"].ToString();
                    // The first operand is the raw cell object, and string concatenation renders
                    // DBNull as "". The " / " separator is added only when the second phone, once
                    // trimmed, is non-blank. For example, "555-01" and "555-02" give "555-01 /
                    // 555-02", while "555-01" with a NULL second phone gives "555-01".
                    Phone = dtCustomer.Rows[0]["contact_phone1"]
                        + (dtCustomer.Rows[0]["contact_phone2"].ToString().Trim() == "" ? "" : " / ")
                        + dtCustomer.Rows[0]["contact_phone2"].ToString();
                    // PhotoFileName is read from the profile PhotoURL column without decryption.
                    PhotoFileName = dtCustomer.Rows[0]["PhotoFileName"].ToString();
                    // TrxCustomerName and TrxCustomerPhone are built the same way as
                    // PrimaryCustomerName and Phone, so the two pairs hold equal values after this
                    // call.
                    TrxCustomerName = dtCustomer.Rows[0]["customer_name"].ToString() + " " + dtCustomer.Rows[0]["last_name"].ToString();
                    TrxCustomerPhone = dtCustomer.Rows[0]["contact_phone1"]
                        + (dtCustomer.Rows[0]["contact_phone2"].ToString().Trim() == "" ? "" : " / ")
                        + dtCustomer.Rows[0]["contact_phone2"].ToString();
                }
            }
            /// <summary>
            /// Rebuilds TrxWaiverList from active signed waivers on transaction trxId, one entry
            /// per result row. passPhrase is handed to CustomerView so it can decrypt customer
            /// data. The entry log receives the literal text "passPhrase" rather than the value.
            /// </summary>
            public void PopulateTrxWaiverInfo(int trxId, string passPhrase)
            {
                log.LogMethodEntry(trxId, "passPhrase");
                // The list is cleared first, so calling the method again replaces the entries
                // rather than appending duplicates.
                TrxWaiverList.Clear();
                // The waiver subquery groups by signedFor, trxId and lineId. As a result, several
                // waivers signed for the same customer on the same line count once. Lines with a
                // CancelledTime are excluded, and each row pairs a line with a customer the waiver
                // was signed for. BookingExists is 'Y' if the transaction has any bookings row at
                // all, so it is the same for every row. Attraction booking data joins only for
                // bookings with no ExpiryDate or one not yet past getdate(); otherwise those
                // columns are NULL. A line with several matching bookings or facilities yields
                // several rows.
                DataTable dtProductTypewaiver = Utilities.executeDataTable(@"SELECT l.lineid TrxLineId,
                                                                             l.product_id ProductId,
		                                                                     pt.product_type ProductType,
		                                                                     ISNULL((select top 1 'Y' from bookings where trxid = @trxid), 'N') BookingExists,
                                                                             c.customer_name+ ' '+ isnull(c.last_name, '') CustName
                                                                                  , ISNULL(c.contact_phone1, '') CustPhoneNumber
			                                                                      , ISNULL(c.email, '') CustEmail
			                                                                      , ISNULL(c.membershipName, '') CustMembership
			                                                                      ,ISNULL(customProSkill.ValueChar, '') CustProSkill
			                                                                      , ISNULL(customWinBy.ValueChar, '') ProductWinBy
			                                                                      , ISNULL(customRaceBy.ValueChar, '') ProductRaceBy
			                                                                      , ISNULL(customLapOrMinutes.ValueChar, '') ProductLapDuration
			                                                                      , ISNULL(customEvent.ValueChar, '') ProductIsEvent
			                                                                      , p.product_name ProductName
			                                                                      , ISNULL(atb.FacilityMapName, '') FacilityMapName
			                                                                      , ISNULL(atb.FacilityName, '') FacilityName
			                                                                      , atb.ScheduleDateTime ScheduleTime
                                                                        FROM CustomerView(@PassphraseEnteredByUser) c
	                                                                              left outer join (select name, ValueChar, CustomDataSetId
		                                                                                             from CustomDataView cdv 
			                                                                                            where cdv.Applicability='Customer'
		                                                                                                                         and cdv.Name = 'ProSkill') customProSkill
					                                                                           on customProSkill.CustomDataSetId = c.CustomDataSetId,
                                                                                (select csw.signedFor, ws.trxId, ws.LineId
					                                                               from WaiversSigned ws, CustomerSignedWaiver csw 
					                                                              where ws.IsActive = 1
                                                                                    AND ws.CustomerSignedWaiverId = csw.CustomerSignedWaiverId 
						                                                            and ws.trxid = @trxId
					                                                              group by csw.signedFor, ws.trxid, ws.lineId) ws,
			                                                                    trx_header h,
			                                                                    trx_lines l
			                                                                    LEFT OUTER JOIN (SELECT  FM.FacilityMapName, FACILITY.FacilityName,
				                                                                                             da.ScheduleDateTime,
				                                                                                             atb.trxid, atb.lineid, ap.PlayName + 
						                                                                                                                    ':' + replace(Convert(varchar(11), da.ScheduleDateTime, 106), ' ', '-') + ' ' + LTRIM(RIGHT(CONVERT(VARCHAR(20), da.ScheduleDateTime, 100), 7)) +
							                                                                                                                ':' + ISNULL(ats.SeatName, '') productDetails, atb.ExpiryDate
									                                                                    FROM FacilityMap fm
									                                                                         INNER JOIN (SELECT fmd.FacilityMapId, CIF.FacilityName
										                                                                                             FROM FacilityMapDetails FMD, CheckInFacility CIF
										                                                                                            WHERE FMD.FacilityId = CIF.FacilityId
									                                                                                                      AND FMD.IsActive = 1) Facility on fm.FacilityMapId = facility.FacilityMapId,
									                                                                         AttractionBookings atb
										                                                                     left outer join (SELECT atb.BookingId, stuff((select ', '+ cast(SeatName as nvarchar(250))
									                                                                    FROM FacilitySeats fs, AttractionBookingSeats atbs
									                                                                    WHERE fs.seatId = atbs.SeatId 
									                                                                    and atbs.BookingId = atb.BookingId
									                                                                    GROUP BY SeatName
									                                                                    FOR XML PATH('')
									                                                                    )
									                                                                    , 1, 1, '')	SeatName	 
									                                                                    from AttractionBookings atb
									                                                                    WHERE ATB.TRXID = @TrxId
									                                                                    ) ats on atb.BookingId = ats.BookingId,
										                                                                      AttractionPlays ap,
                                                                                                              DayAttractionSchedule da 
								                                                                       WHERE atb.DayAttractionScheduleId = da.DayAttractionScheduleId and da.AttractionPlayId = ap.AttractionPlayId
								                                                                         AND da.FacilityMapId = FM.FacilityMapId AND (atb.ExpiryDate IS NULL or atb.ExpiryDate >= getdate())) atb 
														on atb.trxid = l.trxid and atb.LineId = l.LineId,
			                                                                        product_type pt,
					                                                                products p
			                                                                        LEFT OUTER JOIN (select name, ValueChar, CustomDataSetId
		                                                                                             from CustomDataView cdv 
			                                                                                            where cdv.Applicability='PRODUCT'
								                                                                      and cdv.Name = 'WinBy') customWinBy
								                                                                    on customWinBy.CustomDataSetId = p.CustomDataSetId
			                                                                        LEFT OUTER JOIN (select name, ValueChar, CustomDataSetId
		                                                                                             from CustomDataView cdv 
			                                                                                            where cdv.Applicability='PRODUCT'
								                                                                      and cdv.Name = 'RaceBy') customRaceBy
								                                                                    on customRaceBy.CustomDataSetId = p.CustomDataSetId
			                                                                        LEFT OUTER JOIN (select name, ValueChar, CustomDataSetId
		                                                                                             from CustomDataView cdv 
			                                                                                            where cdv.Applicability='PRODUCT'
								                                                                      and cdv.Name = 'LapsOrMinutes') customLapOrMinutes
								                                                                    on customLapOrMinutes.CustomDataSetId = p.CustomDataSetId
			                                                                        LEFT OUTER JOIN (select name, ValueChar, CustomDataSetId
		                                                                                             from CustomDataView cdv 
			                                                                                            where cdv.Applicability='PRODUCT'
								                                                                      and cdv.Name = 'IsEvent') customEvent
								                                                                    on customEvent.CustomDataSetId = p.CustomDataSetId
                                                                        WHERE h.trxid = @trxid
	                                                                      AND h.trxid = l.trxid
	                                                                      AND ws.TrxId = h.trxid
	                                                                      AND ws.LineId = l.lineid
	                                                                      AND l.product_id = p.product_id
	                                                                      AND p.product_type_id = pt.product_type_id
	                                                                      AND l.CancelledTime IS NULL
                                                                          AND ws.SignedFor = c.customer_id",
                                                                                                                               new SqlParameter("@TrxId", trxId),
                                                                                                                               new SqlParameter("@PassphraseEnteredByUser", passPhrase));

                // Rows are taken in the order the query returns them. The query has no ORDER BY,
                // so the order of TrxWaiverList is not fixed.
                for (int i = 0; i < dtProductTypewaiver.Rows.Count; i++)
                {
                    TrxWaiverInfo trxWaiverClass = new TrxWaiverInfo();
                    // TrxLineId and ProductId come from inner-joined columns (trx_lines and
                    // products), so Convert.ToInt32 gets a value on each row.
                    trxWaiverClass.TrxLineId = Convert.ToInt32(dtProductTypewaiver.Rows[i]["TrxLineId"]);
                    trxWaiverClass.ProductId = Convert.ToInt32(dtProductTypewaiver.Rows[i]["ProductId"]);
                    trxWaiverClass.ProductType = dtProductTypewaiver.Rows[i]["ProductType"].ToString();
                    // BookingExists holds "Y" or "N" for the whole transaction, not for this line.
                    trxWaiverClass.BookingExists = dtProductTypewaiver.Rows[i]["BookingExists"].ToString();
                    // CustName is built in SQL as first name, a space, and the last name or "". A
                    // customer without a last name therefore gets a trailing space, as in "Ana ".
                    trxWaiverClass.CustName = dtProductTypewaiver.Rows[i]["CustName"].ToString();
                    trxWaiverClass.CustPhoneNumber = dtProductTypewaiver.Rows[i]["CustPhoneNumber"].ToString();
                    trxWaiverClass.CustEmail = dtProductTypewaiver.Rows[i]["CustEmail"].ToString();
                    // The query column is named CustMembership, while the field is MembershipName.
                    // Both names must change together if either is renamed.
                    trxWaiverClass.MembershipName = dtProductTypewaiver.Rows[i]["CustMembership"].ToString();
                    // The custom-data columns from here down to ProductIsEvent are wrapped in
                    // ISNULL in the query. A customer or product without that custom data entry
                    // gets "" rather than DBNull.
                    trxWaiverClass.CustProSkill = dtProductTypewaiver.Rows[i]["CustProSkill"].ToString();
                    trxWaiverClass.ProductWinBy = dtProductTypewaiver.Rows[i]["ProductWinBy"].ToString();
                    trxWaiverClass.ProductRaceBy = dtProductTypewaiver.Rows[i]["ProductRaceBy"].ToString();
                    trxWaiverClass.ProductLapDuration = dtProductTypewaiver.Rows[i]["ProductLapDuration"].ToString();
                    trxWaiverClass.ProductIsEvent = dtProductTypewaiver.Rows[i]["ProductIsEvent"].ToString();
                    trxWaiverClass.ProductName = dtProductTypewaiver.Rows[i]["ProductName"].ToString();
                    // FacilityMapName and FacilityName are also wrapped in ISNULL, so lines
                    // without a live attraction booking carry empty strings.
                    trxWaiverClass.FacilityMapName = dtProductTypewaiver.Rows[i]["FacilityMapName"].ToString();
                    trxWaiverClass.FacilityName = dtProductTypewaiver.Rows[i]["FacilityName"].ToString();
                    // ScheduleTime comes back as NULL when the line has no live
                    // attraction booking. DateTime.MinValue then marks "no schedule". A DBNull
                    // value also converts to an empty string here, so it lands on MinValue as
                    // well.
                    trxWaiverClass.ScheduleTime = string.IsNullOrEmpty(dtProductTypewaiver.Rows[i]["ScheduleTime"].ToString()) ? DateTime.MinValue : Convert.ToDateTime(dtProductTypewaiver.Rows[i]["ScheduleTime"]);
                    // Each built entry is logged before it is added, giving one log record per
                    // result row.
                    log.LogVariableState("TrxWaiverClass", trxWaiverClass);
                    TrxWaiverList.Add(trxWaiverClass);
                }
                log.LogMethodExit();
            }

            #region OriginalTransactionInfo
            /// <summary>
            /// Holds the details of the transaction that a reversal points back to, together with
            /// its reversal remarks. It has no logic; callers set the fields directly.
            /// </summary>
            public class OriginalTransactionInfo
            {
                #region Variables
                /// <summary>
                /// Starts at -1, so the id stays -1 until a caller assigns a real transaction id.
                /// </summary>
                public int OriginalTrxId = -1;
                public string OriginalTrxNo;
                public string ReversalRemarks;
                /// <summary>
                /// OriginalTrxDate is not initialised, so it holds DateTime.MinValue until set.
                /// </summary>
                public DateTime OriginalTrxDate;

                #endregion
            }
            #endregion

            #region CardInfo
            /// <summary>
            /// Per-card line data with amounts split into face, tax, redeemable, bonus and time
            /// values. All amounts are decimal and default to 0.
            /// </summary>
            public class CardInfo
            {
                #region Variables
                public string CardNumber;
                public decimal FaceValue;
                public string CustomerName;
                public string LineRemarks;
                public decimal TaxAmount;
                public decimal Amount;
                public decimal RedeemableValue;
                public decimal BonusValue;
                public decimal TimeValue;

                #endregion
            }
            #endregion

            #region CardCreditPlusConsumptionInfo
            /// <summary>
            /// Card id with quantities for credit plus consumption. All three numbers are int, so
            /// no fractional quantities can be stored.
            /// </summary>
            public class CardCreditPlusConsumptionInfo
            {
                #region Variables
                public int CardId;
                public int CardCPConsumptionBalance;
                public int CardCPConsumedQuantity;
                public string Remarks;

                #endregion
            }
            #endregion

            #region ProductTaxInfo
            /// <summary>
            /// One tax entry for a product line: tax name, rate, amount and the tax structure it
            /// belongs to.
            /// </summary>
            public class ProductTaxInfo
            {
                #region Variables
                public string TaxName;
                public decimal Percentage;
                public decimal TaxAmount;
                public int TaxStructureId;
                /// <summary>
                /// LineId defaults to 0, which is the value an entry keeps when no line is
                /// assigned.
                /// </summary>
                public int LineId = 0;

                #endregion
            }
            #endregion

            #region TrxPaymentInfo
            /// <summary>
            /// One payment line as shown on the transaction. The constructor fills all seven
            /// fields, so an instance is complete once built. Amount is a double here, while the
            /// tax and charge holders use decimal, so sums across them need a conversion.
            /// </summary>
            public class TrxPaymentInfo
            {
                #region Variables
                public string PaymentMode;
                public double Amount;
                public string CardName;
                public string NameCreditCard;
                public string CardNumber;
                public string Reference;
                public string PaymentType;

                #endregion

                #region Methods
                /// <summary>
                /// Arguments are assigned in the same order as the parameters. Callers must pass
                /// cardName before nameCreditCard, and reference before paymentType, because these
                /// pairs share types and would swap silently.
                /// </summary>
                public TrxPaymentInfo(string paymentMode, double amount, string cardName, string nameCreditCard, string cardNumber, string reference, string paymentType)
                {
                    this.PaymentMode = paymentMode;
                    this.Amount = amount;
                    this.CardName = cardName;
                    this.NameCreditCard = nameCreditCard;
                    this.CardNumber = cardNumber;
                    this.Reference = reference;
                    this.PaymentType = paymentType;
                }

                #endregion
            }
            #endregion

            #region ChargeInfo
            /// <summary>
            /// A named charge and its decimal amount.
            /// </summary>
            public class ChargeInfo
            {
                #region Variables
                public string ChargeName;
                public decimal ChargeAmount;

                #endregion
            }
            #endregion

            #region TaxInfo
            /// <summary>
            /// A tax entry with its rate and amount. ProductSplitAmount holds a separate decimal
            /// figure alongside TaxAmount.
            /// </summary>
            public class TaxInfo
            {
                #region Variables
                public string TaxName;
                public decimal Percentage;
                public decimal TaxAmount;
                public decimal ProductSplitAmount;

                #endregion
            }
            #endregion

            #region TrxWaiverInfo
            /// <summary>
            /// One row built by PopulateTrxWaiverInfo for a waiver-bearing line and the customer it
            /// was signed for.
            /// </summary>
            public class TrxWaiverInfo
            {
                #region Variables
                public int TrxLineId;
                public int ProductId;
                public string ProductType;
                /// <summary>
                /// Filled with "Y" or "N"; the value covers the whole transaction, not only this
                /// line.
                /// </summary>
                public string BookingExists;
                public string CustName;
                public string CustPhoneNumber;
                public string CustEmail;
                public string MembershipName;
                /// <summary>
                /// These four custom-data fields hold "" when the customer or product has no such
                /// entry, never null, when filled by PopulateTrxWaiverInfo.
                /// </summary>
                public string CustProSkill;
                public string ProductWinBy;
                public string ProductRaceBy;
                public string ProductLapDuration;
                public string ProductIsEvent;
                public string ProductName;
                public string FacilityMapName;
                public string FacilityName;
                /// <summary>
                /// DateTime.MinValue when the line had no unexpired attraction booking, so callers
                /// should test for it before formatting.
                /// </summary>
                public DateTime ScheduleTime;

                #endregion
            }
            #endregion

            #region ProductInfo
            /// <summary>
            /// Per-line product data that mixes decimal quantities with double prices and amounts.
            /// Arithmetic between quantity and price therefore needs an explicit conversion.
            /// </summary>
            public class ProductInfo
            {
                #region Variables
                public int DBLineId;
                public int productId;
                public string productName;
                public string hsnSacCode;
                /// <summary>
                /// quantity and kotQuantity are separate values, so each can differ from the other
                /// on the same line.
                /// </summary>
                public decimal quantity;
                public decimal kotQuantity;
                public double price;
                public double taxPercentage;
                public double preTaxAmount;
                public double tax;
                public string taxName;
                public double amountInclTax;
                public double amount;
                public double TotalAmountInclTax;
                public string cardNumber;
                public string productType;
                public string lineType;
                /// <summary>
                /// parentLineId has no initialiser and defaults to 0.
                /// </summary>
                public int parentLineId;
                public string remarks;
                public bool cancelledLine;
                public bool printEligible;
                public decimal amountInclDiscount;
                /// <summary>
                /// ApprovedBy starts as an empty string rather than null, so it can be concatenated
                /// or compared without a null check. The other string fields have no initialiser
                /// and start as null.
                /// </summary>
                public string ApprovedBy = "";

                #endregion

            }
            #endregion

            #region DiscountInfo
            /// <summary>
            /// A discount applied to the transaction, keeping its percentage, its amount and its
            /// amount with tax as three separate doubles.
            /// </summary>
            public class DiscountInfo
            {
                #region Variables
                public int DiscountId;
                public string DiscountName;
                public double DiscPercentage;
                public double DiscAmount;
                public double DiscAmountWithTax;

                #endregion
            }
            #endregion

            #region DiscountSummaryInfo
            /// <summary>
            /// One line of a discount summary. Amount and isSCPWD are nullable, so a line can carry
            /// text with no amount or flag, and Sort is the int used to order lines.
            /// </summary>
            public class DiscountSummaryInfo
            {
                #region Variables
                public string DiscountText;
                public double? Amount;
                public bool? isSCPWD;
                public int Sort;

                #endregion
            }
            #endregion

            #region UserVerificationInfo
            /// <summary>
            /// A user verification tied to a transaction line, holding who verified it and their
            /// remarks. LineId defaults to 0 until set.
            /// </summary>
            public class UserVerificationInfo
            {
                #region Variables
                public int LineId;
                public string VerificationId;
                public string UserName;
                public string UserRemarks;
                #endregion
            }
            #endregion
        }
    }
}
