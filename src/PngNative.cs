/*
 * Declares the native entry points the PNG reader and writer call: C stdio functions from libc to
 * open, read and close files, and libpng 1.6 functions to create, configure, read and write PNG
 * streams. The reader and writer open a FILE* with fopen and pass it to png_init_io. They then set
 * up header and transformation state on the png and info structs before moving any rows, and
 * release everything with the matching destroy call and fclose.
 */
using System;
using System.Runtime.InteropServices;

namespace Mivolix.PhotoScan.IO
{
    internal static unsafe class PngNative
    {
        /// <summary>
        /// Resolved by the native loader at the first call into libpng; a missing library surfaces
        /// as DllNotFoundException at that point.
        /// </summary>
        private const string Lib = "libpng16.so.16";
        /// <summary>
        /// Passed to both png_create_*_struct calls, which compare it with the loaded libpng's own
        /// version and refuse incompatible ones.
        /// </summary>
        public const string PNG_LIBPNG_VER_STRING = "1.6.39";

        [DllImport("libc")] public static extern IntPtr fopen(string fileName, string mode);
        /// <summary>
        /// The size_t count parameters and the result are mapped to IntPtr, so callers cast counts
        /// such as (IntPtr)8.
        /// </summary>
        [DllImport("libc")] public static extern IntPtr fread(byte[] buffer, IntPtr size, IntPtr count, IntPtr file);
        [DllImport("libc")] public static extern int fclose(IntPtr file);
        /// <summary>
        /// The three null pointers select libpng's default error and warning handling.
        /// </summary>
        [DllImport(Lib)] public static extern IntPtr png_create_read_struct(string version, void* error_ptr, void* error_fn, void* warn_fn);
        [DllImport(Lib)] public static extern IntPtr png_create_write_struct(string version, void* error_ptr, void* error_fn, void* warn_fn);
        [DllImport(Lib)] public static extern IntPtr png_create_info_struct(IntPtr png_ptr);
        [DllImport(Lib)] public static extern void png_destroy_read_struct(ref IntPtr png_ptr, ref IntPtr info_ptr, ref IntPtr end_info_ptr);
        [DllImport(Lib)] public static extern void png_destroy_write_struct(ref IntPtr png_ptr, ref IntPtr info_ptr);
        [DllImport(Lib)] public static extern void png_init_io(IntPtr png_ptr, IntPtr file);
        [DllImport(Lib)] public static extern void png_set_sig_bytes(IntPtr png_ptr, int num_bytes);
        [DllImport(Lib)] public static extern void png_read_info(IntPtr png_ptr, IntPtr info_ptr);
        /// <summary>
        /// The return value is ignored by callers; the out values are valid only after
        /// png_read_info.
        /// </summary>
        [DllImport(Lib)] public static extern uint png_get_IHDR(IntPtr png_ptr, IntPtr info_ptr, out int width, out int height, out int bit_depth, out int color_type, out int interlace_method, out int compression_method, out int filter_method);
        [DllImport(Lib)] public static extern uint png_get_PLTE(IntPtr png_ptr, IntPtr info_ptr, out byte* palette, out int num_palette);
        [DllImport(Lib)] public static extern int png_get_x_pixels_per_inch(IntPtr png_ptr, IntPtr info_ptr);
        [DllImport(Lib)] public static extern void png_set_expand(IntPtr png_ptr);
        [DllImport(Lib)] public static extern void png_set_strip_16(IntPtr png_ptr);
        [DllImport(Lib)] public static extern void png_set_strip_alpha(IntPtr png_ptr);
        [DllImport(Lib)] public static extern void png_set_gray_to_rgb(IntPtr png_ptr);
        [DllImport(Lib)] public static extern void png_set_bgr(IntPtr png_ptr);
        /// <summary>
        /// Fills one row of the output layout at the pointer given; the layout depends on the
        /// transformations set before the first call.
        /// </summary>
        [DllImport(Lib)] public static extern void png_read_row(IntPtr png_ptr, byte* row, byte* display_row = null);
        [DllImport(Lib)] public static extern void png_read_end(IntPtr png_ptr, IntPtr info_ptr);
        [DllImport(Lib)] public static extern void png_set_IHDR(IntPtr png_ptr, IntPtr info_ptr, int width, int height, int bit_depth, int color_type, int interlace_method, int compression_method, int filter_method);
        [DllImport(Lib)] public static extern void png_set_PLTE(IntPtr png_ptr, IntPtr info_ptr, IntPtr palette, int num_palette);
        [DllImport(Lib)] public static extern void png_set_pHYs(IntPtr png_ptr, IntPtr info_ptr, int res_x, int res_y, int unit_type);
        [DllImport(Lib)] public static extern void png_write_info(IntPtr png_ptr, IntPtr info_ptr);
        /// <summary>
        /// Bound under shorter managed names with untyped pointers.
        /// </summary>
        [DllImport(Lib, EntryPoint = "png_write_row")] public static extern void WriteRow(void* png_ptr, byte* row);
        [DllImport(Lib, EntryPoint = "png_write_end")] public static extern void EndWrite(void* png_ptr, void* info_ptr = null);
    }
}
