/*
 * Moves card balances from temporary cards onto tagged cards when an online transaction is
 * executed, and builds receipt and ticket content for a transaction. Execution first checks the
 * paired input lists, verifies temp cards against the roaming server in virtual store mode, and
 * rejects pairs that have queue products. It then consolidates or transfers each pair inside one
 * database transaction and, in virtual store mode, rewrites the transaction's card numbers through
 * a web data handler. Receipt building either reloads the transaction from the database and flags
 * the printed lines, or uses the in-memory newTrx and also produces HTML email bodies. Both paths
 * write their results onto the shared transactionDTO field and resolve printers from a POS machine
 * of the current site.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Meldavel.Core.GenericUtilities;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.TransactionPayment;
using Meldavel.Fennetix.Languages;
using System.Data.SqlClient;
using Meldavel.Fennetix.Site;
using Meldavel.Fennetix.Customer.Accounts;
using Meldavel.Fennetix.Device.Printer;
using Meldavel.Fennetix.Device.PaymentGateway;
using Meldavel.Fennetix.POS;
using Meldavel.Fennetix.User;
using Meldavel.Fennetix.Game;
using Meldavel.Fennetix.Promotions;
using Meldavel.Fennetix.Logging;
using Meldavel.Fennetix.PriceStrategy;
using Meldavel.Fennetix.Printer;
using Meldavel.Fennetix.Achievements;
using Meldavel.Fennetix.Reports;
using System.IO;
using System.Drawing;
using Meldavel.Fennetix.Device;
using Meldavel.Fennetix.KioskCore;

namespace Meldavel.Fennetix.Transaction
{
    /// <summary>
    /// TransactionBL
    /// </summary>
    public partial class TransactionBL
    {
        /// <summary>
        /// Executes the online transaction
        /// </summary>
        /// <param name="utilities">Utilities object</param>
        /// <param name="cardRoamingRemotingClient">card Roaming Remoting Client</param>
        /// <param name="tempCardLines">list of temp card lines</param>
        /// <param name="tagNumbers">list of tag numbers</param>
        public void ExecuteOnlineTransaction(Utilities utilities, RemotingClient cardRoamingRemotingClient, List<TransactionLineDTO> tempCardLines, List<string> tagNumbers)
        {
            log.LogMethodEntry(utilities, tempCardLines, tagNumbers);
            // The two lists are paired by index: tempCardLines[i] is moved onto tagNumbers[i].
            // Null, empty or unequal lists return quietly without an exception. For example, three
            // lines with two tags do nothing.
            if (tempCardLines == null ||
                tagNumbers == null ||
                tempCardLines.Count == 0 || 
                tempCardLines.Count != tagNumbers.Count)
            {
                log.LogMethodExit(null, "Lines to be executed is empty.");
                return;
            }

            // The roaming server check runs before any database work, so a temp card the server
            // does not confirm stops the run before the SQL transaction is opened.
            if (IsVirtualStore())
            {
                DownloadTempCards(cardRoamingRemotingClient, utilities.FennetixEnv.SiteId, tempCardLines);
            }

            // A queue product on any pair throws here, before the transaction starts, so no card
            // has been touched yet.
            CheckQueueProducts(tempCardLines, tagNumbers);

            // Every consolidate and transfer in the loop uses this one SQL transaction.
            // EndTransaction is reached only after all lines and the virtual store update succeed,
            // and any exception thrown inside the block skips it.
            using (FennetixDBTransaction fennetixSqlTransaction = new FennetixDBTransaction())
            {
                fennetixSqlTransaction.BeginTransaction();
                TaskProcs TaskProcs = new TaskProcs(utilities);
                CardUtils cardUtils = new CardUtils(utilities);
                // One batch lookup loads every non-blank temp card number plus every tag number,
                // so the loop can find cards in memory instead of querying once per line.
                List<string> cardNumberList = tempCardLines.Where(tl => !string.IsNullOrWhiteSpace(tl.CardNumber)).Select(tl => tl.CardNumber).ToList();
                cardNumberList.AddRange(tagNumbers);
                List<Card> cardDTOList = cardUtils.GetCardList(cardNumberList, "", fennetixSqlTransaction.SQLTrx);
                for (int i = 0; i < tempCardLines.Count; i++)
                {
                    TransactionLineDTO tempCardLine = tempCardLines[i];
                    string tagNumber = tagNumbers[i];
                    // A line whose temp card already is the tag card has nothing to move and is
                    // skipped.
                    if (tempCardLine.CardNumber == tagNumber)
                    {
                        continue;
                    }
                    Card tempCard = cardDTOList.Find(cardObject => cardObject.CardNumber == tempCardLine.CardNumber);
                    // A temp card still in NEW status aborts the whole run with message 1684.
                    // Moves done earlier in this loop are then left without EndTransaction.
                    if (tempCard.CardStatus.Equals("NEW"))
                    {
                        string message = MessageContainerList.GetMessage(utilities.ExecutionContext, 1684, tempCardLine.CardNumber);
                        log.LogMethodExit(null, "Throwing Exception - " + message);
                        throw new Exception(message);
                    }
                    Card tagCard = cardDTOList.Find(cardObject => cardObject.CardNumber == tagNumber);
                    // When the same tag number already appeared at an earlier index, that earlier
                    // iteration has already worked on this card, so it is re-read through the open
                    // SQL transaction instead of using the copy loaded before the loop. For
                    // example, with tags [A, A], card A is reloaded at i = 1.
                    if (SameCardIsAlreadyUsed(tagNumber, i, tagNumbers))
                    {
                        List<Card> findcardList = cardUtils.GetCardList(new List<string>() { tagNumber }, "", fennetixSqlTransaction.SQLTrx);
                        if (findcardList != null && findcardList.Any())
                        {
                            tagCard = findcardList[0];
                        }
                    }
                    // An ISSUED tag card is consolidated with the temp card, passed in the order
                    // temp then tag. Any other status goes through transferCard instead. Either
                    // call returning false throws the message it filled through ref.
                    if (tagCard.CardStatus == "ISSUED")
                    {
                        List<Card> cardObjectList = new List<Card>() { tempCard, tagCard };
                        string message = string.Empty;
                        if (!TaskProcs.Consolidate(cardObjectList, 2, "Execute Transaction", ref message, fennetixSqlTransaction.SQLTrx, true, true))
                        {
                            log.LogMethodExit(false, "Throwing Exception - " + message);
                            throw new Exception(message);
                        }
                    }
                    else
                    {
                        string message = string.Empty;
                        // In virtual store mode the transfer is recorded against transaction id
                        // -1. Otherwise it uses the id of the current transactionDTO.
                        if (!TaskProcs.transferCard(tempCard, tagCard, "Execute Transaction", ref message, fennetixSqlTransaction.SQLTrx, IsVirtualStore() ? -1 : transactionDTO.TransactionId))
                        {
                            log.LogMethodExit(false, "Throwing Exception - " + message);
                            throw new Exception(message);
                        }

                    }
                }

                // This update runs before EndTransaction, so a failure here also leaves the card
                // moves above without EndTransaction.
                if (IsVirtualStore())
                {
                    UpdateVirtualStoreTransaction(tempCardLines, tagNumbers);
                }

                fennetixSqlTransaction.EndTransaction();
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Scans only the positions before indexValue for the same tag number. For tags [X, Y, X],
        /// index 2 returns true. Index 0 returns false because the loop never runs.
        /// </summary>
        private bool SameCardIsAlreadyUsed(string tagNumber, int indexValue, List<string> tagNumberList)
        {
            log.LogMethodEntry(tagNumber, indexValue, tagNumberList);
            bool isCardUsed = false;
            for (int i = 0; i < indexValue; i++)
            {
                if (tagNumberList[i] == tagNumber)
                {
                    isCardUsed = true;
                    break;
                }
            }

            log.LogMethodExit(isCardUsed);
            return isCardUsed;
        }

        /// <summary>
        /// Works on a copy of transactionDTO, so the field itself is left unchanged. Each temp card
        /// number in the copy's lines is replaced by its tag number, and the copy is saved once
        /// after the loop through the web data handler for the virtual site.
        /// </summary>
        private void UpdateVirtualStoreTransaction(List<TransactionLineDTO> tempCardLines, List<string> tagNumbers)
        {
            log.LogMethodEntry(tempCardLines, tagNumbers);
            TransactionDTO transactionDTOCopy = new TransactionDTO(transactionDTO);
            for (int i = 0; i < tempCardLines.Count; i++)
            {
                TransactionLineDTO tempCardLine = tempCardLines[i];
                string tagNumber = tagNumbers[i];
                // Lines are matched by their current CardNumber. A line already renamed in an
                // earlier iteration now carries a tag number and no longer matches its old temp
                // number.
                List<TransactionLineDTO> transactionLineDTOList = transactionDTOCopy.TransactionLinesDTOList.Where(x => x.CardNumber == tempCardLine.CardNumber).ToList();
                // A temp card with no line in the transaction throws message 2416 before anything
                // is saved.
                if (!transactionLineDTOList.Any())
                {
                    string message = MessageContainerList.GetMessage(executionContext, 2416, tempCardLine.CardNumber);
                    log.LogMethodExit("Throwing exception - " + message);
                    throw new Exception(message);
                }
                transactionDTOCopy.IsChanged = true;
                AccountListBL accountListBL = new AccountListBL(executionContext);
                List<KeyValuePair<AccountDTO.SearchByParameters, string>> searchParameters = new List<KeyValuePair<AccountDTO.SearchByParameters, string>>();
                searchParameters.Add(new KeyValuePair<AccountDTO.SearchByParameters, string>(AccountDTO.SearchByParameters.CARD_NUMBER, tagNumber));
                searchParameters.Add(new KeyValuePair<AccountDTO.SearchByParameters, string>(AccountDTO.SearchByParameters.PRIMARY_CARD, "Y"));
                searchParameters.Add(new KeyValuePair<AccountDTO.SearchByParameters, string>(AccountDTO.SearchByParameters.CARD_EXPIRED, "N"));
                // Looks for a primary, unexpired account on the tag card. When none is found, each
                // line's CardGuid keeps its previous value and only the card number changes.
                List<AccountDTO> accountDTOList = accountListBL.GetAccountDTOList(searchParameters);
                foreach (TransactionLineDTO transactionLineDTO in transactionLineDTOList)
                {
                    transactionLineDTO.CardNumber = tagNumber;
                    if (accountDTOList != null && accountDTOList.Count > 0)
                    {
                        transactionLineDTO.CardGuid = accountDTOList[0].Guid;
                    }
                }
                log.LogMethodExit();
            }
            // SaveTransaction and IsChanged are set on the copy before it is handed to
            // UpdateTransaction.
            transactionDTOCopy.SaveTransaction = true;
            TransactionWebDataHandler transactionWebDataHandler = new TransactionWebDataHandler(executionContext, GetVirtualSiteId());
            transactionWebDataHandler.UpdateTransaction(transactionDTOCopy);
        }

        /// <summary>
        /// Asks the data handler about each temp/tag pair by index. The first pair with a queue
        /// product throws message 495 with the tag number appended in brackets, for example "...
        /// [TAG1]".
        /// </summary>
        private void CheckQueueProducts(List<TransactionLineDTO> tempCardLines, List<string> tagNumbers)
        {
            TransactionDataHandler transactionDataHandler = new TransactionDataHandler();
            for (int i = 0; i < tempCardLines.Count; i++)
            {
                if (transactionDataHandler.IsQueueProductExists(tempCardLines[i].CardNumber, tagNumbers[i]))
                {
                    string message = MessageContainerList.GetMessage(executionContext, 495) + " [" + tagNumbers[i] + "]";
                    log.LogMethodExit(null, "Throwing Exception - " + message);
                    throw new Exception(message);
                }
            }
        }

        /// <summary>
        /// Needs a remoting client and throws message 2417 without one. For each temp line, the
        /// server is asked for the card by number at this site.
        /// </summary>
        private void DownloadTempCards(RemotingClient cardRoamingRemotingClient, int siteId, List<TransactionLineDTO> tempCardLines)
        {
            log.LogMethodEntry(cardRoamingRemotingClient, tempCardLines);
            if (cardRoamingRemotingClient == null)
            {
                string message = MessageContainerList.GetMessage(executionContext, 2417);
                log.LogMethodExit("Throwing exception - " + message);
                throw new Exception(message);
            }
            foreach (var tempCardLine in tempCardLines)
            {
                // managerAuth is reset for every line, and its returned value is not read
                // afterwards.
                string managerAuth = string.Empty;
                string actualCardNumber;
                try
                {
                    actualCardNumber = cardRoamingRemotingClient.GetServerCard(tempCardLine.CardNumber, siteId, ref managerAuth);
                }
                catch (Exception ex)
                {
                    string message = MessageContainerList.GetMessage(executionContext, 2415);
                    log.Error(message, ex);
                    log.LogMethodExit(null, "Throwing Exception - " + message);
                    throw new Exception(message, ex);
                }
                // The server must return exactly the requested number. Any other value, including
                // null, throws message 2414 for that card.
                if (actualCardNumber != tempCardLine.CardNumber)
                {
                    string message = MessageContainerList.GetMessage(executionContext, 2414, tempCardLine.CardNumber);
                    log.LogMethodExit(null, "Throwing Exception - " + message);
                    throw new Exception(message);
                }
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Method to build transaction with print details
        /// </summary>
        /// <param name="utilities">Utilities object</param>
        /// <param name="selectedLineDTO">List of TransactionLineDTO</param>
        public void BuildTransactionWithPrintDetails(Utilities utilities, List<TransactionLineDTO> selectedLineDTO = null)
        {
            log.LogMethodEntry(utilities, selectedLineDTO);
            try
            {
                TransactionUtils trxUtils = new TransactionUtils(utilities);
                // Reloads the transaction from the database by the id on transactionDTO instead of
                // using an in-memory transaction, so LineValid is recomputed below.
                Transaction trxObj = trxUtils.CreateTransactionFromDB(transactionDTO.TransactionId, utilities, false, false);
                if (trxObj != null && trxObj.TrxLines != null && trxObj.TrxLines.Any())
                {
                    foreach (Transaction.TransactionLine tl in trxObj.TrxLines)
                    {
                        // Line selection works like this. When selectedLineDTO is given, lines
                        // whose Guid is not in it are invalid. Every other line is valid only if
                        // its receipt is not yet printed and its card number does not start with
                        // "T". For example, an unprinted "T100" is invalid, an unprinted line with
                        // no card is valid, and any printed line is invalid.
                        if (selectedLineDTO != null && !selectedLineDTO.Exists(line => line.Guid == tl.Guid))
                        {
                            tl.LineValid = false;
                        }
                        else
                        {
                            if (String.IsNullOrEmpty(tl.CardNumber))
                            {
                                tl.LineValid = !tl.ReceiptPrinted;
                            }
                            else
                            {
                                tl.LineValid = (!tl.CardNumber.StartsWith("T")) && (!tl.ReceiptPrinted);
                            }
                        }
                    }
                    // With no valid line left, the method returns without an error and without
                    // setting ReceiptDTO or tickets.
                    if (!trxObj.TrxLines.Any(x => x.LineValid == true))
                    {
                        log.LogMethodExit(null, "No cards to print");
                        return;
                    }
                    trxObj.TransactionInfo.createTransactionInfo(trxObj.Trx_id);
                    // The POS machine is searched by site and POS type "1" only, and the first
                    // machine returned supplies the printers.
                    List<KeyValuePair<POSMachineDTO.SearchByPOSMachineParameters, string>> searchPOSParameters = new List<KeyValuePair<POSMachineDTO.SearchByPOSMachineParameters, string>>();
                    searchPOSParameters.Add(new KeyValuePair<POSMachineDTO.SearchByPOSMachineParameters, string>(POSMachineDTO.SearchByPOSMachineParameters.SITE_ID, executionContext.GetSiteId().ToString()));
                    searchPOSParameters.Add(new KeyValuePair<POSMachineDTO.SearchByPOSMachineParameters, string>(POSMachineDTO.SearchByPOSMachineParameters.POS_TYPE, "1"));
                    POSMachineList posMachines = new POSMachineList(executionContext);
                    List<POSMachineDTO> posMachineList = posMachines.GetAllPOSMachines(searchPOSParameters);
                    POSMachines posMachineBL = new POSMachines(executionContext, posMachineList[0].POSMachineId);
                    List<POSPrinterDTO> posPrintersDTOList = posMachineBL.PopulatePrinterDetails();
                    log.Debug("POS Machine: " + posMachineBL.POSMachineDTO.POSName);
                    log.Debug("posPrintersDTOList : " + posPrintersDTOList);
                    // A machine with no printers throws message 2413 with the machine name.
                    if (posPrintersDTOList == null || posPrintersDTOList.Any() == false)
                    {
                        log.Debug("posPrintersDTOList == null");
                        string message1 = MessageContainerList.GetMessage(executionContext, 2413, posMachineList[0].POSName);
                        throw new Exception(message1);
                    }
                    // The first receipt printer and the first ticket printer are picked. Only the
                    // receipt printer is required; a missing ticket printer just skips ticket
                    // building.
                    POSPrinterDTO receiptPrinterDTO = posPrintersDTOList.FirstOrDefault(x => x.PrinterDTO.PrinterType == PrinterDTO.PrinterTypes.RECEIPT);
                    POSPrinterDTO ticketingPrinterDTO = posPrintersDTOList.FirstOrDefault(x => x.PrinterDTO.PrinterType == PrinterDTO.PrinterTypes.TICKET);
                    if (receiptPrinterDTO == null)
                    {
                        log.Debug("receiptPrinterDTO == null");
                        string message1 = MessageContainerList.GetMessage(executionContext, 2413, posMachineList[0].POSName);
                        throw new Exception(message1);
                    }
                    // The rendered receipt is converted into a ReceiptDTO on transactionDTO. A
                    // null result throws message 2412 with the transaction id.
                    Meldavel.Fennetix.Printer.ReceiptClass receiptContent = POSPrint.PrintReceipt(trxObj, receiptPrinterDTO);
                    if (receiptContent != null)
                    {
                        transactionDTO.ReceiptDTO = CreateReceiptDTOFromReceiptClass(receiptContent);
                    }
                    else
                    {
                        string message = MessageContainerList.GetMessage(executionContext, 2412, transactionDTO.TransactionId);
                        throw new Exception(message);
                    }
                    if (ticketingPrinterDTO != null)
                    {
                        // TrxLines is temporarily replaced for each ticket printer in the loop
                        // below, so the full list is saved here and restored afterwards. The
                        // receipt-printed marking at the end then covers all lines.
                        List<Transaction.TransactionLine> originalTransactionLines = new List<Transaction.TransactionLine>();
                        originalTransactionLines.AddRange(trxObj.TrxLines);
                        // Called before the loop that reads EligibleTrxLinesPrinterMapperList, and
                        // given all printers of the machine.
                        trxObj.GetPrintableTransactionLines(posPrintersDTOList);
                        List<TicketPrinterMapDTO> ticketsPrinterMapList = new List<TicketPrinterMapDTO>();
                        foreach (Transaction.EligibleTrxLinesPrinterMapper posPrinterMapper in trxObj.EligibleTrxLinesPrinterMapperList)
                        {
                            // Only mappings to ticket printers produce tickets here. Receipt or
                            // other printer mappings are ignored.
                            if (posPrinterMapper.POSPrinterDTO.PrinterDTO.PrinterType == PrinterDTO.PrinterTypes.TICKET)
                            {
                                int indx = 0;
                                int templateId = posPrinterMapper.POSPrinterDTO.PrintTemplateId;
                                // The template comes from the printer mapping and is replaced by
                                // the override rule's template when GetTemplateId returns a value
                                // above -1. The override is looked up against the first ticket
                                // printer, not the mapper's own printer.
                                if (trxObj.TrxPOSPrinterOverrideRulesDTOList != null && trxObj.TrxPOSPrinterOverrideRulesDTOList.Any())
                                {
                                    TrxPOSPrinterOverrideRulesListBL overrideRuleList = new TrxPOSPrinterOverrideRulesListBL(executionContext);
                                    int printTemplateId = overrideRuleList.GetTemplateId(trxObj.TrxPOSPrinterOverrideRulesDTOList, ticketingPrinterDTO);
                                    if (printTemplateId > -1)
                                    {
                                        templateId = printTemplateId;
                                    }
                                }
                                trxObj.TrxLines.Clear();
                                trxObj.TrxLines.AddRange(posPrinterMapper.TrxLines);
                                log.Debug("Printer is " + posPrinterMapper.POSPrinterDTO.PrinterName + ". Count of Trx Lines: " + posPrinterMapper.TrxLines.Count);
                                // indx starts at 0 for each printer and is passed by ref to
                                // getTickets. Only that printer's lines are in TrxLines at this
                                // point.
                                List<Printer.clsTicket> ticketContentList = POSPrint.getTickets(templateId, trxObj, ref indx);
                                if (ticketContentList != null)
                                {
                                    List<TicketDTO> ticketDTOList = CreateTicketDTOFromClsTicket(ticketContentList);
                                    ticketsPrinterMapList.Add(new TicketPrinterMapDTO(ticketDTOList, posPrinterMapper.POSPrinterDTO));
                                }
                            }
                        }
                        log.Debug("Ticket Print Map List: " + ticketsPrinterMapList.Count);
                        // The ticket map list is replaced on each call, but only when a ticket
                        // printer exists. Without one, any earlier list on transactionDTO stays as
                        // it was.
                        transactionDTO.TicketPrinterMapDTOList = new List<TicketPrinterMapDTO>();
                        transactionDTO.TicketPrinterMapDTOList.AddRange(ticketsPrinterMapList);
                        trxObj.TrxLines.Clear();
                        trxObj.TrxLines.AddRange(originalTransactionLines);
                    }
                    // Only lines that passed the selection above are flagged, and
                    // updateTrxLinesReceiptPrintedStatus is then called on the transaction.
                    // Because this method reloads from the database, the ReceiptPrinted test above
                    // depends on that update.
                    foreach (Transaction.TransactionLine tl in trxObj.TrxLines)
                    {
                        if (tl.LineValid)
                        {
                            tl.ReceiptPrinted = true;
                        }
                    }
                    trxObj.updateTrxLinesReceiptPrintedStatus();
                }
                else
                {
                    // A transaction that could not be loaded or has no lines throws message 2411
                    // with the transaction id.
                    string message = MessageContainerList.GetMessage(executionContext, 2411, transactionDTO.TransactionId);
                    throw new Exception(message);
                }
            }
            catch (Exception ex)
            {
                log.Error("Error occured while building transaction with print details", ex);
                log.LogMethodExit(null, "Throwing Exception - " + ex.Message);
                throw;
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Builds the transaction receipt and tickets
        /// </summary>
        /// <param name="buildReceipt">if passed true build receipt</param>
        /// <param name="buildTickets">if passed true build tickets</param>
        public void BuildTransactionReceiptAndTickets(bool buildReceipt, bool buildTickets)
        {
            log.LogMethodEntry(buildReceipt, buildTickets);
            try
            {
                // Uses the in-memory newTrx and its existing LineValid flags. Unlike the database
                // path above, it neither recomputes validity nor marks lines as printed.
                if (newTrx != null && newTrx.TrxLines != null && newTrx.TrxLines.Any())
                {
                    if (!newTrx.TrxLines.Any(x => x.LineValid == true))
                    {
                        log.LogMethodExit(null, "No cards to print");
                        return;
                    }
                    newTrx.TransactionInfo.createTransactionInfo(newTrx.Trx_id);
                    List<KeyValuePair<POSMachineDTO.SearchByPOSMachineParameters, string>> searchPOSParameters = new List<KeyValuePair<POSMachineDTO.SearchByPOSMachineParameters, string>>();
                    searchPOSParameters.Add(new KeyValuePair<POSMachineDTO.SearchByPOSMachineParameters, string>(POSMachineDTO.SearchByPOSMachineParameters.SITE_ID, executionContext.GetSiteId().ToString()));
                    searchPOSParameters.Add(new KeyValuePair<POSMachineDTO.SearchByPOSMachineParameters, string>(POSMachineDTO.SearchByPOSMachineParameters.POS_TYPE, "1"));
                    // The machine name is taken from transactionDTO.PosMachine, or from this
                    // computer's name when that is empty. If no machine matches, the search is
                    // retried with this computer's name, and message 1743 is thrown if that also
                    // fails. For example, PosMachine "KIOSK1" with no match falls back to
                    // Environment.MachineName. When PosMachine is empty, the retry repeats the
                    // same search.
                    searchPOSParameters.Add(new KeyValuePair<POSMachineDTO.SearchByPOSMachineParameters, string>(POSMachineDTO.SearchByPOSMachineParameters.POS_MACHINE, String.IsNullOrEmpty(transactionDTO.PosMachine) ? Environment.MachineName : transactionDTO.PosMachine));
                    POSMachineList posMachines = new POSMachineList(executionContext);
                    List<POSMachineDTO> posMachineList = posMachines.GetAllPOSMachines(searchPOSParameters);
                    if (posMachineList == null || posMachineList.Any() == false)
                    {
                        searchPOSParameters = new List<KeyValuePair<POSMachineDTO.SearchByPOSMachineParameters, string>>();
                        searchPOSParameters.Add(new KeyValuePair<POSMachineDTO.SearchByPOSMachineParameters, string>(POSMachineDTO.SearchByPOSMachineParameters.SITE_ID, executionContext.GetSiteId().ToString()));
                        searchPOSParameters.Add(new KeyValuePair<POSMachineDTO.SearchByPOSMachineParameters, string>(POSMachineDTO.SearchByPOSMachineParameters.POS_TYPE, "1"));
                        searchPOSParameters.Add(new KeyValuePair<POSMachineDTO.SearchByPOSMachineParameters, string>(POSMachineDTO.SearchByPOSMachineParameters.POS_MACHINE, Environment.MachineName));
                        posMachineList = posMachines.GetAllPOSMachines(searchPOSParameters);
                        if (posMachineList == null || posMachineList.Any() == false)
                        {
                            string message1 = MessageContainerList.GetMessage(executionContext, 1743, Environment.MachineName);
                            log.Error(message1);
                            throw new Exception(message1);
                        }
                    }

                    POSMachines posMachineBL = new POSMachines(executionContext, posMachineList[0].POSMachineId);
                    List<POSPrinterDTO> posPrintersDTOList = posMachineBL.PopulatePrinterDetails();
                    // Unlike the database path, these errors are logged here before the exception
                    // is thrown.
                    if (posPrintersDTOList == null || posPrintersDTOList.Any() == false)
                    {
                        string message1 = MessageContainerList.GetMessage(executionContext, 2413, posMachineList[0].POSName);
                        log.Error(message1);
                        throw new Exception(message1);
                    }
                    POSPrinterDTO receiptPrinterDTO = posPrintersDTOList.FirstOrDefault(x => x.PrinterDTO.PrinterType == PrinterDTO.PrinterTypes.RECEIPT);
                    POSPrinterDTO ticketingPrinterDTO = posPrintersDTOList.FirstOrDefault(x => x.PrinterDTO.PrinterType == PrinterDTO.PrinterTypes.TICKET);
                    // PrintTransaction gets the whole printer list, while the receipt and ticket
                    // printers below are passed to it explicitly.
                    PrintTransaction printTransaction = new PrintTransaction(posPrintersDTOList);
                    // A receipt printer is required only when a receipt is requested. A missing
                    // ticket printer silently skips tickets.
                    if (receiptPrinterDTO == null && buildReceipt)
                    {
                        string message1 = MessageContainerList.GetMessage(executionContext, 2413, posMachineList[0].POSName);
                        throw new Exception(message1);
                    }
                    if (buildReceipt)
                    {
                        // The chained assignment writes the same receipt text to both
                        // newTrx.TransactionDTO and transactionDTO. The HTML body is then
                        // generated from the template named by the ONLINE_RECEIPT_EMAIL_TEMPLATE
                        // default.
                        newTrx.TransactionDTO.Receipt = transactionDTO.Receipt = printTransaction.printPosReceipt(newTrx, receiptPrinterDTO, -1, 303, -1, false, true);
                        newTrx.TransactionDTO.ReceiptHTML = transactionDTO.ReceiptHTML = GenerateReceiptEMailFromTemplate(newTrx.Utilities.getFennetixDefaults("ONLINE_RECEIPT_EMAIL_TEMPLATE"));
                    }
                    if (ticketingPrinterDTO != null && buildTickets)
                    {
                        List<string> ticketPrintContentList = printTransaction.printTickets(newTrx, ticketingPrinterDTO, -1, 303, -1, false, true);
                        // Only the first element of the returned ticket content is kept. An empty
                        // or null list leaves both Tickets and TicketsHTML unset.
                        if (ticketPrintContentList != null && ticketPrintContentList.Any())
                        {
                            newTrx.TransactionDTO.Tickets = transactionDTO.Tickets = ticketPrintContentList[0];
                            // The ticket email is generated from the template named by the
                            // ONLINE_TICKETS_B2C_EMAIL_TEMPLATE default, after Tickets has been
                            // assigned.
                            newTrx.TransactionDTO.TicketsHTML = transactionDTO.TicketsHTML = GenerateTicketEMailFromTemplate(newTrx.Utilities.getFennetixDefaults("ONLINE_TICKETS_B2C_EMAIL_TEMPLATE"));
                        }
                    }
                }
                else
                {
                    string message = MessageContainerList.GetMessage(executionContext, 2411, transactionDTO.TransactionId);
                    throw new Exception(message);
                }
            }
            catch (Exception ex)
            {
                log.Error("Error occured while building transaction with print details", ex);
                log.LogMethodExit(null, "Throwing Exception - " + ex.Message);
                throw;
            }
            log.LogMethodExit();
        }

        /// <summary>
        /// Creates the receipt DTO from receipt class.
        /// </summary>
        /// <param name="content">Receipt Content</param>
        private ReceiptDTO CreateReceiptDTOFromReceiptClass(Meldavel.Fennetix.Printer.ReceiptClass content)
        {
            // Copies the first TotalLines lines by index, field by field. This depends on the
            // ReceiptDTO constructor providing at least that many entries in ReceiptLines.
            log.LogMethodEntry(content);
            int totalLines = content.TotalLines;
            ReceiptDTO receiptDTO = new ReceiptDTO(totalLines);
            for (int i = 0; i < totalLines; i++)
            {
                ReceiptClass.line receiptLine = content.ReceiptLines[i];
                ReceiptDTO.line receiptDTOLine = receiptDTO.ReceiptLines[i];
                receiptDTOLine.Alignment = receiptLine.Alignment;
                // The barcode image becomes a PNG base64 string, and its Tag becomes text. Both
                // end up empty when there is no barcode, so a line without a barcode produces two
                // empty strings.
                receiptDTOLine.BarCodeBase64 = ConvertImageToBase64String(receiptLine.BarCode);
                receiptDTOLine.BarCodeTag = (receiptLine.BarCode != null && receiptLine.BarCode.Tag != null) ? receiptLine.BarCode.Tag.ToString() : string.Empty;
                receiptDTOLine.CancelledLine = receiptLine.CancelledLine;
                receiptDTOLine.colCount = receiptLine.colCount;
                receiptDTOLine.Data = receiptLine.Data;
                receiptDTOLine.LineFont = receiptLine.LineFont;
                receiptDTOLine.LineHeight = receiptLine.LineHeight;
                receiptDTOLine.LineId = receiptLine.LineId;
                receiptDTOLine.TemplateSection = receiptLine.TemplateSection;
            }
            // TotalLines is set again after the copy, to the same count that was passed to the
            // constructor.
            receiptDTO.TotalLines = totalLines;
            log.LogMethodExit(receiptDTO);
            return receiptDTO;
        }

        /// <summary>
        /// Converts image to base 64 string
        /// </summary>
        /// <param name="image">Image to convert</param>
        private string ConvertImageToBase64String(Image image)
        {
            // A null image gives an empty string. A failed save is only logged and also returns an
            // empty string, so the caller cannot tell a failed conversion from a missing barcode.
            if (image == null)
            {
                return string.Empty;
            }
            string barCodeBase64 = string.Empty;
            try
            {
                // The PNG bytes are written to a memory stream and read back with ToArray before
                // the stream is disposed.
                using (MemoryStream barCodeMS = new MemoryStream())
                {
                    image.Save(barCodeMS, System.Drawing.Imaging.ImageFormat.Png);
                    barCodeBase64 = Convert.ToBase64String(barCodeMS.ToArray());
                }
            }
            catch (Exception ex)
            {
                log.Error("Error occured while converting image to base 64 string", ex);
            }
            return barCodeBase64;
        }

        /// <summary>
        /// Thin logging wrapper around the generic base64-to-image converter, with no handling of
        /// its own for empty or invalid input.
        /// </summary>
        private Image ConvertBase64StringToImage(string base64String)
        {
            log.LogMethodEntry();
            Image img = GenericUtils.ConvertBase64StringToImage(base64String);
            log.LogMethodExit();
            return img;
        }

        /// <summary>
        /// Creates the ticket DTO from clsTicket
        /// </summary>
        /// <param name="contentList">ticket content list</param>
        private List<TicketDTO> CreateTicketDTOFromClsTicket(List<clsTicket> contentList)
        {
            // Converts each ticket and its Backside with the same helper and keeps the input
            // order. The only shown caller passes the list only after checking it is not null.
            log.LogMethodEntry(contentList);
            List<TicketDTO> ticketDTOList = new List<TicketDTO>();
            foreach (clsTicket clsTicket in contentList)
            {
                TicketDTO ticketDTO = GetTicketDTOFromClsTicket(clsTicket);
                ticketDTO.Backside = GetTicketDTOFromClsTicket(clsTicket.Backside);
                ticketDTOList.Add(ticketDTO);
            }
            log.LogMethodExit(ticketDTOList);
            return ticketDTOList;
        }
    }
}
