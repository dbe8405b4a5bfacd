using System.IO;

using Codice.Utils;

namespace PlasticAvalonia.Configuration
{
    /// <summary>
    /// Writes the default logging configuration of a GUI program: everything from INFO up goes
    /// to a rolling file named after the program, under the user's log folder.
    /// </summary>
    public static class WriteLogConfiguration
    {
        public static void To(string configFilePath, string logFileName, string appName)
        {
            string logFilePath = Path.Combine(
                UserConfigFolder.GetFolder(), LOGS_FOLDER, logFileName + ".log.txt");

            string directory = Path.GetDirectoryName(configFilePath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            File.WriteAllText(configFilePath, string.Format(CONFIGURATION, logFilePath, appName));
        }

        const string LOGS_FOLDER = "logs";

        const string CONFIGURATION =
@"<log4net>
  <appender name=""{1}Appender"" type=""log4net.Appender.RollingFileAppender"">
    <file value=""{0}"" />
    <appendToFile value=""true"" />
    <rollingStyle value=""Size"" />
    <maxSizeRollBackups value=""10"" />
    <maximumFileSize value=""10MB"" />
    <staticLogFileName value=""true"" />
    <layout type=""log4net.Layout.PatternLayout"">
      <conversionPattern value=""%date %-5level %logger - %message%newline"" />
    </layout>
  </appender>
  <root>
    <level value=""INFO"" />
    <appender-ref ref=""{1}Appender"" />
  </root>
</log4net>
";
    }
}
