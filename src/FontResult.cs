namespace DesignGrabberDocker
{
    // A downloaded font file.
    internal class FontResult
    {
        public byte[] Bytes;
        public string FontName;
        public int Charged;
    }
}
