// QueryPanel runs its query on Enter.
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
