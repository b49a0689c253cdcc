using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Dapper;
using SmartGrocer;
using SmartGrocer.Shared.Biz;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UpdateFromPosIbmSa.Tests {
	/// <summary>
	/// MainForm as Program creates it, shown over an emptied test database. Its message boxes are
	/// answered from a queue (OK when it is empty) and kept as "caption: text".
	/// </summary>
	sealed class FormDriver : IDisposable {
		public readonly MainForm Form = new MainForm();
		public readonly List<string> Boxes = new List<string>();
		private readonly Queue<DialogResult> _answers = new Queue<DialogResult>();
		private readonly Timer _timer = new Timer { Interval = 20 };

		public FormDriver(string seedSql = null, object seed = null)
		{
			Settings.Store.Pos_Ibm_SaItemRecordLength = IbmSAItemRecordLength.SAI_ItemRecord56Byte;
			Settings.Store.Pos_Ibm_UpdateWicFlag = Settings.Store.Pos_Ibm_UpdateWicCvvFlag = true;
			Settings.Store.Pos_Ibm_UpdateFsaRxFlag = Settings.Store.Pos_Ibm_UpdateFsaQhpFlag = true;
			Execute("TRUNCATE IbmSaItem, Department, Product, SupplierProduct, MultiStoreSupplier, ProductPrice, ProductStore, "
				+ "Register4680, ProductAudit, Tag, ProductTag, ProductBatchHeader, ProductBatchDetail RESTART IDENTITY");
			if (seedSql != null)
				Execute(seedSql, seed);
			_timer.Tick += (sender, e) => {
				foreach (Form box in Application.OpenForms.Cast<Form>().ToArray().Where(f => f != Form && f.Visible)) {
					Boxes.Add(box.Text + ": " + box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(box));
					box.DialogResult = _answers.Count > 0 ? _answers.Dequeue() : DialogResult.OK;
				}
			};
			_timer.Start();
			Form.Show();
		}

		public static void Execute(string sql, object parameters = null)
		{
			using (SqlConnection cn = Utils.NewConnection(ConnectionType.OnlineDb))
				cn.Execute(sql, parameters);
		}

		public static List<T> Query<T>(string sql)
		{
			using (SqlConnection cn = Utils.NewConnection(ConnectionType.OnlineDb))
				return cn.Query<T>(sql).ToList();
		}

		/// <summary>
		/// Each row of the query as its values joined with '|'.
		/// </summary>
		public static List<string> Rows(string sql)
		{
			using (SqlConnection cn = Utils.NewConnection(ConnectionType.OnlineDb))
				return cn.Query(sql).Cast<IDictionary<string, object>>().Select(r => string.Join("|", r.Values)).ToList();
		}

		/// <summary>
		/// Writes the controller's item file: the header, then one record a line.
		/// </summary>
		public static void WriteItemFile(string header, params string[] records)
		{
			File.WriteAllLines(ConfigurationManager.AppSettings["RcoItemFile"], new[] { header }.Concat(records));
		}

		public T Field<T>(string name)
		{
			return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
		}

		public List<string> Messages => Field<ListBox>("messagesListBox").Items.Cast<string>().ToList();

		public void Click(string button, params DialogResult[] answers)
		{
			foreach (DialogResult answer in answers)
				_answers.Enqueue(answer);
			Field<Button>(button).PerformClick();
		}

		public void ClickThenCancel(string button, params DialogResult[] answers)
		{
			ClickThen(button, () => Field<Button>("cancelButton").PerformClick(), answers);
		}

		/// <summary>
		/// Clicks the button, then does the action as soon as the run enables Cancel; the action
		/// lands in the run's next DoEvents.
		/// </summary>
		public void ClickThen(string button, Action duringRun, params DialogResult[] answers)
		{
			Button cancelButton = Field<Button>("cancelButton");
			using (Timer timer = new Timer { Interval = 20 })
			{
				timer.Tick += (sender, e) => {
					if (cancelButton.Enabled) {
						timer.Stop();
						duringRun();
					}
				};
				timer.Start();
				Click(button, answers);
			}
		}

		public void Dispose()
		{
			_timer.Dispose();
			Form.Dispose();
		}
	}
}
