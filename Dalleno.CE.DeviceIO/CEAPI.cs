using System;
using System.Runtime.InteropServices;

namespace Dalleno.CE.DeviceIO
{
	/// <summary>
	/// Summary description for CEAPI.
	/// </summary>
	/// <remarks>
	/// In order to get all Windows type definitions and all, long with all Windows constant definitions, I referenced \\<<current PB Net directory>>\vcce\4.00\cpu\mips\include\windows.h
	/// </remarks>
	public class CEAPI
	{
		#region field access constants from windows.h
		public const UInt32		GENERIC_READ		=	0x80000000;
		public const UInt32		GENERIC_WRITE		=	0x40000000;
		public const int		OPEN_EXISTING		=	3;
		public const int		INVALID_HANDLE_VALUE=	-1;
		
		//from winbase.h
		public const int EV_RXCHAR  = 0x0001;  /* Any Character received */
		public const int EV_RXFLAG  = 0x0002;  /* Received certain character */
		public const int EV_TXEMPTY  = 0x0004;  /* Transmit Queue Empty */
		public const int EV_CTS  = 0x0008;  /* CTS changed state */
		public const int EV_DSR  = 0x0010;  /* DSR changed state */
		public const int EV_RLSD  = 0x0020;  /* RLSD changed state */
		public const int EV_BREAK  = 0x0040;  /* BREAK received */
		public const int EV_ERR  = 0x0080;  /* Line status error occurred */
		public const int EV_RING   = 0x0100;  /* Ring signal detected */
		public const int EV_PERR	=0x0200;  /* Printer error occured */
		public const int EV_RX80FULL =0x0400;  /* Receive buffer is 80 percent full */
		public const int EV_EVENT1  =0x0800;  /* Provider specific event 1 */
		public const int EV_EVENT2  =0x1000;  /* Provider specific event 2 */
		public const int EV_POWER	=0x2000; /* Power */

		#endregion //field access constants from windows.h

		#region file system API's
        [DllImport("coredll.dll", EntryPoint = "WriteFile")]
        public static extern bool WriteFile(int hFile, byte[] lpBuffer, int nNumberOfBytesToWrite, ref int lpNumberOfBytesWritten, int lpOverlapped);
        [DllImport("coredll.dll", EntryPoint = "ReadFile")]
        public static extern bool ReadFile(int hFile, byte[] lpBuffer, int nNumberOfBytesToRead, ref int lpNumberOfBytesRead, int lpOverlapped);
        [DllImport("coredll.dll", EntryPoint = "CreateFile")]
        public static extern int CreateFile(string lpFileName, UInt32 dwDesiredAccess, int dwShareMode, int lpSecurityAttributes, int dwCreationDisposition, int dwFlagsAndAttributes, int hTemplateFile);
		#endregion

		#region Comm API's
        [DllImport("coredll.dll", EntryPoint = "GetCommState")]
        public static extern bool GetCommState(int hFile, ref DCB lpDCB); //{In,Out}{DCB}
        [DllImport("coredll.dll", EntryPoint = "SetCommState")]
        public static extern bool SetCommState(int hFile, ref DCB lpDCB); //{In,Out}{DCB}
        [DllImport("coredll.dll", EntryPoint = "SetCommMask")]
        public static extern bool SetCommMask(int hFile, int dwEvtMask); //[In] DWORD
        [DllImport("coredll.dll", EntryPoint = "WaitCommEvent")]
        public static extern bool WaitCommEvent(int hFile, ref int dwEvtMask, ref OVERLAPPED lpOverlapped); //[Out] LPDWORD,[In,value] OVERLAPPED
        [DllImport("coredll.dll", EntryPoint = "GetCommTimeouts")]
        public static extern bool GetCommTimeouts(int hFile, ref CEAPI.COMMTIMEOUTS lpCommTimeouts); //[Out]LPCOMMTIMEOUTS
        [DllImport("coredll.dll", EntryPoint = "SetCommTimeouts")]
        public static extern bool SetCommTimeouts(int hFile, ref CEAPI.COMMTIMEOUTS lpCommTimeouts); //[In]LPCOMMTIMEOUTS
        [DllImport("coredll.dll", EntryPoint = "CloseHandle")]
        public static extern bool CloseHandle(int hObject); //[In] HANDLE
        [DllImport("coredll.dll", EntryPoint = "GetLastError")]
        public static extern int GetLastError();
		
		#endregion


		#region Direct IO API's - Compact Edition - DDK Functions
        [DllImport("ceddk.dll", EntryPoint = "READ_PORT_UCHAR")]
        public static extern byte READ_PORT_UCHAR(UInt16 pucharAddress); // UCHAR is same as BYTE
        [DllImport("ceddk.dll", EntryPoint = "WRITE_PORT_UCHAR")]
        public static extern void WRITE_PORT_UCHAR(UInt16 pucharAddress,byte pbytData); // UCHAR is same as BYTE
		#endregion

		#region DCB structure from winbase.h
		//Source: CE.NET Header File: winbase.h
		public struct DCB // DCB from winbase.h
		{
			public Int32		DCBlength;		//length was DCBlength for some reason
			public UInt32		BaudRate;       /* current baud rate            */
			/// <summary>
			/// Holds the native C bitfields; the properties below read and write single bits or bit
			/// pairs of this word.
			/// </summary>
			public UInt32		Flags;
			public UInt16		wReserved;      /* not currently used           */
			public UInt16		XonLim;         /* transmit XON threshold       */
			public UInt16		XoffLim;        /* transmit XOFF threshold      */
			public byte			ByteSize;       /* number of bits/byte, 4-8     */
			public byte			Parity;         /* 0-4=no,odd,even,mark,space   */
			public byte			StopBits;       /* 0,1,2 = 1, 1.5, 2            */
			/// <summary>
			/// sbyte is used so XON 17 and XOFF 19 fit; values above 127 cannot be stored.
			/// </summary>
			public sbyte		XonChar;        /* Tx and Rx XON character      */
			public sbyte		XoffChar;       /* Tx and Rx XOFF character     */
			public sbyte		ErrorChar;      /* error replacement character  */
			public sbyte		EofChar;        /* end of input character       */
			public sbyte		EvtChar;        /* received event character     */
			public UInt16		wReserved1;     /* reserved; do not use         */ 
			
			public UInt32	fBinary			//:1 /* 0 */
			{
				get
				{
					return (Flags & 0x1);
				}
				set
				{
					// The setter does not mask value, so anything above 1 would corrupt
					// neighbouring bits; callers must pass 0 or 1 (0 to 3 for two-bit fields).
					Flags = (Flags & ~(UInt32)0x1) | value;
				}
			}
			public UInt32	fParity			//:1 /* 1 */
			{
				get
				{
					return ((Flags >> 1) & 0x1);
				}
				set
				{
					Flags = (Flags & ~(UInt32)(0x1<<1)) | (value<<1);
				}
			}
			public UInt32	fOutxCtsFlow	//:1 /* 2 */
			{
				get
				{
					return ((Flags >> 2) & 0x1);
				}
				set
				{
					Flags = (Flags & ~(UInt32)(0x1<<2)) | (value<<2);
				}
			}
			public UInt32	fOutxDsrFlow	//:1 /* 3 */
			{
				get
				{
					return((Flags >> 3) & 0x1);
				}
				set
				{
					Flags = (Flags & ~(UInt32)(0x1<<3)) | (value<<3);
				}
			}
			/// <summary>
			/// Two-bit field: value 1 keeps DTR asserted while the port is open.
			/// </summary>
			public UInt32	fDtrControl		//:2 /* 4--5 */
			{
				get
				{
					return((Flags >> 4) & 0x3);
				}
				set
				{
					Flags = (Flags & ~(UInt32)(0x3<<4)) | (value<<4);
				}
			}
			public UInt32	fDsrSensitivity	//:1 /* 6 */
			{
				get
				{
					return((Flags >> 6) & 0x1);
				}
				set
				{
					Flags = (Flags & ~(UInt32)(0x1<<6)) | (value<<6);
				}
			}
			public UInt32	fTXContinueOnXoff	//:1 /* 7 */
			{
				get
				{
					return((Flags >> 7) & 0x1);
				}
				set
				{
					Flags = (Flags & ~(UInt32)(0x1<<7)) | (value<<7);
				}
			}
			public UInt32	fOutX				//:1 /* 8 */
			{
				get
				{
					return((Flags >> 8) & 0x1);
				}
				set
				{
					Flags = (Flags & ~(UInt32)(0x1<<8)) | (value<<8);
				}
			}
			public UInt32	fInX				//:1 /* 9 */
			{
				get
				{
					return((Flags >> 9) & 0x1);
				}
				set
				{
					Flags = (Flags & ~(UInt32)(0x1<<9)) | (value<<9);
				}
			}
			public UInt32	fErrorChar			//:1 /* 10 */
			{
				get
				{
					return((Flags >> 10) & 0x1);
				}
				set
				{
					Flags = (Flags & ~(UInt32)(0x1<<10)) | (value<<10);
				}
			}
			public UInt32	fNull				//:1 /* 11 */
			{
				get
				{
					return((Flags >> 11) & 0x1);
				}
				set
				{
					Flags = (Flags & ~(UInt32)(0x1<<11)) | (value<<11);
				}
			}
			/// <summary>
			/// Two-bit field at bits 12 and 13: 1 keeps RTS on and 2 uses RTS handshaking.
			/// </summary>
			public UInt32	fRtsControl			//:2 /* 12--13 */
			{
				get
				{
					return((Flags >> 12) & 0x3);
				}
				set
				{
					Flags = (Flags & ~(UInt32)(0x3<<12)) | (value<<12);
				}
			}
			public UInt32	fAbortOnError		//:1 /* 14 */
			{
				get
				{
					return((Flags >> 14) & 0x1);
				}
				set
				{
					Flags = (Flags & ~(UInt32)(0x1<<14)) | (value<<14);
				}
			}
		}
		#endregion
		#region COMMTIMEOUTS from winbase.h
		/// <summary>
		/// Values are in milliseconds. Zero in a field disables that part of the timeout.
		/// </summary>
		public struct COMMTIMEOUTS // from winbase.h
		{
			//the following taken from winbase.h from windows CSDK
			/* Communications time-out record -- time-outs are in milliseconds  */
			public UInt32 ReadIntervalTimeout;
			public UInt32 ReadTotalTimeoutMultiplier;
			public UInt32 ReadTotalTimeoutConstant;
			public UInt32 WriteTotalTimeoutMultiplier;
			public UInt32 WriteTotalTimeoutConstant;
		}
		#endregion
		#region OVERLAPPED from winbase.h
		/// <summary>
		/// Layout must match the native OVERLAPPED.
		/// </summary>
		public struct	OVERLAPPED //WinBase.h
		{
		public Int32	Internal;
		public Int32	InternalHigh;
		public Int32	Offset;
		public Int32	OffsetHigh;
		public Int32	hEvent;
		}
		#endregion
	}
}
