/*
 * Enums for serial communication settings: protocol, transport, dongle encryption, adapter kind
 * and version, receiver unit and status.
 */
namespace AdapterCheck.SerialComPort;

public enum PrtklType
{
	Funk_13 = 1,
	Enrol_03,
	Network_31,
	BLE_1010,
	FileMan
}

public enum WorTrType
{
	WorUSB,
	WorEG,
	WorKEY
}

public enum DnglCrypt
{
	Crypt_OFF = 0,
	Crypt_ON = 195
}

/// <summary>
/// Shares its name with AdapterCheck.HdwCore.AdapterType but has different members and values.
/// </summary>
public enum AdapterType
{
	CC2500Dongle,
	Network,
	Enrollment,
	BLEDongle
}

public enum AdapterVersType
{
	DongleLight = 3,
	DongleSystem,
	DongleSystemPlus
}

public enum EmpfEinh
{
	EmpfAW = 0,
	EmpfEG = 1,
	EmpfEk = 2,
	EmpfAwBle = 3,
	EmpfEgBle = 4
}

public enum CmpStatus
{
	/// <summary>
	/// Implicit numbering makes bussy 0, successful 1 and ComError 2, so ready continues at 3.
	/// </summary>
	bussy,
	successful,
	ComError,
	ready = 3,
	CrCError = 4,
	GenericError = 255
}
