/*
 * Opens a PNG through libpng and decodes its rows into a GDI+ bitmap scaled to a requested size by
 * nearest-pixel sampling. Open checks the signature, reads the header, and builds a palette for
 * indexed or grayscale images. For 24-bit output it sets transformations so every row arrives as 3
 * bytes per pixel. CreateScaledBitmap then streams rows once through a small buffer, which
 * advances m_rowIndex to the end. ReleaseResources frees the libpng structs and the file handle.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using static Mivolix.PhotoScan.IO.PngNative;

namespace Mivolix.PhotoScan.IO
{
    public unsafe partial class PngReader
    {
        /// <summary>
        /// Open a PNG file; false when it can't be opened or is not a PNG
        /// </summary>
        public bool Open(string fileName)
        {
            // If fopen fails or the file is shorter than 8 bytes, unread bytes stay zero, so the
            // signature check below fails.
            var signature = new byte[8];
            if ((m_inFile = fopen(fileName, "rb")) != IntPtr.Zero)
                fread(signature, (IntPtr)1, (IntPtr)8, m_inFile);
            // Compared against the eight-byte PNG file signature.
            if (!signature.SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }))
            {
                ReleaseResources();
                return false;
            }

            m_png_ptr = png_create_read_struct(PNG_LIBPNG_VER_STRING, null, null, null);
            m_info_ptr = png_create_info_struct(m_png_ptr);
            m_end_info_ptr = png_create_info_struct(m_png_ptr);
            png_init_io(m_png_ptr, m_inFile);
            // Tells libpng the 8 signature bytes were already consumed by fread.
            png_set_sig_bytes(m_png_ptr, 8);
            png_read_info(m_png_ptr, m_info_ptr);
            // Later multiplied by the channel count for the colour type to give bits per pixel;
            // 8-bit RGB (type 2) gives 8 × 3 = 24. Colour types outside 0–6 would throw
            // IndexOutOfRangeException.
            png_get_IHDR(m_png_ptr, m_info_ptr, out m_width, out m_height, out int depth, out int colorType, out _, out _, out _);
            // Channels by colour type
            m_bitDepth = depth * new[] { 1, 0, 3, 1, 2, 0, 4 }[colorType];
            m_dpi = png_get_x_pixels_per_inch(m_png_ptr, m_info_ptr);
            m_rowIndex = 0;

            // A stored palette is used as is; for gray images not read as 24-bit, a ramp of 1 <<
            // bits levels is built, e.g. 1 bit gives 0 and 255, 4 bits gives steps of 17.
            if (png_get_PLTE(m_png_ptr, m_info_ptr, out byte* entries, out m_paletteEntryCount) != 0)
                m_palette = Enumerable.Range(0, m_paletteEntryCount).Select(i => Color.FromArgb(entries[i * 3], entries[i * 3 + 1], entries[i * 3 + 2])).ToArray();
            else if (colorType == 0 && Format != PixelFormat.Format24bppRgb)
                m_palette = Enumerable.Range(0, m_paletteEntryCount = 1 << m_bitDepth)
                    .Select(i => i * 255 / (m_paletteEntryCount - 1)).Select(level => Color.FromArgb(level, level, level)).ToArray();

            // Expands palette and gray, reduces 16-bit samples to 8, drops alpha and reorders to
            // B,G,R, matching the GDI+ 24bpp memory layout; these must be set before the first row
            // is read.
            if (Format == PixelFormat.Format24bppRgb)
            {
                png_set_expand(m_png_ptr);
                png_set_strip_16(m_png_ptr);
                png_set_strip_alpha(m_png_ptr);
                png_set_gray_to_rgb(m_png_ptr);
                png_set_bgr(m_png_ptr);
            }
            return true;
        }

        /// <summary>
        /// maxSize equal to the larger side makes the scale 1:1.
        /// </summary>
        private Bitmap CreateRawBitmap() => CreateScaledBitmap(Math.Max(m_width, m_height));
        private Bitmap Create1bppBitmap(int maxSize) => CreateScaledBitmap(maxSize);
        private Bitmap Create8bppBitmap(int maxSize) => CreateScaledBitmap(maxSize);
        private Bitmap Create24bppBitmap(int maxSize) => CreateScaledBitmap(maxSize);

        // Nearest pixels; CacheImageSize rows read at a time
        private Bitmap CreateScaledBitmap(int maxSize)
        {
            // Scales so the longer side equals maxSize, keeping aspect; 40×20 with maxSize 8 gives
            // 8×4. The long arithmetic avoids int overflow.
            int width = (int)((long)m_width * maxSize / Math.Max(m_width, m_height));
            int height = (int)((long)m_height * maxSize / Math.Max(m_width, m_height));
            // stride is the packed source row size, e.g. 40 pixels at 1 bit → 5 bytes; rows is how
            // many source rows the buffer holds.
            int bits = Image.GetPixelFormatSize(Format), stride = (m_width * bits + 7) / 8, rows = Math.Min(m_cacheImageSize, m_height);
            var bitmap = new Bitmap(width, height, Format);
            if (bits < 24)
            {
                // The Palette getter returns a copy, so it is edited and assigned back.
                var palette = bitmap.Palette;
                Array.Copy(m_palette, palette.Entries, m_paletteEntryCount);
                bitmap.Palette = palette;
            }
            var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, Format);
            fixed (byte* chunk = new byte[rows * stride])
                for (int y = 0, first; m_rowIndex < m_height; )
                {
                    // Reads the next batch of up to rows rows; first is the image row stored at
                    // chunk offset 0.
                    for (first = m_rowIndex; m_rowIndex < m_height && m_rowIndex - first < rows; m_rowIndex++)
                        png_read_row(m_png_ptr, chunk + (m_rowIndex - first) * stride);
                    // Each output row samples the source row under its centre, (2y+1)·H/(2h); for
                    // H=20, h=4 that is rows 2, 7, 12, 17. Rows are emitted only once their source
                    // is buffered, and sourceY never falls below first because the previous batch
                    // stopped at the first unbuffered row.
                    for (int sourceY; y < height && (sourceY = (int)((2L * y + 1) * m_height / (2 * height))) < m_rowIndex; y++)
                    {
                        byte* source = chunk + (sourceY - first) * stride;
                        byte* target = (byte*)data.Scan0 + y * data.Stride;
                        for (int x = 0; x < width; x++)
                        {
                            // Same centre sampling horizontally: for 40→8, x maps to 5x+2.
                            int sourceX = (int)((2L * x + 1) * m_width / (2 * width));
                            // For 1-bit rows, moves bit sourceX (most significant first) to bit x
                            // and clears the old target bit; other depths copy bits/8 whole bytes.
                            if (bits == 1)
                                target[x / 8] = (byte)(target[x / 8] & ~(0x80 >> x % 8) | (source[sourceX / 8] << sourceX % 8 & 0x80) >> x % 8);
                            else
                                for (int i = 0; i < bits / 8; i++)
                                    target[x * bits / 8 + i] = source[sourceX * bits / 8 + i];
                        }
                    }
                }
            // Called only after every row has been consumed, since the loop runs until m_rowIndex
            // reaches m_height.
            png_read_end(m_png_ptr, m_end_info_ptr);
            bitmap.UnlockBits(data);
            return bitmap;
        }

        private void ReleaseResources()
        {
            png_destroy_read_struct(ref m_png_ptr, ref m_info_ptr, ref m_end_info_ptr);
            if (m_inFile != IntPtr.Zero)
                fclose(m_inFile);
            // Zeroing the handle keeps a repeated call from closing the file again.
            m_inFile = IntPtr.Zero;
        }
    }
}
