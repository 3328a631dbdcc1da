/*
 * Wraps one serial port for text traffic. Open opens "COMn:", sets timeouts and line settings,
 * then starts a background thread running CommLoop. That thread waits for port events. A
 * transmit-empty event sets TxBufEmpty. Received characters raise the static EActivity and call
 * CheckComPort, which reads and decodes the bytes and raises EDataAvailable with the text. The
 * flag mblnCanRead is shared by the caller's writes and the thread's reads, and CommLoop waits on
 * it before reading. Close makes hComm invalid, which ends the loop; Open must come before Write.
 */
using System;
using System.Text;
using System.Threading;
using Dalleno.CE.Control;
using Dalleno.CE.DeviceIO;

namespace Dalleno.CE.Control
{
	public class clsCommPort : System.IDisposable
	{
		/// <summary>
		/// Port number n, used to build the device name "COMn:" in Open; a change takes effect only
		/// on the next Open.
		/// </summary>
		public int PortNum;
		/// <summary>
		/// BaudRate, ByteSize, Parity, StopBits and FlowControl are applied by Open through
		/// SetPortSettings; UpdateBaud is the only way shown to reapply them to an open port.
		/// </summary>
		public int BaudRate;
		public byte ByteSize;
		public byte Parity;
		public byte StopBits;
		public byte FlowControl;
		/// <summary>
		/// When true, Open logs an event and each write and read is copied to the trace log,
		/// prefixed "&gt;&gt;" for sent and "&lt;&lt;" for received.
		/// </summary>
		public bool TraceOn;
		/// <summary>
		/// Turns strings into bytes in Write(string) and creates the read decoder in Open;
		/// replacing it after Open leaves the old decoder in use for reads.
		/// </summary>
		public Encoding Encoding;
		/// <summary>
		/// Set false by any write that sends at least one byte, and back to true by a
		/// transmit-empty event in CommLoop or by Open.
		/// </summary>
		public bool TxBufEmpty;


		/// <summary>
		/// Handle from CreateFile; INVALID_HANDLE_VALUE means closed, and CommLoop keeps running
		/// only while it is valid.
		/// </summary>
		private int hComm;
		private byte[] marrBufBytes;
		private Decoder mobjDecoder;
		private System.Threading.Thread ListeningThread;
		/// <summary>
		/// Shared gate: a write or a read clears it while in progress, and CommLoop waits for it to
		/// be true before reading.
		/// </summary>
		private bool mblnCanRead;

		public delegate void CommPortHandler(string pstrData);
		/// <summary>
		/// Raised on the listening thread, not the caller's thread, with all text gathered in one
		/// CheckComPort pass.
		/// </summary>
		public event CommPortHandler EDataAvailable;

		public delegate void CommPortActivity();
		/// <summary>
		/// Static, so any instance's received characters raise it, before their data is read.
		/// </summary>
		public static event CommPortActivity EActivity;


		#region Constructors / Destructors
		public clsCommPort(int pintCom)
		{
			try
			{
				hComm = CEAPI.INVALID_HANDLE_VALUE;
				TraceOn = false;
				PortNum = pintCom;
				TxBufEmpty = true;

				BaudRate = 115200;
				ByteSize = 8;
				Parity = 0;
				StopBits = 0;
				FlowControl = (byte)enuFlowControl.XOnXOff;

				Encoding = new System.Text.UTF8Encoding();
				
			}
			catch(Exception ex)
			{
				Utility.LogError("clsComport.Ctor", ex.Message);
			}
		}

		~clsCommPort()
		{
			Dispose();
		}


		public void Dispose()
		{
			try
			{
				this.Close();
				this.marrBufBytes = null;
			}
			catch(Exception ex)
			{
				Utility.LogError("clsComport.Dispose", ex.Message);
			}
		}

		#endregion

		public bool Opened
		{
			get
			{
				if(hComm==CEAPI.INVALID_HANDLE_VALUE)
					return false;
				else
					return true;
			}
		}

		public void Open()
		{
			try
			{
				CEAPI.COMMTIMEOUTS ctPorts = new CEAPI.COMMTIMEOUTS();

				if(TraceOn)
				{
					Utility.LogEvent("Opening COM" + PortNum.ToString() + ":");
				}
				// For example, PortNum 2 gives "COM2:"; share mode 0 asks for exclusive access to
				// the port.
				hComm = CEAPI.CreateFile("COM" + PortNum.ToString() + ":", CEAPI.GENERIC_READ | CEAPI.GENERIC_WRITE, 0, 0, 
				    CEAPI.OPEN_EXISTING, 0, 0);
				if(hComm == CEAPI.INVALID_HANDLE_VALUE)
				{
					throw new System.ApplicationException(Utility.GetGlobalString("Comm Port Can Not Be Opened"));
				}

				
				// Starts from the port's current timeouts, so only the fields set below change.
				CEAPI.GetCommTimeouts(hComm, ref ctPorts);
				// Reads return once the line has been quiet for 10 ms, so short messages are not
				// held back until the 1024-byte buffer is full.
				ctPorts.ReadIntervalTimeout = 10;
				// A read may take 1 ms per requested byte plus 10 ms in all, about 1034 ms for a
				// 1024-byte read.
				ctPorts.ReadTotalTimeoutMultiplier = 1;
				ctPorts.ReadTotalTimeoutConstant = 10;
				// A write of N bytes may take up to 5*N + 2000 ms; 100 bytes allows 2500 ms.
				ctPorts.WriteTotalTimeoutMultiplier = 5;
				ctPorts.WriteTotalTimeoutConstant = 2000;

				// A timeout failure is only logged; the port stays open with its previous
				// timeouts.
				if(!CEAPI.SetCommTimeouts(hComm, ref ctPorts)) 
				{
					Utility.LogError("clsComport.Open", "SetCommTimeouts failed.");
				}


				// A settings failure closes the handle before throwing, so Opened is false
				// afterwards.
				if(!SetPortSettings((uint)BaudRate, FlowControl, Parity, ByteSize, StopBits))
				{
					this.Close();
					throw new System.ApplicationException(Utility.GetGlobalString("Comm Port Can Not Be Configured: ") + CEAPI.GetLastError().ToString());
				}
				
				// One decoder for the port's whole stream keeps a character split across reads whole.
				mobjDecoder = Encoding.GetDecoder();
				ListeningThread = new Thread(new ThreadStart(CommLoop));
				ListeningThread.Start();

				// Give the CommLoop_thread time to be assigned to its own processor
				Thread.Sleep(1);
				mblnCanRead = true;
				TxBufEmpty = true;
			}
			catch(Exception ex)
			{
				// Every failure, including those thrown above, is logged and rethrown as a new
				// ApplicationException carrying only the message.
				Utility.LogError("clsComport.Open", ex.Message);
				throw new System.ApplicationException(ex.Message);
			}
		}
		
		/// <summary>
		/// Hardware flow control turns on CTS output flow and RTS handshaking (2); XOnXOff turns on
		/// XON/XOFF both ways; any other value leaves RTS on (1) with no flow control.
		/// </summary>
		unsafe private bool SetPortSettings(uint baudrate, byte flowControl, byte parity, byte databits, byte stopbits)
		{
			int iFlow, sFlow;
			CEAPI.DCB dcb = new CEAPI.DCB();
			dcb.DCBlength = sizeof(CEAPI.DCB);
			dcb.BaudRate = baudrate;
			dcb.ByteSize = databits;
			dcb.StopBits = stopbits;
			dcb.Parity = parity;
			// Parity checking is enabled for any nonzero parity value.
			dcb.fParity = (uint)(parity > 0 ? 1 : 0);
			dcb.fBinary = dcb.fDtrControl = dcb.fTXContinueOnXoff = 1;
			iFlow=flowControl == (byte)enuFlowControl.Hardware   ? 1 : 0;
			// Abort-on-error stays off: nothing here calls ClearCommError.
			dcb.fOutxCtsFlow = (uint) iFlow;
			sFlow =flowControl == (byte)enuFlowControl.XOnXOff ? 1 : 0;
			dcb.fInX = dcb.fOutX = (uint) sFlow;
			dcb.fRtsControl =  (uint)(flowControl == (byte)enuFlowControl.Hardware ? 0x2 : 0x1);
			dcb.XonLim = 2048;
			dcb.XoffLim = 512;
			// 17 and 19 are the ASCII DC1 and DC3 codes used as XON and XOFF.
			dcb.XonChar = 17;
			dcb.XoffChar = 19;
			return(CEAPI.SetCommState(hComm, ref dcb));
		}

		/// <summary>
		/// Updates the baud rate in use without closing and opening the port.  Returns true if successful.
		/// </summary>
		public bool UpdateBaud(int pintBaud)
		{
			// On a closed port it returns false and BaudRate keeps its old value.
			if(this.hComm != CEAPI.INVALID_HANDLE_VALUE)
			{
				this.BaudRate = pintBaud;
				return(this.SetPortSettings((uint)this.BaudRate, this.FlowControl, this.Parity, this.ByteSize, this.StopBits));
			}
			else
			{
				return false;
			}
		}

		public void Close()
		{
			try
			{
				try
				{
					// Clearing the gate and then invalidating hComm lets CommLoop leave its loop
					// at its next check; the thread reference is dropped without waiting for the
					// thread.
					mblnCanRead = false;
					if(hComm != CEAPI.INVALID_HANDLE_VALUE)
					{
						if(this.ListeningThread != null)
						{
							this.ListeningThread = null;
						}
						System.Threading.Thread.Sleep(5);
						CEAPI.CloseHandle(hComm);
					}
				}
				finally
				{
					// The finally makes hComm invalid even if CloseHandle throws, so Opened
					// reports false.
					hComm = CEAPI.INVALID_HANDLE_VALUE;
				}
			}
			catch(Exception ex)
			{
				Utility.LogError("clsComport.Close", ex.Message);
				hComm = CEAPI.INVALID_HANDLE_VALUE;
			}
		}


		/// <summary>
		/// Writes in one WriteFile call and returns true when at least one byte was written, which
		/// may be fewer than all; on a closed port the thrown exception is caught and logged and
		/// false is returned.
		/// </summary>
		public bool Write(string pstrData)
		{
			try
			{

				if(this.hComm != CEAPI.INVALID_HANDLE_VALUE)
				{
					// With the gate cleared, CommLoop waits and does not read during the write.
					this.mblnCanRead = false;

					int Written = 0;
					byte[] arrBytes = Encoding.GetBytes(pstrData);
					CEAPI.WriteFile(hComm, arrBytes, arrBytes.Length, ref Written, 0);
					this.TxBufEmpty = (Written > 0 ? false : true);
					this.mblnCanRead = true;									
					if(TraceOn)
					{
						if(Written > 0)
						{
							Utility.LogTrace(">>" + pstrData);
						}
						else
						{
							Utility.LogTrace("***>>Failed***");
						}
					}
					return (Written > 0);
				}
				else
					throw new System.ApplicationException(Utility.GetGlobalString("Comm Port Not Open"));
			}
			catch (Exception ex)
			{
				Utility.LogError("clsComport.Write", ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Null data returns false without logging; trace output shows the bytes as ASCII.
		/// </summary>
		public bool Write(byte[] parrData)
		{
			try
			{
				if(parrData == null)
				{
					return false;
				}
				
				if(this.hComm != CEAPI.INVALID_HANDLE_VALUE)
				{
					this.mblnCanRead = false;
					int Written = 0;

					CEAPI.WriteFile(hComm, parrData, parrData.Length, ref Written, 0);
					this.TxBufEmpty = (Written > 0 ? false : true);
					this.mblnCanRead = true;									

					if(TraceOn)
					{
						if(Written > 0)
						{
							Utility.LogTrace(">>" + System.Text.Encoding.ASCII.GetString(parrData, 0, parrData.Length));
						}
						else
						{
							Utility.LogTrace("***>>Failed***");
						}
					}
					return (Written > 0);
				}
				else
					throw new System.ApplicationException(Utility.GetGlobalString("Comm Port Not Open"));
			}
			catch (Exception ex)
			{
				Utility.LogError("clsComport.Write", ex.Message);
				return false;
			}

		}


		/// <summary>
		/// This thread's job is to wait for User Data to need processing, then raise the 
		/// event that requests data from the user, process it, and take care of it.
		/// 
		/// Then, if more data is available from the driver, try to to process it (through the user).
		/// </summary>
		private void CommLoop()
		{
			int dwEvtMask = 0;
			CEAPI.OVERLAPPED ov = new CEAPI.OVERLAPPED();

			while(this.hComm != CEAPI.INVALID_HANDLE_VALUE)
			{
				// The mask is set again before every wait; CTS, DSR, RLSD, break and ring end the
				// wait but are otherwise ignored.
				CEAPI.SetCommMask(this.hComm, CEAPI.EV_RXCHAR + CEAPI.EV_TXEMPTY + CEAPI.EV_CTS + CEAPI.EV_DSR + CEAPI.EV_RLSD + CEAPI.EV_BREAK + CEAPI.EV_RING);
				dwEvtMask = 0;
			
				// Blocks this thread until a masked event occurs; dwEvtMask then holds the events
				// seen.
				CEAPI.WaitCommEvent(this.hComm, ref dwEvtMask, ref ov );
				
				// Both events can come in one wait. Transmit-empty is taken first, so a reply
				// written by a data handler below leaves TxBufEmpty false.
				if( (dwEvtMask & CEAPI.EV_TXEMPTY) == CEAPI.EV_TXEMPTY )
				{
					TxBufEmpty = true;	
				}
				if( (dwEvtMask & CEAPI.EV_RXCHAR) == CEAPI.EV_RXCHAR && (hComm != CEAPI.INVALID_HANDLE_VALUE) )
				{
					//raise activity event
					if(EActivity != null)
						EActivity();

					// Spins without sleeping until no write or read holds the gate, or the port
					// closes.
					while(!mblnCanRead && (hComm != CEAPI.INVALID_HANDLE_VALUE))
					{

					}
					CheckComPort();
				}
			}
			Thread.Sleep(0);
		}



		/// <summary>
		/// Public, so it can also be called directly; it reads only when the port is open and the
		/// gate is free, and otherwise only logs the reason.
		/// </summary>
		public void CheckComPort()
		{
			try
			{
                
				if(hComm != CEAPI.INVALID_HANDLE_VALUE && mblnCanRead)
				{
					string retStr = "";
					string thisRead = "";

					this.mblnCanRead = false;
 
					int cntBytes = 0;
					if(marrBufBytes == null)
					{
						marrBufBytes = new byte[1024];
					}

					// Reads up to 1024 bytes; the 10 ms interval timeout returns whatever arrived
					// before the line went quiet.
					CEAPI.ReadFile(hComm, marrBufBytes, marrBufBytes.Length, ref cntBytes, 0);
					// The decoder holds back the start of a character split across two reads
					// until the rest arrives.
					char[] arrChars = new char[Encoding.GetMaxCharCount(marrBufBytes.Length)];
					thisRead = new string(arrChars, 0, mobjDecoder.GetChars(marrBufBytes, 0, cntBytes, arrChars, 0));
					if(TraceOn)
					{
						Utility.LogTrace("<<" + thisRead);
					}
					retStr = thisRead;
					// A full buffer means more may be waiting, so reads repeat until one is short;
					// 2500 bytes arrive as 1024, 1024 and 452.
					while(cntBytes >= marrBufBytes.Length)
					{

						cntBytes = 0;
						CEAPI.ReadFile(hComm, marrBufBytes, marrBufBytes.Length, ref cntBytes, 0);
						thisRead = new string(arrChars, 0, mobjDecoder.GetChars(marrBufBytes, 0, cntBytes, arrChars, 0));

						if(TraceOn)
						{
							Utility.LogTrace("<<" + thisRead);
						}

						retStr = retStr + thisRead;
					}

					// Handlers run on the listening thread before the gate is reopened.
					if(EDataAvailable != null)
					{
						EDataAvailable(retStr);
					}
	
					this.mblnCanRead = true;
				}
				else if(hComm == CEAPI.INVALID_HANDLE_VALUE)
				{
					Utility.LogEvent("ComPort: COM" + PortNum.ToString() + " has an invalid handle.");
				}
				else if(!mblnCanRead)
				{
					Utility.LogEvent("ComPort: CheckComPort but mblnCanRead false.");
				}
			}
			catch(Exception ex)
			{
				Utility.LogError("clsComport.CheckComport", ex.Message);
				// The gate is reopened after an error so later events can still be read.
				this.mblnCanRead = true;
			}
		}
		
	}
}
