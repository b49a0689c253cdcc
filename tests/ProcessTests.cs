/*
 * Tests the form's process run, which turns staged items into Product, SupplierProduct,
 * MultiStoreSupplier, ProductPrice, ProductStore, Register4680, ProductAudit and FIX tag rows.
 * Each test imports a file over truncated, seeded tables, clicks process, and reads the tables
 * back as '|'-joined rows. Most tests seed the template product 0000999999999 and its supplier;
 * the last test shows that a run without them processes nothing.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace UpdateFromPosIbmSa.Tests {
	public class ProcessTests {
		/// <summary>
		/// The first eight fields match the import tests' header. The last five drive the
		/// Register4680 flags, the coupon limit, the link tags and the deposit tags, as the tests
		/// below show.
		/// </summary>
		const string Header = "ItemCode|ItemName|Department|ItemType|PriceMethod|SalePrice|DealPrice|SaleQuantity|NoItemMovementKept|NonDiscountable|UserFlag3|LinkedItemCode|UserExit2";
		/// <summary>
		/// Departments 5 and 6 plus template product 0000999999999 (brand 3, section 4, department
		/// 9, reporting code RC1, N price 1). New products copy the brand, section and reporting
		/// code from it, and take department 9 when their own is not in Department: SALT's 77
		/// becomes 9, SOUP keeps 5.
		/// </summary>
		const string DefaultItem = @"INSERT INTO Department VALUES (5), (6);
			INSERT INTO Product (Upc, BrandId, ProductType, ProductStatus, DepartmentId, SectionId) VALUES ('0000999999999', 3, '0', 'A', 9, 4);
			INSERT INTO ProductStore (StoreId, Upc, ReportingCode) VALUES (1, '0000999999999', 'RC1');
			INSERT INTO ProductPrice (PriceType, StoreId, Upc, Price) VALUES ('N', 1, '0000999999999', 1);";
		/// <summary>
		/// The template's supplier 1 at cost 0.75. Each new product gets a SupplierProduct row at
		/// that cost and a primary MultiStoreSupplier row for store 1.
		/// </summary>
		const string DefaultSupplier = "INSERT INTO SupplierProduct (SupplierId, Upc, ProductCost) VALUES (1, '0000999999999', 0.75);";

		/// <summary>
		/// Both clicks are answered OK. The returned driver still owns the form, so the caller must
		/// dispose it.
		/// </summary>
		static FormDriver ImportThenProcess(string seedSql, object seed, params string[] records)
		{
			FormDriver.WriteItemFile(Header, records);
			FormDriver driver = new FormDriver(seedSql, seed);
			driver.Click("importItemFileButton", DialogResult.OK);
			driver.Click("processItemFileButton", DialogResult.OK);
			return driver;
		}

		[Fact]
		public void An_unknown_upc_gets_a_whole_product()
		{
			using (ImportThenProcess(DefaultItem + DefaultSupplier, null, "101|SOUP|5|0|0|1.99|0|1|1|0|0|0|0", "102|SALT|77|0|0|0.89|0|1|0|1|0|0|0"))
			{
				Assert.Equal(new[] { "0000000000101|0|5|3|4|SOUP", "0000000000102|0|9|3|4|SALT" },
					FormDriver.Rows("SELECT Upc, ProductType, DepartmentId, BrandId, SectionId, BrandItemDescription FROM Product WHERE NewItemReviewDate IS NOT NULL ORDER BY Upc"));
				Assert.Equal(new[] { "1|0000000000101|0.7500", "1|0000000000102|0.7500" }, FormDriver.Rows("SELECT SupplierId, Upc, ProductCost FROM SupplierProduct WHERE Upc <> '0000999999999' ORDER BY Upc"));
				Assert.Equal(new[] { "1|0000000000101|1|1", "1|0000000000102|1|1" }, FormDriver.Rows("SELECT SupplierId, Upc, StoreId, IsPrimarySupplier FROM MultiStoreSupplier ORDER BY Upc"));
				// A new product gets both a C and an N price equal to the file's sale price.
				Assert.Equal(new[] { "C|1.99", "N|1.99" }, FormDriver.Rows("SELECT PriceType, Price FROM ProductPrice WHERE Upc = '0000000000101' ORDER BY PriceType"));
				Assert.Equal(new[] { "0000000000101|RC1|True", "0000000000102|RC1|True" }, FormDriver.Rows("SELECT Upc, ReportingCode, Posvalid FROM ProductStore WHERE Upc <> '0000999999999' ORDER BY Upc"));
				// NoItemMovementKept 1 turns KeepItemMovement off and NonDiscountable 1 turns
				// Discountable off: SOUP's 1|0 gives False|True, SALT's 0|1 gives True|False.
				Assert.Equal(new[] { "0000000000101|False|True", "0000000000102|True|False" }, FormDriver.Rows("SELECT Upc, KeepItemMovement, Discountable FROM Register4680 ORDER BY Upc"));
				Assert.Equal(new[] { "0000000000101|Insert|MainForm", "0000000000102|Insert|MainForm" }, FormDriver.Rows("SELECT Upc, AuditType, Source FROM ProductAudit ORDER BY Upc"));
				// Processing stamps every handled staged row with today's date, replacing
				// 1900-01-01.
				Assert.Equal(new[] { DateTime.Today, DateTime.Today }, FormDriver.Query<DateTime>("SELECT AuditTime FROM IbmSaItem"));
			}
		}

		[Fact]
		public void A_known_upc_is_updated_and_audited_and_keeps_its_N_price_in_a_running_batch()
		{
			// Batch 1 runs from yesterday to tomorrow and holds 201 only; 201 also has coupon and
			// deposit UPCs in its store row.
			string seed = DefaultItem + DefaultSupplier + @"INSERT INTO Product (Upc, ProductType, DepartmentId) VALUES ('0000000000201', '0', 5), ('0000000000202', '0', 5);
				INSERT INTO ProductPrice (PriceType, StoreId, Upc, Price) VALUES ('N', 1, '0000000000201', 5), ('N', 1, '0000000000202', 5);
				INSERT INTO ProductStore (StoreId, Upc, CouponUpc, DepositUpc) VALUES (1, '0000000000201', '0000000000009', '0000000000008');
				INSERT INTO ProductBatchHeader VALUES (1, @from, @to);
				INSERT INTO ProductBatchDetail VALUES (1, '0000000000201');";
			using (FormDriver driver = ImportThenProcess(seed, new { from = DateTime.Today.AddDays(-1), to = DateTime.Today.AddDays(1) },
				"201|SOUP|6|2|0|2.49|0|1|0|0|0|0|0", "202|SALT|6|2|0|2.49|0|1|0|0|0|0|0"))
			{
				Assert.Equal(new[] { "0000000000201|2|6", "0000000000202|2|6" }, FormDriver.Rows("SELECT Upc, ProductType, DepartmentId FROM Product WHERE Upc <> '0000999999999' ORDER BY Upc"));
				Assert.Equal(new[] { "DepartmentId|5|6", "ProductType|0|2" },
					FormDriver.Rows("SELECT FieldName, OldValue, NewValue FROM ProductAudit WHERE Upc = '0000000000201' AND Category = 'Product' AND Source = 'MainForm' AND AuditType = 'Update' ORDER BY FieldName"));
				// 201 is in the running batch, so its N price stays 5.00 while 202's becomes 2.49;
				// both get a C price of 2.49.
				Assert.Equal(new[] { "C|0000000000201|2.49", "C|0000000000202|2.49", "N|0000000000201|5.00", "N|0000000000202|2.49" },
					FormDriver.Rows("SELECT PriceType, Upc, Price FROM ProductPrice WHERE Upc <> '0000999999999' ORDER BY PriceType, Upc"));
				// Processing empties CouponUpc and DepositUpc; Rows joins two empty or null values
				// as '|'.
				Assert.Equal(new[] { "|" }, FormDriver.Rows("SELECT CouponUpc, DepositUpc FROM ProductStore WHERE Upc = '0000000000201'"));
				Assert.Contains(driver.Messages, m => m.EndsWith("INFO: Existing Product Updates: 2"));
			}
		}

		[Fact]
		public void Derived_prices_coupon_limits_and_review_groups_become_FIX_tags_once()
		{
			// Item 301, with PriceMethod 5, ends with exactly these prices of UPC 0030010000089
			// (7.77, method C, DealQty 4) rather than its own 0.89 and 1.00.
			string seed = DefaultItem + DefaultSupplier + @"INSERT INTO ProductPrice (PriceType, StoreId, Upc, Price, PriceMethod, DealQty)
				VALUES ('C', 1, '0030010000089', 7.77, 'C', 4), ('N', 1, '0030010000089', 7.77, 'C', 4);";
			using (FormDriver driver = ImportThenProcess(seed, null, "101|SOUP|5|0|0|1|0|1|0|0|0|0|0", "301|DERIVED|5|0|5|0.89|1.00|3|0|0|0|0|0",
				"401|CPN|5|6|0|0.50|0|7|0|0|0|0|0", "402|BIG CPN|5|6|0|0.50|0|5|0|0|1|0|0", "501|LINK|5|0|0|1|0|1|0|0|0|555|0",
				"502|DEPOSIT|5|0|0|1|0|1|0|0|0|0|101",
				"103|BOTTLE|5|1|0|0.05|0|1|0|0|0|0|0", "104|BOTTLED|5|0|0|1|0|1|0|0|0|0|103", "601|TOO BIG|5|0|0|1|0|1|0|0|0|9999999999|0"))
			{
				Assert.Equal(new[] { "C|7.77|C|4", "N|7.77|C|4" }, FormDriver.Rows("SELECT PriceType, Price, PriceMethod, DealQty FROM ProductPrice WHERE Upc = '0000000000301' ORDER BY PriceType"));
				// Coupons have ItemType 6. 401, with SaleQuantity 7, gets a C DealQty of 97, while
				// 402, whose UserFlag3 is 1, keeps its 5.
				Assert.Equal(new[] { "0000000000401|97", "0000000000402|5" }, FormDriver.Rows("SELECT Upc, DealQty FROM ProductPrice WHERE PriceType = 'C' AND Upc LIKE '00000000004%' ORDER BY Upc"));
				Assert.Contains(driver.Messages, m => m.EndsWith("WARN: Error encountered with item 0000000000601"));
				// 601's LinkedItemCode 9999999999 fails that item only, so it alone keeps the
				// unprocessed date while the other records are stamped.
				Assert.Equal(new[] { "0000000000601" }, FormDriver.Rows("SELECT ItemCode FROM IbmSaItem WHERE AuditTime = '1900-01-01'"));

				// Only 501 (link 555) and 502 (deposit 101, an ItemType 0 record) are tagged.
				// 104's deposit 103 has ItemType 1 and raises no tag.
				string[] tags = { "VERIFY DEPOSIT 101|0000000000502", "VERIFY LINK 555|0000000000501" };
				const string tagSql = "SELECT TagName, UPC FROM Tag JOIN ProductTag ON ProductTag.TagId = Tag.TagId WHERE TagGroup = 'FIX' ORDER BY TagName";
				Assert.Equal(tags, FormDriver.Rows(tagSql));
				Assert.Contains(driver.Messages, m => m.EndsWith("INFO: Groups Created: 2"));

				// Resetting every AuditTime makes the second run handle all records again. The
				// tags are not duplicated, existing groups are reported, and no Update audit row
				// records an unchanged value.
				FormDriver.Execute("UPDATE IbmSaItem SET AuditTime = '1900-01-01'");
				driver.Click("processItemFileButton", DialogResult.OK);
				Assert.Equal(tags, FormDriver.Rows(tagSql));
				Assert.Contains(driver.Messages, m => m.EndsWith("INFO: Group FIX:VERIFY LINK 555 already exists"));
				Assert.Empty(FormDriver.Rows("SELECT Upc, FieldName FROM ProductAudit WHERE AuditType = 'Update' AND OldValue = NewValue"));
			}
		}

		[Fact]
		public void Cancel_answered_yes_stops_the_process_run()
		{
			FormDriver.WriteItemFile(Header, Enumerable.Range(1, 250).Select(i => i + "|ITEM|5|0|0|1|0|1|0|0|0|0|0").ToArray());
			using (FormDriver driver = new FormDriver(DefaultItem + DefaultSupplier))
			{
				driver.Click("importItemFileButton", DialogResult.OK);
				// The first OK answers the import's box, then OK and Yes answer the process run's
				// opening box and the cancel confirmation. Products made before the cancel stay,
				// and the rows not reached keep the unprocessed date: 100 + 150 = 250.
				driver.ClickThenCancel("processItemFileButton", DialogResult.OK, DialogResult.Yes);

				Assert.Contains(driver.Messages, m => m.EndsWith("WARN: Update cancelled."));
				Assert.Equal(new[] { "100" }, FormDriver.Rows("SELECT COUNT(*) FROM Product WHERE Upc <> '0000999999999'"));
				Assert.Equal(new[] { "150" }, FormDriver.Rows("SELECT COUNT(*) FROM IbmSaItem WHERE AuditTime = '1900-01-01'"));
			}
		}

		[Fact]
		public void Without_the_default_item_or_its_supplier_a_warning_and_nothing_processed()
		{
			// Nothing is seeded, so the first process run lacks the template product; DefaultItem
			// is then added without DefaultSupplier for the second run.
			using (FormDriver driver = ImportThenProcess(null, null, "101|SOUP|5|0|0|1.99|0|1|0|0|0|0|0"))
			{
				FormDriver.Execute(DefaultItem);
				driver.Click("processItemFileButton", DialogResult.OK);

				// Boxes keeps every box across the three clicks in order. Index 2 comes from the
				// first process run and index 4 from the second.
				Assert.StartsWith("Warning: Unable to find default item '999999999'", driver.Boxes[2]);
				Assert.StartsWith("Warning: Supplier Id: '1' is not a valid supplier for the default item '999999999'", driver.Boxes[4]);
				// Neither run creates a product and AuditTime stays 1900-01-01, so a missing
				// template or supplier stops the run before any item.
				Assert.Equal(new[] { "0000999999999" }, FormDriver.Rows("SELECT Upc FROM Product"));
				Assert.Equal(new[] { new DateTime(1900, 1, 1) }, FormDriver.Query<DateTime>("SELECT AuditTime FROM IbmSaItem"));
			}
		}
	}
}
