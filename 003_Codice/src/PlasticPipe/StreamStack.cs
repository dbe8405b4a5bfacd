/*
 * Keeps an ordered list of streams and forwards every Stream call to the last one pushed, so
 * readers and writers built on it keep working when layers are added or removed underneath. Stack
 * pushes and Unstack pops, both under one lock, and each updates or clears a cached top that Top()
 * refills from the list. CreateSslStream drops a top PlasticBufferedStream and wraps what remains
 * in an SslStream. The static helpers reach the stack through a reader's or writer's inner stream
 * to find layers, bypass the buffered top or toggle its buffering.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;

using Codice.CM.Common.Serialization;

namespace PlasticPipe
{
    // This class is inherited from Stream, but it differs from usual streams such as Memory stream
    // in that, instead of plain bytes, it stores a stack of Streams and works on the top one.
    // 
    // The idea is to be able to switch the underlying Stream: If for instance, the user has initially
    // stacked a NetworkStream and then the server requires a SslStream on top, this class allows the user to 
    // switch the underlying stream (using CreateSslStream), without having to recreate the reader and writers.

    public class StreamStack : Stream
    {
        ////////// Streaming functions //////////

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Every member in this section delegates to Top(); on an empty stack Top() returns
            // null, so these calls throw a NullReferenceException.
            return Top().Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            Top().Write(buffer, offset, count);
        }

        public override bool CanRead { get { return Top().CanRead; } }
        public override bool CanSeek { get { return Top().CanSeek; } }
        public override bool CanWrite { get { return Top().CanWrite; } }

        public override void Flush()
        {
            Top().Flush();
        }

        public override long Length { get { return Top().Length; } }

        public override void Close()
        {
            // Only the top stream is closed here; lower layers are reached only if that stream
            // closes its own inner stream.
            Top().Close();
            base.Close();
        }

        public override long Position
        {
            get
            {
                return Top().Position;
            }
            set
            {
                Top().Position = value;
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return Top().Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            Top().SetLength(value);
        }

        ////////// Stacking functions //////////

        // CreateSslStream() unstacks all the wrapping stream like 
        // BufferedStream given that this cannot be layered on top 
        // of a SslStream
        public SslStream CreateSslStream()
        {
            lock (mLock)
            {
                // Remove any already allocated Buffered stream,
                // background threads would continue to work on
                // the underlying stream, SSL would fail
                if (Top() != null)
                {
                    // At most one buffered layer is removed, and only when it is on top; the
                    // cached mTop still points to it until it is cleared below.
                    if (Top() is PlasticBufferedStream)
                        mStreams.RemoveAt(mStreams.Count - 1);
                }

                AssertBufferedOnlyOnTop(mStreams);

                // Clearing the cache makes the next Top() read the new last element of mStreams
                // instead of the removed buffered stream.
                mTop = null;

                // The true argument leaves the inner stream open when the SslStream is closed. The
                // SslStream is not pushed here; the caller must Stack it for reads and writes to
                // pass through it.
                SslStream retVal = new SslStream(Top(), true);
                return retVal;
            }

        }

        /// <summary>
        /// Throws if any element below the top is a PlasticBufferedStream or BufferedStream; with
        /// zero or one element the loop never runs. Example: for [network, buffered, ssl] the loop
        /// starts at index 1 and throws.
        /// </summary>
        static void AssertBufferedOnlyOnTop(
            List<Stream> streams)
        {
            // we don't need to check the top one which  will be always the
            // one you wanna stack

            for (int i = streams.Count - 2; i >= 0; i--)
            {
                Stream current = streams[i];

                if (current is PlasticBufferedStream || current is BufferedStream)
                    throw new Exception("Internal error for Plastic coders: can't have"
                        + " more than one BufferedStream");
            }
        }

        public void Stack(Stream st)
        {
            if (st is StreamStack)
                throw new Exception("Can't stack a StreamStack");

            lock (mLock)
            {
                if (Top() != null)
                {
                    // A buffered layer must stay last: pushing anything over it throws, so a
                    // PlasticBufferedStream can only be the final layer pushed.
                    if (Top() is PlasticBufferedStream)
                        throw new Exception("Internal error for Plastic coders: do not add any"
                            + " Stream on top of a BufferedStream");

                    AssertBufferedOnlyOnTop(mStreams);
                }

                mStreams.Add(st);
                mTop = st;
            }
        }

        public Stream Unstack()
        {
            Stream ret;

            lock (mLock)
            {
                // Popping an empty stack returns null rather than throwing.
                if (mStreams.Count == 0)
                    return null;

                int index = mStreams.Count - 1;
                ret = mStreams[index];
                mStreams.RemoveAt(index);

                // The cache is cleared so Top() reloads from the list, or returns null if the list
                // is now empty.
                mTop = null;
            }

            return ret;
        }

        public Stream Top()
        {
            lock (mLock)
            {
                // mTop is a lazily filled cache of the last list element; Stack sets it, while
                // Unstack and CreateSslStream clear it.
                if (mTop == null)
                {
                    if (mStreams.Count == 0)
                        return null;

                    mTop = mStreams[mStreams.Count - 1];
                }

                return mTop;
            }
        }

        /// <summary>
        /// Matches the exact runtime type only, so subclasses are not found, unlike
        /// GetStream&lt;T&gt;; the search runs from the bottom layer upward and returns the first
        /// match or null.
        /// </summary>
        public object GetStream(Type t)
        {
            lock (mLock)
            {
                foreach (Stream s in mStreams)
                {
                    if (s.GetType() == t)
                        return s;
                }

                return null;
            }
        }

        ////////// Static functions //////////

        public static bool ContainsSslStream(PlasticBinaryReader reader)
        {
            if (!(reader.GetInnerStream() is StreamStack))
                return false;

            StreamStack stack = reader.GetInnerStream() as StreamStack;

            lock (stack)
            {
                foreach (Stream s in stack.mStreams)
                {
                    if (s is SslStream)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Uses an is test, so a layer whose type derives from T also matches; the bottom-most
        /// match is returned, or null if the reader is not on a StreamStack.
        /// </summary>
        public static T GetStream<T>(PlasticBinaryReader reader) where T : Stream
        {
            if (!(reader.GetInnerStream() is StreamStack))
                return null;

            StreamStack stack = reader.GetInnerStream() as StreamStack;

            lock (stack)
            {
                foreach (Stream s in stack.mStreams)
                {
                    if (s is T)
                        return s as T;
                }
            }

            return null;
        }

        /// <summary>
        /// When the top is a PlasticBufferedStream, returns a new writer over the layer just below
        /// it, so its writes skip the buffer; otherwise the original writer comes back unchanged.
        /// </summary>
        public static PlasticBinaryWriter GetNonBufferedWriter(PlasticBinaryWriter writer)
        {
            if (!(writer.GetInnerStream() is StreamStack))
                return writer;

            StreamStack stack = writer.GetInnerStream() as StreamStack;

            lock (stack)
            {
                if (!(stack.Top() is PlasticBufferedStream))
                    return writer;

                return new PlasticBinaryWriter(stack.Prev());
            }
        }

        /// <summary>
        /// Has no effect unless the reader sits on a StreamStack whose top is a
        /// PlasticBufferedStream; StartReadBuffering below follows the same rule.
        /// </summary>
        public static void StopReadBuffering(PlasticBinaryReader reader)
        {
            if (!(reader.GetInnerStream() is StreamStack))
                return;

            StreamStack stack = reader.GetInnerStream() as StreamStack;

            lock (stack)
            {
                if (!(stack.Top() is PlasticBufferedStream))
                    return;

                (stack.Top() as PlasticBufferedStream).StopBuffering();
            }
        }

        public static void StartReadBuffering(PlasticBinaryReader reader)
        {
            if (!(reader.GetInnerStream() is StreamStack))
                return;

            StreamStack stack = reader.GetInnerStream() as StreamStack;

            lock (stack)
            {
                if (!(stack.Top() is PlasticBufferedStream))
                    return;

                (stack.Top() as PlasticBufferedStream).StartBuffering();
            }
        }

        /// <summary>
        /// Returns the layer under a buffered top, or else the stack itself, whose calls still
        /// reach the current top.
        /// </summary>
        public static Stream GetNonBufferedStream(StreamStack st)
        {
            lock (st)
            {
                if (st.Top() is PlasticBufferedStream)
                    return st.Prev();

                return st;
            }
        }

        /// <summary>
        /// Returns the second-to-last stream and needs at least two layers, otherwise the index is
        /// out of range; its callers here use it only when the top is a PlasticBufferedStream.
        /// </summary>
        Stream Prev()
        {
            lock (mLock)
            {
                return mStreams[mStreams.Count - 2];
            }
        }

        Stream mTop;
        readonly List<Stream> mStreams = new List<Stream>();
        /// <summary>
        /// Guards mStreams and mTop; the instance methods call Top() while already holding it,
        /// which works because Monitor locks are reentrant.
        /// </summary>
        readonly object mLock = new object();
    }
}
