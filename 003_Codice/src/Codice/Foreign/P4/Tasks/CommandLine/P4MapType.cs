/*
 * How a view line maps; P4ViewMap writes '-' for Exclude and '+' for Overlay.
 */
namespace Codice.Foreign.P4.Tasks.CommandLine
{
    public enum P4MapType
    {
        Include,
        Exclude,
        Overlay
    }
}
