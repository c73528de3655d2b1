using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;

namespace Mivolix.PhotoScan.IO
{
    public partial class PngReader : IDisposable
    {
        #region Constructor
        public PngReader()
        {
            m_cacheImageSize = 2048;    
            m_height = 0;               
            m_width = 0;
            m_bitDepth = 24;
            // -1 means no row position yet, so CreateBitmap throws until the position is set
            // within 0 to Height - 1.
            m_rowIndex = -1;
        }
        #endregion

        #region Implementation

        /// <summary>
        /// Size of the chunk that will be read from memory cache
        /// </summary>
        public int CacheImageSize
        {
            get { return m_cacheImageSize; }
            // Zero or negative values are ignored, so the previous size (2048 by default) is kept.
            set { if (value > 0) m_cacheImageSize = value; }
        }

        /// <summary>
        /// Palette entries (Data length is #palettes x 3) 
        /// </summary>
        public byte[] PaletteEntries
        {
            get { return m_palette?.SelectMany(c => new[] { c.R, c.G, c.B }).ToArray(); }
        }

        /// <summary>
        /// DPI of the source
        /// </summary>
        public int Dpi
        {
            get { return m_dpi; }
        }

        /// <summary>
        /// Source bit depth
        /// </summary>
        public int BitDepth
        {
            get { return m_bitDepth; }
        }

        /// <summary>
        /// Create a bitmap from the PNG source
        /// </summary>
        public Bitmap CreateBitmap( int maxSize)
        {
            // Returns null rather than throwing when no native PNG handle is open.
            if (m_png_ptr == IntPtr.Zero)
                return null;

             // The row position must lie between 0 and Height - 1, or the call throws instead of
             // building a bitmap.
             if ((m_rowIndex < 0) || (m_rowIndex >= m_height))
                throw new InvalidOperationException();

             // No scaling when maxSize covers both sides; for example, a 1000 x 800 source with
             // maxSize 1024 is returned at full size.
             if (maxSize >= m_width && maxSize >= m_height)
                return CreateRawBitmap();

             switch (Format)
             {
                 case PixelFormat.Format1bppIndexed:
                     return Create1bppBitmap(maxSize);

                 case PixelFormat.Format8bppIndexed:
                     return Create8bppBitmap(maxSize);

                 case PixelFormat.Format24bppRgb:
                     return Create24bppBitmap(maxSize);

                 default:
                     return null;
             }
         }

        /// <summary>
        /// Source frame height
        /// </summary>
        public int Height
        {
            get { return m_height; }
        }

        /// <summary>
        /// Source palette entries
        /// </summary>
        public Color[] Palette
        {
            get { return m_palette; }
        }

        /// <summary>
        /// Source frame width
        /// </summary>
        public int Width
        {
            get { return m_width; }
        }

        /// <summary>
        /// Source frame pixel format
        /// </summary>
        public PixelFormat Format
        {
            get 
            {
                // Only depths 1 and 8 map to indexed formats; any other depth, for example 16, is
                // reported as 24-bit RGB.
                switch (m_bitDepth)
                {
                    case 1: return PixelFormat.Format1bppIndexed;
                    case 8: return PixelFormat.Format8bppIndexed;
                    default: return PixelFormat.Format24bppRgb;
                }
            }
        }

        /// <summary>
        /// Implement the dispose pattern
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Resources are released only on the disposing path; a call with false does nothing.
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

        private bool m_pngError;
        private int m_dpi            ;
        private int m_paletteEntryCount;
        private Color[] m_palette;
        private int m_rowIndex;

        private int m_bitDepth       ;
        private int m_width          ;
        private int m_height         ;       
        private  int m_cacheImageSize;
        private string m_fileName;
        private IntPtr m_inFile;
        private IntPtr m_png_ptr;
        private IntPtr m_info_ptr;
        private IntPtr m_end_info_ptr;
        #endregion
    }
}
