using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using VcsTray.Vfs.AlnoVex.Logging;

namespace VcsTray.Vfs.AlnoVex.Shared
{
    /// <summary>
    /// Listens on a port for connections, and creates <see cref="TransactionSession"/> for incoming requests
    /// </summary>
    internal class TransactionServer : IDisposable
    {
        public int           Port { get; private set;  }
        IPEndPoint           m_EndPoint;
        string               m_HandshakeName;
        CancellationTokenSource m_Cts;
        ILogger              m_Logger;
        
        public Task Completion => m_ListenerTask;
        Task m_ListenerTask;
        
        /// <summary>
        /// Creates a new <see cref="TransactionServer"/>
        /// </summary>
        /// <param name="logger">Logger to use for diagnostics</param>
        /// <param name="handshakeName">Identify the request types the session will process</param>
        /// <param name="handler">Will post <see cref="NewTransactionRequest"/> to this block when a remote client sends a request</param>
        public TransactionServer(ILogger logger, string handshakeName, ITargetBlock<NewTransactionRequest> handler)
        {
            // Cancelling this source stops the listener, which ends the accept loop with an
            // ObjectDisposedException, and also reaches every connection through the token passed
            // to HandleConnection.
            m_Cts = new CancellationTokenSource();
            m_Logger = logger;
            m_HandshakeName = handshakeName;

            // Port 0 lets the OS pick a free port, and binding to loopback keeps the server
            // reachable only from this machine; read Port after Start to learn the chosen port.
            var listener = new TcpListener(new IPEndPoint(IPAddress.Loopback, 0));
            m_Cts.Token.Register(() => listener.Stop());
            
            listener.Start();
            m_EndPoint = (IPEndPoint)listener.LocalEndpoint;
            Port = m_EndPoint.Port;
            m_Logger.Log("Listening on port " + Port);
            m_ListenerTask = ListenerThread(listener, handler, m_Cts.Token);
        }
        
        
        /// <summary>
        /// Handles a connection, performing the handshake and handing off to a <see cref="TransactionSession"/> 
        /// </summary>
        async Task HandleConnection(TcpClient client, ITargetBlock<NewTransactionRequest> handler, CancellationToken token)
        {
            // Set from the cancellation callback so the finally block does not dispose the client
            // a second time.
            bool isDisposed = false;
            m_Logger.Log("Client connected from " + client.Client.RemoteEndPoint);

            try
            {
                // This registration only covers the handshake; once the session starts, the
                // session registers its own disposal on the same token.
                using (token.Register(() =>
                       {
                           client.Dispose();
                           isDisposed = true;
                       }))
                {
                    //Simple handshake algorithm - client sends the handshake name and a version, server responds OK or ERR VERSION
                    if (!await HandleHandshakeAsync(client.GetStream(), token))
                    {
                        m_Logger.Log(LoggingEventType.Error, "Client failed Handshake");
                        return;
                    }
                }
                m_Logger.Log("Handshake successful.");
                // From here the session drives the client; awaiting Completion keeps the client
                // alive until the session's read loop ends.
                var session = new TransactionSession(client, token, handler);
                await session.Completion;
            }
            finally
            {
                if(!isDisposed)
                    client.Dispose();
            }
        }

        /// <summary>
        /// Handles the initial handshake performed by every client on connection. The current algorithm is simple
        /// exact match of the specified handshake name, and synchronous verification.
        /// </summary>
        /// <returns>False if the handshake failed, true otherwise</returns>
        async Task<bool> HandleHandshakeAsync(NetworkStream stream, CancellationToken token)
        {
            // The handshake is a fixed 20-byte frame both ways; a single ReadAsync shorter than 20
            // bytes fails the handshake rather than waiting for the rest.
            var incomingHandshake = new byte[20];
            if (await stream.ReadAsync(incomingHandshake, 0, incomingHandshake.Length, token) !=
                incomingHandshake.Length)
                return false;
            // Only version 1 is accepted, and the name must match exactly byte for byte.
            var expectedHandshake = HandshakeCodes.CreateHandshakeWithVersion(m_HandshakeName, 1);
            var okay = expectedHandshake.SequenceEqual(incomingHandshake);
            var response = HandshakeCodes.StringToPaddedArray(okay ? "OK" : "ERR VERSION", 20);
            // The reply is sent even on failure so the client can see the ERR VERSION reason
            // before the connection closes.
            await stream.WriteAsync(response, 0, response.Length, token);
            return okay;
        }
        
        /// <summary>
        /// Function waits for messages from the client socket stream and posts complete messages to the supplied
        /// target block.
        /// </summary>
        async Task ListenerThread(TcpListener listener, ITargetBlock<NewTransactionRequest> handler, CancellationToken token)
        {
            ExceptionDispatchInfo capturedException = null;
            var connectionTasks = new List<Task>();
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // Connections are not awaited here, so one slow handshake or long session
                    // never blocks new accepts.
                    var client = await listener.AcceptTcpClientAsync();
                    //Dispose of client at a higher level - the TransactionServer is effectively the owner of the Client
                    connectionTasks.Add(HandleConnection(client, handler, token));
                }
            }
            catch (ObjectDisposedException) { /*no-op*/}
            //This catch is necessary because we need to capture the exception without catching all exception types
            //await can only combine with try/catch(Type)
            catch (Exception e)
            {
                capturedException = ExceptionDispatchInfo.Capture(e);
            }
            
            //Wait for the connection tasks to complete before exiting
            await Task.WhenAny(Task.WhenAll(connectionTasks));
            capturedException?.Throw();
        }



        public void Dispose()
        {
            m_Cts.Cancel();
            // Blocks until the listener and all connection tasks finish; WaitAny does not throw
            // the listener's exception.
            Task.WaitAny(m_ListenerTask);
        }
    }
}
