/*
 * File names of the ignore, cloud drive ignore and cloaked filter configuration files.
 */
namespace Codice.CM.Common.Matcher
{
    public static class FilterConfigFileNames
    {
        public const string IgnoreConf = "ignore.conf";
        public const string CloudDriveIgnoreConf = "driveignore.conf";
        public const string CloakedConf = "cloaked.conf";
    }
}
