/*
 * Tests the checksum, ComDataSet's range limits and the frame TxCCDnglPrtcl builds; tests run one
 * at a time because they and PortTests share the static Fmain.RS232 port.
 */
using AdapterCheck.SerialComPort;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AdapterCheck.Tests;

public class ProtocolTests
{
	[Fact]
	public void CrC16FoldsEachStepBackIntoOneByteAndStopsAtTheLength()
	{
		var crc = new CrC();
		// Only the first two bytes count: 0x02 doubles to 4, plus 0x05 gives 9.
		Assert.Equal(9, crc.CrC16(new byte[] { 0x02, 0x05, 0x07 }, 2));
		// 0xF0 doubles to 0x1E0 and folds to 0xE1; adding 0x20 gives 0x101, folded to 0x02.
		Assert.Equal(2, crc.CrC16(new byte[] { 0xF0, 0x20 }, 2));
	}

	[Fact]
	public void ComDataSetClampsRepeatsAndWaitTime()
	{
		var data = new ComDataSet();
		// Repeats are held to 3 through 10, and the wait time to 120 through 60000.
		data.AnzWiedhlng = 2;
		Assert.Equal(3, data.AnzWiedhlng);
		data.AnzWiedhlng = 11;
		Assert.Equal(10, data.AnzWiedhlng);
		data.AnzWiedhlng = 5;
		Assert.Equal(5, data.AnzWiedhlng);
		data.AntwZeit = 10;
		Assert.Equal(120, data.AntwZeit);
		data.AntwZeit = 60001;
		Assert.Equal(60000, data.AntwZeit);
		data.AntwZeit = 500;
		Assert.Equal(500, data.AntwZeit);
	}

	[Fact]
	public void TxCCDnglPrtclFramesTheTelegramAndAnswers2WithNoPortOpen()
	{
		// With the port closed no answer can arrive, so the call gives 2.
		Fmain.RS232.CloseComport();
		var data = new ComDataSet { Antwort = true, AntwZeit = 120, AnzWiedhlng = 3, TxD_len = 19, TxD_STB = 104 };
		data.TxD_NtzD[0] = 0x11;

		Assert.Equal(2, new ComProtocol().TxCCDnglPrtcl(data));

		Assert.Equal(new byte[] { 2, 19, 104 }, data.TxData.Take(3));
		Assert.Equal(0x11, data.TxData[14]);
		Assert.Equal(new CrC().CrC16(data.TxData, 20), data.TxData[20]);
		// The two header bytes plus length 19 put the checksum at index 20, for 21 bytes in all.
		Assert.Equal(21, data.Laenge);
	}
}
