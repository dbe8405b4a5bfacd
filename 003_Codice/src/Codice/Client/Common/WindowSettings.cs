/*
 * Stores a window's maximized flag, width, height and X and Y location as independently settable
 * properties, with no validation or defaults beyond zero and false.
 */
namespace Codice.Client.Common
{
    public class WindowSettings
    {
        public bool Maximized { get { return mMaximized; } set { mMaximized = value; } }
        public int Width { get { return mWidth; } set { mWidth = value; } }
        public int Height { get { return mHeight; } set { mHeight = value; } }
        public int LocationX { get { return mLocationX; } set { mLocationX = value; } }
        public int LocationY { get { return mLocationY; } set { mLocationY = value; } }

        private bool mMaximized;
        private int mWidth;
        private int mHeight;
        private int mLocationX;
        private int mLocationY;
    }
}
