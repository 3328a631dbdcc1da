/*
 * Points the static log paths of the Control and DeviceIO Utility classes at a fresh temporary
 * folder and checks which file each call writes and how each line looks. Each instance records the
 * paths first and Dispose restores them, since static paths would otherwise carry into later
 * tests.
 */
using System;
using System.IO;
using Xunit;
using ControlUtility = Dalleno.CE.Control.Utility;
using DeviceUtility = Dalleno.CE.DeviceIO.Utility;

namespace Dalleno.CE.Tests
{
	public class LoggingTests : IDisposable
	{
		/// <summary>
		/// A unique folder per instance keeps logs from other runs out of the line counts.
		/// </summary>
		readonly string mstrDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "logs" + Guid.NewGuid().ToString("N"))).FullName;
		readonly string mstrControlMain = ControlUtility.MainPath, mstrControlLog = ControlUtility.LogPath;
		readonly string mstrDeviceMain = DeviceUtility.MainPath, mstrDeviceLog = DeviceUtility.LogPath;

		public void Dispose()
		{
			ControlUtility.MainPath = mstrControlMain;
			ControlUtility.LogPath = mstrControlLog;
			DeviceUtility.MainPath = mstrDeviceMain;
			DeviceUtility.LogPath = mstrDeviceLog;
			Directory.Delete(mstrDir, true);
		}

		string[] Lines(string pstrLog)
		{
			string lstrFile = Path.Combine(mstrDir, pstrLog);
			// A missing file reads as no lines, so the count check fails instead of throwing.
			return File.Exists(lstrFile) ? File.ReadAllLines(lstrFile) : new string[0];
		}

		void AssertLogged(string pstrLog, params string[] parrTexts)
		{
			string[] arrLines = Lines(pstrLog);
			Assert.Equal(parrTexts.Length, arrLines.Length);
			for (int x = 0; x < parrTexts.Length; x++)
			{
				// Each line starts with today's short date and a space and ends with the logged
				// text.
				Assert.StartsWith(DateTime.Now.ToShortDateString() + " ", arrLines[x]);
				Assert.EndsWith(parrTexts[x], arrLines[x]);
			}
		}

		[Fact]
		public void ControlLogsUnderLogPathOrMainPath()
		{
			Assert.Equal(Path.GetDirectoryName(typeof(ControlUtility).Assembly.Location), ControlUtility.MainPath);
			ControlUtility.LogPath = mstrDir;
			ControlUtility.LogError("where", "message");
			ControlUtility.LogError("where2", new Exception("thrown"));
			ControlUtility.LogEvent("event");
			ControlUtility.LogTrace("trace");
			AssertLogged("~Dalleno.CE.Control.error.log", "where;\tmessage", "where2;\tthrown");
			AssertLogged("~Dalleno.CE.Control.event.log", "event");
			AssertLogged("~Dalleno.CE.Control.trace.log", "trace");

			// With LogPath empty the log goes under MainPath; it is the same folder, so the event
			// is appended as a second line.
			ControlUtility.LogPath = "";
			ControlUtility.MainPath = mstrDir;
			ControlUtility.LogEvent("under main");
			AssertLogged("~Dalleno.CE.Control.event.log", "event", "under main");
		}

		[Fact]
		public void AppPathIsTheAssemblyFolder()
		{
			Assert.Equal(Path.GetDirectoryName(typeof(ControlUtility).Assembly.Location) + "\\x.xml", ControlUtility.GetCompleteFileName("[APPPATH]\\x.xml"));
			Assert.Equal("text", ControlUtility.GetGlobalString("text"));
		}

		[Fact]
		public void DeviceIOLogsToItsOwnFiles()
		{
			Assert.Equal(Path.GetDirectoryName(typeof(DeviceUtility).Assembly.Location), DeviceUtility.LogPath);
			DeviceUtility.LogPath = mstrDir;
			DeviceUtility.MainPath = mstrDir;
			DeviceUtility.LogError("where", "message");
			DeviceUtility.LogEvent("event");
			// Only the first count bytes are written as characters, so ABC with 2 logs AB, and a
			// count of 0 writes no line.
			DeviceUtility.LogTrace(">>", new byte[] { 65, 66, 67 }, 2);
			DeviceUtility.LogTrace(">>", new byte[] { 65 }, 0);
			DeviceUtility.LogTrace("<<", (byte)'Z');
			// DeviceIO separates place and message with a colon where Control uses a semicolon.
			AssertLogged("~Dalleno.CE.DeviceIO.error.log", "where:\tmessage");
			AssertLogged("~Dalleno.CE.DeviceIO.event.log", "event");
			AssertLogged("~Dalleno.CE.DeviceIO.trace.log", ">> AB", "<< Z");
		}
	}
}
