/*
 * Holds an encrypted password string paired with a framework string.
 */
namespace PortalPlugin
{
    public class DecryptUserData
    {
        public string EncryptedPassword { get; set; }
        public string Framework { get; set; }
    }
}
