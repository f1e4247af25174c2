using System;

namespace DesignGrabberDocker
{
    // A failure of the API whose message is meant for the user.
    internal class DGError : Exception
    {
        public readonly int Status;            // the HTTP status; 0 when there was no response
        public readonly bool Refunded;         // the server gave the charge back
        public readonly int CreditsRefunded;
        public readonly bool Connection;       // the connection could not open or finish

        public DGError(string message, int status, bool refunded, int creditsRefunded, bool connection)
            : base(message)
        {
            Status = status;
            Refunded = refunded;
            CreditsRefunded = creditsRefunded;
            Connection = connection;
        }
    }
}
