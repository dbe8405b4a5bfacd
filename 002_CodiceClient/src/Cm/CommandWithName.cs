/*
 * Pairs a command object with the names it can be invoked by, and registers it under each name in
 * a shared lookup table. It also holds the command's visibility and category, which default to
 * visible and Essential.
 */
using System.Collections.Generic;

namespace Codice.Client.Cm
{
    public class CommandWithName
    {
        public string ShortCommandName
        {
            get { return mShortCommandName; }
        }

        public string LongCommandName
        {
            get { return mLongCommandName; }
        }

        public ICommand Command
        {
            get { return mCommand; }
        }

        public bool IsVisible
        {
            get { return mbVisible; }
            set { mbVisible = value; }
        }

        public CommandType CommandType
        {
            get { return mCommandType; }
            set { mCommandType = value; }
        }

        /// <summary>
        /// The short name stays empty here, so RegisterCommand adds only the long name.
        /// </summary>
        public CommandWithName(
            string longCommandName,
            ICommand command)
        {
            mLongCommandName = longCommandName;
            mCommand = command;
        }

        public CommandWithName(
            string shortCommandName,
            string longCommandName,
            ICommand command)
        {
            mShortCommandName = shortCommandName;
            mLongCommandName = longCommandName;
            mCommand = command;
        }
        public CommandWithName(
            string shortCommandName,
            string longCommandName,
            string[] alternativeCommandNames,
            ICommand command)
        {
            mShortCommandName = shortCommandName;
            mLongCommandName = longCommandName;
            mAlternativeCommandNames = alternativeCommandNames;
            mCommand = command;
        }

        /// <summary>
        /// Adds this instance under each non-empty short and long name and under every alternative
        /// name. Dictionary.Add throws ArgumentException if any of these is already a key, and keys
        /// added before the clash stay in the table, so names must be unique across all registered
        /// commands. For example, short "co", long "checkout" and alternative "ci" give three keys
        /// that all map to the same object.
        /// </summary>
        public void RegisterCommand(ref Dictionary<string, CommandWithName> commands)
        {
            if (ShortCommandName != string.Empty)
            {
                commands.Add(ShortCommandName, this);
            }

            if (LongCommandName != string.Empty)
            {
                commands.Add(LongCommandName, this);
            }

            if (mAlternativeCommandNames == null)
                return;

            foreach (string cmd in mAlternativeCommandNames)
                commands.Add(cmd, this);
        }

        string mShortCommandName = string.Empty;
        string mLongCommandName = string.Empty;
        string[] mAlternativeCommandNames = null;
        ICommand mCommand;
        bool mbVisible = true;
        CommandType mCommandType = CommandType.Essential;
    }
}
