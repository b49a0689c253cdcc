/*
 * Sets up a Serilog file log at debug level, runs MainForm on the Windows Forms message loop until
 * it closes, then flushes the log.
 */
using System;
using System.Windows.Forms;
using Serilog;

namespace UpdateFromPosIbmSa {
	static class Program {
		[STAThread]
		static void Main()
		{
			Log.Logger = new LoggerConfiguration()
				.MinimumLevel.Debug()
				.WriteTo.File("UpdateFromPosIbmSa.log")
				.CreateLogger();

			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new MainForm());
			Log.CloseAndFlush();
		}
	}
}
