/*
 * Holds a BitmapSource plus two separate integer dimensions, all fixed by the constructor and
 * read-only afterwards.
 */
using System.Windows.Media.Imaging;

namespace torviria.Cursors
{
    sealed class CursorCachedBitmap
    {
        public CursorCachedBitmap(BitmapSource bitmap, int uncroppedWidth, int uncroppedHeight)
        {
            Bitmap = bitmap;
            UncroppedWidth = uncroppedWidth;
            UncroppedHeight = uncroppedHeight;
        }
        public BitmapSource Bitmap { get; }
        /// <summary>
        /// Stored apart from the bitmap's own pixel size, and nothing here checks that the two
        /// agree.
        /// </summary>
        public int UncroppedWidth { get; }
        public int UncroppedHeight { get; }
    }
}
