/*
 * Label selector identified only by its inherited name attribute.
 */
namespace Codice.CM.Common.Selectors
{
    public class LabelSelector : BaseSelector
    {
    }
}
