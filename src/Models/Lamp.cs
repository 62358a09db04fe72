/*
 * One lamp from a scan: scan number, Bluetooth name, address, address type and signal strength,
 * plus a name the user can give it.
 */
namespace IxnoRen.Models;

public sealed class Lamp
{
    public int ScanNumber { get; set; }

    public string BluetoothName { get; set; } = string.Empty;

    public string Address { get; set; } = string.Empty;

    public string AddressType { get; set; } = string.Empty;

    public int Rssi { get; set; }

    public string Alias { get; set; } = string.Empty;

    /// <summary>
    /// Uses the Bluetooth name while the alias is blank or whitespace.
    /// </summary>
    public string DisplayName =>
        string.IsNullOrWhiteSpace(Alias)
            ? BluetoothName
            : Alias;

    public override string ToString()
    {
        return DisplayName + " (" + Address + ")";
    }
}
