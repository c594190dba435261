using System;
using System.Windows.Forms;
using AdapterCheck.HdwCore;
using AdapterCheck.SerialComPort;

namespace AdapterCheck;

/// <summary>
/// Main window: scans once for adapters when it opens and lists what was found.
/// </summary>
public class Fmain : Form
{
	/// <summary>
	/// The one port object shared by HardwareCore and RS232Interface.
	/// </summary>
	public static RS232HdwCore RS232 = new RS232HdwCore();

	private ListBox lstAdapters = new ListBox();

	public Fmain()
	{
		Text = "AdapterCheck";
		Width = 720;
		Height = 300;
		lstAdapters.Dock = DockStyle.Fill;
		Controls.Add(lstAdapters);
	}

	protected override void OnLoad(EventArgs e)
	{
		base.OnLoad(e);
		var adapters = new HardwareCore().GetAllConnectedAdapters();
		foreach (var a in adapters)
		{
			lstAdapters.Items.Add($"COM{a.ComPortNumber}   Name: {a.Name}   Edition: {a.UsbDongleVersion}   Kind: {a.AdapterType}   Firmware: {a.AdapterVersion}   Serial number: {BitConverter.ToString(a.SerialNumber)}");
		}
		if (adapters.Length == 0)
		{
			lstAdapters.Items.Add("No adapter was found.");
		}
	}

	protected override void OnFormClosed(FormClosedEventArgs e)
	{
		RS232.CloseComport();
		base.OnFormClosed(e);
	}

	[STAThread]
	static void Main()
	{
		Application.Run(new Fmain());
	}
}
