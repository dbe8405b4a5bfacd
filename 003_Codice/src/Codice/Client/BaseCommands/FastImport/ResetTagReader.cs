namespace Codice.Client.BaseCommands.FastImport
{
    /// <summary>
    /// Reads a "reset" command. A reset of a tag ref with a "from :N" gives a tag; a reset of a
    /// branch ref (the head of a branch) gives none.
    /// </summary>
    class ResetTagReader : CommandReader
    {
        internal ResetTagReader(MarkReader markReader)
        {
            mMarkReader = markReader;
        }

        internal override bool Process(ImportFileReader reader)
        {
            string line = reader.GetCurrentLine();

            if (!line.StartsWith(RESET_PREFIX))
                return false;

            Remember(line);

            string refName = line.Substring(RESET_PREFIX.Length).Trim();

            mLastTag = null;

            line = NextLine(reader);

            if (!line.StartsWith(FROM_PREFIX))
                return true;

            int mark = ParseMark(line.Substring(FROM_PREFIX.Length).Trim());
            NextLine(reader);

            if (!refName.StartsWith(TAGS_PREFIX))
                return true;

            mLastTag = new Tag();
            mLastTag.Name = refName.Substring(TAGS_PREFIX.Length);
            mLastTag.CsetMark = mark;
            return true;
        }

        internal Tag GetLastTag()
        {
            return mLastTag;
        }

        readonly MarkReader mMarkReader;
        Tag mLastTag;

        const string RESET_PREFIX = "reset ";
        const string FROM_PREFIX = "from ";
        const string TAGS_PREFIX = "refs/tags/";
    }
}
