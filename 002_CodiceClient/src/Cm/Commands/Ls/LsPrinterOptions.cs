/*
 * Flags with distinct power-of-two values combine by bitwise or, so PrintRecursive | PrintGuids is
 * 3; None is 0.
 */
using System;

namespace Codice.Client.Cm.Commands.Ls
{
    [Flags]
    internal enum LsPrinterOptions
    {
        None = 0,
        PrintRecursive = 1,
        PrintGuids = 2,
        PrintPrivates = 4,
        PrintCmPathOnly = 8,
        ShowSymLinks = 16
    }
}
