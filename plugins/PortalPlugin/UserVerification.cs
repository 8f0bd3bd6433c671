/*
 * Defines the payload serialized to JSON and encrypted as the token.
 */
namespace PortalPlugin
{
    public class UserVerification
    {
        public string ContactId { get; set; }
        public string RandomString { get; set; }
        public bool IsSignUp { get; set; }
    }
}
