using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace PageFit.Tests
{
	/// <summary>
	/// Starts the built program as a user does, each run in a fresh folder that is its home, its
	/// HKEY_LOCAL_MACHINE and its current directory. The program refuses a second copy by process
	/// name, so every test that starts it stays in this one class.
	/// </summary>
	public class ProgramTests : IDisposable
	{
		const string sMemMgr = "hklm/LocalMachine/system/currentcontrolset/control/session manager/memory management/values.xml";

		string sDir = Path.Combine(Path.GetTempPath(), "pagefit-" + Guid.NewGuid().ToString("N"));

		/// <summary>
		/// Writes a Mono registry key as a values.xml; sValues holds its value elements.
		/// </summary>
		void WriteKey(string sKey, string sValues)
		{
			string sKeyDir = Path.Combine(sDir, sKey);
			Directory.CreateDirectory(sKeyDir);
			File.WriteAllText(Path.Combine(sKeyDir, "values.xml"), "<values>" + sValues + "</values>");
		}

		void WriteSettings(bool bEnabled, int iPeakUsage)
		{
			string sSettings = "<value name=\"LogEnabled\" type=\"int\">1</value>";
			if (bEnabled)
			{
				sSettings += "<value name=\"enabled\" type=\"int\">1</value><value name=\"AllowedFS\" type=\"string\">" + new DriveInfo("/").DriveFormat + "</value>";
			}
			WriteKey(".mono/registry/CurrentUser/software/pelsalin/pagefit", sSettings);
			WriteKey(".mono/registry/CurrentUser/software/pelsalin/pagefit/monitoring", "<value name=\"PageFilePeakUsage\" type=\"int\">" + iPeakUsage + "</value>");
		}

		/// <summary>
		/// Runs the README's start command: the launcher beside PageFit.exe, with no display.
		/// </summary>
		Process Start()
		{
			string sBin = AppDomain.CurrentDomain.BaseDirectory;
			ProcessStartInfo psiStart = new ProcessStartInfo(Path.Combine(sBin, "PageFit"), "\"" + Path.Combine(sBin, "PageFit.exe") + "\"");
			psiStart.UseShellExecute = false;
			psiStart.WorkingDirectory = sDir;
			psiStart.EnvironmentVariables["HOME"] = sDir;
			psiStart.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(sDir, "hklm");
			psiStart.EnvironmentVariables.Remove("DISPLAY");
			return Process.Start(psiStart);
		}

		string ReadFile(string sFile)
		{
			string sPath = Path.Combine(sDir, sFile);
			return File.Exists(sPath) ? File.ReadAllText(sPath) : string.Empty;
		}

		/// <summary>
		/// Waits up to a minute for sText in a file of the run's folder and returns the file.
		/// </summary>
		string WaitFor(string sFile, string sText)
		{
			for (int iTry = 0; iTry < 600 && !ReadFile(sFile).Contains(sText); iTry++)
			{
				Thread.Sleep(100);
			}
			Assert.Contains(sText, ReadFile(sFile));
			return ReadFile(sFile);
		}

		public void Dispose()
		{
			Directory.Delete(sDir, true);
		}

		static void End(Process pRun)
		{
			if (!pRun.HasExited)
			{
				pRun.Kill();
			}
			pRun.WaitForExit();
		}

		[Fact]
		public void StartWithManagementOffLogsNothingToDo()
		{
			WriteSettings(false, 0);
			Process pRun = Start();
			try
			{
				Assert.True(pRun.WaitForExit(60000));
				Assert.Equal(0, pRun.ExitCode);
			}
			finally
			{
				End(pRun);
			}
			string sLog = ReadFile("global.log");
			Assert.Matches(new Regex(@"^\uFEFF?\r?\n.*, PageFit v\d.*\r?\n.*, general, start\r?\n.*, pagefile, start\r?\n"), sLog);
			Assert.Contains("pagefile, end: nothing to do", sLog);
			Assert.Contains("general, end: OK", sLog);
			Assert.False(File.Exists(Path.Combine(sDir, sMemMgr)));
		}

		[Fact]
		public void SizingWritesPagingFilesFromSavedPeak()
		{
			WriteSettings(true, 800);
			Process pRun = Start();
			try
			{
				WaitFor("global.log", "pagefile, updated to 1000 Mb");
				Assert.Matches(@"type=""string-array"">\s*<string>/pagefile.sys 1000 1000</string>\s*</value>", WaitFor(sMemMgr, "pagefile.sys"));
			}
			finally
			{
				End(pRun);
			}
		}

		[Fact]
		public void ShrinkBeyondQuantumRewritesPagingFiles()
		{
			WriteSettings(true, 720);
			WriteKey(Path.GetDirectoryName(sMemMgr), "<value name=\"PagingFiles\" type=\"string-array\"><string>/pagefile.sys 1000 1000</string></value>");
			Process pRun = Start();
			try
			{
				WaitFor("global.log", "pagefile, updated to 900 Mb");
				Assert.Contains("<string>/pagefile.sys 900 900</string>", WaitFor(sMemMgr, "900 900"));
			}
			finally
			{
				End(pRun);
			}
		}

		[Fact]
		public void SecondCopyStartsNoPass()
		{
			WriteSettings(true, 800);
			Process pFirst = Start();
			try
			{
				WaitFor("global.log", "updated to");
				Process pSecond = Start();
				try
				{
					Assert.True(pSecond.WaitForExit(60000));
				}
				finally
				{
					End(pSecond);
				}
				Assert.False(pFirst.HasExited);
				Assert.Single(Regex.Matches(ReadFile("global.log"), "pagefile, start"));
			}
			finally
			{
				End(pFirst);
			}
		}
	}
}
