/*
 * Lists the print and serial choices offered on this computer by merging the installed print
 * queues with device data read through SetupAPI. PrinterChoices combines the queues, the present
 * "Printers" devices that match no queue, and the Bluetooth printers found by BluetoothPrinters.
 * BluetoothPrinters pairs present Bluetooth devices with present COM ports through the MAC address
 * inside each instance id. SerialPortChoices labels ports as "COM8 — model", and PortNameOf strips
 * the label back to the port name. Every SetupAPI device set is opened, walked by index until
 * enumeration fails, and freed in a finally block.
 */
using System.Drawing.Printing;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace JalnoBex.Infrastructure.UI.Printing;

/// <summary>
/// Descubrimiento de periféricos de impresión del equipo.
/// + Las colas de impresión instaladas.
/// + Los dispositivos de la clase "Printers" (GUID 4d36e979) que no tienen cola:
///   están conectados pero les falta el controlador.
/// + Las impresoras Bluetooth (clase "Bluetooth": GUID e0cbf06c) y sus puertos COM
///   de servicio (GUID 4d36e978). Un puerto COM solo se asocia a una impresora
///   cuando hay un dispositivo Bluetooth presente con la MISMA dirección MAC.
/// </summary>
internal static partial class PeripheralDiscovery
{
    /// <summary>Sufijo que marca un dispositivo sin controlador.</summary>
    public const string MissingDriverSuffix = " (controlador no disponible)";

    // Constantes y firmas de SetupAPI (setupapi.dll).
    private const uint DigcfPresent = 0x00000002;
    private const uint SpdrpDeviceDesc = 0x00000000;
    private const uint SpdrpFriendlyName = 0x0000000C;

    private static readonly Guid GuidClassPrinters = new("4d36e979-e325-11ce-bfc1-08002be10318");
    private static readonly Guid GuidClassBluetooth = new("e0cbf06c-cd8b-4647-bb8a-263b43f0f974");
    private static readonly Guid GuidClassPorts = new("4d36e978-e325-11ce-bfc1-08002be10318");

    /// <summary>
    /// SetupDiGetClassDevsW returns this value (-1) on failure, and both enumerators then return an
    /// empty list instead of throwing.
    /// </summary>
    private static readonly IntPtr InvalidHandle = new(-1);

    /// <summary>
    /// Only DigcfPresent is passed, so the set holds the devices of the one class that are
    /// currently connected, from every enumerator because the enumerator is null. Each set must be
    /// freed with SetupDiDestroyDeviceInfoList.
    /// </summary>
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr SetupDiGetClassDevsW(
        ref Guid classGuid,
        string? enumerator,
        IntPtr hwndParent,
        uint flags);

    /// <summary>
    /// Returns false once memberIndex passes the last device, and the enumeration loops use that as
    /// their only stop condition. The cbSize of deviceInfoData must be set before the first call.
    /// </summary>
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(
        IntPtr deviceInfoSet,
        uint memberIndex,
        ref SpDevInfoData deviceInfoData);

    /// <summary>
    /// ReadRegistryString calls this twice: first with a null buffer to learn the byte size, then
    /// with a buffer of that size.
    /// </summary>
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiGetDeviceRegistryPropertyW(
        IntPtr deviceInfoSet,
        ref SpDevInfoData deviceInfoData,
        uint property,
        out uint propertyRegDataType,
        byte[]? propertyBuffer,
        uint propertyBufferSize,
        out uint requiredSize);

    // El instance id lleva la dirección MAC de los dispositivos Bluetooth.
    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInstanceIdW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceInstanceIdW(
        IntPtr deviceInfoSet,
        ref SpDevInfoData deviceInfoData,
        StringBuilder deviceInstanceId,
        int deviceInstanceIdSize,
        out int requiredSize);

    /// <summary>
    /// Called in a finally block after each enumeration so that the set is freed even if a read
    /// throws.
    /// </summary>
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

    /// <summary>Colas de impresión instaladas, ordenadas por nombre.</summary>
    public static IReadOnlyList<string> InstalledPrinters()
    {
        // The collection is non-generic, hence Cast. Sorting is ordinal and ignores case, so "pos"
        // and "POS" sort together.
        return PrinterSettings.InstalledPrinters
            .Cast<string>()
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Cola instalada, dispositivo sin controlador y modelo Bluetooth.</summary>
    public static IReadOnlyList<string> PrinterChoices()
    {
        // The result is ordered as follows: installed queues (sorted), then driverless devices
        // (sorted, with MissingDriverSuffix), then Bluetooth printers in SetupAPI order. The same
        // display strings are later parsed by HasMissingDriver and TryGetBluetoothPort.
        var installed = InstalledPrinters();
        var choices = new List<string>(installed);
        foreach (var device in PrinterDevicesWithoutQueue(installed))
        {
            choices.Add(device + MissingDriverSuffix);
        }

        foreach (var (port, device) in BluetoothPrinters())
        {
            // A Bluetooth model is hidden when some queue name contains it. For example, the queue
            // "PT-210 Receipt" hides the model "PT-210". Unlike PrinterDevicesWithoutQueue, only
            // this one direction is checked.
            var listed = installed.Any(
                queue => queue.Contains(device, StringComparison.OrdinalIgnoreCase));
            if (!listed)
            {
                // For the model "PT-210" on COM8 this adds "PT-210 (Bluetooth COM8)".
                choices.Add(BluetoothChoice(device, port));
            }
        }

        return choices;
    }

    /// <summary>True si la opción no va a conectar porque no tiene controlador.</summary>
    public static bool HasMissingDriver(string? printerName)
    {
        // Ordinal and case-sensitive, so only the exact suffix added by PrinterChoices counts.
        return !string.IsNullOrWhiteSpace(printerName)
               && printerName.EndsWith(MissingDriverSuffix, StringComparison.Ordinal);
    }

    /// <summary>Extrae el puerto COM de una opción de impresora Bluetooth.</summary>
    public static bool TryGetBluetoothPort(string? choice, out string port)
    {
        port = string.Empty;
        if (string.IsNullOrWhiteSpace(choice))
        {
            return false;
        }

        // Trim lets the end-anchored pattern match even when the choice carries trailing spaces.
        // Matching ignores case, so "x (bluetooth com8)" gives "COM8".
        var match = BluetoothChoicePattern().Match(choice.Trim());
        if (!match.Success)
        {
            return false;
        }

        port = match.Groups[1].Value.ToUpperInvariant();
        return true;
    }

    /// <summary>Nombre interno del puerto (<c>COM8</c>) a partir de la etiqueta mostrada.</summary>
    public static string PortNameOf(string? label)
    {
        if (string.IsNullOrWhiteSpace(label))
        {
            return string.Empty;
        }

        // "COM8 — PT-210" gives "COM8". split must be greater than 0, so a label that starts with
        // the separator is returned whole, trimmed. A label without the separator is also returned
        // trimmed.
        int split = label.IndexOf(" — ", StringComparison.Ordinal);
        return (split > 0 ? label[..split] : label).Trim();
    }

    /// <summary>Puertos COM del equipo; los de una impresora Bluetooth llevan el modelo.</summary>
    public static IReadOnlyList<string> SerialPortChoices()
    {
        // Maps each Bluetooth COM port to its model, ignoring case. Grouping keeps the first model
        // per port, so ToDictionary never sees a duplicate key.
        var bluetooth = BluetoothPrinters()
            .GroupBy(item => item.Port, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.First().Device,
                StringComparer.OrdinalIgnoreCase);

        // The sort is ordinal text order, not numeric, so "COM10" comes before "COM2". A port
        // without a Bluetooth model is listed by its bare name.
        return SerialPort.GetPortNames()
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .Select(port => bluetooth.TryGetValue(port, out var device) ? port + " — " + device : port)
            .ToList();
    }

    /// <summary>
    /// This layout must stay in step with BluetoothChoicePattern, or TryGetBluetoothPort stops
    /// recognising the choices.
    /// </summary>
    private static string BluetoothChoice(string device, string port) =>
        device + " (Bluetooth " + port + ")";

    private static Regex BluetoothChoicePattern() => new(@"\(Bluetooth (COM\d+)\)$", RegexOptions.IgnoreCase);

    // ------------------------------------------------------ Puertos COM / serie

    private static IReadOnlyList<(string Port, string Device)> BluetoothPrinters()
    {
        // The first pass indexes present Bluetooth devices by address, keeping the first name per
        // address. Devices whose instance id yields no address, or that have a blank name, are
        // left out.
        var presentNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var device in EnumeratePresent(GuidClassBluetooth))
        {
            var address = BluetoothAddress(device.InstanceId);
            if (address is not null && !string.IsNullOrWhiteSpace(device.Name))
            {
                presentNames.TryAdd(address, device.Name);
            }
        }

        var results = new List<(string Port, string Device)>();
        // The second pass keeps only COM-port devices whose instance id carries an address that is
        // also held by a present Bluetooth device. A port whose paired device is off is therefore
        // never listed.
        foreach (var device in EnumeratePresent(GuidClassPorts))
        {
            var address = BluetoothAddress(device.InstanceId);
            if (address is null || !presentNames.TryGetValue(address, out var model))
            {
                continue;
            }

            // The port is read from the device name: a name containing "(com8)" gives "COM8" after
            // upper-casing.
            var match = ComPortPattern().Match(device.Name);
            if (!match.Success)
            {
                continue;
            }

            var com = match.Groups[1].Value.ToUpperInvariant();
            // If several port devices report the same COM name, only the first one is kept,
            // together with its model.
            if (!results.Any(item => string.Equals(item.Port, com, StringComparison.OrdinalIgnoreCase)))
            {
                results.Add((com, model));
            }
        }

        return results;
    }

    /// <summary>Extrae la dirección MAC de un instance id de Bluetooth.</summary>
    private static string? BluetoothAddress(string instanceId)
    {
        // Returns the first run of exactly twelve hex digits that is not directly after a hyphen
        // and is not twelve zeros, in upper case. For example, "x\abc_0011223344ff" gives
        // "0011223344FF". It returns null when no run qualifies.
        foreach (Match match in BluetoothAddressPattern().Matches(instanceId))
        {
            // Descarta las coincidencias precedidas de guion.
            if (match.Index > 0 && instanceId[match.Index - 1] == '-')
            {
                continue;
            }

            var address = match.Groups[1].Value.ToUpperInvariant();
            if (address != "000000000000")
            {
                return address;
            }
        }

        return null;
    }

    /// <summary>
    /// The lookarounds reject runs longer than twelve hex digits, so a longer hex run never yields
    /// a twelve-digit slice.
    /// </summary>
    private static Regex BluetoothAddressPattern() => new("(?<![0-9A-F])([0-9A-F]{12})(?![0-9A-F])", RegexOptions.IgnoreCase);

    private static Regex ComPortPattern() => new(@"\((COM\d+)\)", RegexOptions.IgnoreCase);

    /// <summary>
    /// Dispositivos presentes de la clase "Printers" cuyo nombre no coincide con
    /// ninguna cola instalada: están conectados pero sin controlador.
    /// </summary>
    private static IReadOnlyList<string> PrinterDevicesWithoutQueue(
        IReadOnlyList<string> installed)
    {
        var results = new List<string>();
        var set = OpenPresentSet(GuidClassPrinters);
        if (set == InvalidHandle)
        {
            return results;
        }

        try
        {
            // cbSize must equal the managed size of the struct for SetupAPI to accept it. The same
            // struct is reused for every index.
            var data = new SpDevInfoData { cbSize = (uint)Marshal.SizeOf<SpDevInfoData>() };
            for (uint index = 0; SetupDiEnumDeviceInfo(set, index, ref data); index++)
            {
                var name = ReadDeviceName(set, ref data);
                // Cotejo de subcadena en los dos sentidos contra las colas instaladas.
                if (string.IsNullOrWhiteSpace(name)
                    || installed.Any(queue =>
                        queue.Contains(name, StringComparison.OrdinalIgnoreCase)
                        || name.Contains(queue, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                // Several devices can share a name, and the list keeps one copy of each, compared
                // without regard to case.
                if (!results.Any(existing =>
                        string.Equals(existing, name, StringComparison.OrdinalIgnoreCase)))
                {
                    results.Add(name);
                }
            }
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(set);
        }

        results.Sort(StringComparer.OrdinalIgnoreCase);
        return results;
    }

    /// <summary>
    /// FriendlyName primero; si falta, la descripción del dispositivo.
    /// </summary>
    private static string? ReadDeviceName(IntPtr set, ref SpDevInfoData data)
    {
        var name = ReadRegistryString(set, ref data, SpdrpFriendlyName);
        // Returns null only when both the friendly name and the description are missing or blank.
        return string.IsNullOrWhiteSpace(name) ? ReadRegistryString(set, ref data, SpdrpDeviceDesc) : name;
    }

    private static string? ReadRegistryString(IntPtr set, ref SpDevInfoData data, uint property)
    {
        // The first call is expected to fail, and only its reported size is used. Fewer than two
        // bytes means the property is absent or holds no whole UTF-16 character, so the result is
        // null.
        SetupDiGetDeviceRegistryPropertyW(set, ref data, property, out _, null, 0, out var required);
        if (required < sizeof(char))
        {
            return null;
        }

        var buffer = new byte[(int)required];
        if (!SetupDiGetDeviceRegistryPropertyW(set, ref data, property, out _, buffer, (uint)buffer.Length, out _))
        {
            return null;
        }

        // The property is UTF-16 text ending in one or more null characters. Those are removed,
        // then the surrounding spaces.
        return Encoding.Unicode.GetString(buffer).TrimEnd('\0').Trim();
    }

    /// <summary>
    /// Only devices that have both a non-blank name and an instance id are recorded as snapshots.
    /// </summary>
    private readonly record struct DeviceSnapshot(string Name, string InstanceId);

    /// <summary>
    /// The field order must match the native SP_DEVINFO_DATA. Because Reserved is pointer-sized,
    /// the size differs between 32- and 64-bit processes, which is why cbSize is computed with
    /// Marshal.SizeOf.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SpDevInfoData
    {
        public uint cbSize;
        public Guid ClassGuid;
        public uint DevInst;
        public IntPtr Reserved;
    }

    // --------------------------------------------------- SetupAPI / registro

    /// <summary>Todo dispositivo presente de la clase, con su nombre y su instance id.</summary>
    private static List<DeviceSnapshot> EnumeratePresent(Guid classGuid)
    {
        var results = new List<DeviceSnapshot>();
        var set = OpenPresentSet(classGuid);
        if (set == InvalidHandle)
        {
            return results;
        }

        try
        {
            var data = new SpDevInfoData { cbSize = (uint)Marshal.SizeOf<SpDevInfoData>() };
            for (uint index = 0; SetupDiEnumDeviceInfo(set, index, ref data); index++)
            {
                var name = ReadDeviceName(set, ref data);
                var instanceId = ReadInstanceId(set, ref data);
                if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(instanceId))
                {
                    results.Add(new DeviceSnapshot(name, instanceId));
                }
            }
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(set);
        }

        return results;
    }

    /// <summary>
    /// Where SetupAPI does not exist (Mono on Linux), there is no device set, as when the call
    /// fails, so discovery lists only what the rest of the machine offers.
    /// </summary>
    private static IntPtr OpenPresentSet(Guid classGuid)
    {
        try { return SetupDiGetClassDevsW(ref classGuid, null, IntPtr.Zero, DigcfPresent); }
        catch (DllNotFoundException) { return InvalidHandle; }
    }

    private static string? ReadInstanceId(IntPtr set, ref SpDevInfoData data)
    {
        // The buffer holds 512 characters. If an id does not fit, the call fails, null is
        // returned, and the device is skipped by EnumeratePresent.
        var builder = new StringBuilder(512);
        return SetupDiGetDeviceInstanceIdW(
                   set, ref data, builder, builder.Capacity, out _)
            ? builder.ToString()
            : null;
    }

    /// <summary>Velocidades habituales del puerto serie.</summary>
    public static readonly int[] BaudRates = [9600, 19200, 38400, 57600, 115200];
}
