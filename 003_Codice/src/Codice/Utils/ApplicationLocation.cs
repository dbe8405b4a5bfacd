/*
 * Returns the runtime's base directory as the application path.
 */
using System;

namespace Codice.Utils
{
    public static class ApplicationLocation
    {
        public static string GetAppPath()
        {
            return AppContext.BaseDirectory;
        }
    }
}
