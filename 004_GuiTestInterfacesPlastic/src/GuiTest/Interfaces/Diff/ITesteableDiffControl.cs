/*
 * Declares an interface with no members, which test code can use as a type.
 */
namespace GuiTest.Interfaces.Diff
{
    public interface ITesteableDiffControl
    {
    }
}
