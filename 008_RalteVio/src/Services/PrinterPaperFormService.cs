/*
 * Registers custom paper forms on a Windows printer through winspool, so output can use paper
 * sized for a sheet. EnsureForm builds a name from sizes rounded to millimetres, opens the printer
 * and deletes any form of that name. It then adds the form in portrait with a full imageable area
 * and closes the handle. Every path through it returns the form name, even when no form was
 * created, and failures reach the caller only through the optional log. TryDeleteForm removes one
 * named form.
 */
using System;
using System.Runtime.InteropServices;

namespace RalteVio.Services
{
    public static class PrinterPaperFormService
    {
        /// <summary>
        /// Level 1 tells AddForm to read the FormInfo1 layout.
        /// </summary>
        private const int FormInfoLevel = 1;

        /// <summary>Создаёт пользовательский формат принтера: короткая сторона × длинная сторона (портрет) + full imageable area.</summary>
        public static string EnsureForm(string? printerName, double widthMm, double heightMm, Action<string>? log = null)
        {
            // Example: 420.4×296.7 rounds to 420×297, giving "PS_420x297" with a size of
            // 297000×420000 thousandths of a millimetre. The name keeps the caller's order, so
            // 297×420 gives "PS_297x420" with the same size.
            var width = Math.Max(1, (int)Math.Round(widthMm));
            var height = Math.Max(1, (int)Math.Round(heightMm));
            var formName = "PS_" + width + "x" + height;
            var shortSide = Math.Min(width, height);
            var longSide = Math.Max(width, height);
            // Checked arithmetic throws OverflowException for sides above about 2.1 million mm.
            // This happens before the try block, so the exception reaches the caller instead of
            // the log.
            var widthMicrons = checked(shortSide * 1000);
            var heightMicrons = checked(longSide * 1000);

            // With no printer named, the name comes back without any printer call.
            if (string.IsNullOrWhiteSpace(printerName))
            {
                log?.Invoke("PRINT form skip: empty printer");
                return formName;
            }

            IntPtr printer = IntPtr.Zero;
            try
            {
                if (!OpenPrinter(printerName, out printer, IntPtr.Zero) || printer == IntPtr.Zero)
                {
                    log?.Invoke("PRINT form OpenPrinter failed err=" + Marshal.GetLastWin32Error()
                        + " printer=" + printerName);
                    return formName;
                }

                var form = new FormInfo1
                {
                    Flags = 0,
                    pName = formName,
                    Size = new Sizel { cx = widthMicrons, cy = heightMicrons },
                    ImageableArea = new Rectl
                    {
                        left = 0,
                        top = 0,
                        right = widthMicrons,
                        bottom = heightMicrons
                    }
                };

                // Deleting first lets a form of the same name take the new size. A failed delete
                // is ignored.
                DeleteForm(printer, formName);
                if (AddForm(printer, FormInfoLevel, ref form))
                {
                    log?.Invoke("PRINT form added " + formName + " (" + shortSide + "x" + longSide + "mm portrait, full imageable)");
                    return formName;
                }

                var err = Marshal.GetLastWin32Error();
                // These two error codes are logged as "form exists" with the name still returned.
                // Any other error is logged as a failed add.
                if (err == 80 || err == 183)
                {
                    log?.Invoke("PRINT form exists " + formName + " (recreate blocked err=" + err + ")");
                    return formName;
                }

                log?.Invoke("PRINT form AddForm failed " + formName + " err=" + err);
                return formName;
            }
            catch (Exception ex)
            {
                log?.Invoke("PRINT form exception: " + ex.Message);
                return formName;
            }
            finally
            {
                // Runs on every path once a handle was obtained, including early returns and
                // exceptions.
                if (printer != IntPtr.Zero)
                {
                    ClosePrinter(printer);
                }
            }
        }

        /// <summary>
        /// True only when the printer opens and DeleteForm succeeds. Blank arguments, a failed open
        /// or any exception give false.
        /// </summary>
        public static bool TryDeleteForm(string? printerName, string? formName)
        {
            if (string.IsNullOrWhiteSpace(printerName) || string.IsNullOrWhiteSpace(formName))
            {
                return false;
            }

            IntPtr printer = IntPtr.Zero;
            try
            {
                if (!OpenPrinter(printerName, out printer, IntPtr.Zero) || printer == IntPtr.Zero)
                {
                    return false;
                }

                return DeleteForm(printer, formName!);
            }
            catch
            {
                return false;
            }
            finally
            {
                if (printer != IntPtr.Zero)
                {
                    ClosePrinter(printer);
                }
            }
        }

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool AddForm(IntPtr hPrinter, int level, ref FormInfo1 pForm);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool DeleteForm(IntPtr hPrinter, string pFormName);

        /// <summary>
        /// Sequential layout with the Unicode charset marshals pName as a wide-string pointer in
        /// the native form record.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct FormInfo1
        {
            public int Flags;
            public string pName;
            public Sizel Size;
            public Rectl ImageableArea;
        }

        /// <summary>
        /// Form width and height in thousandths of a millimetre.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Sizel
        {
            public int cx;
            public int cy;
        }

        /// <summary>
        /// Printable area in the same units. EnsureForm sets it to the whole form.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Rectl
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }
    }
}
