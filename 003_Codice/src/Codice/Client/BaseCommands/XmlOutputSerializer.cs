/*
 * Writes objects as indented XML to the console or to a file, and formats dates for that output.
 * The public Serialize overloads differ only in how the XmlSerializer is built: plain, with a
 * custom root element, or with selected members ignored. All of them end in the private overload,
 * which sets the encoding, suppresses namespace declarations and chooses the target.
 */
using System;
using System.Xml;
using System.Text;
using System.Xml.Serialization;

using Codice.Client.Commands;
using Codice.CM.Common;
using Codice.Client.Common;
using System.Globalization;

namespace Codice.Client.BaseCommands
{
    public static class XmlOutputSerializer
    {
        /// <summary>
        /// A null or empty name means UTF-8. Any failure to resolve the name surfaces as a
        /// CmException carrying INVALID_ENCODING and the requested name.
        /// </summary>
        public static Encoding GetEncoding(string encoding)
        {
            try
            {
                return string.IsNullOrEmpty(encoding) ?
                    Encoding.GetEncoding("utf-8") :
                    Encoding.GetEncoding(encoding);
            }
            catch(Exception)
            {
                throw new CmException("INVALID_ENCODING", encoding);
            }
        }

        public static void Serialize(
            XmlOutputConfig config,
            object obj)
        {
            XmlSerializer serializer = new XmlSerializer(obj.GetType());
            Serialize(serializer, config, obj);
        }

        public static void Serialize(
            XmlOutputConfig config,
            object obj,
            string rootName)
        {
            XmlSerializer serializer = new XmlSerializer(
                obj.GetType(), new XmlRootAttribute(rootName));
            Serialize(serializer, config, obj);
        }

        public static void Serialize(
            XmlOutputConfig config,
            object obj,
            string rootName,
            Type typeToIgnore,
            string[] fieldsToIgnore)
        {
            // With nothing to ignore, the root-name overload is used and typeToIgnore plays no
            // part.
            if (fieldsToIgnore == null || fieldsToIgnore.Length == 0)
            {
                Serialize(config, obj, rootName);
                return;
            }
            XmlAttributes ignoreAttributes = new XmlAttributes();
            ignoreAttributes.XmlIgnore = true;
            
            XmlAttributeOverrides ignoreAttributesOverride = new XmlAttributeOverrides();
            // Each listed member of typeToIgnore gets an XmlIgnore override, so it is left out of
            // the output even though the type itself lacks the attribute.
            foreach (string ignoreField in fieldsToIgnore)
                ignoreAttributesOverride.Add(typeToIgnore, ignoreField, ignoreAttributes);
            
            XmlSerializer serializer = new XmlSerializer(
                obj.GetType(),
                ignoreAttributesOverride, new Type[0], new XmlRootAttribute(rootName), string.Empty);
            Serialize(serializer, config, obj);
        }

        static void Serialize(
            XmlSerializer serializer,
            XmlOutputConfig config,
            object obj)
        {
            // Mapping the empty prefix to the empty namespace keeps XmlSerializer from adding its
            // default xsi and xsd declarations to the root.
            XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
            namespaces.Add(string.Empty, string.Empty);

            // A null config encoding falls back to Encoding.Default, unlike GetEncoding, which
            // defaults to UTF-8.
            Encoding enc = config.Encoding == null ?
                Encoding.Default : config.Encoding;

            XmlWriterSettings writerSettings = new XmlWriterSettings();
            writerSettings.Encoding = enc;
            writerSettings.Indent = true;           

            // The console output encoding is switched only when FlushToFile is false and the
            // encoding is not Encoding.Default. The test is by reference, so only the
            // Encoding.Default instance itself skips the switch.
            if (!config.FlushToFile() && !Object.ReferenceEquals(enc, Encoding.Default))
                Console.OutputEncoding = enc;

            using (XmlWriter writer =
                CreateXmlWriter(config.OutputFile, writerSettings))
            {
                serializer.Serialize(writer, obj, namespaces);
                // Ends the output with a line break after the document.
                writer.WriteWhitespace(Environment.NewLine);
            }
        }

        static XmlWriter CreateXmlWriter(
            string outputFile,
            XmlWriterSettings writerSettings)
        {
            // A null or empty file name sends the XML to standard output.
            return string.IsNullOrEmpty(outputFile) ?
                XmlWriter.Create(Console.Out, writerSettings) :
                XmlWriter.Create(outputFile, writerSettings);
        }

		public static bool IsXmlOutput(XmlOutputConfig xmlOutputConfig)
        {
            return xmlOutputConfig != null;
        }

        public static string DateToString (DateTime date)
        {
            string dateFormat = GetXmlOutputDateFormat();

            return date.ToString(dateFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The format is chosen in this order: OutputDateFormat, then FindOutputDateFormat, then
        /// the built-in pattern. In that pattern, K writes Z for UTC, the offset for local times
        /// and nothing for an unspecified kind.
        /// </summary>
        static string GetXmlOutputDateFormat()
        {
            string xmlOutputDateFormat =
                ClientConfig.Get().GetClientConfigData().OutputDateFormat;
            if (!string.IsNullOrEmpty(xmlOutputDateFormat))
                return xmlOutputDateFormat;

            xmlOutputDateFormat =
                ClientConfig.Get().GetClientConfigData().FindOutputDateFormat;
            if (!string.IsNullOrEmpty(xmlOutputDateFormat))
                return xmlOutputDateFormat;

            return "yyyy-MM-ddTHH:mm:ssK";
        }
    }
}
