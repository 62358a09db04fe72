/*
 * Finds the COM ports of the USB dongle through WMI. Detect lists the Plug and Play devices whose
 * caption contains "(COM" and keeps those whose device ID holds the dongle's VID/PID. It takes
 * each port name from the caption and assigns it by USB interface to a command port or a log port.
 * DonglePorts carries the result back to the caller.
 */
using System.Management;
using System.Text.RegularExpressions;

namespace IxnoRen.Services;

public sealed class DonglePorts
{
    public string? CommandPort { get; init; }
    public string? LogPort { get; init; }

    /// <summary>
    /// True when either port was found, even if the command port is missing.
    /// </summary>
    public bool DongleFound =>
        !string.IsNullOrWhiteSpace(CommandPort) ||
        !string.IsNullOrWhiteSpace(LogPort);
}

public static class DonglePortDetector
{
    private const string UsbVidPid = "VID_2FE3&PID_0004";
    /// <summary>
    /// Interface 02 is used as the command port and interface 00 as the log port.
    /// </summary>
    private const string CommandInterface = "MI_02";
    private const string LogInterface = "MI_00";

    /// <summary>
    /// Takes the port name from a caption such as "USB Serial Device (COM5)".
    /// </summary>
    private static readonly Regex ComPortRegex = new(
        @"\((COM\d+)\)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Asks WMI for the plug-and-play devices of the stick and maps their interfaces to COM
    /// ports. Never throws: any WMI failure, as on systems without WMI, gives an empty result.
    /// </summary>
    public static DonglePorts Detect()
    {
        try
        {
            string? commandPort = null;
            string? logPort = null;

            using var searcher = new ManagementObjectSearcher(
                "SELECT Caption, PNPDeviceID FROM Win32_PnPEntity WHERE Caption LIKE '%(COM%'");

            foreach (var device in searcher.Get())
            {
                using (device)
                {
                    var deviceId = device["PNPDeviceID"] as string ?? string.Empty;

                    if (!deviceId.Contains(UsbVidPid, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var match = ComPortRegex.Match(device["Caption"] as string ?? string.Empty);

                    if (!match.Success)
                    {
                        continue;
                    }

                    // Upper-cased so the name always has one form, such as "COM5".
                    var portName = match.Groups[1].Value.ToUpperInvariant();

                    if (deviceId.Contains(CommandInterface, StringComparison.OrdinalIgnoreCase))
                    {
                        // If more than one device matches an interface, the first one WMI lists
                        // wins.
                        commandPort ??= portName;
                    }
                    else if (deviceId.Contains(LogInterface, StringComparison.OrdinalIgnoreCase))
                    {
                        logPort ??= portName;
                    }
                }
            }

            return new DonglePorts
            {
                CommandPort = commandPort,
                LogPort = logPort
            };
        }
        catch
        {
            return new DonglePorts();
        }
    }
}
