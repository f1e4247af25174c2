/*
 * Exception subclass that adds nothing beyond the message it passes to Exception.
 */
using System;

namespace DesignGrabberDocker {

internal class HostError : Exception {
    public HostError(string message) : base(message) {}
}
}
