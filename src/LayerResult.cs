namespace DesignGrabberDocker
{
    // One layer of a layered result.
    internal class LayerResult
    {
        public string Name;
        public string Image;          // in any form SaveResult takes
        public object BoundingBox;    // the raw JSON value, as the server sent it
    }
}
