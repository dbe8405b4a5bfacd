using System.IO;
using Codice.CM.Common;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    /// <summary>
    /// This class is used for editing a selector on the fly 
    /// When using the change branch with the selector it opens the current selector on the external editor
    /// After finish it reads the file and returns the resulting selector
    /// </summary>
    internal class SelectorEditor : ExternalEditor
    {
        static string EDITOR = "EDITOR";
        public SelectorEditor(ICmdNotifier notifier) : base(notifier) { }

        /// <summary>
        /// This method opens an external editor (already set from the environment)
        /// It gets the content of the file after it is finished and returns it. If the result is 
        /// null, it notifies that the editing was cancelled and returns null
        /// </summary>
        internal string EditSelector(WorkspaceInfo wkInfo)
        {
            string finalPath = null;
            // A random name in the temp folder holds the selector while it is edited, and the
            // finally block deletes it on every exit path.
            string path = Path.Combine(Path.GetTempPath(),
                               Path.GetRandomFileName());
            try
            {
                WriteSelector(wkInfo, path);
                // A null result means the edit was cancelled; it is reported and null is returned
                // to the caller.
                finalPath = GetFromExternalProgram(EDITOR, path, true);
                if (finalPath == null) mCmdNotifier.NotifyMessage(
                    BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.EditingCancelled));

                return finalPath;
            }
            finally
            {
                BaseServices.DeleteTmpFile(path);
            }
        }

        /// <summary>
        /// This method gets a workspace and gets the current selector for it, if no workspace was
        /// passed it gets the default selector 
        /// </summary>
        string GetSelectorText(WorkspaceInfo wkInfo)
        {
            // With no workspace, the default or first selector is offered for editing.
            if(wkInfo == null)
                return SelectorBuilder.GetDefaultOrFirstSelector();

            ISelectorHandler selectorHandler = CmConnection.Get().GetSelectorHandler();

            return selectorHandler.GetSelectorText(wkInfo);

        }

        /// <summary>
        /// This method writes the selector passed to the given path 
        /// </summary>
        void WriteSelector(WorkspaceInfo wkInfo, string path)
        {
            string selector = GetSelectorText(wkInfo);
            BaseServices.WriteFile(path, selector);
        }

        /// <summary>
        /// The edited file is parsed as a selector rather than returned as raw text.
        /// </summary>
        protected override string ProcessFileContent(string path)
        {
            return SelectorBuilder.GetSelectorFromFile(path);
        }
    }
}
