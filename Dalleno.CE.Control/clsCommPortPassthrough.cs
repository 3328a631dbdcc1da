/*
 * Bridges two serial ports. Open opens both, gives them the same timeouts and line settings, and
 * starts one listening thread per port. Each thread waits for received characters on its port and
 * copies the bytes it reads, unchanged, to the other port in 512-byte chunks; no events are raised
 * and nothing is decoded. Each direction has its own thread and buffer, with no gate between reads
 * and writes. Close makes both handles invalid, which ends both loops.
 */
using System;
using System.Threading;
using Dalleno.CE.DeviceIO;

namespace Dalleno.CE.Control
{
	public class clsCommPortPassthrough : System.IDisposable
	{
		/// <summary>
		/// Bytes read from PortNum1 are written to PortNum2 and the reverse; 1 and 3 open "COM1:"
		/// and "COM3:".
		/// </summary>
		public int PortNum1;
		public int PortNum2;
		/// <summary>
		/// Line settings applied identically to both ports by Open.
		/// </summary>
		public int BaudRate;
		public byte ByteSize;
		public byte Parity;
		public byte StopBits;
		public byte FlowControl;

		/// <summary>
		/// INVALID_HANDLE_VALUE while closed; each thread loop runs only while its own handle is
		/// valid.
		/// </summary>
		private int hComm1;
		private int hComm2;

		/// <summary>
		/// One buffer per direction, created on first read, so the two threads never share a
		/// buffer.
		/// </summary>
		private byte[] marrBufBytes1;
		private byte[] marrBufBytes2;

		private System.Threading.Thread ListeningThread1;
		private System.Threading.Thread ListeningThread2;



		#region Constructors / Destructors
		public clsCommPortPassthrough(int pintCom1, int pintCom2)
		{
			try
			{

				hComm1 = CEAPI.INVALID_HANDLE_VALUE;
				hComm2 = CEAPI.INVALID_HANDLE_VALUE;

				PortNum1 = pintCom1;
				PortNum2 = pintCom2;

				BaudRate = 115200;
				ByteSize = 8;
				Parity = 0;
				StopBits = 0;
				// Defaults to hardware flow control, unlike clsCommPort.
				FlowControl = (byte)enuFlowControl.Hardware;
			}
			catch(Exception ex)
			{
				Utility.LogError("clsCommPortPassthrough.Ctor", ex.Message);
			}
		}

		~clsCommPortPassthrough()
		{
			// A pair not closed by the caller is closed when the object is finalized.
			Dispose();
		}


		public void Dispose()
		{
			try
			{
				this.Close();
				marrBufBytes1 = null;
				marrBufBytes2 = null;
			}
			catch(Exception ex)
			{
				Utility.LogError("clsCommPortPassthrough.Dispose", ex.Message);
			}
		}



		#endregion

		public bool Opened
		{
			get
			{
				// True only when both ports are open.
				if((hComm1 == CEAPI.INVALID_HANDLE_VALUE) || (hComm2 == CEAPI.INVALID_HANDLE_VALUE))
					return false;
				else
					return true;
			}
		}

		public void Open()
		{
			try
			{
				hComm1 = CEAPI.CreateFile("COM" + PortNum1.ToString() + ":", CEAPI.GENERIC_READ | CEAPI.GENERIC_WRITE, 0, 0, 
					CEAPI.OPEN_EXISTING, 0, 0);
				// Nothing is open yet when port 1 fails, so it throws without closing.
				if(hComm1 == CEAPI.INVALID_HANDLE_VALUE)
				{
					throw new System.ApplicationException(Utility.GetGlobalString("Comm Port 1 Can Not Be Opened"));
				}

				hComm2 = CEAPI.CreateFile("COM" + PortNum2.ToString() + ":", CEAPI.GENERIC_READ | CEAPI.GENERIC_WRITE, 0, 0, 
					CEAPI.OPEN_EXISTING, 0, 0);
				if(hComm2 == CEAPI.INVALID_HANDLE_VALUE)
				{
					// Port 1 is already open here, so Close releases it before throwing.
					this.Close();
					throw new System.ApplicationException(Utility.GetGlobalString("Comm Port 2 Can Not Be Opened"));
				}

				// Reads return once the line has been quiet for 10 ms, so a short message is passed
				// on at once instead of waiting for a full buffer.
				CEAPI.COMMTIMEOUTS ctPorts = new CEAPI.COMMTIMEOUTS();
				// Timeouts are read from port 1 and the same values written to both, so port 2
				// also takes port 1's remaining timeout fields.
				CEAPI.GetCommTimeouts(hComm1, ref ctPorts);
				ctPorts.ReadIntervalTimeout = 10;
				ctPorts.ReadTotalTimeoutMultiplier = 1;
				ctPorts.ReadTotalTimeoutConstant = 10;
				CEAPI.SetCommTimeouts(hComm1, ref ctPorts);
				CEAPI.SetCommTimeouts(hComm2, ref ctPorts);
				
				// A failure on either port closes both.
				if(!SetPortSettings((uint)BaudRate, FlowControl, Parity, ByteSize, StopBits))
				{
					this.Close();
					throw new System.ApplicationException(Utility.GetGlobalString("Comm Ports Can Not Be Configured: ") + CEAPI.GetLastError().ToString());
				}				

				// One thread per direction, so traffic each way is forwarded independently.
				ListeningThread1 = new Thread(new ThreadStart(CommLoop1));
				ListeningThread1.Start();

				ListeningThread2 = new Thread(new ThreadStart(CommLoop2));
				ListeningThread2.Start();

				System.Threading.Thread.Sleep(1);
				
			}
			catch(Exception ex)
			{
				Utility.LogError("clsCommPortPassthrough.Open", ex.Message);
				throw new System.ApplicationException(ex.Message);
			}
		}
		
		/// <summary>
		/// Builds two DCBs with identical fields, using the same flow control rules as clsCommPort.
		/// </summary>
		unsafe private bool SetPortSettings(uint baudrate, byte flowControl, byte parity, byte databits, byte stopbits)

		{
			int iFlow, sFlow;
			CEAPI.DCB dcb1 = new CEAPI.DCB();
			dcb1.DCBlength = sizeof(CEAPI.DCB);
			dcb1.BaudRate = baudrate;
			dcb1.ByteSize = databits;
			dcb1.StopBits = stopbits;
			dcb1.Parity = parity;
			dcb1.fParity = (uint)(parity > 0 ? 1 : 0);
			dcb1.fBinary = dcb1.fDtrControl = dcb1.fTXContinueOnXoff = 1;
			iFlow=flowControl == (byte)enuFlowControl.Hardware   ? 1 : 0;
			// Abort-on-error stays off: nothing here calls ClearCommError, so one line error would
			// stop every later read and write.
			dcb1.fOutxCtsFlow = (uint) iFlow;
			sFlow =flowControl == (byte)enuFlowControl.XOnXOff ? 1 : 0;
			dcb1.fInX = dcb1.fOutX = (uint) sFlow;
			dcb1.fRtsControl =  (uint)(flowControl == (byte)enuFlowControl.Hardware ? 0x2 : 0x1);
			dcb1.XonLim = 2048;
			dcb1.XoffLim = 512;
			dcb1.XonChar = 17;
			dcb1.XoffChar = 19;
			
			//Configure the second port the same way.
			CEAPI.DCB dcb2 = new CEAPI.DCB();
			dcb2.DCBlength = sizeof(CEAPI.DCB);
			dcb2.BaudRate = baudrate;
			dcb2.ByteSize = databits;
			dcb2.StopBits = stopbits;
			dcb2.Parity = parity;
			dcb2.fParity = (uint)(parity > 0 ? 1 : 0);
			dcb2.fBinary = dcb2.fDtrControl = dcb2.fTXContinueOnXoff = 1;
			dcb2.fOutxCtsFlow = (uint) iFlow;
			dcb2.fInX = dcb2.fOutX = (uint) sFlow;
			dcb2.fRtsControl =  (uint)(flowControl == (byte)enuFlowControl.Hardware ? 0x2 : 0x1);
			dcb2.XonLim = 2048;
			dcb2.XoffLim = 512;
			dcb2.XonChar = 17;
			dcb2.XoffChar = 19;

			// && short-circuits: if port 1 fails, port 2 is not configured and false is returned.
			return (CEAPI.SetCommState(hComm1, ref dcb1) && CEAPI.SetCommState(hComm2, ref dcb2));
		}

		/// <summary>
		/// Drops each thread reference and closes each open handle; the finally sets both handles
		/// invalid even on failure, which ends both loops.
		/// </summary>
		public void Close()
		{
			try
			{
				if((hComm1 != CEAPI.INVALID_HANDLE_VALUE))
				{
					if(this.ListeningThread1 != null)
					{
						this.ListeningThread1 = null;
					}
					CEAPI.CloseHandle(hComm1);
				}

				if((hComm2 != CEAPI.INVALID_HANDLE_VALUE))
				{
					if(this.ListeningThread2 != null)
					{
						this.ListeningThread2 = null;
					}
					CEAPI.CloseHandle(hComm2);
				}
			}
			catch(Exception ex)
			{
				Utility.LogError("clsComportPassthrough.Close", ex.Message);
				hComm1 = CEAPI.INVALID_HANDLE_VALUE;
				hComm2 = CEAPI.INVALID_HANDLE_VALUE;
			}
			finally
			{
				hComm1 = CEAPI.INVALID_HANDLE_VALUE;
				hComm2 = CEAPI.INVALID_HANDLE_VALUE;
			}
		}


		/// <summary>
		/// Waits for events on port 1 and forwards data whenever characters arrive.
		/// </summary>
		private void CommLoop1()
		{
			int dwEvtMask = 0;
			CEAPI.OVERLAPPED ov = new CEAPI.OVERLAPPED();

			while(this.hComm1 != CEAPI.INVALID_HANDLE_VALUE)
			{
				// Transmit-empty is not in this mask; line-state events end the wait but are
				// otherwise ignored.
				CEAPI.SetCommMask(this.hComm1, CEAPI.EV_RXCHAR + CEAPI.EV_CTS + CEAPI.EV_DSR + CEAPI.EV_RLSD + CEAPI.EV_BREAK + CEAPI.EV_RING);
				dwEvtMask = 0;
			
				CEAPI.WaitCommEvent(this.hComm1, ref dwEvtMask, ref ov );

				if( (dwEvtMask & CEAPI.EV_RXCHAR) == CEAPI.EV_RXCHAR )
				{
					// The handle is checked again because Close may have run during the wait.
					if(hComm1 != CEAPI.INVALID_HANDLE_VALUE)
					{
						this.CheckComPort1();
					}
				}
			}
			Thread.Sleep(0);
		}

		/// <summary>
		/// Mirror of CommLoop1 for port 2.
		/// </summary>
		private void CommLoop2()
		{
			int dwEvtMask = 0;
			CEAPI.OVERLAPPED ov = new CEAPI.OVERLAPPED();

			while(this.hComm2 != CEAPI.INVALID_HANDLE_VALUE)
			{
				CEAPI.SetCommMask(this.hComm2, CEAPI.EV_RXCHAR + CEAPI.EV_CTS + CEAPI.EV_DSR + CEAPI.EV_RLSD + CEAPI.EV_BREAK + CEAPI.EV_RING);
				dwEvtMask = 0;
            
				CEAPI.WaitCommEvent(this.hComm2, ref dwEvtMask, ref ov );

				if( (dwEvtMask & CEAPI.EV_RXCHAR) == CEAPI.EV_RXCHAR )
				{
					if(hComm2 != CEAPI.INVALID_HANDLE_VALUE)
					{
						this.CheckComPort2();
					}
				}
			}
			Thread.Sleep(0);
		}

		/// <summary>
		/// Public; reads up to 512 bytes from port 1 and writes that many to port 2, without
		/// checking how many were written.
		/// </summary>
		public void CheckComPort1()
		{
			int cntBytes = 0;
			int Written = 0;

			try
			{
				if(hComm1 != CEAPI.INVALID_HANDLE_VALUE)
				{
					if(marrBufBytes1 == null)
					{
						marrBufBytes1 = new byte[512];
					}

					CEAPI.ReadFile(hComm1, marrBufBytes1, marrBufBytes1.Length, ref cntBytes, 0);

					// An empty read writes nothing.
					if(cntBytes > 0)
					{
						CEAPI.WriteFile(this.hComm2, marrBufBytes1, cntBytes, ref Written, 0);
					}

					// Repeats while a read fills the buffer; 1200 waiting bytes go over as 512,
					// 512 and 176.
					while(cntBytes >= marrBufBytes1.Length)
					{
						cntBytes = 0;
						CEAPI.ReadFile(hComm1, marrBufBytes1, marrBufBytes1.Length, ref cntBytes, 0);
						if(cntBytes > 0)
						{
							CEAPI.WriteFile(this.hComm2, marrBufBytes1, cntBytes, ref Written, 0);
						}
					}

				}
			}
			catch(Exception ex)
			{
				Utility.LogError("clsComportPassthrough.CheckComport1", ex.Message);
			}
		}

		/// <summary>
		/// Mirror of CheckComPort1, copying from port 2 to port 1.
		/// </summary>
		public void CheckComPort2()
		{
			int cntBytes = 0;
			int Written = 0;

			try
			{
				if(hComm2 != CEAPI.INVALID_HANDLE_VALUE)
				{
					if(marrBufBytes2 == null)
					{
						marrBufBytes2 = new byte[512];
					}

					CEAPI.ReadFile(hComm2, marrBufBytes2, marrBufBytes2.Length, ref cntBytes, 0);

					if(cntBytes > 0)
					{
						CEAPI.WriteFile(this.hComm1, marrBufBytes2, cntBytes, ref Written, 0);
					}

					// Same full-buffer rule as CheckComPort1, using the second buffer.
					while(cntBytes >= marrBufBytes2.Length)
					{
						cntBytes = 0;
						CEAPI.ReadFile(hComm2, marrBufBytes2, marrBufBytes2.Length, ref cntBytes, 0);
						if(cntBytes > 0)
						{
							CEAPI.WriteFile(this.hComm1, marrBufBytes2, cntBytes, ref Written, 0);
						}
					}
					

				}
			}
			catch(Exception ex)
			{
				Utility.LogError("clsComportPassthrough.CheckComport2", ex.Message);
			}
		}
	}
}
