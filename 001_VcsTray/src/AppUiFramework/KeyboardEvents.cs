// Written for 001 (VcsTray): QueryPanel runs its query on Enter; the first commit does not have
// this helper.
using Avalonia.Input;

namespace AppUiFramework
{
    public static class KeyboardEvents
    {
        public static bool IsEnterPressed(KeyEventArgs e)
        {
            return e.Key == Key.Enter;
        }
    }
}
