/*
 * Checks two behaviours of the transaction external attribute classes. A stored record keeps its
 * invoice hash when a DTO with the same id but other values goes through both the list save and
 * the single save. The previous invoice hash for transaction 1 is a fixed literal.
 */
using System;
using System.Collections.Generic;
using Meldavel.Core.Utilities;
using Meldavel.Fennetix.Transaction;
using Xunit;

namespace Meldavel.Fennetix.Transaction.Tests
{
    public class ExternalAttributeTests
    {
        /// <summary>
        /// Built here instead of taken from Example.Site1, and the seed-hash test uses it without
        /// calling Example.Use.
        /// </summary>
        private static readonly ExecutionContext site1 = new ExecutionContext("test", 1, 1, -1, -1, false, -1);

        [Fact]
        public void AnUnchangedStoredRecordIsNotWrittenAgain()
        {
            Example.Use();
            TrxExternalAttributeBL stored = new TrxExternalAttributeBL(Example.Site1, new TrxExternalAttributeDTO { TransactionId = 1001, InvoiceHash = "hash-1001" });
            stored.Save();
            int id = stored.TrxExternalAttributeDTO.TrxExternalAttributeId;
            TrxExternalAttributeDTO unchanged = new TrxExternalAttributeDTO(id, 1001, -1, "EXT-1001", null, "qr", "other", null, true, null, null);
            new TrxExternalAttributeListBL(Example.Site1, new List<TrxExternalAttributeDTO> { unchanged }).Save();
            new TrxExternalAttributeBL(Example.Site1, unchanged).Save();
            // Reads the row back by id, so getting the first hash means neither save overwrote it.
            Assert.Equal("hash-1001", new TrxExternalAttributeBL(Example.Site1, id).TrxExternalAttributeDTO.InvoiceHash);
        }

        [Fact]
        public void FirstTransactionGetsFixedSeedHash()
        {
            Assert.Equal("AAAAAA==", new TrxExternalAttributeListBL(site1).GetPreviousInvoiceHash(new TransactionDTO { TransactionId = 1 }, null));
        }
    }
}
