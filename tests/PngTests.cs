/*
 * Round-trips 1-bit, 8-bit indexed and 24-bit test images through GDI+ PNG saving, PngReader and
 * PngWriter, and compares pixels. Each case checks header values, palette, full-size decoding and
 * row-by-row writing. It also checks the stored resolution and downscaled decoding with a
 * three-row buffer, and that decoding a second time fails.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Mivolix.PhotoScan.IO;
using Xunit;
using static Xunit.Assert;

public class PngTests
{
    static unsafe Bitmap Pattern(PixelFormat format)
    {
        var bitmap = new Bitmap(40, 20, format);
        if (format == PixelFormat.Format8bppIndexed)
        {
            var palette = bitmap.Palette;
            for (int i = 0; i < 256; i++)
                palette.Entries[i] = Color.FromArgb(i, 255 - i, i / 2);
            bitmap.Palette = palette;
        }
        var data = bitmap.LockBits(new Rectangle(0, 0, 40, 20), ImageLockMode.WriteOnly, format);
        // Fills every byte, including stride padding, with a fixed arithmetic pattern.
        for (int i = 0; i < data.Stride * 20; i++)
            ((byte*)data.Scan0)[i] = (byte)(i * 37 + i / 7);
        bitmap.UnlockBits(data);
        return bitmap;
    }

    /// <summary>
    /// Samples the centre of each step×step block; step 1 returns every pixel.
    /// </summary>
    static Color[] Pixels(Bitmap bitmap, int step) =>
        (from y in Enumerable.Range(0, bitmap.Height / step) from x in Enumerable.Range(0, bitmap.Width / step)
         select bitmap.GetPixel(x * step + step / 2, y * step + step / 2)).ToArray();

    [Theory]
    [InlineData(PixelFormat.Format1bppIndexed)]
    [InlineData(PixelFormat.Format8bppIndexed)]
    [InlineData(PixelFormat.Format24bppRgb)]
    public void ReadAndWriteRowByRow(PixelFormat format)
    {
        var path = Path.GetTempFileName();
        var reader = new PngReader();
        // The temporary file is still empty, so the signature check fails.
        False(reader.Open(path));
        var source = Pattern(format);
        source.Save(path, ImageFormat.Png);
        True(reader.Open(path));
        Equal((40, 20, format), (reader.Width, reader.Height, reader.Format));
        Equal(source.Palette.Entries, reader.Palette ?? new Color[0]);
        var bitmap = reader.CreateBitmap(40);

        int bitDepth = Image.GetPixelFormatSize(format);
        var data = bitmap.LockBits(new Rectangle(0, 0, 40, 20), ImageLockMode.ReadOnly, format);
        using (var writer = new PngWriter())
        {
            // Only the 8-bit case passes a palette; the 1-bit case is written as 1-bit gray.
            True(writer.Open(path, 40, 20, bitDepth, 150, bitDepth == 8 ? reader.Palette : null));
            // A row length shorter than the stride is expected to be rejected, as is a 21st row
            // below.
            False(writer.WriteLine(data.Scan0, data.Stride - 4));
            for (int y = 0; y < 20; y++)
                True(writer.WriteLine(data.Scan0 + y * data.Stride, data.Stride));
            False(writer.WriteLine(data.Scan0, data.Stride));
        }
        Equal(Pixels(source, 1), Pixels(new Bitmap(path), 1));

        reader.Dispose();
        reader = new PngReader { CacheImageSize = 3 };
        reader.Open(path);
        Equal(150, reader.Dpi);
        // CreateBitmap(8) gives 8×4, sampling source pixels 5x+2, 5y+2, the same centres
        // Pixels(source, 5) reads.
        Equal(Pixels(source, 5), Pixels(reader.CreateBitmap(8), 1));
        // The first decode consumed all rows, so a second decode is expected to fail.
        Throws<InvalidOperationException>(() => reader.CreateBitmap(8));
        reader.Dispose();
        File.Delete(path);
    }
}
