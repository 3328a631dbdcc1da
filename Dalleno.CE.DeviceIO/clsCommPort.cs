/*
 * Wraps one Windows CE serial port. Open gets a handle for "COMn:", sets timeouts and line
 * settings, then starts a listener thread running CommLoop. CommLoop waits for comm events, and on
 * received characters CheckComPort reads the port into a synchronized byte list and raises
 * EDataAvailable. Callers inspect or drain that list with BufferContains, ReadBuffer,
 * ReadByteFromBuffer, ReadSTA and ReadRSP. The listener and Write share the mblnCanRead flag so
 * that only one of them is in ReadFile or WriteFile at a time. Setting hComm to
 * INVALID_HANDLE_VALUE is what ends the listener loop.
 */
using System;
namespace Dalleno.CE.DeviceIO
{
	/// <summary>
	/// Summary description for clsCommPort.
	/// </summary>
	public class clsCommPort : IDisposable
	{
		#region "Notification Event Declarations"
		public delegate void CommPortHandler();
		/// <summary>
		/// Raised by CheckComPort on the listener thread after a read leaves the buffer non-empty,
		/// so handlers run on that thread and not on the caller's.
		/// </summary>
		public event CommPortHandler EDataAvailable;
		public delegate void CommPortActivity();
		/// <summary>
		/// Static, so one subscription hears every port instance; raised on each received-character
		/// event before the port is read.
		/// </summary>
		public static event CommPortActivity EActivity;
		#endregion //"Notification Event Declarations"
		#region "Properties"
		/// <summary>
		/// These settings reach the hardware only when Open or UpdateBaud calls SetPortSettings;
		/// changing them on an open port does nothing until then.
		/// </summary>
		public int PortNum;
		public int BaudRate;
		public byte ByteSize;
		public byte Parity;
		/// <summary>
		/// Passed straight into the DCB, where 0 means one stop bit; Parity 0 likewise means no
		/// parity.
		/// </summary>
		public byte StopBits;
		public byte FlowControl;
		public bool TraceOn;
		#endregion //"Properties"
		#region "Local Fields"
		/// <summary>
		/// INVALID_HANDLE_VALUE (-1) means closed; Opened, CommLoop, Write and CheckComPort all
		/// test it before touching the port.
		/// </summary>
		private int hComm;
		/// <summary>
		/// 1024-byte scratch array for ReadFile, created on the first read and reused afterwards.
		/// </summary>
		private byte[] marrBufBytes;
		private System.Collections.ArrayList mcolDataInBuffer;
		/// <summary>
		/// Read position for ReadByteFromBuffer; ClearBuffer resets it to 0 and ReadRSPOnly moves
		/// it past an RSP header.
		/// </summary>
		private int mintBufferPointer;
		private System.Threading.Thread ListeningThread;
		/// <summary>
		/// False while a write or read holds the port, and false until Open finishes, so the
		/// listener spins until the port is ready.
		/// </summary>
		private bool mblnCanRead;
		#endregion //"Local Fields"
		#region "Constructors/Destructor"
		/// <summary>
		/// Only stores defaults and touches no hardware; any exception is logged rather than
		/// thrown.
		/// </summary>
		public clsCommPort(int pintCom)
		{
			try
			{
				hComm = CEAPI.INVALID_HANDLE_VALUE;
				TraceOn = false;
				// Synchronized, since the listener thread adds while callers read and clear.
				mcolDataInBuffer = System.Collections.ArrayList.Synchronized(new System.Collections.ArrayList());	//global def
				mintBufferPointer = 0;
				PortNum = pintCom;
				BaudRate = 9600;
				ByteSize = 8;
				Parity = 0;
				StopBits = 0;
				FlowControl = (byte)enuFlowControl.None;
			}
			catch(Exception e)
			{
				Utility.LogError("clsComport.Ctor", e.Message);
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
				Close();
				mcolDataInBuffer = null;
				marrBufBytes = null;
			}
			catch(Exception e)
			{
				Utility.LogError("clsComport.Dispose", e.Message);
			}
		}
		#endregion //"Constructors/Destructor"
		#region "Public Access Methods"
		public bool Opened
		{
			get{ return(hComm != CEAPI.INVALID_HANDLE_VALUE);}
		}
		/// <summary>
		/// Returns the live, synchronized list, not a copy; the listener thread may append to it
		/// while the caller reads.
		/// </summary>
		public System.Collections.ArrayList Buffer
		{
			get{return mcolDataInBuffer;}
		}
		/// <summary>
		/// Any failure is logged and rethrown as an ApplicationException carrying only the message.
		/// </summary>
		public void Open()
		{
			try
			{
				CEAPI.COMMTIMEOUTS commtimeLocal = new CEAPI.COMMTIMEOUTS();
				if(TraceOn)
				{
					Utility.LogEvent("Opening COM" + PortNum.ToString() + ":");
				}
				hComm = CEAPI.CreateFile("COM" + PortNum.ToString() + ":", CEAPI.GENERIC_READ | CEAPI.GENERIC_WRITE, 0, 0, CEAPI.OPEN_EXISTING, 0, 0);
				if (CEAPI.INVALID_HANDLE_VALUE == hComm)
				{
					throw(new ApplicationException("COM" + PortNum.ToString() + " can not be opened."));
				}
				// With these values a read waits at most 1 ms per requested byte plus 10 ms, so a
				// 1024-byte ReadFile gives up after about 1034 ms, or sooner once 10 ms pass
				// between bytes.
				CEAPI.GetCommTimeouts(hComm, ref commtimeLocal);
				commtimeLocal.ReadIntervalTimeout = 10; //changed from 1 to 10
				commtimeLocal.ReadTotalTimeoutMultiplier = 1;
				commtimeLocal.ReadTotalTimeoutConstant = 10; //changed from 1 to 10
				commtimeLocal.WriteTotalTimeoutMultiplier = 5;
				commtimeLocal.WriteTotalTimeoutConstant = 2000; //doesnt seem to be used
				// A failed timeout update is only logged; opening continues with whatever timeouts
				// the driver had.
				if (CEAPI.SetCommTimeouts(hComm, ref commtimeLocal) == false)
				{
					Utility.LogError("clsComport.Open", "SetCommTimeouts failed.");
				}
				if(SetPortSettings((uint)this.BaudRate, this.FlowControl, this.Parity, this.ByteSize, this.StopBits) == false)
				{
					// The handle is closed before throwing, so a failed configuration leaves the
					// port reported as not Opened.
					Close();
					throw(new ApplicationException(Utility.GetGlobalString("Comm Port Can Not Be Configured: ") + CEAPI.GetLastError().ToString()));
				}
				ListeningThread = new System.Threading.Thread(new System.Threading.ThreadStart(CommLoop));
				// Cleared before the listener starts so bytes left from an earlier session are not
				// mixed with new ones.
				ClearBuffer();
				ListeningThread.Start();
				System.Threading.Thread.Sleep(1);
				// Set last; until here the listener thread spins in CommLoop and the Write methods
				// spin as well.
				mblnCanRead = true;
			}
			catch(Exception e)
			{
				Utility.LogError("clsComport.Open", e.Message);
				throw(new ApplicationException(e.Message));
			}
		}
		/// <summary>
		/// Builds a fresh DCB rather than one read by GetCommState, so every field not set here
		/// goes to the driver as zero. Requires unsafe code for sizeof.
		/// </summary>
		private unsafe bool SetPortSettings(uint baudrate, byte flowControl, byte parity, byte databits, byte stopbits)
		{
				CEAPI.DCB dcbLocal = new CEAPI.DCB();
				dcbLocal.DCBlength = sizeof(CEAPI.DCB); //not sure if size of entire struct works or just size of DCB
				dcbLocal.BaudRate = baudrate;
				dcbLocal.ByteSize = databits;
				dcbLocal.StopBits = stopbits;
				dcbLocal.Parity = parity;
				// Parity checking is enabled whenever any parity mode other than 0 is chosen.
				dcbLocal.fParity = (uint)(parity>0?1:0);
				dcbLocal.fBinary = 1;
				dcbLocal.fDtrControl = 1;
				dcbLocal.fTXContinueOnXoff = 1;
				// Abort-on-error stays off: nothing here calls ClearCommError.
				dcbLocal.fOutxCtsFlow = (uint)(flowControl==(byte)enuFlowControl.Hardware?1:0);
				dcbLocal.fInX = dcbLocal.fOutX = (uint)(flowControl==(byte)enuFlowControl.XOnXOff?1:0);
				dcbLocal.fRtsControl = (uint)(flowControl==(byte)enuFlowControl.Hardware?2:1);
				dcbLocal.XonLim = 2048;
				dcbLocal.XoffLim = 512;
				// Standard ASCII XON and XOFF control codes.
				dcbLocal.XonChar = 17;
				dcbLocal.XoffChar = 19;
				return CEAPI.SetCommState(hComm, ref dcbLocal);
		}
		/// <summary>
		/// Stores the new rate only while the port is open; when closed it returns false and
		/// BaudRate keeps its old value. All other settings are reapplied from the fields.
		/// </summary>
		public bool UpdateBaud(int pintBaud)
		{
			if(hComm != CEAPI.INVALID_HANDLE_VALUE)
			{
				this.BaudRate = pintBaud;
				return (this.SetPortSettings((uint)this.BaudRate, this.FlowControl, this.Parity, this.ByteSize, this.StopBits));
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
					// Cleared first so Write and CheckComPort stop starting new port operations.
					mblnCanRead = false;	//block any pending writes
					if(hComm != CEAPI.INVALID_HANDLE_VALUE)
					{
						if(ListeningThread != null)
						{
							ListeningThread = null;
						}
						CEAPI.CloseHandle(hComm);
					}
				}
				finally
				{
					// In a finally so the handle is marked closed and the buffer emptied even if
					// CloseHandle throws; CommLoop's loop test then sees the closed handle.
					hComm = CEAPI.INVALID_HANDLE_VALUE;
					this.ClearBuffer();
				}
			}
			catch(Exception e)
			{
				Utility.LogError("clsComport.Close", e.Message);
				hComm = CEAPI.INVALID_HANDLE_VALUE;
			}
		}        
		//returns the position that characterset begins
		public int BufferContains(string pstrText, int pintLength)
		{
			try
			{
				if(mcolDataInBuffer.Count < pintLength)
				{
					return -1;
				}
				if(pstrText == "")	//just want to know if we have collected number of bytes
				{
					if(mcolDataInBuffer.Count >= pintLength)
					{
						return 0;
					}
					else
					{
						return -1;
					}
				}
				else
				{
					int intStringBegin;
					string strBuffer = Utility.ByteArrayToString(mcolDataInBuffer, 0);
					intStringBegin = strBuffer.LastIndexOf(pstrText);
					if(intStringBegin > -1)
					{
						if(strBuffer.Length >= intStringBegin + pintLength)
						{
							return intStringBegin;
						}
						else
						{	//we havent gotten all the data yet
							return -1;
						}
					}
					else
					{
						return -1;
					}
				}
			}
			catch(Exception e)
			{
				Utility.LogError("clsComport.BufferContains", e.Message);
				return -1;
			}
		}
		//check characterset for CR's, valid only when data length is unknown
		public int BufferContains(string pstrText, int pintLength, bool pblnCheckCR)
		{
			try
			{
				if(mcolDataInBuffer.Count < pintLength)
				{
					return -1;
				}
				if(pstrText == "")	//just want to know if we have collected number of bytes
				{
					if(mcolDataInBuffer.Count >= pintLength)
					{
						return 0;
					}
					else
					{
						return -1;
					}
				}
				else
				{
					int intStringBegin;
					string strBuffer = Utility.ByteArrayToString(mcolDataInBuffer, 0);
					intStringBegin = strBuffer.LastIndexOf(pstrText);
					if(intStringBegin > -1)
					{
						if(strBuffer.Length >= intStringBegin + pintLength)
						{
							if(pblnCheckCR)
							{
								return -1;
							}
							else
							{
								return intStringBegin;
							}
						}
						else
						{	//we havent gotten all the data yet
							return -1;
						}
					}
					else
					{
						return -1;
					}
				}
			}
			catch(Exception e)
			{
				Utility.LogError("clsComport.BufferContains", e.Message);
				return -1;
			}
		}
		/// <summary>
		/// An out-of-range index is logged and returns 0, which a caller cannot tell apart from a
		/// stored zero byte.
		/// </summary>
		public byte BufferPeek(int pintIndex)
		{
			try
			{
				return (byte)mcolDataInBuffer[pintIndex];
			}
			catch(Exception e)
			{
				Utility.LogError("clsComport.BufferPeek", e.Message);
				return 0;
			}
		}
		/// <summary>
		/// Null-checked because Dispose sets the list to null.
		/// </summary>
		public void ClearBuffer()
		{
			if(mcolDataInBuffer != null)
			{
				mcolDataInBuffer.Clear();
			}
			mintBufferPointer = 0;
		}
		public int BufferSize
		{
			get{return mcolDataInBuffer.Count;}
		}
		/// <summary>
		/// Reads without removing; the byte stays in the list and only mintBufferPointer moves.
		/// </summary>
		public bool ReadByteFromBuffer(out byte pbytDatabyte)
		{
			if((mcolDataInBuffer.Count > 0) && (mintBufferPointer < mcolDataInBuffer.Count))
			{
				pbytDatabyte = (byte)this.mcolDataInBuffer[mintBufferPointer];
				mintBufferPointer++;
				return true;
			}
			pbytDatabyte = 0;
			return false;
		}
		/// <summary>
		/// Copies and then removes the bytes. A count of 0 or less, or one above Count, means "take
		/// Count bytes", so ReadBuffer(0, 0) on 10 bytes returns all 10 and empties the list. If
		/// the range runs past the end, the copy throws and null is returned after logging.
		/// </summary>
		public byte[] ReadBuffer(int pintFrom, int pintNumber)
		{
			try
			{
				if((pintNumber <= 0)||(pintNumber > mcolDataInBuffer.Count))
				{
					pintNumber = mcolDataInBuffer.Count;
				}
				byte[] bytArray = new byte[pintNumber];
				mcolDataInBuffer.CopyTo(pintFrom, bytArray, 0, pintNumber);
				mcolDataInBuffer.RemoveRange(pintFrom, pintNumber);
				return bytArray;
			}
			catch(Exception e)
			{
				Utility.LogError("clsComport.ReadBuffer", e.Message + " (pintFrom=" + pintFrom.ToString() + ", pintNumber=" + pintNumber.ToString() + ")");
				return null;
			}
		}
		/// <summary>
		/// Needs at least 6 bytes. Starting at the last "STA", every '&lt;' moves the start, and
		/// the first '&gt;' after a '&lt;' ends the payload. For "STA&lt;ok&gt;", the start becomes
		/// 4 and the end 5, giving "ok". On success the whole buffer is cleared.
		/// </summary>
		public string ReadSTA()
		{
			try
			{
				if(mcolDataInBuffer.Count>=6)
				{
					string Data = Utility.ByteArrayToString(mcolDataInBuffer, 0);
					int staPos = Data.LastIndexOf("STA");
					int endPos;
					bool greater;
					if(staPos>-1)
					{
						endPos = -1;
						greater = false;
						for(int i=staPos; i<Data.Length; i++)
						{
							if(Data[i]=='<')
							{
								staPos=i+1;
								greater=true;
							}
							if(Data[i]=='>')
							{
								if(greater)
								{
										endPos = i-1;
										break;
								}
							}
						}
						if(endPos>-1)
						{
							ClearBuffer();
							return Data.Substring(staPos, endPos-staPos+1);
						}
						else
						{	//an incomplete STA was in the com port
							return null;
						}
					}
					else
					{
						return null;
					}
				}
				else
				{	//too small to have the STA string
					return null;
				}
			}
			catch(Exception e)
			{
				Utility.LogError("clsComport.ReadSTA", e.Message);
				return null;
			}
		}
		/// <summary>
		/// pintEC stays 99 unless a header is found. Brackets are counted so nested ones stay
		/// inside the payload. For "RSP0&lt;a&lt;b&gt;c&gt;", the first '&lt;' at 4 sets the start
		/// to 5 and pintEC to 48 (the code of '0'), the depth returns to 0 at 10, and "a&lt;b&gt;c"
		/// is returned.
		/// </summary>
		public string ReadRSP(out int pintEC)
		{
			pintEC = 99;
			try
			{
				if(mcolDataInBuffer.Count>=6)
				{
					string Data = Utility.ByteArrayToString(mcolDataInBuffer, 0);
					int staPos = Data.LastIndexOf("RSP");
					int endPos;
					int endCount;
					bool greater;
					if(staPos>-1)
					{
						endPos = -1;
						endCount = 0;
						greater = false;
						for(int i=staPos; i<Data.Length; i++)
						{
							if(Data[i]=='<')
							{
								if(!greater)
								{
									staPos=i+1;
									pintEC = Convert.ToInt32(Data[i-1]);
								}
								greater=true;
								endCount++;
							}
							if(Data[i]=='>')
							{
								endCount--;
								if(endCount==0)
								{
									if(greater)
									{
										endPos = i-1;
										break;
									}
								}
							}
						}
						if(endPos>-1)
						{
							ClearBuffer();
							return Data.Substring(staPos, endPos-staPos+1);
						}
						else
						{	//an incomplete RSP was in the com port
							return null;
						}
					}
					else
					{
						return null;
					}
				}
				else
				{	//too small to have the RSP string
					return null;
				}
			}
			catch(Exception e)
			{
				Utility.LogError("clsComport.ReadRSP", e.Message);
				return null;
			}
		}
		/// <summary>
		/// Needs only 5 bytes and removes nothing. On success the read pointer sits just past the
		/// first '&lt;' after the last "RSP", so ReadByteFromBuffer continues with the payload.
		/// </summary>
		public bool ReadRSPOnly(out int pintEC)
		{
			pintEC = 99;
			try
			{
				if(mcolDataInBuffer.Count >=5)
				{
					// The whole buffer is converted one character per byte, as in ReadRSP, so an
					// index in the string is the same index in the buffer, and a frame buffered
					// ahead of the RSP does not hide it.
					string Data = Utility.ByteArrayToString(mcolDataInBuffer, 0);
					int staPos = Data.LastIndexOf("RSP");
					if(staPos>-1)
					{
						for(int i=staPos; i<Data.Length; i++)
						{
							if(Data[i]=='<')
							{
								pintEC = Convert.ToInt32(Data[i-1]);
								mintBufferPointer = i + 1;
								return true;
							}
						}
					}
					return false;	//the string wasnt found in the buffer
				}
				else
				{	//too small to have the RSP string
					return false;
				}
			}
			catch(Exception e)
			{
				Utility.LogError("clsComport.ReadRSPOnly", e.Message);
				return false;
			}
		}
		#endregion //"Public Access Methods"
		#region "Private/Protected Methods"
		/// <summary>
		/// Body of the listener thread; it runs until hComm is marked invalid.
		/// </summary>
		private void CommLoop()
		{
			int Event = 0;
			CEAPI.OVERLAPPED ovl = new CEAPI.OVERLAPPED();
			while(hComm != CEAPI.INVALID_HANDLE_VALUE)
			{
				// The flags are distinct bits, so their sum equals their bitwise OR. The mask is
				// set again on every pass.
				CEAPI.SetCommMask(hComm, CEAPI.EV_RXCHAR + CEAPI.EV_CTS + CEAPI.EV_DSR + CEAPI.EV_RLSD + CEAPI.EV_BREAK + CEAPI.EV_RING);
				Event = 0;
				CEAPI.WaitCommEvent(hComm, ref Event, ref ovl);
				// Reads only when the reported mask equals EV_RXCHAR exactly; a wake that reports
				// other events, alone or with RXCHAR, does not read.
				if((CEAPI.EV_RXCHAR == Event)&&(hComm != CEAPI.INVALID_HANDLE_VALUE))
				{
					if(EActivity != null)
					{
						EActivity();
					}
					while((mblnCanRead == false)&&(hComm != CEAPI.INVALID_HANDLE_VALUE))
					{
						//wait till we can actually read (so it doesnt conflict with trying to write)
					}
					// The argument is ignored by CheckComPort.
					CheckComPort(false);
				}
			}
			System.Threading.Thread.Sleep(1);
		}
		/// <summary>
		/// Failures, including a closed port, are logged and never thrown; the count of bytes
		/// written is discarded.
		/// </summary>
		public void Write(byte[] WriteBytes)
		{
			try
			{
				if(hComm != CEAPI.INVALID_HANDLE_VALUE)
				{
					while((mblnCanRead == false)&&(hComm != CEAPI.INVALID_HANDLE_VALUE))
					{
						//wait till we can actually read (so it doesnt conflict with trying to write)
					}
					// Held false only around WriteFile, so CheckComPort will not start a ReadFile
					// during the write.
					mblnCanRead = false;	//we need to block other reads now to save the response		
					int BytesWritten = 0;
					CEAPI.WriteFile(hComm, WriteBytes, WriteBytes.Length, ref BytesWritten, 0);
					mblnCanRead = true;
					if(TraceOn)
					{
						Utility.LogTrace(">>", WriteBytes, WriteBytes.Length);
					}
				}
				else
				{
					throw(new ApplicationException(Utility.GetGlobalString("Comm Port Not Open")));
				}
			}
			catch(Exception e)
			{
				Utility.LogError("clsComport.Write", e.Message);
			}
		}
		/// <summary>
		/// Returns the count the driver reports, or 0 after any logged failure.
		/// </summary>
		public int Write(byte[] WriteBytes, int ByteToWrite)
		{
			try
			{
				if(hComm != CEAPI.INVALID_HANDLE_VALUE)
				{
					while((mblnCanRead == false)&&(hComm != CEAPI.INVALID_HANDLE_VALUE))
					{
						//wait till we can actually read (so it doesnt conflict with trying to write)
					}
					mblnCanRead = false;	//we need to block other reads now to save the response		
					int BytesWritten = 0;
					CEAPI.WriteFile(hComm, WriteBytes, ByteToWrite, ref BytesWritten, 0);
					mblnCanRead = true;
					if(TraceOn)
					{
						Utility.LogTrace(">>", WriteBytes, WriteBytes.Length);
					}
					return BytesWritten;
				}
				else
				{
					throw(new ApplicationException(Utility.GetGlobalString("Comm Port Not Open")));
				}
			}
			catch(Exception e)
			{
				Utility.LogError("clsComport.Write(2)", e.Message);
				return 0;
			}
		}
		/// <summary>
		/// Reads in 1024-byte chunks and keeps reading while a chunk comes back full. For 1500
		/// waiting bytes, the first read gets 1024 and adds the whole array, the second gets 476,
		/// added one by one, and the loop stops.
		/// </summary>
		public void CheckComPort(object state)
		{
			try
			{
				// Claims the flag only when the handle is open, reads are allowed and the list
				// exists; otherwise only the reason is logged.
				if((hComm != CEAPI.INVALID_HANDLE_VALUE)&&(mblnCanRead)&& (mcolDataInBuffer != null))
				{
					this.mblnCanRead = false;
					int iBytesRead = 0;
					if(this.marrBufBytes == null)
					{
						marrBufBytes = new byte[1024];
					}
					CEAPI.ReadFile(hComm,marrBufBytes,marrBufBytes.Length,ref iBytesRead,0);
					if(iBytesRead == marrBufBytes.Length)
					{
						mcolDataInBuffer.AddRange(marrBufBytes);
					}
					else
					{
						for(int intIndex=0; intIndex < iBytesRead; intIndex++)
						{
							mcolDataInBuffer.Add(marrBufBytes[intIndex]);
						}
					}
					if(TraceOn)
					{
						Utility.LogTrace("<<", marrBufBytes, iBytesRead);
					}
					while((iBytesRead >= marrBufBytes.Length)&&(hComm != CEAPI.INVALID_HANDLE_VALUE))
					{
						iBytesRead = 0;
						CEAPI.ReadFile(hComm, marrBufBytes, marrBufBytes.Length, ref iBytesRead, 0);
						if(iBytesRead == marrBufBytes.Length)
						{
							mcolDataInBuffer.AddRange(marrBufBytes);
						}
						else
						{
							for(int intIndex=0; intIndex < iBytesRead; intIndex++)
							{
								mcolDataInBuffer.Add(marrBufBytes[intIndex]);
							}
						}
						if(TraceOn)
						{
							Utility.LogTrace("<<", marrBufBytes, iBytesRead);
						}
					}
					// Released before EDataAvailable, so a handler can write its reply; the
					// listener reads no more until the handler returns.
					mblnCanRead = true;
					if((mcolDataInBuffer.Count > 0)&& (EDataAvailable != null))
					{
						EDataAvailable();
					}
				}
				else
				{
					if(hComm == CEAPI.INVALID_HANDLE_VALUE)
					{
						Utility.LogEvent("ComPort: COM" + PortNum.ToString() + " has an invalid handle.");
					}
					else if(!mblnCanRead)
					{
						Utility.LogEvent("ComPort: CheckComPort but mblnCanRead false.");
					}
					else if(mcolDataInBuffer == null)
					{
						Utility.LogEvent("ComPort: CheckComPort but null.");
					}
				}
			}
			catch(Exception e)
			{
				Utility.LogError("clsComport.CheckComport", e.Message);
				// Restores the flag so a failed read does not leave the listener and the Write
				// methods spinning.
				mblnCanRead = true;
			}
		}
		#endregion //"Private/Protected Methods"
	}
}
