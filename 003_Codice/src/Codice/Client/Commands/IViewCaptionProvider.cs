/*
 * Contract building a caption string from a variable argument list.
 */
namespace Codice.Client.Commands
{
    public interface IViewCaptionProvider
    {
        string GetCaption(params object[] args);
    }
}
