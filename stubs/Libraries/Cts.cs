// Stand-in for the CTS.Common, CTS.Data and CTS.UI libraries: only the members that MainForm calls.
using System;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace CTS.Common {
	public static class StringUtils {
		/// <summary>
		/// Left-pads a code with zeros to the 13 digits that every UPC key is stored in.
		/// </summary>
		public static string ExpandUpc(string upc)
		{
			return upc.PadLeft(13, '0');
		}

		/// <summary>
		/// The code as it is shown in a message.
		/// </summary>
		public static string FormatUpc(string upc)
		{
			return (upc ?? "").Trim();
		}
	}

	public static class BooleanUtils {
		public static bool IfNull(object value, bool defaultValue)
		{
			if (value == null || value == DBNull.Value)
				return defaultValue;
			return Convert.ToBoolean(value);
		}
	}
}

namespace CTS.Data {
	public static class SqlHelper {
		public static DataTable ExecuteDataTable(SqlConnection connection, CommandType commandType, string commandText)
		{
			using (SqlCommand command = new SqlCommand(commandText, connection))
			using (SqlDataAdapter adapter = new SqlDataAdapter(command))
			{
				command.CommandType = commandType;
				DataTable table = new DataTable();
				adapter.Fill(table);
				return table;
			}
		}
	}
}

namespace CTS.UI {
	public static class Messenger {
		public static DialogResult AskOkCancel(string text, IWin32Window owner)
		{
			return MessageBox.Show(owner, text, "Question", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
		}

		public static DialogResult AskYesNo(string text, string caption, IWin32Window owner)
		{
			return MessageBox.Show(owner, text, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
		}

		public static void Warn(string text, IWin32Window owner)
		{
			MessageBox.Show(owner, text, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}
	}
}
