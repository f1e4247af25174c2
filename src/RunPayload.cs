using System.Collections.Generic;

namespace DesignGrabberDocker
{
    // What a finished generate job hands back.
    internal class RunPayload
    {
        public List<LayerResult> Layers = new List<LayerResult>();
        public string Result;       // data: URL, bare base64, an http(s) URL or a root-relative path
        public string ResultType;
        public string RecoveryId;   // confirmed with AckRecovery once the result is saved
    }
}
