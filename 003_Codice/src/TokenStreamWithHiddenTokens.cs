/*
 * Wraps an ANTLR token stream so that the parser's lookahead skips tokens whose types were passed
 * to Hide. Every other member passes straight through to the inner stream. LA and LT with a
 * non-negative offset first consume hidden tokens at the front of the stream. They then count only
 * visible tokens to find the requested position, while negative offsets look back without any
 * skipping. GetHiddenTokensAfter reads forward by absolute index from a given token and collects
 * the hidden tokens that follow it. Hide affects only lookups made after it is called.
 */
using System.Collections.Generic;

using Antlr.Runtime;

public class TokenStreamWithHiddenTokens : ITokenStream, IIntStream
{
    internal TokenStreamWithHiddenTokens(ITokenStream innerStream)
    {
        mInnerStream = innerStream;
    }

    internal void Hide(int tokenId)
    {
        // The same id may be added twice, which is harmless because only Contains is used.
        mHiddenTokenIds.Add(tokenId);
    }

    internal List<IToken> GetHiddenTokensAfter(IToken token)
    {
        List<IToken> result = new List<IToken>();

        // The loop stops at the first visible token, which is not added. For example, with tokens
        // ID, WS, COMMENT, ID and the last two types hidden, starting after the first ID yields WS
        // and COMMENT.
        while (GetNextHiddenToken(ref token))
        {
            result.Add(token);
        }

        return result;
    }

    bool GetNextHiddenToken(ref IToken token)
    {
        // A null token makes the scan start at index 0, collecting the hidden tokens at the very
        // start of the stream.
        int tokenIndex = token == null ? -1 : token.TokenIndex;

        // Get reads by absolute index without moving the stream position, and the out value is
        // replaced with the token just read.
        token = mInnerStream.Get(tokenIndex + 1);

        return mHiddenTokenIds.Contains(token.Type);
    }

    int ITokenStream.Range
    {
        get { return mInnerStream.Range; }
    }

    ITokenSource ITokenStream.TokenSource
    {
        get { return mInnerStream.TokenSource; }
    }

    int IIntStream.Index
    {
        get { return mInnerStream.Index; }
    }

    int IIntStream.Count
    {
        get { return mInnerStream.Count; }
    }

    string IIntStream.SourceName
    {
        get { return mInnerStream.SourceName; }
    }

    void IIntStream.Consume()
    {
        mInnerStream.Consume();
    }

    IToken ITokenStream.Get(int i)
    {
        return mInnerStream.Get(i);
    }

    int IIntStream.LA(int i)
    {
        // Negative offsets look behind the current position, and hidden tokens there are not
        // skipped.
        if (i < 0)
            return mInnerStream.LA(i);

        // Hidden tokens at the front of the stream are consumed from the inner stream. Asking for
        // lookahead therefore advances the stream past them for good. Hidden tokens further ahead
        // are stepped over without being consumed.
        while (mHiddenTokenIds.Contains(mInnerStream.LA(1)))
            mInnerStream.Consume();

        // For example, with inner tokens A, WS, B and WS hidden, LA(2) moves to position 1 (A),
        // then to 2 (WS, hidden) and on to 3, and returns LA(3), the type of B. LA(0) leaves
        // position at 0 and returns the inner LA(0).
        int position = 0;
        for (int seen = 0; seen < i; seen++)
        {
            position++;
            while (mHiddenTokenIds.Contains(mInnerStream.LA(position)))
                position++;
        }

        return mInnerStream.LA(position);
    }

    IToken ITokenStream.LT(int k)
    {
        if (k < 0)
            return mInnerStream.LT(k);

        // Same skipping as LA. Hidden tokens at the front are consumed, later ones only stepped over.
        while (mHiddenTokenIds.Contains(mInnerStream.LT(1).Type))
            mInnerStream.Consume();

        // The same count as in LA, but it returns the token instead of its type.
        int position = 0;
        for (int seen = 0; seen < k; seen++)
        {
            position++;
            while (mHiddenTokenIds.Contains(mInnerStream.LT(position).Type))
                position++;
        }

        return mInnerStream.LT(position);
    }

    int IIntStream.Mark()
    {
        // Marks and rewinds pass through. Hidden tokens consumed by lookahead are restored by a
        // rewind and consumed again on the next lookahead.
        return mInnerStream.Mark();
    }

    void IIntStream.Release(int marker)
    {
        mInnerStream.Release(marker);
    }

    void IIntStream.Rewind(int marker)
    {
        mInnerStream.Rewind(marker);
    }

    void IIntStream.Rewind()
    {
        mInnerStream.Rewind();
    }

    void IIntStream.Seek(int index)
    {
        mInnerStream.Seek(index);
    }

    string ITokenStream.ToString(int start, int stop)
    {
        return mInnerStream.ToString(start, stop);
    }

    string ITokenStream.ToString(IToken start, IToken stop)
    {
        return mInnerStream.ToString(start, stop);
    }

    ITokenStream mInnerStream;
    /// <summary>
    /// Token type ids to skip, searched linearly on every lookahead step.
    /// </summary>
    List<int> mHiddenTokenIds = new List<int>();
}
