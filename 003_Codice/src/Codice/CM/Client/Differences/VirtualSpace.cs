/*
 * Wraps a TextFile of raw lines, each of which may end in its own terminator, and maps it to a
 * display form. In that form endings are stripped and tabs are expanded to tab stops. The class
 * tracks the widest display line, measured by an IStringMeasurer when one is set or by character
 * count otherwise. The setters and the line-editing methods update that line and raise
 * LongestLineChanged. Column methods translate between display columns and raw character indexes
 * so selections can be copied out of the raw text, and plain search runs over the display lines.
 * LastLineEnd is shared state: processing lines updates it, and inserted or replaced lines get it
 * appended.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Codice.CM.Client.Differences
{
    public class VirtualSpace
    {      
        public VirtualSpace()
        {
            Initialize();
        }

        /// <summary>
        /// Returns the width of a tab that starts at display column prevRealPos and reaches the
        /// next multiple of tabSpaces. With width 8, a tab at column 5 spans 3 columns and one at
        /// column 8 spans a full 8.
        /// </summary>
        public static int GetTabRealSpaces(int tabSpaces, int prevRealPos)
        {
            return tabSpaces - (prevRealPos%tabSpaces);
        }

        public List<SearchMatch> GetSearchMatches(string text, bool bCaseSensitive, TextFile content)
        {
            // Sets the field directly, so unlike the Content setter this neither recomputes the
            // longest line nor raises LongestLineChanged.
            mContent = content;

            return GetSearchMatches(text,bCaseSensitive);
        }

        public List<SearchMatch> GetSearchMatches(string text, bool bCaseSensitive)
        {   // Algorithm simple search, i don't use regular expressions to improve velocity search
            List<SearchMatch> result = new List<SearchMatch>();

            if (string.IsNullOrEmpty(text)) return result;
            
            StringComparison comparison = GetStringComparison(bCaseSensitive);
  
            int iposSearch = 0;

            for (int i = 0 ;  i < Content.NumElements ; i++)
            {
                iposSearch = -1;

                do
                {
                    string line = GetLineToCompare(i);

                    // Each search restarts one character after the previous hit, so overlapping
                    // matches are reported: "aa" in "aaa" gives columns 0 and 1. Columns count in
                    // the display form of the line, and for lines marked as removed they count
                    // from after the two-character marker.
                    iposSearch = line.IndexOf(text,iposSearch+1,comparison);

                    if (iposSearch!=-1)
                    {
                        // The match end is exclusive: the start plus the search text length.
                        result.Add(new SearchMatch(i,iposSearch,iposSearch + text.Length));
                    }

                }while(iposSearch!=-1);
            }

            return result;
        }

        public IStringMeasurer StringMeasurer
        { 
            set 
            {
                mStringMeasurer = value;
            }
        }

        public int LineCount 
        { 
            get
            {
                if (Content != null)
                {
                    return Content.NumElements;
                }
                return 0;
            }
        }

        public IList VirtualLines
        { 
            get 
            {
                return mVirtualLines;         
            } 

            set 
            {
                mVirtualLines = value;         
                // When content is present, setting virtual lines, content or tab width triggers a
                // full rescan and raises LongestLineChanged.
                CalculateLongestLine();
            } 
        }

        public TextFile Content
        { 
            get  
            {
                return mContent;         
            } 

            set 
            {
                mContent = value;         
                CalculateLongestLine();
            } 
        }

        public int TabSpaces
        {
            set
            {
                mTabSpaces = value;
                CalculateLongestLine();
            }
        }

        public string LongestLine
        {
            get { return mLongestLine; }
            set { mLongestLine = value; }
        }
        
        /// <summary>
        /// Picks the line with the most display characters, then clears mLongestLine so the check
        /// below accepts that line unless its display form is empty, in which case LongestLine
        /// stays null. The pick counts characters, while LongestLine comparisons use measured width
        /// when a measurer is set. The event fires even if the longest line is unchanged.
        /// </summary>
        public void CalculateLongestLine()
        {
            if (Content == null) return;

            int longLength = GetLongestLineIndex();

            mLongestLine = null;

            CalculateLongestLine(Content.GetString(longLength), false);

            if (LongestLineChanged != null)
            {
                LongestLineChanged(this, null);
            }
        }

        public void Clear()
        {
            Initialize();
        }
      
        void Initialize()
        {
            // Assigning through the Content property rather than the field runs the longest-line
            // recalculation for the new empty file. The measurer and tab width are reset only
            // after that.
            Content = new TextFile(null);
            mVirtualLines = new ArrayList();
            mLongestLine = null;
            mStringMeasurer = null;
            mTabSpaces = 8;
        }

        int GetLongestLineIndex()
        {
            int lineLength = 0;

            // Starting at -1 means even a file of only empty lines selects index 0; ties keep the
            // earliest line.
            long len = -1;
            for (int i = 0 ; i < Content.NumElements ; i++)
            {
                string lineProcessed = ProcessLineForDisplay(Content.GetString(i));
                if (lineProcessed.Length > len)
                {
                    len = lineProcessed.Length;
                    lineLength = i;
                }
            }
            return lineLength;
        }

        void CalculateLongestLine(string line, bool bOnlyForOne)
        {
            string lineProcessed = ProcessLineForDisplay(line);

            // Only a strictly longer line replaces the current one. With bOnlyForOne set, the
            // event is raised here for incremental edits; the full rescan passes false and raises
            // the event itself.
            if ((lineProcessed != null) && (GetLineLength(lineProcessed) > GetLongestLineLength()))
            {
                mLongestLine = lineProcessed;

                if (bOnlyForOne == true)
                {
                    if (LongestLineChanged != null)
                    {
                        LongestLineChanged(this, null);
                    }
                }
            }
        }

        float GetLineLength(string line)
        {
            // Null or empty lines measure 0; other lines use the measurer's width if one is set,
            // else the character count.
            if ((line==null) || (line.Length==0))
                return 0;

            if (mStringMeasurer != null)
            {
                return mStringMeasurer.GetTextWidth(line);
            }
            else
            {
                return line.Length;
            }
        }

        float GetLongestLineLength()
        {
            if (mLongestLine == null) return 0;
            return GetLineLength(mLongestLine);
        }

        /// <summary>
        /// Stripping line ends happens before tab expansion and, as a side effect, records the
        /// ending in this buffer's LastLineEnd.
        /// </summary>
        string ProcessLineForDisplay(string source)
        {
            if (source == null)
            {
                return null;
            }

            if (source == string.Empty)
            {
                return source;
            }

            string result = StripNewLineChars(source);
            result = ReplaceTabs(result);

            return result;
        }

        string ReplaceTabs(string source)
        {
            // Each tab is expanded against the length already built, so earlier expansions shift
            // later tab stops. With width 4, "a\tb\tc" becomes "a", 3 spaces, "b", 3 spaces, "c".
            if (source.IndexOf('\t') == -1) return source;

            StringBuilder result = new StringBuilder(source.Length);

            for (int i = 0; i < source.Length; i++)
            {
                char cChar = source[i];

                if (cChar == '\t')
                {
                    int spaces = GetTabRealSpaces(mTabSpaces,result.Length);

                    for (int j = 0; j < spaces; j++)
                    {
                        result.Append(' ');
                    }
                }
                else
                {
                    result.Append(cChar);
                }
            }

            return result.ToString();
        }

        public string GetRawContent(int initialLine, int initialColumn, int endLine, int endColumn)
        {
            // Display columns become raw indexes via MovementDirection.Right. A column inside a
            // tab resolves to the raw index of that tab, and a column past the line end resolves
            // to the raw length.
            int rawInitialColumn = GetRawColumn(initialLine,initialColumn);
            int rawEndColumn = GetRawColumn(endLine, endColumn);

            string line = GetRawContent(initialLine);

            if (string.IsNullOrEmpty(line)) return string.Empty;

            if (initialLine==endLine)
            {
                // On a single line, the selection is cut between the two raw indexes and the line
                // ending is removed; a line marked as removed contributes nothing.
                if (IsRemovedLine(line)) return string.Empty;

                return line.Substring(rawInitialColumn, rawEndColumn - rawInitialColumn)
                    .Replace(LastLineEnd,string.Empty);
            }

            StringBuilder result = new StringBuilder();
                
            // Across lines, the first line is taken from its start column to its end and middle
            // lines whole with their endings. The last line is taken up to its end column with
            // LastLineEnd removed. Lines marked as removed are skipped throughout.
            if (!IsRemovedLine(line))
            {
                result.Append(line.Substring(rawInitialColumn));
            }

            for (int i = initialLine+1 ; i <= endLine -1 ; i++)
            {
                line = GetRawContent(i);

                if (!IsRemovedLine(line))
                {
                    result.Append(line);
                }
            }

            line = GetRawContent(endLine);

            if (!string.IsNullOrEmpty(line) && !IsRemovedLine(line))
            {
                result.Append(line.Substring(0, rawEndColumn)
                    .Replace(LastLineEnd, string.Empty));
            }

            return result.ToString();
        }

        public static bool IsRemovedLine(string text)
        {
            // Lines shorter than two characters can never carry the two-character marker.
            if (text.Length < 2)
                return false;

            return text[0] == 255 && text[1] == 255;
        }

        int GetRawColumn(int line, int column)
        {
            int rawColumn;

            GetColumn(line, column, MovementDirection.Right, out rawColumn);

            return rawColumn;
        }

        public int GetColumn(int line, int targetColumn, MovementDirection direction, out int rawColumn)
        {
            // rawColumn is the raw index matching the returned display column; target column 0
            // maps straight to 0.
            rawColumn = 0;

            if (targetColumn == 0)
                return 0;

            string content = GetRawContent(line);

            int currentColumn = 0;

            if (content != null)
            {
                for (rawColumn = 0; rawColumn < content.Length; rawColumn++)
                {
                    char currentC = content[rawColumn];

                    switch(currentC)
                    {
                        case '\t':
                          // A target inside a tab's span snaps to one of its edges: Left to the
                          // start, Right to the end, and Override to the nearer edge, with the
                          // exact middle going to the start. Example, width 4, content "a\tb",
                          // target 2: the tab spans columns 1 to 4. Left gives 1 and Right gives
                          // 4; Override computes middle 1 + 3 / 2 = 2, distance 0, and gives 1.
                          int spaces = GetTabRealSpaces(mTabSpaces, currentColumn);

                          if (targetColumn >= currentColumn && targetColumn < currentColumn + spaces)
                          {
                              switch(direction)
                              {
                                  case MovementDirection.Left:
                                      return currentColumn;
                                  case MovementDirection.Right:
                                      return currentColumn + spaces;
                                  case MovementDirection.Override:
                                      int middle = currentColumn + spaces / 2;
                                      int distance = middle - targetColumn;
                                      return distance >= 0 ? currentColumn : currentColumn + spaces;
                              }
                          }
                          currentColumn += spaces;
                          break;
                        // Line-terminator characters occupy no display column.
                        case '\n':
                        case '\r':
                            break;
                        default:
                            // Left stops at the character whose end reaches the target, leaving
                            // rawColumn on the character just before that column. The other
                            // directions stop at the character that starts at the target.
                            if (direction == MovementDirection.Left)
                            {
                                if (++currentColumn == targetColumn)
                                    return targetColumn;
                            }
                            else
                            {
                                if (currentColumn++ >= targetColumn)
                                    return targetColumn;
                            }
                            break;
                    }
                }
            }
            
            // A target past the end of the line gives 0 for Left. Other directions clamp to the
            // line's display length, with rawColumn at the raw length.
            if (direction == MovementDirection.Left)
            {
                return 0;
            }

            if (content != null)
                rawColumn = content.Length;

            return GetContent(line).Length;
        }

        protected string StripNewLineChars(string source)
        {
            string lineWithoutEnds = source.TrimEnd(new char[] { '\r', '\n' });

            if (source.Length != lineWithoutEnds.Length)
            {
                // LastLineEnd belongs to this buffer and holds its most recently seen ending,
                // which is reused when lines are inserted or replaced.
                LastLineEnd = source.Substring(lineWithoutEnds.Length);
            }

            return lineWithoutEnds;
        }

        public string GetContent(int line) 
        {
            string result = Content.GetString(line);
            // Null characters are shown as spaces before the line is processed for display.
            if (result != null)
               return ProcessLineForDisplay(result.Replace('\0', ' '));
            else
                return null;
        }

        public string GetRawContent(int line)
        {
            return Content.GetString(line);
        }

        public void ReplaceLine(int line, string newLine)
        {
            // This is checked before replacing because it inspects the old line. Processing the
            // old line also copies its ending, if it has one, into LastLineEnd, so the new line
            // gets that same ending.
            bool needRecalculateLongestLine = NeedRecalculateLongestLineLength(line, 1);

            Content.ReplaceLine(line, newLine + LastLineEnd);

            if (needRecalculateLongestLine)
            {
                CalculateLongestLine();
            }
            else
            {
                // The old line was shorter than the longest, so only the new line can raise the
                // maximum.
                CalculateLongestLine(newLine,true);
            }
        }

        public void AddLine(string newLine)
        {
            // Unlike InsertLine and ReplaceLine, the line is stored as given, with no LastLineEnd
            // appended.
            Content.AddLine(newLine);
            CalculateLongestLine(newLine,true);
        }

        public void InsertLine(int line, string newLine)
        {
            Content.InsertLine(line, newLine + LastLineEnd);
            CalculateLongestLine(newLine,true);
        }

        public void RemoveLine(int line)
        {
            // A full rescan is needed only when a removed line was at least as long as the current
            // longest; shorter lines cannot change the maximum.
            bool needRecalculateLongestLine = NeedRecalculateLongestLineLength(line, 1);

            Content.RemoveLine(line);

            if (needRecalculateLongestLine)
            {
                CalculateLongestLine();
            }
        }

        public void RemoveLines(int line, int numLines)
        {
            bool needRecalculateLongestLine = NeedRecalculateLongestLineLength(line, numLines);

            Content.RemoveLines(line, numLines);

            if (needRecalculateLongestLine)
            {
                CalculateLongestLine();
            }
        }

        bool NeedRecalculateLongestLineLength(int line, int numLines)
        {
            for (int i = 0; i < numLines; i++)
            {
                string strLine = ProcessLineForDisplay(Content.GetString(line + i));
                // Compares a display character count with GetLongestLineLength, which is a
                // measured width when a measurer is set.
                if ((strLine != null) && (strLine.Length >= GetLongestLineLength()))
                    return true;
            }

            return false;
        }

        public int GetVirtualIndexForPhysicalLine(int line)
        {
            return GetVirtualIndexForPhysicalLine(VirtualLines, line);
        }

        StringComparison GetStringComparison(bool bCaseSensitive)
        {
            // Both options use the current culture's comparison rules.
            if (bCaseSensitive) return StringComparison.CurrentCulture;
            return StringComparison.CurrentCultureIgnoreCase;
        }

        string GetLineToCompare(int numLine)
        {
            string line = GetContent(numLine);

            // The removed-line marker is stripped so the two marker characters are never matched.
            if (line.Length <= 1) return line;
            if (!IsRemovedLine(line))
                return line;

            return line.Substring(2);
        }

        static int GetVirtualIndexForPhysicalLine(IList virtualLines, int line)
        {
            if (virtualLines == null)
                return -1;

            if (virtualLines.Count == 0)
                return 0;

            for (int i = 0; i < virtualLines.Count; i++)
            {
                if (((int)virtualLines[i]) == line + 1)
                {
                    return i;
                }
            }
            return -1;
        }

        TextFile mContent;
        IList mVirtualLines;
        /// <summary>
        /// Default tab width; Initialize also sets it back to 8.
        /// </summary>
        int mTabSpaces = 8;

        string mLongestLine = null;
        IStringMeasurer mStringMeasurer = null;

        /// <summary>
        /// Default ending, used until a processed line supplies one.
        /// </summary>
        public string LastLineEnd = "\r\n";

        public EventHandler LongestLineChanged;
    }
}
