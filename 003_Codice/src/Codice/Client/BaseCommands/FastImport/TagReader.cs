/*
 * Parses one "tag" command into a Tag, adds it to the shared TagCollection and keeps it as the
 * last tag. After the name line, mark and original-oid lines are skipped. "from :N" sets the
 * changeset mark and "tagger" sets the UTC time. The first other line is taken as the "data N"
 * line of the message.
 */
namespace Codice.Client.BaseCommands.FastImport
{
    /// <summary>
    /// Reads a "tag" command: the changeset it points at ("from :N"), the tagger's date and the
    /// message.
    /// </summary>
    class TagReader : CommandReader
    {
        internal TagReader(
            CommentReader commentReader,
            MarkReader markReader,
            TagCollection tagCollection)
        {
            mCommentReader = commentReader;
            mMarkReader = markReader;
            mTagCollection = tagCollection;
        }

        internal override bool Process(ImportFileReader reader)
        {
            string line = reader.GetCurrentLine();

            if (!line.StartsWith(TAG_PREFIX))
                return false;

            Remember(line);

            Tag tag = new Tag();
            tag.Name = line.Substring(TAG_PREFIX.Length).Trim();

            line = NextLine(reader);

            // These header lines may come in any order; a repeated from or tagger line overwrites
            // the earlier value.
            while (true)
            {
                if (mMarkReader.IsMark(line) || line.StartsWith(ORIGINAL_OID_PREFIX))
                {
                    line = NextLine(reader);
                    continue;
                }

                if (line.StartsWith(FROM_PREFIX))
                {
                    tag.CsetMark = ParseMark(line.Substring(FROM_PREFIX.Length).Trim());
                    line = NextLine(reader);
                    continue;
                }

                if (line.StartsWith(TAGGER_PREFIX))
                {
                    tag.UtcTicks = ParseUtcTicks(line.Substring(TAGGER_PREFIX.Length));
                    line = NextLine(reader);
                    continue;
                }

                break;
            }

            // The message reader throws unless the current line starts with "data ". A tag with
            // any unexpected header line therefore fails here instead of being skipped.
            tag.Comment = mCommentReader.Read(reader);

            if (!reader.Eof)
                NextLine(reader);

            // The tag joins the collection only after its message has been read successfully.
            mTagCollection.AddTag(tag);
            mLastTag = tag;
            return true;
        }

        internal Tag GetLastTag()
        {
            return mLastTag;
        }

        readonly CommentReader mCommentReader;
        readonly MarkReader mMarkReader;
        readonly TagCollection mTagCollection;
        Tag mLastTag;

        const string TAG_PREFIX = "tag ";
        const string FROM_PREFIX = "from ";
        const string TAGGER_PREFIX = "tagger ";
        const string ORIGINAL_OID_PREFIX = "original-oid ";
    }
}
