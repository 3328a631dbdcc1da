using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// COMn is process-wide, so the port tests run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dalleno.CE.Tests
{
	/// <summary>
	/// A socat null-modem pair: COMn points at one end, the test holds the other (the far end).
	/// </summary>
	sealed class NullModem : IDisposable
	{
		readonly Process mobjSocat;
		readonly string mstrDir, mstrVariable;
		readonly FileStream mobjIn, mobjOut;
		public readonly string ComPath;

		public NullModem(int pintCom)
		{
			mstrDir = Path.Combine(Path.GetTempPath(), "nullmodem" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(mstrDir);
			ComPath = Path.Combine(mstrDir, "com");
			string lstrPeer = Path.Combine(mstrDir, "peer");
			mobjSocat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + ComPath + " pty,raw,echo=0,link=" + lstrPeer) { UseShellExecute = false });
			for (int x = 0; x < 100 && !(File.Exists(ComPath) && File.Exists(lstrPeer)); x++)
				Thread.Sleep(50);
			mstrVariable = "COM" + pintCom;
			Environment.SetEnvironmentVariable(mstrVariable, ComPath);
			// two streams, since Mono writes back what a ReadWrite stream on a tty has read
			mobjIn = new FileStream(lstrPeer, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
			mobjOut = new FileStream(lstrPeer, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
		}

		public void Send(string pstrText)
		{
			Send(Encoding.GetEncoding(28591).GetBytes(pstrText));
		}

		public void Send(byte[] parrBytes)
		{
			mobjOut.Write(parrBytes, 0, parrBytes.Length);
			mobjOut.Flush();
		}

		/// <summary>
		/// the next pintCount bytes from the line, or fewer when none come for 3 s
		/// </summary>
		public byte[] Receive(int pintCount)
		{
			MemoryStream lobjBytes = new MemoryStream();
			byte[] arrBuffer = new byte[pintCount];
			while (lobjBytes.Length < pintCount)
			{
				Task<int> lobjRead = mobjIn.ReadAsync(arrBuffer, 0, pintCount - (int)lobjBytes.Length);
				if (!lobjRead.Wait(3000) || lobjRead.Result <= 0)
					break;
				lobjBytes.Write(arrBuffer, 0, lobjRead.Result);
			}
			return lobjBytes.ToArray();
		}

		public string ReceiveText(int pintCount)
		{
			return Encoding.GetEncoding(28591).GetString(Receive(pintCount));
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable(mstrVariable, null);
			if (!mobjSocat.HasExited)
				mobjSocat.Kill();
			mobjSocat.WaitForExit();
			mobjIn.Dispose();
			mobjOut.Dispose();
			Directory.Delete(mstrDir, true);
		}

		/// <summary>
		/// waits up to 3 s for a condition set by a listening thread
		/// </summary>
		public static bool WaitFor(Func<bool> pfncCondition)
		{
			for (int x = 0; x < 300 && !pfncCondition(); x++)
				Thread.Sleep(10);
			return pfncCondition();
		}
	}
}
