// Stand-in for the platform's tags module (Meldavel.Fennetix.Tags): notification tags
// (NotificationTagsDTO.json) and their status readings (NotificationTagStatusDTO.json), kept in memory.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using Meldavel.Core.Utilities;

namespace Meldavel.Fennetix.Tags
{
    public enum TagNotificationStatus { Inventory }

    public static class TagNotificationStatusConverter
    {
        public static string ToString(TagNotificationStatus status) { return status.ToString(); }
    }

    public class NotificationTagsDTO
    {
        public enum SearchByParameters { SITE_ID, ACTIVE_FLAG, TAG_NUMBER }
        public int NotificationTagId { get; set; } = -1;
        public string TagNumber { get; set; }
        public string TagNotificationStatus { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public class NotificationTagsListBL
    {
        public NotificationTagsListBL(ExecutionContext executionContext) { }

        public List<NotificationTagsDTO> GetAllNotificationTagsList(List<KeyValuePair<NotificationTagsDTO.SearchByParameters, string>> searchParameters,
                                                                    bool loadChildRecords = false, bool activeChildRecords = false, SqlTransaction sqlTransaction = null)
        {
            IEnumerable<NotificationTagsDTO> result = StandInRecords.Get<NotificationTagsDTO>();
            foreach (KeyValuePair<NotificationTagsDTO.SearchByParameters, string> p in searchParameters)
            {
                string v = p.Value;
                switch (p.Key)
                {
                    case NotificationTagsDTO.SearchByParameters.TAG_NUMBER: result = result.Where(t => t.TagNumber == v); break;
                    case NotificationTagsDTO.SearchByParameters.ACTIVE_FLAG: result = result.Where(t => t.IsActive == (v == "1" || v == "Y")); break;
                }
            }
            return result.ToList();
        }
    }

    public class NotificationTagStatusDTO
    {
        public enum SearchByParameters { SITE_ID, ACTIVE_FLAG, NOTIFICATION_TAG_ID, TIME_STAMP_GREATER }
        public int NotificationTagId { get; set; } = -1;
        public DateTime TimeStamp { get; set; }
        public int BatteryStatusPercentage { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public class NotificationTagStatusListBL
    {
        public NotificationTagStatusListBL(ExecutionContext executionContext) { }

        public List<NotificationTagStatusDTO> GetAllNotificationTagStatusDTOList(List<KeyValuePair<NotificationTagStatusDTO.SearchByParameters, string>> searchParameters, SqlTransaction sqlTransaction = null)
        {
            IEnumerable<NotificationTagStatusDTO> result = StandInRecords.Get<NotificationTagStatusDTO>();
            foreach (KeyValuePair<NotificationTagStatusDTO.SearchByParameters, string> p in searchParameters)
            {
                string v = p.Value;
                switch (p.Key)
                {
                    case NotificationTagStatusDTO.SearchByParameters.NOTIFICATION_TAG_ID: result = result.Where(s => s.NotificationTagId.ToString() == v); break;
                    case NotificationTagStatusDTO.SearchByParameters.ACTIVE_FLAG: result = result.Where(s => s.IsActive == (v == "1" || v == "Y")); break;
                    case NotificationTagStatusDTO.SearchByParameters.TIME_STAMP_GREATER:
                        DateTime after = DateTime.Parse(v, CultureInfo.InvariantCulture);
                        result = result.Where(s => s.TimeStamp > after);
                        break;
                }
            }
            return result.ToList();
        }
    }
}
