/*
 * Tests the form's import of the controller's pipe-delimited item file into the IbmSaItem staging
 * table, judged by the staged rows and the form's message list. Each test writes or deletes the
 * item file, then builds a FormDriver, which truncates the tables and may seed one staged row. It
 * then clicks the import button with its message-box answers queued and reads the rows back
 * ordered by item code.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SmartGrocer;
using SmartGrocer.Biz.Poco;
using Xunit;

namespace UpdateFromPosIbmSa.Tests {
	public class ImportTests {
		/// <summary>
		/// Field order of the record lines; the cancel and close tests write a two-field file
		/// instead.
		/// </summary>
		const string Header = "ItemCode|ItemName|Department|ItemType|PriceMethod|SalePrice|DealPrice|SaleQuantity|TaxA|WicItem|WicCvbItem|FsaRxItem|FsaQhpItem";

		static IbmSaItem[] Staged()
		{
			return FormDriver.Query<IbmSaItem>("SELECT * FROM IbmSaItem ORDER BY ItemCode").ToArray();
		}

		[Fact]
		public void Import_stages_numeric_codes_expanded_and_skips_the_others()
		{
			FormDriver.WriteItemFile(Header, "123|MILK|5|0|0|1.99|0.50|2|1|0|0|0|0", "ABC|BAD|5|0|0|1|0|1|0|0|0|0|0",
				"0|ZERO|5|0|0|1|0|1|0|0|0|0|0", "4011|BANANAS|7|0|1|0.59|0|1|0|0|0|0|0");
			using (FormDriver driver = new FormDriver("INSERT INTO IbmSaItem (ItemCode) VALUES ('0000000000999')"))
			{
				driver.Click("importItemFileButton", DialogResult.OK);

				IbmSaItem[] staged = Staged();
				// Codes are left-padded to 13 digits, so 123 becomes 0000000000123. 'ABC' and '0'
				// are dropped, so 2 of the 4 records stage, and the seeded 999 row is gone, so an
				// import replaces what was staged.
				Assert.Equal(new[] { "0000000000123", "0000000004011" }, staged.Select(i => i.ItemCode));
				Assert.Equal("MILK", staged[0].ItemName);
				Assert.Equal(5, staged[0].Department);
				Assert.Equal(1.99m, staged[0].SalePrice);
				Assert.Equal(0.50m, staged[0].DealPrice);
				Assert.Equal(2, staged[0].SaleQuantity);
				Assert.True(staged[0].TaxA_Indicate1x80);
				Assert.Equal(1, staged[1].PriceMethod);
				// 1900-01-01 marks a staged row that has not yet been processed.
				Assert.All(staged, i => Assert.Equal(new DateTime(1900, 1, 1), i.AuditTime));
				Assert.Contains(driver.Messages, m => m.EndsWith("WARN: Skipping invalid item code 'ABC'"));
				Assert.Contains(driver.Messages, m => m.EndsWith("INFO: Records Imported: 2"));
			}
		}

		[Fact]
		public void Wic_and_fsa_flags_follow_their_settings_and_46_byte_records_have_none()
		{
			FormDriver.WriteItemFile(Header, "123|MILK|5|0|0|1.99|0|1|0|1|1|1|1");
			using (FormDriver driver = new FormDriver())
			{
				// These are set after the driver is built, since its constructor turns every WIC
				// and FSA flag on.
				Settings.Store.Pos_Ibm_UpdateWicCvvFlag = Settings.Store.Pos_Ibm_UpdateFsaQhpFlag = false;
				driver.Click("importItemFileButton", DialogResult.OK);
				IbmSaItem item = Staged().Single();
				Assert.True(item.WicItem);
				Assert.False(item.WicCvbItem);
				Assert.True(item.RxPrescriptionItem);
				Assert.False(item.QhpQualifiedHealthcareItem);

				Settings.Store.Pos_Ibm_UpdateWicCvvFlag = Settings.Store.Pos_Ibm_UpdateFsaQhpFlag = true;
				// With 46-byte records every flag stays false, although the settings and the
				// file's fields are all set. The reimport replaces the row, so Single still holds.
				Settings.Store.Pos_Ibm_SaItemRecordLength = IbmSAItemRecordLength.SAI_ItemRecord46Byte;
				driver.Click("importItemFileButton", DialogResult.OK);
				item = Staged().Single();
				Assert.False(item.WicItem || item.WicCvbItem || item.RxPrescriptionItem || item.QhpQualifiedHealthcareItem);
			}
		}

		[Fact]
		public void An_unreachable_controller_warns_stages_nothing_and_leaves_the_buttons_usable()
		{
			// With no item file the controller counts as unreachable; the seeded row is cleared
			// even though nothing is read.
			File.Delete(System.Configuration.ConfigurationManager.AppSettings["RcoItemFile"]);
			using (FormDriver driver = new FormDriver("INSERT INTO IbmSaItem (ItemCode) VALUES ('0000000000999')"))
			{
				driver.Click("importItemFileButton", DialogResult.OK);

				Assert.Contains(driver.Messages, m => m.EndsWith("WARN: Unable to connect to RCO, verify IPQMAIN is running"));
				Assert.Empty(Staged());
				Assert.True(driver.Field<Button>("importItemFileButton").Enabled && driver.Field<Button>("processItemFileButton").Enabled);
			}
		}

		[Fact]
		public void Cancel_answered_yes_stops_the_import()
		{
			FormDriver.WriteItemFile("ItemCode|ItemName", Enumerable.Range(1, 250).Select(i => i + "|ITEM").ToArray());
			using (FormDriver driver = new FormDriver())
			{
				// OK answers the import's first box and Yes answers the cancel confirmation, in
				// queue order.
				driver.ClickThenCancel("importItemFileButton", DialogResult.OK, DialogResult.Yes);

				Assert.Contains(driver.Boxes, b => b.Contains("Are you sure you want to cancel?"));
				Assert.Contains(driver.Messages, m => m.EndsWith("WARN: Import process cancelled."));
				Assert.Equal(100, Staged().Length);
			}
		}

		[Fact]
		public void A_close_during_the_import_is_refused_until_it_ends()
		{
			FormDriver.WriteItemFile("ItemCode|ItemName", Enumerable.Range(1, 250).Select(i => i + "|ITEM").ToArray());
			using (FormDriver driver = new FormDriver())
			{
				// Close is tried while the run is busy. The form survives and the import still
				// reaches 250, and only the later Close, with no run going, disposes it.
				driver.ClickThen("importItemFileButton", driver.Form.Close, DialogResult.OK);

				Assert.False(driver.Form.IsDisposed);
				Assert.Contains(driver.Messages, m => m.EndsWith("INFO: Records Imported: 250"));
				driver.Form.Close();
				Assert.True(driver.Form.IsDisposed);
			}
		}
	}
}
