/*
 * Builds the data a transaction line needs when its reservation moves to a new schedule window,
 * clears a line's subscription entitlement, pairs transaction lines with POS printers, and holds
 * the receipt fields of a transaction in clsTransactionInfo. Rescheduling moves the line's active
 * reservation by the same offsets it had inside the old window, then checks the first eligible
 * master schedule for enough free units before returning an unsaved OPEN reservation DTO. The two
 * mapper classes hold printer-to-lines and line-to-printers groupings. clsTransactionInfo stores
 * its Utilities and Transaction, resets every field it tracks through Clear in its constructor,
 * and its single-argument createTransactionInfo forwards to a two-argument overload with -1.
 */
using Microsoft.Win32;
using Meldavel.Core.GenericUtilities;
using Meldavel.Core.Utilities;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;

namespace Meldavel.Fennetix.Transaction
{
    public partial class Transaction
    {
        public partial class TransactionLine
        {
            /// <summary>
            /// Returns null when no master schedules exist at all, throws ValidationException when
            /// no eligible schedule covers the moved slot or its free units are fewer than the
            /// guest quantity, and otherwise returns a new unsaved reservation schedule for this
            /// line.
            /// </summary>
            public TransactionReservationScheduleDTO GetRescheduledScheduleTimeSlotDTO(ExecutionContext executionContext, int lineIndex, DateTime oldScheduleFromDate, DateTime oldScheduleTODate, DateTime newScheduleFromDate, DateTime newScheduleTODate)
            {
                log.LogMethodEntry(executionContext, lineIndex, oldScheduleFromDate, oldScheduleTODate, newScheduleFromDate, newScheduleTODate);
                TransactionReservationScheduleDTO rsDTO = null;

                // Picks the first schedule entry that is not cancelled and carries a transaction
                // id above -1; the offsets below read it without a null check, so the line must
                // hold such an entry before this is called.
                TransactionReservationScheduleDTO transactionReservationScheduleDTO = TransactionReservationScheduleDTOList.Find(trs => trs.Cancelled == false && trs.TrxId > -1);

                // The slot keeps its position relative to the window: a slot at 10:30–11:30 in an
                // old window of 10:00–12:00 gives offsets of +0:30 and -0:30, so a new window of
                // 14:00–16:00 yields a slot of 14:30–15:30.
                TimeSpan fromTimeSpan = transactionReservationScheduleDTO.ScheduleFromDate - oldScheduleFromDate;
                TimeSpan toTimeSpan = transactionReservationScheduleDTO.ScheduleToDate - oldScheduleTODate;

                DateTime newSlotFromTime = newScheduleFromDate + fromTimeSpan;
                DateTime newSlotToTime = newScheduleTODate + toTimeSpan;
                log.LogVariableState("fromTimeSpan", fromTimeSpan);
                log.LogVariableState("toTimeSpan", toTimeSpan);
                log.LogVariableState("newSlotFromTime", newSlotFromTime);
                log.LogVariableState("newSlotToTime", newSlotToTime);
                // The master schedule list is loaded in full here and then narrowed by
                // GetEligibleSchedules using the date, times and facility map of the moved slot.
                Meldavel.Fennetix.Product.MasterScheduleList masterScheduleList = new Meldavel.Fennetix.Product.MasterScheduleList(executionContext);
                List<Meldavel.Fennetix.Product.MasterScheduleBL> masterScheduleBLList = masterScheduleList.GetAllMasterScheduleBLList();
                if (masterScheduleBLList != null && masterScheduleBLList.Any())
                {
                    // Times are encoded as hour plus minutes divided by 100, not as fractional
                    // hours: 14:30 becomes 14.30 and 15:45 becomes 15.45. The rounding to two
                    // places never changes the value, because minutes divided by 100 already has
                    // at most two decimals.
                    decimal scheduleFromTime = newSlotFromTime.Hour + Math.Round(((decimal)newSlotFromTime.Minute / 100), 2);
                    decimal scheduleToTime = newSlotToTime.Hour + Math.Round(((decimal)newSlotToTime.Minute / 100), 2);

                    // The search keeps the facility map of the existing reservation, so the
                    // booking can only move to a schedule on that same map; only the date part of
                    // the new start is passed.
                    List<Meldavel.Fennetix.Product.ScheduleDetailsDTO> slotFacilityMapDetailsDTOList= masterScheduleList.GetEligibleSchedules(masterScheduleBLList,
                       newSlotFromTime.Date,
                       scheduleFromTime,
                       scheduleToTime,
                       transactionReservationScheduleDTO.FacilityMapId,
                       -1, 
                       "BOOKINGS");
                    // Message 2700 receives the computed slot start and end, so the user sees the
                    // times that had no matching schedule.
                    if (slotFacilityMapDetailsDTOList == null || slotFacilityMapDetailsDTOList.Any() == false)
                    {
                        throw new ValidationException(Meldavel.Fennetix.Languages.MessageContainerList.GetMessage(executionContext, 2700,newSlotFromTime, newSlotToTime));
                    }

                    // Only the first eligible schedule is used; any further matches are ignored
                    // for both the capacity check and the new DTO.
                    Meldavel.Fennetix.Product.FacilityMapBL facilityMapBL = new Meldavel.Fennetix.Product.FacilityMapBL(executionContext, slotFacilityMapDetailsDTOList[0].FacilityMapDTO);
                    // Booked units are counted over the eligible schedule's own from and to dates,
                    // not over the computed slot times, with the current transaction id passed
                    // along.
                    int totalBookedUnits = facilityMapBL.GetTotalBookedUnitsForReservation(slotFacilityMapDetailsDTOList[0].ScheduleFromDate, slotFacilityMapDetailsDTOList[0].ScheduleToDate, transactionReservationScheduleDTO.TrxId, -1, null);
                    // RuleUnits takes precedence over TotalUnits when it has a value; when
                    // RuleUnits is null, TotalUnits.Value must be set or the Nullable access
                    // throws InvalidOperationException.
                    int availableUnits = slotFacilityMapDetailsDTOList[0].RuleUnits == null ? slotFacilityMapDetailsDTOList[0].TotalUnits.Value : slotFacilityMapDetailsDTOList[0].RuleUnits.Value;
                    // Example: 20 available units with 15 booked leaves 5, so a guest quantity of
                    // 6 throws with message 326 quoting 6 and 5, while a quantity of 5 passes.
                    if (transactionReservationScheduleDTO.GuestQuantity > (availableUnits - totalBookedUnits))
                    {
                        throw new ValidationException(Meldavel.Fennetix.Languages.MessageContainerList.GetMessage(executionContext, 326, transactionReservationScheduleDTO.GuestQuantity, (availableUnits - totalBookedUnits)));
                    }
                    // Both ids are -1 and the status is "OPEN", so this is a new record to be
                    // saved. The line id is DBLineId, or lineIndex + 1 when DBLineId is 0 because
                    // the line is not yet stored. Schedule and facility map values come from the
                    // eligible schedule. Guest quantity, product and expiry are copied from the
                    // old entry, and both timestamps use ServerDateTime.Now.
                    rsDTO = new TransactionReservationScheduleDTO(-1,
                                                                  -1,
                                                                  DBLineId == 0 ? lineIndex + 1 : DBLineId,
                                                                  transactionReservationScheduleDTO.GuestQuantity,
                                                                  slotFacilityMapDetailsDTOList[0].ScheduleId,
                                                                  slotFacilityMapDetailsDTOList[0].ScheduleName,
                                                                  slotFacilityMapDetailsDTOList[0].ScheduleFromDate,
                                                                  slotFacilityMapDetailsDTOList[0].ScheduleToDate,
                                                                  false,
                                                                  null,
                                                                  null,
                                                                  null,
                                                                  ServerDateTime.Now,
                                                                  null,
                                                                  ServerDateTime.Now,
                                                                  executionContext.GetSiteId(),
                                                                  false,
                                                                  -1,
                                                                  transactionReservationScheduleDTO.TrxLineProductId,
                                                                  transactionReservationScheduleDTO.TrxLineProductName,
                                                                  slotFacilityMapDetailsDTOList[0].FacilityMapId,
                                                                  slotFacilityMapDetailsDTOList[0].FacilityMapName,
                                                                  transactionReservationScheduleDTO.ExpiryDate,
                                                                  "OPEN",
                                                                  string.Empty,
                                                                  string.Empty,
                                                                  string.Empty);
                }
                // rsDTO stays null only when the master schedule list was null or empty, because
                // both eligibility failures throw instead.
                log.LogMethodExit(rsDTO);
                return rsDTO;
            }
            /// <summary>
            /// Plain accessor with no checks; ClearSubscriptionEntity branches on whether this is
            /// null and whether its id is above -1.
            /// </summary>
            public SubscriptionHeaderDTO SubscriptionHeaderDTO
            {
                get
                {
                    return subscriptionHeaderDTO;
                }

                set
                {
                    subscriptionHeaderDTO = value;
                }
            }

            /// <summary>
            /// clears the subscription entitlement of the order line
            /// </summary>
            internal void ClearSubscriptionEntity(Utilities utilities, SqlTransaction sQLTrx)
            {
                log.LogMethodEntry(sQLTrx);
                if (this.SubscriptionHeaderDTO != null)
                {
                    // An id above -1 means the header already has a database record, so clearing
                    // is handed to SubscriptionHeaderBL. The approver id and the caller's
                    // SqlTransaction are passed, so the change commits or rolls back with the rest
                    // of that transaction.
                    if (this.SubscriptionHeaderDTO.SubscriptionHeaderId > -1)// this is a renewal / change bill
                    {
                        SubscriptionHeaderBL subscriptionHeaderBL = new SubscriptionHeaderBL(utilities.ExecutionContext, subscriptionHeaderDTO);
                        subscriptionHeaderBL.ClearSubscriptionEntity(utilities.FennetixEnv.ApproverId, sQLTrx);
                    }
                    else // new subscription
                    {
                        this.SubscriptionHeaderDTO = null; // just nullify the head since sales DTO has the instance as well
                    }
                }
                log.LogMethodExit();
            }
        }
        /// <summary>
        /// Groups many transaction lines under one POS printer, the reverse of
        /// ValidTrxLinePrinterListMapper, which maps one line to many printers.
        /// </summary>
        public class EligibleTrxLinesPrinterMapper
        {
            public EligibleTrxLinesPrinterMapper()
            {
                // The list starts empty, so TrxLines is non-null until a caller assigns null
                // through the setter.
                trxLines = new List<TransactionLine>();
            }
            public List<TransactionLine> TrxLines
            {
                get
                {
                    return trxLines;
                }

                set
                {
                    trxLines = value;
                }
            }
            public Meldavel.Fennetix.POS.POSPrinterDTO POSPrinterDTO
            {
                get
                {
                    return posPrinterDTO;
                }

                set
                {
                    posPrinterDTO = value;
                }
            }

            private List<TransactionLine> trxLines;
            private Meldavel.Fennetix.POS.POSPrinterDTO posPrinterDTO;
        }
        /// <summary>
        /// Holds one printable transaction line together with every POS printer it may go to.
        /// </summary>
        public class ValidTrxLinePrinterListMapper
        {
            public ValidTrxLinePrinterListMapper()
            {
                // Starts with an empty printer list so callers can add to it at once; the setter
                // can still replace it with null.
                posPrinterDTOList = new List<Meldavel.Fennetix.POS.POSPrinterDTO>();
            }
            public List<Meldavel.Fennetix.POS.POSPrinterDTO> POSPrinterDTOList
            {
                get
                {
                    return posPrinterDTOList;
                }

                set
                {
                    posPrinterDTOList = value;
                }
            }
            public TransactionLine PrintableTrxLine
            {
                get
                {
                    return printableTrxLine;
                }

                set
                {
                    printableTrxLine = value;
                }
            }

            private TransactionLine printableTrxLine;
            private List<Meldavel.Fennetix.POS.POSPrinterDTO> posPrinterDTOList;
        }

        public partial class clsTransactionInfo
        {
            /// <summary>
            /// The logger is created per declaring type through reflection, so log entries carry
            /// the clsTransactionInfo type name.
            /// </summary>
            public Meldavel.Fennetix.logging.Logger log = new Meldavel.Fennetix.logging.Logger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
            private Meldavel.Core.Utilities.Utilities Utilities;
            private Transaction trx;
            /// <summary>
            /// OrderId and splitCnt use -1 to mean none, and Clear restores both to -1.
            /// </summary>
            public int OrderId = -1;
            public int splitCnt = -1;
            public int totalPrintCount = 0;
            public string PrimaryPaymentCardNumber;
            public int PrimaryPaymentCardId;
            /// <summary>
            /// PrimaryCard is set to null by Clear; the balance and name fields below are plain
            /// values that Clear sets to zero or empty.
            /// </summary>
            public Card PrimaryCard;

            public double PrimaryCardBalance;
            public string PrimaryCustomerName;
            public double PrimaryCardCreditBalance;
            public double PrimaryCardBonusBalance;
            /// <summary>
            /// Clear does not reset this field, ZeroRatedTaxable, PaymentReference,
            /// CustomerTaxCode, CardCPConsumptionInfo or GSTComputeQRCode, so they keep their
            /// earlier values between resets.
            /// </summary>
            public int PrimaryCardCreditPlusConsumptionBalance = 0;

            public double ExpiringCPCredits;
            public double ExpiringCPBonus;
            public double ExpiringCPLoyalty;
            public int ExpiringCPTickets;
            public DateTime CPCreditsExpiryDate;
            public DateTime CPBonusExpiryDate;
            public DateTime CPLoyaltyExpiryDate;
            /// <summary>
            /// Clear sets all four expiry dates to DateTime.MinValue, which readers treat as no
            /// date.
            /// </summary>
            public DateTime CPTicketsExpiryDate;

            public string TrxCustomerName;
            public string TrxCustomerPhone;

            public string Address;
            public string City;
            public string State;
            public string Pin;
            public string Phone;
            public string PhotoFileName;

            public string UniqueId;

            public string TableNumber;
            public string WaiterName;
            public string OrderCustomerName;
            public string OrderRemarks;

            public double TaxableAmount;
            public double NonTaxableAmount;
            public double DiscountedTaxAmount;
            public double DiscountAmountExclTax;
            public double TaxExempt;
            public double ZeroRatedTaxable;

            public double PaymentCashAmount;
            public double PaymentGameCardAmount;
            public double PaymentCreditCardAmount;
            public double PaymentOtherModeAmount;
            public double PaymentRoundOffAmount;

            public double GroupMealTotal;
            public double TotalCouponValue;
            public double TotalTipAmount;
            public double TotalPaymentAmount;
            public double AdvancePaidAmount;

            public double TenderedAmount;
            public double ChangeAmount;

            public double LoyaltyPoints;
            public decimal DiscountedPreTaxAmount;
            public int Tickets;

            // Detailed information
            public List<CardInfo> TrxCards = new List<CardInfo>();

            public List<CardCreditPlusConsumptionInfo> CardCPConsumptionInfo = new List<CardCreditPlusConsumptionInfo>();

            public string PaymentCreditCardNumber;
            public string OtherPaymentMode;
            public string PaymentReference;
            public string TrxProfile;
            public List<TrxPaymentInfo> PaymentInfoSummary = new List<TrxPaymentInfo>();
            public List<ProductTaxInfo> ProductTrxTax = new List<ProductTaxInfo>();
            public List<ChargeInfo> TrxTaxableCharges = new List<ChargeInfo>();
            public List<ChargeInfo> TrxNonTaxableCharges = new List<ChargeInfo>();
            public List<TaxInfo> TrxTax = new List<TaxInfo>();
            public List<TrxWaiverInfo> TrxWaiverList = new List<TrxWaiverInfo>();
            public List<ProductInfo> TrxProduct = new List<ProductInfo>();
            public List<ProductInfo> TrxProductSummary = new List<ProductInfo>();
            public Dictionary<string, string> GSTComputeQRCode = new Dictionary<string, string>();
            public List<DiscountInfo> TrxDiscountInfo = new List<DiscountInfo>();
            public List<DiscountSummaryInfo> TrxDiscountSummaryInfo = new List<DiscountSummaryInfo>();
            public List<UserVerificationInfo> TrxUserVerificationInfo = new List<UserVerificationInfo>();

            public double rentalAmount;
            public double rentalDepositAmount;
            public string creditCardName;
            public string nameOnCreditCard;

            public string currencyCode;
            public decimal currencyRate;
            public decimal amountInOtherCurrency;

            public string originalTrxNo;
            public string transactionSeq;
            public string creditTransactionSeq;
            public string creditCardReceipt;
            /// <summary>
            /// Clear replaces this object with a new instance instead of emptying it, so any
            /// reference held before the reset keeps the old data.
            /// </summary>
            public OriginalTransactionInfo OriginalTrxInfo = new OriginalTransactionInfo();

            /// <summary>
            /// Kept as the string "-1", not an int, and Clear restores the same string.
            /// </summary>
            public string splitLineId = "-1";
            public string CustomerTaxCode;
            public string InvoiceData = String.Empty;

            public List<Meldavel.Fennetix.Device.PaymentGateway.TransactionPaymentsDTO> TrxPaymentsDTOList = new List<Meldavel.Fennetix.Device.PaymentGateway.TransactionPaymentsDTO>();

            public bool IsVirtualQueueEnabled = false;

            /// <summary>
            /// Utilities and trx must be stored before Clear runs. Clear gives the instance its
            /// default values, so a new object starts in the same state as a reset one.
            /// </summary>
            public clsTransactionInfo(Meldavel.Core.Utilities.Utilities inUtilities, Transaction trx)
            {
                log.LogMethodEntry(inUtilities);
                Utilities = inUtilities;
                this.trx = trx;
                Clear();
                log.LogMethodExit();
            }

            /// <summary>
            /// Strings become empty, amounts zero, ids -1 and dates MinValue. Lists are emptied in
            /// place, so outside references to them see the change, while OriginalTrxInfo gets a
            /// new object.
            /// </summary>
            void Clear()
            {
                log.LogMethodEntry();
                OrderId = -1;
                OrderCustomerName = TableNumber = WaiterName = OrderRemarks = PrimaryCustomerName = TrxCustomerName = TrxCustomerPhone = Address = City = State = Pin = Phone = UniqueId = PhotoFileName = "";
                PrimaryCardBalance = TaxableAmount = NonTaxableAmount = DiscountedTaxAmount = PrimaryCardCreditBalance = PrimaryCardBonusBalance = DiscountAmountExclTax = TaxExempt = 0d;
                PaymentCashAmount = PaymentCreditCardAmount = PaymentGameCardAmount = PaymentOtherModeAmount = PaymentRoundOffAmount = GroupMealTotal = TotalCouponValue = TotalTipAmount = AdvancePaidAmount = TotalPaymentAmount = 0d;
                PrimaryCard = null;
                DiscountedPreTaxAmount = 0;
                TenderedAmount = ChangeAmount = 0d;
                // The chained assignment runs right to left: totalPrintCount and Tickets get the
                // int 0, and LoyaltyPoints gets the same value widened to double.
                LoyaltyPoints = Tickets = totalPrintCount = 0;
                PrimaryPaymentCardId = -1;
                PaymentCreditCardNumber = OtherPaymentMode = "";
                PrimaryPaymentCardNumber = "";
                // ExpiringCPTickets is an int and the other three are doubles, so the shared 0 is
                // converted as it passes along the chain.
                ExpiringCPCredits = ExpiringCPBonus = ExpiringCPLoyalty = ExpiringCPTickets = 0;
                rentalDepositAmount = rentalAmount = 0d;
                CPCreditsExpiryDate = CPBonusExpiryDate = CPLoyaltyExpiryDate = CPTicketsExpiryDate = DateTime.MinValue;
                TrxProfile = "";
                originalTrxNo = transactionSeq = creditTransactionSeq = "";
                creditCardReceipt = "";
                creditCardName = nameOnCreditCard = "";
                currencyCode = "";
                currencyRate = amountInOtherCurrency = 0;
                splitCnt = -1;
                splitLineId = "-1";
                InvoiceData = String.Empty;
                OriginalTrxInfo = new OriginalTransactionInfo();
                // Every list is public and settable, so each one is checked for null before Clear
                // is called on it, and a list set to null stays null.
                if (TrxCards != null)
                {
                    TrxCards.Clear();
                }
                if (TrxTaxableCharges != null)
                {
                    TrxTaxableCharges.Clear();
                }
                if (TrxNonTaxableCharges != null)
                {
                    TrxNonTaxableCharges.Clear();
                }
                if (TrxTax != null)
                {
                    TrxTax.Clear();
                }
                if (ProductTrxTax != null)
                {
                    ProductTrxTax.Clear();
                }
                if (TrxProduct != null)
                {
                    TrxProduct.Clear();
                }
                if (TrxProductSummary != null)
                {
                    TrxProductSummary.Clear();
                }
                if (TrxDiscountInfo != null)
                {
                    TrxDiscountInfo.Clear();
                }
                if (TrxDiscountSummaryInfo != null)
                {
                    TrxDiscountSummaryInfo.Clear();
                }
                if (PaymentInfoSummary != null)
                {
                    PaymentInfoSummary.Clear();
                }
                if (TrxPaymentsDTOList != null)
                {
                    TrxPaymentsDTOList.Clear();
                }
                if (TrxUserVerificationInfo != null)
                {
                    TrxUserVerificationInfo.Clear();
                }
                if (TrxWaiverList != null)
                {
                    TrxWaiverList.Clear();
                }
                this.IsVirtualQueueEnabled = false;
                log.LogMethodExit();
            }

            /// <summary>
            /// Forwards to the two-argument overload with -1 as the second argument, so both entry
            /// points go through the same loading path.
            /// </summary>
            public void createTransactionInfo(int inTrxId)
            {
                log.LogMethodEntry(inTrxId);
                createTransactionInfo(inTrxId, -1);
                log.LogMethodExit();
            }
        }
    }
}
