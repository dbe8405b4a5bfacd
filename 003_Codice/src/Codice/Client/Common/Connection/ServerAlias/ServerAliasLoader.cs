/*
 * Reads server alias pairs from the client's serveralias.conf. When the client configuration is
 * initialized and names a workspace server, it also reads the same file from that server's
 * allrepos global configuration folder, and client entries come first. Blank lines and lines
 * starting with # or // are skipped. Every other line must hold exactly two server strings, the
 * server and then its alias. Malformed lines are logged and dropped without stopping the load.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.Utils;
using PlasticPipe;

namespace Codice.Client.Common.Connection.ServerAlias
{
    internal static class ServerAliasLoader
    {
        const string SERVERALIAS_CONFIG_FILE_NAME = "serveralias.conf";

        /// <summary>
        /// A missing file at either location adds nothing, and the server-side file is not read at
        /// all when no workspace server is configured.
        /// </summary>
        internal static List<ServerAlias> Load(BuildPlasticServer buildPlasticServer)
        {
            List<ServerAlias> result = new List<ServerAlias>();

            //client
            string clientFile = ConfigFileLocation.GetConfigFilePath(SERVERALIAS_CONFIG_FILE_NAME);
            result.AddRange(LoadFromFile(clientFile, buildPlasticServer));

            if (!ClientConfig.Get().IsInitialized())
                return result;
            
            if (string.IsNullOrEmpty(ClientConfig.Get().GetWorkspaceServer()))
                return result;

            //server
            string serverFile = GetGlobalConfigFileName(ClientConfig.Get().GetWorkspaceServer(), SERVERALIAS_CONFIG_FILE_NAME);
            result.AddRange(LoadFromFile(serverFile, buildPlasticServer));
            return result;
        }
        static List<ServerAlias> LoadFromFile(string file, BuildPlasticServer buildPlasticServer)
        {
            List<ServerAlias> result = new List<ServerAlias>();

            if (!File.Exists(file))
                return result;

            using (StreamReader reader = new StreamReader(file))
            {
                string line = null;
                while ((line = reader.ReadLine()) != null)
                {
                    // Lines are trimmed before the comment checks, so indented comments are
                    // skipped too.
                    line = line.Trim();
                    if (line == string.Empty ||
                        line.StartsWith("#") ||
                        line.StartsWith("//"))
                        continue;

                    ServerAlias alias = Parse(file, line, buildPlasticServer);
                    if (alias != null)
                        result.Add(alias);
                }
            }
            return result;
        }
        static ServerAlias Parse(string fileName, string line, BuildPlasticServer buildPlasticServer)
        {
            // Only spaces split tokens, and runs of spaces count as one separator; a line such as
            // 'X   Y' yields server X and alias Y.
            string[] tokens = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            if (tokens.Length > 2)
            {
                mLog.ErrorFormat(
                    "Malformed alias entry in {0}. Can't handle more than 2 server entries per line - [{1}]",
                    fileName, line);
                return null;
            }

            if(tokens.Length < 2)
            {
                mLog.ErrorFormat(
                    "Malformed alias entry in {0}. Server and alias must be defined, but only one entry detected. Two entries separated by blank space expected - [{1}]",
                    fileName, line);
                return null;
            }

            // Both tokens go through the same server parser: the first becomes Server and the
            // second becomes Alias.
            ServerAlias result = new ServerAlias(
                buildPlasticServer.FromString(tokens[0]),
                buildPlasticServer.FromString(tokens[1]));

            return result;
        }

        /// <summary>
        /// Builds the path of configFile inside the allrepos config folder of the given server's
        /// global configuration. A repository spec named allrepos is used to locate that server's
        /// folder.
        /// </summary>
        static string GetGlobalConfigFileName(string repServer, string configFile)
        {
            mLog.DebugFormat(
                "Getting the server config for repository server '{0}', config file '{1}'",
                repServer, configFile);

            string serverFolder = GlobalConfigPath.GetServerFolder(
                RepositorySpec.BuildFromNameAndResolvedServer("allrepos", repServer));

            string configFolder = Path.Combine(GlobalConfigPath.GetServerConfigWorkspacePath(serverFolder), "allrepos");

            return Path.Combine(configFolder, configFile);
        }

        static readonly ILog mLog = LogManager.GetLogger("ServerAlias");
    }
}
