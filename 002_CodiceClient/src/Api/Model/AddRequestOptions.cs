/*
 * Holds four flags that tune how an add request runs; each defaults to false.
 */
namespace Codice.Client.Api.Model
{
    public class AddRequestOptions
    {
        public bool Recurse { get; set; }
        public bool AddPrivateParents { get; set; }
        public bool CheckoutParent { get; set; }
        public bool IgnoreFailed { get; set; }
    }
}
