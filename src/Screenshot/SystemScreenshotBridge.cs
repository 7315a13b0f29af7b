/*
 * Captures a screen rectangle given in WPF device-independent units, converting it to physical
 * pixels with the main window's DPI transform. The image goes on the clipboard with a fresh GUID
 * under a custom format. Success or any failure inside the capture is reported through
 * ScreenshotTaken.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DrasaTra.Screenshot;

internal class SystemScreenshotBridge : IScreenshotBridge
{
    public event EventHandler<bool>? ScreenshotTaken;

    public void TakeScreenshot(int startX, int startY, int endX, int endY)
    {
        // Calculate DPI scale factor
        var source = PresentationSource.FromVisual(Application.Current.MainWindow);
        // M11 and M22 are the horizontal and vertical factors from device-independent units to
        // device pixels, for example 1.5 at 144 DPI.
        var dpiX = source.CompositionTarget.TransformToDevice.M11;
        var dpiY = source.CompositionTarget.TransformToDevice.M22;

        // Convert coordinates to physical pixels by applying DPI scaling
        var topLeftX = (int)(Math.Min(startX, endX) * dpiX);
        var topLeftY = (int)(Math.Min(startY, endY) * dpiY);
        // Min and Abs accept the corners in either order: start (200,100) and end (100,300) at
        // scale 1.5 give top-left (150,150) and size 150 by 300, with casts truncating toward
        // zero.
        var width = (int)(Math.Abs(endX - startX) * dpiX);
        var height = (int)(Math.Abs(endY - startY) * dpiY);
        var rectangle = new Rectangle(topLeftX, topLeftY, width, height);

        try
        {
            // An empty selection becomes a false notification through the catch below instead of
            // an exception to the caller.
            if (rectangle.Width <= 0 || rectangle.Height <= 0)
            {
                throw new ArgumentException("Invalid capture bounds. Width and Height must be positive.");
            }

            // Capture screenshot without dependencies
            using (var bitmap = new Bitmap(rectangle.Width, rectangle.Height))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.CopyFromScreen(rectangle.Left, rectangle.Top, 0, 0, rectangle.Size);
                }

                // Prepare clipboard data with image and Solrivia Image ID metadata
                var dataObject = new DataObject();
                dataObject.SetImage(ToBitmapSource(bitmap));
                // Passing false stores the GUID string only under this custom format, with no
                // automatic conversion to other clipboard formats.
                dataObject.SetData("Solrivia image ID", Guid.NewGuid().ToString(), false);

                // Put image in clipboard
                Clipboard.SetDataObject(dataObject);
            }

            // Notify on success
            ScreenshotTaken?.Invoke(this, true);
        }
        catch (Exception)
        {
            // Notify on failure
            ScreenshotTaken?.Invoke(this, false);
        }
    }

    private static BitmapSource ToBitmapSource(Bitmap bitmap)
    {
        // The HBITMAP from GetHbitmap is a separate GDI object that garbage collection does not
        // free, so finally deletes it even when the conversion throws.
        var hBitmap = bitmap.GetHbitmap();
        try
        {
            return Imaging.CreateBitmapSourceFromHBitmap(
                hBitmap,
                IntPtr.Zero,
                Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions()
            );
        }
        finally
        {
            _ = NativeMethods.DeleteObject(hBitmap);
        }
    }
}
