/*
 * Request body holding only an email address.
 */
namespace Codice.Client.Common.WebApi
{
    namespace Requests
    {
        public class SendOrganizationEmailRequest
        {
            public string Email { get; set; }
        }
    }
}
