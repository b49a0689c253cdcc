// Stand-in for the SmartGrocer entity layer (DataAccessAdapter and the entity classes): only the members
// that MainForm calls, over the tables of db/schema.sql, through one SqlConnection with every value a
// parameter.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using SmartGrocer.Shared.Dal.EntityClasses;

namespace SmartGrocer.Shared.Dal.DatabaseSpecific {
	public class DataAccessAdapter : IDisposable {
		internal DataAccessAdapter(SqlConnection connection)
		{
			Connection = connection;
		}

		internal SqlConnection Connection { get; }

		/// <summary>
		/// Fills the entity from the row of its primary key. Without such a row it stays new.
		/// </summary>
		public bool FetchEntity(EntityBase entity)
		{
			string sql = string.Format("SELECT * FROM {0} WHERE {1}", entity.TableName, KeyFilter(entity));
			using (SqlCommand command = Command(sql, entity, entity.Keys))
			using (SqlDataReader reader = command.ExecuteReader())
			{
				if (!reader.Read())
					return false;
				entity.Load(reader);
				return true;
			}
		}

		public bool SaveEntity(EntityBase entity, bool refetch)
		{
			return SaveEntity(entity, refetch, false);
		}

		/// <summary>
		/// Inserts a new entity or updates the changed fields of a fetched one, then writes its audit
		/// rows. With recurse, the entities of its collections are saved after it.
		/// </summary>
		public bool SaveEntity(EntityBase entity, bool refetch, bool recurse)
		{
			if (entity.IsNew || entity.ChangedFields.Count > 0) {
				List<ProductAuditEntity> audits = entity.AuditorToUse == null ? new List<ProductAuditEntity>() : entity.AuditorToUse.Audit(entity);
				string[] fields = entity.ChangedFields.ToArray();
				if (entity.IsNew) {
					string sql = string.Format("INSERT INTO {0} ({1}) VALUES ({2})", entity.TableName,
						string.Join(", ", fields), string.Join(", ", fields.Select(f => "@" + f)));
					using (SqlCommand command = Command(sql, entity, fields))
						command.ExecuteNonQuery();
					// A key that was never set is an identity column.
					if (entity.GetValue(entity.Keys[0]) == null) {
						using (SqlCommand command = new SqlCommand("SELECT SCOPE_IDENTITY()", Connection))
							entity.Set(Convert.ToInt32(command.ExecuteScalar()), entity.Keys[0]);
					}
				} else {
					string sql = string.Format("UPDATE {0} SET {1} WHERE {2}", entity.TableName,
						string.Join(", ", fields.Select(f => f + " = @" + f)), KeyFilter(entity));
					using (SqlCommand command = Command(sql, entity, fields.Union(entity.Keys)))
						command.ExecuteNonQuery();
				}
				entity.AcceptChanges();
				foreach (ProductAuditEntity audit in audits)
					SaveEntity(audit, false);
			}
			if (refetch)
				FetchEntity(entity);
			if (recurse) {
				foreach (EntityBase related in entity.RelatedEntities)
					SaveEntity(related, refetch, true);
			}
			return true;
		}

		public void Dispose()
		{
			Connection.Dispose();
		}

		private static string KeyFilter(EntityBase entity)
		{
			return string.Join(" AND ", entity.Keys.Select(k => k + " = @" + k));
		}

		private SqlCommand Command(string sql, EntityBase entity, IEnumerable<string> fields)
		{
			SqlCommand command = new SqlCommand(sql, Connection);
			foreach (string field in fields)
				command.Parameters.AddWithValue("@" + field, entity.GetValue(field) ?? DBNull.Value);
			return command;
		}
	}
}

namespace SmartGrocer.Shared.Dal.EntityClasses {
	/// <summary>
	/// One row of the table named as the class without "Entity". Its fields are its properties in
	/// the order declared, the first keyCount of them its primary key.
	/// </summary>
	public abstract class EntityBase {
		private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
		private Dictionary<string, object> _fetchedValues = new Dictionary<string, object>();
		internal readonly List<string> ChangedFields = new List<string>();
		internal readonly string TableName;
		internal readonly string[] Fields;
		internal readonly string[] Keys;

		protected EntityBase(int keyCount, bool audited)
		{
			TableName = GetType().Name.Substring(0, GetType().Name.Length - "Entity".Length);
			Fields = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly).Select(p => p.Name).ToArray();
			Keys = Fields.Take(keyCount).ToArray();
			if (audited)
				AuditorToUse = new ProductAuditor();
		}

		public bool IsNew { get; private set; } = true;

		/// <summary>
		/// Writes the audit rows of each save; null turns auditing off.
		/// </summary>
		public ProductAuditor AuditorToUse { get; set; }

		public string AuditSource { get; set; }

		internal virtual IEnumerable<EntityBase> RelatedEntities => Enumerable.Empty<EntityBase>();

		public void SetNewFieldValue(int fieldIndex, object value)
		{
			Set(value, Fields[fieldIndex]);
		}

		internal object GetValue(string field)
		{
			object value;
			_values.TryGetValue(field, out value);
			return value;
		}

		internal object GetFetchedValue(string field)
		{
			object value;
			_fetchedValues.TryGetValue(field, out value);
			return value;
		}

		protected T Get<T>([CallerMemberName] string field = null)
		{
			object value = GetValue(field);
			return value == null ? default(T) : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// A fetched entity counts a field as changed only while its value differs from the one read.
		/// </summary>
		protected internal void Set(object value, [CallerMemberName] string field = null)
		{
			object known = GetFetchedValue(field) ?? GetValue(field);
			if (known != null && value != null && value.GetType() != known.GetType())
				value = Convert.ChangeType(value, known.GetType(), CultureInfo.InvariantCulture);
			_values[field] = value;
			if (!IsNew && Equals(GetFetchedValue(field), value))
				ChangedFields.Remove(field);
			else if (!ChangedFields.Contains(field))
				ChangedFields.Add(field);
		}

		internal void Load(IDataRecord record)
		{
			foreach (string field in Fields)
				_values[field] = record[field] == DBNull.Value ? null : record[field];
			AcceptChanges();
		}

		internal void AcceptChanges()
		{
			IsNew = false;
			_fetchedValues = new Dictionary<string, object>(_values);
			ChangedFields.Clear();
		}
	}

	public class EntityCollection<T> : IEnumerable<T> where T : EntityBase, new() {
		private readonly List<T> _entities = new List<T>();

		public T this[int index] => _entities[index];

		/// <summary>
		/// Adds the entity unless the collection already holds it.
		/// </summary>
		public void Add(T entity)
		{
			if (!_entities.Contains(entity))
				_entities.Add(entity);
		}

		public T AddNew()
		{
			T entity = new T();
			_entities.Add(entity);
			return entity;
		}

		public IEnumerator<T> GetEnumerator()
		{
			return _entities.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	/// <summary>
	/// Makes a ProductAudit row for each field that a save of a product-side entity sets or changes.
	/// </summary>
	public class ProductAuditor {
		internal List<ProductAuditEntity> Audit(EntityBase entity)
		{
			List<ProductAuditEntity> audits = new List<ProductAuditEntity>();
			foreach (string field in entity.ChangedFields) {
				ProductAuditEntity audit = new ProductAuditEntity();
				audit.AuditTime = DateTime.Now;
				audit.AuditType = entity.IsNew ? "Insert" : "Update";
				audit.UserName = Environment.UserName;
				audit.Category = entity.TableName;
				audit.Source = entity.AuditSource;
				audit.Upc = (string)entity.GetValue("Upc");
				audit.FieldName = field;
				audit.OldValue = Convert.ToString(entity.GetFetchedValue(field), CultureInfo.InvariantCulture);
				audit.NewValue = Convert.ToString(entity.GetValue(field), CultureInfo.InvariantCulture);
				if (entity.Fields.Contains("StoreId"))
					audit.StoreId = Convert.ToInt32(entity.GetValue("StoreId"));
				audits.Add(audit);
			}
			return audits;
		}
	}

	public class ProductEntity : EntityBase {
		public ProductEntity() : base(1, true)
		{
		}

		public ProductEntity(string upc) : this()
		{
			Upc = upc;
		}

		public string Upc { get => Get<string>(); set => Set(value); }
		public int BrandId { get => Get<int>(); set => Set(value); }
		public string ProductType { get => Get<string>(); set => Set(value); }
		public string BrandItemDescription { get => Get<string>(); set => Set(value); }
		public string ProductStatus { get => Get<string>(); set => Set(value); }
		public DateTime StatusModifiedDate { get => Get<DateTime>(); set => Set(value); }
		public DateTime ProductAvailableDate { get => Get<DateTime>(); set => Set(value); }
		public short DepartmentId { get => Get<short>(); set => Set(value); }
		public short SectionId { get => Get<short>(); set => Set(value); }
		public decimal ProductSize { get => Get<decimal>(); set => Set(value); }
		public string ProductUom { get => Get<string>(); set => Set(value); }
		public DateTime CreateDate { get => Get<DateTime>(); set => Set(value); }
		public DateTime NewItemReviewDate { get => Get<DateTime>(); set => Set(value); }

		public readonly EntityCollection<SupplierProductEntity> SupplierProduct = new EntityCollection<SupplierProductEntity>();
		public readonly EntityCollection<MultiStoreSupplierEntity> MultiStoreSupplier = new EntityCollection<MultiStoreSupplierEntity>();
		public readonly EntityCollection<ProductPriceEntity> ProductPrice = new EntityCollection<ProductPriceEntity>();
		public readonly EntityCollection<ProductStoreEntity> ProductStore = new EntityCollection<ProductStoreEntity>();
		public readonly EntityCollection<Register4680Entity> Register4680 = new EntityCollection<Register4680Entity>();

		internal override IEnumerable<EntityBase> RelatedEntities =>
			SupplierProduct.Concat<EntityBase>(MultiStoreSupplier).Concat(ProductPrice).Concat(ProductStore).Concat(Register4680);
	}

	public class SupplierProductEntity : EntityBase {
		public SupplierProductEntity() : base(2, true)
		{
		}

		public SupplierProductEntity(int supplierId, string upc) : this()
		{
			SupplierId = supplierId;
			Upc = upc;
		}

		public int SupplierId { get => Get<int>(); set => Set(value); }
		public string Upc { get => Get<string>(); set => Set(value); }
		public decimal ProductCost { get => Get<decimal>(); set => Set(value); }
		public int PackageSize { get => Get<int>(); set => Set(value); }
		public decimal ContainerCost { get => Get<decimal>(); set => Set(value); }
		public string ContainerUpc { get => Get<string>(); set => Set(value); }
		public string CaseUpc { get => Get<string>(); set => Set(value); }
		public string SupplierSku { get => Get<string>(); set => Set(value); }
		public decimal Msrp { get => Get<decimal>(); set => Set(value); }
		public decimal PackMsrp { get => Get<decimal>(); set => Set(value); }
		public int PackMsrpQty { get => Get<int>(); set => Set(value); }
		public decimal CaseWeight { get => Get<decimal>(); set => Set(value); }
		public string Smi { get => Get<string>(); set => Set(value); }
		public string ShipType { get => Get<string>(); set => Set(value); }
		public bool IsAuthorizedForReceiving { get => Get<bool>(); set => Set(value); }
		public bool IsAuthorizedForOrdering { get => Get<bool>(); set => Set(value); }
	}

	public class MultiStoreSupplierEntity : EntityBase {
		public MultiStoreSupplierEntity() : base(3, true)
		{
		}

		public int SupplierId { get => Get<int>(); set => Set(value); }
		public string Upc { get => Get<string>(); set => Set(value); }
		public int StoreId { get => Get<int>(); set => Set(value); }
		public int IsPrimarySupplier { get => Get<int>(); set => Set(value); }
		public bool IsAuthorizedForReceiving { get => Get<bool>(); set => Set(value); }
		public bool IsAuthorizedForOrdering { get => Get<bool>(); set => Set(value); }
	}

	public class ProductPriceEntity : EntityBase {
		public ProductPriceEntity() : base(3, true)
		{
		}

		public ProductPriceEntity(string priceType, int storeId, string upc) : this()
		{
			PriceType = priceType;
			StoreId = storeId;
			Upc = upc;
		}

		public string PriceType { get => Get<string>(); set => Set(value); }
		public int StoreId { get => Get<int>(); set => Set(value); }
		public string Upc { get => Get<string>(); set => Set(value); }
		public decimal Price { get => Get<decimal>(); set => Set(value); }
		public decimal DealPrice { get => Get<decimal>(); set => Set(value); }
		public string PriceMethod { get => Get<string>(); set => Set(value); }
		public byte MultiPriceGroup { get => Get<byte>(); set => Set(value); }
		public short DealQty { get => Get<short>(); set => Set(value); }
	}

	public class ProductStoreEntity : EntityBase {
		public ProductStoreEntity() : base(2, true)
		{
		}

		public ProductStoreEntity(int storeId, string upc) : this()
		{
			StoreId = storeId;
			Upc = upc;
		}

		public int StoreId { get => Get<int>(); set => Set(value); }
		public string Upc { get => Get<string>(); set => Set(value); }
		public int MarkUpId { get => Get<int>(); set => Set(value); }
		public string ReportingCode { get => Get<string>(); set => Set(value); }
		public string CouponUpc { get => Get<string>(); set => Set(value); }
		public string DepositUpc { get => Get<string>(); set => Set(value); }
		public decimal QtyOnHand { get => Get<decimal>(); set => Set(value); }
		public decimal QtyOnOrder { get => Get<decimal>(); set => Set(value); }
		public decimal InventoryCost { get => Get<decimal>(); set => Set(value); }
		public bool TaxE { get => Get<bool>(); set => Set(value); }
		public bool TaxF { get => Get<bool>(); set => Set(value); }
		public string LabelSize { get => Get<string>(); set => Set(value); }
		public DateTime NewItemReviewDate { get => Get<DateTime>(); set => Set(value); }
		public bool FoodStamp { get => Get<bool>(); set => Set(value); }
		public bool TradingStamp { get => Get<bool>(); set => Set(value); }
		public bool Wic { get => Get<bool>(); set => Set(value); }
		public bool TaxA { get => Get<bool>(); set => Set(value); }
		public bool TaxB { get => Get<bool>(); set => Set(value); }
		public bool TaxC { get => Get<bool>(); set => Set(value); }
		public bool TaxD { get => Get<bool>(); set => Set(value); }
		public bool Posvalid { get => Get<bool>(); set => Set(value); }
		public bool QhpQualifiedHealthcareItem { get => Get<bool>(); set => Set(value); }
		public bool RxPrescriptionItem { get => Get<bool>(); set => Set(value); }
		public bool WicCvv { get => Get<bool>(); set => Set(value); }
	}

	public class Register4680Entity : EntityBase {
		public Register4680Entity() : base(2, true)
		{
		}

		public Register4680Entity(string upc, int storeId) : this()
		{
			Upc = upc;
			StoreId = storeId;
		}

		public string Upc { get => Get<string>(); set => Set(value); }
		public int StoreId { get => Get<int>(); set => Set(value); }
		public string Posdescription { get => Get<string>(); set => Set(value); }
		public bool Advertized { get => Get<bool>(); set => Set(value); }
		public bool KeepItemMovement { get => Get<bool>(); set => Set(value); }
		public bool PriceRequired { get => Get<bool>(); set => Set(value); }
		public bool WeightPriceRequired { get => Get<bool>(); set => Set(value); }
		public short CouponFamilyCurrent { get => Get<short>(); set => Set(value); }
		public short CouponFamilyPrevious { get => Get<short>(); set => Set(value); }
		public bool Discountable { get => Get<bool>(); set => Set(value); }
		public bool CouponMultiple { get => Get<bool>(); set => Set(value); }
		public bool ExceptLogItemSale { get => Get<bool>(); set => Set(value); }
		public bool QtyAllowed { get => Get<bool>(); set => Set(value); }
		public bool QtyRequired { get => Get<bool>(); set => Set(value); }
		public bool AuthSale { get => Get<bool>(); set => Set(value); }
		public bool RestrictSaleHours { get => Get<bool>(); set => Set(value); }
		public bool TerminalItemRecord { get => Get<bool>(); set => Set(value); }
		public bool AllowPrint { get => Get<bool>(); set => Set(value); }
		public bool User1 { get => Get<bool>(); set => Set(value); }
		public bool User2 { get => Get<bool>(); set => Set(value); }
		public bool User3 { get => Get<bool>(); set => Set(value); }
		public bool User4 { get => Get<bool>(); set => Set(value); }
		public bool ApplyPoints { get => Get<bool>(); set => Set(value); }
		public short UserData1 { get => Get<short>(); set => Set(value); }
		public short UserData2 { get => Get<short>(); set => Set(value); }
		public short LinkCode { get => Get<short>(); set => Set(value); }
		public byte ItemLinkToDeposit { get => Get<byte>(); set => Set(value); }
	}

	public class ProductAuditEntity : EntityBase {
		public ProductAuditEntity() : base(1, false)
		{
		}

		public int AuditId { get => Get<int>(); set => Set(value); }
		public DateTime AuditTime { get => Get<DateTime>(); set => Set(value); }
		public string AuditType { get => Get<string>(); set => Set(value); }
		public string UserName { get => Get<string>(); set => Set(value); }
		public string Category { get => Get<string>(); set => Set(value); }
		public string Source { get => Get<string>(); set => Set(value); }
		public string Upc { get => Get<string>(); set => Set(value); }
		public string FieldName { get => Get<string>(); set => Set(value); }
		public string NewValue { get => Get<string>(); set => Set(value); }
		public string OldValue { get => Get<string>(); set => Set(value); }
		public string ExtraInfo { get => Get<string>(); set => Set(value); }
		public int StoreId { get => Get<int>(); set => Set(value); }
	}

	public class TagEntity : EntityBase {
		public TagEntity() : base(1, false)
		{
		}

		public int TagId { get => Get<int>(); set => Set(value); }
		public string TagName { get => Get<string>(); set => Set(value); }
		public string TagGroup { get => Get<string>(); set => Set(value); }
		public bool UseForPricing { get => Get<bool>(); set => Set(value); }
		public bool UseForAllowance { get => Get<bool>(); set => Set(value); }
		public bool UseForCostBatch { get => Get<bool>(); set => Set(value); }
		public bool IsActive { get => Get<bool>(); set => Set(value); }
	}
}
