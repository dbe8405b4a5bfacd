namespace PlasticPipe.Udt.Internal
{
    //////////////////////////////////////////////////////////////////////////////////
    //
    // Multiplexer class
    //
    //////////////////////////////////////////////////////////////////////////////////

    class Multiplexer
    {
        /// <summary>
        /// One multiplexer groups the queues, channel and timer that serve a single UDP port.
        /// </summary>
        internal SndQueue m_pSndQueue;        // The sending queue  
        internal RcvQueue m_pRcvQueue;        // The receiving queue   
        internal Channel m_pChannel;        // UDP channel for this multiplexer   
        internal Timer m_pTimer;          // Timer for the multiplexer   

        internal int m_iPort;          // UDP port number used by this multiplexer   
        internal System.Net.Sockets.AddressFamily m_iIPversion; // IP version   
        internal int m_iMSS;           // Maximum Segment Size   
        /// <summary>
        /// Counts the UDT instances sharing this port. Sharing applies only when m_bReusable is
        /// set.
        /// </summary>
        internal int m_iRefCount;      // Number of UDT instances that uses this multiplexer   
        internal bool m_bReusable;       // if this one can be shared with others   

        internal int m_iID;         // multiplexer ID    
    }
}
