/*
 * Starts Windows system tools on a file. One method imports a registry file silently through
 * REGEDIT.EXE, and the other silently unregisters a DLL through regsvr32.exe. Each throws if the
 * file is absent and does not wait for the started process.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace PageFit
{
	class Exec
	{
		public static void Regedit(string sPatchFile)
		{
			if (!File.Exists(sPatchFile))
			{
				throw new Exception(sPatchFile + " was not found");
			}
			string sSystemPath = Environment.GetEnvironmentVariable("SystemRoot");
			string sParams = "-s ";
			// A path containing a space is quoted so the tool receives it as one argument.
			if (sPatchFile.IndexOf(" ") > -1)
			{
				sParams += '"' + sPatchFile + '"';
			}
			else
			{
				sParams += sPatchFile;
			}
			Process.Start(sSystemPath + @"\REGEDIT.EXE", sParams);
		}

		public static void UnregisterDll(string sDllFile)
		{
			if (!File.Exists(sDllFile))
			{
				throw new Exception(sDllFile + " was not found");
			}
			string sParams = "/u /s ";
			if (sDllFile.IndexOf(" ") > -1)
			{
				sParams += '"' + sDllFile + '"';
			}
			else
			{
				sParams += sDllFile;
			}
			Process.Start(Environment.SystemDirectory + @"\regsvr32.exe", sParams);
		}
	}
}
