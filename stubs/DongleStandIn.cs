// Stand-in for a licence dongle behind a USB serial adapter; it is no licence key. It registers
// its port in Mono's registry (MONO_REGISTRY_PATH) as Windows does when the adapter is plugged in,
// then reads the program's telegrams from the device end of a pty and answers them. It never
// derives anything from the challenge and claims no edition, so the program lists it with edition
// Unknown. Prints each telegram it gets and each answer it sends, in hex.
//
// Usage: DongleStandIn.exe DEVICE COMn [KIND FIRMWARE SERIAL] [--old | --mute]
//   KIND 0 hardware, 1 emulator; FIRMWARE as 3.1; SERIAL as ten hex digits.
//   --old: answer 104 in the older layout and refuse the follow-up 108 with start block 0xF0.
//   --mute: register the port, print what arrives and answer nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AdapterCheck.SerialComPort;
using Microsoft.Win32;

class DongleStandIn
{
	static readonly Random Rnd = new Random();

	static void Main(string[] args)
	{
		var pos = args.Where(a => !a.StartsWith("--")).ToArray();
		string com = pos[1];
		Register(com);
		// Unbuffered: Mono's FileStream would write the bytes it has read back with the answer.
		using (var line = new FileStream(pos[0], FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1))
		{
			while (true)
			{
				byte[] telegram = ReadTelegram(line);
				Console.WriteLine(com + " got  " + BitConverter.ToString(telegram));
				byte[] answer = args.Contains("--mute") ? null : Answer(telegram[2], pos, args.Contains("--old"));
				if (answer == null)
					continue;
				Write(line, answer);
				Console.WriteLine(com + " sent " + BitConverter.ToString(answer));
			}
		}
	}

	static void Register(string com)
	{
		// Mono's registry keeps key names in lower case, so the serenum value uses the same case.
		string deviceId = ("6&StandIn&0&" + com).ToLowerInvariant();
		const string usbKey = @"SYSTEM\CurrentControlSet\Enum\USB\Vid_067b&Pid_2303";
		using (var device = Registry.LocalMachine.CreateSubKey(usbKey + @"\" + deviceId + @"\Device Parameters"))
			device.SetValue("PortName", com);
		using (var serenum = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\serenum\Enum"))
		{
			int next = 0;
			while (serenum.GetValue(next.ToString()) != null)
				next++;
			serenum.SetValue(next.ToString(), usbKey + @"\" + deviceId);
		}
		Console.WriteLine(com + " plugged in as " + deviceId);
	}

	// 0x02, length, then length bytes from the start block to the checksum; each 0x02 after the
	// length byte is followed by a stuffed 0x00.
	static byte[] ReadTelegram(Stream line)
	{
		while (ReadByte(line) != 0x02) { }
		int len = ReadByte(line);
		var telegram = new List<byte> { 0x02, (byte)len };
		while (telegram.Count < len + 2)
		{
			byte b = ReadByte(line);
			telegram.Add(b);
			if (b == 0x02)
				ReadByte(line);
		}
		return telegram.ToArray();
	}

	static byte ReadByte(Stream line)
	{
		int b = line.ReadByte();
		if (b < 0)
			throw new EndOfStreamException();
		return (byte)b;
	}

	static byte[] Answer(byte stb, string[] pos, bool oldLayout)
	{
		if (stb == 104 && oldLayout)
			return Frame(104, 19, a => Fill(a, 3, 10));
		if (stb == 104)
			return Frame(104, 30, a =>
			{
				Fill(a, 14, 10);
				var firmware = pos[3].Split('.');
				a[28] = byte.Parse(firmware[0]);
				a[29] = byte.Parse(firmware[1]);
				a[30] = byte.Parse(pos[2]);
				a[31] = 0;
			});
		if (stb == 109)
			return Frame(109, 19, a =>
			{
				for (int i = 0; i < 5; i++)
					a[14 + i] = Convert.ToByte(pos[4].Substring(2 * i, 2), 16);
			});
		if (stb == 108)
			return Frame(0xF0, 19, a => { });
		return null;
	}

	static void Fill(byte[] a, int start, int count)
	{
		for (int i = start; i < start + count; i++)
			a[i] = (byte)Rnd.Next(256);
	}

	// 0x02, length, length bytes starting with the start block, then the CrC16 of the first
	// length+1 bytes.
	static byte[] Frame(byte stb, byte len, Action<byte[]> fill)
	{
		var a = new byte[len + 3];
		a[0] = 0x02;
		a[1] = len;
		a[2] = stb;
		fill(a);
		a[len + 2] = (byte)new CrC().CrC16(a, len + 1);
		return a;
	}

	static void Write(Stream line, byte[] answer)
	{
		var stuffed = new List<byte> { answer[0], answer[1] };
		for (int i = 2; i < answer.Length; i++)
		{
			stuffed.Add(answer[i]);
			if (answer[i] == 0x02)
				stuffed.Add(0x00);
		}
		line.Write(stuffed.ToArray(), 0, stuffed.Count);
		line.Flush();
	}
}
