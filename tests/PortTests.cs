/*
 * Runs the three comm port classes over NullModem lines. The text port Control.clsCommPort is
 * checked for string events, its static activity event and baud changes. clsCommPortPassthrough is
 * checked for copying bytes between two ports. The buffered DeviceIO.clsCommPort is checked for a
 * receive buffer that STA and RSP readers search and consume. Output captures what an outside
 * program prints, for use with stty and readlink.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;
using ControlPort = Dalleno.CE.Control.clsCommPort;
using BufferedPort = Dalleno.CE.DeviceIO.clsCommPort;
using Dalleno.CE.Control;

namespace Dalleno.CE.Tests
{
	public class PortTests
	{
		/// <summary>
		/// what a program prints
		/// </summary>
		static string Output(string pstrProgram, string pstrArguments)
		{
			// Standard output is read to its end before WaitForExit, because waiting first can
			// block once the pipe fills.
			Process lobjProcess = Process.Start(new ProcessStartInfo(pstrProgram, pstrArguments) { UseShellExecute = false, RedirectStandardOutput = true });
			string lstrOutput = lobjProcess.StandardOutput.ReadToEnd().Trim();
			lobjProcess.WaitForExit();
			return lstrOutput;
		}

		[Fact]
		public void TextPortReadsWritesAndChangesBaud()
		{
			using (NullModem lobjLine = new NullModem(11))
			{
				ControlPort lobjPort = new ControlPort(11);
				StringBuilder lobjReceived = new StringBuilder();
				int lintActivity = 0;
				ControlPort.CommPortActivity lobjActivity = () => lintActivity++;
				// Data events arrive off the test thread, so both sides lock the builder.
				lobjPort.EDataAvailable += pstrData => { lock (lobjReceived) lobjReceived.Append(pstrData); };
				// EActivity is static and shared by all ports, so the handler is removed in
				// finally.
				ControlPort.EActivity += lobjActivity;
				try
				{
					lobjPort.Open();
					lobjLine.Send("hello");
					Assert.True(NullModem.WaitFor(() => { lock (lobjReceived) return lobjReceived.ToString() == "hello"; }));
					Assert.True(NullModem.WaitFor(() => lintActivity > 0));

					Assert.True(lobjPort.Write("abc"));
					Assert.Equal("abc", lobjLine.ReceiveText(3));
					// Waits for the transmit buffer to drain before the next write.
					Assert.True(NullModem.WaitFor(() => lobjPort.TxBufEmpty));
					Assert.True(lobjPort.Write(new byte[] { 1, 2, 200 }));
					Assert.Equal(new byte[] { 1, 2, 200 }, lobjLine.Receive(3));
					Assert.True(NullModem.WaitFor(() => lobjPort.TxBufEmpty));

					// the handler answers, and more data comes while it runs: both events in one wait
					ControlPort.CommPortHandler lobjReply = pstrData => { if (pstrData == "ping") { lobjPort.Write("pong"); Thread.Sleep(200); } };
					lobjPort.EDataAvailable += lobjReply;
					lobjLine.Send("ping");
					Assert.Equal("pong", lobjLine.ReceiveText(4));
					lobjLine.Send("next");
					Assert.True(NullModem.WaitFor(() => lobjPort.TxBufEmpty));
					lobjPort.EDataAvailable -= lobjReply;

					Assert.True(lobjPort.UpdateBaud(9600));
					// Running stty on the line's ComPath shows the speed actually set on the
					// device.
					Assert.Equal("9600", Output("stty", "-F " + lobjLine.ComPath + " speed"));
				}
				finally
				{
					lobjPort.Close();
					ControlPort.EActivity -= lobjActivity;
				}
				// After Close, writes and baud changes return false. Opening COM19, which has no
				// line, throws.
				Assert.False(lobjPort.Write("x"));
				Assert.False(lobjPort.UpdateBaud(9600));
			}
			Assert.Throws<ApplicationException>(() => new ControlPort(19).Open());
		}

		[Fact]
		public void PassthroughCopiesBothWays()
		{
			using (NullModem lobjLine1 = new NullModem(12))
			using (NullModem lobjLine2 = new NullModem(13))
			{
				clsCommPortPassthrough lobjPassthrough = new clsCommPortPassthrough(12, 13);
				try
				{
					lobjPassthrough.Open();
					Assert.True(lobjPassthrough.Opened);
					lobjLine1.Send("ping\u00ff");
					// U+00FF shows that bytes above 127 pass through unchanged.
					Assert.Equal("ping\u00ff", lobjLine2.ReceiveText(5));
					lobjLine2.Send("pong");
					Assert.Equal("pong", lobjLine1.ReceiveText(4));
				}
				finally
				{
					lobjPassthrough.Close();
				}
			}
		}

		[Fact]
		public void PassthroughWithSecondPortUnmappedThrowsAndClosesFirst()
		{
			using (NullModem lobjLine1 = new NullModem(12))
			{
				clsCommPortPassthrough lobjPassthrough = new clsCommPortPassthrough(12, 19);
				Assert.Throws<ApplicationException>(() => lobjPassthrough.Open());
				Assert.False(lobjPassthrough.Opened);
				// The first port's resolved tty must not be among this process's open descriptors,
				// which shows the failed Open closed it again.
				string lstrTty = Output("readlink", "-f " + lobjLine1.ComPath);
				Assert.DoesNotContain(lstrTty, Directory.GetFiles("/proc/" + Process.GetCurrentProcess().Id + "/fd").Select(pstrFd => Output("readlink", pstrFd)));
			}
		}

		[Fact]
		public void BufferedPortCollectsAndReadsFrames()
		{
			using (NullModem lobjLine = new NullModem(14))
			{
				BufferedPort lobjPort = new BufferedPort(14);
				int lintEvents = 0, lintEC;
				byte lbytData;
				lobjPort.EDataAvailable += () => lintEvents++;
				try
				{
					lobjPort.Open();
					// Two junk bytes come before the STA frame, and all 9 bytes stay buffered
					// until a reader consumes them.
					lobjLine.Send("xxSTA<12>");
					Assert.True(NullModem.WaitFor(() => lobjPort.BufferSize == 9));
					Assert.True(NullModem.WaitFor(() => lintEvents > 0));
					Assert.Equal((byte)'x', (byte)lobjPort.Buffer[0]);
					Assert.Equal((byte)'S', lobjPort.BufferPeek(2));
					// In the 9-byte buffer, STA is found at index 2 with a count of 7 but not with
					// 8. The empty string matches at 0.
					Assert.Equal(2, lobjPort.BufferContains("STA", 7));
					Assert.Equal(-1, lobjPort.BufferContains("STA", 8));
					Assert.Equal(-1, lobjPort.BufferContains("RSP", 3));
					Assert.Equal(0, lobjPort.BufferContains("", 9));
					Assert.Equal(-1, lobjPort.BufferContains("STA", 7, true));
					Assert.Equal(2, lobjPort.BufferContains("STA", 7, false));
					// ReadSTA returns the data between the brackets and removes everything through
					// the end of the frame, including the junk.
					Assert.Equal("12", lobjPort.ReadSTA());
					Assert.Equal(0, lobjPort.BufferSize);

					lobjLine.Send("RSP\u0080<a<b>>");
					Assert.True(NullModem.WaitFor(() => lobjPort.BufferSize == 10));
					// Nested brackets stay inside the returned data.
					Assert.Equal("a<b>", lobjPort.ReadRSP(out lintEC));
					Assert.Equal(128, lintEC);
					Assert.Equal(0, lobjPort.BufferSize);

					lobjLine.Send("RSP&<xyz");
					Assert.True(NullModem.WaitFor(() => lobjPort.BufferSize == 8));
					// With no closing '>', ReadRSP gives null, while ReadRSPOnly accepts the
					// header alone and gives the code '&'.
					Assert.Null(lobjPort.ReadRSP(out lintEC));
					Assert.True(lobjPort.ReadRSPOnly(out lintEC));
					Assert.Equal('&', lintEC);
					// ReadByteFromBuffer reads the bytes after the header but leaves them in the
					// buffer. ReadBuffer(1, 2) still removes "SP", and ReadBuffer(0, 0) returns
					// the rest, "R&<xyz".
					Assert.Equal("xyz", string.Concat(Enumerable.Range(0, 3).Select(x => { Assert.True(lobjPort.ReadByteFromBuffer(out lbytData)); return (char)lbytData; })));
					Assert.False(lobjPort.ReadByteFromBuffer(out lbytData));
					Assert.Equal(Encoding.ASCII.GetBytes("SP"), lobjPort.ReadBuffer(1, 2));
					Assert.Equal(Encoding.ASCII.GetBytes("R&<xyz"), lobjPort.ReadBuffer(0, 0));
					Assert.Null(lobjPort.ReadSTA());

					// The count limits the write to the first 3 of the 4 bytes and is returned.
					Assert.Equal(3, lobjPort.Write(new byte[] { 1, 200, 3, 4 }, 3));
					Assert.Equal(new byte[] { 1, 200, 3 }, lobjLine.Receive(3));
					lobjPort.Write(new byte[] { 5, 6 });
					Assert.Equal(new byte[] { 5, 6 }, lobjLine.Receive(2));
					lobjLine.Send("STA<1>RSP\u0080<");
					Assert.True(NullModem.WaitFor(() => lobjPort.BufferSize == 11));
					// ReadRSPOnly finds the RSP header behind a complete STA frame.
					Assert.True(lobjPort.ReadRSPOnly(out lintEC));
					Assert.Equal(128, lintEC);
					lobjPort.ClearBuffer();
					Assert.Equal(0, lobjPort.BufferSize);
					Assert.True(lobjPort.UpdateBaud(19200));
				}
				finally
				{
					lobjPort.Close();
				}
				// After Close, Write reports 0 bytes written.
				Assert.Equal(0, lobjPort.Write(new byte[] { 1 }, 1));
			}
		}
	}
}
