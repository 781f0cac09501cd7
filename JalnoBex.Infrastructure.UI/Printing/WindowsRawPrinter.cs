/*
 * Sends the ticket bytes unchanged (a RAW job) to a Windows print queue through the spooler. Where
 * the queue or the spooler can't be reached it throws, and the caller shows the ticket text instead.
 */
using System.Runtime.InteropServices;
using JalnoBex.Application;

namespace JalnoBex.Infrastructure.UI.Printing;

internal sealed class WindowsRawPrinter : IThermalPrinter
{
    private readonly string _printerName;

    public WindowsRawPrinter(string printerName)
    {
        if (string.IsNullOrWhiteSpace(printerName))
            throw new ArgumentException("Falta el nombre de la impresora de Windows.");
        _printerName = printerName.Trim();
    }

    public void Write(byte[] payload)
    {
        IntPtr handle = IntPtr.Zero;
        try
        {
            if (!OpenPrinter(_printerName, out handle, IntPtr.Zero))
                throw Failure("abrir");
            var document = new DocInfo { DocName = "Ticket Posly", DataType = "RAW" };
            if (StartDocPrinter(handle, 1, document) == 0)
                throw Failure("iniciar el trabajo en");
            try
            {
                StartPagePrinter(handle);
                var buffer = Marshal.AllocHGlobal(payload.Length);
                try
                {
                    Marshal.Copy(payload, 0, buffer, payload.Length);
                    if (!WritePrinter(handle, buffer, payload.Length, out int written) || written != payload.Length)
                        throw Failure("enviar el ticket a");
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
                EndPagePrinter(handle);
            }
            finally
            {
                EndDocPrinter(handle);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            throw new InvalidOperationException(
                $"No se pudo imprimir en \"{_printerName}\": la cola de impresión de Windows no está disponible en este equipo.", ex);
        }
        finally
        {
            if (handle != IntPtr.Zero) ClosePrinter(handle);
        }
    }

    private InvalidOperationException Failure(string action) =>
        new($"No se pudo {action} la impresora \"{_printerName}\" (error {Marshal.GetLastWin32Error()}).");

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo
    {
        public string DocName = string.Empty;
        public string? OutputFile;
        public string DataType = string.Empty;
    }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string printerName, out IntPtr handle, IntPtr defaults);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr handle, int level, [In] DocInfo document);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr handle, IntPtr bytes, int count, out int written);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr handle);
}
