// Stand-in for UsbDriverCheck.exe, the driver check that AdapterCheck starts from its working
// directory when it finds no adapter on Windows 8 or later. It only says that it ran.
class UsbDriverCheck
{
	static void Main()
	{
		System.Console.WriteLine("UsbDriverCheck stand-in ran");
	}
}
