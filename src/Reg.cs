/*
 * Reads application settings from the registry. The GetValue overloads read from a key the caller
 * has already opened and return the default only when the value is absent. The GetData overloads
 * open the application's HKCU key, optionally a subkey of it, and fall back to the default on any
 * failure, including a missing value.
 */
using System;
using Microsoft.Win32;

namespace PageFit
{
	class Reg
	{
		public static string GetValue(RegistryKey rkRoot, string sValue, string sDefault)
		{
			object oResult = rkRoot.GetValue(sValue);
			if (oResult == null)
			{
				return sDefault;
			}
			return oResult.ToString();
		}

		public static int GetValue(RegistryKey rkRoot, string sValue, int iDefault)
		{
			object oResult = rkRoot.GetValue(sValue);
			if (oResult == null)
			{
				return iDefault;
			}
			// A stored value that is not an integer throws here rather than falling back to the
			// default.
			return int.Parse(oResult.ToString());
		}

		public static string GetData(string sSubkey, string sValue, string sDefaultData)
		{
			string sData = sDefaultData;
			try
			{
				string sRegKeyCU = @"Software\PelsaLin\PageFit";
				if (sSubkey.Length > 0)
				{
					sRegKeyCU += @"\" + sSubkey;
				}
				RegistryKey rk = Registry.CurrentUser.OpenSubKey(sRegKeyCU);
				if (rk != null)
				{
					try { sData = rk.GetValue(sValue).ToString(); }
					finally { rk.Close(); }
				}
			}
			catch {}
			return sData;
		}

		public static int GetData(string sSubkey, string sValue, int iDefaultData)
		{
			int iData = iDefaultData;
			try
			{
				iData = int.Parse(GetData(sSubkey, sValue, iDefaultData.ToString()));
			}
			catch {}
			return iData;
		}

		public static bool GetData(string sSubkey, string sValue, bool bDefaultData)
		{
			bool bData = bDefaultData;
			try
			{
				if (bDefaultData)
				{
					// Only a stored 1 counts as true, and any other number gives false. An
					// unreadable or missing value gives the default.
					bData = GetData(sSubkey, sValue, 1) == 1;
				}
				else
				{
					bData = GetData(sSubkey, sValue, 0) == 1;
				}
			}
			catch {}
			return bData;
		}

		public static string[] GetData(string sSubkey, string sValue)
		{
			string[] asData = null;
			try
			{
				asData = GetData(sSubkey, sValue, string.Empty).Split(';');
			}
			catch {}
			return asData;
		}
	}
}
