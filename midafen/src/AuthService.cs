using System;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Clients.ActiveDirectory;

namespace midafen
{
    /// <summary>
    /// Unknown: no sign-in yet. LoginPage stores the token expiry on Success and shows the
    /// sign-in screen on Cancelled or Denied.
    /// </summary>
    public enum AuthenticationResultCode
    {
        Unknown,
        Success,
        Cancelled,
        Denied
    }

    /// <summary>
    /// ADAL sign-in with the feed's authority, client id, resource and return URI.
    /// </summary>
    public class AuthService
    {
        public async Task<AuthenticationResultCode> Authenticate()
        {
            try
            {
                var context = new AuthenticationContext(ConstantsService.GetConstant(Common.KEY_ADAL_AUTHORITY));
                var result = await context.AcquireTokenAsync(ConstantsService.GetConstant(Common.KEY_ADAL_RESOURCE_URI), ConstantsService.GetConstant(Common.KEY_ADAL_CLIENT_ID),
                    new Uri(ConstantsService.GetConstant(Common.KEY_ADAL_RETURN_URI)), new PlatformParameters(PromptBehavior.Auto));
                return string.IsNullOrEmpty(result?.AccessToken) ? AuthenticationResultCode.Denied : AuthenticationResultCode.Success;
            }
            catch (AdalException ex)
            {
                return ex.ErrorCode == AdalError.AuthenticationCanceled ? AuthenticationResultCode.Cancelled : AuthenticationResultCode.Denied;
            }
        }
    }
}
