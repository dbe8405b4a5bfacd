/*
 * Three item statuses for ls: Controlled, Private or NotLoaded; Controlled is the default zero
 * value.
 */
namespace Codice.Client.Cm.Commands.Ls
{
    internal enum LsDisplayItemStatus
    {
        Controlled,
        Private,
        NotLoaded
    }
}
