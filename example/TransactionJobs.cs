using System;
using System.Collections.Generic;
using Meldavel.Core.Utilities;

namespace Meldavel.Fennetix.Transaction.Example
{
    /// <summary>Jobs of transactions and subscription payments.</summary>
    internal static class TransactionJobs
    {
        internal static readonly Dictionary<string, Func<ExecutionContext, string[], object>> Jobs = new Dictionary<string, Func<ExecutionContext, string[], object>>
        {
        };
    }
}
