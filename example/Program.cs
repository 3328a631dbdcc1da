using System;
using Dalleno.CE.DeviceIO;

namespace Dalleno.CE.Example
{
	/// <summary>
	/// Sends one command to the controller over clsInterProcIO and prints the RSP data or the
	/// error code. Usage: Example.exe COM-number command [params]
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.WriteLine("usage: Example.exe COM-number command [params]");
				return 2;
			}
			clsInterProcIO lobjLink = new clsInterProcIO();
			string lstrData = "";
			lobjLink.EResponseAvailable += (pintEC, pstrData) => lstrData = pstrData;
			if (!lobjLink.Setup(int.Parse(args[0])))
			{
				Console.WriteLine("COM" + args[0] + " can not be opened");
				return 1;
			}
			byte lbytErrorCode;
			bool lblnSent = lobjLink.SendCommand(args[1], args.Length > 2 ? args[2] : "", out lbytErrorCode, 2, 0, true);
			lobjLink.Dispose();
			Console.WriteLine(lblnSent ? "RSP " + lbytErrorCode + ": " + lstrData : "error " + lbytErrorCode);
			return lblnSent ? 0 : 1;
		}
	}
}
