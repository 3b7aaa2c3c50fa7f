// Sign-in stand-in for the ADAL client (Microsoft.IdentityModel.Clients.ActiveDirectory): no Azure AD is reached.
// Every token request is refused as if the user cancelled the sign-in, unless a test sets NextResult, which the
// next request returns.
using System;
using System.Threading.Tasks;

namespace Microsoft.IdentityModel.Clients.ActiveDirectory
{
    public class AuthenticationContext
    {
        public AuthenticationContext(string authority)
        {
        }

        /// <summary>The answer of the next token request (set by a test; consumed by it).</summary>
        public static AuthenticationResult NextResult { get; set; }

        public Task<AuthenticationResult> AcquireTokenAsync(string resource, string clientId, Uri redirectUri, IPlatformParameters parameters)
        {
            var result = NextResult;
            NextResult = null;
            if (result == null)
            {
                throw new AdalException(AdalError.AuthenticationCanceled);
            }
            return Task.FromResult(result);
        }
    }

    public class AuthenticationResult
    {
        public AuthenticationResult(string accessToken)
        {
            AccessToken = accessToken;
        }

        public string AccessToken { get; }
    }

    public interface IPlatformParameters
    {
    }

    public enum PromptBehavior
    {
        Auto
    }

    public class PlatformParameters : IPlatformParameters
    {
        public PlatformParameters(PromptBehavior promptBehavior)
        {
        }
    }

    public static class AdalError
    {
        public const string AuthenticationCanceled = "authentication_canceled";
    }

    public class AdalException : Exception
    {
        public AdalException(string errorCode) : base(errorCode)
        {
            ErrorCode = errorCode;
        }

        public string ErrorCode { get; }
    }
}
