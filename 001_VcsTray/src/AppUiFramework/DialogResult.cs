/*
 * The result a dialog closes with; CloseDialog in PlasticDialog closes with Ok.
 */
namespace AppUiFramework
{
    public enum DialogResult
    {
        None,
        Ok,
        Cancel
    }
}
