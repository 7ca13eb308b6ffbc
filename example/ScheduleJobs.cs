using System;
using System.Collections.Generic;
using Meldavel.Core.Utilities;

namespace Meldavel.Fennetix.Transaction.Example
{
    /// <summary>Jobs of the attraction day schedules, reservation schedules, booking attendees and external attributes.</summary>
    internal static class ScheduleJobs
    {
        internal static readonly Dictionary<string, Func<ExecutionContext, string[], object>> Jobs = new Dictionary<string, Func<ExecutionContext, string[], object>>
        {
        };
    }
}
