// Stand-in for the platform's locker module (Meldavel.Fennetix.Device.Lockers): lockers, panels, zones and
// blocked cards kept in memory from the data folder (LockerDTO.json, LockerPanelDTO.json, LockerZonesDTO.json,
// LockerBlockedCardsDTO.json); locker allocations in the table LockerAllocation, which the library's SQL reads
// and updates too (StandInTable). The lock card handlers are devices: they write no card and send nothing; a
// handler only keeps the allocation record that its card would carry (saved on CreateLockerCard, refunded on ReturnLocker).
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Meldavel.Core.Utilities;

namespace Meldavel.Fennetix.Device.Lockers
{
    public enum RequestType { RegisterCards, UnRegisterCards, USER_TO_TRANSACTION_MAPPING }

    public class FennetixLockCardHandlerDTO
    {
        public enum LockerMake { NONE, COCY, INNOVATE, PASSTECH, PASSTECHNOLOGIES, METRA, METRANEWCARD, SAFELOQ, HECERE, HECERE_API, HHL, LOCKTEC, ROI, BASIC_LOCK, ML_APCO, MLAPCO_API, ACCENTURE_API }
        public enum LockerSelectionMode { FREE, Zone, EntitlementLocker }
    }

    public class LockerAllocationDTO
    {
        public enum SearchByLockerAllocationParameters { CARD_ID, REFUNDED_FLAG }
        public int Id { get; set; } = -1;
        public int LockerId { get; set; } = -1;
        public int CardId { get; set; } = -1;
        public string CardNumber { get; set; }
        public int TrxId { get; set; } = -1;
        public int TrxLineId { get; set; } = -1;
        public DateTime ValidFromTime { get; set; }
        public DateTime ValidToTime { get; set; }
        public bool Refunded { get; set; }
        public string ZoneCode { get; set; }
    }

    public class LockerDTO
    {
        public int LockerId { get; set; } = -1;
        public string LockerName { get; set; }
        public int Identifier { get; set; } = -1;
        public string ExternalIdentifier { get; set; }
        public int PanelId { get; set; } = -1;
        public string LockerStatus { get; set; }
        public DateTime StatusChangeDate { get; set; }
        /// <summary>The locker's allocation that is not refunded, filled when the locker is loaded.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public LockerAllocationDTO LockerAllocated { get; set; }
    }

    public class LockerPanelDTO
    {
        public int PanelId { get; set; } = -1;
        public int ZoneId { get; set; } = -1;
    }

    public class LockerZonesDTO
    {
        public enum SearchByParameters { SITE_ID, CODE, IS_MIXED_MODE_ENABLED }
        public int ZoneId { get; set; } = -1;
        public string ZoneCode { get; set; }
        public string LockerMode { get; set; }
        public string LockerMake { get; set; }
    }

    public class LockerBlockedCardsDTO
    {
        public string CardNumber { get; set; }
    }

    public class Locker
    {
        public Locker(int lockerId, SqlTransaction sqlTransaction = null)
        {
            getLockerDTO = StandInRecords.Get<LockerDTO>().FirstOrDefault(l => l.LockerId == lockerId);
            if (getLockerDTO != null)
            {
                getLockerDTO.LockerAllocated = LockerAllocationList.Select("LockerId = @lockerId and Refunded = 0", sqlTransaction, new SqlParameter("@lockerId", lockerId)).LastOrDefault();
            }
        }
        public Locker(ExecutionContext executionContext, LockerDTO lockerDTO) { getLockerDTO = lockerDTO; }
        public LockerDTO getLockerDTO { get; private set; }

        public void Save(SqlTransaction sqlTransaction = null)
        {
            if (getLockerDTO.LockerId < 0)
            {
                getLockerDTO.LockerId = StandInRecords.NextId<LockerDTO>(l => l.LockerId);
            }
            StandInRecords.Get<LockerDTO>().RemoveAll(l => l.LockerId == getLockerDTO.LockerId && l != getLockerDTO);
            StandInRecords.Save(getLockerDTO);
        }
    }

    /// <summary>The locker log is a host table: the message is not kept.</summary>
    public static class LockerLog
    {
        public static void POSLockerLogMessage(int lockerId, string level, string message, string status) { }
    }

    public class LockerPanel
    {
        public LockerPanel(ExecutionContext executionContext, int panelId, SqlTransaction sqlTransaction = null)
        {
            getLockerPanelDTO = StandInRecords.Get<LockerPanelDTO>().FirstOrDefault(p => p.PanelId == panelId);
        }
        public LockerPanelDTO getLockerPanelDTO { get; private set; }
    }

    public class LockerZones
    {
        public LockerZones(ExecutionContext executionContext) { }
        public LockerZones(ExecutionContext executionContext, int zoneId, SqlTransaction sqlTransaction = null)
        {
            GetLockerZonesDTO = StandInRecords.Get<LockerZonesDTO>().FirstOrDefault(z => z.ZoneId == zoneId);
        }
        public LockerZonesDTO GetLockerZonesDTO { get; private set; }

        /// <summary>The zone of the locker's panel.</summary>
        public void LoadLockerZonebyLockerId(int lockerId)
        {
            LockerDTO lockerDTO = StandInRecords.Get<LockerDTO>().FirstOrDefault(l => l.LockerId == lockerId);
            LockerPanelDTO panelDTO = lockerDTO == null ? null : StandInRecords.Get<LockerPanelDTO>().FirstOrDefault(p => p.PanelId == lockerDTO.PanelId);
            GetLockerZonesDTO = panelDTO == null ? null : StandInRecords.Get<LockerZonesDTO>().FirstOrDefault(z => z.ZoneId == panelDTO.ZoneId);
        }
    }

    public class LockerZonesList
    {
        public LockerZonesList(ExecutionContext executionContext) { }

        public List<LockerZonesDTO> GetLockerZonesList(List<KeyValuePair<LockerZonesDTO.SearchByParameters, string>> searchParameters, bool loadChildRecords, SqlTransaction sqlTransaction = null)
        {
            IEnumerable<LockerZonesDTO> result = StandInRecords.Get<LockerZonesDTO>();
            foreach (KeyValuePair<LockerZonesDTO.SearchByParameters, string> p in searchParameters)
            {
                string v = p.Value;
                if (p.Key == LockerZonesDTO.SearchByParameters.CODE)
                {
                    result = result.Where(z => z.ZoneCode == v);
                }
            }
            return result.ToList();
        }
    }

    public class LockerBlockedCards
    {
        public LockerBlockedCards(string cardNumber)
        {
            lockerBlockedCardsDTO = StandInRecords.Get<LockerBlockedCardsDTO>().FirstOrDefault(b => b.CardNumber == cardNumber);
        }
        public LockerBlockedCardsDTO lockerBlockedCardsDTO { get; private set; }
    }

    public class LockerAllocation
    {
        public LockerAllocation() { }
        public LockerAllocation(int id, SqlTransaction sqlTransaction = null)
        {
            GetLockerAllocationDTO = LockerAllocationList.Select("Id = @id", sqlTransaction, new SqlParameter("@id", id)).FirstOrDefault();
        }
        public LockerAllocation(LockerAllocationDTO lockerAllocationDTO) { GetLockerAllocationDTO = lockerAllocationDTO; }
        public LockerAllocationDTO GetLockerAllocationDTO { get; private set; }

        /// <summary>The allocation of the card (and of the locker, unless -1) that is not refunded and not yet over.</summary>
        public LockerAllocationDTO GetValidAllocation(int lockerId, int cardId)
        {
            return LockerAllocationList.Select("cardId = @cardId and (LockerId = @lockerId or @lockerId = -1) and Refunded = 0 and ValidToTime > @now", null,
                new SqlParameter("@cardId", cardId), new SqlParameter("@lockerId", lockerId), new SqlParameter("@now", ServerDateTime.Now)).LastOrDefault();
        }

        public void LoadAllocationByCardId(int cardId)
        {
            GetLockerAllocationDTO = LockerAllocationList.Select("cardId = @cardId", null, new SqlParameter("@cardId", cardId)).LastOrDefault();
        }

        /// <summary>Adds the allocation (Id -1 gets the table's next id) or updates the row of its id.</summary>
        public void Save(SqlTransaction sqlTransaction = null)
        {
            StandInTable.Save("LockerAllocation", "Id", null, GetLockerAllocationDTO, sqlTransaction);
        }
    }

    public class LockerAllocationList
    {
        /// <summary>The allocations of the rows that match, oldest first.</summary>
        internal static List<LockerAllocationDTO> Select(string where, SqlTransaction sqlTransaction, params SqlParameter[] parameters)
        {
            return StandInTable.Select<LockerAllocationDTO>("LockerAllocation", null, where + " order by Id", sqlTransaction, parameters);
        }

        public List<LockerAllocationDTO> GetAllLockerAllocations(List<KeyValuePair<LockerAllocationDTO.SearchByLockerAllocationParameters, string>> searchParameters, SqlTransaction sqlTransaction = null)
        {
            IEnumerable<LockerAllocationDTO> result = Select("1 = 1", sqlTransaction);
            foreach (KeyValuePair<LockerAllocationDTO.SearchByLockerAllocationParameters, string> p in searchParameters)
            {
                string v = p.Value;
                switch (p.Key)
                {
                    case LockerAllocationDTO.SearchByLockerAllocationParameters.CARD_ID: result = result.Where(a => a.CardId.ToString() == v); break;
                    case LockerAllocationDTO.SearchByLockerAllocationParameters.REFUNDED_FLAG: result = result.Where(a => a.Refunded == (v == "1" || v == "Y")); break;
                }
            }
            return result.ToList();
        }
    }

    /// <summary>Lock card handler (a device): no card is written and no online command is sent.</summary>
    public class FennetixLockCardHandler
    {
        protected LockerAllocationDTO lockerAllocationDTO;
        public FennetixLockCardHandler(DeviceClass readerDevice, ExecutionContext executionContext) { }

        /// <summary>The card's allocation that is not refunded, else null.</summary>
        public LockerAllocationDTO GetLockerAllocationCardDetails(int cardId)
        {
            lockerAllocationDTO = LockerAllocationList.Select("cardId = @cardId and Refunded = 0", null, new SqlParameter("@cardId", cardId)).LastOrDefault();
            return lockerAllocationDTO;
        }

        public void SetAllocation(LockerAllocationDTO lockerAllocationDTO) { this.lockerAllocationDTO = lockerAllocationDTO; }

        public void CreateLockerCard(LockerAllocationDTO lockerAllocationDTO, string lockerMode, SqlTransaction sqlTransaction, string zoneCode, string lockerMake, DateTime entitlementStartDate)
        {
            this.lockerAllocationDTO = lockerAllocationDTO;
            lockerAllocationDTO.ZoneCode = zoneCode;
            if (lockerAllocationDTO.ValidFromTime == DateTime.MinValue)
            {
                lockerAllocationDTO.ValidFromTime = entitlementStartDate == DateTime.MinValue ? ServerDateTime.Now : entitlementStartDate;
            }
            new LockerAllocation(lockerAllocationDTO).Save(sqlTransaction);
        }

        public void ReturnLocker(SqlTransaction sqlTransaction)
        {
            lockerAllocationDTO.Refunded = true;
            new LockerAllocation(lockerAllocationDTO).Save(sqlTransaction);
        }

        public void CreateGuestCard(DateTime validFromTime, DateTime validToTime, bool lockOnCardSwap, uint lockerIdentifier, string zoneCode, int lockerId, string lockerMake, string lockerExternalId) { }
        public void SendOnlineCommand(string serviceUrl, RequestType requestType, string lockerIdentifier, List<string> cardNumberList, string zoneCode, string lockerMake) { }
    }

    public class CocyLockCardHandler : FennetixLockCardHandler
    {
        public CocyLockCardHandler(DeviceClass readerDevice, ExecutionContext executionContext, byte customerKey) : base(readerDevice, executionContext) { }
    }

    public class InnovateLockCardHandler : FennetixLockCardHandler
    {
        public InnovateLockCardHandler(DeviceClass readerDevice, ExecutionContext executionContext, byte customerKey, string cardNumber) : base(readerDevice, executionContext) { }
    }

    public class PassTechLockCardHandler : FennetixLockCardHandler
    {
        public PassTechLockCardHandler(DeviceClass readerDevice, ExecutionContext executionContext) : base(readerDevice, executionContext) { }
    }

    public class MetraLockCardHandler : FennetixLockCardHandler
    {
        public MetraLockCardHandler(DeviceClass readerDevice, ExecutionContext executionContext, string cardNumber, string lockerIdentifier, string zoneCode,
                                    string lockerMake, string lockerMode) : base(readerDevice, executionContext) { }
    }

    public class HecereLockCardHandler : FennetixLockCardHandler
    {
        public HecereLockCardHandler(DeviceClass readerDevice, ExecutionContext executionContext, string cardNumber) : base(readerDevice, executionContext) { }
    }
}
