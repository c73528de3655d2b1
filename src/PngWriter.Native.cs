/*
 * Writes a PNG through libpng from rows supplied by the caller. Open creates the file and write
 * structs, chooses gray, palette or RGB colour type, and stores the palette and resolution. It
 * writes the header, then records the size and packed row stride for the row-writing step.
 * ReleaseResources destroys the structs, closes the file and frees the unmanaged palette copy.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using static Mivolix.PhotoScan.IO.PngNative;

namespace Mivolix.PhotoScan.IO
{
    public unsafe partial class PngWriter
    {
        /// <summary>
        /// Create a PNG file: 1 or 8 bits gray or with a palette, or 24 bits from B, G, R rows
        /// </summary>
        public bool Open(string fileName, int width, int height, int bitDepth, int dpi, Color[] palette)
        {
            // Returns before any libpng state is created when the file cannot be opened.
            if ((m_outFile = fopen(fileName, "wb")) == IntPtr.Zero) return false;

            m_png_ptr = png_create_write_struct(PNG_LIBPNG_VER_STRING, null, null, null);
            m_info_ptr = png_create_info_struct(m_png_ptr);
            png_init_io(m_png_ptr, m_outFile);
            // 0 gray, 2 RGB, 3 palette
            int colorType = bitDepth == 24 ? 2 : palette != null ? 3 : 0;
            // Sample depth is 1 only for 1-bit input; both 8-bit and 24-bit use 8 bits per sample,
            // 24 being three samples.
            png_set_IHDR(m_png_ptr, m_info_ptr, width, height, bitDepth == 1 ? 1 : 8, colorType, 0, 0, 0);
            if (colorType == 3)
            {
                // Packs the colours as consecutive R,G,B bytes in unmanaged memory, which stays
                // allocated until ReleaseResources.
                Marshal.Copy(palette.SelectMany(c => new[] { c.R, c.G, c.B }).ToArray(), 0, m_palette = Marshal.AllocHGlobal(palette.Length * 3), palette.Length * 3);
                png_set_PLTE(m_png_ptr, m_info_ptr, m_palette, palette.Length);
            }
            // Unit type 1 stores pixels per metre: 150 dpi / 0.0254 ≈ 5905.5 rounds to 5906, which
            // reads back as 150 dpi.
            int pixelsPerMetre = (int)Math.Round(dpi / 0.0254);
            png_set_pHYs(m_png_ptr, m_info_ptr, pixelsPerMetre, pixelsPerMetre, 1);
            png_write_info(m_png_ptr, m_info_ptr);
            // Lets callers pass rows in B,G,R order, as GDI+ 24bpp bitmaps store them.
            if (bitDepth == 24)
                png_set_bgr(m_png_ptr);

            m_width = width;
            m_height = height;
            // Packed bytes per row: 40 pixels at 1 bit → 5, at 24 bits → 120.
            m_stride = (width * bitDepth + 7) / 8;
            m_rowIndex = 0;
            return true;
        }

        private void ReleaseResources()
        {
            png_destroy_write_struct(ref m_png_ptr, ref m_info_ptr);
            if (m_outFile != IntPtr.Zero)
                fclose(m_outFile);
            m_outFile = IntPtr.Zero;
            // Frees the palette buffer after the structs that referred to it are destroyed.
            Marshal.FreeHGlobal(m_palette);
            m_palette = IntPtr.Zero;
        }
    }
}
