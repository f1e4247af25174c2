namespace DesignGrabberDocker
{
    // The signed-in identity and balance, as login and sync report them.
    internal class Account
    {
        public string Email;
        public string Name;
        public int Credits;
        public bool IsAdmin;
    }
}
