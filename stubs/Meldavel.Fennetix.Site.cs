// Stand-in for the platform's site module (Meldavel.Fennetix.Site): sites from the data folder
// (SiteContainerDTO.json); site time is this machine's local time.
using System;
using System.Collections.Generic;
using Meldavel.Core.Utilities;

namespace Meldavel.Fennetix.Site
{
    public class SiteContainerDTO
    {
        public int SiteId { get; set; } = -1;
        public string SiteName { get; set; }
        public bool IsMasterSite { get; set; }
    }

    public static class SiteContainerList
    {
        public static List<SiteContainerDTO> GetSiteContainerDTOList() { return StandInRecords.Get<SiteContainerDTO>(); }
        public static DateTime CurrentDateTime(ExecutionContext executionContext) { return ServerDateTime.Now; }
        public static DateTime ToSiteDateTime(ExecutionContext executionContext, DateTime serverDateTime) { return serverDateTime; }
        public static DateTime ToSiteDateTime(ExecutionContext executionContext, string serverDateTime) { return Convert.ToDateTime(serverDateTime); }
    }
}
