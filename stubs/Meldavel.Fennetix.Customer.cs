// Stand-in for the platform's customer module (Meldavel.Fennetix.Customer): customers in the table customers
// with their profile (names, gender, birth date and anniversary) in Profile, their e-mail and phone among
// their contacts in contact and their postal codes in Address, which the library's SQL reads too
// (StandInTable; contacts, birth date and anniversary encrypted with the default CUSTOMER_ENCRYPTION_PASS_PHRASE);
// their stored credit cards (CustomerCreditCardsDTO.json), loyalty rules (LoyaltyRuleDTO.json) and loyalty credit
// plus lines on an account, kept in memory; verification records in the table CustomerVerification. A customer id that is not in the table loads as no customer (CustomerDTO null).
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Customer.Accounts;
using Meldavel.Fennetix.Customer.Waivers;

namespace Meldavel.Fennetix.Customer
{
    /// <summary>Contact types, numbered as the ids of the table ContactType.</summary>
    public enum ContactType { PHONE = 1, EMAIL = 2 }

    public enum CustomerSearchByParameters { FISCAL_NAME }

    public class AddressDTO
    {
        public int Id { get; set; } = -1;
        public int ProfileId { get; set; } = -1;
        public string PostalCode { get; set; }
    }

    public class ProfileDTO
    {
        public List<AddressDTO> AddressDTOList { get; set; } = new List<AddressDTO>();
    }

    public class ContactDTO
    {
        public int Id { get; set; } = -1;
        public int ProfileId { get; set; } = -1;
        public ContactType ContactType { get; set; }
        public string Attribute1 { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public class CustomerDTO
    {
        public int Id { get; set; } = -1;
        public int ProfileId { get; set; } = -1;
        public string Guid { get; set; } = System.Guid.NewGuid().ToString();
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string FiscalName { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        public string Gender { get; set; }
        public DateTime? DateOfBirth { get; set; }
        public DateTime? Anniversary { get; set; }
        public int MembershipId { get; set; } = -1;
        public DateTime LastUpdateDate { get; set; }
        public bool IsChanged { get; set; }
        public bool IsChangedRecursive { get { return IsChanged; } }
        public ProfileDTO ProfileDTO { get; set; }
        public List<ContactDTO> ContactDTOList { get; set; } = new List<ContactDTO>();
        public List<CustomerSignedWaiverDTO> CustomerSignedWaiverDTOList { get; set; } = new List<CustomerSignedWaiverDTO>();
    }

    public class CustomerBL
    {
        public CustomerBL(ExecutionContext executionContext, CustomerDTO customerDTO) { CustomerDTO = customerDTO; }
        public CustomerBL(ExecutionContext executionContext, CustomerDTO customerDTO, AccountDTO accountDTO, bool loadChildRecords, SqlTransaction sqlTransaction) { CustomerDTO = customerDTO; }
        public CustomerBL(ExecutionContext executionContext, int id, bool loadChildRecords = true, bool activeChildRecords = true, SqlTransaction sqlTransaction = null)
        {
            CustomerDTO = CustomerListBL.Load(Customers.Select("customer_id = @id", sqlTransaction, new SqlParameter("@id", id)), loadChildRecords).FirstOrDefault();
        }
        public CustomerDTO CustomerDTO { get; private set; }

        public void Save(SqlTransaction sqlTransaction = null)
        {
            CustomerDTO.LastUpdateDate = ServerDateTime.Now;
            Customers.Save(CustomerDTO, sqlTransaction);
            CustomerDTO.IsChanged = false;
        }

        /// <summary>The customer module's own field rules are not part of this stand-in: no errors.</summary>
        public List<ValidationError> Validate(SqlTransaction sqlTransaction = null) { return new List<ValidationError>(); }

        public void SetPurchasedMembership(int membershipId, SqlTransaction sqlTransaction)
        {
            CustomerDTO.MembershipId = membershipId;
            Save(sqlTransaction);
        }

        public bool HasSigned(int waiverSetDetailId, DateTime signedFor) { return GetCustomerSignedWaiverId(waiverSetDetailId, signedFor) > -1; }

        /// <summary>The customer's active signed waiver of that waiver set detail valid on the date, else -1.</summary>
        public int GetCustomerSignedWaiverId(int waiverSetDetailId, DateTime signedFor)
        {
            CustomerSignedWaiverDTO signedWaiver = CustomerSignedWaiverListBL.Select("1 = 1", null).FirstOrDefault(w => CustomerDTO != null && w.SignedFor == CustomerDTO.Id
                && w.WaiverSetDetailId == waiverSetDetailId && w.IsActive && (w.ExpiryDate == null || w.ExpiryDate >= signedFor));
            return signedWaiver == null ? -1 : signedWaiver.CustomerSignedWaiverId;
        }
    }

    /// <summary>
    /// The customers as rows of customers (first name also as customer_name) and Profile; the e-mail and phone are the
    /// latest active contacts of their type, and a saved e-mail or phone that is not among the contacts is added to them.
    /// </summary>
    internal static class Customers
    {
        private const string View = "(select c.customer_id, c.ProfileId, c.Guid, c.MembershipId, c.FiscalName, c.LastUpdateDate, p.FirstName, p.LastName, p.Gender, p.DateOfBirth, p.Anniversary"
            + " from customers c left outer join Profile p on p.Id = c.ProfileId) customers";
        private static readonly Dictionary<string, string> viewColumns = new Dictionary<string, string> { { "Id", "customer_id" } };
        private static readonly Dictionary<string, string> customerColumns = new Dictionary<string, string> { { "Id", "customer_id" }, { "FirstName", "customer_name" } };
        /// <summary>The profile's key is the customer's ProfileId; the customer's own id is no column of Profile.</summary>
        private static readonly Dictionary<string, string> profileColumns = new Dictionary<string, string> { { "ProfileId", "Id" }, { "Id", "customer_id" } };
        private static readonly Dictionary<string, string> contactColumns = new Dictionary<string, string> { { "ContactType", "ContactTypeId" } };

        internal static List<CustomerDTO> Select(string where, SqlTransaction sqlTransaction, params SqlParameter[] parameters)
        {
            List<CustomerDTO> customers = StandInTable.Select<CustomerDTO>(View, viewColumns, where + " order by customer_id", sqlTransaction, parameters);
            foreach (CustomerDTO customer in customers)
            {
                customer.ContactDTOList = StandInTable.Select<ContactDTO>("contact", contactColumns, "ProfileId = @profileId order by Id", sqlTransaction, new SqlParameter("@profileId", customer.ProfileId));
                customer.Email = Latest(customer, ContactType.EMAIL);
                customer.PhoneNumber = Latest(customer, ContactType.PHONE);
                customer.ProfileDTO = new ProfileDTO { AddressDTOList = StandInTable.Select<AddressDTO>("Address", null, "ProfileId = @profileId and IsActive = 1 order by Id", sqlTransaction,
                    new SqlParameter("@profileId", customer.ProfileId)) };
            }
            return customers;
        }

        private static string Latest(CustomerDTO customer, ContactType contactType)
        {
            ContactDTO contactDTO = customer.ContactDTOList.LastOrDefault(c => c.IsActive && c.ContactType == contactType);
            return contactDTO == null ? null : contactDTO.Attribute1;
        }

        internal static void Save(CustomerDTO customer, SqlTransaction sqlTransaction)
        {
            StandInTable.Save("Profile", "ProfileId", profileColumns, customer, sqlTransaction);
            StandInTable.Save("customers", "Id", customerColumns, customer, sqlTransaction);
            foreach (KeyValuePair<ContactType, string> contact in new Dictionary<ContactType, string> { { ContactType.EMAIL, customer.Email }, { ContactType.PHONE, customer.PhoneNumber } })
            {
                if (!string.IsNullOrWhiteSpace(contact.Value) && Latest(customer, contact.Key) != contact.Value)
                {
                    customer.ContactDTOList.Add(new ContactDTO { ContactType = contact.Key, Attribute1 = contact.Value });
                }
            }
            foreach (ContactDTO contactDTO in customer.ContactDTOList)
            {
                contactDTO.ProfileId = customer.ProfileId;
                StandInTable.Save("contact", "Id", contactColumns, contactDTO, sqlTransaction);
            }
            foreach (AddressDTO addressDTO in customer.ProfileDTO == null ? new List<AddressDTO>() : customer.ProfileDTO.AddressDTOList)
            {
                addressDTO.ProfileId = customer.ProfileId;
                StandInTable.Save("Address", "Id", null, addressDTO, sqlTransaction);
            }
        }
    }

    public class CustomerListBL
    {
        public CustomerListBL(ExecutionContext executionContext) { }

        /// <summary>The customers; with child records each gets its signed waivers.</summary>
        internal static List<CustomerDTO> Load(IEnumerable<CustomerDTO> customers, bool loadChildRecords)
        {
            List<CustomerDTO> result = customers.ToList();
            if (loadChildRecords)
            {
                result.ForEach(c => c.CustomerSignedWaiverDTOList = CustomerSignedWaiverListBL.Select("SignedFor = @customerId", null, new SqlParameter("@customerId", c.Id)));
            }
            return result;
        }

        public List<CustomerDTO> GetCustomerDTOList(List<int> customerIdList, bool loadChildRecords = false, bool loadProfile = false, bool loadCompleteCustomerAddresses = false)
        {
            return Load(customerIdList.SelectMany(id => Customers.Select("customer_id = @id", null, new SqlParameter("@id", id))), loadChildRecords);
        }

        public List<CustomerDTO> GetCustomerDTOList(List<KeyValuePair<CustomerSearchByParameters, string>> searchParameters, bool loadChildRecords = false, bool activeChildRecords = false, SqlTransaction sqlTransaction = null)
        {
            string where = "1 = 1";
            List<SqlParameter> parameters = new List<SqlParameter>();
            foreach (KeyValuePair<CustomerSearchByParameters, string> p in searchParameters.Where(p => p.Key == CustomerSearchByParameters.FISCAL_NAME))
            {
                where += " and FiscalName = @fiscalName" + parameters.Count;
                parameters.Add(new SqlParameter("@fiscalName" + parameters.Count, p.Value));
            }
            return Load(Customers.Select(where, sqlTransaction, parameters.ToArray()), loadChildRecords);
        }
    }

    /// <summary>A customer's verification record: the code sent to the customer, kept in the table CustomerVerification until verified.</summary>
    public class CustomerVerificationDTO
    {
        public int Id { get; set; } = -1;
        public int CustomerId { get; set; } = -1;
        public string VerificationCode { get; set; }
        public string MacAddress { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreationDate { get; set; }
        public bool IsVerified { get; set; }
    }

    /// <summary>Customer verification: a record with a new code is written for the customer; sending the code is a messaging host's, and nothing is sent here.</summary>
    public class CustomerVerificationBL
    {
        private readonly ExecutionContext executionContext;
        public CustomerVerificationBL(ExecutionContext executionContext, int customerId, bool loadChildRecords, bool activeChildRecords) { this.executionContext = executionContext; }

        public void GenerateVerificationRecord(int customerId, string loginId, string macAddress, bool sendMessage, SqlTransaction sqlTransaction)
        {
            if (new CustomerBL(executionContext, customerId, false, false, sqlTransaction).CustomerDTO == null)
            {
                throw new EntityNotFoundException("Customer " + customerId + " not found");
            }
            StandInTable.Save("CustomerVerification", "Id", null, new CustomerVerificationDTO { CustomerId = customerId, MacAddress = macAddress, CreatedBy = loginId, CreationDate = ServerDateTime.Now,
                VerificationCode = new Meldavel.Core.Utilities.Utilities(executionContext).GenerateRandomNumber(6, Meldavel.Core.Utilities.Utilities.RandomNumberType.Numeric) }, sqlTransaction);
        }
    }

    public class CustomerCreditCardsDTO
    {
        public enum SearchByParameters { CUSTOMER_ID, TOKEN_ID }
        public CustomerCreditCardsDTO() { }
        public CustomerCreditCardsDTO(int customerCreditCardsId, int customerId, string cardProfileId, int paymentModeId, string tokenId,
                                      string customerNameOnCard, string creditCardNumber, string cardExpiry)
        {
            CustomerCreditCardsId = customerCreditCardsId; CustomerId = customerId; CardProfileId = cardProfileId;
            TokenId = tokenId; CustomerNameOnCard = customerNameOnCard; CreditCardNumber = creditCardNumber; CardExpiry = cardExpiry;
        }
        public int CustomerCreditCardsId { get; set; } = -1;
        public int CustomerId { get; set; } = -1;
        public string CardProfileId { get; set; }
        public string TokenId { get; set; }
        public string CustomerNameOnCard { get; set; }
        public string CreditCardNumber { get; set; }
        public string CardExpiry { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public class CustomerCreditCardsBL
    {
        public CustomerCreditCardsBL(ExecutionContext executionContext, CustomerCreditCardsDTO customerCreditCardsDTO) { CustomerCreditCardsDTO = customerCreditCardsDTO; }
        public CustomerCreditCardsDTO CustomerCreditCardsDTO { get; private set; }

        public void Save(SqlTransaction sqlTransaction = null)
        {
            if (CustomerCreditCardsDTO.CustomerCreditCardsId < 0)
            {
                CustomerCreditCardsDTO.CustomerCreditCardsId = StandInRecords.NextId<CustomerCreditCardsDTO>(c => c.CustomerCreditCardsId);
            }
            StandInRecords.Save(CustomerCreditCardsDTO);
        }
    }

    public class CustomerCreditCardsListBL
    {
        public CustomerCreditCardsListBL(ExecutionContext executionContext) { }

        public List<CustomerCreditCardsDTO> GetCustomerCreditCardsDTOList(List<KeyValuePair<CustomerCreditCardsDTO.SearchByParameters, string>> searchParameters,
                                                                          Meldavel.Core.Utilities.Utilities utilities = null, SqlTransaction sqlTransaction = null)
        {
            IEnumerable<CustomerCreditCardsDTO> result = StandInRecords.Get<CustomerCreditCardsDTO>();
            foreach (KeyValuePair<CustomerCreditCardsDTO.SearchByParameters, string> p in searchParameters)
            {
                string v = p.Value;
                switch (p.Key)
                {
                    case CustomerCreditCardsDTO.SearchByParameters.CUSTOMER_ID: result = result.Where(c => c.CustomerId.ToString() == v); break;
                    case CustomerCreditCardsDTO.SearchByParameters.TOKEN_ID: result = result.Where(c => c.TokenId == v); break;
                }
            }
            return result.ToList();
        }
    }

    public class LoyaltyRuleDTO
    {
        public enum SearchByParameters { SHOW_ONLY_ACTIVE_RULE, IS_TRANSACTIONAL_RULE }
        public bool ActiveFlag { get; set; } = true;
        public bool IsTransactionalRule { get; set; }
    }

    public class LoyaltyRuleListBL
    {
        public LoyaltyRuleListBL(ExecutionContext executionContext) { }

        public List<LoyaltyRuleDTO> GetLoyaltyRuleDTOList(List<KeyValuePair<LoyaltyRuleDTO.SearchByParameters, string>> searchParameters, SqlTransaction sqlTransaction = null)
        {
            IEnumerable<LoyaltyRuleDTO> result = StandInRecords.Get<LoyaltyRuleDTO>();
            foreach (KeyValuePair<LoyaltyRuleDTO.SearchByParameters, string> p in searchParameters)
            {
                bool yes = p.Value == "Y" || p.Value == "1";
                switch (p.Key)
                {
                    case LoyaltyRuleDTO.SearchByParameters.SHOW_ONLY_ACTIVE_RULE: if (yes) { result = result.Where(r => r.ActiveFlag); } break;
                    case LoyaltyRuleDTO.SearchByParameters.IS_TRANSACTIONAL_RULE: result = result.Where(r => r.IsTransactionalRule == yes); break;
                }
            }
            return result.ToList();
        }
    }

    /// <summary>
    /// Loyalty: a generic credit plus line goes onto the card's account; the loyalty rules engine that
    /// awards points on purchase and consumption is not part of this stand-in, so those award nothing.
    /// </summary>
    public class Loyalty
    {
        public Loyalty(Meldavel.Core.Utilities.Utilities utilities) { }

        public void CreateGenericCreditPlusLine(int cardId, string creditPlusType, double creditPlus, bool refundable, int periodDays, string ticketAllowed,
                                                string loginId, string remarks, SqlTransaction sqlTransaction, DateTime entitlementDate,
                                                int transactionId, int lineId, bool fromTransaction)
        {
            AccountBL accountBL = new AccountBL(null, cardId, true, true, sqlTransaction);
            if (accountBL.AccountDTO == null)
            {
                throw new EntityNotFoundException("Account " + cardId + " not found");
            }
            accountBL.AccountDTO.AccountCreditPlusDTOList.Add(new AccountCreditPlusDTO
            {
                CreditPlusType = CreditPlusTypeConverter.FromString(creditPlusType), CreditPlus = Convert.ToDecimal(creditPlus),
                PeriodFrom = entitlementDate == DateTime.MinValue ? ServerDateTime.Now : entitlementDate, TransactionId = transactionId, TransactionLineId = lineId
            });
            accountBL.Save(sqlTransaction);
        }

        public void LoyaltyOnPurchase(int transactionId, string runForTransaction, SqlTransaction sqlTransaction) { }
        public void LoyaltyOnProductConsumption(int transactionId, SqlTransaction sqlTransaction, string posMachine, string runForTransaction) { }
    }
}
