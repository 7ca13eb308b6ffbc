using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Transaction;
using Xunit;

namespace Meldavel.Fennetix.Transaction.Tests
{
    public class ExternalAttributeTests
    {
        private static readonly ExecutionContext site1 = new ExecutionContext("test", 1, 1, -1, -1, false, -1);

        private static TrxExternalAttributeDTO Stored()
        {
            return new TrxExternalAttributeDTO(5, 10, -1, "EXT-10", "R-10", "qr", "hash10", null, true, null, "hash9");
        }

        [Fact]
        public void EmptyOrNullListSavesWithoutSql()
        {
            new TrxExternalAttributeListBL(site1, new List<TrxExternalAttributeDTO>()).Save();
            new TrxExternalAttributeListBL(site1, null).Save();
        }

        [Fact]
        public void NewRecordInListReachesInsertAndEndsAsValidationException()
        {
            TrxExternalAttributeDTO dto = new TrxExternalAttributeDTO { TransactionId = 10, InvoiceHash = "hash10" };
            Assert.Throws<ValidationException>(() => new TrxExternalAttributeListBL(site1, new List<TrxExternalAttributeDTO> { dto }).Save());
        }

        [Fact]
        public void UnchangedStoredRecordsAreNotWritten()
        {
            new TrxExternalAttributeListBL(site1, new List<TrxExternalAttributeDTO> { Stored() }).Save();
            new TrxExternalAttributeBL(site1, Stored()).Save();
        }

        [Fact]
        public void ChangedStoredRecordReachesUpdate()
        {
            TrxExternalAttributeDTO dto = Stored();
            dto.QRString = "qr2";
            Assert.ThrowsAny<SqlException>(() => new TrxExternalAttributeBL(site1, dto).Save());
        }

        [Fact]
        public void LoadByIdAndBySearchReachSql()
        {
            Assert.ThrowsAny<SqlException>(() => new TrxExternalAttributeBL(site1, 5));
            var search = new List<KeyValuePair<TrxExternalAttributeDTO.SearchByParameters, string>>
            {
                new KeyValuePair<TrxExternalAttributeDTO.SearchByParameters, string>(TrxExternalAttributeDTO.SearchByParameters.TRANSACTION_ID, "10"),
                new KeyValuePair<TrxExternalAttributeDTO.SearchByParameters, string>(TrxExternalAttributeDTO.SearchByParameters.IS_ACTIVE, "1")
            };
            Assert.ThrowsAny<SqlException>(() => new TrxExternalAttributeListBL(site1).GetTrxExternalAttributeDTOList(search));
            Assert.ThrowsAny<SqlException>(() => new TrxExternalAttributeListBL(site1).GetTrxExternalAttributeDTOList(new List<int> { 5 }, null));
        }

        [Fact]
        public void FirstTransactionGetsFixedSeedHash()
        {
            Assert.Equal("AAAAAA==", new TrxExternalAttributeListBL(site1).GetPreviousInvoiceHash(new TransactionDTO { TransactionId = 1 }, null));
        }

        [Fact]
        public void OtherTransactionReachesLastInvoiceHashQuery()
        {
            Assert.ThrowsAny<SqlException>(() => new TrxExternalAttributeListBL(site1).GetPreviousInvoiceHash(new TransactionDTO { TransactionId = 2 }, null));
        }
    }
}
