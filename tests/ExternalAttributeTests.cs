using System;
using System.Collections.Generic;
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
        public void UnchangedStoredRecordsAreNotWritten()
        {
            new TrxExternalAttributeListBL(site1, new List<TrxExternalAttributeDTO> { Stored() }).Save();
            new TrxExternalAttributeBL(site1, Stored()).Save();
        }

        [Fact]
        public void FirstTransactionGetsFixedSeedHash()
        {
            Assert.Equal("AAAAAA==", new TrxExternalAttributeListBL(site1).GetPreviousInvoiceHash(new TransactionDTO { TransactionId = 1 }, null));
        }
    }
}
