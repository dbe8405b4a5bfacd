/*
 * Reads a log4net XML configuration and returns the value of each appender's file element, with
 * ${NAME} placeholders replaced by environment variable values. A missing configuration file gives
 * an empty list.
 */
using System.IO;
using System.Collections;
using System.Xml;
using System.Collections.Generic;

namespace Codice.Client.Common.Logging
{
    public class LogFileFinder
    {
        public static List<string> GetLoggingPaths(string logConfigFile)
        {
            List<string> logPaths = new List<string>(); 
            if (!File.Exists(logConfigFile))
                return logPaths;

            XmlDocument xmlDoc = new XmlDocument();
            // Malformed XML is not caught here, so the exception from XmlDocument.Load reaches the
            // caller.
            xmlDoc.Load(logConfigFile);

            // The absolute XPath matches only file elements directly under appender elements of a
            // log4net root element.
            XmlNodeList logAppenders = xmlDoc.DocumentElement.SelectNodes("/log4net/appender/file");
            if (logAppenders == null)
                return logPaths;

            foreach (XmlNode logAppender in logAppenders)
            {
                XmlAttribute logAppenderValue = logAppender.Attributes["value"];
                if (logAppenderValue == null)
                    continue;

                // Empty values are skipped as well as missing ones.
                if (string.IsNullOrEmpty(logAppenderValue.InnerText))
                {
                    continue;
                }

                string path = ExpandEnvironmentVariables(logAppenderValue.InnerText);

                logPaths.Add(path);
            }

            return logPaths;
        }

        static string ExpandEnvironmentVariables(string path)
        {
            foreach (DictionaryEntry envPair in System.Environment.GetEnvironmentVariables())
            {
                // Only the ${NAME} form is replaced, e.g. ${HOME}/logs becomes the HOME value
                // followed by /logs; unknown names stay as written, and matching is
                // case-sensitive.
                var envPairKey = "${" + envPair.Key?.ToString() + "}";
                path = path.Replace(envPairKey, envPair.Value as string);
            }

            return path;
        }
    }
}
