// Stand-in for the platform's invoice numbering (Meldavel.Fennetix.Invoice): invoice sequence
// mappings from the data folder (InvoiceSequenceMappingDTO.json); invoice sequence series and plain
// sequences in the tables InvoiceSequenceSetup and Sequences (StandInTable), so that a later run goes on
// from the last number; taking a number moves the series' current value on in the caller's SQL
// transaction, and an expired or used-up series throws.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using Meldavel.Core.Utilities;

namespace Meldavel.Fennetix.Invoice
{
    public enum InvoiceType { DEBIT }

    public class InvoiceSequenceMappingDTO
    {
        public enum SearchByParameters { EFFECTIVE_DATE, ISACTIVE, INVOICE_TYPE }
        public int InvoiceSequenceSetupId { get; set; } = -1;
        public string InvoiceType { get; set; }
        public DateTime EffectiveDate { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public class InvoiceSequenceMappingListBL
    {
        public InvoiceSequenceMappingListBL(ExecutionContext executionContext) { }

        /// <summary>Mappings that match: effective on or before EFFECTIVE_DATE, active flag, invoice type.</summary>
        public List<InvoiceSequenceMappingDTO> GetAllInvoiceSequenceMappingList(List<KeyValuePair<InvoiceSequenceMappingDTO.SearchByParameters, string>> searchParameters)
        {
            IEnumerable<InvoiceSequenceMappingDTO> result = StandInRecords.Get<InvoiceSequenceMappingDTO>();
            foreach (KeyValuePair<InvoiceSequenceMappingDTO.SearchByParameters, string> parameter in searchParameters)
            {
                string value = parameter.Value;
                switch (parameter.Key)
                {
                    case InvoiceSequenceMappingDTO.SearchByParameters.EFFECTIVE_DATE:
                        DateTime date = DateTime.Parse(value, CultureInfo.InvariantCulture);
                        result = result.Where(x => x.EffectiveDate <= date); break;
                    case InvoiceSequenceMappingDTO.SearchByParameters.ISACTIVE: result = result.Where(x => x.IsActive == (value == "1" || value == "Y")); break;
                    case InvoiceSequenceMappingDTO.SearchByParameters.INVOICE_TYPE: result = result.Where(x => x.InvoiceType == value); break;
                }
            }
            return result.ToList();
        }
    }

    public class InvoiceSequenceSetupDTO
    {
        public int InvoiceSequenceSetupId { get; set; } = -1;
        public string Prefix { get; set; }
        public int CurrentValue { get; set; }
        public int? EndNumber { get; set; }
        public DateTime? ExpiryDate { get; set; }
    }

    public class SeriesExpiredException : Exception
    {
        public SeriesExpiredException(string message) : base(message) { }
    }

    public class SeriesEndNumberExceededException : Exception
    {
        public SeriesEndNumberExceededException(string message) : base(message) { }
    }

    public class InvoiceSequenceSetupBL
    {
        private readonly InvoiceSequenceSetupDTO invoiceSequenceSetupDTO;

        public InvoiceSequenceSetupBL(ExecutionContext executionContext, int id, SqlTransaction sqlTransaction = null)
        {
            invoiceSequenceSetupDTO = StandInTable.Select<InvoiceSequenceSetupDTO>("InvoiceSequenceSetup", null, "InvoiceSequenceSetupId = @id", sqlTransaction, new SqlParameter("@id", id)).FirstOrDefault();
        }

        /// <summary>The next number of the series (prefix and value), or null when there is no such series.</summary>
        public string GetSequenceNumber(SqlTransaction sqlTransaction = null)
        {
            if (invoiceSequenceSetupDTO == null)
            {
                return null;
            }
            if (invoiceSequenceSetupDTO.ExpiryDate != null && invoiceSequenceSetupDTO.ExpiryDate < ServerDateTime.Now)
            {
                throw new SeriesExpiredException("Invoice sequence series " + invoiceSequenceSetupDTO.InvoiceSequenceSetupId + " has expired");
            }
            if (invoiceSequenceSetupDTO.EndNumber != null && invoiceSequenceSetupDTO.CurrentValue + 1 > invoiceSequenceSetupDTO.EndNumber)
            {
                throw new SeriesEndNumberExceededException("Invoice sequence series " + invoiceSequenceSetupDTO.InvoiceSequenceSetupId + " has reached its end number");
            }
            invoiceSequenceSetupDTO.CurrentValue++;
            StandInTable.Save("InvoiceSequenceSetup", "InvoiceSequenceSetupId", null, invoiceSequenceSetupDTO, sqlTransaction);
            return invoiceSequenceSetupDTO.Prefix + invoiceSequenceSetupDTO.CurrentValue;
        }
    }

    public class SequencesDTO
    {
        public int SequenceId { get; set; } = -1;
        public string Prefix { get; set; }
        public int CurrentValue { get; set; }
    }

    public class SequencesBL
    {
        public SequencesBL(ExecutionContext executionContext, int sequenceId, SqlTransaction sqlTransaction)
        {
            GetSequencesDTO = StandInTable.Select<SequencesDTO>("Sequences", null, "SequenceId = @id", sqlTransaction, new SqlParameter("@id", sequenceId)).FirstOrDefault();
        }
        public SequencesBL(ExecutionContext executionContext, SequencesDTO sequencesDTO) { GetSequencesDTO = sequencesDTO; }
        public SequencesDTO GetSequencesDTO { get; private set; }

        /// <summary>Moves the sequence on by one and returns prefix and value.</summary>
        public string GetNextSequenceNo(SqlTransaction sqlTransaction = null)
        {
            GetSequencesDTO.CurrentValue++;
            StandInTable.Save("Sequences", "SequenceId", null, GetSequencesDTO, sqlTransaction);
            return GetSequencesDTO.Prefix + GetSequencesDTO.CurrentValue;
        }
    }
}
