using System.Collections.Generic;
using System.IO;
using System.Text;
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
		/// reads the frame the link sends, then answers it
		/// </summary>
		static Task<string> Answer(NullModem pobjLine, int pintFrameLength, params string[] parrAnswers)
		{
			return Task.Run(() =>
			{
				string lstrFrame = pobjLine.ReceiveText(pintFrameLength);
				foreach (string lstrAnswer in parrAnswers)
				{
					Task.Delay(50).Wait();
					pobjLine.Send(lstrAnswer);
				}
				return lstrFrame;
			});
		}

		[Fact]
		public async Task CommandAnsweredWithRsp128()
		{
			using (NullModem lobjLine = new NullModem(21))
			{
				clsInterProcIO lobjLink = Link(21);
				List<string> lcolResponses = new List<string>();
				lobjLink.EResponseAvailable += (pintEC, pstrData) => lcolResponses.Add(pintEC + ":" + pstrData);
				byte lbytErrorCode;
				try
				{
					Task<string> lobjFar = Answer(lobjLine, 9, "RSP\u0080<12>");
					Assert.True(lobjLink.SendCommand("RS", "12", out lbytErrorCode, 1, 0, true));
					Assert.Equal(128, lbytErrorCode);
					Assert.Equal("CMDRS<12>", await lobjFar);
					Assert.Equal(new[] { "128:12" }, lcolResponses);
				}
				finally
				{
					lobjLink.Dispose();
				}
			}
		}

		[Fact]
		public void ErrorCodesForAbortOtherCodesAndNoAnswer()
		{
			using (NullModem lobjLine = new NullModem(22))
			{
				clsInterProcIO lobjLink = Link(22);
				byte lbytErrorCode;
				try
				{
					Answer(lobjLine, 7, "RSP&<>");
					Assert.False(lobjLink.SendCommand("AB", "", out lbytErrorCode, 1, 0, true));
					Assert.Equal(38, lbytErrorCode);
					Answer(lobjLine, 7, "RSPA<>");
					Assert.False(lobjLink.SendCommand("AB", "", out lbytErrorCode, 1, 0, true));
					Assert.Equal(255, lbytErrorCode);
					Assert.False(lobjLink.SendCommand("AB", "", out lbytErrorCode, 1, 0, true));
					Assert.Equal(4, lbytErrorCode);
					Assert.False(lobjLink.SendCommand("AB", "\u0100", out lbytErrorCode, 1, 0, true));
					Assert.Equal(255, lbytErrorCode);
				}
				finally
				{
					lobjLink.Dispose();
				}
			}
		}

		[Fact]
		public void SetupCases()
		{
			byte lbytErrorCode;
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
			using (NullModem lobjLine = new NullModem(23))
			{
				clsInterProcIO lobjLink = Link(23);
				List<byte> lcolData = new List<byte>();
				lobjLink.EBinDataAvailable += pbytData => lcolData.Add(pbytData);
				byte lbytErrorCode;
				try
				{
					Answer(lobjLine, 7, "RSP\u0080<", "\u0001\u00ff", "\u0003");
					Assert.True(lobjLink.SendCommand("CT", "", out lbytErrorCode, 1, 3, true));
					Assert.Equal(128, lbytErrorCode);
					Assert.Equal(new byte[] { 1, 255, 3 }, lcolData);

					Answer(lobjLine, 7, "RSP\u0080<");
					Assert.False(lobjLink.SendBinaryCommand("CT", new byte[0], out lbytErrorCode, 1, 3, true));
					Assert.Equal(5, lbytErrorCode);
				}
				finally
				{
					lobjLink.Dispose();
				}
			}
		}

		[Fact]
		public async Task BinaryCommandNoWaitSendAndResponse()
		{
			using (NullModem lobjLine = new NullModem(24))
			{
				clsInterProcIO lobjLink = Link(24);
				byte lbytErrorCode;
				try
				{
					Task<string> lobjFar = Answer(lobjLine, 10, "RSP\u0080<>");
					Assert.True(lobjLink.SendBinaryCommand("BN", new byte[] { 0x80, 0xff, 1 }, out lbytErrorCode, 1, 0, true));
					Assert.Equal(128, lbytErrorCode);
					Assert.Equal("CMDBN<\u0080\u00ff\u0001>", await lobjFar);

					Assert.True(lobjLink.SendCommand("GO", "1", out lbytErrorCode, 1, 0, false));
					Assert.Equal(128, lbytErrorCode);
					Assert.Equal("CMDGO<1>", lobjLine.ReceiveText(8));

					Assert.True(lobjLink.SendResponse(128, "ok"));
					Assert.Equal("RSP\u0080<ok>", lobjLine.ReceiveText(8));
				}
				finally
				{
					lobjLink.Dispose();
				}
			}
		}

		[Fact]
		public void UnsolicitedStatusIsPublished()
		{
			using (NullModem lobjLine = new NullModem(25))
			{
				clsInterProcIO lobjLink = Link(25);
				string lstrStatus = null;
				lobjLink.EStatusAvailable += pstrData => lstrStatus = pstrData;
				try
				{
					lobjLine.Send("STA<run>");
					Assert.True(NullModem.WaitFor(() => lstrStatus == "run"));
				}
				finally
				{
					lobjLink.Dispose();
				}
			}
		}

		[Fact]
		public void DebugAndTraceLogTheCommand()
		{
			string lstrLogPath = Utility.LogPath;
			Utility.LogPath = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "logs" + System.Guid.NewGuid().ToString("N"))).FullName;
			using (NullModem lobjLine = new NullModem(26))
			{
				clsInterProcIO lobjLink = Link(26);
				byte lbytErrorCode;
				try
				{
					lobjLink.Debug = true;
					lobjLink.Trace = true;
					Assert.True(lobjLink.SendCommand("RS", "12", out lbytErrorCode, 1, 0, false));
					Assert.Contains("\tCMD - CMDRS<12>", File.ReadAllText(Path.Combine(Utility.LogPath, "~Dalleno.CE.DeviceIO.event.log")));
					Assert.Contains("\t>> CMDRS<12>", File.ReadAllText(Path.Combine(Utility.LogPath, "~Dalleno.CE.DeviceIO.trace.log")));
				}
				finally
				{
					lobjLink.Dispose();
					Directory.Delete(Utility.LogPath, true);
					Utility.LogPath = lstrLogPath;
				}
			}
		}
	}
}
