/*
 * Requires one method, GetTesteableSwitcher, which returns an ITesteableSwitcherWindow.
 */
namespace GuiTest.Interfaces.Plastic
{
    public interface ITesteableWindowHandler
    {
        ITesteableSwitcherWindow GetTesteableSwitcher();
    }
}
