// Stand-in for the platform's POS module (Meldavel.Fennetix.POS): POS machines, their printers and
// printer override options and rules from the data folder (POSMachineDTO.json,
// POSMachineContainerDTO.json, POSPrinterDTO.json, POSPrinterOverrideOptionsDTO.json); POS tasks
// (card transfers, consolidations, special pricing, ...) kept in the table tasks (their types in task_type),
// which do their work on the cards' rows: transfers, consolidations (with the cards' entitlements), balance
// transfers from a parent card to its child cards, child card links (table ParentChildCards) and credits
// turned into play time (one minute a credit); a printer stand-in that prints nothing; card lookups through Card; a card-roaming remote client
// that answers nothing. The last transaction number of a POS comes from trx_header (SQL).
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.CardCore;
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

    /// <summary>A POS task, a row of the table tasks; the ids that do not apply are null.</summary>
    public class TaskDTO
    {
        public int TaskId { get; set; } = -1;
        public int TaskTypeId { get; set; } = -1;
        public int? CardId { get; set; }
        public decimal Value { get; set; }
        public int? TrxId { get; set; }
        public int? Attribute1 { get; set; }
        public int? Attribute2 { get; set; }
        public int? TransferToCardId { get; set; }
        public int? ConsolidateCard1 { get; set; }
        public int? ConsolidateCard2 { get; set; }
        public int? ConsolidateCard3 { get; set; }
        public int? ConsolidateCard4 { get; set; }
        public int? ConsolidateCard5 { get; set; }
        public string Remarks { get; set; }
        public DateTime TaskDate { get; set; }
    }

    /// <summary>POS tasks on cards: each is a row of tasks, in the caller's SQL transaction, and does its work on the cards' rows.</summary>
    public class TaskProcs
    {
        public enum TaskTypes { SPECIALPRICING, SALESRETURNEXCHANGE, BALANCETRANSFER, LINKCHILDCARD, CONSOLIDATE, TRANSFERCARD, CONVERTCREDITSFORTIME }
        private static readonly Dictionary<string, string> columns = new Dictionary<string, string>
        {
            { "TaskId", "task_id" }, { "TaskTypeId", "task_type_id" }, { "CardId", "card_id" }, { "Value", "value_loaded" }, { "TransferToCardId", "transfer_to_card_id" },
            { "ConsolidateCard1", "consolidate_card1" }, { "ConsolidateCard2", "consolidate_card2" }, { "ConsolidateCard3", "consolidate_card3" },
            { "ConsolidateCard4", "consolidate_card4" }, { "ConsolidateCard5", "consolidate_card5" }, { "TaskDate", "task_date" }
        };
        private const int MINUTES_PER_CREDIT = 1;
        private readonly Utilities utilities;
        public TaskProcs(Utilities utilities) { this.utilities = utilities; }

        private static int? Id(int id) { return id > -1 ? id : (int?)null; }

        /// <summary>Saves the task as a row of tasks with the id of its type in task_type; a type that is not set up throws.</summary>
        private static bool Record(string taskType, TaskDTO taskDTO, SqlTransaction sqlTransaction)
        {
            object taskTypeId = new DataAccessHandler().executeScalar("select task_type_id from task_type where task_type = @taskType",
                new[] { new SqlParameter("@taskType", taskType) }, sqlTransaction);
            if (taskTypeId == null || taskTypeId == DBNull.Value)
            {
                throw new EntityNotFoundException("Task type " + taskType + " is not set up");
            }
            taskDTO.TaskTypeId = Convert.ToInt32(taskTypeId);
            taskDTO.TaskDate = ServerDateTime.Now;
            StandInTable.Save("tasks", "TaskId", columns, taskDTO, sqlTransaction);
            return true;
        }

        public void createTask(int cardId, string taskType, double value, int transferToCardId, int consolidateCardId1, int consolidateCardId2, int consolidateCardId3,
            int attribute1, int trxId, string remarks, SqlTransaction sqlTransaction, int attribute2 = -1, int attribute3 = -1, int attribute4 = -1, int attribute5 = -1,
            int sourceTrxId = -1, int parentTaskId = 0)
        {
            Record(taskType, new TaskDTO { CardId = Id(cardId), Value = (decimal)value, TransferToCardId = Id(transferToCardId), ConsolidateCard1 = Id(consolidateCardId1),
                ConsolidateCard2 = Id(consolidateCardId2), ConsolidateCard3 = Id(consolidateCardId3), Attribute1 = Id(attribute1), Attribute2 = Id(attribute2),
                TrxId = Id(trxId > -1 ? trxId : sourceTrxId), Remarks = remarks }, sqlTransaction);
        }

        /// <summary>The share of an amount that the card at the index gets when it is split among count cards: whole shares, the rest to the first card.</summary>
        private static decimal Share(decimal amount, int count, int index)
        {
            decimal share = Math.Floor(amount / count);
            return index == 0 ? amount - share * (count - 1) : share;
        }

        /// <summary>
        /// The credits, bonus, courtesy and tickets given leave the parent card and are split among the child cards, each transfer a
        /// task of the transaction; false with a message when a card has no account or the parent has less than it gives.
        /// </summary>
        public bool BalanceTransferWithCreditPlus(int fromCardId, List<int> toCardIdList, decimal credits, decimal bonus, decimal courtesy, decimal tickets, string remarks,
            ref string message, int trxId, int trxLineId, SqlTransaction sqlTransaction)
        {
            AccountDTO from = Accounts.Get(fromCardId, sqlTransaction);
            List<AccountDTO> children = toCardIdList.Select(id => Accounts.Get(id, sqlTransaction)).ToList();
            if (from == null || children.Contains(null))
            {
                message = "Card " + (from == null ? fromCardId : toCardIdList[children.IndexOf(null)]) + " has no account";
                return false;
            }
            if ((from.Credits ?? 0) < credits || (from.Bonus ?? 0) < bonus || (from.Courtesy ?? 0) < courtesy || (from.TicketCount ?? 0) < tickets)
            {
                message = "Card " + from.TagNumber + " has less than it transfers";
                return false;
            }
            from.Credits -= credits; from.Bonus -= bonus; from.Courtesy -= courtesy; from.TicketCount -= (int)tickets;
            from.LastUpdateDate = ServerDateTime.Now;
            Accounts.Save(from, sqlTransaction);
            for (int i = 0; i < children.Count; i++)
            {
                AccountDTO child = children[i];
                child.Credits = (child.Credits ?? 0) + Share(credits, children.Count, i); child.Bonus = (child.Bonus ?? 0) + Share(bonus, children.Count, i);
                child.Courtesy = (child.Courtesy ?? 0) + Share(courtesy, children.Count, i); child.TicketCount = (child.TicketCount ?? 0) + (int)Share(tickets, children.Count, i);
                child.LastUpdateDate = ServerDateTime.Now;
                Accounts.Save(child, sqlTransaction);
                Record(TaskTypes.BALANCETRANSFER.ToString(), new TaskDTO { CardId = fromCardId, TransferToCardId = child.AccountId, Value = Share(credits, children.Count, i),
                    TrxId = Id(trxId), Remarks = remarks }, sqlTransaction);
            }
            return true;
        }

        /// <summary>Each child card gets an active link to the parent (ParentChildCards), in place of a link it had to another parent.</summary>
        public void LinkChildCard(int parentCardId, SqlTransaction sqlTransaction, int[] childCardIds)
        {
            foreach (int childCardId in childCardIds)
            {
                List<ParentChildCardsDTO> links = StandInTable.Select<ParentChildCardsDTO>("ParentChildCards", null, "ChildCardId = @childCardId and IsActive = 1", sqlTransaction,
                    new SqlParameter("@childCardId", childCardId));
                if (links.Exists(l => l.ParentCardId == parentCardId))
                {
                    continue;
                }
                foreach (ParentChildCardsDTO link in links)
                {
                    link.IsActive = false;
                    StandInTable.Save("ParentChildCards", "Id", null, link, sqlTransaction);
                }
                StandInTable.Save("ParentChildCards", "Id", null, new ParentChildCardsDTO(-1, parentCardId, childCardId, true, -1, null), sqlTransaction);
                Record(TaskTypes.LINKCHILDCARD.ToString(), new TaskDTO { CardId = parentCardId, TransferToCardId = childCardId }, sqlTransaction);
            }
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

        /// <summary>The games, credit plus and discounts of an account move to another.</summary>
        private static void MoveEntitlements(AccountDTO from, AccountDTO into, SqlTransaction sqlTransaction)
        {
            new DataAccessHandler().executeUpdateQuery(@"update cardGames set card_id = @into where card_id = @from; update CardCreditPlus set Card_Id = @into where Card_Id = @from;
                update cardDiscounts set card_id = @into where card_id = @from",
                new[] { new SqlParameter("@into", into.AccountId), new SqlParameter("@from", from.AccountId) }, sqlTransaction);
        }

        /// <summary>
        /// The balances of the first count - 1 cards go to the last of them, with their games, credit plus and discounts when
        /// consolidateEntitlements is set; false with a message when a card has no account.
        /// </summary>
        public bool Consolidate(List<Card> cards, int count, string remarks, ref string message, SqlTransaction sqlTransaction, bool consolidateEntitlements, bool invalidateCards)
        {
            List<AccountDTO> accounts = cards.Take(count).Select(c => Accounts.Get(c.card_id, sqlTransaction)).ToList();
            if (accounts.Contains(null))
            {
                message = "Card " + cards[accounts.IndexOf(null)].CardNumber + " has no account";
                return false;
            }
            AccountDTO into = accounts[count - 1];
            foreach (AccountDTO from in accounts.Take(count - 1))
            {
                Move(from, into, invalidateCards, sqlTransaction);
                if (consolidateEntitlements)
                {
                    MoveEntitlements(from, into, sqlTransaction);
                }
            }
            Accounts.Save(into, sqlTransaction);
            List<int?> sources = accounts.Take(count - 1).Select(a => (int?)a.AccountId).Concat(Enumerable.Repeat((int?)null, 5)).ToList();
            return Record(TaskTypes.CONSOLIDATE.ToString(), new TaskDTO { CardId = into.AccountId, ConsolidateCard1 = sources[0], ConsolidateCard2 = sources[1],
                ConsolidateCard3 = sources[2], ConsolidateCard4 = sources[3], ConsolidateCard5 = sources[4], Remarks = remarks }, sqlTransaction);
        }

        /// <summary>The account of fromCard moves to the number of toCard, a new account with its customer, balances and entitlements; fromCard's is invalidated.</summary>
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
            MoveEntitlements(from, to, sqlTransaction);
            toCard.getCardDetails(to.AccountId, sqlTransaction);
            return Record(TaskTypes.TRANSFERCARD.ToString(), new TaskDTO { CardId = fromCard.card_id, TransferToCardId = to.AccountId, TrxId = Id(trxId), Remarks = remarks }, sqlTransaction);
        }

        /// <summary>
        /// The credits given leave the card (found by its number when it is new to the caller) and come back as play time, one
        /// minute a credit; false with a message when the card has no account or fewer credits.
        /// </summary>
        public bool ConvertCreditsForTime(Card card, double credits, int trxId, int trxLineId, bool multiPointConversion, string remarks, ref string message, SqlTransaction sqlTransaction)
        {
            AccountDTO account = card.card_id > -1 ? Accounts.Get(card.card_id, sqlTransaction)
                : Accounts.All(sqlTransaction).FirstOrDefault(a => a.TagNumber == card.CardNumber && a.ValidFlag);
            if (account == null || (account.Credits ?? 0) < (decimal)credits)
            {
                message = "Card " + card.CardNumber + (account == null ? " has no account" : " has fewer than " + credits + " credits");
                return false;
            }
            account.Credits -= (decimal)credits;
            account.Time = (account.Time ?? 0) + (decimal)credits * MINUTES_PER_CREDIT;
            account.LastUpdateDate = ServerDateTime.Now;
            Accounts.Save(account, sqlTransaction);
            card.getCardDetails(account.AccountId, sqlTransaction);
            return Record(TaskTypes.CONVERTCREDITSFORTIME.ToString(), new TaskDTO { CardId = account.AccountId, Value = (decimal)credits, TrxId = Id(trxId), Remarks = remarks }, sqlTransaction);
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
