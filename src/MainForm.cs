/*
 * Copies the item records read through ManagedRco into the IbmSaItem staging table, then turns the
 * staging rows not yet processed into product, supplier, store, price and register records. Import
 * truncates the table, and PullItemFileToServer inserts one row per numeric, non-zero item code,
 * each stamped with AuditTime 1/1/1900. Process loads a model product from settings, then runs
 * ProcessItems over seven ordered filters on that stamp; ProcessItemUpdates either clones the
 * model for an unknown UPC or updates the existing product, then dates the row today so later
 * filters skip it. Link, deposit and promo targets of the wrong type or with no product are
 * collected in _productGroups and, when chkGroups is checked, saved as FIX tags. The counters, the
 * cancel flag and the list-box log are form state shared by both runs.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Linq;
using System.Windows.Forms;
using SmartGrocer;
using SmartGrocer.Biz.Poco;
using SmartGrocer.Pos.Ibm;
using SmartGrocer.Shared.Biz;
using SmartGrocer.Shared.Dal.DatabaseSpecific;
using SmartGrocer.Shared.Dal.EntityClasses;
using SmartGrocer.Data.AppDb;
using System.Data;
using Dapper;
using ConnectionType = SmartGrocer.ConnectionType;

using CTS.Common;
using CTS.Data;
using CTS.UI;
using IbmSAItemRecordLength = SmartGrocer.IbmSAItemRecordLength;
using LogManager = Serilog.Log;
using StoreType = SmartGrocer.StoreType;



namespace UpdateFromPosIbmSa {
	public partial class MainForm : Form {
		/// <summary>
		/// Expanded item code that ProcessItemUpdates compares each row against; a match is not
		/// synced, and only its AuditTime is stamped.
		/// </summary>
		private const string _ibmUser8Record = "0888888888888";

		/// <summary>
		/// Holds the result of the last GetIbmSaItems call and is replaced on every call, so the
		/// Load handler and each ProcessItems pass see only their own filter's rows.
		/// </summary>
		private DataTable _ibmSaItems = new DataTable();
		/// <summary>
		/// Set by SetupModelUpcItem, with exactly one supplier, one store and one N price child
		/// added. New products copy brand, status, department, section, size, supplier and store
		/// values from it, always reading index 0 of each child list.
		/// </summary>
		private ProductEntity _modelProductEntity = null;

		/// <summary>
		/// Set only by cancelButton_Click after a Yes answer. The import loop, ProcessItems and its
		/// row loop check it, and ResetBoolsAndCounters clears it at the start of each run.
		/// </summary>
		private bool _cancel = false;
		/// <summary>
		/// Checked together with _cancel in the ProcessItems row loop; a false value stops the loop
		/// in the same way.
		/// </summary>
		private bool _continue = true;

		/// <summary>
		/// Per-run tallies raised by ProcessItemUpdates, ProductPrice, ProductStore and
		/// Register4680, each choosing insert or update from the fetched entity's IsNew.
		/// ResetBoolsAndCounters zeroes them.
		/// </summary>
		private int _productInserts = 0;
		private int _productUpdates = 0;
		private int _productStoreInserts = 0;
		private int _productStoreUpdates = 0;
		private int _supplierProductInserts = 0;
		private int _multiStoreSupplierInserts = 0;
		private int _productPriceCInserts = 0;
		private int _productPriceCUpdates = 0;
		private int _productPriceNInserts = 0;
		private int _productPriceNUpdates = 0;
		private int _register4680Inserts = 0;
		private int _register4680Updates = 0;

		/// <summary>
		/// These two and _groupInserts are the only counters shown in the Process summary: one
		/// increment per saved new product or per updated existing product.
		/// </summary>
		private int _newProductInserts = 0;
		private int _existingProductUpdates = 0;

		/// <summary>
		/// Maps a FIX tag name such as "VERIFY LINK 1234" to the UPCs whose link, deposit or promo
		/// target was missing or of the wrong type. Each list holds a UPC at most once. The map
		/// survives between passes and is cleared only at the start of a Process run.
		/// </summary>
		private Dictionary<string,List<string>> _productGroups = new Dictionary<string, List<string>>();
		/// <summary>
		/// Counts only tags created by CreateProductGroups; a tag that already exists is reported
		/// but not counted.
		/// </summary>
		private int _groupInserts = 0;

		/// <summary>
		/// Department ids read with Dapper on the first non-user-8 row and kept for the life of the
		/// form. A department not in the list falls back to the model's department for new items
		/// and leaves the stored one for existing items.
		/// </summary>
		private List<Int16> _deptIdList = null;

		/// <summary>
		/// Selects both the Serilog level and the INFO/WARN/ERROR prefix in AddToMessages.
		/// </summary>
		enum MessageType
		{
			Info,
			Warn,
			Error
		}

		/// <summary>
		/// Item classes used by the link and deposit rules: Coupon for type 6 or 7, Deposit for
		/// type 1, Other for anything else, and NOF, which only GetProductTypeByItemCode returns
		/// when no product row exists for the UPC.
		/// </summary>
		enum ProductType
		{ 
			Coupon,
			Deposit,
			Other,
			NOF
		}

		public MainForm() {
			InitializeComponent();
		}

		/// <summary>
		/// Loads the model product, its supplier row for the default cloning supplier, its store
		/// row and its N price for the current store. FetchEntity leaves an entity IsNew when no
		/// row matches, and each child is added anyway, so every child list has an entry at index 0
		/// and processItemFileButton_Click decides validity from IsNew.
		/// </summary>
		private void SetupModelUpcItem()
		{
			using (DataAccessAdapter adapter = Utils.NewAdapter(ConnectionType.OnlineDb))
			{
				// Expanded in the same way as the item codes that the import writes to IbmSaItem,
				// so the key has the same form.
				string upc = StringUtils.ExpandUpc( Settings.Shared.DefaultItem );
				LogManager.Debug("Default Item Upc: {0}", StringUtils.FormatUpc(upc));
				LogManager.Debug("Cloning Supplier Id: {0}", Settings.Shared.DefaultCloningSupplierId);
				
				_modelProductEntity = new ProductEntity(upc);
				adapter.FetchEntity(_modelProductEntity);

                // Keyed by the cloning supplier and the model UPC; when this pair has no row,
                // processItemFileButton_Click refuses to run.
                SupplierProductEntity supplierProductEntity =
                    new SupplierProductEntity(Settings.Shared.DefaultCloningSupplierId, upc);
                adapter.FetchEntity(supplierProductEntity);
                _modelProductEntity.SupplierProduct.Add(supplierProductEntity);

				ProductStoreEntity productStoreEntity = new ProductStoreEntity(Settings.Shared.StoreNumber, upc);
				adapter.FetchEntity(productStoreEntity);
				_modelProductEntity.ProductStore.Add(productStoreEntity);

				ProductPriceEntity priceNEntity = new ProductPriceEntity("N", Settings.Shared.StoreNumber, upc);
				adapter.FetchEntity(priceNEntity);
				_modelProductEntity.ProductPrice.Add(priceNEntity);
			}
		}

		/// <summary>
		/// Empties the staging table before an import, so that only records from the new read
		/// remain to be processed.
		/// </summary>
		private void ClearIbmSaItemTable()
		{
			LogManager.Debug("Truncating IbmSaItem table");
			
			using (SqlConnection cn = SmartGrocer.Store.Biz.Utils.NewConnection(ConnectionType.OnlineDb))
			{
				SqlCommand sqlCommand = new SqlCommand("TRUNCATE TABLE IbmSaItem", cn);
				sqlCommand.CommandType = CommandType.Text;
				sqlCommand.ExecuteNonQuery();
			}
		}


		/// <summary>
		/// Reads every item record through ManagedRco and inserts each one into IbmSaItem with
		/// Dapper, one INSERT per record on a single connection. The record-length setting picks
		/// 46-byte or 56-byte reads; with any other value no read is started, itemRecord stays null
		/// and the loop ends at once. Codes that do not parse as Int64 are warned about and
		/// skipped, and a code of zero is dropped without a message.
		/// </summary>
		private void PullItemFileToServer()
		{
			// Reset business logic bools and counters
			ResetBoolsAndCounters();
			
			int itemErrorCount = 0;
			int itemImportCount = 0;
			// Every imported row gets this 1/1/1900 stamp. The Process filters and the Load count
			// select rows by it, and UpdateAuditTime replaces it once a row has been synced.
			DateTime auditTime = new DateTime(1900, 1, 1);

			try
			{
				AddToMessages("Connecting to RCO...", MessageType.Info);
				// On failure the method returns before the buttons are disabled, so the form stays
				// usable; the staging table has already been truncated by the caller.
				ManagedRco.Connect();
			}
			catch (Exception ex)
			{
				AddToMessages("Unable to connect to RCO, verify IPQMAIN is running",MessageType.Warn);
				AddToMessages( ex.ToString(), MessageType.Warn );
				return;
			}

			// Starts a sequential read; the ReadNext call in the loop must use the same record
			// length, which holds because both test the same setting.
			if (Settings.Store.Pos_Ibm_SaItemRecordLength == IbmSAItemRecordLength.SAI_ItemRecord46Byte)
			{
				ManagedRco.BeginReadAllItemRecords46Byte();
			}
			else
			{
				if (Settings.Store.Pos_Ibm_SaItemRecordLength == IbmSAItemRecordLength.SAI_ItemRecord56Byte)
				{
					ManagedRco.BeginReadAllItemRecords56Byte();
				}
			}
			
			AddToMessages("Starting Import Process...",MessageType.Info);

			// Disabling both run buttons and hiding the ControlBox keeps a second run from
			// starting while Application.DoEvents lets clicks through; OnFormClosing refuses user
			// closes while the ControlBox is hidden.
			cancelButton.Enabled = true;
			this.ControlBox = false;
			processItemFileButton.Enabled = importItemFileButton.Enabled = false;

			// The finally restores the controls also when a read or an insert throws.
			using (SqlConnection cn = SmartGrocer.Store.Biz.Utils.NewConnection(ConnectionType.OnlineDb)) try {

				DateTime timeBegin = System.DateTime.Now;
				
				// Ends on cancel, when ReadNext returns null, or on an exception, which the
				// finally below lets propagate after restoring the controls.
				while (true) {
					if (_cancel) {
						AddToMessages("Import process cancelled.",MessageType.Warn);
						break;
					}
					
                    ItemRecord itemRecord = null;
                    if (Settings.Store.Pos_Ibm_SaItemRecordLength == IbmSAItemRecordLength.SAI_ItemRecord46Byte) {
                        itemRecord = ManagedRco.ReadNextItemRecord46Byte();
                    } else {
                        if (Settings.Store.Pos_Ibm_SaItemRecordLength == IbmSAItemRecordLength.SAI_ItemRecord56Byte) {
                            itemRecord = ManagedRco.ReadNextItemRecord56Byte();
                        }
                    }
					if (itemRecord == null) {
						break;
					}

					// place these in var's so we can easily debug var's
					long itemCodeValue = 0;
					// TryParse fails for blanks, letters and values outside the Int64 range, so
					// such codes are skipped and never reach ExpandUpc.
					bool itemIsNumber = Int64.TryParse(itemRecord.ItemCode, out itemCodeValue);
					
					if (!itemIsNumber) {
						AddToMessages(string.Format("Skipping invalid item code '{0}'", itemRecord.ItemCode),MessageType.Warn);
						itemErrorCount++;
					} else
					{
						// A code that parses to zero, such as "0000", is skipped without counting
						// as an error.
						if (itemCodeValue == 0)
						{
							continue; //goes to next
						}
						
						IbmSaItem itemToInsert = new IbmSaItem();
						// Only the item code is expanded here; LinkedItemCode is stored as its
						// ToString text and UserExit1 and UserExit2 as numbers, and ProductStore
						// and Register4680 expand them later.
						itemToInsert.ItemCode = StringUtils.ExpandUpc(itemRecord.ItemCode);
						itemToInsert.ItemName = itemRecord.ItemName;
						itemToInsert.Department = itemRecord.Department;
						itemToInsert.ItemType = (int)itemRecord.ItemType;
						itemToInsert.PriceMethod = (int)itemRecord.PriceMethod;
						itemToInsert.SalePrice = (decimal)itemRecord.SalePrice;
						itemToInsert.DealPrice = (decimal)itemRecord.DealPrice;
						itemToInsert.SaleQuantity = itemRecord.SaleQuantity;
						itemToInsert.MPGroup = (int)itemRecord.MpGroup;
						itemToInsert.QtyNotAllowed_Indicate0x80 = itemRecord.QtyNotAllowed;
						itemToInsert.WeightPriceRequired_Indicate0x40 = itemRecord.WeightPriceRequired;
						itemToInsert.QtyRequired_Indicate0x20 = itemRecord.QtyRequired;
						itemToInsert.PriceRequired_Indicate0x10 = itemRecord.PriceRequired;
						itemToInsert.ExceptLogItemSale_Indicate0x08 = itemRecord.ExceptLogItemSale;
						itemToInsert.NotAuthForSale_Indicate0x04 = itemRecord.NotAuthForSale;
						itemToInsert.NotAuthDuringRestrictedHours_Indicate0x02 = itemRecord.NotAuthDuringRestrictedHours;
						itemToInsert.NoItemMovementKept_Indicate0x01 = itemRecord.NoItemMovementKept;
						itemToInsert.CouponFamilyCurrent =  (int)itemRecord.CouponFamilyCurrent;
						itemToInsert.CouponFamilyPrevious = (int)itemRecord.CouponFamilyPrevious;
						itemToInsert.LinkedItemCode = itemRecord.LinkedItemCode.ToString();
						itemToInsert.NoShelfLabel_Indicate1Ax80 = itemRecord.NoShelfLabel;
						itemToInsert.NotTerminalItemRecord_Indicate1Ax40 = itemRecord.NotTerminalItemRecord;
						itemToInsert.PointsOnly_Indicate1Ax20 = itemRecord.PointsOnly;
						itemToInsert.ItemLinksToDeposit_Indicate1Ax10 = itemRecord.ItemLinksToDeposit;
						itemToInsert.UserFlag1_Indicate1Ax08 = itemRecord.UserFlag1;
						itemToInsert.UserFlag2_Indicate1Ax04 = itemRecord.UserFlag2;
						itemToInsert.UserFlag3_Indicate1Ax02 = itemRecord.UserFlag3;
						itemToInsert.UserFlag4_Indicate1Ax01 = itemRecord.UserFlag4;
						itemToInsert.TaxA_Indicate1x80 = itemRecord.TaxA;
						itemToInsert.TaxB_Indicate1x40 = itemRecord.TaxB;
						itemToInsert.TaxC_Indicate1x20 = itemRecord.TaxC;
						itemToInsert.TaxD_Indicate1x10 = itemRecord.TaxD;
						itemToInsert.FoodStamp_Indicate1x08 = itemRecord.FoodStamp;
						itemToInsert.TradingStamp_Indicate1x04 = itemRecord.TradingStamp;
						itemToInsert.NonDiscountable_Indicate1x02 = itemRecord.NonDiscountable;
						itemToInsert.CouponValueMultNotAllowed_Indicate1x01 = itemRecord.CouponValueMultNotAllowed;
						itemToInsert.UserExit1 = (int)itemRecord.UserExit1;
						itemToInsert.UserExit2 = (int)itemRecord.UserExit2;

						// 46-byte records carry no WIC or FSA flags, so all four columns are
						// false. For 56-byte records each flag is copied only when its store
						// setting is on, otherwise it is false.
						switch (Settings.Store.Pos_Ibm_SaItemRecordLength)
						{
							case IbmSAItemRecordLength.SAI_ItemRecord46Byte:
								
									itemToInsert.RxPrescriptionItem = false;
									itemToInsert.QhpQualifiedHealthcareItem = false;
									itemToInsert.WicItem = false;
									itemToInsert.WicCvbItem = false;
							
								break;
							case IbmSAItemRecordLength.SAI_ItemRecord56Byte:
								
									if (Settings.Store.Pos_Ibm_UpdateWicFlag)
										itemToInsert.WicItem = itemRecord.WicItem;
									else
										itemToInsert.WicItem = false;

									if (Settings.Store.Pos_Ibm_UpdateWicCvvFlag)
										itemToInsert.WicCvbItem = itemRecord.WicCvbItem;
									else
										itemToInsert.WicCvbItem = false;

									if (Settings.Store.Pos_Ibm_UpdateFsaRxFlag)
										itemToInsert.RxPrescriptionItem = itemRecord.FsaRxItem;
									else
										itemToInsert.RxPrescriptionItem = false;

									if (Settings.Store.Pos_Ibm_UpdateFsaQhpFlag)
										itemToInsert.QhpQualifiedHealthcareItem = itemRecord.FsaQhpItem;
									else
										itemToInsert.QhpQualifiedHealthcareItem = false;
								
								break;
						}
						
						itemToInsert.AuditTime = auditTime;
		
						// Dapper binds each @name from the same-named property of itemToInsert, so
						// the column list, the parameter names and the IbmSaItem properties must
						// stay in step.
						string insertQuery = @"
INSERT INTO [dbo].[IbmSaItem]
		   ([ItemCode]
		   ,[ItemName]
		   ,[Department]
		   ,[ItemType]
		   ,[PriceMethod]
		   ,[SalePrice]
		   ,[DealPrice]
		   ,[SaleQuantity]
		   ,[MPGroup]
		   ,[QtyNotAllowed_Indicate0x80]
		   ,[WeightPriceRequired_Indicate0x40]
		   ,[QtyRequired_Indicate0x20]
		   ,[PriceRequired_Indicate0x10]
		   ,[ExceptLogItemSale_Indicate0x08]
		   ,[NotAuthForSale_Indicate0x04]
		   ,[NotAuthDuringRestrictedHours_Indicate0x02]
		   ,[NoItemMovementKept_Indicate0x01]
		   ,[CouponFamilyCurrent]
		   ,[CouponFamilyPrevious]
		   ,[LinkedItemCode]
		   ,[NoShelfLabel_Indicate1Ax80]
		   ,[NotTerminalItemRecord_Indicate1Ax40]
		   ,[PointsOnly_Indicate1Ax20]
		   ,[ItemLinksToDeposit_Indicate1Ax10]
		   ,[UserFlag1_Indicate1Ax08]
		   ,[UserFlag2_Indicate1Ax04]
		   ,[UserFlag3_Indicate1Ax02]
		   ,[UserFlag4_Indicate1Ax01]
		   ,[TaxA_Indicate1x80]
		   ,[TaxB_Indicate1x40]
		   ,[TaxC_Indicate1x20]
		   ,[TaxD_Indicate1x10]
		   ,[FoodStamp_Indicate1x08]
		   ,[TradingStamp_Indicate1x04]
		   ,[NonDiscountable_Indicate1x02]
		   ,[CouponValueMultNotAllowed_Indicate1x01]
		   ,[UserExit1]
		   ,[UserExit2]
		   ,[RxPrescriptionItem]
		   ,[QhpQualifiedHealthcareItem]
		   ,[WicItem]
		   ,[WicCvbItem]
		   ,[AuditTime])
	 VALUES
		   (@ItemCode
		   ,@ItemName
		   ,@Department
		   ,@ItemType
		   ,@PriceMethod
		   ,@SalePrice
		   ,@DealPrice
		   ,@SaleQuantity
		   ,@MPGroup
		   ,@QtyNotAllowed_Indicate0x80
		   ,@WeightPriceRequired_Indicate0x40
		   ,@QtyRequired_Indicate0x20
		   ,@PriceRequired_Indicate0x10
		   ,@ExceptLogItemSale_Indicate0x08
		   ,@NotAuthForSale_Indicate0x04
		   ,@NotAuthDuringRestrictedHours_Indicate0x02
		   ,@NoItemMovementKept_Indicate0x01
		   ,@CouponFamilyCurrent
		   ,@CouponFamilyPrevious
		   ,@LinkedItemCode
		   ,@NoShelfLabel_Indicate1Ax80
		   ,@NotTerminalItemRecord_Indicate1Ax40
		   ,@PointsOnly_Indicate1Ax20
		   ,@ItemLinksToDeposit_Indicate1Ax10
		   ,@UserFlag1_Indicate1Ax08
		   ,@UserFlag2_Indicate1Ax04
		   ,@UserFlag3_Indicate1Ax02
		   ,@UserFlag4_Indicate1Ax01
		   ,@TaxA_Indicate1x80
		   ,@TaxB_Indicate1x40
		   ,@TaxC_Indicate1x20
		   ,@TaxD_Indicate1x10
		   ,@FoodStamp_Indicate1x08
		   ,@TradingStamp_Indicate1x04
		   ,@NonDiscountable_Indicate1x02
		   ,@CouponValueMultNotAllowed_Indicate1x01
		   ,@UserExit1
		   ,@UserExit2
		   ,@RxPrescriptionItem
		   ,@QhpQualifiedHealthcareItem           
		   ,@WicItem
		   ,@WicCvbItem
		   ,@AuditTime)";
						
						cn.Execute(insertQuery, itemToInsert);
				
						itemImportCount++;
						
						// Every 100th insert logs progress and pumps the message loop; that
						// DoEvents call is the only place in the loop where a Cancel click can be
						// taken in and set _cancel.
						if ((itemImportCount % 100) == 0) {
							AddToMessages(string.Format("{0:g0} records imported", itemImportCount),MessageType.Info);
							Application.DoEvents();
						}
					}
				}
				
				DateTime timeEnd = System.DateTime.Now;

				if (_cancel) AddToMessages("Import Process Cancelled",MessageType.Warn);
				
                this.AddToMessages("", MessageType.Info);
                this.AddToMessages("", MessageType.Info);
                this.AddToMessages(string.Format("Records Imported: {0:g0}", itemImportCount),MessageType.Info);
				this.AddToMessages("Finished Import Process",MessageType.Info);
				// Hours, Minutes and Seconds are TimeSpan components, so a run of 25 hours 3
				// minutes shows as 1hrs:3mins, not 25hrs.
				var runTime = timeEnd.Subtract(timeBegin);
				var runTimeString = string.Format("Run Time {0}hrs:{1}mins:{2}secs", runTime.Hours, runTime.Minutes, runTime.Seconds);
				this.AddToMessages(runTimeString,MessageType.Info);
                this.AddToMessages("", MessageType.Info);
                this.AddToMessages("", MessageType.Info); 
			} finally {
				// Runs even when a read or insert throws, so the buttons and ControlBox always
				// come back.
				cancelButton.Enabled = false;
				this.ControlBox = true;
				processItemFileButton.Enabled = importItemFileButton.Enabled = true;
			}
		}

		/// <summary>
		/// _productGroups is not reset here; it is cleared by processItemFileButton_Click.
		/// </summary>
		private void ResetBoolsAndCounters()
		{
			_cancel = false;
			_continue = true;
			_groupInserts = 0;

			_productInserts = 0;
			_productUpdates = 0;
			_productStoreInserts = 0;
			_productStoreUpdates = 0;
			_productPriceCInserts = 0;
			_productPriceCUpdates = 0;
			_productPriceNInserts = 0;
			_productPriceNUpdates = 0;
			_supplierProductInserts = 0;
			_multiStoreSupplierInserts = 0;
			_register4680Updates = 0;
			_register4680Inserts = 0;
			_newProductInserts = 0;
			_existingProductUpdates = 0;
		}

        /// <summary>
        /// Syncs one staging row. An unknown UPC gets a product cloned from the model, with
        /// supplier, multi-store supplier, C and N prices, store and register children, saved in
        /// one call, plus an Insert audit row. A known UPC gets its type and department updated,
        /// and its store, C price, register and, unless it is in a batch effective today, its N
        /// price. Both paths then date the row today so later passes skip it.
        /// </summary>
        private void ProcessItemUpdates(DataRow row, DataAccessAdapter adapter, SqlConnection cn)
		{
			// Used only for the product lookup and the user-8 check; the keys of the new entities
			// and the AuditTime update use row["ItemCode"] as stored.
			string itemCode = StringUtils.ExpandUpc( row["ItemCode"].ToString() );
			
			if (itemCode == _ibmUser8Record) {

				this.AddToMessages(string.Format("Skipping Ibm User 8 Record '{0}'", StringUtils.FormatUpc(_ibmUser8Record)), MessageType.Info);
                UpdateAuditTime(row["ItemCode"].ToString(), cn);
				
			} else {

				if (_deptIdList == null)
				{
					// Loaded with Dapper on the same connection the pass uses; later rows reuse
					// the cached list.
					_deptIdList = cn.Query<Int16>( "SELECT DepartmentId FROM Department" ).ToList();
				}
				
				ProductEntity productEntity = new ProductEntity(itemCode);
				adapter.FetchEntity(productEntity);
				
                if (productEntity.IsNew) {
					
					ProductEntity product = new ProductEntity();
					product.Upc = row["ItemCode"].ToString();
					product.BrandId = _modelProductEntity.BrandId;
					product.ProductType = row["ItemType"].ToString();
					product.BrandItemDescription = row["ItemName"].ToString();
					
					product.ProductStatus = _modelProductEntity.ProductStatus;
					product.StatusModifiedDate =  System.DateTime.Now.Date;
					product.ProductAvailableDate = System.DateTime.Now.Date;
					
					// The unboxing cast needs the Department column to come back as smallint; any
					// other column type throws InvalidCastException, which ProcessItems catches
					// and logs for this item.
					short departmentId = (short)row["Department"];
					if (_deptIdList.Contains(departmentId))
						product.DepartmentId = departmentId;
					else
						product.DepartmentId = _modelProductEntity.DepartmentId;
			
					product.SectionId = _modelProductEntity.SectionId;
					product.ProductSize = _modelProductEntity.ProductSize;
					product.ProductUom = _modelProductEntity.ProductUom;
					
					product.CreateDate = System.DateTime.Now;
					
					// Only stores licensed as the Style type get a review date on the product
					// itself; ProductStore sets its own review date for every new store row.
					if (Settings.Licensing.StoreType == StoreType.Style)
						product.NewItemReviewDate = System.DateTime.Now;
					
					// Supplier Product
					SupplierProductEntity supplierProduct = product.SupplierProduct.AddNew();
					// Index 0 exists because SetupModelUpcItem added one supplier entity, and the
					// Process handler stops when that entity is new.
					supplierProduct.SupplierId = _modelProductEntity.SupplierProduct[0].SupplierId;
					supplierProduct.Upc = row["ItemCode"].ToString();
					supplierProduct.ProductCost = _modelProductEntity.SupplierProduct[0].ProductCost;
					supplierProduct.PackageSize = _modelProductEntity.SupplierProduct[0].PackageSize;
					supplierProduct.ContainerCost = _modelProductEntity.SupplierProduct[0].ContainerCost;
					supplierProduct.ContainerUpc = _modelProductEntity.SupplierProduct[0].ContainerUpc;
					supplierProduct.CaseUpc = _modelProductEntity.SupplierProduct[0].CaseUpc;
					// DBNull.Value.ToString() returns the empty string, so SupplierSku, Smi and
					// ShipType are saved as empty text rather than NULL.
					supplierProduct.SupplierSku = System.DBNull.Value.ToString();
					supplierProduct.Msrp = _modelProductEntity.SupplierProduct[0].Msrp;
					supplierProduct.PackMsrp = _modelProductEntity.SupplierProduct[0].PackMsrp;
					supplierProduct.PackMsrpQty = _modelProductEntity.SupplierProduct[0].PackMsrpQty;
					supplierProduct.CaseWeight = 0.00M;
					supplierProduct.Smi = System.DBNull.Value.ToString();
					supplierProduct.ShipType = System.DBNull.Value.ToString();
					supplierProduct.IsAuthorizedForReceiving = _modelProductEntity.SupplierProduct[0].IsAuthorizedForReceiving;
					supplierProduct.IsAuthorizedForOrdering = _modelProductEntity.SupplierProduct[0].IsAuthorizedForOrdering;
					
					supplierProduct.AuditorToUse = null;
					product.SupplierProduct.Add(supplierProduct);
					
					// Multi Store Supplier
					MultiStoreSupplierEntity multiStoreSupplier = productEntity.MultiStoreSupplier.AddNew();
					multiStoreSupplier.SupplierId = _modelProductEntity.SupplierProduct[0].SupplierId;
					multiStoreSupplier.Upc = row["ItemCode"].ToString();
					// The store id comes from the model's store row, which SetupModelUpcItem
					// fetched for the current store number.
					multiStoreSupplier.StoreId = _modelProductEntity.ProductStore[0].StoreId;
					multiStoreSupplier.IsPrimarySupplier = 1;
					multiStoreSupplier.IsAuthorizedForReceiving = _modelProductEntity.SupplierProduct[0].IsAuthorizedForReceiving;
					multiStoreSupplier.IsAuthorizedForOrdering = _modelProductEntity.SupplierProduct[0].IsAuthorizedForOrdering;
					
					multiStoreSupplier.AuditorToUse = null;
					product.MultiStoreSupplier.Add(multiStoreSupplier);
					
					// These three count once per new product, since each new product gets exactly
					// one supplier and one multi-store supplier here.
					this._productInserts++;
					this._supplierProductInserts++;
					this._multiStoreSupplierInserts++;
					
					// Taken from the staging ItemType; a Coupon result makes ProductPrice derive
					// DealQty through GetCouponLimit.
					ProductType prodType = GetProductTypeByItemTypeString(row["ItemType"].ToString());
					
					ProductPriceEntity productPriceC = this.ProductPrice(row, "C", adapter, prodType);
					// In this branch AuditorToUse is cleared on every entity, while the update
					// branch sets AuditSource instead; the insert is then recorded by the
					// ProductAuditEntity saved below.
					productPriceC.AuditorToUse = null;
					product.ProductPrice.Add(productPriceC);
					
					ProductPriceEntity productPriceN = this.ProductPrice(row, "N", adapter, prodType);
					productPriceN.AuditorToUse = null;
					product.ProductPrice.Add(productPriceN);

					ProductStoreEntity productStore = this.ProductStore(row, adapter);
					productStore.AuditorToUse = null;
                    product.ProductStore.Add(productStore);
					
					Register4680Entity register4680Entity = this.Register4680(row, adapter);
					register4680Entity.AuditorToUse = null;
					product.Register4680.Add(register4680Entity);
					
                    product.AuditorToUse = null;
					// Saves the product and every child added above in one call; the last argument
					// turns on recursive saving of the related entities.
					adapter.SaveEntity(product, false, true);

					// Insert an audit log to indicate this import.
					ProductAuditEntity auditor = new ProductAuditEntity();
					// One audit row per imported product, stamped with this form's Name as its
					// source and the current store number.
					auditor.AuditTime = DateTime.Now;
					auditor.AuditType = "Insert";
					auditor.UserName = "UpdateFromPosIbmSa";
					auditor.Category = "Product";
					auditor.Source = this.Name;
					auditor.Upc = row["ItemCode"].ToString();
					auditor.FieldName = "";
					auditor.NewValue = "";
					auditor.OldValue = "";
					auditor.ExtraInfo = "Imported from POS";
					auditor.StoreId = Settings.Shared.StoreNumber;
					adapter.SaveEntity(auditor, false);

					this._newProductInserts++;

				} else {

					// ProductType is always overwritten from the record, while the department
					// changes only when the record's id is a known department; an unknown id keeps
					// the stored one.
					productEntity.ProductType = row["ItemType"].ToString();

					short departmentId = (short)row["Department"];
					if (this._deptIdList.Contains(departmentId))
						productEntity.DepartmentId = departmentId;

					this._productUpdates++;

					// ProductStore and ProductPrice return the fetched rows changed in place, so
					// adding them here lets the recursive save below update existing rows and
					// insert missing ones.
					ProductStoreEntity productStore = this.ProductStore(row, adapter);
					productStore.AuditSource = this.Name;
                    productEntity.ProductStore.Add(productStore);
					
					ProductType prodType = GetProductTypeByItemTypeString( row["ItemType"].ToString() );
					ProductPriceEntity productPriceC = this.ProductPrice(row, "C", adapter, prodType);
					productPriceC.AuditSource = this.Name;
					productEntity.ProductPrice.Add(productPriceC);

					ProductPriceEntity productPriceN = null;
					// While the UPC appears in a batch whose dates cover today, the N price keeps
					// its stored values; the C price is refreshed in every case.
					if ( !CheckItemExistsInCurrentBatch(row["ItemCode"].ToString(), cn) ) {

						productPriceN = this.ProductPrice(row, "N", adapter, prodType);
						productPriceN.AuditSource = this.Name;
						productEntity.ProductPrice.Add(productPriceN);
					}
					
					Register4680Entity register4680Entity = this.Register4680(row, adapter);
					register4680Entity.AuditSource = this.Name;
					productEntity.Register4680.Add(register4680Entity);
					
					productEntity.AuditSource = this.Name;
					adapter.SaveEntity(productEntity, false, true);

					this._existingProductUpdates++;
				}

                // Reached after either branch. If a save above throws, this line is skipped, the
                // row keeps 1/1/1900, and the final catch-all filters of the same run can select
                // it again.
                UpdateAuditTime(row["ItemCode"].ToString(), cn);
			}
		}

		/// <summary>
		/// Builds the C or N price for the current store. PriceMethod 0 to 4 map to A to E and the
		/// row's own prices are used; PriceMethod 5 builds an alias UPC from quantity and prices
		/// and copies the alias's price of the same type. Any other method leaves the letter empty
		/// but still uses the row's prices.
		/// </summary>
		private ProductPriceEntity ProductPrice(DataRow row, string priceType, DataAccessAdapter adapter, ProductType prodType)
		{
			int itemQty = (int)row["SaleQuantity"];  
			int itemMPGroup = (int)row["MPGroup"];
			int priceMethod = (int)row["PriceMethod"];

			string priceMethodAlpha = ""; // A=Flat, B=Weight, C=Quantity, D=Weight+MultiPrice, E=Quantity+Multiprice
			string linkedPriceKey = "";

			//set pricemethod
			switch(priceMethod)
			{
				case 0:
					priceMethodAlpha = "A";
					break;
				case 1:
					priceMethodAlpha = "B";
					break;
				case 2:
					priceMethodAlpha = "C";
					break;
				case 3:
					priceMethodAlpha = "D";
					break;
				case 4:
					priceMethodAlpha = "E";
					break;
				case 5:
					// SaleQuantity 3, DealPrice 1.00, SalePrice 0.89 gives "3" + "001.00" +
					// "000.89" = "3001.00000.89", which becomes "30010000089" before ExpandUpc. A
					// SaleQuantity of 0 contributes nothing, because "##" prints no digits for
					// zero.
					linkedPriceKey = string.Format("{0:##}{1:000.00}{2:000.00}", row["SaleQuantity"], row["DealPrice"], row["SalePrice"]);
					linkedPriceKey = linkedPriceKey.Replace(".","");
					// The expanded alias key is then looked up as a ProductPrice UPC in the else
					// branch below.
					linkedPriceKey = StringUtils.ExpandUpc(linkedPriceKey);
					priceMethodAlpha = "";
					break;
			}

			// Fetched by type, store and UPC so an existing price is changed in place; the
			// counters below split on IsNew and on price type, and any type other than "C" counts
			// as N.
			ProductPriceEntity productPriceEntity = new ProductPriceEntity( priceType, Settings.Shared.StoreNumber, row["ItemCode"].ToString());
			adapter.FetchEntity(productPriceEntity);

			if (productPriceEntity.IsNew) {
				if (priceType == "C") {
					this._productPriceCInserts++;
				} else {
					this._productPriceNInserts++;
				}
			
			} else { 
				if (priceType == "C") {
					this._productPriceCUpdates++;
				} else {
					this._productPriceNUpdates++;
				}
			}
			
			if (linkedPriceKey == "") {

				// The unboxing casts need SalePrice and DealPrice as decimal and MPGroup as int,
				// which matches how the import stored them.
				productPriceEntity.Price = (decimal)row["SalePrice"];
				productPriceEntity.DealPrice = (decimal)row["DealPrice"];
				productPriceEntity.PriceMethod = priceMethodAlpha;
				productPriceEntity.MultiPriceGroup = (byte)itemMPGroup;

				// Coupons take DealQty from GetCouponLimit with SaleQuantity formatted to at least
				// two digits, so 3 becomes "03" and 123 stays "123"; UserFlag3 selects the
				// big-limit rules.
				if (prodType == ProductType.Coupon)
					productPriceEntity.DealQty = this.GetCouponLimit( row["ItemCode"].ToString(), priceType, string.Format("{0:00}",row["SaleQuantity"]), BooleanUtils.IfNull(row["UserFlag3_Indicate1Ax02"], false) );
				else {
					
					// Non-coupons get DealQty 1 unless SaleQuantity is positive, so a quantity of
					// 0 gives 1 and 4 gives 4.
					productPriceEntity.DealQty = 1;
					if (itemQty > 0)
						productPriceEntity.DealQty = (short)itemQty;
				}
				
			} else {
				//retrieve linked item price
				ProductPriceEntity linkedPriceEntity = new ProductPriceEntity( priceType, Settings.Shared.StoreNumber, linkedPriceKey);
				adapter.FetchEntity(linkedPriceEntity);
				
				if (!linkedPriceEntity.IsNew) {
					productPriceEntity.Price = linkedPriceEntity.Price;
					productPriceEntity.DealPrice = linkedPriceEntity.DealPrice;
					productPriceEntity.PriceMethod = linkedPriceEntity.PriceMethod;
					productPriceEntity.MultiPriceGroup = linkedPriceEntity.MultiPriceGroup;

					if (prodType == ProductType.Coupon)
						productPriceEntity.DealQty = this.GetCouponLimit(row["ItemCode"].ToString(), priceType, string.Format("{0:00}", row["SaleQuantity"]), BooleanUtils.IfNull(row["UserFlag3_Indicate1Ax02"], false));
					else {
					
						productPriceEntity.DealQty = 1;
						// A non-coupon copies the alias's DealQty only when it is positive,
						// otherwise it keeps 1.
						if (linkedPriceEntity.DealQty > 0)
							productPriceEntity.DealQty = linkedPriceEntity.DealQty;
					}
				} else {
					// When the alias has no price, only a warning is logged; the entity is
					// returned with its fetched values, or its defaults if it is new.
					AddToMessages(string.Format("Alias Upc {0} '{1}' ProductPrice record missing on Item {2}", 
					              StringUtils.FormatUpc(linkedPriceKey), productPriceEntity.PriceType, StringUtils.FormatUpc(productPriceEntity.Upc)),
					              MessageType.Warn);
				}
			}
			
			return productPriceEntity;
		}

		/// <summary>
		/// Loads or creates the store row and sets its coupon and deposit UPCs from LinkedItemCode
		/// and UserExit2, checking each target's class with GetProductTypeByItemCode. A target of
		/// the wrong class or with no product is not assigned; this item's UPC goes into a VERIFY
		/// LINK or VERIFY DEPOSIT group instead. Tax, stamp and WIC/FSA flags are then copied from
		/// the row.
		/// </summary>
		private ProductStoreEntity ProductStore(DataRow row, DataAccessAdapter adapter)
		{
			string linkedUpc = StringUtils.ExpandUpc( row["LinkedItemCode"].ToString() );
			// Convert.ToInt32 throws OverflowException for an expanded code above 2147483647;
			// ProcessItems catches it, logs the item, and the row stays unprocessed.
			int linkedUpcValue = Convert.ToInt32(linkedUpc);
			// The empty-string swap comes after the numeric value is taken, so the branch tests
			// below use the numbers and only the assigned UPCs see the empty form.
			if (linkedUpc == "0000000000000") 
				linkedUpc = string.Empty;

			string depositUpc2 = StringUtils.ExpandUpc( row["UserExit2"].ToString() );
			int depositUpc2Value = Convert.ToInt32(depositUpc2);
			if (depositUpc2 == "0000000000000")
				depositUpc2 = string.Empty;


			ProductStoreEntity productStoreEntity = new ProductStoreEntity(Settings.Shared.StoreNumber, row["ItemCode"].ToString() );
			adapter.FetchEntity(productStoreEntity);
			
			// A new store row starts with zero quantities and cost and copies reporting code,
			// TaxE, TaxF and label size from the model; an existing row keeps its own values for
			// these.
			if (productStoreEntity.IsNew) {
				productStoreEntity.MarkUpId = 0;
				productStoreEntity.QtyOnHand = 0;
				productStoreEntity.QtyOnOrder = 0;
				productStoreEntity.ReportingCode = _modelProductEntity.ProductStore[0].ReportingCode;
				productStoreEntity.InventoryCost = 0.00M;
				productStoreEntity.TaxE = _modelProductEntity.ProductStore[0].TaxE;
				productStoreEntity.TaxF = _modelProductEntity.ProductStore[0].TaxF;
				productStoreEntity.LabelSize = _modelProductEntity.ProductStore[0].LabelSize;

				productStoreEntity.NewItemReviewDate = System.DateTime.Now;

				this._productStoreInserts++;
			} else 
				this._productStoreUpdates++;

			productStoreEntity.SetNewFieldValue(4, null);

			// DepositUpc is cleared on every sync, so it holds a value only when a branch below
			// assigns one; CouponUpc is not cleared here and keeps its stored value unless
			// reassigned.
			productStoreEntity.DepositUpc = "";

			// Link only: a coupon target becomes CouponUpc, a deposit target becomes DepositUpc,
			// and any other class, including NOF, puts the item in a VERIFY LINK group.
			if (linkedUpcValue > 0 && depositUpc2Value == 0) { //just the link
				ProductType pdtType = GetProductTypeByItemCode(linkedUpc, adapter);
				
				LogManager.Debug(string.Format("Item '{0}':  Link {1}({2}) ONLY", productStoreEntity.Upc, linkedUpc, pdtType));

				if (pdtType == ProductType.Coupon)
					productStoreEntity.CouponUpc = linkedUpc;
				else if (pdtType == ProductType.Deposit)
					productStoreEntity.DepositUpc = linkedUpc;
				else {
					
					// The key uses the numeric value, so leading zeros drop: linked code
					// 0000000001234 gives "VERIFY LINK 1234".
					string key = string.Format("VERIFY LINK {0:g0}", linkedUpcValue);
					
					if (_productGroups.ContainsKey(key)) {
						List<string> group = _productGroups[key];
						if (!group.Contains(productStoreEntity.Upc))
							_productGroups[key].Add(productStoreEntity.Upc);
					} else
						_productGroups.Add(key,new List<string>{productStoreEntity.Upc});
				}
			} else if (linkedUpcValue == 0 && depositUpc2Value > 0) { //just deposit
				// Deposit only: the UserExit2 target must be a deposit item; otherwise the item
				// goes into a VERIFY DEPOSIT group.
				ProductType pdtType = GetProductTypeByItemCode(depositUpc2, adapter);
				
				LogManager.Debug("Item '{0}':  Deposit {1:g0}({2}) ONLY", productStoreEntity.Upc, depositUpc2Value, pdtType);

				if (pdtType == ProductType.Deposit)
					productStoreEntity.DepositUpc = depositUpc2;
				else {
					
					string key = string.Format("VERIFY DEPOSIT {0:g0}", depositUpc2Value);
					
					if (_productGroups.ContainsKey(key)) {
						List<string> group = _productGroups[key];
						if (!group.Contains(productStoreEntity.Upc))
							_productGroups[key].Add(productStoreEntity.Upc);
					} else
						_productGroups.Add(key,new List<string>{productStoreEntity.Upc});
				}
			} else if (linkedUpcValue > 0 && depositUpc2Value > 0) { //both
				// Both set: a coupon link becomes CouponUpc and the deposit is then checked on its
				// own; a deposit link becomes DepositUpc and UserExit2 is not used; any other link
				// class is not grouped and only the deposit is checked.
				ProductType pdtType = GetProductTypeByItemCode(linkedUpc, adapter);
				ProductType pdtType2 = GetProductTypeByItemCode(depositUpc2, adapter);
				
				LogManager.Debug("Item '{0}':  Link {1}({2}); Deposit {3:g0}({4})", productStoreEntity.Upc, linkedUpc, pdtType, depositUpc2Value, pdtType2);

				if (pdtType == ProductType.Coupon) {
					productStoreEntity.CouponUpc = linkedUpc;
					
					if (pdtType2 == ProductType.Deposit)
						productStoreEntity.DepositUpc = depositUpc2;
					else {
						
						string key = string.Format("VERIFY DEPOSIT {0:g0}", depositUpc2Value);
						
						if (_productGroups.ContainsKey(key)) {
							List<string> group = _productGroups[key];
							if (!group.Contains(productStoreEntity.Upc))
								_productGroups[key].Add(productStoreEntity.Upc);
						} else
							_productGroups.Add(key,new List<string>{productStoreEntity.Upc});
					}

				} else if (pdtType == ProductType.Deposit) {
					productStoreEntity.DepositUpc = linkedUpc;

				} else { //wrong type for all
					if (pdtType2 == ProductType.Deposit)
						productStoreEntity.DepositUpc = depositUpc2;
					else {
						
						string key = string.Format("VERIFY DEPOSIT {0:g0}", depositUpc2Value);
						
						if (_productGroups.ContainsKey(key)) {
							List<string> group = _productGroups[key];
							if (!group.Contains(productStoreEntity.Upc))
								_productGroups[key].Add(productStoreEntity.Upc);
						} else
							_productGroups.Add(key,new List<string>{productStoreEntity.Upc});
					}
				}
			}
			
			productStoreEntity.FoodStamp = (bool)row["FoodStamp_Indicate1x08"];
			productStoreEntity.TradingStamp = (bool)row["TradingStamp_Indicate1x04"];
			
			// This model value is overwritten by the row's WicItem a few lines below, so the
			// staged flag is what gets saved.
			productStoreEntity.Wic = _modelProductEntity.ProductStore[0].Wic;

			productStoreEntity.TaxA = (bool)row["TaxA_Indicate1x80"];
			productStoreEntity.TaxB = (bool)row["TaxB_Indicate1x40"];
			productStoreEntity.TaxC = (bool)row["TaxC_Indicate1x20"];
			productStoreEntity.TaxD = (bool)row["TaxD_Indicate1x10"];
			// Every synced store row is marked valid for the POS.
			productStoreEntity.Posvalid = true;
			// These four columns were filled at import from 56-byte records and the store
			// settings, or set false for 46-byte records.
			productStoreEntity.QhpQualifiedHealthcareItem = (bool)row["QhpQualifiedHealthcareItem"];
			productStoreEntity.RxPrescriptionItem = (bool)row["RxPrescriptionItem"];
			productStoreEntity.Wic = (bool)row["WicItem"];
			productStoreEntity.WicCvv = (bool)row["WicCvbItem"];

			return productStoreEntity;
		}

		/// <summary>
		/// Loads or creates the register row and copies the record's flags, inverting the negative
		/// ones such as NoItemMovementKept and NonDiscountable into positive fields. Coupon and
		/// non-coupon items then map UserExit1 (promo), LinkedItemCode and UserExit2 into
		/// UserData1, LinkCode, UserData2 and ItemLinkToDeposit, grouping missing or mistyped
		/// targets in _productGroups as ProductStore does.
		/// </summary>
		private Register4680Entity Register4680(DataRow row, DataAccessAdapter adapter)
		{
			// Classified from the staging ItemType, not from the product table, so a coupon being
			// created in this same save is still treated as a coupon.
			ProductType itemType = GetProductTypeByItemTypeString( row["ItemType"].ToString() );

			string linkedUpc = StringUtils.ExpandUpc( row["LinkedItemCode"].ToString() );
			int linkedUpcValue = Convert.ToInt32(linkedUpc);

			string depositUpc2 = StringUtils.ExpandUpc( row["UserExit2"].ToString() );
			int depositUpc2Value = Convert.ToInt32(depositUpc2);
			
			string promoUpc = StringUtils.ExpandUpc( row["UserExit1"].ToString() );
			int promoUpcValue = Convert.ToInt32(promoUpc);

			Register4680Entity reg4680Entity = new Register4680Entity( row["ItemCode"].ToString(), Settings.Shared.StoreNumber);
			adapter.FetchEntity(reg4680Entity);
			
			if (reg4680Entity.IsNew)
				this._register4680Inserts++;
			else
				this._register4680Updates++;

			reg4680Entity.Posdescription = row["ItemName"].ToString();
			// Advertized takes the PointsOnly flag and ApplyPoints takes the TradingStamp flag, as
			// mapped here.
			reg4680Entity.Advertized = (bool)row["PointsOnly_Indicate1Ax20"];
			reg4680Entity.KeepItemMovement = !(bool)row["NoItemMovementKept_Indicate0x01"];
			reg4680Entity.PriceRequired = (bool)row["PriceRequired_Indicate0x10"];
			reg4680Entity.WeightPriceRequired = (bool)row["WeightPriceRequired_Indicate0x40"];
			int currentCpnFamily = (int)row["CouponFamilyCurrent"];
			int prevCpnFamily = (int)row["CouponFamilyPrevious"];
			reg4680Entity.CouponFamilyCurrent = (short)currentCpnFamily;
			reg4680Entity.CouponFamilyPrevious = (short)prevCpnFamily; 
			reg4680Entity.Discountable = !(bool)row["NonDiscountable_Indicate1x02"];
			reg4680Entity.CouponMultiple = !(bool)row["CouponValueMultNotAllowed_Indicate1x01"];
			reg4680Entity.ExceptLogItemSale = (bool)row["ExceptLogItemSale_Indicate0x08"];
			reg4680Entity.QtyAllowed = !(bool)row["QtyNotAllowed_Indicate0x80"];
			reg4680Entity.QtyRequired = (bool)row["QtyRequired_Indicate0x20"];
			reg4680Entity.AuthSale = !(bool)row["NotAuthForSale_Indicate0x04"];
			reg4680Entity.RestrictSaleHours = (bool)row["NotAuthDuringRestrictedHours_Indicate0x02"];
			reg4680Entity.TerminalItemRecord = !(bool)row["NotTerminalItemRecord_Indicate1Ax40"];
			reg4680Entity.AllowPrint = !(bool)row["NoShelfLabel_Indicate1Ax80"];
			reg4680Entity.User1 = (bool)row["UserFlag1_Indicate1Ax08"];
			reg4680Entity.User2 = (bool)row["UserFlag2_Indicate1Ax04"];
			reg4680Entity.User3 = (bool)row["UserFlag3_Indicate1Ax02"];
			reg4680Entity.User4 = (bool)row["UserFlag4_Indicate1Ax01"];
			reg4680Entity.ApplyPoints = (bool)row["TradingStamp_Indicate1x04"];
			
			//coupon fields
			reg4680Entity.UserData1 = 0;
			reg4680Entity.UserData2 = 0;
			reg4680Entity.LinkCode = 0;
			reg4680Entity.ItemLinkToDeposit = Convert.ToByte(false);

			if (linkedUpcValue > 0 || depositUpc2Value > 0 || promoUpcValue > 0)
				LogManager.Debug("IBM values for ItemRecord '{0}':  Link {1:g0} | UserData2[deposit|min purchase] {2:g0} | UserData1[promo] {3:g0}", reg4680Entity.Upc, linkedUpcValue, depositUpc2Value, promoUpcValue);

			if (itemType == ProductType.Coupon) {

				if (depositUpc2Value > 0) { //Link2 field is repurposed as 'minimum purchase'.
                    reg4680Entity.UserData2 = (short)depositUpc2Value;
				}
				
                // A coupon promo is stored when it names a coupon or this coupon itself; an
                // unknown or non-coupon target goes into a VERIFY CPN PROMO group.
                if (promoUpcValue > 0) {
					ProductType pdtType = GetProductTypeByItemCode(promoUpc, adapter);
					
					LogManager.Debug("Cpn '{0}':  Promo {1:g0}({2})", reg4680Entity.Upc, promoUpc, pdtType);

					// The self-match matters for a new coupon, whose own product is not yet saved,
					// so the lookup returns NOF; the Process passes that select ItemCode =
					// UserExit1 depend on it.
					if (pdtType == ProductType.Coupon)
						reg4680Entity.UserData1 = (short)promoUpcValue;
					else if (promoUpc == reg4680Entity.Upc)
						reg4680Entity.UserData1 = (short)promoUpcValue;
					else {
						
						string key = string.Format("VERIFY CPN PROMO {0:g0}", promoUpcValue);
						
						if (_productGroups.ContainsKey(key)) {
							List<string> group = _productGroups[key];
							if (!group.Contains(reg4680Entity.Upc))
								_productGroups[key].Add(reg4680Entity.Upc);
						} else
							_productGroups.Add(key,new List<string>{reg4680Entity.Upc});
					}
				}

				// A coupon link is stored only when it names a coupon; a missing target goes into
				// VERIFY CPN LINK, and an existing non-coupon target is ignored.
				if (linkedUpcValue > 0) {
					ProductType pdtType = GetProductTypeByItemCode(linkedUpc, adapter);
					
					LogManager.Debug("Cpn '{0}':  Link {1:g0}({2})", reg4680Entity.Upc, linkedUpcValue, pdtType);

					if (pdtType == ProductType.Coupon) {
						reg4680Entity.LinkCode = (short)linkedUpcValue;
					} else if (pdtType == ProductType.NOF) {
						
						string key = string.Format("VERIFY CPN LINK {0:g0}", linkedUpcValue);
						
						if (_productGroups.ContainsKey(key)) {
							List<string> group = _productGroups[key];
							if (!group.Contains(reg4680Entity.Upc))
								_productGroups[key].Add(reg4680Entity.Upc);
						} else
							_productGroups.Add(key,new List<string>{reg4680Entity.Upc});
					}
				}

				// Coupons keep the record's ItemLinksToDeposit flag; non-coupons set the flag only
				// when a deposit target is found below.
				reg4680Entity.ItemLinkToDeposit = Convert.ToByte(BooleanUtils.IfNull(row["ItemLinksToDeposit_Indicate1Ax10"], false));

			} else { //not a coupon - assign values accordingly

				// Non-coupon promo: stored in UserData1 for any existing product, of any class;
				// grouped only when no product exists.
				if (promoUpcValue > 0) {
					ProductType pdtType = GetProductTypeByItemCode(promoUpc, adapter);

					if (pdtType == ProductType.NOF) {
						
						string key = string.Format("VERIFY PROMO {0:g0}", promoUpcValue);
						
						if (_productGroups.ContainsKey(key)) {
							List<string> group = _productGroups[key];
							if (!group.Contains(reg4680Entity.Upc))
								_productGroups[key].Add(reg4680Entity.Upc);
						} else
							_productGroups.Add(key,new List<string>{reg4680Entity.Upc});
					} else
						reg4680Entity.UserData1 = (short)promoUpcValue;
				}

				// Link only: a deposit target goes to UserData2 with the deposit flag, an Other
				// target goes to LinkCode, a missing one goes into VERIFY LINK, and a coupon
				// target is not stored.
				if (linkedUpcValue > 0 && depositUpc2Value == 0) { //just link

					ProductType pdtType = GetProductTypeByItemCode(linkedUpc, adapter);
					LogManager.Debug("Item '{0}':  Link {1:g0}({2}) ONLY", reg4680Entity.Upc, linkedUpcValue, pdtType);

					if (pdtType == ProductType.Deposit) {

						reg4680Entity.UserData2 = (short)linkedUpcValue;
						reg4680Entity.ItemLinkToDeposit = Convert.ToByte(true);
					} else if (pdtType == ProductType.Other)
						reg4680Entity.LinkCode = (short)linkedUpcValue;
					else if (pdtType == ProductType.NOF) {

						string key = string.Format("VERIFY LINK {0:g0}", linkedUpcValue);

						if (_productGroups.ContainsKey(key)) {
							List<string> group = _productGroups[key];
							if (!group.Contains(reg4680Entity.Upc))
								_productGroups[key].Add(reg4680Entity.Upc);
						} else
							_productGroups.Add(key, new List<string> { reg4680Entity.Upc });
					}

				} else if (linkedUpcValue == 0 && depositUpc2Value > 0) { //just deposit
					// Deposit only: a deposit target fills UserData2 and the flag; anything else,
					// including a missing product, goes into VERIFY DEPOSIT.
					ProductType pdtType = GetProductTypeByItemCode(depositUpc2, adapter);
					
					LogManager.Debug("Item '{0}':  Deposit {1:g0}({2}) ONLY", reg4680Entity.Upc, depositUpc2Value, pdtType);

					if (pdtType == ProductType.Deposit) {
						reg4680Entity.UserData2 = (short)depositUpc2Value;
						reg4680Entity.ItemLinkToDeposit = Convert.ToByte(true);
					} else {
						
						string key = string.Format("VERIFY DEPOSIT {0:g0}", depositUpc2Value);
						
						if (_productGroups.ContainsKey(key)) {
							List<string> group = _productGroups[key];
							if (!group.Contains(reg4680Entity.Upc))
								_productGroups[key].Add(reg4680Entity.Upc);
						} else
							_productGroups.Add(key,new List<string>{reg4680Entity.Upc});
					}
					
				} else if (linkedUpcValue > 0 && depositUpc2Value > 0) { //both link and deposit
					// Both set: a deposit link wins and UserExit2 is not used; otherwise the link
					// is handled as in the link-only case and the UserExit2 deposit is checked
					// separately.
					ProductType pdtType = GetProductTypeByItemCode(linkedUpc, adapter);
					ProductType pdtType2 = GetProductTypeByItemCode(depositUpc2, adapter);
					
					LogManager.Debug("Item '{0}':  Link {1:g0}({2}); Deposit {3:g0}({4})", reg4680Entity.Upc, linkedUpcValue, pdtType, depositUpc2Value, pdtType2);

					if (pdtType == ProductType.Deposit) {
						reg4680Entity.UserData2 = (short)linkedUpcValue;
						reg4680Entity.ItemLinkToDeposit = Convert.ToByte(true);
					} else { //wrong type for product link
						if (pdtType == ProductType.Other)
							reg4680Entity.LinkCode = (short)linkedUpcValue;
						else if (pdtType == ProductType.NOF) {

							string key = string.Format("VERIFY LINK {0:g0}", linkedUpcValue);

							if (_productGroups.ContainsKey(key)) {
								List<string> group = _productGroups[key];
								if (!group.Contains(reg4680Entity.Upc))
									_productGroups[key].Add(reg4680Entity.Upc);
							} else
								_productGroups.Add(key, new List<string> { reg4680Entity.Upc });
						}
						
						//continue on to process deposit
						if (pdtType2 == ProductType.Deposit) {
							reg4680Entity.UserData2 = (short)depositUpc2Value;
							reg4680Entity.ItemLinkToDeposit = Convert.ToByte(true);
						} else {
							
							string key = string.Format("VERIFY DEPOSIT {0:g0}", depositUpc2Value);
							
							if (_productGroups.ContainsKey(key)) {
								List<string> group = _productGroups[key];
								if (!group.Contains(reg4680Entity.Upc))
									_productGroups[key].Add(reg4680Entity.Upc);
							} else
								_productGroups.Add(key,new List<string>{reg4680Entity.Upc});
						}
					}
				}
			}

			return reg4680Entity;
		}
		
		/// <summary>
		/// Dates the staging row today so the AuditTime = '1/1/1900' filters no longer select it.
		/// The command is built on the first call, kept in _updateAuditTimeQuery, and rebound to
		/// the caller's connection each time.
		/// </summary>
		private void UpdateAuditTime(string upc, SqlConnection cn)
		{
			if (_updateAuditTimeQuery == null) {
				const string cmdTxt = @"
UPDATE 
	IbmSaItem 
SET 
	AuditTime = @auditTime 
WHERE 
	ItemCode = @upc
";

				_updateAuditTimeQuery = new SqlCommand(cmdTxt);
				_updateAuditTimeQuery.CommandType = CommandType.Text;
				_updateAuditTimeQuery.Parameters.Add("@auditTime", SqlDbType.DateTime);
				// With no Size given, SqlClient infers the Char parameter's length from each
				// value.
				_updateAuditTimeQuery.Parameters.Add("@upc", SqlDbType.Char);
			}
			
			_updateAuditTimeQuery.Connection = cn;
			// Only the date part is stored, so every row synced on the same day gets the same
			// stamp.
			_updateAuditTimeQuery.Parameters["@auditTime"].Value = System.DateTime.Now.Date;
			_updateAuditTimeQuery.Parameters["@upc"].Value = upc;
			_updateAuditTimeQuery.ExecuteNonQuery();
		}
		
		private SqlCommand _updateAuditTimeQuery = null;
		
		/// <summary>
		/// True when the UPC has at least one detail row in a batch whose StartDate is on or before
		/// today and whose EndDate is not null and on or after today, with today reduced to a date
		/// by dbo.fn_DateTimeToDateOnly. The command is cached and rebound like
		/// _updateAuditTimeQuery.
		/// </summary>
		private bool CheckItemExistsInCurrentBatch(string upc, SqlConnection cn)
		{
			if (_itemInEffectiveBatchQuery == null) {
				const string cmdTxt = @"
SELECT 
	COUNT(1) 
FROM 
	ProductBatchDetail pbd
INNER JOIN productbatchheader pbh ON
	pbd.BatchId = pbh.BatchId 
	AND pbh.StartDate <= dbo.fn_DateTimeToDateOnly(GETDATE())
	AND pbh.EndDate >= dbo.fn_DateTimeToDateOnly(GETDATE())
	AND pbh.EndDate IS NOT NULL
WHERE 
	pbd.UPC = @upc
";

				_itemInEffectiveBatchQuery = new SqlCommand(cmdTxt);
				_itemInEffectiveBatchQuery.CommandType = CommandType.Text;
				_itemInEffectiveBatchQuery.Parameters.Add("@upc", SqlDbType.Char);
			}
			
			_itemInEffectiveBatchQuery.Connection = cn;
			_itemInEffectiveBatchQuery.Parameters["@upc"].Value = upc;
			// COUNT returns int, so the unboxing cast matches; a UPC with no matching rows gives 0
			// and so false.
			int cnt = (int)this._itemInEffectiveBatchQuery.ExecuteScalar();
			return cnt > 0;
		}
		
		private SqlCommand _itemInEffectiveBatchQuery = null;
		
		/// <summary>
		/// Appends the clause exactly as given, so it must start with WHERE or be empty; every
		/// caller here passes a literal.
		/// </summary>
		private void GetIbmSaItems(string where)
		{
			using (SqlConnection cn = Utils.NewConnection(ConnectionType.OnlineDb))
			{
				string cmdTxt = string.Format("SELECT * FROM IbmSaItem {0}", where);
				this._ibmSaItems = SqlHelper.ExecuteDataTable(cn, CommandType.Text, cmdTxt);
			}
		}
		
		/// <summary>
		/// Logs through Serilog at the matching level, appends a timestamped line to the list box
		/// and selects it so the list scrolls to the newest entry. Update repaints the list at once
		/// but does not process input; the run loops call Application.DoEvents for that.
		/// </summary>
		private void AddToMessages(string msg, MessageType messageType)
		{
			string richText = null;

			switch (messageType) {
				case MessageType.Info:
					LogManager.Debug(msg);
					richText = string.Format("{0:hh:mm:ss tt} INFO: {1}", DateTime.Now, msg);
					break;
				case MessageType.Warn:
					LogManager.Warning(msg);
					richText = string.Format("{0:hh:mm:ss tt} WARN: {1}", DateTime.Now, msg);
					break;
				case MessageType.Error:
					LogManager.Error(msg);
					richText = string.Format("{0:hh:mm:ss tt} ERROR: {1}", DateTime.Now, msg);
					break;
			}

			messagesListBox.Items.Add(richText);
			
			messagesListBox.SelectedIndex = this.messagesListBox.Items.Count - 1;
			messagesListBox.Update();
		}

		#region Event Handlers

		void importItemFileButton_Click(object sender, EventArgs e) {
			// Import truncates the staging table before reading, so a failed RCO connection leaves
			// the table empty.
			DialogResult result = CTS.UI.Messenger.AskOkCancel("Importing could take some time depending on the size of the Item Record file. \r\nDo you want to proceed?",this.ParentForm);
			if (result != DialogResult.OK) return;
			this.ClearIbmSaItemTable();
			this.PullItemFileToServer();
		}

		void closeButton_Click(object sender, EventArgs e) {
			this.Close();
		}

		/// <summary>
		/// Hiding the ControlBox during a run does not stop the window manager's close or Alt+F4,
		/// so a close asked for by the user is refused until the run has shown it again.
		/// </summary>
		protected override void OnFormClosing(FormClosingEventArgs e) {
			if (!this.ControlBox && e.CloseReason == CloseReason.UserClosing) e.Cancel = true;
			base.OnFormClosing(e);
		}

		void cancelButton_Click(object sender, EventArgs e)
		{
			// Only sets the flag; a running loop sees it at its next check, which happens after an
			// Application.DoEvents call has delivered this click.
			DialogResult result = CTS.UI.Messenger.AskYesNo("Are you sure you want to cancel?",this.Text,this.ParentForm);
			if (result == DialogResult.Yes)
				this._cancel = true;
		}

		/// <summary>
		/// Checks the model item, then syncs the staging rows in seven passes. Each pass re-queries
		/// rows still dated 1/1/1900, so a row is handled by the first pass that matches it.
		/// Earlier passes save the products that later rows look up: items with no link, deposit or
		/// promo first, then coupons, then deposits (ItemType 1) before the other items that may
		/// link to them, and alias-priced rows (PriceMethod 5) last so their alias prices exist.
		/// </summary>
		void processItemFileButton_Click(object sender, EventArgs e)
		{
			DialogResult result = CTS.UI.Messenger.AskOkCancel("Processing could take some time depending on the number of items to sync. \r\nDo you want to proceed?",this.ParentForm);
			if (result != DialogResult.OK) return;

			// Reset business logic bools and counters
			ResetBoolsAndCounters();

			// Get the default item to model our inserts off of
			SetupModelUpcItem();

			// ProductStore[0] always exists because SetupModelUpcItem adds one entity; IsNew shows
			// that no stored row matched the default item for this store.
			if ( _modelProductEntity == null || _modelProductEntity.IsNew || _modelProductEntity.ProductStore[0] == null || _modelProductEntity.ProductStore[0].IsNew) {
				Messenger.Warn( string.Format("Unable to find default item '{0}'. \r\n\r\nVerify Settings>Store>Default Item", Settings.Shared.DefaultItem ), this.ParentForm );
				return;
			
			} else if( _modelProductEntity.SupplierProduct[0] == null || _modelProductEntity.SupplierProduct[0].IsNew ) {
				Messenger.Warn( string.Format("Supplier Id: '{1}' is not a valid supplier for the default item '{0}'. \r\n\r\nVerify Settings>Store>Default Cloning SupplierId", Settings.Shared.DefaultItem, Settings.Shared.DefaultCloningSupplierId ), this.ParentForm );
				return;
			
			} else try {

				// reset controls 
				cancelButton.Enabled = true;
				// As in the import, the ControlBox is hidden and both run buttons disabled while
				// DoEvents runs, and the finally restores them.
				this.ControlBox = false;
				processItemFileButton.Enabled = importItemFileButton.Enabled = false;

				DateTime timeBegin = DateTime.Now;
				
				this.AddToMessages("Starting Update Process...",MessageType.Info);

				// Cleared here rather than in ResetBoolsAndCounters, so an import run does not
				// touch collected groups.
				_productGroups.Clear();

				ProcessItems("WHERE AuditTime='1/1/1900' AND PriceMethod<>5 AND CAST(LinkedItemCode AS BIGINT) = 0 AND UserExit2 = 0 AND UserExit1 = 0");
				// Coupons without link or promo, whatever their UserExit2 minimum purchase.
				ProcessItems("WHERE AuditTime = '1/1/1900' AND PriceMethod<>5 AND ItemType IN (6,7) AND CAST(LinkedItemCode AS BIGINT) = 0 AND UserExit1 = 0");
				// Coupons without a link whose promo is themselves, followed by any coupon whose
				// promo is itself.
				ProcessItems("WHERE AuditTime = '1/1/1900' AND PriceMethod<>5 AND ItemType IN (6,7) AND CAST(LinkedItemCode AS BIGINT) = 0 AND CAST(ItemCode AS BIGINT) = CAST(UserExit1 AS BIGINT)");
				ProcessItems("WHERE AuditTime = '1/1/1900' AND PriceMethod<>5 AND ItemType IN (6,7) AND CAST(ItemCode AS BIGINT) = CAST(UserExit1 AS BIGINT)");
				ProcessItems("WHERE AuditTime='1/1/1900' AND PriceMethod<>5 AND ItemType = 1");
				// Catch-all for every remaining non-alias row, including rows that failed in an
				// earlier pass.
				ProcessItems("WHERE AuditTime='1/1/1900' AND PriceMethod<>5");
				ProcessItems("WHERE AuditTime='1/1/1900' AND PriceMethod=5");

				// Groups are written only when some were collected and the checkbox is ticked;
				// otherwise they are dropped at the next Process run.
				if (_productGroups.Count > 0 && chkGroups.Checked)
					CreateProductGroups();
				
				DateTime timeEnd = System.DateTime.Now;

                this.AddToMessages("", MessageType.Info);
                this.AddToMessages("", MessageType.Info);
				
				// {0:n0} adds group separators, so 12345 shows as 12,345 under an en-US culture.
				this.AddToMessages(string.Format("New Product Inserts: {0:n0}, ",_newProductInserts),MessageType.Info);
				this.AddToMessages(string.Format("Existing Product Updates: {0:n0}",_existingProductUpdates),MessageType.Info);
                this.AddToMessages(string.Format("Total Items Processed: {0:n0}", _newProductInserts + _existingProductUpdates),MessageType.Info);

                this.AddToMessages(string.Format("Groups Created: {0:n0}", _groupInserts), MessageType.Info);
				
				var runTime = timeEnd.Subtract(timeBegin);
				var runTimeString = string.Format("Run Time {0}hrs:{1}mins:{2}secs", runTime.Hours, runTime.Minutes, runTime.Seconds);
				
				this.AddToMessages(runTimeString,MessageType.Info);
                this.AddToMessages("", MessageType.Info); 
                this.AddToMessages("", MessageType.Info);
			} finally {
				cancelButton.Enabled = false;
				this.ControlBox = true;
				processItemFileButton.Enabled = importItemFileButton.Enabled = true;
			}
		}
		
		/// <summary>
		/// For each collected key, gets or creates a FIX tag named after the key, then inserts a
		/// ProductTag row for each listed UPC not already tagged, so a rerun adds no duplicate tags
		/// or links.
		/// </summary>
		void CreateProductGroups()
		{
			this.AddToMessages("Creating Product Groups...",MessageType.Info);
			
			using (SqlConnection cn = SmartGrocer.Store.Biz.Utils.NewConnection(ConnectionType.OnlineDb))
			using (AppDb appDb = new AppDb(cn, "UpdatePosFromIbmSa", null, false, true))
			{
				foreach (KeyValuePair<string, List<string>> entry in this._productGroups)
				{
					ProductGroupService svc = new ProductGroupService();
					
					// Looked up by group and name; a new entity is filled in and saved, and an
					// existing one is reused with its stored settings.
					TagEntity entity = svc.GetTagEntity("FIX", entry.Key);
					
					if (entity.IsNew) {
						entity.TagName = entry.Key;
						entity.TagGroup = "FIX";
						entity.UseForPricing = false;
						entity.UseForAllowance = false;
						entity.UseForCostBatch = false;
						entity.IsActive = true;
						svc.SaveEntity(entity, true);
						
						this._groupInserts++;
					} else {
                        this.AddToMessages("Group FIX:"+entry.Key+" already exists", MessageType.Info);
                    }

                    this.AddToMessages(string.Format("Adding {0:n0} items to group {1}", entry.Value.Count, entry.Key), MessageType.Info);
					
					foreach (string item in entry.Value) {
						ProductTag productTag = appDb.ProductTag.Get(entity.TagId, item);
						if (productTag == null) {
							appDb.ProductTag.Insert( new ProductTag { TagId = entity.TagId, UPC = item } );
						}
					}
					
					// Lets the UI repaint and take clicks once per group; _cancel is not checked
					// in this loop.
					Application.DoEvents();
				}
			}
		}
		
		/// <summary>
		/// Runs one pass: reloads _ibmSaItems with the filter, then syncs each row on one adapter
		/// and one connection shared across the pass. A failing row is logged with its code and
		/// skipped, and its AuditTime stays 1/1/1900 so a later pass may pick it up.
		/// </summary>
		void ProcessItems(string where)
		{
			if (this._cancel) return;
			
			this.GetIbmSaItems(where);
			
			this.AddToMessages(string.Format("Processing Items: '{0}'",where), MessageType.Info);
			this.AddToMessages(string.Format("Count: {0:n0}",this._ibmSaItems.Rows.Count), MessageType.Info);
			
			string itemCode = "";
			int processedCount = 0;
			using (DataAccessAdapter adapter = Utils.NewAdapter(ConnectionType.OnlineDb))
			using (SqlConnection cn = Utils.NewConnection(ConnectionType.OnlineDb))
			{
				foreach (DataRow row in this._ibmSaItems.Rows) {
					try {
						
						// The cast needs ItemCode to be a string column; it is read before the
						// cancel check so the catch below can name the item.
						itemCode = (string)row["ItemCode"];
						if (!this._continue || this._cancel) {
							break;
						}
						
						ProcessItemUpdates(row, adapter, cn);
						
						processedCount++;
						if ((processedCount % 100) == 0) {
							AddToMessages(string.Format("{0:g0} records processed ({1:g0} inserts, {2:g0} updates)",processedCount, _newProductInserts, _existingProductUpdates),MessageType.Info);
							Application.DoEvents();
						}
						
						// The cancel is seen after this row finishes; the loop then breaks at the
						// next row's check, and later passes return at once.
						if (_cancel) {
							this.AddToMessages("Update cancelled.",MessageType.Warn);
							this.AddToMessages(string.Format("Last Item Updated: {0}", itemCode),MessageType.Info);
						}
					
					} catch (Exception ex) {
						AddToMessages(string.Format("Error encountered with item {0}",StringUtils.FormatUpc(itemCode)),MessageType.Warn);
						AddToMessages(ex.Message, MessageType.Error);
					}
				}
			}
		}
		
		/// <summary>
		/// Shows how many staging rows are still dated 1/1/1900 and keeps Cancel disabled until a
		/// run starts.
		/// </summary>
		void UpdateFromIbmSaForm_Load(object sender, System.EventArgs e) {
			this.GetIbmSaItems("WHERE AuditTime = '1/1/1900'");
			AddToMessages(string.Format("{0:n0} UNPROCESSED ROWS in IbmSaItem",_ibmSaItems.Rows.Count),MessageType.Info);
			cancelButton.Enabled = false;
		}
		
		#endregion

		#region Product Helpers

		/// <summary>
		/// Looks up the product by UPC: NOF when no row exists, Coupon for stored type "6" or "7",
		/// Deposit for "1", Other for anything else. Products saved earlier in the same run are
		/// found, which the pass order in processItemFileButton_Click depends on.
		/// </summary>
		private ProductType GetProductTypeByItemCode(string upc, DataAccessAdapter adapter)
		{
			ProductType prodType = ProductType.Other;

			ProductEntity productEntity = new ProductEntity(upc);
			adapter.FetchEntity(productEntity);

			if (productEntity.IsNew)
				prodType = ProductType.NOF;
			else {

				if (productEntity.ProductType == "6" || productEntity.ProductType == "7")
					prodType = ProductType.Coupon;
				else if (productEntity.ProductType == "1")
					prodType = ProductType.Deposit;
			}

			return prodType;
		}

		/// <summary>
		/// The same mapping from an ItemType string without a database lookup, so it never returns
		/// NOF.
		/// </summary>
		private ProductType GetProductTypeByItemTypeString(string itemType)
		{
			ProductType prodType;

			switch (itemType) {
				case "6":
				case "7":
					prodType = ProductType.Coupon;
					break;
				case "1":
					prodType = ProductType.Deposit;
					break;
				default:
					prodType = ProductType.Other;
					break;
			}

			return prodType;
		}

		/// <summary>
		/// Turns the two-digit SaleQuantity text into a coupon limit. Big limits accept any
		/// two-character value except "00" and otherwise fall back to 1. Regular limits keep a
		/// value with no zero digit, turn "0n" into "9n" and "n0" into "n1", and fall back to 91
		/// for "00" or a length other than two.
		/// </summary>
		private short GetCouponLimit( string upc, string priceType, string cpnLimit, bool isBigCpnLimit )
		{
			string cpnAssigned = "91"; // default
			
			if( isBigCpnLimit ) { // Big Coupon Limits (handling other invalid case)
				cpnAssigned = "01";
				
				// With a big limit, "05" gives 5, while "00" or "123" give 1 after the warning.
				if( cpnLimit.Length != 2 || cpnLimit == "00") 
					this.AddToMessages(string.Format("Overriding invalid coupon limit.  PriceType: {1}, Upc: {0}", StringUtils.FormatUpc(upc), priceType), MessageType.Warn);
				else
					cpnAssigned = cpnLimit;
				
				LogManager.Debug("Coupon '{0}' (BIG CPN LIMIT) \"{1}\" ProductPrice | IBM Limit: {2}, Assigned: {3}", StringUtils.FormatUpc(upc), priceType, cpnLimit, cpnAssigned);
				return short.Parse( cpnAssigned );
			
			} else { // Regular Coupon Limits
				if( cpnLimit.Length == 2 ) { // Valid cpn limit (handling zeros and other invalid cases)
					
					// A negative quantity such as -5 formats as "-5", has no zero digit and is
					// returned as -5.
					if( !cpnLimit.Contains("0") ) { // Valid but no zeros
						
						LogManager.Debug("Coupon '{0}' (REG CPN LIMIT) \"{1}\" ProductPrice | IBM Limit: {2}", StringUtils.FormatUpc(upc), priceType, cpnLimit);
						return short.Parse( cpnLimit );
					
					} else { // Valid but contains a zero.
						 
						if( cpnLimit == "00" ) { // Invalid case: '00'
							this.AddToMessages(string.Format("Overriding invalid coupon limit.  PriceType: {1}, Upc: {0}", StringUtils.FormatUpc(upc), priceType), MessageType.Warn);
						
						} else if( cpnLimit.Substring(0,1) == "0" ) {// '01' - '09'
							this.AddToMessages(string.Format("Overriding invalid coupon limit.  PriceType: {1}, Upc: {0}", StringUtils.FormatUpc(upc), priceType), MessageType.Warn);
							// "07" becomes "97", so short.Parse returns 97.
							cpnAssigned = string.Format("9{0}", cpnLimit.Substring(1,1));
						
						} else if( cpnLimit.Substring(1,1) == "0" ) { // '10' - '90'
							this.AddToMessages(string.Format("Overriding invalid coupon limit.  PriceType: {1}, Upc: {0}", StringUtils.FormatUpc(upc), priceType), MessageType.Warn);
							// "30" becomes "31", so short.Parse returns 31.
							cpnAssigned = string.Format("{0}1", cpnLimit.Substring(0,1));
						}
					}
				} else {
					this.AddToMessages(string.Format("Overriding invalid coupon limit.  PriceType: {1}, Upc: {0}", StringUtils.FormatUpc(upc), priceType), MessageType.Warn);
				}
				
				LogManager.Debug("Coupon '{0}' (REG CPN LIMIT) \"{1}\" ProductPrice | IBM Limit: {2}, assigned: {3}", StringUtils.FormatUpc(upc), priceType, cpnLimit, cpnAssigned);
				return short.Parse( cpnAssigned );
			}
		}
		
		#endregion

	}
}
