/*
 * Plain record of a capture's path, position, size, pixel size, byte count and shrunk flag.
 */
namespace DesignGrabberDocker {
    internal class Capture {
        public string Path;
        public double Left, Top, Width, Height;
        public int WidthPx, HeightPx;
        public long Bytes;
        public bool Shrunk;
    }
}
