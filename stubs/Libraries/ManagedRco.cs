// Stand-in for the store controller (RCO) and its item record file: the controller is a device and is
// not rebuilt. The records are read from a text file whose path is the App.config setting RcoItemFile:
// a header line naming ItemRecord properties, separated by '|', then one record a line in that order
// (flags 1 or 0, prices with a '.'). A file that cannot be opened is a controller that cannot be
// reached.
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace SmartGrocer.Pos.Ibm {
	public class ItemRecord {
		public string ItemCode { get; set; }
		public string ItemName { get; set; }
		public short Department { get; set; }
		public byte ItemType { get; set; }
		public byte PriceMethod { get; set; }
		public decimal SalePrice { get; set; }
		public decimal DealPrice { get; set; }
		public int SaleQuantity { get; set; }
		public byte MpGroup { get; set; }
		public bool QtyNotAllowed { get; set; }
		public bool WeightPriceRequired { get; set; }
		public bool QtyRequired { get; set; }
		public bool PriceRequired { get; set; }
		public bool ExceptLogItemSale { get; set; }
		public bool NotAuthForSale { get; set; }
		public bool NotAuthDuringRestrictedHours { get; set; }
		public bool NoItemMovementKept { get; set; }
		public short CouponFamilyCurrent { get; set; }
		public short CouponFamilyPrevious { get; set; }
		public long LinkedItemCode { get; set; }
		public bool NoShelfLabel { get; set; }
		public bool NotTerminalItemRecord { get; set; }
		public bool PointsOnly { get; set; }
		public bool ItemLinksToDeposit { get; set; }
		public bool UserFlag1 { get; set; }
		public bool UserFlag2 { get; set; }
		public bool UserFlag3 { get; set; }
		public bool UserFlag4 { get; set; }
		public bool TaxA { get; set; }
		public bool TaxB { get; set; }
		public bool TaxC { get; set; }
		public bool TaxD { get; set; }
		public bool FoodStamp { get; set; }
		public bool TradingStamp { get; set; }
		public bool NonDiscountable { get; set; }
		public bool CouponValueMultNotAllowed { get; set; }
		public long UserExit1 { get; set; }
		public long UserExit2 { get; set; }
		public bool WicItem { get; set; }
		public bool WicCvbItem { get; set; }
		public bool FsaRxItem { get; set; }
		public bool FsaQhpItem { get; set; }
	}

	public static class ManagedRco {
		private static StreamReader _reader;
		private static PropertyInfo[] _properties;

		public static void Connect()
		{
			if (_reader != null)
				_reader.Dispose();
			_properties = null;
			_reader = new StreamReader(new FileStream(ConfigurationManager.AppSettings["RcoItemFile"], FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
		}

		public static void BeginReadAllItemRecords46Byte()
		{
			BeginReadAllItemRecords56Byte();
		}

		public static void BeginReadAllItemRecords56Byte()
		{
			_properties = (_reader.ReadLine() ?? "").Split('|').Select(field => typeof(ItemRecord).GetProperty(field.Trim())).ToArray();
		}

		/// <summary>
		/// A 46-byte record carries no WIC, WIC CVB, FSA Rx or FSA QHP flag.
		/// </summary>
		public static ItemRecord ReadNextItemRecord46Byte()
		{
			ItemRecord record = ReadNextItemRecord56Byte();
			if (record != null)
				record.WicItem = record.WicCvbItem = record.FsaRxItem = record.FsaQhpItem = false;
			return record;
		}

		/// <summary>
		/// The next record, or null at the end of the file.
		/// </summary>
		public static ItemRecord ReadNextItemRecord56Byte()
		{
			string line = _reader.ReadLine();
			while (line != null && line.Trim() == "")
				line = _reader.ReadLine();
			if (line == null)
				return null;

			ItemRecord record = new ItemRecord();
			string[] values = line.Split('|');
			for (int i = 0; i < _properties.Length && i < values.Length; i++) {
				PropertyInfo property = _properties[i];
				string text = values[i].Trim();
				property.SetValue(record, property.PropertyType == typeof(bool) ? (object)(text == "1")
					: Convert.ChangeType(text, property.PropertyType, CultureInfo.InvariantCulture));
			}
			return record;
		}
	}
}
