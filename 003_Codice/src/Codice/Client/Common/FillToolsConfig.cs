using System;

using Codice.CM.Common;

namespace Codice.Client.Common
{
    /// <summary>
    /// Fills the default diff and merge tools of a client configuration. A configuration that
    /// already lists tools keeps them; otherwise the platform's own tools come first, then the
    /// text tools (with the semantic tool as second choice) and the binary tool. The first tool
    /// entry that fits a file wins.
    /// </summary>
    internal static class FillToolsConfig
    {
        internal static void ForMergeTools(
            ClientConfigData configData,
            Action<ClientConfigData> setPlatformTools,
            string txtTool,
            string semanticTool,
            string binTool)
        {
            if (configData.MergeTools != null && configData.MergeTools.Length > 0)
                return;

            configData.MergeTools = new MergeToolData[0];

            if (setPlatformTools != null)
                setPlatformTools(configData);

            SetMergeTool(configData, ANY_EXTENSION, EnumRevisionType.enTextFile,
                new string[] { txtTool, semanticTool });

            configData.MergeTools = Append(configData.MergeTools, GetBinaryMergeToolData(binTool));
        }

        internal static void ForDiffTools(
            ClientConfigData configData,
            Action<ClientConfigData> setPlatformTools,
            string txtTool,
            string semanticTool,
            string binTool)
        {
            if (configData.DiffTools != null && configData.DiffTools.Length > 0)
                return;

            configData.DiffTools = new DiffToolData[0];

            if (setPlatformTools != null)
                setPlatformTools(configData);

            SetDiffTool(configData, ANY_EXTENSION, EnumRevisionType.enTextFile,
                new string[] { txtTool, semanticTool });

            SetDiffTool(configData, ANY_EXTENSION, EnumRevisionType.enBinaryFile,
                new string[] { binTool });
        }

        internal static MergeToolData GetBinaryMergeToolData(string binTool)
        {
            return new MergeToolData
            {
                FileExtensions = ANY_EXTENSION,
                FileType = EnumRevisionType.enBinaryFile,
                Tools = new string[] { binTool }
            };
        }

        internal static void SetMergeTool(
            ClientConfigData configData,
            string fileExtensions,
            EnumRevisionType fileType,
            string[] tools)
        {
            configData.MergeTools = Append(configData.MergeTools, new MergeToolData
            {
                FileExtensions = fileExtensions,
                FileType = fileType,
                Tools = tools
            });
        }

        internal static void SetDiffTool(
            ClientConfigData configData,
            string fileExtensions,
            EnumRevisionType fileType,
            string[] tools)
        {
            configData.DiffTools = Append(configData.DiffTools, new DiffToolData
            {
                FileExtensions = fileExtensions,
                FileType = fileType,
                Tools = tools
            });
        }

        static T[] Append<T>(T[] items, T item)
        {
            T[] result = new T[items == null ? 1 : items.Length + 1];

            if (items != null)
                Array.Copy(items, result, items.Length);

            result[result.Length - 1] = item;
            return result;
        }

        const string ANY_EXTENSION = "*";
    }
}
