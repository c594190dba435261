// Stand-in for the DataReceived event of System.IO.Ports.SerialPort, which Mono never raises on
// Linux. Compiled into the program only off Windows (see src/AdapterCheck.csproj), where
// RS232_Interface.cs takes this class for its `new SerialPort()`. One background poll per open
// port raises DataReceived while at least ReceivedBytesThreshold bytes wait to be read; Mono's own
// ReceivedBytesThreshold setter throws NotImplementedException, so this class keeps the value.
using System.IO.Ports;
using System.Threading;

namespace AdapterCheck.SerialComPort;

public class SerialPort : System.IO.Ports.SerialPort
{
	private int _opened;

	public new event SerialDataReceivedEventHandler DataReceived;

	public new int ReceivedBytesThreshold { get; set; } = 1;

	public new void Open()
	{
		base.Open();
		// Each open starts one poll; a poll from an earlier open sees the newer count and ends.
		var opened = Interlocked.Increment(ref _opened);
		new Thread(() => Poll(opened)) { IsBackground = true }.Start();
	}

	private void Poll(int opened)
	{
		try
		{
			while (opened == _opened && IsOpen)
			{
				if (BytesToRead >= ReceivedBytesThreshold)
				{
					DataReceived?.Invoke(this, null);
				}
				Thread.Sleep(2);
			}
		}
		catch (System.Exception)
		{
			// The port was closed while polling.
		}
	}
}
