/*
 * Finds adapters by walking the registry's serial-enumerator entries, matching each to a USB
 * device instance under one fixed vendor/product key and reading its COM port name. Each matched
 * port is configured on the shared Fmain.RS232 object, opened and sent a random five-byte
 * challenge through ComProtocol.TxCCDnglPrtcl. The reply is unmasked with the challenge, itself
 * XORed with constant bytes, into five 16-bit values whose ranges give the edition. A second
 * command returns the serial number, and an Adapter record is added. If no adapter is found on
 * Windows 6.2 or later, UsbDriverCheck.exe is started and awaited, and GetAllConnectedAdapters
 * returns the list sorted by port number.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using AdapterCheck.SerialComPort;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;
using System.Diagnostics;
using System.Collections.Generic;

namespace AdapterCheck.HdwCore
{
    /// <summary>
    /// Only GetAllConnectedAdapters is public; all probing happens synchronously inside it, one
    /// port at a time.
    /// </summary>
    internal class HardwareCore
    {
        /// <summary> 
        /// Wertebereiche des FS-Anfrageprotokolls 
        /// </summary> 
        private const ushort Val1max = 16383;
        /// <summary>
        /// The three ranges split 0 to 32767 with no overlap: Val2 is 0 to 8191, Val1 is 8192 to
        /// 16383 and Val3 is 16384 to 32767. A decoded value of 32768 or above lies in none of
        /// them, so any range check on it fails.
        /// </summary>
        private const ushort Val1min = 8192;
        private const ushort Val2max = 8191;
        private const ushort Val2min = 0;
        private const ushort Val3max = 32767;
        private const ushort Val3min = 16384;

        /// <summary>
        /// Returns size bytes, each drawn from 0 to 255 by the shared _rnd. A size of 0 gives an
        /// empty array, and a negative size makes the array allocation throw.
        /// </summary>
        private byte[] fakeSerialNumber(int size)
        {
            var arr = new byte[size];
            for (var i = 0; i < size; i++)
            {
                arr[i] = (byte)_rnd.Next(256);
            }

            return arr;
        }

        private int _FsSwipesCount;

        private int _FsCorrectSwipesCount;

        /// <summary>
        /// Bknst01 to Bknst05 mask challenge bytes 0 to 4 in turn. For example, a challenge byte
        /// 0x10 at index 0 becomes 0x10 ^ 60 = 0x2C, and that value is the key used on the reply.
        /// </summary>
        private const byte Bknst01 = 60;

        private const byte Bknst02 = 26; /* &h1A */
        private const byte Bknst03 = 137; /* &h89 */
        private const byte Bknst04 = 94;  /* &h5E */
        private const byte Bknst05 = 72;  /* &h48 */

        /// <summary>
        /// Read from HKEY_LOCAL_MACHINE. Its subkeys are USB device instance IDs, and each has a
        /// Device Parameters subkey whose PortName names the COM port.
        /// </summary>
        private const string BaseUsbEnumKey = @"SYSTEM\CurrentControlSet\Enum\USB\Vid_067b&Pid_2303";
        /// <summary>
        /// GetAdaptersFromRegistry does not use this generator; it creates a local one for its
        /// challenges.
        /// </summary>
        private readonly Random _rnd = new Random();

        /// <summary>
        /// Sorting on the numeric byte puts COM3 before COM10, which a text sort would not.
        /// </summary>
        public Adapter[] GetAllConnectedAdapters()
        {
            var adapters = GetAdaptersFromRegistry();
            return adapters.OrderBy(a => a.ComPortNumber).ToArray();
        }

        /// <summary>
        /// This methods reads all connected adapters from the registry
        /// </summary>
        private IList<Adapter> GetAdaptersFromRegistry()
        {
            // One request/response buffer serves every port and both commands per port. Each
            // command overwrites only the fields it sets, so the others keep the values of the
            // previous command.
            var ComData = new ComDataSet();
            var Prtcl = new ComProtocol();
            var rnd = new Random();

            // Holds the challenge in indexes 0 to 4. Once a reply arrives, those same bytes are
            // overwritten in place with their masked form.
            var tData = new byte[6];
            var rData = new byte[11];
            // Five values, each built big-endian from a pair of rData bytes: wert[i] = rData[2i]
            // << 8 | rData[2i+1].
            var wert = new ushort[5];
            var retData = (byte)0;

            string uversion;
            string name;
            var adapterType = (byte)0;
            var adapterKind = (byte)0;
            // Ends up as 0, 1 or 2 for Light, System or SystemPlus; any other value maps to
            // AppVersion.UnKnowing.
            var chkPelderaVersion = (byte)255;
            
            // Its values are named "0", "1", "2" and so on. Each holds a device instance path, and
            // the loop below visits them in index order.
            const string baseOnlineUsbEnumKey = @"SYSTEM\CurrentControlSet\Services\serenum\Enum";

            var adapterList = new List<Adapter>();

            // If this USB key does not exist, no port is probed and the method moves straight to
            // the driver check with an empty list.
            using (var usbEnumKey = Registry.LocalMachine.OpenSubKey(BaseUsbEnumKey))
            {
                if (usbEnumKey != null)
                {
                    var deviceIds = usbEnumKey.GetSubKeyNames();
                    var keyIndex = 0;
                    #region COMPORT Abfrage

                    // Bestimme alle am PC verfügbaren COM-Port Anschlüsse
                    while (true)
                    {
                        // The key is reopened for every index. The loop ends when the key is
                        // missing or has no value for the current index; with values "0" and "1",
                        // indexes 0 and 1 are probed and index 2 stops it.
                        using (var serenumKey = Registry.LocalMachine.OpenSubKey(baseOnlineUsbEnumKey))
                        {
                            if (serenumKey == null)
                                break;

                            var kval = serenumKey.GetValue(keyIndex.ToString());
                            if (kval == null)
                                break;

                            foreach (var deviceId in deviceIds)
                            {
                                // An entry belongs to a USB instance when its path ends with that
                                // instance ID; entries matching no instance are skipped.
                                if (!kval.ToString().EndsWith(deviceId)) continue;
                                using (var usbDeviceKey = Registry.LocalMachine.OpenSubKey($@"{BaseUsbEnumKey}\{deviceId}\Device Parameters"))
                                {
                                    if (usbDeviceKey == null) continue;

                                    // PortName is a name such as "COM7"; its digits later become
                                    // ComPortNumber.
                                    var val = usbDeviceKey.GetValue("PortName");
                                    if (val == null) continue;

                                    #region COMPORT Setup

                                    // All settings go on the shared port object before
                                    // OpenComPort, so the port opens as 19200 baud, 8 data bits,
                                    // no parity and one stop bit.
                                    Fmain.RS232.Parity = "None";
                                    Fmain.RS232.StopBits = "One";
                                    Fmain.RS232.DataBits = "8";
                                    Fmain.RS232.PortName = Convert.ToString(val);
                                    Fmain.RS232.BaudRate = "19200";

                                    Fmain.RS232.OpenComPort();

                                    // Next(1, 255) excludes its upper bound, so each challenge
                                    // byte lies in 1 to 254 and is never 0 or 255.
                                    for (byte ii = 0; ii < 5; ii++)
                                    {
                                        tData[ii] = Convert.ToByte(rnd.Next(1, 255));
                                    }

                                    // Command 104 with length 19. The challenge's first four bytes
                                    // go into TxD_SNE, the fifth into TxD_SNS[0] beside fixed
                                    // bytes 0, 51 and 136, and all five are repeated in TxD_NtzD.
                                    ComData.Antwort = true;
                                    ComData.AntwZeit = 10;
                                    ComData.AnzWiedhlng = 3;
                                    ComData.ProtklType = 1;
                                    ComData.TxD_len = 19;
                                    ComData.TxD_STB = 104;
                                    ComData.TxD_SNE[0] = tData[0];
                                    ComData.TxD_SNE[1] = tData[1];
                                    ComData.TxD_SNE[2] = tData[2];
                                    ComData.TxD_SNE[3] = tData[3];
                                    ComData.TxD_SNS[0] = tData[4];
                                    ComData.TxD_SNS[1] = 0;
                                    ComData.TxD_SNS[2] = 51;
                                    ComData.TxD_SNS[3] = 136;
                                    ComData.TxD_NtzD[0] = tData[0];
                                    ComData.TxD_NtzD[1] = tData[1];
                                    ComData.TxD_NtzD[2] = tData[2];
                                    ComData.TxD_NtzD[3] = tData[3];
                                    ComData.TxD_NtzD[4] = tData[4];
                                    
                                    // Only a return of 1 counts as success; any other value skips
                                    // this port without adding an adapter.
                                    retData = Prtcl.TxCCDnglPrtcl(ComData);

                                    //# Erfolg
                                    if (retData == 1)
                                    {
                                        // A second reply byte of 30 selects the layout with key
                                        // data at RxData[14..23] and version, kind and type at
                                        // RxData[28..31]. Any other value selects the older layout
                                        // handled in the else branch.
                                        if (ComData.RxData[1] == 30)
                                        {
                                            // Masks the challenge in place; for example, a
                                            // challenge byte 0x01 at index 4 becomes 0x01 ^ 72 =
                                            // 73.
                                            tData[0] = (byte)(tData[0] ^ Bknst01);
                                            tData[1] = (byte)(tData[1] ^ Bknst02);
                                            tData[2] = (byte)(tData[2] ^ Bknst03);
                                            tData[3] = (byte)(tData[3] ^ Bknst04);
                                            tData[4] = (byte)(tData[4] ^ Bknst05);

                                            for (var ii = 14; ii <= 23; ii++)
                                            {
                                                rData[ii - 14] = ComData.RxData[ii];
                                            }

                                            // Each reply byte is XORed with a masked challenge
                                            // byte in the fixed index order 4, 0, 2, 3, 0, 1, 0,
                                            // 4, 1, 3. The other side must use the same order, or
                                            // the decoded values fall outside the expected ranges.
                                            rData[0] = (byte)(rData[0] ^ tData[4]);
                                            rData[1] = (byte)(rData[1] ^ tData[0]);
                                            rData[2] = (byte)(rData[2] ^ tData[2]);
                                            rData[3] = (byte)(rData[3] ^ tData[3]);
                                            rData[4] = (byte)(rData[4] ^ tData[0]);
                                            rData[5] = (byte)(rData[5] ^ tData[1]);
                                            rData[6] = (byte)(rData[6] ^ tData[0]);
                                            rData[7] = (byte)(rData[7] ^ tData[4]);
                                            rData[8] = (byte)(rData[8] ^ tData[1]);
                                            rData[9] = (byte)(rData[9] ^ tData[3]);

                                            // Example: rData[0] = 0x21 and rData[1] = 0x05 give
                                            // wert[0] = 0x2105 = 8453, which lies in the Val1
                                            // range.
                                            wert[0] = Convert.ToUInt16(rData[0]);
                                            wert[0] <<= 8;
                                            wert[0] |= Convert.ToUInt16(rData[1]);
                                            wert[1] = Convert.ToUInt16(rData[2]);
                                            wert[1] <<= 8;
                                            wert[1] |= Convert.ToUInt16(rData[3]);
                                            wert[2] = Convert.ToUInt16(rData[4]);
                                            wert[2] <<= 8;
                                            wert[2] |= Convert.ToUInt16(rData[5]);
                                            wert[3] = Convert.ToUInt16(rData[6]);
                                            wert[3] <<= 8;
                                            wert[3] |= Convert.ToUInt16(rData[7]);
                                            wert[4] = Convert.ToUInt16(rData[8]);
                                            wert[4] <<= 8;
                                            wert[4] |= Convert.ToUInt16(rData[9]);

                                            // Reply bytes 3 and 1 at positions 28 and 29 give the
                                            // text "3.1".
                                            uversion = Convert.ToString(ComData.RxData[28]) + "." + Convert.ToString(ComData.RxData[29]);
                                            // adapterKind becomes the AdapterType (1 is Emulator,
                                            // 0 is Dongle, anything else is Unknown). adapterType
                                            // chooses which range pattern the decoded values must
                                            // match.
                                            adapterKind = ComData.RxData[30];
                                            adapterType = ComData.RxData[31];
                                            name = string.Empty;
                                            switch (adapterType)
                                            {
                                                case 3: // Light/Home
                                                    // Type 3 needs the pattern Val2, Val1, Val3, Val1
                                                    // for the first four values and Val2 for the fifth.
                                                    // For example, values 100, 9000, 20000, 9000 and 50
                                                    // give Light/Home.
                                                    if ((wert[0] >= Val2min && wert[0] <= Val2max) && (wert[1] >= Val1min && wert[1] <= Val1max) && (wert[2] >= Val3min && wert[2] <= Val3max) && (wert[3] >= Val1min && wert[3] <= Val1max))
                                                    {
                                                        if (wert[4] >= Val2min && wert[4] <= Val2max)
                                                        {
                                                            // Light/Home
                                                            chkPelderaVersion = 0;
                                                            name = "Light/Home";
                                                        }
                                                        else
                                                            chkPelderaVersion = 255;
                                                    }
                                                    break;
                                                case 4: // System/Business
                                                    // Type 4 needs the pattern Val1, Val2, Val1, Val3
                                                    // for the first four values and Val3 for the fifth.
                                                    if ((wert[0] >= Val1min && wert[0] <= Val1max) && (wert[1] >= Val2min && wert[1] <= Val2max) && (wert[2] >= Val1min && wert[2] <= Val1max) && (wert[3] >= Val3min && wert[3] <= Val3max))
                                                    {
                                                        if (wert[4] >= Val3min && wert[4] <= Val3max)
                                                        {
                                                            // System/Business
                                                            chkPelderaVersion = 1;
                                                            name = "System/Business";
                                                        }
                                                        else
                                                            chkPelderaVersion = 255;
                                                    }
                                                    break;
                                                case 5: // System+/Professional
                                                    // Type 5 needs the pattern Val3, Val3, Val2, Val2
                                                    // for the first four values and Val1 for the fifth.
                                                    if ((wert[0] >= Val3min && wert[0] <= Val3max) && (wert[1] >= Val3min && wert[1] <= Val3max) && (wert[2] >= Val2min && wert[2] <= Val2max) && (wert[3] >= Val2min && wert[3] <= Val2max))
                                                    {
                                                        if (wert[4] >= Val1min && wert[4] <= Val1max)
                                                        {
                                                            // System+/Professional
                                                            chkPelderaVersion = 2;
                                                            name = "System+/Professional";
                                                        }
                                                        else
                                                            chkPelderaVersion = 255;
                                                    }
                                                    break;
                                                // Any other type maps to AppVersion.UnKnowing and
                                                // leaves the name empty.
                                                default:
                                                    chkPelderaVersion = 255;
                                                    break;
                                            }

                                            // Command 109 with length 14 reuses the challenge
                                            // fields from the first request. Its reply carries the
                                            // five serial bytes at RxData[14..18].
                                            ComData.TxD_len = 14;
                                            ComData.TxD_STB = 109;
                                            
                                            retData = Prtcl.TxCCDnglPrtcl(ComData);
                                            
                                            //# Erfolg 
                                            if (retData == 1)
                                            {
                                                var SN = new byte[5];
                                                var xorkey = new byte[16];
                                                for (var ii = 14; ii <= 18; ii++)
                                                {
                                                    SN[ii - 14] = ComData.RxData[ii];
                                                }

                                                    // The port number is made from the digits in
                                                    // PortName, so "COM12" gives 12. Convert.ToByte
                                                    // throws if the name has no digits or the number is
                                                    // above 255.
                                                    var adapter = new Adapter
                                                    {
                                                        ComPortNumber = Convert.ToByte(new string(val.ToString().Where(char.IsDigit).ToArray())),
                                                        SerialNumber = SN,
                                                        Name = name,
                                                        AdapterType = adapterKind == 1 ? AdapterType.Emulator : adapterKind == 0 ? AdapterType.Dongle : AdapterType.Unknown,
                                                        UsbDongleVersion = chkPelderaVersion == 0 ? AppVersion.Light : chkPelderaVersion == 1 ? AppVersion.System : chkPelderaVersion == 2 ? AppVersion.SystemPlus : AppVersion.UnKnowing,
                                                        Connected = true,
                                                        AESKeyNetworkunit = xorkey,
                                                        AdapterVersion = uversion,
                                                    };

                                                    adapterList.Add(adapter);
                                                
                                            }
                                        }
                                        else
                                        {
                                            // The older reply layout uses the same masking and
                                            // unmasking order, but the key data sits at
                                            // RxData[3..12].
                                            tData[0] = (byte)(tData[0] ^ Bknst01);
                                            tData[1] = (byte)(tData[1] ^ Bknst02);
                                            tData[2] = (byte)(tData[2] ^ Bknst03);
                                            tData[3] = (byte)(tData[3] ^ Bknst04);
                                            tData[4] = (byte)(tData[4] ^ Bknst05);

                                            for (var ii = 3; ii <= 12; ii++)
                                            {
                                                rData[ii - 3] = ComData.RxData[ii];
                                            }

                                            rData[0] = (byte)(rData[0] ^ tData[4]);
                                            rData[1] = (byte)(rData[1] ^ tData[0]);
                                            rData[2] = (byte)(rData[2] ^ tData[2]);
                                            rData[3] = (byte)(rData[3] ^ tData[3]);
                                            rData[4] = (byte)(rData[4] ^ tData[0]);
                                            rData[5] = (byte)(rData[5] ^ tData[1]);
                                            rData[6] = (byte)(rData[6] ^ tData[0]);
                                            rData[7] = (byte)(rData[7] ^ tData[4]);
                                            rData[8] = (byte)(rData[8] ^ tData[1]);
                                            rData[9] = (byte)(rData[9] ^ tData[3]);
                                            // Keeps the unmasked second byte as a raw version
                                            // code; it is decoded after the next command succeeds.
                                            chkPelderaVersion = rData[1];

                                            wert[0] = Convert.ToUInt16(rData[0]);
                                            wert[0] <<= 8;
                                            wert[0] |= Convert.ToUInt16(rData[1]);
                                            wert[1] = Convert.ToUInt16(rData[2]);
                                            wert[1] <<= 8;
                                            wert[1] |= Convert.ToUInt16(rData[3]);
                                            wert[2] = Convert.ToUInt16(rData[4]);
                                            wert[2] <<= 8;
                                            wert[2] |= Convert.ToUInt16(rData[5]);
                                            wert[3] = Convert.ToUInt16(rData[6]);
                                            wert[3] <<= 8;
                                            wert[3] |= Convert.ToUInt16(rData[7]);
                                            wert[4] = Convert.ToUInt16(rData[8]);
                                            wert[4] <<= 8;
                                            wert[4] |= Convert.ToUInt16(rData[9]);
                                            // TxD_NtzD now carries the masked challenge, not the
                                            // raw one sent first, together with fixed TxD_SNE and
                                            // TxD_SNS bytes. The value left in TxD_STB is 108.
                                            ComData.TxD_len = 19;
                                            ComData.TxD_STB = 6;
                                            ComData.TxD_STB = 108;
                                            ComData.TxD_SNE[0] = 1;
                                            ComData.TxD_SNE[1] = 80;
                                            ComData.TxD_SNE[2] = 32;
                                            ComData.TxD_SNE[3] = 94;
                                            ComData.TxD_SNS[0] = 17;
                                            ComData.TxD_SNS[1] = 0;
                                            ComData.TxD_SNS[2] = 51;
                                            ComData.TxD_SNS[3] = 136;
                                            ComData.TxD_NtzD[0] = tData[0];
                                            ComData.TxD_NtzD[1] = tData[1];
                                            ComData.TxD_NtzD[2] = tData[2];
                                            ComData.TxD_NtzD[3] = tData[3];
                                            ComData.TxD_NtzD[4] = tData[4];

                                            retData = Prtcl.TxCCDnglPrtcl(ComData);

                                            //# Erfolg 
                                            if (retData == 1)
                                            {
                                                var SN = new byte[5];
                                                var xorkey = new byte[16];
                                                
                                                // Welche App-Version ist das? (2.2/5.2/8.2) und welche Sub-Version (Light/Home/Standard Professional) innerhalb der 2.2/5.2/8.2?
                                                if (chkPelderaVersion > 16)
                                                {
                                                    chkPelderaVersion -= 16;
                                                    var sub = (byte)(chkPelderaVersion % 10);
                                                    var app = (byte)((chkPelderaVersion - sub) / 10 + 1);
                                                    uversion = Convert.ToString(app) + "." + Convert.ToString(sub);
                                                }
                                                else
                                                {
                                                    uversion = "2.2";
                                                }

                                                name = string.Empty;
                                                // In this layout the edition depends on wert[0]
                                                // alone. A value above 32767 matches no branch, so
                                                // the name stays empty and the version code is kept.
                                                if (wert[0] >= 0 && wert[0] <= 8191)
                                                {
                                                    chkPelderaVersion = 0;
                                                    name = "Light/Home";
                                                }
                                                else if (wert[0] >= 8192 && wert[0] <= 16383)
                                                
                                                {
                                                    chkPelderaVersion = 1;
                                                    name = "System/Business";
                                                }
                                                else if (wert[0] >= 16384 && wert[0] <= 32767)
                                                {
                                                    chkPelderaVersion = 2;
                                                    name = "System+/Professional";
                                                }

                                                // In this layout the serial number is read from
                                                // RxData[3..7] of the second reply.
                                                for (var ii = 3; ii <= 7; ii++)
                                                {
                                                    SN[ii - 3] = ComData.RxData[ii];
                                                }
                                                
                                                // Adapters found through this layout are always
                                                // recorded as Dongle.
                                                adapterKind = 0;

                                                var adapter = new Adapter
                                                {
                                                    ComPortNumber = Convert.ToByte(new string(val.ToString().Where(char.IsDigit).ToArray())),
                                                    SerialNumber = SN,
                                                    Name = name,
                                                    AdapterType = adapterKind == 1 ? AdapterType.Emulator : adapterKind == 0 ? AdapterType.Dongle : AdapterType.Unknown,
                                                    UsbDongleVersion = chkPelderaVersion == 0 ? AppVersion.Light : chkPelderaVersion == 1 ? AppVersion.System : chkPelderaVersion == 2 ? AppVersion.SystemPlus : AppVersion.UnKnowing,
                                                    Connected = true,
                                                    AESKeyNetworkunit = xorkey,
                                                    AdapterVersion = uversion,
                                                };

                                                adapterList.Add(adapter);
                                                
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Moves to the next enumerator index whether or not the current entry
                        // matched a device.
                        keyIndex++;
                    }
                }
                #endregion
            }
            // check if the detection run after a driver installation
            if (adapterList.Count == 0)
            {
                // OSVersion is read one character at a time, at positions 0 and 2; for example,
                // "6.3.9600" gives major 6 and minor 3.
                var ComInfo = new ComputerInfo();
                var OSVersion = ComInfo.OSVersion;
                if (OSVersion.Length > 3)
                {
                    var MajorVersion = Convert.ToByte(OSVersion.Substring(0, 1));
                    var MinorVersion = Convert.ToByte(OSVersion.Substring(2, 1));

                    // True for 6.2 and 6.3, false for 6.1.
                    if (MajorVersion > 6 || (MajorVersion >= 6 && MinorVersion >= 2))
                    {
                        // Hauptversion >= 6 und Unterversion >= 2 (6.2 = Windows 8) 
                        var myProcess = new Process();
                        // The program is looked up in the current working directory, not
                        // necessarily beside this assembly. WaitForExit blocks until it ends, and
                        // the empty list is still returned without a new scan.
                        var aktPath = Environment.CurrentDirectory;
                        myProcess.StartInfo.FileName = aktPath + "\\UsbDriverCheck.exe";
                        myProcess.Start();
                        myProcess.WaitForExit();
                    }
                }
            }

            return adapterList;
            #endregion
        }
    }
}
