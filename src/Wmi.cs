/*
 * Runs WMI SELECT queries for one property of a class and folds the rows into one result: the
 * string form joins values with a separator, and the numeric form adds them. Both forms fall back
 * to the default when nothing useful comes back. ShowFields is a console dump of every property of
 * every row.
 */
using System;
using System.Management;

namespace PageFit
{
	class Wmi
	{
		public static string GetData(string sTable, string sField, string sDefault, string sSep)
		{
			ObjectQuery oQuery = new ObjectQuery("SELECT " + sField + " FROM " + sTable);
			ManagementObjectSearcher oSearch = new ManagementObjectSearcher(oQuery);
			ManagementObjectCollection oFound = oSearch.Get();
			if (oFound.Count == 0)
			{
				oFound.Dispose();
				oSearch.Dispose();
				return sDefault;
			}
			string sResult = string.Empty;
			foreach (ManagementObject oRow in oFound)
			{
				// An empty or null first value makes the next value be treated as first, so no
				// leading separator appears.
				if (sResult == string.Empty)
				{
					sResult = Convert.ToString(oRow.GetPropertyValue(sField));
				}
				else
				{
					sResult += sSep + Convert.ToString(oRow.GetPropertyValue(sField));
				}
			}
			oFound.Dispose();
			oSearch.Dispose();
			if (sResult == string.Empty)
			{
				return sDefault;
			}
			return sResult;
		}

		public static double GetData(string sTable, string sField, double dDefault)
		{
			ObjectQuery oQuery = new ObjectQuery("SELECT " + sField + " FROM " + sTable);
			ManagementObjectSearcher oSearch = new ManagementObjectSearcher(oQuery);
			ManagementObjectCollection oFound = oSearch.Get();
			double dResult = 0;
			foreach (ManagementObject oRow in oFound)
			{
				// Rows are summed, so several page files give their total, and a null property
				// converts to 0.
				dResult += Convert.ToDouble(oRow.GetPropertyValue(sField));
			}
			oFound.Dispose();
			oSearch.Dispose();
			// A total of exactly 0, whether from no rows or from zero values, returns the default.
			if (dResult == 0)
			{
				return dDefault;
			}
			return dResult;
		}

		public static void ShowFields(string sTable)
		{
			string sQuery = "SELECT * FROM " + sTable;
			ObjectQuery oQuery = new ObjectQuery(sQuery);
			ManagementObjectSearcher oSearch = new ManagementObjectSearcher(oQuery);
			ManagementObjectCollection oFound = oSearch.Get();

			try
			{
				foreach (ManagementObject oRow in oFound)
				{
					foreach (PropertyData propData in oRow.Properties)
					{
						Console.WriteLine(propData.Name + "=" + oRow.GetPropertyValue(propData.Name));
					}
					// Waits for Enter after each row before printing the next one.
					Console.ReadLine();
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("Exception: " + ex.Message);
			}
		}
	}
}
