namespace Notch.Core;

/// <summary>ein gefundenes USB-Laufwerk</summary>
public sealed record UsbDrive(string Root, string Label, long Size, long Free);

/// <summary>
/// Ein Bluetooth-Gerät aus dem Windows-Gerätekatalog.
/// </summary>
/// <remarks>
/// <see cref="Battery"/> ist der Akkustand in Prozent — null heißt: unbekannt.
/// <see cref="CodMajor"/>/<see cref="CodMinor"/> sind die Bluetooth-Geräteklasse (Haupt- und Unterklasse).
/// </remarks>
public sealed record BluetoothDevice(
    string Id, string Name, bool Connected, int? Battery,
    bool Initial = false, int CodMajor = 0, int CodMinor = 0);
