/*
 * Carries a contact id, framework string and sign-up flag for token generation.
 */
namespace PortalPlugin
{
    public class TokenData
    {
        public string ContactId { get; set; }
        public string Framework { get; set; }
        public bool IsSignUp { get; set; }
    }
}
