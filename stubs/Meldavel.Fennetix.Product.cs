// Stand-in for the platform's product module (Meldavel.Fennetix.Product): facility maps and their
// schedules from the data folder (FacilityMapDTO.json, FacilityMapScheduleContainerDTO.json), and
// the business week (Monday to Sunday) of a date; products, their containers, combos, modifier sets
// and availability; facilities, facility waivers, master schedules and the schedules eligible
// for a slot (from the facility map schedules); the seats of facilities (in the table FacilitySeats); attraction bookings and
// their seats (in the tables AttractionBookings and AttractionBookingSeats); check-ins and their details
// (in the tables CheckIns and CheckInDetails; a check-out refuses a guest not checked in or paused); reservations;
// subscriptions built from the products' subscription setups (ProductSubscriptionDTO.json) and their billing schedules (in the
// table SubscriptionBillingSchedule); order type groups. Each record type is read from
// <data folder>/<type name>.json and added to by the Save methods; orders live in the table orderHeader. Two methods read this library's
// own tables through DataAccessHandler: the guests already booked on a facility map
// (TrxReservationSchedule) and the quantities of a cancelled transaction (trx_lines). The booking
// completion time comes from the default BOOKING_COMPLETION_TIME_LIMIT (minutes). A modifier dialog
// (a small Windows Forms form) lets the user tick a product's modifiers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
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
        public List<FacilityDTO> FacilityDTOList { get; set; } = new List<FacilityDTO>();
    }

    public class FacilityMapDTO
    {
        public int FacilityMapId { get; set; } = -1;
        public string FacilityMapName { get; set; }
        public int SiteId { get; set; } = -1;
        public string ActivityType { get; set; }
        public List<int> ProductIdList { get; set; } = new List<int>();
        public int? GraceTime { get; set; }
        public int CancellationProductId { get; set; } = -1;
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

namespace Meldavel.Fennetix.Product
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Linq;
    using System.Windows.Forms;
    using Meldavel.Core.Utilities;
    using Newtonsoft.Json;

    /// <summary>Copies of stand-in records, so callers that change a record do not change the list.</summary>
    internal static class StandInCopy
    {
        public static T Of<T>(T record) { return record == null ? record : JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(record)); }
    }

    // ---------- products ----------

    public enum ManualProductType { CREDITPLUS }
    public enum PRODUCT_TYPE_ENUM { ATTRACTION }
    public enum ProductType_VALUES { ATTRACTION }
    public enum CheckInStatus { PENDING, ORDERED, CHECKEDIN, PAUSED, CHECKEDOUT }

    public class ProductsDTO
    {
        public enum SearchByProductParameters { ACTIVE_FLAG, CATEGORY_ID, POS_TYPE, PRODUCTTYPE, SITE_ID }
        public int ProductId { get; set; } = -1;
        public string ProductName { get; set; }
        public string ProductType { get; set; }
        public int CategoryId { get; set; } = -1;
        public decimal Price { get; set; }
        public bool ActiveFlag { get; set; } = true;
        public string AutoCheckOut { get; set; } = "N";
        public string AutoGenerateCardNumber { get; set; } = "N";
        public string CardSale { get; set; } = "N";
        public string TaxInclusivePrice { get; set; } = "N";
        public int? AvailableUnits { get; set; }
        public bool LoadToSingleCard { get; set; }
        public DateTime StartDate { get; set; } = DateTime.MinValue;
        public DateTime ExpiryDate { get; set; } = DateTime.MinValue;
        public int SiteId { get; set; } = -1;
        public bool AutoShowinPOS { get; set; }
    }

    public class ProductsList
    {
        public ProductsList(ExecutionContext executionContext) { }
        /// <summary>Products matching the parameters (POS_TYPE, as its caller looks up SERVICECHARGE, matches the product type).</summary>
        public List<ProductsDTO> GetProductsDTOList(List<KeyValuePair<ProductsDTO.SearchByProductParameters, string>> searchParameters)
        {
            IEnumerable<ProductsDTO> result = StandInRecords.Get<ProductsDTO>();
            foreach (KeyValuePair<ProductsDTO.SearchByProductParameters, string> p in searchParameters ?? new List<KeyValuePair<ProductsDTO.SearchByProductParameters, string>>())
            {
                switch (p.Key)
                {
                    case ProductsDTO.SearchByProductParameters.ACTIVE_FLAG: bool active = p.Value == "Y" || p.Value == "1"; result = result.Where(x => x.ActiveFlag == active); break;
                    case ProductsDTO.SearchByProductParameters.CATEGORY_ID: result = result.Where(x => x.CategoryId.ToString() == p.Value); break;
                    case ProductsDTO.SearchByProductParameters.POS_TYPE:
                    case ProductsDTO.SearchByProductParameters.PRODUCTTYPE: result = result.Where(x => x.ProductType == p.Value); break;
                    case ProductsDTO.SearchByProductParameters.SITE_ID: result = result.Where(x => p.Value == "-1" || x.SiteId == -1 || x.SiteId.ToString() == p.Value); break;
                }
            }
            return result.Select(StandInCopy.Of).ToList();
        }
    }

    /// <summary>A product's choice of modifiers: the product, its modifier sets and the products picked in them.</summary>
    public class PurchasedProducts
    {
        public int ProductId { get; set; } = -1;
        public string ProductName { get; set; }
        public decimal Price { get; set; }
        public int TrxLineId { get; set; } = -1;
        public bool IsSelected { get; set; }
        public PurchasedProducts ParentModifierProduct { get; set; }
        public List<PurchasedModifierSet> PurchasedModifierSetDTOList { get; set; } = new List<PurchasedModifierSet>();
    }

    public class ModifierSetDetailsDTO
    {
        public int ModifierSetId { get; set; } = -1;
        public int ModifierProductId { get; set; } = -1;
        public decimal Price { get; set; }
    }

    public class ModifierSetDTO
    {
        public int ModifierSetId { get; set; } = -1;
        public string SetName { get; set; }
        public int? ParentModifierSetId { get; set; }
        public int FreeQuantity { get; set; }
        public List<ModifierSetDetailsDTO> ModifierSetDetailsDTO { get; set; } = new List<ModifierSetDetailsDTO>();
    }

    public class PurchasedModifierSet : ModifierSetDTO
    {
        public List<PurchasedProducts> PurchasedProductsList { get; set; } = new List<PurchasedProducts>();
    }

    public class ModifierSetBL
    {
        public ModifierSetBL(int modifierSetId, ExecutionContext executionContext, bool loadChildRecords = false)
        {
            GetModifierSetDTO = StandInCopy.Of(StandInRecords.Get<ModifierSetDTO>().Find(m => m.ModifierSetId == modifierSetId));
            if (GetModifierSetDTO != null && !loadChildRecords)
            {
                GetModifierSetDTO.ModifierSetDetailsDTO = new List<ModifierSetDetailsDTO>();
            }
        }
        public ModifierSetDTO GetModifierSetDTO { get; private set; }
    }

    public class Products
    {
        public Products() { }
        public Products(int productId) : this(null, productId) { }
        public Products(ExecutionContext executionContext, int productId, bool loadChildRecords = false, bool activeChildRecords = false, SqlTransaction sqlTransaction = null)
        {
            ProductId = productId;
            GetProductsDTO = StandInCopy.Of(StandInRecords.Get<ProductsDTO>().Find(p => p.ProductId == productId));
        }
        private int ProductId { get; set; } = -1;
        public ProductsDTO GetProductsDTO { get; private set; }

        /// <summary>The product with its modifier sets (PurchasedProducts.json holds them per product), tied to the line index given.</summary>
        public PurchasedProducts GetPurchasedProducts(int trxLineId)
        {
            PurchasedProducts purchasedProducts = StandInCopy.Of(StandInRecords.Get<PurchasedProducts>().Find(p => p.ProductId == ProductId));
            if (purchasedProducts == null && GetProductsDTO != null)
            {
                purchasedProducts = new PurchasedProducts { ProductId = GetProductsDTO.ProductId, ProductName = GetProductsDTO.ProductName, Price = GetProductsDTO.Price };
            }
            if (purchasedProducts != null)
            {
                purchasedProducts.TrxLineId = trxLineId;
            }
            return purchasedProducts;
        }

        /// <summary>The parent modifier's price in the set: its detail price there, else its own price.</summary>
        public decimal UpdateParentModifierPrice(PurchasedProducts childPurchasedProducts, ModifierSetDTO modifierSetDTO)
        {
            PurchasedProducts parent = childPurchasedProducts.ParentModifierProduct;
            ModifierSetDetailsDTO detail = modifierSetDTO == null || modifierSetDTO.ModifierSetDetailsDTO == null ? null
                : modifierSetDTO.ModifierSetDetailsDTO.Find(d => d.ModifierProductId == parent.ProductId && d.Price >= 0);
            return detail != null ? detail.Price : parent.Price;
        }
    }

    public class ComboProductContainerDTO
    {
        public int ChildProductId { get; set; } = -1;
        public int CategoryId { get; set; } = -1;
        public decimal Quantity { get; set; }
        public decimal? Price { get; set; }
        public decimal? AllocatedPricePercentage { get; set; }
    }

    public class ProductsContainerDTO
    {
        public enum PauseUnPauseType { None, Pause, UnPause }
        public enum ForMembershipOnlyEnum { Y, N }
        public int ProductId { get; set; } = -1;
        public string ProductName { get; set; }
        public string ProductType { get; set; }
        public int SiteId { get; set; } = -1;
        public bool IsActive { get; set; } = true;
        public decimal Price { get; set; }
        public string TaxInclusivePrice { get; set; } = "N";
        public int MinimumQuantity { get; set; }
        public bool IsTransferCard { get; set; }
        public PauseUnPauseType PauseType { get; set; } = PauseUnPauseType.None;
        public bool ServiceChargeIsApplicable { get; set; }
        public decimal? ServiceChargePercentage { get; set; }
        public bool GratuityIsApplicable { get; set; }
        public decimal? GratuityPercentage { get; set; }
        public List<ComboProductContainerDTO> ComboProductContainerDTOList { get; set; } = new List<ComboProductContainerDTO>();
    }

    public static class ProductsContainerList
    {
        private static IEnumerable<ProductsContainerDTO> OfSite(int siteId)
        {
            return StandInRecords.Get<ProductsContainerDTO>().Where(p => siteId == -1 || p.SiteId == -1 || p.SiteId == siteId);
        }
        public static ProductsContainerDTO GetProductsContainerDTO(ExecutionContext executionContext, int productId)
        {
            return OfSite(executionContext.GetSiteId()).FirstOrDefault(p => p.ProductId == productId);
        }
        /// <summary>The site's system product of the type asked for (SERVICECHARGE, GRATUITY, ...).</summary>
        public static ProductsContainerDTO GetSystemProductContainerDTO(int siteId, string productType)
        {
            return OfSite(siteId).FirstOrDefault(p => p.ProductType == productType);
        }
        public static List<ProductsContainerDTO> GetActiveProductsContainerDTOList(int siteId, string productType)
        {
            return OfSite(siteId).Where(p => p.IsActive && p.ProductType == productType).ToList();
        }
    }

    public class ComboProductDTO
    {
        public enum SearchByParameters { ID, PRODUCT_ID, IS_ACTIVE, ISACTIVE, ADDITIONAL_PRODUCT, SITE_ID }
        public ComboProductDTO() { }
        public ComboProductDTO(int comboProductId, int productId, int childProductId, int? quantity, int categoryId, string displayGroup, bool priceInclusive,
            bool additionalProduct, int displayOrder, decimal? price, int? sortOrder, int siteId, string guid, bool synchStatus, int masterEntityId,
            string createdBy, DateTime creationDate, string lastUpdatedBy, DateTime lastUpdateDate, string childProductType, string childProductName,
            string childProductAutoGenerateCardNumber, bool isActive, string externalSourceReference, int? maximumQuantity, decimal? allocatedPricePercentage)
        {
            ComboProductId = comboProductId; ProductId = productId; ChildProductId = childProductId; Quantity = quantity; CategoryId = categoryId;
            Price = price; SiteId = siteId; ChildProductType = childProductType; ChildProductName = childProductName; IsActive = isActive;
            AdditionalProduct = additionalProduct; MaximumQuantity = maximumQuantity; AllocatedPricePercentage = allocatedPricePercentage;
        }
        public int ComboProductId { get; set; } = -1;
        public int ProductId { get; set; } = -1;
        public int ChildProductId { get; set; } = -1;
        public string ChildProductName { get; set; }
        public string ChildProductType { get; set; }
        public int CategoryId { get; set; } = -1;
        public int? Quantity { get; set; }
        public int? MaximumQuantity { get; set; }
        public decimal? Price { get; set; }
        public decimal? AllocatedPricePercentage { get; set; }
        public bool AdditionalProduct { get; set; }
        public bool IsActive { get; set; } = true;
        public int SiteId { get; set; } = -1;
    }

    public class ComboProductBL
    {
        public ComboProductBL(ExecutionContext executionContext, int comboProductId)
        {
            ComboProductDTO = StandInCopy.Of(StandInRecords.Get<ComboProductDTO>().Find(c => c.ComboProductId == comboProductId));
        }
        public ComboProductDTO ComboProductDTO { get; private set; }
    }

    public class ComboProductList
    {
        public ComboProductList(ExecutionContext executionContext) { }

        public List<ComboProductDTO> GetComboProductDTOList(List<KeyValuePair<ComboProductDTO.SearchByParameters, string>> searchParameters)
        {
            IEnumerable<ComboProductDTO> result = StandInRecords.Get<ComboProductDTO>();
            foreach (KeyValuePair<ComboProductDTO.SearchByParameters, string> p in searchParameters ?? new List<KeyValuePair<ComboProductDTO.SearchByParameters, string>>())
            {
                switch (p.Key)
                {
                    case ComboProductDTO.SearchByParameters.ID: result = result.Where(x => x.ComboProductId.ToString() == p.Value); break;
                    case ComboProductDTO.SearchByParameters.PRODUCT_ID: result = result.Where(x => x.ProductId.ToString() == p.Value); break;
                    case ComboProductDTO.SearchByParameters.IS_ACTIVE:
                    case ComboProductDTO.SearchByParameters.ISACTIVE: bool active = p.Value == "1" || p.Value == "Y"; result = result.Where(x => x.IsActive == active); break;
                    case ComboProductDTO.SearchByParameters.ADDITIONAL_PRODUCT: bool additional = p.Value == "1" || p.Value == "Y"; result = result.Where(x => x.AdditionalProduct == additional); break;
                    case ComboProductDTO.SearchByParameters.SITE_ID: result = result.Where(x => p.Value == "-1" || x.SiteId == -1 || x.SiteId.ToString() == p.Value); break;
                }
            }
            return result.Select(StandInCopy.Of).ToList();
        }

        /// <summary>Children of the combo that have a price set.</summary>
        public static List<ComboProductContainerDTO> GetComboChildPriceList(ProductsContainerDTO comboProduct)
        {
            return (comboProduct.ComboProductContainerDTOList ?? new List<ComboProductContainerDTO>()).Where(c => c.Price != null).ToList();
        }
        /// <summary>Children of the combo that have a price percentage set.</summary>
        public static List<ComboProductContainerDTO> GetComboChildAllocatedPricePercentageList(ProductsContainerDTO comboProduct)
        {
            return (comboProduct.ComboProductContainerDTOList ?? new List<ComboProductContainerDTO>()).Where(c => c.AllocatedPricePercentage != null).ToList();
        }
        public static decimal GetSumOfPrices(ProductsContainerDTO comboProduct)
        {
            return GetComboChildPriceList(comboProduct).Sum(c => c.Price.Value * (c.Quantity <= 0 ? 1 : c.Quantity));
        }
        public static decimal GetSumOfPercentages(ProductsContainerDTO comboProduct)
        {
            return GetComboChildAllocatedPricePercentageList(comboProduct).Sum(c => c.AllocatedPricePercentage.Value);
        }
        /// <summary>Valid when every child has either a price or a percentage, not both, and the percentages add up to 100 when all are percentages.</summary>
        public static bool IsValidComboChildPriceAndPercentageSetup(ProductsContainerDTO comboProduct)
        {
            List<ComboProductContainerDTO> children = comboProduct.ComboProductContainerDTOList ?? new List<ComboProductContainerDTO>();
            if (children.Exists(c => (c.Price == null) == (c.AllocatedPricePercentage == null)))
            {
                return false;
            }
            return !children.TrueForAll(c => c.AllocatedPricePercentage != null) || GetSumOfPercentages(comboProduct) == 100;
        }
    }

    public class ProductsAvailabilityDTO
    {
        public int Id { get; set; } = -1;
        public int ProductId { get; set; } = -1;
        public string ProductName { get; set; }
        public bool IsAvailable { get; set; } = true;
        public decimal AvailableQty { get; set; }
        public DateTime? UnavailableTill { get; set; }
        public string ApprovedBy { get; set; }
    }

    public class ProductsAvailabilityListBL
    {
        public ProductsAvailabilityListBL(ExecutionContext executionContext) { }
        /// <summary>The availability record of the product; an empty one (Id -1, available) when it has none.</summary>
        public ProductsAvailabilityDTO SearchUnavailableProductByProductId(int productId, SqlTransaction sqlTransaction = null)
        {
            return StandInRecords.Get<ProductsAvailabilityDTO>().Find(p => p.ProductId == productId) ?? new ProductsAvailabilityDTO { ProductId = productId };
        }
    }

    public class ProductsAvailabilityBL
    {
        private readonly ProductsAvailabilityDTO productsAvailabilityDTO;
        private readonly SqlTransaction sqlTransaction;
        public ProductsAvailabilityBL(ExecutionContext executionContext, SqlTransaction sqlTransaction) { this.sqlTransaction = sqlTransaction; }
        public ProductsAvailabilityBL(ExecutionContext executionContext, ProductsAvailabilityDTO productsAvailabilityDTO, SqlTransaction sqlTransaction)
        {
            this.productsAvailabilityDTO = productsAvailabilityDTO;
            this.sqlTransaction = sqlTransaction;
        }
        public void Save(string approvedBy)
        {
            productsAvailabilityDTO.ApprovedBy = approvedBy;
            if (productsAvailabilityDTO.Id < 0)
            {
                productsAvailabilityDTO.Id = StandInRecords.NextId<ProductsAvailabilityDTO>(p => p.Id);
            }
            StandInRecords.Save(productsAvailabilityDTO);
        }
        /// <summary>Gives the quantities of the cancelled transaction's lines (from trx_lines) back to the unavailable products; returns the records updated.</summary>
        public int UpdateAvailableQuantityForCancelledTransaction(int trxId)
        {
            System.Data.DataTable lines = new DataAccessHandler().executeSelectQuery(
                "SELECT product_id, SUM(quantity) quantity FROM trx_lines WHERE TrxId = @TrxId GROUP BY product_id",
                new[] { new SqlParameter("@TrxId", trxId) }, sqlTransaction);
            int updated = 0;
            foreach (System.Data.DataRow line in lines.Rows)
            {
                ProductsAvailabilityDTO availability = StandInRecords.Get<ProductsAvailabilityDTO>().Find(p => p.ProductId == Convert.ToInt32(line["product_id"]) && !p.IsAvailable);
                if (availability != null)
                {
                    availability.AvailableQty += Convert.ToDecimal(line["quantity"]);
                    updated++;
                }
            }
            return updated;
        }
    }

    public struct LinkedPurchaseProductsStruct
    {
        public int ProductId;
    }

    /// <summary>Approval of a manager for an action on a transaction or line.</summary>
    public class ApprovalAction
    {
        public enum ApprovalActionType { ADD, ADD_DISCOUNT, COMPLETE, ITEM_REFUND, OVERRIDE_WAIVER, RESET_OVERRIDEN_WAIVER, SAVE }
        public ApprovalAction(string approverId, DateTime? approvalTime = null) { ApproverId = approverId; ApprovalTime = approvalTime; }
        public string ApproverId { get; set; }
        public DateTime? ApprovalTime { get; set; }
        public static string GetApprovalActionType(ApprovalActionType approvalActionType) { return approvalActionType.ToString(); }
    }

    /// <summary>The modifier dialog: one checked list per modifier set of the product; OK keeps the ticks.</summary>
    public class FrmProductModifier : Form
    {
        public class TransactionModifier
        {
            public PurchasedProducts purchasedProducts;
            public List<PurchasedModifierSet> ModifierSetDTO;
        }

        public TransactionModifier transactionModifier = new TransactionModifier();
        private readonly List<KeyValuePair<PurchasedModifierSet, CheckedListBox>> setLists = new List<KeyValuePair<PurchasedModifierSet, CheckedListBox>>();

        public FrmProductModifier(int productId, string productName, Meldavel.Core.Utilities.Utilities utilities, PurchasedProducts purchasedProducts, bool showFormAuto)
        {
            ProductsDTO product = StandInRecords.Get<ProductsDTO>().Find(p => p.ProductId == productId);
            transactionModifier.purchasedProducts = purchasedProducts;
            transactionModifier.ModifierSetDTO = purchasedProducts == null ? new List<PurchasedModifierSet>() : purchasedProducts.PurchasedModifierSetDTOList ?? new List<PurchasedModifierSet>();
            ModifierExists = transactionModifier.ModifierSetDTO.Exists(s => s.ModifierSetDetailsDTO != null && s.ModifierSetDetailsDTO.Any());
            AutoShowInPOS = product != null && product.AutoShowinPOS;
            Text = productName;
            FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, AutoScroll = true };
            foreach (PurchasedModifierSet set in transactionModifier.ModifierSetDTO)
            {
                panel.Controls.Add(new Label { Text = set.SetName, AutoSize = true });
                CheckedListBox list = new CheckedListBox { CheckOnClick = true, Width = 300 };
                foreach (ModifierSetDetailsDTO detail in set.ModifierSetDetailsDTO ?? new List<ModifierSetDetailsDTO>())
                {
                    ProductsDTO modifier = StandInRecords.Get<ProductsDTO>().Find(p => p.ProductId == detail.ModifierProductId);
                    bool picked = (set.PurchasedProductsList ?? new List<PurchasedProducts>()).Exists(p => p.ProductId == detail.ModifierProductId);
                    list.Items.Add(modifier != null ? modifier.ProductName : detail.ModifierProductId.ToString(), picked);
                }
                panel.Controls.Add(list);
                setLists.Add(new KeyValuePair<PurchasedModifierSet, CheckedListBox>(set, list));
            }
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            ok.Click += (s, e) => KeepTicks();
            panel.Controls.Add(ok);
            panel.Controls.Add(cancel);
            Controls.Add(panel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public bool ModifierExists { get; private set; }
        public bool AutoShowInPOS { get; private set; }

        /// <summary>Ticked products become selected picks of their set; unticked picks that have a line are marked unselected.</summary>
        private void KeepTicks()
        {
            foreach (KeyValuePair<PurchasedModifierSet, CheckedListBox> setList in setLists)
            {
                PurchasedModifierSet set = setList.Key;
                List<PurchasedProducts> picks = set.PurchasedProductsList ?? new List<PurchasedProducts>();
                List<PurchasedProducts> newPicks = new List<PurchasedProducts>();
                List<ModifierSetDetailsDTO> details = set.ModifierSetDetailsDTO ?? new List<ModifierSetDetailsDTO>();
                for (int i = 0; i < details.Count; i++)
                {
                    ModifierSetDetailsDTO detail = details[i];
                    bool ticked = setList.Value.GetItemChecked(i);
                    PurchasedProducts pick = picks.Find(p => p.ProductId == detail.ModifierProductId);
                    if (pick == null && ticked)
                    {
                        pick = new Products(detail.ModifierProductId).GetPurchasedProducts(-1);
                        if (pick != null && detail.Price >= 0)
                        {
                            pick.Price = detail.Price;
                        }
                    }
                    if (pick != null && (ticked || pick.TrxLineId != -1))
                    {
                        pick.IsSelected = ticked;
                        newPicks.Add(pick);
                    }
                }
                set.PurchasedProductsList = newPicks;
            }
        }
    }

    // ---------- facilities and schedules ----------

    public class FacilityDTO
    {
        public int FacilityId { get; set; } = -1;
        public string FacilityName { get; set; }
    }

    public class FacilitySeatsDTO
    {
        public int SeatId { get; set; } = -1;
        public int FacilityId { get; set; } = -1;
        public int BookedSeat { get; set; } = -1;
    }

    public class FacilitySeatsBL
    {
        public FacilitySeatsBL(ExecutionContext executionContext) { }
        /// <summary>The facility's seats; BookedSeat holds the booking of the seat on that schedule and time, -1 when free.</summary>
        public List<FacilitySeatsDTO> GetFacilitySeats(int facilityId, int scheduleId, DateTime scheduleFromDate)
        {
            List<AttractionBookingDTO> bookings = AttractionBookings.Live("AttractionScheduleId = @scheduleId and ScheduleFromDate = @from", null,
                new SqlParameter("@scheduleId", scheduleId), new SqlParameter("@from", scheduleFromDate));
            List<FacilitySeatsDTO> seats = StandInTable.Select<FacilitySeatsDTO>("FacilitySeats", null, "FacilityId = @facilityId order by SeatId", null, new SqlParameter("@facilityId", facilityId));
            foreach (FacilitySeatsDTO seat in seats)
            {
                AttractionBookingDTO booking = bookings.Find(b => b.AttractionBookingSeatsDTOList != null && b.AttractionBookingSeatsDTOList.Exists(s => s.SeatId == seat.SeatId));
                seat.BookedSeat = booking == null ? -1 : booking.BookingId;
            }
            return seats;
        }
    }

    public class FacilityWaiverDTO
    {
        public enum SearchByParameters { ACTIVE_FLAG, END_DATETIME, PRODUCT_ID, SITE_ID, START_DATETIME }
        public int FacilityId { get; set; } = -1;
        public int WaiverSetId { get; set; } = -1;
        public DateTime? EffectiveFrom { get; set; }
        public DateTime? EffectiveTo { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public class FacilityWaiverListBL
    {
        public FacilityWaiverListBL(ExecutionContext executionContext) { }
        /// <summary>Waivers of the facilities that the product's facility maps hold, in effect in the window given.</summary>
        public List<FacilityWaiverDTO> GetAllFacilityWaiverList(List<KeyValuePair<FacilityWaiverDTO.SearchByParameters, string>> searchParameters)
        {
            IEnumerable<FacilityWaiverDTO> result = StandInRecords.Get<FacilityWaiverDTO>();
            foreach (KeyValuePair<FacilityWaiverDTO.SearchByParameters, string> p in searchParameters ?? new List<KeyValuePair<FacilityWaiverDTO.SearchByParameters, string>>())
            {
                switch (p.Key)
                {
                    case FacilityWaiverDTO.SearchByParameters.ACTIVE_FLAG: bool active = p.Value == "1" || p.Value == "Y"; result = result.Where(x => x.IsActive == active); break;
                    case FacilityWaiverDTO.SearchByParameters.PRODUCT_ID:
                        List<int> facilityIds = StandInRecords.Get<FacilityMapDTO>().Where(m => m.ProductIdList.Select(i => i.ToString()).Contains(p.Value))
                            .SelectMany(m => m.FacilityMapDetailsDTOList).Where(d => d.IsActive).Select(d => d.FacilityId).ToList();
                        result = result.Where(x => facilityIds.Contains(x.FacilityId)); break;
                    case FacilityWaiverDTO.SearchByParameters.START_DATETIME: DateTime start = DateTime.Parse(p.Value, System.Globalization.CultureInfo.InvariantCulture); result = result.Where(x => x.EffectiveTo == null || x.EffectiveTo >= start); break;
                    case FacilityWaiverDTO.SearchByParameters.END_DATETIME: DateTime end = DateTime.Parse(p.Value, System.Globalization.CultureInfo.InvariantCulture); result = result.Where(x => x.EffectiveFrom == null || x.EffectiveFrom <= end); break;
                }
            }
            return result.ToList();
        }
    }

    public class FacilityMapBL
    {
        public FacilityMapBL(ExecutionContext executionContext, int facilityMapId, bool loadChildRecords = true, bool activeChildRecords = true, SqlTransaction sqlTransaction = null)
        {
            FacilityMapDTO = StandInCopy.Of(StandInRecords.Get<FacilityMapDTO>().Find(f => f.FacilityMapId == facilityMapId));
            if (FacilityMapDTO != null)
            {
                FacilityMapDTO.FacilityMapDetailsDTOList = loadChildRecords ? FacilityMapDTO.FacilityMapDetailsDTOList.Where(d => !activeChildRecords || d.IsActive).ToList() : new List<FacilityMapDetailsDTO>();
                foreach (FacilityMapDetailsDTO detail in FacilityMapDTO.FacilityMapDetailsDTOList)
                {
                    detail.FacilityDTOList = StandInRecords.Get<FacilityDTO>().Where(f => f.FacilityId == detail.FacilityId).ToList();
                }
            }
        }
        public FacilityMapBL(ExecutionContext executionContext, FacilityMapDTO facilityMapDTO) { FacilityMapDTO = facilityMapDTO; }
        public FacilityMapDTO FacilityMapDTO { get; private set; }

        /// <summary>The facilities of the map's active details.</summary>
        public List<FacilityDTO> GetMappedFacilityDTOList()
        {
            List<int> facilityIds = FacilityMapDTO.FacilityMapDetailsDTOList.Where(d => d.IsActive).Select(d => d.FacilityId).ToList();
            return StandInRecords.Get<FacilityDTO>().Where(f => facilityIds.Contains(f.FacilityId)).ToList();
        }

        public string GetMappedFacilityNames()
        {
            return string.Join(", ", GetMappedFacilityDTOList().Select(f => f.FacilityName));
        }

        /// <summary>Units of the live attraction bookings of the map that overlap [fromDate, toDate), but for the booking given.</summary>
        public int GetTotalBookedUnitsForAttraction(DateTime fromDate, DateTime toDate, int excludeBookingId = -1)
        {
            return AttractionBookings.Live("FacilityMapId = @facilityMapId and BookingId != @bookingId and ScheduleFromDate < @to and ScheduleToDate > @from", null,
                new SqlParameter("@facilityMapId", FacilityMapDTO.FacilityMapId), new SqlParameter("@bookingId", excludeBookingId),
                new SqlParameter("@from", fromDate), new SqlParameter("@to", toDate)).Sum(b => b.BookedUnits);
        }

        /// <summary>Guests of the live reservation schedules of the map that overlap [fromDate, toDate), other than those of the transaction and schedule given.</summary>
        public int GetTotalBookedUnitsForReservation(DateTime fromDate, DateTime toDate, int trxId, int trxReservationScheduleId, SqlTransaction sqlTransaction = null)
        {
            string query = @"SELECT ISNULL(SUM(trs.GuestQuantity), 0)
                               FROM TrxReservationSchedule trs
                              WHERE trs.FacilityMapId = @FacilityMapId
                                AND trs.Cancelled = 0
                                AND ISNULL(trs.ExpiryDate, getdate() + 1) > getdate()
                                AND trs.ScheduleFromDate < @ToDate
                                AND trs.ScheduleToDate > @FromDate
                                AND trs.TrxId != @TrxId
                                AND trs.TrxReservationScheduleId != @TrxReservationScheduleId";
            object value = new DataAccessHandler().executeScalar(query, new[] {
                new SqlParameter("@FacilityMapId", FacilityMapDTO.FacilityMapId), new SqlParameter("@FromDate", fromDate), new SqlParameter("@ToDate", toDate),
                new SqlParameter("@TrxId", trxId), new SqlParameter("@TrxReservationScheduleId", trxReservationScheduleId) }, sqlTransaction);
            return Convert.ToInt32(value);
        }
    }

    public class SchedulesDTO
    {
        public int ScheduleId { get; set; } = -1;
        public int NotificationTagProfileId { get; set; } = -1;
    }

    public class SchedulesBL
    {
        public SchedulesBL(ExecutionContext executionContext, int scheduleId, SqlTransaction sqlTransaction, bool loadChildRecords)
        {
            ScheduleDTO = StandInRecords.Get<SchedulesDTO>().Find(s => s.ScheduleId == scheduleId);
        }
        public SchedulesDTO ScheduleDTO { get; private set; }
    }

    /// <summary>A master schedule: the schedules of FacilityMapScheduleContainerDTO.json that carry its id.</summary>
    public class MasterScheduleBL
    {
        public MasterScheduleBL(int masterScheduleId) { MasterScheduleId = masterScheduleId; }
        public int MasterScheduleId { get; private set; }
    }

    public class ScheduleDetailsDTO
    {
        public int ScheduleId { get; set; } = -1;
        public string ScheduleName { get; set; }
        public DateTime ScheduleFromDate { get; set; }
        public DateTime ScheduleToDate { get; set; }
        public decimal ScheduleFromTime { get; set; }
        public decimal ScheduleToTime { get; set; }
        public int FacilityMapId { get; set; } = -1;
        public string FacilityMapName { get; set; }
        public FacilityMapDTO FacilityMapDTO { get; set; }
        public int AttractionPlayId { get; set; } = -1;
        public int? TotalUnits { get; set; }
        public int? RuleUnits { get; set; }
    }

    public class MasterScheduleList
    {
        public MasterScheduleList(ExecutionContext executionContext) { }

        public List<MasterScheduleBL> GetAllMasterScheduleBLList()
        {
            return StandInRecords.Get<FacilityMapScheduleContainerDTO>().Select(s => s.MasterScheduleId).Distinct()
                .Select(id => new MasterScheduleBL(id)).ToList();
        }

        /// <summary>
        /// Schedules of the master schedules given, on the date, of the facility map (and product, -1: any) whose activity
        /// type is the one asked for, that cover the slot [fromTime, toTime] (hour.minutes).
        /// </summary>
        public List<ScheduleDetailsDTO> GetEligibleSchedules(List<MasterScheduleBL> masterScheduleBLList, DateTime scheduleDate, decimal fromTime, decimal toTime,
                                                            int facilityMapId, int productId, string activityType)
        {
            List<int> masterScheduleIds = masterScheduleBLList.Select(m => m.MasterScheduleId).ToList();
            List<FacilityMapDTO> facilityMaps = StandInRecords.Get<FacilityMapDTO>().Where(f => (facilityMapId == -1 || f.FacilityMapId == facilityMapId)
                && string.Equals(f.ActivityType, activityType, StringComparison.OrdinalIgnoreCase) && (productId == -1 || f.ProductIdList.Contains(productId))).ToList();
            return StandInRecords.Get<FacilityMapScheduleContainerDTO>()
                .Where(s => masterScheduleIds.Contains(s.MasterScheduleId) && s.ScheduleDate.Date == scheduleDate.Date && facilityMaps.Exists(f => f.FacilityMapId == s.FacilityMapId)
                            && s.ScheduleTimeFrom <= fromTime && (s.ScheduleTimeTo >= toTime || s.ScheduleTimeTo < s.ScheduleTimeFrom))
                .Select(s => new ScheduleDetailsDTO
                {
                    ScheduleId = s.ScheduleId, ScheduleName = s.ScheduleName, ScheduleFromDate = s.ScheduleDateFrom, ScheduleToDate = s.ScheduleDateTo,
                    ScheduleFromTime = s.ScheduleTimeFrom, ScheduleToTime = s.ScheduleTimeTo, FacilityMapId = s.FacilityMapId, FacilityMapName = s.FacilityMapName,
                    FacilityMapDTO = StandInCopy.Of(facilityMaps.Find(f => f.FacilityMapId == s.FacilityMapId)), TotalUnits = s.FacilityCapacity, RuleUnits = s.ScheduleCapacity
                }).ToList();
        }
    }

    // ---------- attraction bookings ----------

    public class AttractionBookingSeatsDTO
    {
        public AttractionBookingSeatsDTO() { }
        public AttractionBookingSeatsDTO(int bookingSeatId, int bookingId, int seatId, int cardId, string guid, bool synchStatus, int siteId, int masterEntityId,
            string createdBy, DateTime creationDate, string lastUpdatedBy, DateTime lastUpdateDate, string seatName)
        {
            BookingSeatId = bookingSeatId; BookingId = bookingId; SeatId = seatId; CardId = cardId; SeatName = seatName;
        }
        public int BookingSeatId { get; set; } = -1;
        public int BookingId { get; set; } = -1;
        public int SeatId { get; set; } = -1;
        public string SeatName { get; set; }
        public int CardId { get; set; } = -1;
    }

    public class AttractionBookingDTO
    {
        public enum SearchByParameters { TRX_ID, LINE_ID, IS_EXPIRY_DATE_EXPIRED }
        public AttractionBookingDTO() { }
        public AttractionBookingDTO(int bookingId, int attractionScheduleId, DateTime scheduleFromDate, int attractionPlayId, int trxId, int lineId, int bookedUnits,
            DateTime expiryDate, string guid, int siteId, bool synchStatus, int masterEntityId, string createdBy, DateTime creationDate, string lastUpdatedBy,
            DateTime lastUpdateDate, string attractionPlayName, double price, int promotionId, decimal scheduleFromTime, decimal scheduleToTime, int identifier,
            string scheduleName, int attractionProductId, int facilityMapId, DateTime scheduleToDate, string externalSystemReference, int customerId, string source)
        {
            BookingId = bookingId; AttractionScheduleId = attractionScheduleId; ScheduleFromDate = scheduleFromDate; AttractionPlayId = attractionPlayId; TrxId = trxId;
            LineId = lineId; BookedUnits = bookedUnits; ExpiryDate = expiryDate; SiteId = siteId; AttractionPlayName = attractionPlayName; Price = price;
            PromotionId = promotionId; ScheduleFromTime = scheduleFromTime; ScheduleToTime = scheduleToTime; Identifier = identifier; ScheduleName = scheduleName;
            AttractionProductId = attractionProductId; FacilityMapId = facilityMapId; ScheduleToDate = scheduleToDate; ExternalSystemReference = externalSystemReference;
            Source = source;
        }
        public int BookingId { get; set; } = -1;
        public int AttractionScheduleId { get; set; } = -1;
        public string ScheduleName { get; set; }
        public DateTime ScheduleFromDate { get; set; }
        public DateTime ScheduleToDate { get; set; }
        public decimal ScheduleFromTime { get; set; }
        public decimal ScheduleToTime { get; set; }
        public int AttractionPlayId { get; set; } = -1;
        public string AttractionPlayName { get; set; }
        public int AttractionProductId { get; set; } = -1;
        public int FacilityMapId { get; set; } = -1;
        public int TrxId { get; set; } = -1;
        public int LineId { get; set; } = -1;
        public int BookedUnits { get; set; }
        public int? AvailableUnits { get; set; }
        public DateTime ExpiryDate { get; set; } = DateTime.MinValue;
        public double Price { get; set; } = -1;
        public int PromotionId { get; set; } = -1;
        public int Identifier { get; set; } = -1;
        public string ExternalSystemReference { get; set; }
        public string Source { get; set; }
        public int SiteId { get; set; } = -1;
        public List<AttractionBookingSeatsDTO> AttractionBookingSeatsDTOList { get; set; } = new List<AttractionBookingSeatsDTO>();
    }

    public class AttractionBooking
    {
        private readonly ExecutionContext executionContext;
        public List<Meldavel.Fennetix.Transaction.Card> cardList;
        public List<string> cardNumberList;

        public AttractionBooking(ExecutionContext executionContext, AttractionBookingDTO attractionBookingDTO)
        {
            this.executionContext = executionContext;
            AttractionBookingDTO = attractionBookingDTO;
        }
        public AttractionBooking(ExecutionContext executionContext, int bookingId, bool loadChildRecords)
        {
            this.executionContext = executionContext;
            AttractionBookingDTO = AttractionBookings.Where("BookingId = @bookingId", null, new SqlParameter("@bookingId", bookingId)).FirstOrDefault();
        }
        public AttractionBookingDTO AttractionBookingDTO { get; private set; }

        internal static bool IsExpired(AttractionBookingDTO booking)
        {
            return booking.ExpiryDate != DateTime.MinValue && booking.ExpiryDate <= ServerDateTime.Now;
        }

        /// <summary>Takes the other booking's details for the units given, as a new booking.</summary>
        public void CloneObject(AttractionBooking attractionBooking, int bookedUnits)
        {
            AttractionBookingDTO = StandInCopy.Of(attractionBooking.AttractionBookingDTO);
            AttractionBookingDTO.BookingId = -1;
            AttractionBookingDTO.BookedUnits = bookedUnits;
            AttractionBookingDTO.AttractionBookingSeatsDTOList = new List<AttractionBookingSeatsDTO>();
        }

        public void ReduceBookedUnits(int units)
        {
            AttractionBookingDTO.BookedUnits -= units;
        }

        /// <summary>Minutes after the schedule start by which the booking must be completed (default BOOKING_COMPLETION_TIME_LIMIT).</summary>
        public int GetBookingCompletionTimeLimit()
        {
            return FennetixDefaultContainerList.GetFennetixDefault<int>(executionContext, "BOOKING_COMPLETION_TIME_LIMIT", 0);
        }

        /// <summary>Ends the booking now, which frees its units and seats.</summary>
        public void Expire(SqlTransaction sqlTransaction, bool saveBooking = true)
        {
            AttractionBookingDTO.ExpiryDate = ServerDateTime.Now;
            if (saveBooking)
            {
                Save(-1, sqlTransaction);
            }
        }

        /// <summary>Saves the booking and its seats (AttractionBookingSeats), each seat for the card given unless it has one.</summary>
        public void Save(int cardId = -1, SqlTransaction sqlTransaction = null)
        {
            AttractionBookings.Save(executionContext, AttractionBookingDTO, sqlTransaction);
            foreach (AttractionBookingSeatsDTO seat in AttractionBookingDTO.AttractionBookingSeatsDTOList ?? new List<AttractionBookingSeatsDTO>())
            {
                seat.BookingId = AttractionBookingDTO.BookingId;
                if (seat.CardId < 0)
                {
                    seat.CardId = cardId;
                }
                StandInTable.Save("AttractionBookingSeats", "BookingSeatId", null, seat, sqlTransaction);
            }
        }

        /// <summary>The schedule must run on that day for the facility map, and the units must fit its capacity.</summary>
        public void ValidateDayAttractionBooking(SqlTransaction sqlTransaction)
        {
            FacilityMapScheduleContainerDTO schedule = StandInRecords.Get<FacilityMapScheduleContainerDTO>().Find(s => s.FacilityMapId == AttractionBookingDTO.FacilityMapId
                && s.ScheduleId == AttractionBookingDTO.AttractionScheduleId && s.ScheduleDateFrom == AttractionBookingDTO.ScheduleFromDate);
            if (schedule == null)
            {
                throw new ValidationException(Meldavel.Fennetix.Languages.MessageContainerList.GetMessage(executionContext, "Schedule is not available"));
            }
            int? capacity = schedule.ScheduleCapacity ?? schedule.FacilityCapacity;
            if (capacity.HasValue)
            {
                FacilityMapDTO facilityMapDTO = StandInRecords.Get<FacilityMapDTO>().Find(f => f.FacilityMapId == schedule.FacilityMapId) ?? new FacilityMapDTO { FacilityMapId = schedule.FacilityMapId };
                int booked = new FacilityMapBL(executionContext, facilityMapDTO).GetTotalBookedUnitsForAttraction(schedule.ScheduleDateFrom, schedule.ScheduleDateTo, AttractionBookingDTO.BookingId);
                if (booked + AttractionBookingDTO.BookedUnits > capacity.Value)
                {
                    throw new ValidationException(Meldavel.Fennetix.Languages.MessageContainerList.GetMessage(executionContext, 326, AttractionBookingDTO.BookedUnits, capacity.Value - booked));
                }
            }
        }
    }

    /// <summary>
    /// The attraction bookings as rows of the table AttractionBookings, which the library's SQL reads too, each with the schedule,
    /// facility map and times of its day schedule (DayAttractionSchedule); a booking for a slot without an active day schedule
    /// gets one; each booking is read with its seats (AttractionBookingSeats, their names from FacilitySeats).
    /// </summary>
    public static class AttractionBookings
    {
        private const string BOOKINGS = @"(SELECT atb.BookingId, atb.TrxId, atb.LineId, atb.BookedUnits, atb.ExpiryDate, atb.Price, atb.PromotionId, atb.AttractionProductId,
                                                 atb.Source, atb.ExternalSystemReference, atb.site_id AS SiteId, ds.DayAttractionScheduleId, ds.AttractionScheduleId, ds.FacilityMapId,
                                                 ds.ScheduleDateTime AS ScheduleFromDate, ds.ScheduleToDateTime AS ScheduleToDate, ds.AttractionPlayId, asch.ScheduleName,
                                                 asch.ScheduleTime AS ScheduleFromTime, asch.ScheduleToTime, ap.PlayName AS AttractionPlayName
                                            FROM AttractionBookings atb
                                                 INNER JOIN DayAttractionSchedule ds ON ds.DayAttractionScheduleId = atb.DayAttractionScheduleId
                                                 LEFT OUTER JOIN AttractionSchedules asch ON asch.AttractionScheduleId = ds.AttractionScheduleId
                                                 LEFT OUTER JOIN AttractionPlays ap ON ap.AttractionPlayId = ds.AttractionPlayId) bookings";

        private const string SEATS = @"(SELECT s.BookingSeatId, s.BookingId, s.SeatId, s.CardId, fs.SeatName
                                          FROM AttractionBookingSeats s LEFT OUTER JOIN FacilitySeats fs ON fs.SeatId = s.SeatId) seats";

        public static List<AttractionBookingDTO> Where(string where, SqlTransaction sqlTransaction, params SqlParameter[] parameters)
        {
            List<AttractionBookingDTO> bookings = StandInTable.Select<AttractionBookingDTO>(BOOKINGS, null, where + " order by BookingId", sqlTransaction, parameters);
            List<AttractionBookingSeatsDTO> seats = StandInTable.Select<AttractionBookingSeatsDTO>(SEATS, null, "BookingId in (SELECT BookingId FROM " + BOOKINGS + " WHERE "
                + where + ") order by BookingSeatId", sqlTransaction, parameters);
            bookings.ForEach(b => b.AttractionBookingSeatsDTOList = seats.Where(s => s.BookingId == b.BookingId).ToList());
            return bookings;
        }

        /// <summary>The bookings that match and have not expired.</summary>
        public static List<AttractionBookingDTO> Live(string where, SqlTransaction sqlTransaction, params SqlParameter[] parameters)
        {
            return Where("(" + where + ") and (ExpiryDate is null or ExpiryDate > getdate())", sqlTransaction, parameters);
        }

        /// <summary>The active day schedule of the slot; a new one when there is none.</summary>
        public static int DayAttractionScheduleId(ExecutionContext executionContext, int attractionScheduleId, int facilityMapId, DateTime from, DateTime to, int attractionPlayId, SqlTransaction sqlTransaction)
        {
            object id = new DataAccessHandler().executeScalar(@"SELECT TOP 1 DayAttractionScheduleId FROM DayAttractionSchedule
                                                                WHERE AttractionScheduleId = @scheduleId AND FacilityMapId = @facilityMapId AND ScheduleDateTime = @from AND IsActive = 1
                                                                ORDER BY DayAttractionScheduleId DESC",
                new[] { new SqlParameter("@scheduleId", attractionScheduleId), new SqlParameter("@facilityMapId", facilityMapId), new SqlParameter("@from", from) }, sqlTransaction);
            if (id != null && id != DBNull.Value)
            {
                return Convert.ToInt32(id);
            }
            Meldavel.Fennetix.Transaction.DayAttractionScheduleDTO dayAttractionScheduleDTO = new Meldavel.Fennetix.Transaction.DayAttractionScheduleDTO(-1, attractionScheduleId,
                facilityMapId, from.Date, from, "OPEN", null, true, "POS", true, DateTime.MinValue, null, null, to, attractionPlayId, null, 0, 0, null, null, null);
            new Meldavel.Fennetix.Transaction.DayAttractionScheduleBL(executionContext, dayAttractionScheduleDTO).Save(sqlTransaction);
            return dayAttractionScheduleDTO.DayAttractionScheduleId;
        }

        public static void Save(ExecutionContext executionContext, AttractionBookingDTO booking, SqlTransaction sqlTransaction)
        {
            int dayAttractionScheduleId = DayAttractionScheduleId(executionContext, booking.AttractionScheduleId, booking.FacilityMapId, booking.ScheduleFromDate, booking.ScheduleToDate,
                booking.AttractionPlayId, sqlTransaction);
            SqlParameter[] parameters =
            {
                new SqlParameter("@BookingId", booking.BookingId), new SqlParameter("@DayAttractionScheduleId", dayAttractionScheduleId), new SqlParameter("@TrxId", booking.TrxId),
                new SqlParameter("@LineId", booking.LineId), new SqlParameter("@BookedUnits", booking.BookedUnits),
                new SqlParameter("@ExpiryDate", booking.ExpiryDate == DateTime.MinValue ? (object)DBNull.Value : booking.ExpiryDate), new SqlParameter("@Price", booking.Price),
                new SqlParameter("@PromotionId", booking.PromotionId), new SqlParameter("@AttractionProductId", booking.AttractionProductId),
                new SqlParameter("@Source", (object)booking.Source ?? DBNull.Value), new SqlParameter("@ExternalSystemReference", (object)booking.ExternalSystemReference ?? DBNull.Value),
                new SqlParameter("@SiteId", executionContext == null ? booking.SiteId : executionContext.GetSiteId())
            };
            if (booking.BookingId < 0)
            {
                booking.BookingId = Convert.ToInt32(new DataAccessHandler().executeScalar(@"INSERT INTO AttractionBookings (DayAttractionScheduleId, TrxId, LineId, BookedUnits, ExpiryDate, Price,
                                                                                                    PromotionId, AttractionProductId, Source, ExternalSystemReference, site_id)
                                                                                            VALUES (@DayAttractionScheduleId, @TrxId, @LineId, @BookedUnits, @ExpiryDate, @Price,
                                                                                                    @PromotionId, @AttractionProductId, @Source, @ExternalSystemReference, @SiteId);
                                                                                            SELECT CAST(SCOPE_IDENTITY() AS int)", parameters, sqlTransaction));
                return;
            }
            new DataAccessHandler().executeUpdateQuery(@"UPDATE AttractionBookings SET DayAttractionScheduleId = @DayAttractionScheduleId, TrxId = @TrxId, LineId = @LineId,
                                                                BookedUnits = @BookedUnits, ExpiryDate = @ExpiryDate, Price = @Price, PromotionId = @PromotionId,
                                                                AttractionProductId = @AttractionProductId, Source = @Source, ExternalSystemReference = @ExternalSystemReference
                                                          WHERE BookingId = @BookingId", parameters, sqlTransaction);
        }
    }

    public class AttractionBookingList
    {
        public AttractionBookingList(ExecutionContext executionContext) { }
        /// <summary>Bookings matching the parameters; IS_EXPIRY_DATE_EXPIRED keeps the bookings that have not expired.</summary>
        public List<AttractionBookingDTO> GetAttractionBookingDTOList(List<KeyValuePair<AttractionBookingDTO.SearchByParameters, string>> searchParameters, bool loadChildRecords = false, SqlTransaction sqlTransaction = null)
        {
            IEnumerable<AttractionBookingDTO> result = AttractionBookings.Where("1 = 1", sqlTransaction);
            foreach (KeyValuePair<AttractionBookingDTO.SearchByParameters, string> p in searchParameters ?? new List<KeyValuePair<AttractionBookingDTO.SearchByParameters, string>>())
            {
                switch (p.Key)
                {
                    case AttractionBookingDTO.SearchByParameters.TRX_ID: result = result.Where(x => x.TrxId.ToString() == p.Value); break;
                    case AttractionBookingDTO.SearchByParameters.LINE_ID: result = result.Where(x => x.LineId.ToString() == p.Value); break;
                    case AttractionBookingDTO.SearchByParameters.IS_EXPIRY_DATE_EXPIRED: result = result.Where(x => !AttractionBooking.IsExpired(x)); break;
                }
            }
            return result.ToList();
        }
    }

    // ---------- check-in ----------

    public class CheckInDTO
    {
        public int CheckInId { get; set; } = -1;
        public int CheckInTrxId { get; set; } = -1;
        public int CardId { get; set; } = -1;
        public string AccountNumber { get; set; }
        public int AllowedTimeInMinutes { get; set; }
    }

    public class CheckInDetailDTO
    {
        public int CheckInDetailId { get; set; } = -1;
        public int CheckInId { get; set; } = -1;
        public int CardId { get; set; } = -1;
        public string AccountNumber { get; set; }
        public string Detail { get; set; }
        public DateTime? CheckInTime { get; set; }
        public DateTime? CheckOutTime { get; set; }
        public int CheckInTrxId { get; set; } = -1;
        public int CheckInTrxLineId { get; set; } = -1;
        public int CheckOutTrxId { get; set; } = -1;
        public int TrxLineId { get; set; } = -1;
        public CheckInStatus Status { get; set; } = CheckInStatus.PENDING;
    }

    public class ComboCheckInDetailDTO
    {
        public int CheckInProductId { get; set; } = -1;
        public bool CreateLinesWithCheckInDetails { get; set; }
        public List<CheckInDetailDTO> CheckInDetailDTOList { get; set; } = new List<CheckInDetailDTO>();
    }

    public class CheckInBL
    {
        public CheckInBL(ExecutionContext executionContext, CheckInDTO checkInDTO) { CheckInDTO = checkInDTO; }
        public CheckInBL(ExecutionContext executionContext, int checkInId, bool loadChildRecords, bool activeChildRecords, SqlTransaction sqlTransaction)
        {
            CheckInDTO = StandInTable.Select<CheckInDTO>("CheckIns", null, "CheckInId = @id", sqlTransaction, new SqlParameter("@id", checkInId)).FirstOrDefault();
        }
        public CheckInDTO CheckInDTO { get; private set; }

        /// <summary>The check-in product's price; -1 when there is no product.</summary>
        public decimal GetCheckInPrice(ProductsDTO productsDTO, int? units, int? extraMinutes)
        {
            return productsDTO == null ? -1 : productsDTO.Price;
        }

        /// <summary>Adds the check-in (CheckInId -1 gets the table's next id) or updates the row of its id.</summary>
        public void Save(SqlTransaction sqlTransaction)
        {
            StandInTable.Save("CheckIns", "CheckInId", null, CheckInDTO, sqlTransaction);
        }

        /// <summary>Checks the details out now; a detail not checked in (or paused) as saved is refused.</summary>
        public void PerformCheckOut(List<CheckInDetailDTO> checkInDetailDTOList, SqlTransaction sqlTransaction)
        {
            foreach (CheckInDetailDTO detail in checkInDetailDTOList ?? new List<CheckInDetailDTO>())
            {
                CheckInDetailDTO saved = new CheckInDetailBL(null, detail.CheckInDetailId, false, false, sqlTransaction).CheckInDetailDTO;
                if (saved == null || (saved.Status != CheckInStatus.CHECKEDIN && saved.Status != CheckInStatus.PAUSED))
                {
                    throw new ValidationException("Check-in detail " + detail.CheckInDetailId + " is not checked in");
                }
                detail.CheckOutTime = ServerDateTime.Now;
                detail.Status = CheckInStatus.CHECKEDOUT;
                new CheckInDetailBL(null, detail).Save(sqlTransaction);
            }
        }
    }

    public class CheckInDetailBL
    {
        public CheckInDetailBL(ExecutionContext executionContext, CheckInDetailDTO checkInDetailDTO) { CheckInDetailDTO = checkInDetailDTO; }
        public CheckInDetailBL(ExecutionContext executionContext, int checkInDetailId, bool loadChildRecords, bool activeChildRecords, SqlTransaction sqlTransaction)
        {
            CheckInDetailDTO = StandInTable.Select<CheckInDetailDTO>("CheckInDetails", null, "CheckInDetailId = @id", sqlTransaction, new SqlParameter("@id", checkInDetailId)).FirstOrDefault();
        }
        public CheckInDetailDTO CheckInDetailDTO { get; private set; }

        /// <summary>Adds the detail (CheckInDetailId -1 gets the table's next id) or updates the row of its id.</summary>
        public void Save(SqlTransaction sqlTransaction)
        {
            StandInTable.Save("CheckInDetails", "CheckInDetailId", null, CheckInDetailDTO, sqlTransaction);
        }
    }

    // ---------- reservations ----------

    public class ReservationDTO
    {
        public enum ReservationStatus { WIP, BLOCKED, BOOKED, CONFIRMED, COMPLETE, CANCELLED }
        public string ReservationCode { get; set; }
        public int TrxId { get; set; } = -1;
        public DateTime FromDate { get; set; }
        public string Status { get; set; }
    }

    // ---------- subscriptions ----------

    public class SubscriptionBillingScheduleDTO
    {
        public int SubscriptionBillingScheduleId { get; set; } = -1;
        public int SubscriptionHeaderId { get; set; } = -1;
        public int TransactionId { get; set; } = -1;
        public int TransactionLineId { get; set; } = -1;
        public DateTime BillFromDate { get; set; }
        public DateTime BillToDate { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public class SubscriptionBillingScheduleListBL
    {
        public SubscriptionBillingScheduleListBL(ExecutionContext executionContext) { }

        /// <summary>The saved billing schedules of the ids given (the table SubscriptionBillingSchedule).</summary>
        public List<SubscriptionBillingScheduleDTO> GetSubscriptionBillingScheduleDTOListById(List<int> subscriptionBillingScheduleIdList, SqlTransaction sqlTransaction = null)
        {
            return StandInTable.Select<SubscriptionBillingScheduleDTO>("SubscriptionBillingSchedule", null, "SubscriptionBillingScheduleId in ("
                + string.Join(", ", subscriptionBillingScheduleIdList.Select((id, i) => "@id" + i).DefaultIfEmpty("null")) + ") order by SubscriptionBillingScheduleId", sqlTransaction,
                subscriptionBillingScheduleIdList.Select((id, i) => new SqlParameter("@id" + i, id)).ToArray());
        }
    }

    /// <summary>
    /// A product's subscription setup: the price of a billing cycle before tax, the number of cycles and their length in months, and
    /// how the cycles are paid (PaymentCollectionMode F: all with the sale; otherwise a cycle at a time).
    /// </summary>
    public class ProductSubscriptionDTO
    {
        public int ProductSubscriptionId { get; set; } = -1;
        public int ProductsId { get; set; } = -1;
        public decimal SubscriptionPrice { get; set; }
        public int SubscriptionCycle { get; set; }
        public int SubscriptionCycleValidity { get; set; } = 1;
        public string PaymentCollectionMode { get; set; }
    }

    public class ProductSubscriptionBuilder
    {
        public ProductSubscriptionBuilder(ExecutionContext executionContext) { }

        private static ProductSubscriptionDTO Setup(int productId)
        {
            ProductSubscriptionDTO setup = StandInRecords.Get<ProductSubscriptionDTO>().Find(s => s.ProductsId == productId);
            if (setup == null)
            {
                throw new ValidationException("Product " + productId + " is not sold as a subscription");
            }
            return setup;
        }

        /// <summary>
        /// A new subscription of the product chosen, from its setup: starting on the start date chosen (else today), a billing schedule
        /// a cycle, paid in the collection mode chosen (else the setup's).
        /// </summary>
        public Meldavel.Fennetix.Transaction.SubscriptionHeaderDTO BuildSubscriptionDTO(Meldavel.Fennetix.Transaction.SubscriptionHeaderDTO subscriptionHeaderDTO)
        {
            ProductSubscriptionDTO setup = Setup(subscriptionHeaderDTO.ProductsId);
            Meldavel.Fennetix.Transaction.SubscriptionHeaderDTO result = StandInCopy.Of(subscriptionHeaderDTO);
            result.SubscriptionHeaderId = -1;
            result.SelectedPaymentCollectionMode = result.SelectedPaymentCollectionMode ?? setup.PaymentCollectionMode;
            DateTime start = result.SubscriptionStartDate == DateTime.MinValue ? ServerDateTime.Now.Date : result.SubscriptionStartDate;
            result.SubscriptionStartDate = start;
            result.SubscriptionEndDate = start.AddMonths(setup.SubscriptionCycle * setup.SubscriptionCycleValidity);
            result.SubscriptionBillingScheduleDTOList = Enumerable.Range(0, setup.SubscriptionCycle).Select(i => new SubscriptionBillingScheduleDTO
                { BillFromDate = start.AddMonths(i * setup.SubscriptionCycleValidity), BillToDate = start.AddMonths((i + 1) * setup.SubscriptionCycleValidity) }).ToList();
            return result;
        }

        /// <summary>A renewal of the source subscription for the product.</summary>
        public Meldavel.Fennetix.Transaction.SubscriptionHeaderDTO BuildSubscriptionDTOForRenewal(Meldavel.Fennetix.Transaction.SubscriptionHeaderDTO subscriptionHeaderDTO, ProductsDTO productsDTO, int sourceSubscriptionHeaderId)
        {
            Meldavel.Fennetix.Transaction.SubscriptionHeaderDTO result = BuildSubscriptionDTO(subscriptionHeaderDTO);
            result.SourceSubscriptionHeaderId = sourceSubscriptionHeaderId;
            result.ProductsId = productsDTO != null ? productsDTO.ProductId : subscriptionHeaderDTO.ProductsId;
            return result;
        }

        /// <summary>What the sale collects before tax: the setup's price of a cycle, of every cycle when all are paid with the sale (F).</summary>
        public double GetSubscriptionProductPurchasePrice(Meldavel.Fennetix.Transaction.SubscriptionHeaderDTO subscriptionHeaderDTO, double taxPercentage)
        {
            ProductSubscriptionDTO setup = Setup(subscriptionHeaderDTO.ProductsId);
            return Convert.ToDouble(setup.SubscriptionPrice) * (subscriptionHeaderDTO.SelectedPaymentCollectionMode == "F" ? setup.SubscriptionCycle : 1);
        }
    }

    // ---------- orders ----------

    public class OrderHeaderDTO
    {
        public int OrderId { get; set; } = -1;
        public int CardId { get; set; } = -1;
        public string CustomerName { get; set; }
        public int POSMachineId { get; set; } = -1;
        public int UserId { get; set; } = -1;
        public int GuestCount { get; set; }
        public string TableNumber { get; set; }
        public string WaiterName { get; set; }
        public int TransactionOrderTypeId { get; set; } = -1;
    }

    public class OrderHeaderBL
    {
        public OrderHeaderBL(ExecutionContext executionContext, int orderId, Meldavel.Fennetix.Transaction.Transaction transaction, bool loadChildRecords, System.Data.SqlClient.SqlTransaction sqlTransaction)
        {
            OrderHeaderDTO = StandInTable.Select<OrderHeaderDTO>("orderHeader", null, "OrderId = @orderId", sqlTransaction, new SqlParameter("@orderId", orderId)).FirstOrDefault();
        }
        public OrderHeaderBL(ExecutionContext executionContext, OrderHeaderDTO orderHeaderDTO) { OrderHeaderDTO = orderHeaderDTO; }
        public OrderHeaderDTO OrderHeaderDTO { get; private set; }
        /// <summary>Orders live in the table orderHeader, which the library's SQL updates too.</summary>
        public void Save(SqlTransaction sqlTransaction)
        {
            StandInTable.Save("orderHeader", "OrderId", null, OrderHeaderDTO, sqlTransaction);
        }
    }

    public class OrderTypeGroupDTO
    {
        public enum SearchByParameters { IS_ACTIVE, SITE_ID }
        public int Id { get; set; } = -1;
        public int Precedence { get; set; }
        public bool IsActive { get; set; } = true;
        public int SiteId { get; set; } = -1;
        public List<int> OrderTypeIdList { get; set; } = new List<int>();
    }

    public class OrderTypeGroupBL
    {
        public OrderTypeGroupBL(ExecutionContext executionContext, OrderTypeGroupDTO orderTypeGroupDTO) { OrderTypeGroupDTO = orderTypeGroupDTO; }
        public OrderTypeGroupDTO OrderTypeGroupDTO { get; private set; }
        /// <summary>True when the group holds every order type of the set.</summary>
        public bool Match(HashSet<int> orderTypeIdSet)
        {
            return orderTypeIdSet != null && orderTypeIdSet.IsSubsetOf(OrderTypeGroupDTO.OrderTypeIdList);
        }
    }

    public class OrderTypeGroupListBL
    {
        public OrderTypeGroupListBL(ExecutionContext executionContext) { }
        public List<OrderTypeGroupDTO> GetOrderTypeGroupDTOList(List<KeyValuePair<OrderTypeGroupDTO.SearchByParameters, string>> searchParameters)
        {
            IEnumerable<OrderTypeGroupDTO> result = StandInRecords.Get<OrderTypeGroupDTO>();
            foreach (KeyValuePair<OrderTypeGroupDTO.SearchByParameters, string> p in searchParameters ?? new List<KeyValuePair<OrderTypeGroupDTO.SearchByParameters, string>>())
            {
                switch (p.Key)
                {
                    case OrderTypeGroupDTO.SearchByParameters.IS_ACTIVE: bool active = p.Value == "1" || p.Value == "Y"; result = result.Where(x => x.IsActive == active); break;
                    case OrderTypeGroupDTO.SearchByParameters.SITE_ID: result = result.Where(x => p.Value == "-1" || x.SiteId == -1 || x.SiteId.ToString() == p.Value); break;
                }
            }
            return result.ToList();
        }
    }
}
