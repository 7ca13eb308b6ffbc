// Stand-in for the platform's product module (Meldavel.Fennetix.Product): facility maps and their
// schedules from the data folder (FacilityMapDTO.json, FacilityMapScheduleContainerDTO.json), and
// the business week (Monday to Sunday) of a date.
using System;
using System.Collections.Generic;
using System.Linq;
using Meldavel.Core.Utilities;

namespace Meldavel.Fennetix.Product
{
    public class FacilityMapDetailsDTO
    {
        public int FacilityMapDetailId { get; set; } = -1;
        public int FacilityMapId { get; set; } = -1;
        public int FacilityId { get; set; } = -1;
        public string FacilityName { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public class FacilityMapDTO
    {
        public int FacilityMapId { get; set; } = -1;
        public string FacilityMapName { get; set; }
        public int SiteId { get; set; } = -1;
        public string ActivityType { get; set; }
        public List<int> ProductIdList { get; set; } = new List<int>();
        public List<FacilityMapDetailsDTO> FacilityMapDetailsDTOList { get; set; } = new List<FacilityMapDetailsDTO>();
    }

    public class FacilityMapDetailsContainerDTO
    {
        public FacilityMapDetailsContainerDTO() { }
        public FacilityMapDetailsContainerDTO(FacilityMapDetailsContainerDTO other)
        {
            FacilityMapId = other.FacilityMapId; FacilityId = other.FacilityId; FacilityName = other.FacilityName;
        }
        public int FacilityMapId { get; set; } = -1;
        public int FacilityId { get; set; } = -1;
        public string FacilityName { get; set; }
    }

    public class FacilityMapScheduleContainerDTO
    {
        public FacilityMapScheduleContainerDTO() { FacilityMapDetailsContainerDTOList = new List<FacilityMapDetailsContainerDTO>(); }
        public FacilityMapScheduleContainerDTO(DateTime scheduleDate, int facilityMapId, string facilityMapName, int masterScheduleId, string masterScheduleName,
            int scheduleId, string scheduleName, decimal scheduleTimeFrom, decimal scheduleTimeTo, DateTime scheduleDateFrom, DateTime scheduleDateTo,
            bool isFixed, int? scheduleCapacity, int? facilityCapacity) : this()
        {
            ScheduleDate = scheduleDate; FacilityMapId = facilityMapId; FacilityMapName = facilityMapName; MasterScheduleId = masterScheduleId;
            MasterScheduleName = masterScheduleName; ScheduleId = scheduleId; ScheduleName = scheduleName; ScheduleTimeFrom = scheduleTimeFrom;
            ScheduleTimeTo = scheduleTimeTo; ScheduleDateFrom = scheduleDateFrom; ScheduleDateTo = scheduleDateTo; IsFixed = isFixed;
            ScheduleCapacity = scheduleCapacity; FacilityCapacity = facilityCapacity;
        }
        public FacilityMapScheduleContainerDTO(FacilityMapScheduleContainerDTO other)
            : this(other.ScheduleDate, other.FacilityMapId, other.FacilityMapName, other.MasterScheduleId, other.MasterScheduleName, other.ScheduleId,
                   other.ScheduleName, other.ScheduleTimeFrom, other.ScheduleTimeTo, other.ScheduleDateFrom, other.ScheduleDateTo, other.IsFixed,
                   other.ScheduleCapacity, other.FacilityCapacity)
        {
            FacilityMapDetailsContainerDTOList = (other.FacilityMapDetailsContainerDTOList ?? new List<FacilityMapDetailsContainerDTO>())
                .Select(d => new FacilityMapDetailsContainerDTO(d)).ToList();
        }
        public DateTime ScheduleDate { get; set; }
        public int FacilityMapId { get; set; } = -1;
        public string FacilityMapName { get; set; }
        public int MasterScheduleId { get; set; } = -1;
        public string MasterScheduleName { get; set; }
        public int ScheduleId { get; set; } = -1;
        public string ScheduleName { get; set; }
        public decimal ScheduleTimeFrom { get; set; }
        public decimal ScheduleTimeTo { get; set; }
        public DateTime ScheduleDateFrom { get; set; }
        public DateTime ScheduleDateTo { get; set; }
        public bool IsFixed { get; set; }
        public int? ScheduleCapacity { get; set; }
        public int? FacilityCapacity { get; set; }
        public List<FacilityMapDetailsContainerDTO> FacilityMapDetailsContainerDTOList { get; set; }
    }

    public static class FacilityContainerList
    {
        /// <summary>Facility maps of the site whose activity type is the one asked for.</summary>
        public static List<FacilityMapDTO> GetFacilityMapDTOList(int siteId, string activityType)
        {
            return StandInRecords.Get<FacilityMapDTO>().Where(f => (f.SiteId == siteId || f.SiteId == -1)
                && string.Equals(f.ActivityType, activityType, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>Schedules of the site's facility maps that start in [fromDate, toDate), for the product and facility asked for (-1: any).</summary>
        public static List<FacilityMapScheduleContainerDTO> GetFacilityMapScheduleContainerDTOList(int siteId, DateTime fromDate, DateTime toDate, int productId = -1, int facilityId = -1)
        {
            List<FacilityMapDTO> facilityMaps = StandInRecords.Get<FacilityMapDTO>().Where(f => f.SiteId == siteId || f.SiteId == -1).ToList();
            return StandInRecords.Get<FacilityMapScheduleContainerDTO>()
                .Where(s => s.ScheduleDateFrom >= fromDate && s.ScheduleDateFrom < toDate)
                .Where(s => facilityMaps.Exists(f => f.FacilityMapId == s.FacilityMapId && (productId <= -1 || f.ProductIdList.Contains(productId))))
                .Where(s => facilityId <= -1 || s.FacilityMapDetailsContainerDTOList.Exists(d => d.FacilityId == facilityId))
                .Select(s => new FacilityMapScheduleContainerDTO(s)).ToList();
        }
    }

    /// <summary>The business week (Monday to Sunday) that holds a date.</summary>
    public class WeekDate
    {
        public WeekDate(int siteId, DateTime dateTime)
        {
            BusinessDate day = new BusinessDate(siteId, dateTime);
            Start = day.Start.AddDays(-(((int)day.Start.DayOfWeek + 6) % 7));
            End = Start.AddDays(7);
        }
        public DateTime Start { get; private set; }
        public DateTime End { get; private set; }
    }
}
