using System;
using System.IO;
using System.Linq;
using System.Threading;
using AdapterCheck.HdwCore;
using AdapterCheck.SerialComPort;
using Xunit;
using AdapterType = AdapterCheck.HdwCore.AdapterType;

namespace AdapterCheck.Tests;

/// <summary>
/// Runs against the stand-ins that stubs/run.sh sets up in the folder named by ADAPTERCHECK_RUN.
/// </summary>
public class PortTests
{
	static readonly string Run = Environment.GetEnvironmentVariable("ADAPTERCHECK_RUN");

	// The device end of COM9, which no stand-in holds; unbuffered, as Mono's FileStream would
	// write the bytes it has read back with the next write.
	static readonly Lazy<FileStream> Dev9 = new Lazy<FileStream>(() => new FileStream(Path.Combine(Run, "dev9"), FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1));

	[Fact]
	public void ScanListsTheAnsweringAdaptersInPortOrder()
	{
		Environment.CurrentDirectory = Run;

		var adapters = new HardwareCore().GetAllConnectedAdapters();

		Assert.Equal(new byte[] { 3, 5 }, adapters.Select(a => a.ComPortNumber));
		Assert.Equal(new byte[] { 0x0A, 0x0B, 0x02, 0x0C, 0x0D }, adapters[0].SerialNumber);
		Assert.Equal(new byte[] { 0x11, 0x22, 0x33, 0x44, 0x55 }, adapters[1].SerialNumber);
		Assert.Equal(new[] { AdapterType.Dongle, AdapterType.Emulator }, adapters.Select(a => a.AdapterType).ToArray());
		Assert.Equal(new[] { "3.1", "2.7" }, adapters.Select(a => a.AdapterVersion));
		Assert.All(adapters, a => Assert.Equal(AppVersion.UnKnowing, a.UsbDongleVersion));
	}

	[Fact]
	public void AFrameWithAStuffed02ArrivesUnstuffedInRxData()
	{
		// Length 5: start block 0x41 and data 02 43 44 45, the 0x02 stuffed, then the checksum
		// over the first six bytes.
		var data = SendAnswered(1, new byte[] { 0x02, 0x05, 0x41, 0x02, 0x00, 0x43, 0x44, 0x45, 0x6D });

		Assert.Equal(1, data.result);
		Assert.Equal(new byte[] { 0x02, 0x05, 0x41, 0x02, 0x43, 0x44, 0x45 }, data.set.RxData.Take(7));
	}

	[Fact]
	public void AFrameIsReceivedAfterStrayBytesAndWhenSplitAfterAStuffed02()
	{
		// 120 stray bytes in four reads, then five more without a 0x02, then the frame above split
		// right after its stuffed 0x02.
		var data = SendAnswered(1, new byte[30], new byte[30], new byte[30], new byte[30], new byte[] { 0x41, 0x43, 0x44, 0x45, 0x46 },
			new byte[] { 0x02, 0x05, 0x41, 0x02 }, new byte[] { 0x00, 0x43, 0x44, 0x45, 0x6D });

		Assert.Equal(1, data.result);
	}

	[Theory]
	[InlineData(new byte[] { 0x02, 0x05, 0x41, 0x02, 0x00, 0x43, 0x44, 0x45, 0x6E }, 3)] // wrong checksum, every try
	[InlineData(new byte[] { 0x02, 0x05, 0xF0, 0x41, 0x43, 0x44, 0x45, 0xE7 }, 1)] // start block 0xF0
	public void AnAnswerThatIsNotValidGivesResult2(byte[] frame, int answers)
	{
		Assert.Equal(2, SendAnswered(answers, frame).result);
	}

	[Fact]
	public void TxBleDnglPrtclAndTxEntrollPrtclPutTheirFramesStuffedOnTheLine()
	{
		OpenCom9();
		var crc = new CrC();
		var protocol = new ComProtocol();
		var data = new ComDataSet { Antwort = false, TxD_len = 6, TxD_STB = 0x20, ModulType = 7 };
		data.TxD_NtzD[0] = 0x02;
		data.TxD_NtzD[1] = 0x33;

		protocol.TxBleDnglPrtcl(data);

		var sum = (byte)crc.CrC16(new byte[] { 0x02, 0x06, 0x20, 0x07, 0x00, 0x02, 0x33 }, 7);
		Assert.Equal(new byte[] { 0x02, 0x06, 0x20, 0x07, 0x00, 0x02, 0x00, 0x33, sum }, ReadDev9(9));

		data.TxD_len = 4;
		data.TxD_STB = 0x02;
		data.TxD_NtzD[0] = 0x10;
		data.TxD_NtzD[1] = 0x02;

		protocol.TxEntrollPrtcl(data);

		sum = (byte)crc.CrC16(new byte[] { 0x02, 0x04, 0x02, 0x10, 0x02 }, 5);
		Assert.Equal(new byte[] { 0x02, 0x04, 0x02, 0x00, 0x10, 0x02, 0x00, sum }, ReadDev9(8));
	}

	/// <summary>
	/// Sends a telegram on COM9 while the test answers each of the first `answers` telegrams on
	/// dev9 with `chunks`, written one at a time.
	/// </summary>
	static (byte result, ComDataSet set) SendAnswered(int answers, params byte[][] chunks)
	{
		OpenCom9();
		var responder = new Thread(() =>
		{
			for (int i = 0; i < answers; i++)
			{
				Dev9.Value.Read(new byte[256], 0, 256);
				foreach (var chunk in chunks)
				{
					Dev9.Value.Write(chunk, 0, chunk.Length);
					Dev9.Value.Flush();
					Thread.Sleep(30);
				}
			}
		}) { IsBackground = true };
		responder.Start();
		var data = new ComDataSet { Antwort = true, AntwZeit = 120, AnzWiedhlng = 3, TxD_len = 19, TxD_STB = 104 };

		var result = new ComProtocol().TxCCDnglPrtcl(data);

		Assert.True(responder.Join(5000));
		return (result, data);
	}

	static void OpenCom9()
	{
		Environment.CurrentDirectory = Run;
		Fmain.RS232.PortName = "COM9";
		Fmain.RS232.BaudRate = "19200";
		Assert.True(Fmain.RS232.OpenComPort());
	}

	static byte[] ReadDev9(int count)
	{
		var line = new byte[count];
		for (int n = 0; n < count;)
			n += Dev9.Value.Read(line, n, count - n);
		return line;
	}
}
