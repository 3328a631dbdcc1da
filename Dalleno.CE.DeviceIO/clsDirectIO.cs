using System;

namespace Dalleno.CE.DeviceIO
{
	/// <summary>
	/// Summary description for clsDirectIO.
	/// </summary>
	/// <remarks>
	/// From "Inside Microsoft Windows CE"
	/// I tried their getting direct access to ports with winceGPIO.lib but it didnt work
	/// </remarks>
	public class clsDirectIO
	{
		private UInt16 mbytAddress;
		public clsDirectIO(UInt16 pbytAddress)
		{
			mbytAddress = pbytAddress;
		}
		/// <summary>
		/// Returns false only if the call throws.
		/// </summary>
		public bool WriteByte(byte pbytData)
		{
			try
			{
				CEAPI.WRITE_PORT_UCHAR(mbytAddress, pbytData);
				return true;
			}
			catch(Exception e)
			{
				Utility.LogError("clsDirectIO.WriteByte", e.Message);
				return false;
			}
		}
		/// <summary>
		/// Returns 0 on failure, which cannot be told apart from a real 0 read.
		/// </summary>
		public byte ReadByte()
		{
			try
			{
				return CEAPI.READ_PORT_UCHAR(mbytAddress);
			}
			catch(Exception e)
			{
				Utility.LogError("clsDirectIO.ReadByte", e.Message);
				return 0;
			}
		}
	}
}
