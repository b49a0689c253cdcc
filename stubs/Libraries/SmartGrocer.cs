// Stand-in for the SmartGrocer settings, connection and tag-group libraries: only the members that
// MainForm calls, reading their values from the program's App.config.
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using Dapper;
using SmartGrocer.Biz.Poco;
using SmartGrocer.Shared.Dal.DatabaseSpecific;
using SmartGrocer.Shared.Dal.EntityClasses;

namespace SmartGrocer {
	/// <summary>
	/// Names the connection string in App.config.
	/// </summary>
	public enum ConnectionType {
		OnlineDb
	}

	public enum StoreType {
		Grocery,
		Style
	}

	public enum IbmSAItemRecordLength {
		SAI_ItemRecord46Byte = 46,
		SAI_ItemRecord56Byte = 56
	}

	public static class Settings {
		public static readonly SharedSettings Shared = new SharedSettings();
		public static readonly StoreSettings Store = new StoreSettings();
		public static readonly LicensingSettings Licensing = new LicensingSettings();

		internal static T Read<T>(string name)
		{
			string value = ConfigurationManager.AppSettings[name];
			if (typeof(T).IsEnum)
				return (T)Enum.Parse(typeof(T), value);
			return (T)Convert.ChangeType(value, typeof(T));
		}
	}

	public class SharedSettings {
		public string DefaultItem { get; set; } = Settings.Read<string>("DefaultItem");
		public int DefaultCloningSupplierId { get; set; } = Settings.Read<int>("DefaultCloningSupplierId");
		public int StoreNumber { get; set; } = Settings.Read<int>("StoreNumber");
	}

	public class StoreSettings {
		public IbmSAItemRecordLength Pos_Ibm_SaItemRecordLength { get; set; } = Settings.Read<IbmSAItemRecordLength>("Pos_Ibm_SaItemRecordLength");
		public bool Pos_Ibm_UpdateWicFlag { get; set; } = Settings.Read<bool>("Pos_Ibm_UpdateWicFlag");
		public bool Pos_Ibm_UpdateWicCvvFlag { get; set; } = Settings.Read<bool>("Pos_Ibm_UpdateWicCvvFlag");
		public bool Pos_Ibm_UpdateFsaRxFlag { get; set; } = Settings.Read<bool>("Pos_Ibm_UpdateFsaRxFlag");
		public bool Pos_Ibm_UpdateFsaQhpFlag { get; set; } = Settings.Read<bool>("Pos_Ibm_UpdateFsaQhpFlag");
	}

	public class LicensingSettings {
		public StoreType StoreType { get; } = Settings.Read<StoreType>("StoreType");
	}
}

namespace SmartGrocer.Shared.Biz {
	public static class Utils {
		/// <summary>
		/// An open connection to the database that App.config names for the connection type.
		/// </summary>
		public static SqlConnection NewConnection(ConnectionType connectionType)
		{
			SqlConnection connection = new SqlConnection(ConfigurationManager.ConnectionStrings[connectionType.ToString()].ConnectionString);
			connection.Open();
			return connection;
		}

		public static DataAccessAdapter NewAdapter(ConnectionType connectionType)
		{
			return new DataAccessAdapter(NewConnection(connectionType));
		}
	}

	public class ProductGroupService {
		/// <summary>
		/// The tag of that group and name, or a new tag (IsNew) when there is none.
		/// </summary>
		public TagEntity GetTagEntity(string tagGroup, string tagName)
		{
			TagEntity entity = new TagEntity();
			using (DataAccessAdapter adapter = Utils.NewAdapter(ConnectionType.OnlineDb))
			{
				int? tagId = adapter.Connection.Query<int?>("SELECT TagId FROM Tag WHERE TagGroup = @tagGroup AND TagName = @tagName",
					new { tagGroup, tagName }).FirstOrDefault();
				if (tagId != null) {
					entity.TagId = tagId.Value;
					adapter.FetchEntity(entity);
				}
			}
			return entity;
		}

		public bool SaveEntity(TagEntity entity, bool refetch)
		{
			using (DataAccessAdapter adapter = Utils.NewAdapter(ConnectionType.OnlineDb))
			{
				return adapter.SaveEntity(entity, refetch);
			}
		}
	}
}

namespace SmartGrocer.Store.Biz {
	public static class Utils {
		public static SqlConnection NewConnection(ConnectionType connectionType)
		{
			return SmartGrocer.Shared.Biz.Utils.NewConnection(connectionType);
		}
	}
}

namespace SmartGrocer.Biz.Poco {
	public class ProductTag {
		public int TagId { get; set; }
		public string UPC { get; set; }
	}

	/// <summary>
	/// One staged item record: a property per parameter of MainForm's IbmSaItem INSERT.
	/// </summary>
	public class IbmSaItem {
		public string ItemCode { get; set; }
		public string ItemName { get; set; }
		public short Department { get; set; }
		public int ItemType { get; set; }
		public int PriceMethod { get; set; }
		public decimal SalePrice { get; set; }
		public decimal DealPrice { get; set; }
		public int SaleQuantity { get; set; }
		public int MPGroup { get; set; }
		public bool QtyNotAllowed_Indicate0x80 { get; set; }
		public bool WeightPriceRequired_Indicate0x40 { get; set; }
		public bool QtyRequired_Indicate0x20 { get; set; }
		public bool PriceRequired_Indicate0x10 { get; set; }
		public bool ExceptLogItemSale_Indicate0x08 { get; set; }
		public bool NotAuthForSale_Indicate0x04 { get; set; }
		public bool NotAuthDuringRestrictedHours_Indicate0x02 { get; set; }
		public bool NoItemMovementKept_Indicate0x01 { get; set; }
		public int CouponFamilyCurrent { get; set; }
		public int CouponFamilyPrevious { get; set; }
		public string LinkedItemCode { get; set; }
		public bool NoShelfLabel_Indicate1Ax80 { get; set; }
		public bool NotTerminalItemRecord_Indicate1Ax40 { get; set; }
		public bool PointsOnly_Indicate1Ax20 { get; set; }
		public bool ItemLinksToDeposit_Indicate1Ax10 { get; set; }
		public bool UserFlag1_Indicate1Ax08 { get; set; }
		public bool UserFlag2_Indicate1Ax04 { get; set; }
		public bool UserFlag3_Indicate1Ax02 { get; set; }
		public bool UserFlag4_Indicate1Ax01 { get; set; }
		public bool TaxA_Indicate1x80 { get; set; }
		public bool TaxB_Indicate1x40 { get; set; }
		public bool TaxC_Indicate1x20 { get; set; }
		public bool TaxD_Indicate1x10 { get; set; }
		public bool FoodStamp_Indicate1x08 { get; set; }
		public bool TradingStamp_Indicate1x04 { get; set; }
		public bool NonDiscountable_Indicate1x02 { get; set; }
		public bool CouponValueMultNotAllowed_Indicate1x01 { get; set; }
		public int UserExit1 { get; set; }
		public int UserExit2 { get; set; }
		public bool RxPrescriptionItem { get; set; }
		public bool QhpQualifiedHealthcareItem { get; set; }
		public bool WicItem { get; set; }
		public bool WicCvbItem { get; set; }
		public DateTime AuditTime { get; set; }
	}
}

namespace SmartGrocer.Data.AppDb {
	/// <summary>
	/// The application's tables over a connection that the caller opened.
	/// </summary>
	public class AppDb : IDisposable {
		private readonly SqlConnection _connection;
		private readonly bool _ownsConnection;

		public AppDb(SqlConnection connection, string applicationName, SqlTransaction transaction, bool ownsConnection, bool buffered)
		{
			_connection = connection;
			_ownsConnection = ownsConnection;
			ProductTag = new ProductTagTable(connection, transaction, buffered);
		}

		public ProductTagTable ProductTag { get; }

		public void Dispose()
		{
			if (_ownsConnection)
				_connection.Dispose();
		}
	}

	public class ProductTagTable {
		private readonly SqlConnection _connection;
		private readonly SqlTransaction _transaction;
		private readonly bool _buffered;

		internal ProductTagTable(SqlConnection connection, SqlTransaction transaction, bool buffered)
		{
			_connection = connection;
			_transaction = transaction;
			_buffered = buffered;
		}

		/// <summary>
		/// The product tag, or null when the UPC is not in the tag.
		/// </summary>
		public ProductTag Get(int tagId, string upc)
		{
			return _connection.Query<ProductTag>("SELECT TagId, UPC FROM ProductTag WHERE TagId = @tagId AND UPC = @upc",
				new { tagId, upc }, _transaction, _buffered).FirstOrDefault();
		}

		public void Insert(ProductTag productTag)
		{
			_connection.Execute("INSERT INTO ProductTag (TagId, UPC) VALUES (@TagId, @UPC)", productTag, _transaction);
		}
	}
}
