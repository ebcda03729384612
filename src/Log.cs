/*
 * Appends timestamped step messages to global.log in the current working directory, but only when
 * the LogEnabled value under the application's HKCU key reads as 1. Each instance tags its lines
 * with the step name given to its constructor, and the constructor writes a start line itself. The
 * enable flag is static, so once any instance reads it as on, every instance logs for the rest of
 * the process.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Text;

using Microsoft.Win32;

namespace PageFit
{
	class Log
	{
		string      sStep;
		static bool bWriteLog;

		public Log(string sStep)
		{
			this.sStep = sStep;
			// A missing key or value, or any registry error, leaves logging as it was because the
			// exception is swallowed.
			try
			{
				RegistryKey rkUserSoft = Registry.CurrentUser.OpenSubKey("Software\\PelsaLin\\PageFit");
				if (rkUserSoft != null)
				{
					try
					{
						if (rkUserSoft.GetValue("LogEnabled").ToString() == "1")
						{
							bWriteLog = true;
						}
					}
					finally
					{
						rkUserSoft.Close();
					}
				}
			}
			catch
			{
			}
			TrackMessage("start");
		}

		/// <summary>
		/// Reads the same flag as the other constructor; bFirstEntry opens the run with a header.
		/// </summary>
		public Log(string sStep, bool bFirstEntry)
		{
			this.sStep = sStep;
			try
			{
				RegistryKey rkUserSoft = Registry.CurrentUser.OpenSubKey("Software\\PelsaLin\\PageFit");
				if (rkUserSoft != null)
				{
					try
					{
						if (rkUserSoft.GetValue("LogEnabled").ToString() == "1")
						{
							bWriteLog = true;
						}
					}
					finally
					{
						rkUserSoft.Close();
					}
				}
			}
			catch
			{
			}
			TrackMessage("start", bFirstEntry);
		}

		public void TrackMessage(string sMsg)
		{
			TrackMessage(sMsg, false);
		}

		public void TrackMessage(string sMsg, bool bFirstEntry)
		{
			if (!bWriteLog) return;
			try
			{
				StreamWriter sw = null;
				try
				{
					// The file is opened in append mode and closed after every message, so each
					// line is flushed at once. Write failures are ignored.
					sw = new StreamWriter("global.log", true, Encoding.UTF8);
					if (bFirstEntry)
					{
						sw.WriteLine(string.Empty);
						sw.WriteLine(DateTime.Now + ", " + Application.ProductName + " v" + Application.ProductVersion);
					}
					sw.WriteLine(DateTime.Now + ", " + this.sStep + ", " + sMsg);
				}
				finally
				{
					if (sw != null) sw.Close();
				}
			}
			catch {}
		}

		public void TrackEnd(string sErrMessage)
		{
			TrackMessage("end: " + sErrMessage);
		}

		public void TrackException(Exception ex)
		{
			TrackMessage("exception: " + ex.Message);
			TrackMessage("====== Stack (start) ======\n" + ex.StackTrace);
			TrackMessage("====== Stack (end) ======");
		}
	}
}
