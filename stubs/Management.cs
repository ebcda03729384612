// Stand-in for System.Management (WMI), compiled where the OS is not Windows: Mono's library
// throws NotImplementedException and this machine has no WMI service. It holds only the members
// that src/Wmi.cs uses and answers from this machine's own state: Win32_PageFileSetting from the
// PagingFiles registry value, Win32_PageFileUsage from /proc/swaps; any other class has no rows.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace System.Management
{
	public class ObjectQuery
	{
		public string QueryString { get; private set; }

		public ObjectQuery(string sQuery)
		{
			QueryString = sQuery;
		}
	}

	public class ManagementObjectSearcher : IDisposable
	{
		ObjectQuery oQuery;

		public ManagementObjectSearcher(ObjectQuery oQuery)
		{
			this.oQuery = oQuery;
		}

		/// <summary>
		/// Rows of the class named after FROM, each with all its properties.
		/// </summary>
		public ManagementObjectCollection Get()
		{
			string sQuery = oQuery.QueryString;
			string sClass = sQuery.Substring(sQuery.ToUpper().LastIndexOf(" FROM ") + 6).Trim().ToUpper();
			List<ManagementObject> loRows = new List<ManagementObject>();
			if (sClass == "WIN32_PAGEFILESETTING")
			{
				RegistryKey rkMemMgr = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management");
				string[] asEntries = rkMemMgr == null ? null : rkMemMgr.GetValue("PagingFiles") as string[];
				if (rkMemMgr != null) rkMemMgr.Close();
				foreach (string sEntry in asEntries ?? new string[] {})
				{
					// "path initial max", sizes in MB
					string[] asParts = sEntry.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
					ManagementObject oRow = new ManagementObject();
					oRow.Add("Name", asParts[0]);
					oRow.Add("InitialSize", uint.Parse(asParts[1]));
					oRow.Add("MaximumSize", uint.Parse(asParts[2]));
					loRows.Add(oRow);
				}
			}
			else if (sClass == "WIN32_PAGEFILEUSAGE" && File.Exists("/proc/swaps"))
			{
				string[] asLines = File.ReadAllLines("/proc/swaps");
				// Columns: Filename Type Size Used Priority, sizes in KB; Linux keeps no peak, so
				// the used space stands for it.
				for (int iLine = 1; iLine < asLines.Length; iLine++)
				{
					string[] asParts = asLines[iLine].Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
					ManagementObject oRow = new ManagementObject();
					oRow.Add("Name", asParts[0]);
					oRow.Add("PeakUsage", (uint)(ulong.Parse(asParts[3]) / 1024));
					loRows.Add(oRow);
				}
			}
			return new ManagementObjectCollection(loRows);
		}

		/// <summary>
		/// Holds nothing to release: Get reads the rows whole.
		/// </summary>
		public void Dispose()
		{
		}
	}

	public class ManagementObjectCollection : IEnumerable, IDisposable
	{
		List<ManagementObject> loRows;

		public ManagementObjectCollection(List<ManagementObject> loRows)
		{
			this.loRows = loRows;
		}

		public int Count
		{
			get { return loRows.Count; }
		}

		public IEnumerator GetEnumerator()
		{
			return loRows.GetEnumerator();
		}

		public void Dispose()
		{
			loRows.Clear();
		}
	}

	public class ManagementObject
	{
		List<PropertyData> lpProperties = new List<PropertyData>();

		public IEnumerable<PropertyData> Properties
		{
			get { return lpProperties; }
		}

		internal void Add(string sName, object oValue)
		{
			lpProperties.Add(new PropertyData(sName, oValue));
		}

		public object GetPropertyValue(string sName)
		{
			foreach (PropertyData pdOne in lpProperties)
			{
				if (string.Equals(pdOne.Name, sName, StringComparison.OrdinalIgnoreCase))
				{
					return pdOne.Value;
				}
			}
			throw new Exception(sName + " was not found");
		}
	}

	public class PropertyData
	{
		public string Name { get; private set; }
		public object Value { get; private set; }

		public PropertyData(string sName, object oValue)
		{
			Name = sName;
			Value = oValue;
		}
	}
}
