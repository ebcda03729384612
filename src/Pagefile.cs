/*
 * Keeps the system paging file sized from observed peak use. The static constructor reads the
 * enabled flag. Job then loads settings from the user registry key, picks usable drives and loops
 * forever. Each pass sums peak page file use through WMI, derives a target size and compares it
 * with the configured initial size. When needed, it rewrites the PagingFiles value under Memory
 * Management, split evenly over the chosen drives. All state lives in static fields, so LoadConfig
 * must run before DriveFeed, which reads the file system and blocked-drive lists it fills.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Win32;

namespace PageFit
{
	class Pagefile
	{
		private static Log glGlobal;

		/// <summary>
		/// Stays true only if reading the enabled flag throws, and Job then stops at once.
		/// </summary>
		private static bool   gbBadInit = true;
		private static List<String> glsDrive = new List<String>();
		private static bool   gbEnabled;
		private static string[] gsAllowedFS = new string[] { "NTFS", "FAT32" };
		private static string[] gsBlockedDrives = new string[] {};
		private static int    giMinPageSize = 0;
		private static double gdRegularUsagePercentage = 80;
		private static int    giSpaceChangeQuatum = 50;
		private static int    giScanInterval = 15;
		/// <summary>
		/// The highest peak seen so far. It is loaded from and written back to the monitoring
		/// subkey, so it only grows across runs.
		/// </summary>
		private static int    giSavedPeakUsage = 0;

		static Pagefile()
		{
			glGlobal = new Log("pagefile");
			try
			{
				gbEnabled = Reg.GetData(string.Empty, "enabled", false);
				if (!gbEnabled)
				{
					gbBadInit = false;
					return;
				}
				gbBadInit = false;
			}
			catch (Exception ex)
			{
				glGlobal.TrackException(ex);
			}
		}

		public static void Job()
		{
			#region initialization

			if (gbBadInit)
			{
				glGlobal.TrackEnd("bad initialization");
				return;
			}
			if (!gbEnabled)
			{
				glGlobal.TrackEnd("nothing to do");
				return;
			}

			LoadConfig();
			DriveFeed();

			// Without any eligible drive there is nothing to write, so the job tells the user and
			// ends.
			if (glsDrive.Count == 0)
			{
				MessageBox.Show("No drive can be used to set up the page file.\n\nPlease check that this program is running with administrator priviledges.", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			#endregion

			for (;;)
			{
				Job_Loop();

				#region loop delay

				// Sleeps in one-minute steps, so ScanInterval minutes pass between checks.
				// LoadConfig keeps that value at 15 or more.
				for (int iCounter = 0; iCounter < giScanInterval; iCounter++)
				{
					Thread.Sleep(60 * 1000); // 1 minute
				}

				#endregion
			}
		}

		private static void Job_Loop()
		{
			int iNewPageFileSize = CalculatePagingSize();
			int iOldPageFileSize = GetPagingFiles();
			// Growth is applied at once, but shrinking waits until the drop exceeds the quantum.
			// With a quantum of 50, a target of 500 against 600 configured rewrites the setting,
			// while 500 against 520 does not.
			if (iNewPageFileSize > iOldPageFileSize || iOldPageFileSize - iNewPageFileSize > giSpaceChangeQuatum)
			{
				SetPagingFiles(iNewPageFileSize);
			}
		}

		private static int CalculatePagingSize()
		{
			RefreshPageFilePeakUsage();
			// Peak use is taken as the given percentage of the new size. For example, a peak of
			// 400 at 80 gives 400 * 100 / 80 = 500, rounded up and then raised to the configured
			// minimum if smaller.
			double dCalculatedPageFileSize = giSavedPeakUsage * 100 / gdRegularUsagePercentage;
			int iPageFileSize = int.Parse(Math.Ceiling(dCalculatedPageFileSize).ToString());
			if (iPageFileSize < giMinPageSize)
			{
				iPageFileSize = giMinPageSize;
			}
			return iPageFileSize;
		}

		private static void RefreshPageFilePeakUsage()
		{
			// Wmi.GetData adds PeakUsage over every page file row and returns 0 when the total is
			// 0.
			double dPageFilePeakUsage = Wmi.GetData("Win32_PageFileUsage", "PeakUsage", 0);
			int iPageFilePeakUsage = int.Parse(dPageFilePeakUsage.ToString());
			if (iPageFilePeakUsage > giSavedPeakUsage)
			{
				giSavedPeakUsage = iPageFilePeakUsage;
				RegistryKey rkMonitoring = Registry.CurrentUser.CreateSubKey("Software\\PelsaLin\\PageFit\\monitoring");
				rkMonitoring.SetValue("PageFilePeakUsage", giSavedPeakUsage, RegistryValueKind.DWord);
				rkMonitoring.Close();
			}
		}

		private static int GetPagingFiles()
		{
			// Sum of InitialSize over all configured page files, or 0 when none is reported, in
			// which case any positive target gets written.
			double dCurrentPageFileSize = Wmi.GetData("Win32_PageFileSetting", "InitialSize", 0);
			return int.Parse(Math.Ceiling(dCurrentPageFileSize).ToString());
		}

		private static void SetPagingFiles(double dPagingSize)
		{
			string[] asDrives = new string[glsDrive.Count];
			// Each drive gets the same initial and maximum size, rounded up. For example, 500 over
			// two drives gives entries like C:\pagefile.sys 250 250.
			double dSizeByPageFile = Math.Ceiling(dPagingSize / glsDrive.Count);
			for (int iDrive = 0; iDrive < glsDrive.Count; iDrive++)
			{
				asDrives[iDrive] = glsDrive[iDrive] + "pagefile.sys " + dSizeByPageFile + " " + dSizeByPageFile;
			}
			RegistryKey rkMemMgr = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management");
			rkMemMgr.SetValue("PagingFiles", asDrives, RegistryValueKind.MultiString);
			rkMemMgr.Close();
			glGlobal.TrackMessage("updated to " + int.Parse(dPagingSize.ToString()) + " Mb");
		}

		private static void LoadConfig()
		{
			RegistryKey rkPageFile = Registry.CurrentUser.OpenSubKey("Software\\PelsaLin\\PageFit");
			// Without the key, every setting keeps its field default.
			if (rkPageFile == null) return;
			try
			{
				// List values are semicolon-separated and uppercased so they match the uppercased
				// drive formats and roots compared in DriveFeed.
				gsAllowedFS = Reg.GetValue(rkPageFile, "AllowedFS", string.Join(";", gsAllowedFS)).ToUpper().Split(';');
				gsBlockedDrives = Reg.GetValue(rkPageFile, "BlockedDrives", string.Join(";", gsBlockedDrives)).ToUpper().Split(';');
				giMinPageSize = Reg.GetValue(rkPageFile, "MinPageFileSize", 0);
				gdRegularUsagePercentage = Reg.GetValue(rkPageFile, "RegularUsagePercentage", int.Parse(gdRegularUsagePercentage.ToString()));
				giSpaceChangeQuatum = Reg.GetValue(rkPageFile, "SpaceChangeQuatum", giSpaceChangeQuatum);
				giScanInterval = Reg.GetValue(rkPageFile, "ScanInterval", giScanInterval);

				RegistryKey rkMonitoring = rkPageFile.OpenSubKey("monitoring");
				if (rkMonitoring != null)
				{
					try
					{
						giSavedPeakUsage = Reg.GetValue(rkMonitoring, "PageFilePeakUsage", giSavedPeakUsage);
					}
					finally
					{
						rkMonitoring.Close();
					}
				}
			}
			finally
			{
				rkPageFile.Close();
			}
			// Intervals below 15 minutes, including zero or negative values, are raised to 15.
			giScanInterval = Math.Max(giScanInterval, 15);
		}

		private static void DriveFeed()
		{
			string sPartitions = "";
			foreach (DriveInfo oDrive in DriveInfo.GetDrives())
			{
				if (sPartitions == "")
				{
					sPartitions = oDrive.Name;
				}
				else
				{
					sPartitions += ";" + oDrive.Name;
				}
			}

			// Drives available for page file
			foreach (DriveInfo oDrive in DriveInfo.GetDrives())
			{
				// Root such as "C:\"; blocked entries are stored as the bare letter, e.g. "D".
				string sDrive = oDrive.Name.ToUpper();
				/// 1. Local hard drive
				if (oDrive.DriveType == DriveType.Fixed)
				{
					bool bOK = false;
					string sDriveType = oDrive.DriveFormat.ToUpper();
					/// 2. allowed file system
					foreach (string s in gsAllowedFS)
					{
						if (sDriveType == s)
						{
							bOK = true;
							break;
						}
					}
					if (bOK)
					{
						/// 3. blocked drive
						foreach (string s in gsBlockedDrives)
						{
							// An empty entry, as produced by an unset list, becomes :\ and matches
							// no drive.
							if (sDrive == s + ":\\")
							{
								bOK = false;
								break;
							}
						}

						if (bOK)
						{
							// Destination writable
							try
							{
								// Probes write access by creating an empty file in the drive root
								// and deleting it. Any failure skips the drive without adding it.
								string sTempDest = GetTempFilename(sDrive);
								File.Delete(sTempDest);
							}
							catch
							{
								continue;
							}
							glsDrive.Add(sDrive);
						}
					}
				}
			}
		}

		private static string GetTempFilename(string sRootDir)
		{
			Random rnd = new Random();
			// The name is the random fraction as text with commas removed, so a comma decimal
			// separator does not enter the name. Names are redrawn until one is unused, and the
			// empty file is left for the caller to delete.
			string sFullFilename = sRootDir + rnd.NextDouble().ToString().Replace(",", string.Empty);
			while (File.Exists(sFullFilename))
			{
				sFullFilename = sRootDir + rnd.NextDouble().ToString().Replace(",", string.Empty);
			}
			StreamWriter sw = new StreamWriter(sFullFilename);
			sw.Close();
			return sFullFilename;
		}
	}
}
