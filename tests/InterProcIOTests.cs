/*
 * Drives clsInterProcIO against a NullModem line whose far end the test plays. The tests check the
 * CMD frames it writes, how RSP answers turn into error codes, trailing binary data, unsolicited
 * STA frames and its log files. OnLink creates the line before the link so Setup can open the
 * port, and it disposes the link before the line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Dalleno.CE.DeviceIO;
using Xunit;

namespace Dalleno.CE.Tests
{
	/// <summary>
	/// The test plays the controller at the far end of the line.
	/// </summary>
	public class InterProcIOTests
	{
		static clsInterProcIO Link(int pintCom)
		{
			clsInterProcIO lobjLink = new clsInterProcIO();
			Assert.True(lobjLink.Setup(pintCom));
			return lobjLink;
		}

		/// <summary>
		/// runs a test on a link set up on COMn, whose far end the test holds, and disposes the link
		/// </summary>
		static void OnLink(int pintCom, Action<NullModem, clsInterProcIO> pfnTest)
		{
			using (NullModem lobjLine = new NullModem(pintCom))
			{
				clsInterProcIO lobjLink = Link(pintCom);
				try
				{
					pfnTest(lobjLine, lobjLink);
				}
				finally
				{
					lobjLink.Dispose();
				}
			}
		}

		/// <summary>
		/// reads the frame the link sends, then answers it
		/// </summary>
		static Task<string> Answer(NullModem pobjLine, int pintFrameLength, params string[] parrAnswers)
		{
			// The far side must run at the same time as the test, because SendCommand blocks until
			// an answer arrives or its timeout ends.
			return Task.Run(() =>
			{
				// Reads exactly the length of the frame the command produces, for example 9 for
				// CMDRS<12>, before answering.
				string lstrFrame = pobjLine.ReceiveText(pintFrameLength);
				foreach (string lstrAnswer in parrAnswers)
				{
					// The 50 ms gap sends each answer part as its own chunk, so the link has to
					// assemble a frame across several reads.
					Task.Delay(50).Wait();
					pobjLine.Send(lstrAnswer);
				}
				return lstrFrame;
			});
		}

		[Fact]
		public void CommandAnsweredWithRsp128()
		{
			OnLink(21, (lobjLine, lobjLink) =>
			{
				List<string> lcolResponses = new List<string>();
				lobjLink.EResponseAvailable += (pintEC, pstrData) => lcolResponses.Add(pintEC + ":" + pstrData);
				byte lbytErrorCode;
				Task<string> lobjFar = Answer(lobjLine, 9, "RSP\u0080<12>");
				// The three arguments after the error code are the timeout, the count of trailing
				// data bytes, and whether to wait for the RSP. The code byte 0x80 reads back as
				// 128 and raises EResponseAvailable with the data.
				Assert.True(lobjLink.SendCommand("RS", "12", out lbytErrorCode, 1, 0, true));
				Assert.Equal(128, lbytErrorCode);
				Assert.Equal("CMDRS<12>", lobjFar.Result);
				Assert.Equal(new[] { "128:12" }, lcolResponses);
			});
		}

		[Fact]
		public void ErrorCodesForAbortOtherCodesAndNoAnswer()
		{
			OnLink(22, (lobjLine, lobjLink) =>
			{
				byte lbytErrorCode;
				// Code '&' is handed back as 38 with false, while code 'A' comes back as 255.
				Answer(lobjLine, 7, "RSP&<>");
				Assert.False(lobjLink.SendCommand("AB", "", out lbytErrorCode, 1, 0, true));
				Assert.Equal(38, lbytErrorCode);
				Answer(lobjLine, 7, "RSPA<>");
				Assert.False(lobjLink.SendCommand("AB", "", out lbytErrorCode, 1, 0, true));
				Assert.Equal(255, lbytErrorCode);
				// No Answer is started here, so nothing replies within the timeout and the code is
				// 4.
				Assert.False(lobjLink.SendCommand("AB", "", out lbytErrorCode, 1, 0, true));
				Assert.Equal(4, lbytErrorCode);
				// U+0100 does not fit in a byte, so the command fails with 255.
				Assert.False(lobjLink.SendCommand("AB", "\u0100", out lbytErrorCode, 1, 0, true));
				Assert.Equal(255, lbytErrorCode);
			});
		}

		[Fact]
		public void SetupCases()
		{
			byte lbytErrorCode;
			// Without Setup, both send methods fail with 0xAB. Setup fails for COM29, where no
			// line exists, while Setup(0) succeeds with a line on COM2.
			Assert.False(new clsInterProcIO().SendCommand("RS", "", out lbytErrorCode, 1, 0, true));
			Assert.Equal(0xAB, lbytErrorCode);
			Assert.False(new clsInterProcIO().SendBinaryCommand("RS", new byte[0], out lbytErrorCode, 1, 0, true));
			Assert.Equal(0xAB, lbytErrorCode);
			Assert.False(new clsInterProcIO().Setup(29));
			using (new NullModem(2))
				Link(0).Dispose();
		}

		[Fact]
		public void TrailingDataFollowsRsp()
		{
			OnLink(23, (lobjLine, lobjLink) =>
			{
				List<byte> lcolData = new List<byte>();
				lobjLink.EBinDataAvailable += pbytData => lcolData.Add(pbytData);
				byte lbytErrorCode;
				// Asks for 3 bytes after an RSP header that has no closing '>'. They arrive in two
				// chunks, and EBinDataAvailable fires once per byte.
				Answer(lobjLine, 7, "RSP\u0080<", "\u0001\u00ff", "\u0003");
				Assert.True(lobjLink.SendCommand("CT", "", out lbytErrorCode, 1, 3, true));
				Assert.Equal(128, lbytErrorCode);
				Assert.Equal(new byte[] { 1, 255, 3 }, lcolData);

				Answer(lobjLine, 7, "RSP\u0080<");
				// No bytes follow the header this time, so waiting for 3 ends in failure with code
				// 5.
				Assert.False(lobjLink.SendBinaryCommand("CT", new byte[0], out lbytErrorCode, 1, 3, true));
				Assert.Equal(5, lbytErrorCode);

				// timeout 0 means 10 s, for the data as well: data 1 s after the RSP is in time
				Task.Run(() => { lobjLine.ReceiveText(7); lobjLine.Send("RSP\u0080<"); Task.Delay(1000).Wait(); lobjLine.Send("\u0004"); });
				Assert.True(lobjLink.SendCommand("CT", "", out lbytErrorCode, 0, 1, true));
				Assert.Equal(128, lbytErrorCode);
			});
		}

		[Fact]
		public void BinaryCommandNoWaitSendAndResponse()
		{
			OnLink(24, (lobjLine, lobjLink) =>
			{
				byte lbytErrorCode;
				Task<string> lobjFar = Answer(lobjLine, 10, "RSP\u0080<>");
				Assert.True(lobjLink.SendBinaryCommand("BN", new byte[] { 0x80, 0xff, 1 }, out lbytErrorCode, 1, 0, true));
				Assert.Equal(128, lbytErrorCode);
				// The binary data goes out unchanged, so byte 0x80 appears as U+0080 in a 10-char
				// frame.
				Assert.Equal("CMDBN<\u0080\u00ff\u0001>", lobjFar.Result);

				// With wait false, the call returns true and 128 without any answer, and the frame
				// is still written.
				Assert.True(lobjLink.SendCommand("GO", "1", out lbytErrorCode, 1, 0, false));
				Assert.Equal(128, lbytErrorCode);
				Assert.Equal("CMDGO<1>", lobjLine.ReceiveText(8));

				Assert.True(lobjLink.SendResponse(128, "ok"));
				Assert.Equal("RSP\u0080<ok>", lobjLine.ReceiveText(8));
			});
		}

		[Fact]
		public void UnsolicitedStatusIsPublished()
		{
			OnLink(25, (lobjLine, lobjLink) =>
			{
				string lstrStatus = null;
				// The handler replies from inside the event, and that reply still reaches the
				// line.
				lobjLink.EStatusAvailable += pstrData => { lstrStatus = pstrData; lobjLink.SendResponse(128, pstrData); };
				lobjLine.Send("STA<run>");
				Assert.True(NullModem.WaitFor(() => lstrStatus == "run"));
				Assert.Equal("RSP\u0080<run>", lobjLine.ReceiveText(9));
			});
		}

		[Fact]
		public void DebugAndTraceLogTheCommand()
		{
			string lstrLogPath = Utility.LogPath;
			// Utility.LogPath is static, so it is pointed at a fresh temp directory and restored
			// in finally, after that directory is deleted.
			Utility.LogPath = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "logs" + Guid.NewGuid().ToString("N"))).FullName;
			try
			{
				OnLink(26, (lobjLine, lobjLink) =>
				{
					byte lbytErrorCode;
					lobjLink.Debug = true;
					lobjLink.Trace = true;
					Assert.True(lobjLink.SendCommand("RS", "12", out lbytErrorCode, 1, 0, false));
					// Debug writes the frame to the event log after a tab and "CMD - ", and Trace
					// writes it to the trace log after ">> ".
					Assert.Contains("\tCMD - CMDRS<12>", File.ReadAllText(Path.Combine(Utility.LogPath, "~Dalleno.CE.DeviceIO.event.log")));
					Assert.Contains("\t>> CMDRS<12>", File.ReadAllText(Path.Combine(Utility.LogPath, "~Dalleno.CE.DeviceIO.trace.log")));
				});
			}
			finally
			{
				Directory.Delete(Utility.LogPath, true);
				Utility.LogPath = lstrLogPath;
			}
		}
	}
}
