// Stand-in for the platform's POS module (Meldavel.Fennetix.POS): POS machines, their printers and
// printer override options and rules from the data folder (POSMachineDTO.json,
// POSMachineContainerDTO.json, POSPrinterDTO.json, POSPrinterOverrideOptionsDTO.json); POS tasks
// (card transfers, consolidations, special pricing, ...) kept in memory as TaskDTO records, transfers and
// consolidations moving the balances of the card accounts (table cards); a
// printer stand-in that prints nothing; card lookups through Card; a card-roaming remote client
// that answers nothing. The last transaction number of a POS comes from trx_header (SQL).
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Customer.Accounts;
using Meldavel.Fennetix.Transaction;

namespace Meldavel.Fennetix.POS
{
    public class PrinterDTO
    {
        public enum PrinterTypes { RECEIPT, Receipt = RECEIPT, TICKET, KDS }
        public PrinterTypes PrinterType { get; set; }
    }

    public class POSPrinterSpecificProductDTO
    {
        public int ProductId { get; set; } = -1;
        public int PosAreaId { get; set; } = -1;
    }

    public class POSPrinterOverrideRulesDTO
    {
        public int POSPrinterOverrideRuleId { get; set; } = -1;
        public int POSPrinterId { get; set; } = -1;
        public int POSPrinterOverrideOptionId { get; set; } = -1;
        public string OptionItemCode { get; set; }
        public string ItemSourceColumnGuid { get; set; }
        public int PrinterId { get; set; } = -1;
        public bool IsActive { get; set; } = true;
    }

    public class POSPrinterDTO
    {
        public int POSMachineId { get; set; } = -1;
        public string PrinterName { get; set; }
        public int PrintTemplateId { get; set; } = -1;
        public int OrderTypeGroupId { get; set; } = -1;
        public PrinterDTO PrinterDTO { get; set; }
        public List<POSPrinterOverrideRulesDTO> POSPrinterOverrideRulesDTOList { get; set; }
        public List<POSPrinterSpecificProductDTO> POSPrinterSpecificProductDTOList { get; set; } = new List<POSPrinterSpecificProductDTO>();
    }

    public static class POSPrinterListBL
    {
        /// <summary>True when a kitchen printer (not a receipt or ticket printer) of the list prints the product.</summary>
        public static bool EligibleForKOTPrint(int productId, List<POSPrinterDTO> posPrinterDTOList)
        {
            return posPrinterDTOList != null && posPrinterDTOList.Exists(p => p.PrinterDTO != null && p.PrinterDTO.PrinterType != PrinterDTO.PrinterTypes.RECEIPT
                && p.PrinterDTO.PrinterType != PrinterDTO.PrinterTypes.TICKET && p.POSPrinterSpecificProductDTOList != null
                && p.POSPrinterSpecificProductDTOList.Exists(x => x.ProductId == productId));
        }
    }

    public enum POSPrinterOverrideOptionItemCode { Sequence, Validate_Fiscalization, ThrowErrorOnFailedFiscalization, Template }

    public class POSPrinterOverrideOptionsDTO
    {
        public int POSPrinterOverrideOptionId { get; set; } = -1;
        public string OptionName { get; set; }
        public bool DoImmediatePost { get; set; }
        public string FiscalizationType { get; set; }
    }

    public class POSPrinterOverrideOptionsBL
    {
        public POSPrinterOverrideOptionsBL(ExecutionContext executionContext, int id, SqlTransaction sqlTransaction = null)
        {
            POSPrinterOverrideOptionsDTO = StandInRecords.Get<POSPrinterOverrideOptionsDTO>().FirstOrDefault(x => x.POSPrinterOverrideOptionId == id);
        }
        public POSPrinterOverrideOptionsDTO POSPrinterOverrideOptionsDTO { get; private set; }
    }

    public class POSMachineDTO
    {
        public enum SearchByPOSMachineParameters { POS_MACHINE, POS_TYPE, SITE_ID }
        public int POSMachineId { get; set; } = -1;
        public string POSName { get; set; }
        public int POSTypeId { get; set; } = -1;
        public int PosAreaId { get; set; } = -1;
        public int SiteId { get; set; } = -1;
    }

    public class POSMachineList
    {
        public POSMachineList(ExecutionContext executionContext) { }

        public List<POSMachineDTO> GetAllPOSMachines(List<KeyValuePair<POSMachineDTO.SearchByPOSMachineParameters, string>> searchParameters)
        {
            IEnumerable<POSMachineDTO> result = StandInRecords.Get<POSMachineDTO>();
            foreach (KeyValuePair<POSMachineDTO.SearchByPOSMachineParameters, string> parameter in searchParameters)
            {
                string value = parameter.Value;
                switch (parameter.Key)
                {
                    case POSMachineDTO.SearchByPOSMachineParameters.POS_MACHINE: result = result.Where(x => x.POSName == value); break;
                    case POSMachineDTO.SearchByPOSMachineParameters.POS_TYPE: result = result.Where(x => x.POSTypeId.ToString() == value); break;
                    case POSMachineDTO.SearchByPOSMachineParameters.SITE_ID: result = result.Where(x => value == "-1" || x.SiteId.ToString() == value); break;
                }
            }
            return result.ToList();
        }
    }

    public class POSMachines
    {
        public POSMachines(ExecutionContext executionContext, int posMachineId, bool loadChildRecords = false, bool activeChildRecords = false, SqlTransaction sqlTransaction = null)
        {
            POSMachineDTO = StandInRecords.Get<POSMachineDTO>().FirstOrDefault(x => x.POSMachineId == posMachineId);
        }
        public POSMachineDTO POSMachineDTO { get; private set; }

        /// <summary>The printers of this POS machine (POSPrinterDTO.json).</summary>
        public List<POSPrinterDTO> PopulatePrinterDetails()
        {
            return POSMachineDTO == null ? new List<POSPrinterDTO>() : StandInRecords.Get<POSPrinterDTO>().Where(x => x.POSMachineId == POSMachineDTO.POSMachineId).ToList();
        }

        /// <summary>The highest numeric transaction number of this POS machine in trx_header.</summary>
        public int GetLastTrxNo(SqlTransaction sqlTransaction)
        {
            object value = new DataAccessHandler().executeScalar("select isnull(max(try_convert(int, trx_no)), 0) from trx_header where POSMachineId = @posMachineId",
                new SqlParameter[] { new SqlParameter("@posMachineId", POSMachineDTO == null ? -1 : POSMachineDTO.POSMachineId) }, sqlTransaction);
            return Convert.ToInt32(value);
        }
    }

    public class POSMachineContainerDTO
    {
        public int POSMachineId { get; set; } = -1;
        public string POSName { get; set; }
        public string Guid { get; set; }
        public int SiteId { get; set; } = -1;
    }

    public static class POSMachineContainerList
    {
        public static POSMachineContainerDTO GetPOSMachineContainerDTOOrDefault(int siteId, string posName)
        {
            return StandInRecords.Get<POSMachineContainerDTO>().FirstOrDefault(x => x.SiteId == siteId && x.POSName == posName);
        }
    }

    /// <summary>A POS task, kept in memory (TaskDTO.json).</summary>
    public class TaskDTO
    {
        public int TaskId { get; set; } = -1;
        public string TaskType { get; set; }
        public List<int> CardIdList { get; set; } = new List<int>();
        public decimal Value { get; set; }
        public int TrxId { get; set; } = -1;
        public int TrxLineId { get; set; } = -1;
        public string Remarks { get; set; }
        public DateTime TaskDate { get; set; }
    }

    /// <summary>POS tasks on cards: each is recorded as a TaskDTO; transfers and consolidations move the card balances.</summary>
    public class TaskProcs
    {
        public enum TaskTypes { SPECIALPRICING, SALESRETURNEXCHANGE }
        private readonly Utilities utilities;
        public TaskProcs(Utilities utilities) { this.utilities = utilities; }

        private bool Record(string taskType, IEnumerable<int> cardIds, decimal value, int trxId, int trxLineId, string remarks)
        {
            StandInRecords.Save(new TaskDTO
            {
                TaskId = StandInRecords.NextId<TaskDTO>(t => t.TaskId), TaskType = taskType, CardIdList = cardIds.ToList(), Value = value,
                TrxId = trxId, TrxLineId = trxLineId, Remarks = remarks, TaskDate = ServerDateTime.Now
            });
            return true;
        }

        public void createTask(int cardId, string taskType, double value, int transferToCardId, int consolidateCardId1, int consolidateCardId2, int consolidateCardId3,
            int attribute1, int trxId, string remarks, SqlTransaction sqlTransaction, int attribute2 = -1, int attribute3 = -1, int attribute4 = -1, int attribute5 = -1,
            int sourceTrxId = -1, int parentTaskId = 0)
        {
            Record(taskType, new[] { cardId, transferToCardId, consolidateCardId1, consolidateCardId2, consolidateCardId3 }.Where(id => id > -1), (decimal)value,
                trxId > -1 ? trxId : sourceTrxId, -1, remarks);
        }

        public bool BalanceTransferWithCreditPlus(int fromCardId, List<int> toCardIdList, decimal credits, decimal bonus, decimal courtesy, decimal tickets, string remarks,
            ref string message, int trxId, int trxLineId, SqlTransaction sqlTransaction)
        {
            return Record("BalanceTransferWithCreditPlus", new[] { fromCardId }.Concat(toCardIdList), credits + bonus + courtesy + tickets, trxId, trxLineId, remarks);
        }

        public void LinkChildCard(int parentCardId, SqlTransaction sqlTransaction, int[] childCardIds)
        {
            Record("LinkChildCard", new[] { parentCardId }.Concat(childCardIds), 0, -1, -1, null);
        }

        /// <summary>Moves the balances of an account into another; the emptied account is invalidated when asked.</summary>
        private static void Move(AccountDTO from, AccountDTO into, bool invalidate, SqlTransaction sqlTransaction)
        {
            into.Credits = (into.Credits ?? 0) + (from.Credits ?? 0); into.Bonus = (into.Bonus ?? 0) + (from.Bonus ?? 0);
            into.Courtesy = (into.Courtesy ?? 0) + (from.Courtesy ?? 0); into.Time = (into.Time ?? 0) + (from.Time ?? 0);
            into.TicketCount = (into.TicketCount ?? 0) + (from.TicketCount ?? 0);
            from.Credits = from.Bonus = from.Courtesy = from.Time = 0;
            from.TicketCount = 0;
            from.ValidFlag = from.ValidFlag && !invalidate;
            from.LastUpdateDate = into.LastUpdateDate = ServerDateTime.Now;
            Accounts.Save(from, sqlTransaction);
        }

        /// <summary>The balances of the first count - 1 cards go to the last of them; false with a message when a card has no account.</summary>
        public bool Consolidate(List<Card> cards, int count, string remarks, ref string message, SqlTransaction sqlTransaction, bool consolidateEntitlements, bool invalidateCards)
        {
            List<AccountDTO> accounts = cards.Take(count).Select(c => Accounts.Get(c.card_id, sqlTransaction)).ToList();
            if (accounts.Contains(null))
            {
                message = "Card " + cards[accounts.IndexOf(null)].CardNumber + " has no account";
                return false;
            }
            accounts.Take(count - 1).ToList().ForEach(a => Move(a, accounts[count - 1], invalidateCards, sqlTransaction));
            Accounts.Save(accounts[count - 1], sqlTransaction);
            return Record("Consolidate", cards.Take(count).Select(c => c.card_id), 0, -1, -1, remarks);
        }

        /// <summary>The account of fromCard moves to the number of toCard, a new account with its customer and balances; fromCard's is invalidated.</summary>
        public bool transferCard(Card fromCard, Card toCard, string remarks, ref string message, SqlTransaction sqlTransaction, int trxId)
        {
            AccountDTO from = Accounts.Get(fromCard.card_id, sqlTransaction);
            if (from == null)
            {
                message = "Card " + fromCard.CardNumber + " has no account";
                return false;
            }
            AccountDTO to = new AccountDTO { TagNumber = toCard.CardNumber, CustomerId = from.CustomerId, FaceValue = from.FaceValue, IssueDate = ServerDateTime.Now,
                ExpiryDate = from.ExpiryDate, PrimaryAccount = from.PrimaryAccount };
            Move(from, to, true, sqlTransaction);
            Accounts.Save(to, sqlTransaction);
            toCard.getCardDetails(to.AccountId, sqlTransaction);
            return Record("transferCard", new[] { fromCard.card_id, toCard.card_id }, 0, trxId, -1, remarks);
        }

        public bool ConvertCreditsForTime(Card card, double credits, int trxId, int trxLineId, bool multiPointConversion, string remarks, ref string message, SqlTransaction sqlTransaction)
        {
            return Record("ConvertCreditsForTime", new[] { card.card_id }, (decimal)credits, trxId, trxLineId, remarks);
        }
    }

    /// <summary>Cards by number: each number is loaded through Card.</summary>
    public class CardUtils
    {
        private readonly Utilities utilities;
        public CardUtils(Utilities utilities) { this.utilities = utilities; }

        public List<Card> GetCardList(List<string> cardNumberList, string cardStatus, SqlTransaction sqlTransaction)
        {
            return cardNumberList.Distinct().Select(n => new Card(n, utilities.FennetixEnv.LoginID, utilities, sqlTransaction)).ToList();
        }
    }

    /// <summary>
    /// The POS printers: nothing reaches a printer here; kitchen printing succeeds without output. The receipt and the tickets
    /// are made as text from the printer's template (POSPrint); the callers pass 303 as the fourth argument, not read here.
    /// </summary>
    public class PrintTransaction
    {
        public PrintTransaction(List<POSPrinterDTO> posPrinterDTOList) { }
        public bool PrintKOT(Meldavel.Fennetix.Transaction.Transaction transaction, ref string message) { return true; }

        /// <summary>The receipt's lines, columns separated by two spaces; null without a template.</summary>
        public string printPosReceipt(Meldavel.Fennetix.Transaction.Transaction transaction, POSPrinterDTO posPrinterDTO, int splitId, int code, int trxLineId, bool isReprint, bool forEmail)
        {
            Printer.ReceiptClass receipt = Printer.POSPrint.PrintReceipt(transaction, posPrinterDTO);
            return receipt == null ? null : string.Join("\n", receipt.ReceiptLines.Select(l => string.Join("  ", l.Data)));
        }

        /// <summary>One text per ticket of the lines whose product the ticket printer prints; null without a template.</summary>
        public List<string> printTickets(Meldavel.Fennetix.Transaction.Transaction transaction, POSPrinterDTO posPrinterDTO, int splitId, int code, int trxLineId, bool isReprint, bool forEmail)
        {
            int index = 0;
            List<Printer.clsTicket> tickets = Printer.POSPrint.GetTickets(posPrinterDTO.PrintTemplateId, transaction,
                transaction.TrxLines.Where(l => l.LineValid && posPrinterDTO.POSPrinterSpecificProductDTOList.Exists(p => p.ProductId == l.ProductID)), ref index);
            return tickets == null ? null : tickets.Select(t => string.Join("\n", t.PrintObjectList.Select(o => o.TextValue))).ToList();
        }
    }

    public class ProgressReport
    {
        public ProgressReport(int percentage, string message) { Percentage = percentage; Message = message; }
        public int Percentage { get; private set; }
        public string Message { get; private set; }
    }

    /// <summary>Card roaming server: not reachable here, so it knows no card.</summary>
    public class RemotingClient
    {
        public string GetServerCard(string cardNumber, int siteId, ref string managerAuth) { return null; }
    }

    public enum MessageLocationFixed { WaitingToContinue, Completed }
}
