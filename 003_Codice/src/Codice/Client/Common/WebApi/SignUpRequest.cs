/*
 * Sign-up request body with a token, an email, a password and a login-kind flag, with no JSON
 * attributes.
 */
namespace Codice.Client.Common.WebApi
{
    namespace Requests
    {
        public class SignUpRequest
        {
            public string Token { get; set; }

            public string Email { get; set; }

            public string ClearPassword { get; set; }

            public bool IsUnityLogin { get; set; }
        }
    }
}
