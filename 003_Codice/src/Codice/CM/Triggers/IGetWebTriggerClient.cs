/*
 * Returns an IWebTriggerClient for a given trigger path.
 */
namespace Codice.CM.Triggers
{
    public interface IGetWebTriggerClient
    {
        IWebTriggerClient Get(string triggerPath);
    }
}
