/*
 * Flow-control modes for a serial port, cast to byte when assigned.
 */
using System.Windows.Forms;
namespace Dalleno.CE.DeviceIO
{
	public enum enuFlowControl : int
	{
		None = 0,
		XOnXOff = 1,
		Hardware = 2
	}
}
