/*
 * Sends a byte array to a named Windows printer as one RAW job: it opens the printer, starts a
 * level-1 document, writes everything as a single page, then ends the page, the document and the
 * printer handle. Each failing spooler call becomes a Win32Exception that carries the last Win32
 * error code. The nested finally blocks end a started document and close an opened printer even
 * when a later step throws.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace WeldaNor.Hardware.Printing;

/// <summary>
/// Sends raw bytes (e.g. ESC/POS) to a Windows printer through the spooler, untouched by any driver
/// rendering. Windows only.
/// </summary>
public static class RawPrinter
{
    /// <summary>
    /// Sequential layout with Unicode strings matches the DOC_INFO_1 structure that StartDocPrinter
    /// reads at level 1, so the field order must stay as it is.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo1
    {
        public string? DocName;
        /// <summary>
        /// Left null so the job goes to the printer's port rather than being redirected to a file.
        /// </summary>
        public string? OutputFile;
        public string? DataType;
    }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "OpenPrinterW")]
    private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

    /// <summary>
    /// Returns the new job id, so 0 means the spooler refused the document.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "StartDocPrinterW")]
    private static extern int StartDocPrinter(IntPtr printer, int level, [In] DocInfo1 docInfo);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr printer, byte[] data, int count, out int written);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr printer);

    /// <summary>One RAW print job holding <paramref name="data"/>. Throws a Win32Exception when the spooler refuses.</summary>
    public static void Send(string printerName, byte[] data, string documentName)
    {
        if (!OpenPrinter(printerName, out var printer, IntPtr.Zero)) throw Failed($"open printer '{printerName}'");
        try
        {
            // Level 1 pairs with DocInfo1, and the "RAW" data type makes the spooler pass the
            // bytes to the port without driver rendering.
            if (StartDocPrinter(printer, 1, new DocInfo1 { DocName = documentName, DataType = "RAW" }) == 0) throw Failed("start the print job");
            try
            {
                if (!StartPagePrinter(printer)) throw Failed("start the page");
                // A call that succeeds but reports fewer bytes written than given also counts as a
                // failure, so a partly sent slip is reported rather than accepted.
                if (!WritePrinter(printer, data, data.Length, out var written) || written != data.Length) throw Failed("write to the printer");
                if (!EndPagePrinter(printer)) throw Failed("end the page");
            }
            finally { EndDocPrinter(printer); }
        }
        finally { ClosePrinter(printer); }
    }

    private static Win32Exception Failed(string what)
    {
        // Read straight away, before another call can overwrite the thread's last error. This only
        // works because every import declares SetLastError = true.
        var error = Marshal.GetLastWin32Error();
        // The message names the step and adds the system text for the code, for example "Could not
        // start the page: …", while NativeErrorCode keeps the raw number.
        return new Win32Exception(error, $"Could not {what}: {new Win32Exception(error).Message}");
    }
}
