/*
 * Declares enums naming the attached adapter kind and the application edition, each with an
 * unknown fallback.
 */
using System.Windows.Forms;

using AdapterCheck.SerialComPort;




namespace AdapterCheck.HdwCore;

public enum AdapterType
{
	Dongle = 0,
	Enrollment = 1,
	Network = 2,
	Emulator = 3,
	Unknown = 4
}

public enum AppVersion
{
	Light = 1,
	System = 2,
	SystemPlus = 3,
	UnKnowing = 4

}
