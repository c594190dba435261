/*
 * Builds outgoing frames for three adapter protocols in a ComDataSet's TxData, appends a checksum
 * byte and sends them through this instance's RS232Interface. Every frame begins with 2 and the
 * length byte TxD_len, followed by a protocol-specific header and payload.
 */
using System;

namespace AdapterCheck.SerialComPort;

public class ComProtocol
{
	private CrC Checksum = new CrC();

	private RS232Interface RsIntf= new RS232Interface();

	/// <summary>
	/// Five header bytes, so payload index i copies TxD_NtzD[i - 5]; returns 0 whatever
	/// Data_Transmit reports.
	/// </summary>
	public byte TxBleDnglPrtcl(ComDataSet CDts)
	{
		CDts.TxData[0] = 2;
		CDts.TxData[1] = Convert.ToByte(CDts.TxD_len);
		CDts.TxData[2] = CDts.TxD_STB;
		CDts.TxData[3] = CDts.ModulType;
		CDts.TxData[4] = 0;
		for (int i = 5; i <= CDts.TxD_len; i++)
		{
			CDts.TxData[i] = CDts.TxD_NtzD[i - 5];
		}
		byte dataLen = CDts.TxData[1];
		// The CRC covers indices 0 to dataLen and is stored right after them; e.g. TxD_len 8 gives
		// a CRC over 9 bytes at index 9 and Laenge 10.
		CDts.TxData[Convert.ToByte(dataLen + 1)] = Convert.ToByte(Checksum.CrC16(CDts.TxData, Convert.ToByte(checked(dataLen + 1))));
		CDts.Laenge = Convert.ToByte(checked(dataLen + 2));
		RsIntf.Data_Transmit(CDts);
		return 0;
	}

	public byte RxBleDnglPrtcl(ComDataSet CDts)
	{
		return 0;
	}

	/// <summary>
	/// Fourteen-byte header of four TxD_SNE bytes, TxD_SNS[0], EmpfType in place of TxD_SNS[1],
	/// TxD_SNS[2..3], then fixed 1, 0, 0; returns Data_Transmit's result.
	/// </summary>
	public byte TxCCDnglPrtcl(ComDataSet CDts)
	{
		CDts.TxData[0] = 2;
		CDts.TxData[1] = Convert.ToByte(CDts.TxD_len);
		CDts.TxData[2] = CDts.TxD_STB;
		CDts.TxData[3] = CDts.TxD_SNE[0];
		CDts.TxData[4] = CDts.TxD_SNE[1];
		CDts.TxData[5] = CDts.TxD_SNE[2];
		CDts.TxData[6] = CDts.TxD_SNE[3];
		CDts.TxData[7] = CDts.TxD_SNS[0];
		CDts.TxData[8] = CDts.EmpfType;
		CDts.TxData[9] = CDts.TxD_SNS[2];
		CDts.TxData[10] = CDts.TxD_SNS[3];
		CDts.TxData[11] = 1;
		CDts.TxData[12] = 0;
		CDts.TxData[13] = 0;
		byte dataLen = CDts.TxData[1];
		for (int i = 14; i <= CDts.TxD_len; i++)
		{
			CDts.TxData[i] = CDts.TxD_NtzD[i - 14];
		}
		CDts.TxData[Convert.ToByte(dataLen + 1)] = Convert.ToByte(Checksum.CrC16(CDts.TxData, Convert.ToByte(checked(dataLen + 1))));
		CDts.Laenge = Convert.ToByte(checked(dataLen + 2));
		return RsIntf.Data_Transmit(CDts);
	}

	public byte RxCCDnglPrtcl(ComDataSet CDts)
	{
		return 0;
	}

	/// <summary>
	/// Three header bytes, so payload index i copies TxD_NtzD[i - 3]; returns 0 regardless of the
	/// send.
	/// </summary>
	public byte TxEntrollPrtcl(ComDataSet CDts)
	{
		CDts.TxData[0] = 2;
		CDts.TxData[1] = Convert.ToByte(CDts.TxD_len);
		CDts.TxData[2] = CDts.TxD_STB;
		for (int i = 3; i <= CDts.TxD_len; i++)
		{
			CDts.TxData[i] = CDts.TxD_NtzD[i - 3];
		}
		byte dataLen = CDts.TxData[1];
		CDts.TxData[Convert.ToByte(dataLen + 1)] = Convert.ToByte(Checksum.CrC16(CDts.TxData, Convert.ToByte(checked(dataLen + 1))));
		CDts.Laenge = Convert.ToByte(checked(dataLen + 2));
		RsIntf.Data_Transmit(CDts);
		return 0;
	}

	public byte RxEntrollPrtcl(ComDataSet CDts)
	{
		return 0;
	}
}
