/*
 * Tells PlasticTree whether one row or several rows may be selected.
 */
namespace AppUiFramework.DataGrid
{
    public enum SelectionType
    {
        Single,
        Multiple
    }
}
