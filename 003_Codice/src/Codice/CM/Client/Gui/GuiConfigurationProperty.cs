/*
 * Names GUI settings that can change, and the delegate that reports one of them with its new value
 * as an object.
 */
namespace Codice.CM.Client.Gui
{
    public enum GuiConfigurationProperty
    {
        ShowCurrentUser
    }

    public delegate void GuiConfigurationPropertyChangedDelegate(
        GuiConfigurationProperty property, object newValue);
}
