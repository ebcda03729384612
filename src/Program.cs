/*
 * Entry point that writes a run header to the log and refuses to start when another process with
 * the same name is running. Otherwise it hands control to Pagefile.Job and logs any exception that
 * escapes.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;

namespace PageFit
{
	static class Program
	{
		static Log glProgram;

		/// <summary>
		/// Point d'entrée principal de l'application.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			glProgram = new Log("general", true);
			try
			{
				// Check unique instance
				if (!CheckUniqueInstance())
				{
					MessageBox.Show(Application.ProductName + " is already running.", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
					glProgram.TrackEnd("already running");
					return;
				}
				// Do work
				Pagefile.Job();
				// Reached only when Job returns early, since its scan loop does not end.
				glProgram.TrackEnd("OK");
			}
			catch (Exception ex)
			{
				glProgram.TrackException(ex);
			}
		}

		public static bool CheckUniqueInstance()
		{
			string currentProcessName = Process.GetCurrentProcess().ProcessName;
			Process[] processes = Process.GetProcessesByName(currentProcessName);
			if (processes.Length > 1)
			{
				return false;
			}
			return true;
		}
	}
}
