using System.Threading.Tasks;

namespace midafen
{
    /// <summary>
    /// LoginPage treats Unknown as a completed sign-in (it then stores the token expiry) and
    /// Cancelled or Denied as "show the sign-in screen".
    /// </summary>
    public enum AuthenticationResultCode
    {
        Unknown,
        Cancelled,
        Denied
    }

    /// <summary>
    /// Stand-in for the ADAL sign-in, which cannot be reached here. Unless a test or stand-in sets
    /// NextResult, the sign-in is not completed (Cancelled).
    /// </summary>
    public class AuthService
    {
        /// <summary>
        /// The answer of the next Authenticate call; consumed by it.
        /// </summary>
        public static AuthenticationResultCode? NextResult { get; set; }

        public Task<AuthenticationResultCode> Authenticate()
        {
            var result = NextResult ?? AuthenticationResultCode.Cancelled;
            NextResult = null;
            return Task.FromResult(result);
        }
    }
}
