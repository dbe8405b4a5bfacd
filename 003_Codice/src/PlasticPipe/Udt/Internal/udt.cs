/*
 * Exception types for UDT connection and socket-operation failures. Each SocketException subclass
 * passes a fixed SocketError code to its base constructor, builds its text once in the
 * constructor, and returns it through an overridden Message. The two Exception-derived types pick
 * their text from an internal Error enum with a switch.
 */
using System.Net.Sockets;
using System;

namespace PlasticPipe.Udt.Internal {

public class UdtConnectionSetupTimeoutException : SocketException {

public UdtConnectionSetupTimeoutException(
    System.Net.IPEndPoint server,
    int connTimeoutMillisec)
    : base((int)SocketError.TimedOut) //10060
{
    // The message embeds the endpoint's address and port and the timeout that elapsed, e.g. a
    // connTimeoutMillisec of 5000 gives "...within the 5000 ms timeout.", and it points the user
    // to the config setting that raises the limit.
    mMessage = string.Format(
        "Udt failed to connect to {0}:{1} within the {2} ms timeout. "
        + "To increase the timeout, set SocketConnectTimeoutMillisec in client.conf. "
        + "if the timeout happens during push/pull, configure server.conf.",
        server.Address, server.Port, connTimeoutMillisec);
}

/// <summary>
/// Overriding Message replaces the base SocketException text, which would otherwise describe only
/// the numeric error code, with the UDT-specific text that names the server.
/// </summary>
public override string Message { get { return mMessage; } }

/// <summary>
/// Readonly and assigned only in the constructor, so the message never changes after the exception
/// is created.
/// </summary>
readonly string mMessage;
}

public class UdtConnectionRejectedException : SocketException {
public UdtConnectionRejectedException(
    System.Net.IPEndPoint server)
    : base((int)SocketError.ConnectionRefused) //10061
{
    // Concatenating the IPEndPoint uses its ToString, which renders the address and port.
    mMessage = "Connection setup failure: connection rejected. Server: " + server;
}

public override string Message { get { return mMessage; } }

readonly string mMessage;
}

/// <summary>
/// Shares the ConnectionRefused code with UdtConnectionRejectedException, so callers that check
/// only ErrorCode cannot tell the two apart; the type and the message can.
/// </summary>
public class UdtConnectionClosedBeforeConnectionException : SocketException {
public UdtConnectionClosedBeforeConnectionException(
    System.Net.IPEndPoint server)
    : base((int)SocketError.ConnectionRefused) //10061
{
    mMessage = "Connection setup failure: the socket was closed before connection. Server: " + server;
}

public override string Message { get { return mMessage; } }

readonly string mMessage;
}

/// <summary>
/// Internal, unlike the other connection exceptions, so only code in this assembly can name or
/// catch this exact type; outside callers see it as a SocketException with code ConnectionAborted.
/// </summary>
internal class UdtConnectionAbortedException : SocketException {

internal enum Error {
    Broken,
    DoesNotExist
};

public UdtConnectionAbortedException(
    Error error,
    System.Net.IPEndPoint server)
    : base((int)SocketError.ConnectionAborted) //10053
{
    // Only Broken gets its own text; every other Error value, currently just DoesNotExist, falls
    // to "Connection does not exist".
    string message =
        (error == Error.Broken) ?
            "Connection was broken" : "Connection does not exist";

    mMessage = message + ". Server: " + server;
}

public override string Message { get { return mMessage; } }

readonly string mMessage;
}

/// <summary>
/// Reports a security abort during setup with the ConnectionRefused code, the same code the
/// rejection exceptions use.
/// </summary>
public class UdtConnectionAbortedForSecurityReasonsException : SocketException {
public UdtConnectionAbortedForSecurityReasonsException(
    System.Net.IPEndPoint server)
    : base((int)SocketError.ConnectionRefused) //10061
{
    mMessage = "Connection setup failure: abort for security reasons. Server: "
        + server;
}

public override string Message { get { return mMessage; } }

readonly string mMessage;
}

/// <summary>
/// The peer's error signal maps to ConnectionReset, the code a peer-initiated reset would carry.
/// </summary>
public class UdtPeerSignaledErrorException : SocketException {
public UdtPeerSignaledErrorException(
    System.Net.IPEndPoint server)
    : base((int)SocketError.ConnectionReset) //10054
{
    mMessage = "The peer side has signalled an error. Server: " + server;
}

public override string Message { get { return mMessage; } }

readonly string mMessage;
}

/// <summary>
/// Derives from Exception, not SocketException, so handlers that catch only SocketException will
/// not catch it.
/// </summary>
public class UdtNonBlockingCallException : Exception {
internal enum Error {
    NoSendBuffer,
    NoReadData,
    Unknown
};

internal UdtNonBlockingCallException(Error error, System.Net.IPEndPoint server)
{
    string message = "Non-blocking call failure. ";
    // Error.Unknown has no case, so for it the message gets no detail text after the fixed prefix.
    switch (error) {
        case Error.NoSendBuffer:
            message += "No buffer available for sending";
            break;
        case Error.NoReadData:
            message += "No data available for reading";
            break;
    }
    mMessage = message + ". Server: " + server;
}

public override string Message { get { return mMessage; } }

readonly string mMessage;
}

public class UdtOperationNotSupportedException : Exception {

internal enum Error {
    InvalidOp,
    BoundSocket,
    ConnectedSocket,
    BadParameters,
    InvalidSocketId,
    UnboundSocket,
    SocketNotListening,
    RendezvousListenAccept,
    RendezvousUnbound,
    SocketStream,
    SocketDgram,
    AlreadyListeningInSamePort,
    MessageTooLargeToSend,
    InvalidEpollId
};

/// <summary>
/// Internal constructor: only code inside this assembly can raise this exception, always through
/// one of the Error values.
/// </summary>
internal UdtOperationNotSupportedException(Error e)
{
    mMessage = "Operation not supported";
    // Error.InvalidOp has no case and keeps the bare "Operation not supported" text; each other
    // value appends a colon and a detail.
    switch (e) {
        case Error.BoundSocket:
            mMessage += ": Cannot do this operation on a BOUND socket";
            break;
        case Error.ConnectedSocket:
            mMessage += ": Cannot do this operation on a CONNECTED socket";
            break;
        case Error.BadParameters:
            mMessage += ": Bad parameters";
            break;
        case Error.InvalidSocketId:
            mMessage += ": Invalid socket ID";
            break;
        case Error.UnboundSocket:
            mMessage += ": Cannot do this operation on an UNBOUND socket";
            break;
        case Error.SocketNotListening:
            mMessage += ": Socket is not in listening state";
            break;
        case Error.RendezvousListenAccept:
            mMessage += ": Listen/accept is not supported in rendezous connection setup";
            break;
        case Error.RendezvousUnbound:
            mMessage += ": Cannot call connect on UNBOUND socket in rendezvous connection setup";
            break;
        case Error.SocketStream:
            mMessage += ": This operation is not supported in SOCK_STREAM mode";
            break;
        case Error.SocketDgram:
            mMessage += ": This operation is not supported in SOCK_DGRAM mode";
            break;
        case Error.AlreadyListeningInSamePort:
            mMessage += ": Another socket is already listening on the same port";
            break;
        case Error.MessageTooLargeToSend:
            mMessage += ": Message is too large to send (it must be less than the UDT send buffer size)";
            break;
        case Error.InvalidEpollId:
            mMessage += ": Invalid epoll ID";
            break;
    }
}

public override string Message { get { return mMessage; } }

readonly string mMessage;
};
}
