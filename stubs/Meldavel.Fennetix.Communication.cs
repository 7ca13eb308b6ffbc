// Stand-in for the platform's communication module (Meldavel.Fennetix.Communication): e-mail
// templates from the data folder (EmailTemplateDTO.json) and security tokens in the table
// SecurityTokens (StandInTable), so that a later run finds a token again; the messaging host (e-mail, SMS) is not reachable here:
// purchase and subscription events send nothing. A transaction's e-mail is its template with the
// @placeholders filled: the transaction's values, @Lines (a row per line) and the @Receipt and
// @Tickets the POS built for it. A transaction event's message (the purchase message) is built from the e-mail template named
// after the event and kept in memory as a MessagingRequestDTO, unsent.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Meldavel.Core.Utilities;

namespace Meldavel.Fennetix.Communication
{
    public class MessagingClientDTO
    {
        public enum MessagingChanelType { NONE }
    }

    public enum FennetixFunctionEvents { ONPURCHASESAVE, ONSUBSCRIPTIONPURCHASE }

    public class EmailTemplateDTO
    {
        public enum SearchByParameters { CODE, SITE_ID }
        public int EmailTemplateId { get; set; } = -1;
        public string Name { get; set; }
        public string EmailTemplate { get; set; }
        public int SiteId { get; set; } = -1;
    }

    public class EmailTemplateListBL
    {
        public EmailTemplateListBL(ExecutionContext executionContext) { }

        public List<EmailTemplateDTO> GetEmailTemplateDTOList(List<KeyValuePair<EmailTemplateDTO.SearchByParameters, string>> searchParameters, SqlTransaction sqlTransaction = null)
        {
            IEnumerable<EmailTemplateDTO> result = StandInRecords.Get<EmailTemplateDTO>();
            foreach (KeyValuePair<EmailTemplateDTO.SearchByParameters, string> parameter in searchParameters)
            {
                string value = parameter.Value;
                switch (parameter.Key)
                {
                    case EmailTemplateDTO.SearchByParameters.CODE: result = result.Where(x => x.Name == value); break;
                    case EmailTemplateDTO.SearchByParameters.SITE_ID: result = result.Where(x => value == "-1" || x.SiteId.ToString() == value); break;
                }
            }
            return result.ToList();
        }
    }

    /// <summary>A transaction's e-mail from its template.</summary>
    public class TransactionEmailTemplatePrint
    {
        private readonly EmailTemplateDTO template;
        private readonly Meldavel.Fennetix.Transaction.Transaction transaction;

        public TransactionEmailTemplatePrint(ExecutionContext executionContext, Utilities utilities, int emailTemplateId, Meldavel.Fennetix.Transaction.Transaction transaction)
        {
            template = StandInRecords.Get<EmailTemplateDTO>().First(t => t.EmailTemplateId == emailTemplateId);
            this.transaction = transaction;
        }

        public string GenerateEmailTemplateContent(bool forTickets)
        {
            string lines = string.Join("<br/>", transaction.TrxLines.Where(l => l.LineValid).Select(l => Printer.PrintTemplateValues.Fill("@Product x @Quantity: @Amount", transaction, l)));
            return Printer.PrintTemplateValues.Fill((template.EmailTemplate ?? "").Replace("@Lines", lines)
                .Replace("@Receipt", transaction.TransactionDTO.Receipt).Replace("@Tickets", transaction.TransactionDTO.Tickets), transaction);
        }

        public string GenerateTicketEmailTemplateContent() { return GenerateEmailTemplateContent(true); }
    }

    /// <summary>A message of an event for the messaging host, kept in memory: the host is not reachable here, so it is never sent.</summary>
    public class MessagingRequestDTO
    {
        public int Id { get; set; } = -1;
        public string EventName { get; set; }
        public string MessageType { get; set; }
        public int TransactionId { get; set; } = -1;
        public int CustomerId { get; set; } = -1;
        public string ToEmail { get; set; }
        public string Body { get; set; }
    }

    /// <summary>
    /// A transaction's event message: its body is the override content, else the e-mail template named after the event filled with
    /// the transaction (none without that template), addressed to the transaction's customer and kept as a MessagingRequestDTO.
    /// </summary>
    public class TransactionEventsBL
    {
        private readonly ExecutionContext executionContext;
        private readonly FennetixFunctionEvents fennetixFunctionEvent;
        private readonly Meldavel.Fennetix.Transaction.Transaction transaction;

        public TransactionEventsBL(ExecutionContext executionContext, Utilities utilities, FennetixFunctionEvents fennetixFunctionEvent, Meldavel.Fennetix.Transaction.Transaction transaction,
            object receiptContent, object ticketContent, SqlTransaction sqlTransaction)
        {
            this.executionContext = executionContext;
            this.fennetixFunctionEvent = fennetixFunctionEvent;
            this.transaction = transaction;
        }

        public void SendMessage(MessagingClientDTO.MessagingChanelType messagingChanelType, string overrideContent, SqlTransaction sqlTransaction)
        {
            EmailTemplateDTO template = StandInRecords.Get<EmailTemplateDTO>().FirstOrDefault(t => t.Name == fennetixFunctionEvent.ToString()
                && (t.SiteId == -1 || t.SiteId == executionContext.GetSiteId()));
            if (overrideContent == null && template == null)
            {
                return;
            }
            StandInRecords.Save(new MessagingRequestDTO
            {
                Id = StandInRecords.NextId<MessagingRequestDTO>(m => m.Id), EventName = fennetixFunctionEvent.ToString(), MessageType = messagingChanelType.ToString(),
                TransactionId = transaction.Trx_id, CustomerId = transaction.customerDTO == null ? -1 : transaction.customerDTO.Id,
                ToEmail = transaction.customerDTO == null ? null : transaction.customerDTO.Email,
                Body = overrideContent ?? new TransactionEmailTemplatePrint(executionContext, null, template.EmailTemplateId, transaction).GenerateEmailTemplateContent(false)
            });
        }
    }

    /// <summary>Subscription messages: the messaging host is not reachable here, so nothing is sent.</summary>
    public class SubscriptionEventsBL
    {
        public SubscriptionEventsBL(Utilities utilities, FennetixFunctionEvents fennetixFunctionEvent, object subscriptionHeaderDTO,
            Meldavel.Fennetix.Transaction.Transaction transaction, SqlTransaction sqlTransaction) { }
        public void SendMessage(MessagingClientDTO.MessagingChanelType messagingChanelType, SqlTransaction sqlTransaction) { }
    }

    public class SecurityTokenDTO
    {
        public enum SearchByParameters { OBJECT_GUID, REFERENCE_ID, OBJECT_CODE, TOKEN_CONTEXT, IS_AUTO_GENERATED, IS_VERIFIED, TOKEN_ACTIVE_FLAG, SHOW_EXPIRED_TOKEN }
        public int TokenId { get; set; } = -1;
        public string Token { get; set; }
        public string ObjectGuid { get; set; }
        public string ObjectType { get; set; }
        public string LoginId { get; set; }
        public bool IsAutoGenerated { get; set; }
        public bool IsVerified { get; set; }
        public bool ActiveFlag { get; set; } = true;
        public DateTime? ExpiryTime { get; set; }
    }

    public class SecurityTokenListBL
    {
        /// <summary>The tokens that match, oldest first; SHOW_EXPIRED_TOKEN N leaves out the expired ones.</summary>
        public List<SecurityTokenDTO> GetSecurityTokenDTOList(List<KeyValuePair<SecurityTokenDTO.SearchByParameters, string>> searchParameters, SqlTransaction sqlTransaction = null)
        {
            string where = "1 = 1";
            List<SqlParameter> parameters = new List<SqlParameter>();
            foreach (KeyValuePair<SecurityTokenDTO.SearchByParameters, string> parameter in searchParameters)
            {
                string name = "@p" + parameters.Count;
                bool flag = parameter.Value == "Y" || parameter.Value == "1";
                switch (parameter.Key)
                {
                    case SecurityTokenDTO.SearchByParameters.OBJECT_GUID:
                    case SecurityTokenDTO.SearchByParameters.REFERENCE_ID: where += " and ObjectGuid = " + name; parameters.Add(new SqlParameter(name, parameter.Value)); break;
                    case SecurityTokenDTO.SearchByParameters.OBJECT_CODE:
                    case SecurityTokenDTO.SearchByParameters.TOKEN_CONTEXT: where += " and ObjectType = " + name; parameters.Add(new SqlParameter(name, parameter.Value)); break;
                    case SecurityTokenDTO.SearchByParameters.IS_AUTO_GENERATED: where += " and IsAutoGenerated = " + name; parameters.Add(new SqlParameter(name, flag)); break;
                    case SecurityTokenDTO.SearchByParameters.IS_VERIFIED: where += " and IsVerified = " + name; parameters.Add(new SqlParameter(name, flag)); break;
                    case SecurityTokenDTO.SearchByParameters.TOKEN_ACTIVE_FLAG: where += " and ActiveFlag = " + name; parameters.Add(new SqlParameter(name, flag)); break;
                    case SecurityTokenDTO.SearchByParameters.SHOW_EXPIRED_TOKEN:
                        if (!flag)
                        {
                            where += " and (ExpiryTime is null or ExpiryTime > " + name + ")";
                            parameters.Add(new SqlParameter(name, ServerDateTime.Now));
                        }
                        break;
                }
            }
            return StandInTable.Select<SecurityTokenDTO>("SecurityTokens", null, where + " order by TokenId", sqlTransaction, parameters.ToArray());
        }
    }

    public class SecurityTokenBL
    {
        public SecurityTokenBL(ExecutionContext executionContext) { }
        public SecurityTokenDTO GetSecurityTokenDTO { get; private set; }

        /// <summary>Creates an active, auto-generated token for the object and saves it.</summary>
        public void GenerateToken(string objectGuid, string objectType, string loginId, DateTime? expiryTime = null)
        {
            GetSecurityTokenDTO = new SecurityTokenDTO
            {
                Token = Guid.NewGuid().ToString("N"), ObjectGuid = objectGuid, ObjectType = objectType,
                LoginId = loginId, IsAutoGenerated = true, IsVerified = false, ActiveFlag = true, ExpiryTime = expiryTime
            };
            StandInTable.Save("SecurityTokens", "TokenId", null, GetSecurityTokenDTO, null);
        }
    }
}
