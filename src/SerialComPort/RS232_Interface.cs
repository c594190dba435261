using System;
using System.Windows.Forms;
using System.IO.Ports;
using System.Linq;


namespace AdapterCheck.SerialComPort
{
    /// <summary>
    /// CRC-Ermittlung für die Datenpakete
    /// </summary>
    public class CrC
    {
        /// <summary>
        /// Create Checksum for all databytes
        /// </summary>
        /// <param name="TxD_B">[byte] TxdBytes</param>
        /// <param name="TxD_length">[INT] Länge</param>
        /// <returns>[USHORT] CRC-Prüfsumme</returns>
        public ushort CrC16(byte[] TxD_B, int TxD_length)
        {
            //Temp-Variable
            ushort sum;

            // 16-Bit Cast initialisieren
            sum = 0;

            // in coherent arry save data long as indicated
            for (int i = 0; i < TxD_length; i++)                        // Daten adressieren
            {
                // Each step doubles the running sum and folds anything above 0xFF back by
                // subtracting 0xFF, so the sum stays at most 0xFF after every byte. Example with
                // the bytes 0x02, 0x05: 0 → 0 + 2 = 2, then 2 << 1 = 4, 4 + 5 = 9.
                sum = (ushort)(sum << 1);                               // Bits in dem Word sind um eins nach links verschoben
                if (sum > 0xFF)                                         // Prüfen ob Wert der maximalen Stellenanzahl entspricht
                {
                    sum -= 0xFF;                                        // Wenn ja ziehe Stellenanzahl ab
                }
                // A byte added to a sum of at most 0xFF gives at most 0x1FE, so one subtraction of
                // 0xFF is always enough to bring it back into the byte range.
                sum += TxD_B[i];                                        // Daten auf den Puffer addieren falls erfolgt ein überlauf dann sind die Anzahl der überlauf
                if (sum > 0xFF)                                         // zusätzliche bits, prüfen und ggf. abziehen
                {
                    sum -= 0xFF;
                }

            }

            // With a length of zero the loop does not run and the result is 0. The result never
            // exceeds 0xFF, which is why callers can convert it to a byte without overflow.
            return sum;
        }
    }


    /// <summary>
    /// Sends a prepared telegram through the shared port object Fmain.RS232 and, when a reply is
    /// expected, polls the receive state set by the DataReceived handler.
    /// </summary>
    public class RS232Interface
    {
        // Checksumme
        private CrC Checksum = new CrC();


        /// <summary>
        /// Returns 0x01 on success or when no reply is expected, 0x02 when no valid reply arrived
        /// after all tries, and 0xFF if an exception was raised.
        /// </summary>
        public byte Data_Transmit(ComDataSet CDts)
        {
            byte con;
            // Stays 0xFF only if an exception skips both assignments below.
            con = 0xFF;
             try
            {
                // Antwort wird erwartet
                if (CDts.Antwort == true)
                {
                    // 1. Beginn des Vorganges Variablen Initialisieren
                    CDts.Status = 0;
                    ushort cnt = 0;
                    // AnzWiedhlng is the total number of sends. A value of 0 or 1 still sends
                    // once, because the loop is a do-while and the counter is only decremented
                    // while it is above zero.
                    byte retries = CDts.AnzWiedhlng;
                    do
                    {
                        // Transmit_Data stuffs the telegram and writes it. Its own return code is
                        // not evaluated here, so a closed port shows up only as a missing reply.
                        Fmain.RS232.Transmit_Data(CDts.TxData, CDts.Laenge);                   // Datentelegramm senden
                        cnt = 0;
                        do
                        {
                            // AntwZeit counts 5 ms polling steps rather than milliseconds. The
                            // wait is therefore at least 5 × AntwZeit ms, for example about 600 ms
                            // for the minimum of 120.
                            System.Threading.Thread.Sleep(5);                       // auf Antwort warten
                            cnt++;
                        } while ((Fmain.RS232.Com_State == 0) && (cnt < CDts.AntwZeit));
                        if (retries > 0)
                        {
                            retries--;
                        }
                    }
                    // Tritt der Schleifenzähler nicht in Kraft falls ein fehler aufgetreten ist
                    while ((retries > 0) && ((Fmain.RS232.Com_State == 0) || (Fmain.RS232.Com_State == 2)));
                    // die Kommunihation war erfogreich
                    if ((Fmain.RS232.Com_State == 1) &&
                        (CDts.RxD_STB != 0xF0))                                         // Wenn Status = 1 = Daten i. O.
                    {
                        con = 0x01;
                    }
                    else
                    {
                        con = 0x02;
                    }
                }
                else
                {
                    // Without an expected reply the telegram is sent once and success is reported
                    // without checking the port.
                    Fmain.RS232.Transmit_Data(CDts.TxData, CDts.Laenge);
                    con = 0x01;
                }
           }
           catch
           {

           }

           return con;
       }
    }
    /// <summary>
    /// Klasse zum bereitstellen der Daten in einem Tempelate
    /// Zusätzlich sind die Variablen calls öffentlich erreichbar
    /// </summary>
    /// <param name="AnzahlWiederholungen">Anzahl der Wiederholung vom Datentelegramm ohne Rückleser (min=3)</param>
    /// <param name="Antwort">Ist Antwort erforderlich TRUE= ja, FALSE= keine</param>
    /// <param name="AntwortZeit">Wieviel delay time möchte Sie warten min=120[ms]sec, max =60000</param>
    public class ComDataSet
    {
        // Variablen in denen die minimal und maximal Angaben der globalen Variablen gespeichert sind
        const ushort _MinAntwZeit = 120;
        /// <summary>
        /// The wait time is limited to 120 to 60000 polling steps, and the number of repeats to 3
        /// to 10, by the property setters below.
        /// </summary>
        const ushort _MaxAntwZeit = 60000;
        const byte _MinAnzWdh = 3;
        const byte _MaxAnzWdh = 10;

        // private Variablen zur Haltung der Tempelate Daten
        ushort _TxD_len;                        // Länge der Nutzdaten
        byte[] _TxD_SNS = new byte[4];			// Sender Seriennummer
        byte[] _TxD_SNE = new byte[4];			// Empfänger Seriennummer
        byte[] _TxD_SNUn00 = new byte[4];       // Nutzdaten Datensatz 00
        byte[] _TxD_SNUn01 = new byte[4];       // Nutzdaten Datensatz 01
        byte[] _TxD_SNUn02 = new byte[4];       // Nutzdaten Datensatz 02
        byte[] _TxD_SNUn03 = new byte[4];       // Nutzdaten Datensatz 03
        /// <summary>
        /// Every static field is shared by all ComDataSet instances. Setting TxD_STB, StxCheck,
        /// ModulType, AesKey, AntwZeit, Laenge, Status or any receive or transmit buffer through
        /// one instance changes it for all of them.
        /// </summary>
        static byte _TxD_STB = 0;			                // StartBlock (only Datatransmission) 
        static bool _StxCheck;                  // Prüfung auf StartBlock

        // Nutzdaten
        byte[] _TxD_NtzD = new byte[120];                 // Nutzdaten 

        byte _PaketZaehler;                     // Pakete Zaehler
        byte _GesamtZahlPakete;                 // Gesamt Pakete um denZuvor übertragenen Datensatz zu Komplementieren
        byte _Verschluesselung;                 // Verschlüsselung message DL/HW type
        byte _TypeStatus;                       // Kommunikationsprobleme o.ä.
        byte _AnzVorgaenge;                     // Gesamte Anzahl der Eingaben
        byte _ProtklType;                       // Protokolltyp (DL/HW)
        byte _DongleCrypt;                      // Dongle zu Transceiver Kommunikation
        byte _EmpfType;                         // Empfangstype Dongle || Transceiver
        ushort _LaeTemplt;                       // Gesamtlänge des übertragenen Datensatzes

        bool _Antwort;                          // TRUE = Antwrt erwartet / FALSE = keine Antwort erwatet
        byte _AnzWiedhlng;                      // Anzahl der Wiederholungen vom Datentelegramm
        /// <summary>
        /// This is static, so the default constructor keeps whatever wait time was set last, and it
        /// is 0 before any value has been set.
        /// </summary>
        public static ushort _AntwZeit;                      // Antwortzeit ComPrt wartet n Millisekunden auf Antwort
        static byte _ModulType;                 // Empfangsmodul welche Hardware ist empfangsbreit

        // Adapterkartenunterscheidung Variablen
        static byte[] _AesKey = new byte[16];                 // AES-Schlüssel
        /// <summary>
        /// This is static and shared, like the TxData and RxData buffers that it describes.
        /// </summary>
        public static ushort _Laenge;                        // Länge der Daten die übergeben werden
        public static byte _Status;                          // 1= TxData gesendet
        // RxD_Empfangsdatensatz definition
        static ushort _RxD_len;                              // Datesatzlänge
        static byte[] _RxD_SNS = new byte[4];                // Sender Seriennummer
        static byte _RxD_STB = 0;			                // StartBlock im Datentelegramm
        static byte _RxD_LQI;                                // Link quality Indicator $00-$FF
        static byte _RxD_RSSI;                               // Received Signal Strenght $00-$FF
        // Nutzdaten
        static byte _RxD_Status;                             // Fehler im empfangenen Telegramm
        static byte[] _RxD_NtzD = new byte[120];             // Nutzdaten im Datentelegramm
        /// <summary>
        /// This is a single 120-byte send buffer shared by every telegram. Transmit_Data can also
        /// write at most 120 bytes including stuff bytes.
        /// </summary>
        static byte[] _TxData = new byte[120];               // ser.Sendepuffer
        static byte[] _RxData = new byte[120];               // ser.Empfangspuffer
        // default Konstruktor
        public ComDataSet()
        {
            _TxD_len = 0;
            _ProtklType = 0x01;
            _DongleCrypt = 0;
            _EmpfType = 0;
            _AnzWiedhlng = _MinAnzWdh ;
            _Antwort = true;
            // Status is static, so constructing any instance resets the shared status to 0x03.
            _Status=0x03;
        }
            
        // constructor mit übergabeparameter
        public ComDataSet(byte AnzahlWiederholungen, bool Antwort, ushort AntwortZeit)
        {
            _TxD_len = 0;
            _ProtklType = 0x01;
            _DongleCrypt = 0;
            _EmpfType = 0;
            _Antwort = Antwort;
            // The constructor only applies an upper limit. Values below 3, including 0, are stored
            // unchanged, unlike through the AnzWiedhlng setter.
            if (AnzahlWiederholungen <= _MaxAnzWdh)
            {
                _AnzWiedhlng = AnzahlWiederholungen;
            }
            else
            {
                _AnzWiedhlng = _MaxAnzWdh;
            }

            // The constructor only applies a lower limit. Values above 60000 are stored as given,
            // unlike through the AntwZeit setter.
            if (AntwortZeit < _MinAntwZeit)
            {
                _AntwZeit = _MinAntwZeit;
            }
            else
            {
                _AntwZeit = AntwortZeit;
            }
        }


         /// <summary>
        /// Länge des ausgehenden Datentelegramms
        /// </summary>
        public ushort TxD_len
        {
            get { return _TxD_len; }
            set { _TxD_len = value; }
        }

        /// <summary>
        ///  Startblock
        /// </summary>
        public byte TxD_STB
        {
            get { return _TxD_STB; }
            set {_TxD_STB = value; }
        }
        /// <summary>
        /// Sender Seriennummer (IRS)
        /// </summary>
        public byte[] TxD_SNS
        {
            get { return _TxD_SNS; }
            set { _TxD_SNS =  value; }
        }
        /// <summary>
        /// Empfänger Seriennumme ControlZwecke
        /// </summary>
        public byte[] TxD_SNE
        {
            get { return _TxD_SNE; }
            set { _TxD_SNE = value; }
        }
        /// <summary>
        /// Nutzdaten
        /// </summary>
        public byte[] TxD_NtzD
        {
            get { return _TxD_NtzD; }
            set { _TxD_NtzD = value; }
        }

        /// <summary>
        /// Paket Zähler
        /// </summary>
        public byte PaketZaehler
        {
            get { return _PaketZaehler; }
            set { _PaketZaehler = value; }
        }
        /// <summary>
        /// Gesamt Anzahl der Datenpakete
        /// </summary>
        public byte GesamtZahlPakete
        {
            get { return _GesamtZahlPakete; }
            set { _GesamtZahlPakete= value; }
        }
        /// <summary>
        /// Verschluesselung Nachrichtbyte des dongles  
        /// </summary>
        public byte Verschluesselung
        {
            get { return _Verschluesselung; }
            set { _Verschluesselung= value; }
        }
        /// <summary>
        /// TypeStatus (keine Funktion)
        /// </summary>
        public byte TypeStatus
        {
            get { return _TypeStatus; }
            set { _TypeStatus= value; }
        }
        /// <summary>
        /// Anzahl der gesamten Vorgänge
        /// </summary>
        public byte AnzVorgaenge
        {
            get { return _AnzVorgaenge; }
            set { _AnzVorgaenge= value; }
        }
        /// <summary>
        /// Protkolltyp (DL/HW)
        /// </summary>
        public byte ProtklType
        {
            get { return _ProtklType; }
            set { _ProtklType= value; }
        }
        /// <summary>
        /// Dongle zu Transceiver Kommunikation
        /// </summary>
        public byte DongleCrypt
        {
            get { return _DongleCrypt; }
            set { _DongleCrypt= value; }
        }
        /// <summary>
        /// Empfängerspezifischer Datensatz
        /// </summary>
        public byte EmpfType
        {
            get { return _EmpfType; }
            set { _EmpfType= value; }
        }
        /// <summary>
        /// AES Schlüßel 16Bytes/128Bits
        /// </summary>
        public byte[] AesKey
        {
            get { return _AesKey; }
            set { _AesKey = value; }
        }
        /// <summary>
        /// Nutzdaten Datensatz 00
        /// </summary>
        public byte[] TxD_SNUn00
        {
            get { return _TxD_SNUn00; }
            set { _TxD_SNUn00 = value; }
        }
        /// <summary>
        /// Nutzdaten Datensatz 01
        /// </summary>
        public byte[] TxD_SNUn01
        {
            get { return _TxD_SNUn01; }
            set { _TxD_SNUn01 = value; }
        }
        /// <summary>
        /// Nutzdaten Datensatz 02
        /// </summary>
        public byte[] TxD_SNUn02
        {
            get { return _TxD_SNUn02; }
            set { _TxD_SNUn02 = value; }
        }
        /// <summary>
        /// Nutzdaten Datensatz 03
        /// </summary>
        public byte[] TxD_SNUn03
        {
            get { return _TxD_SNUn03; }
            set { _TxD_SNUn03 = value; }
        }
        /// <summary>
        /// Gesamtlaenge des ordentlichen Datensatzes
        /// </summary>
        public ushort LaeTemplt
        {
            get { return _LaeTemplt; }
            set { _LaeTemplt = value; }
        }
        /// <summary>
        /// Prüfung auf StartBlock
        /// </summary>
        public bool StxCheck
        {
            get { return _StxCheck;}
            set { _StxCheck = value;}
        }
        /// <summary>
        /// hardwaretyp vom transceiver v7, v8...
        /// </summary>
        public byte ModulType
        {
            get { return _ModulType; }
            set { _ModulType= value;}
        }
        /// <summary>
        /// empfangene Telegrammlaenge
        /// </summary>
        public ushort RxD_len
        {
            get { return _RxD_len; }
            set { _RxD_len = value; }
        }
        /// <summary>
        /// empfangener Startblock
        /// </summary>
        public byte RxD_STB
        {
            get { return _RxD_STB; }
            set { _RxD_STB = value; }
        }
        /// <summary>
        /// link quality indicator OOH - FFH
        /// </summary>
        public byte RxD_LQI
        {
            get { return _RxD_LQI; }
            set { _RxD_LQI = value; }
        }
        /// <summary>
        /// Recived Signal Strenght -110dBm - -25dBm
        /// </summary>
        public byte RxD_RSSI
        {
            get { return _RxD_RSSI; }
            set { _RxD_RSSI = value; }
        }
        /// <summary>
        /// Seriennummer des ordentlichen Telegramms
        /// </summary>
        public byte[] RxD_SNS
        {
            get { return _RxD_SNS; }
            set { _RxD_SNS = value; }
        }
        /// <summary>
        /// empfangene Nutzdaten
        /// </summary>
        public byte[] RxD_NtzD
        {
            get { return _RxD_NtzD; }
            set { _RxD_NtzD = value; }
        }

        /// <summary>
        /// Anzahl der Wiederholungen einzustellen
        /// default => minimal 3 Wiederholungen
        /// </summary>
        /// <remarks>
        /// Minimal sind 3 Wiederholungen insgesammt
        /// maximal sind 10 Wiederholungen insgesammt
        /// </remarks>
        public byte AnzWiedhlng
        {
            get { return _AnzWiedhlng; }
            set
            {
                // The value is clamped into the range 3 to 10. Out-of-range input is corrected
                // without raising an error.
                if (value > _MaxAnzWdh)
                {
                    _AnzWiedhlng = _MaxAnzWdh;
                }
                else if (value < _MinAnzWdh)
                {
                    _AnzWiedhlng = _MinAnzWdh;
                }
                else
                {
                    _AnzWiedhlng = value;
                }
            }
        }

        /// <summary>
        /// Wenn True wird auf Antwort des Datentelegramms gewartet.
        /// </summary>
        public bool Antwort
        {
            get { return _Antwort; }
            set { _Antwort = value; }
        }

        /// <summary>
        /// Antwortzeitermittlung in Millisekunden
        /// default => minimal 120 Millisekunden
        /// </summary>
        public ushort AntwZeit
        {
            get { return _AntwZeit; }
            set
            {
                // The value is clamped into the range 120 to 60000. Data_Transmit reads it as a
                // number of 5 ms steps.
                if (value < _MinAntwZeit)
                {
                    _AntwZeit = _MinAntwZeit;
                }
                else if (value > _MaxAntwZeit)
                {
                    _AntwZeit = _MaxAntwZeit;
                }
                else
                {
                    _AntwZeit = value;
                }
            }
        }

        /// <summary>
        /// return Value => TELEGRAMM-LAENGE
        /// </summary>
        public ushort Laenge
        {
            get { return _Laenge; }
            set { _Laenge = value; }
        }
        /// <summary>
        /// Daten welche im RS232-Protokoll übergeben werden
        /// </summary>
        public byte[] TxData
        {
            get { return _TxData; }
            set { _TxData = value; }
        }

        /// <summary>
        /// return Value => Empfangene DT-Telegramm
        /// </summary>
        public byte[] RxData
        {
            get { return _RxData; }
            set { _RxData = value;}
        }
        /// <summary>
        /// Status im Datentelegramm
        /// </summary>
        public byte Status
        {
            get { return _Status; }
            set { _Status = value ;}
        }
    }

    /// <summary>
    /// Empfangsschritte für den Ringpuffer
    /// </summary>
    public class RS232HdwCore
    {
        // Ermittlung der Checksumme RS232 / Dongle
        private CrC Checksumme = new CrC();
        private ComDataSet Dat = new ComDataSet();      // Puffer für die Hauptdaten
        string _Baudrate = string.Empty;                // Variable zur Hatlung der Baudrate
        string _Parity = string.Empty;                  // Variable zur Haltung der Paritätsbits
        string _StopBits = string.Empty;                // Variable zur Haltung der Stopbits
        string _DataBits = string.Empty;                // Variable zur Haltung der Databits
        string _PortName = string.Empty;                // Variable zur Haltung des zu öffnenden Comports
        ushort LenLowB;
        ushort LenHighB;
        byte _ConectType;                               // Variable welche Datentelegramm funktion soll verwendet werden
        /// <summary>
        /// DataReceived is raised on a worker thread, not on the UI thread. All receive state below
        /// is static and shared between that thread and callers.
        /// </summary>
        public SerialPort ComPrt = new SerialPort();    // die COM-Puffeter Funktion wird kontinuirlich aufgerufen wenn irgendwas an den Comport gelangt

        // Auflistung für den Empfangsschritt
        public enum DnglRxD_Step
        {
            /// <summary>
            /// These are the receiver states in the order they occur in a frame: STX, then the
            /// length, then the start block, then the data, then the checksum.
            /// </summary>
            stp_STX = 0,                                // STX erwartet falls es im Puffer durch Z.B. schlechte Kabelverbindung oder andere tools gelangt ist
            stp_len = 1,                                // Telegrammlänge erwartet falls es im Puffer durch Z.B. schlechte Kabelverbindung oder andere tools gelangt ist
            stp_stb = 2,                                // Startblock erwartet falls es im Puffer durch Z.B. schlechte Kabelverbindung oder andere tools gelangt ist
            stp_Data = 3,                               // Nutzdaten erwartet falls es im Puffer durch Z.B. schlechte Kabelverbindung oder andere tools gelangt ist
            stp_CrC = 4                                 // CheckSum erwartet falls es im Puffer durch Z.B. schlechte Kabelverbindung oder andere tools gelangt ist
        }
        /// <summary>
        /// Both buffers hold 120 bytes. If a read would append beyond that, Array.Copy throws, the
        /// receiver is reset, and the bytes just read are lost.
        /// </summary>
        static byte[] _EmpfBuff = new byte[120];        // ser.Empfangspuffer
        static byte[] ComBuffer = new byte[120];
        // Enthält der aktuell im ComBuffer enthaltende Datensatz die Daten der AdpaterCard?
        static byte _Com_State;
        /// <summary>
        /// This is the index in ComBuffer up to which the bytes of the current read have been
        /// parsed.
        /// </summary>
        static int _RedCnt;                             // Zählervariable für Aufruf des OnComm-Events würde mit einem FOR-Schleifenzähler arbeiten
        static int _WrtCnt;                             // Zählervariable für Aufruf des OnComm-Events
        /// <summary>
        /// This is the number of valid bytes in ComBuffer. Resetting it to 0 makes the next read
        /// overwrite the buffer from the start.
        /// </summary>
        static int _DatLen;                             // Zählervariable für Aufruf des OnComm-Events
        static int _EmpfCnt;                            // Anzahl der Bytes im Empfangspuffer
        static byte _RecStep;                           // Aktueller Schritt im Empfangspuffer
        /// <summary>
        /// This holds the previous unstuffed byte. A 0x02 stored here means that the next byte
        /// decides between a stuffed data 0x02 (followed by 0x00) and a new frame start.
        /// </summary>
        static byte _ByteOld;                           // Alter Wert des Puffer bevor neuer Wert eintritt
        static int _Reclength;                          // Empfangene DL/TRX Telegrammlänge
        static byte _RecSTB;                            // Empfangener DL/TRX Startblock

        /// <summary>
        /// bestimmung des Baudrate mittels der GUI
        /// </summary>
        public string BaudRate
        {
            get { return _Baudrate; }
            set { _Baudrate = value; }
        }

        /// <summary>
        /// bestimmung der Paritätsbits mittels der GUI
        /// </summary>
        public string Parity
        {
            get { return _Parity; }
            set { _Parity = value; }
        }

        /// <summary>
        /// bestimmung der Stoppbits mittels der GUI
        /// </summary>
        public string StopBits
        {
            get { return _StopBits; }
            set { _StopBits = value; }
        }
        /// <summary>
        /// bestimmung der Databits mittels der GUI
        /// </summary>
        public string DataBits
        {
            get { return _DataBits; }
            set { _DataBits = value; }
        }
        /// <summary>
        /// bestimmung des Comports mittels der GUI
        /// </summary>
        public string PortName
        {
            get { return _PortName; }
            set { _PortName = value; }
        }

        /// <summary>
        /// Welches Datentelegramm soll verwant werden
        /// </summary>
        public byte PresentConnectionType
        {
            get { return _ConectType; }
            set { _ConectType = value; }
        }
        /// <summary>
        /// Parameter für den Bytesummencheck
        /// </summary>
        public byte Com_State
        {
            get { return _Com_State; }
            set { _Com_State = value; }
        }

        /// <summary>
        /// Konstruktor, falls zuzüglich zu der Decleration etwas abgearbeitet werden soll
        /// </summary>
        public RS232HdwCore()
        {
            _PortName = "COM1";
            // These strings are parsed in OpenComPort. Parity is matched without regard to case,
            // so "none" maps to Parity.None, and StopBits "1" maps to StopBits.One through its
            // numeric value.
            _Baudrate = "115200";
            _Parity = "none";
            _DataBits = "8";
            _StopBits = "1";
            _ConectType = 0;
            _RecStep = (byte)DnglRxD_Step.stp_STX;
            _EmpfCnt = 0;
            _WrtCnt = 0;
            _RedCnt = 0;
            _DatLen = 0;
            // The handler is attached once per instance. Its receive state is static, so two
            // instances would share it.
            ComPrt.DataReceived += new SerialDataReceivedEventHandler(ComPrtDataReceived);
        }
        /// <summary>
        /// Comport öffnen
        /// </summary>
        /// <returns>True : Comport erfolgreich geöffnet; False : Fehler beim Öffnen des Comports</returns>
        public bool OpenComPort()
        {
            // Versuche den Comport zu öffnen
            try
            {
                // Kommunikationsparameter resetten
                _EmpfCnt = 0;
                // The counters are cleared before reopening so that a partial frame from an
                // earlier session is not continued.
                _RecStep = (byte)DnglRxD_Step.stp_STX;
                _WrtCnt = 0;
                _RedCnt = 0;
                _DatLen = 0;

                // Comport ist schon offen - den Comport erstmal schliessen
                if (ComPrt.IsOpen == true)
                {
                    ComPrt.Close();
                }

                //ComPort Einstellungen
                ComPrt.BaudRate = System.Int32.Parse(_Baudrate);
                ComPrt.DataBits = System.Int32.Parse(_DataBits);
                ComPrt.StopBits = (System.IO.Ports.StopBits)Enum.Parse(typeof(System.IO.Ports.StopBits), _StopBits);
                ComPrt.Parity = (System.IO.Ports.Parity)Enum.Parse(typeof(System.IO.Ports.Parity), _Parity, true);
                ComPrt.PortName = _PortName;
                // A threshold of 1 raises DataReceived for every arriving byte. The handler
                // therefore has to assemble frames from pieces.
                ComPrt.ReceivedBytesThreshold = 1;
                ComPrt.WriteTimeout = 500;
                ComPrt.ReadTimeout = 500;
                // Any parse error from the settings above or any open failure lands in the catch
                // and is reported only as false.
                ComPrt.Open();
                return true;
            }
            // ComPort-Einstellungen schlugen fehl
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Comport für den ersten zugriff ordentlich vorbereiten
        /// </summary>
        public void ResetComportPara()
        {
            // Kommunikationsparameter ordentlich vorbereiten
            _EmpfCnt = 0;
            _RecStep = (byte)DnglRxD_Step.stp_STX;
            _WrtCnt = 0;
            _RedCnt = 0;
            _DatLen = 0;
        }
        /// <summary>
        /// ComPort schliessen
        /// </summary>
        /// <returns>True: Comport wurde erfolgreich geschlossen; False: Fehler beim Schliessen des Comports</returns>
        /// <remarks>Keine</remarks>
        public bool CloseComport()
        {
            try
            {
                // Wurde der Comport zu geöffnet change - den Comport erstmal schliessen
                if (ComPrt.IsOpen == true)
                {
                    // Pending input is read and both buffers are discarded before closing, so
                    // nothing is left to be delivered after Close.
                    ComPrt.ReadExisting();
                    ComPrt.DiscardInBuffer();
                    ComPrt.DiscardOutBuffer();
                    ComPrt.Close();
                }

                return true;
            }
            // ComPort-Einstellungen schlugen fehl
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Comport ist im Gerät installiert!
        /// </summary>
        /// <param name="CmpNm"> Prüfung ob es diesen Comport gibt</param>
        public bool ComportExist(string CmpNm)
        {
            // Get a list of serial port names.
            string[] ports = SerialPort.GetPortNames();
            //wenn string "COM1" existiert 
            return ports.Contains(CmpNm);
        }

        /// <summary> 
        /// Möglichkeiten bestimmen ob und was alles passieren soll
        /// </summary>
        private void ComPrtDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // This waits briefly so that more bytes of a telegram are already buffered when
            // BytesToRead is taken.
            System.Threading.Thread.Sleep(6);                   // Kleine Verzögerung für Windows rein 

            try
            {
                int RxCount = ComPrt.BytesToRead;                                               // Lese die bereitstehenden Bytes im Puffer zum Lesen
                byte[] RxBuff = new byte[RxCount];                                              // Lege für die Länge des Puffer RAM-Speicher an
                ComPrt.Read(RxBuff, 0, RxCount);                                                //Hole dir alle bereitstehenden Bytes vom Comport
                // Daten im RX-Buffer an den neu empfangenen Daten anhängen
                Array.Copy(RxBuff, 0, ComBuffer, _DatLen, RxBuff.Length);
                // Länge des Empfangspuffers erhöhen
                _DatLen = _DatLen + RxBuff.Length;

                // Parsing resumes at _RedCnt, so bytes from an earlier event that were already
                // examined are not processed twice.
                for (int i = _RedCnt; i < _DatLen; i++)         // Daten adressieren
                {
                    _RedCnt++;
                    // Wenn 1.Char STX und 2.Char nicht NUL; the unstuffed length byte and a 0x02
                    // without a following byte in this read are taken as they are.
                    if (((ComBuffer[i] == 0x02) && (i + 1 < _DatLen) && (ComBuffer[i + 1] != 0x00) && (_RecStep != (byte)DnglRxD_Step.stp_len)))
                    {
                        // in Empfangsschritt STX suchen
                        _RecStep = (byte)DnglRxD_Step.stp_STX;
                    }
                    switch (_RecStep)                           // Untersuche welcher Datenstatus es gerade gibt STB LEN DATA CHECKSUM
                    {
                        // Suche 1. & 2.Byte mit STX im Puffer => aufgrund SlaveDaten
                        case (byte)DnglRxD_Step.stp_STX:			// Stx ist im Datenpakt enthalten am Anfang eines Prufers 
                            // In this state every byte other than 0x02 is ignored.
                            if (ComBuffer[i] == 0x02)				// Wenn immer STX
                            {
                                _EmpfCnt = 0;						// Empfangszähler auf 0
                                _EmpfBuff[_EmpfCnt++] = ComBuffer[i];	// hier wird STX in den Empfangspuffer geschrieben
                                _ByteOld = ComBuffer[i];			// wert von "Rxd_Buff[RxdCount]" in "ByteOld" schreiben
                                _RecStep = (byte)DnglRxD_Step.stp_len;	// Empfangspuffer hochfahren		
                            }
                            break;
                        case (byte)DnglRxD_Step.stp_len:			// Länge/Stb-Vergleich
                            // The length directly follows STX and is never stuffed. A length of 0
                            // is rejected, because 0x02 followed by 0x00 would be a stuffed data
                            // byte.
                            if ((_ByteOld == 0x02) && (ComBuffer[i] != 0x00))			// wenn byteold STX ist
                            {
                                _EmpfBuff[_EmpfCnt++] = ComBuffer[i];			// lenght is not stuffed
                                _Reclength = (ComBuffer[i]);
                                _ByteOld = ComBuffer[i];		// erhöhen des Empfangszählers
                                _RecStep = (byte)DnglRxD_Step.stp_stb;	// kommunikationsschritt erhöhen

                            }
                            else
                            {
                                // Länge von 0 ist nicht erlaubt!
                                // Möglichkeit 1 => kein Telegramm
                                // Möglichkeit 2 => Gültigkeit nicht erfüllt
                                _RecStep = (byte)DnglRxD_Step.stp_STX;  // Empfangsschritt auf 0 um erneut auf STX zu prüfen
                                _EmpfCnt = 0;                           // Empfangsbuffer auf 0 setzen
                                _ByteOld = 0x00;						// letzten verarbeiteten wert von "RxdCount" in "ByteOld" = 0 schreiben
                                // Every reset also clears _DatLen and _RedCnt, so the next read is
                                // placed at the start of ComBuffer.
                                _DatLen = 0;
                                _RedCnt = 0;
                            }
                            break;
                        case (byte)DnglRxD_Step.stp_stb:			// STB wird mitgranviziert
                            // A 0x02 as start block is sent as 0x02 0x00. The first 0x02 is
                            // handled in the previous step, so here only the 0x00 is accepted, and
                            // it is dropped.
                            if (_ByteOld == 0x02)					// STX wird erkannt
                            {
                                // The 0x02 itself was already stored as the start block. Only the
                                // 0x00 stuff byte is skipped, and the state stays at the start
                                // block.
                                if (ComBuffer[i] == 0x00)			// wenn das gelesene byte gestuffed ist
                                {
                                    _ByteOld = ComBuffer[i];		// letzten verarbeiteten wert von "Rxd_Buff[RxdCount]" in "ByteOld" schreiben
                                    _RecStep = (byte)DnglRxD_Step.stp_stb;	// und mit dem stb telegramm erstemal nicht weiter machen
                                }
                                else
                                {
                                    _RecStep = (byte)DnglRxD_Step.stp_STX;  // Empfangsschritt auf 0 um erneut auf STX zu prüfen
                                    _EmpfCnt = 0;                           // Empfangsbuffer auf 0 setzen
                                    _ByteOld = 0x00;						// letzten verarbeiteten wert von "RxdCount" in "ByteOld" = 0 schreiben
                                    _DatLen = 0;
                                    _RedCnt = 0;
                                }
                            }
                            else
                            {
                                _EmpfBuff[_EmpfCnt++] = ComBuffer[i];			// STB Byte mit in den Empfangspuffer geschrieben
                                _RecSTB = (ComBuffer[i]);
                                _ByteOld = ComBuffer[i];		// letzten verarbeiteten wert von "Rxd_Buff[RxdCount]" in "ByteOld" schreiben
                                _RecStep = (byte)DnglRxD_Step.stp_Data;	// kommunikationsschritt erhöhen
                            }
                            break;
                        case (byte)DnglRxD_Step.stp_Data:			// Datenverarbeitung
                            // Inside the data, a 0x02 must be followed by 0x00. That stuff byte is
                            // skipped and is not counted in _EmpfCnt.
                            if (_ByteOld == 0x02)					// STX wird erkannt
                            {
                                if (ComBuffer[i] == 0x00)			// wenn das gelesene byte = NUL
                                {
                                    _ByteOld = ComBuffer[i];
                                    // The frame is complete once _EmpfCnt reaches length + 2,
                                    // counting STX and the length byte. For example, a length of 5
                                    // ends the data after 7 stored bytes.
                                    if (_EmpfCnt >= _Reclength + 2) // Check whether DL or TDK
                                    {
                                        _RecStep = (byte)DnglRxD_Step.stp_CrC;
                                    }
                                    else
                                    {
                                        _RecStep = (byte)DnglRxD_Step.stp_Data;
                                    }
                                }
                                else
                                {
                                    _RecStep = (byte)DnglRxD_Step.stp_STX;  // Empfangsschritt auf 0 um erneut auf STX zu prüfen
                                    _EmpfCnt = 0;                           // Empfangsbuffer auf 0 setzen
                                    _ByteOld = 0x00;						// letzten verarbeiteten wert von "RxdCount" in "ByteOld" = 0 schreiben
                                    _DatLen = 0;
                                    _RedCnt = 0;
                                }
                            }
                            else
                            {
                                _EmpfBuff[_EmpfCnt++] = ComBuffer[i];
                                _ByteOld = ComBuffer[i];
                                // A stored 0x02 never completes the frame here, because its 0x00
                                // stuff byte still has to be consumed on the next pass.
                                if (_EmpfCnt >= _Reclength + 2 && ComBuffer[i] != 0x02)
                                {
                                    _RecStep = (byte)DnglRxD_Step.stp_CrC;
                                }
                                else
                                {
                                    _RecStep = (byte)DnglRxD_Step.stp_Data;
                                }
                            }
                            break;

                        case (byte)DnglRxD_Step.stp_CrC:			// Prüfsummenvergleich
                            byte crc_empf = ComBuffer[i];		    // Die Zeitvariable den Checksummenvergleich
                            // The checksum covers the first length + 1 stored bytes, starting with
                            // STX. With a length of 5 this is 6 bytes of _EmpfBuff.
                            // CrC16 never returns more than 0xFF, so the conversion to a byte
                            // cannot overflow.
                            byte crc = System.Convert.ToByte(Checksumme.CrC16(_EmpfBuff, _Reclength + 1));

                            if (crc_empf == crc)
                            {
                                // On a match, length + 2 bytes are copied into the shared RxData
                                // buffer before Com_State is set to 1, so a poller that sees 1
                                // also sees the data.
                                Array.Copy(_EmpfBuff, Dat.RxData, _Reclength + 2);
                                Dat.RxD_STB = _RecSTB;
                                Com_State = 1;
                                _RecStep = (byte)DnglRxD_Step.stp_STX;	// Empfangsschritt auf 0 um erneut auf stx zu prüfen

                                _EmpfCnt = 0;							// Empfangsbuffer auf 0
                                _ByteOld = 0x00;						// letzten verarbeiteten wert von "RxdCount" in "ByteOld" = 0 schreiben
                                _DatLen = 0;
                                _RedCnt = 0;
                                // Any bytes that arrived after the frame are dropped together with
                                // the input buffer.
                                ComPrt.DiscardInBuffer();
                            }
                            else
                            {
                                // State 2 makes Data_Transmit send the telegram again if tries
                                // remain.
                                Com_State = 2;
                                _RecStep = (byte)DnglRxD_Step.stp_STX;	// Empfangsschritt auf 0 um erneut auf stx zu prüfen

                                _EmpfCnt = 0;							// Empfangsbuffer auf 0
                                _ByteOld = 0x00;						// letzten verarbeiteten wert von "RxdCount" in "ByteOld" = 0 schreiben
                                _DatLen = 0;
                                _RedCnt = 0;
                                ComPrt.DiscardInBuffer();
                            }
                            break;

                    }
                }
                // Every byte read has been parsed and a frame in progress is kept in _EmpfBuff, so
                // the next read is placed at the start of ComBuffer again.
                _DatLen = 0;
                _RedCnt = 0;
            }
            catch
            {
                // A failed read or a frame beyond the buffers starts the receiver afresh.
                ResetComportPara();
            }

        }

        /// <summary>
        /// Daten auf Serielle Schnitsstelle schreiben
        /// </summary>
        /// <returns>[BYTE] = 1: Daten erfolgreich gesendet; 2: Comport nicht offen; 255: Fehler beim Senden</returns>
        /// <param name="TxData">[byte] TxdFrame für senden</param>
        /// <param name="Laenge">[INT] Länge des Telegramms</param>
        public byte Transmit_Data(byte[] TxData, int Laenge)
        {
            // The output can grow by one byte for each 0x02 in the telegram. The buffer holds 120
            // bytes, and an overflow raises an exception that is returned as 0xFF.
            byte[] TxBuffer = new byte[120]; //Puffer für die Gesamte Telegrammlänge

            // Empfangszähler zurücksetzen
            _EmpfCnt = 0;
            // A new telegram waits for a new answer, so the state of the previous one is cleared.
            _Com_State = 0;

            try
            {
                //Wenn Port für Senden offen, überschreibe den Puffer (TxBuffer) an den Seriellen-Port
                if (ComPrt.IsOpen == true)
                {
                    // STX and the length byte are copied unstuffed, so a receiver can still
                    // recognise the frame start and the length.
                    TxBuffer[0] = TxData[0];                // STX - geht immer ungestufft raus
                    TxBuffer[1] = TxData[1];                // Länge - geht immer ungestufft raus

                    short y = 2;                            // Offset im TxBuffer-Array wo die nächsten Daten geschrieben werden sollen
                    ushort stuffCount = 0;                  // Anzahl der Stuffbytes

                    for (int x = 2; x < Laenge; x++)        // Datenpaket via STX + Len + STB+ Stuff + Data + Stuff CS + STX- critical
                    {
                        TxBuffer[y++] = TxData[x];          // STB + Stuff + Data + Stuff CS ab Position 2 in den TxBuffer kopieren
                        // Every 0x02 from index 2 on, including the start block and the checksum,
                        // is followed by an inserted 0x00. For example, a telegram of 6 bytes with
                        // one 0x02 in the data is written as 7 bytes.
                        if (TxData[x] == 0x02)              // Wenn Daten Byte 0x02 => stuffen nötig
                        {
                            TxBuffer[y++] = 0x00;           // Wert 0 - stuffen in den TxBuffer einfügen
                            stuffCount++;                   // Anzahl der Stuffbytes um 1 erhöhen
                        }
                    }

                    //Write the buffer data into the Serial port
                    ComPrt.Write(TxBuffer, 0, Laenge + stuffCount);
                    // 0x01 means the write completed. It does not mean that a reply was received.
                    return 0x01;
                }
                else
                {
                    return 0x02;
                }
            }
            catch
            {
                return 0xff;
            }
        }
    }
}
