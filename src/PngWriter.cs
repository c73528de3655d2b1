/*
 * Writes a PNG image one row at a time through a native encoder. Each WriteLine call passes the
 * caller's buffer to the native row writer and advances m_rowIndex, and writing ends when the
 * index reaches m_height. Rows are rejected while m_png_ptr is zero or m_rowIndex is out of range,
 * so the handles and counters must be set before rows are written.
 */
using System;
using System.Runtime.InteropServices;

namespace  Mivolix.PhotoScan.IO
{
    public partial class PngWriter : IDisposable
    {
        #region Constructor
        public PngWriter()
        {
            m_palette = IntPtr.Zero;
        }

        #endregion
        #region Implementation
        /// <summary>
        /// Marshals the result as a one-byte bool.
        /// </summary>
        [return:MarshalAs(UnmanagedType.U1)]
        public unsafe bool WriteLine(IntPtr buffer, int lengthInBytes)
        {
            if (m_png_ptr == IntPtr.Zero) return false;

            // Rejects rows past the image and buffers shorter than one stride; with m_stride 300,
            // a length of 299 returns false.
            if ((m_rowIndex < 0) || (m_rowIndex >= m_height) || (m_stride > lengthInBytes)) return false;

            PngNative.WriteRow(m_png_ptr.ToPointer(), (byte*)buffer.ToPointer());
                               
            // After the last row, index height-1 becomes height, so EndWrite runs exactly once and
            // later calls fail the range check.
            if (++m_rowIndex == m_height)
                PngNative.EndWrite(m_png_ptr.ToPointer());
            
            return true;
        }

      
        /// <summary>
        /// Source frame height
        /// </summary>
        public int Height
        {
            get { return m_height; }
        }

      
        /// <summary>
        /// Source frame width
        /// </summary>
        public int Width
        {
            get { return m_width; }
        }

        /// <summary>
        /// Implement the dispose pattern
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                ReleaseResources();
        }

        /// <summary>
        /// Dispose the underlying resources
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        private IntPtr m_palette;

        private int m_stride;
        private int m_dpi            ;
        private int m_bitDepth       ;
        private int m_width          ;
        private int m_height         ;
        private int m_rowIndex;
        private string m_fileName;
        private IntPtr m_outFile;
        private IntPtr m_png_ptr;
        private IntPtr m_info_ptr;
        #endregion
    }
}
