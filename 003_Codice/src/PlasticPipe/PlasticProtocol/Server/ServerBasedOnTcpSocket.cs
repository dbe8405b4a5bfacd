/*
 * Accepts TCP clients on a background thread and hands each accepted socket to a
 * ConnectionFromClient, which then processes that client's messages. Start launches ThreadProc,
 * which creates the listener, runs AcceptLoop, and relaunches both whenever the loop exits without
 * a stop request. When MaxAcceptLoopLaunchRetries launches in a row accept nothing, it gives up
 * and calls StopMainLoopAction. Stop sets a lock-guarded stopped flag, stops the listener so a
 * blocked accept fails, then joins the thread; each exit path checks that flag to tell a requested
 * shutdown from a failure. Socket settings and the certificate are read once per accepted
 * connection.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Codice.LogWrapper;
using Codice.Utils.Buffers;
using PlasticPipe.Server;
using static System.Environment;

namespace PlasticPipe.PlasticProtocol.Server;

public class ServerBasedOnTcpSocket : IPlasticProtocolServer
{
	/// <summary>
	/// Passed to every ConnectionFromClient created here, together with the buffer pool, the
	/// allow-list check and the deny-access check.
	/// </summary>
	private ConnectionFromClient.IStubList mStubList;

	/// <summary>
	/// Written only by StopServer and read only through IsServerStopped, both under
	/// mServerStoppedLock; once set it is never cleared.
	/// </summary>
	private bool mbIsServerStopped = false;

	/// <summary>
	/// Replaced on each launch in ThreadProc and set to null after a failed one, while Stop may
	/// read it from another thread.
	/// </summary>
	private TcpListener mListener;

	private readonly bool mRejectRemoteRequests;

	private readonly bool mReuseAddress;

	private readonly IPEndPoint mBindEndPoint;

	private Thread mThread;

	/// <summary>
	/// Read for each accepted connection, so UpdateSocketSettings affects only later connections;
	/// null means no settings are applied.
	/// </summary>
	private SocketSettings mSocketSettings;

	private readonly object mServerStoppedLock = new object();

	private AcceptLoopParams mAcceptLoopParams;

	/// <summary>
	/// Read when each connection starts processing, so connections accepted before SetCertificate
	/// keep the value that was current then.
	/// </summary>
	private X509Certificate mX509Certificate = null;

	private FlexibleBufferPool mCompressionBufferPool;

	private ConnectionFromClient.ICheckNetworkAllowList mCheckNetworkAllowList;

	private ConnectionFromClient.IDenyAccessToUser mDenyAccessToUser;

	private static readonly ILog mLog = LogManager.GetLogger("networkserver");

	public ServerBasedOnTcpSocket(ConnectionFromClient.IStubList stubList, FlexibleBufferPool compressionBufferPool, ConnectionFromClient.ICheckNetworkAllowList checkNetworkAllowList, ConnectionFromClient.IDenyAccessToUser denyAccessToUser, IPEndPoint bindEndPoint, SocketSettings socketSettings, bool rejectRemoteRequests, bool reuseAddress, AcceptLoopParams acceptLoopParams)
	{
		mStubList = stubList;
		mCompressionBufferPool = compressionBufferPool;
		mCheckNetworkAllowList = checkNetworkAllowList;
		mDenyAccessToUser = denyAccessToUser;
		mBindEndPoint = bindEndPoint;
		mSocketSettings = socketSettings;
		mRejectRemoteRequests = rejectRemoteRequests;
		mReuseAddress = reuseAddress;
		mAcceptLoopParams = acceptLoopParams;
	}

	void IPlasticProtocolServer.Start()
	{
		mThread = StartBackgroundThread(ThreadProc);
	}

	void IPlasticProtocolServer.UpdateSocketSettings(SocketSettings socketSettings)
	{
		mSocketSettings = socketSettings;
		mLog.InfoFormat("Port: {0}. Updated socket settings", mBindEndPoint.Port);
	}

	void IPlasticProtocolServer.Stop()
	{
		mLog.InfoFormat("Port: {0}. Stopping", mBindEndPoint.Port);
		StopServer();
		// Copied to a local because the accept thread may reassign the field; stopping the
		// listener makes a blocked AcceptSocket throw, and AcceptLoop then sees the stopped flag.
		TcpListener listener = mListener;
		if (!(listener == null))
		{
			listener.Stop();
		}
		// Skipped when Stop runs on the accept thread itself, since a thread joining itself never
		// returns.
		if (mThread != null && mThread != Thread.CurrentThread)
		{
			mThread.Join();
		}
	}

	void IPlasticProtocolServer.SetCertificate(X509Certificate cert)
	{
		if (mListener != null)
		{
			mLog.InfoFormat("Port: {0}. Assigned SSL certificate", mBindEndPoint.Port);
		}
		mX509Certificate = cert;
	}

	private void ThreadProc()
	{
		int launchRetries = 0;
		while (true)
		{
			try
			{
				// The increment sits inside the log arguments, so it runs at any log level. With a
				// limit of 3 and nothing ever accepted, launches 1 to 3 run and the fourth pass
				// sees 4 > 3 and stops.
				mLog.DebugFormat("Port: {0}. AcceptLoop launch retry #{1} (out of {2})", mBindEndPoint.Port, ++launchRetries, mAcceptLoopParams.MaxAcceptLoopLaunchRetries);
				if (launchRetries > mAcceptLoopParams.MaxAcceptLoopLaunchRetries)
				{
					mLog.DebugFormat("Port: {0}. AcceptLoop exceeded the maximum number of launch retries ({1})", mBindEndPoint.Port, mAcceptLoopParams.MaxAcceptLoopLaunchRetries);
					mAcceptLoopParams.StopMainLoopAction();
					return;
				}
				mListener = StartListening(mBindEndPoint, mRejectRemoteRequests, mReuseAddress);
				// Stop may have run while this listener was being created and found nothing to
				// stop, so the new listener is stopped here.
				if (IsServerStopped())
				{
					TryStopTcpListener(mListener);
					break;
				}
				if (mRejectRemoteRequests)
				{
					EnableTcpFastPath.Enable(mListener.Server);
				}
				uint acceptedConnections = AcceptLoop(mListener);
				if (IsServerStopped())
				{
					break;
				}
				mLog.ErrorFormat("Port: {0}. AcceptLoop exited unexpectedly after {1} connections - Will retry again", mBindEndPoint.Port, acceptedConnections);
				// A launch that accepted any connection resets the count, so the limit applies
				// only to consecutive launches that accepted none.
				if (acceptedConnections != 0)
				{
					launchRetries = 0;
				}
				TryStopTcpListener(mListener);
				mListener = null;
			}
			catch (Exception ex)
			{
				// Errors such as a failed bind still count as a launch, because the counter was
				// incremented before StartListening ran.
				mLog.ErrorFormat("Port: {0}. There was a fatal error on the TcpServer: {1}.", mBindEndPoint.Port, ex.Message);
				if (IsServerStopped())
				{
					break;
				}
				mLog.ErrorFormat("Port: {0}. Will retry to launch the AcceptLoop", mBindEndPoint.Port);
			}
		}
		mLog.DebugFormat("Port: {0}. AcceptLoop thread stopped", mBindEndPoint.Port);
	}

	private static TcpListener StartListening(IPEndPoint bindEndPoint, bool rejectRemoteRequests, bool reuseAddress)
	{
		TcpListener tcpListener;
		if (rejectRemoteRequests)
		{
			mLog.InfoFormat("Server listening locally on port {0}", bindEndPoint.Port);
			// Local-only mode keeps only the port of bindEndPoint and binds to loopback;
			// ReuseAddress is set only in the other branch, and before Start binds the socket.
			tcpListener = new TcpListener(IPAddress.Loopback, bindEndPoint.Port);
		}
		else
		{
			tcpListener = new TcpListener(bindEndPoint);
			tcpListener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, reuseAddress);
		}
		// Linger enabled with a zero timeout on the listening socket, so closing it resets instead
		// of waiting.
		tcpListener.Server.LingerState = new LingerOption(enable: true, 0);
		tcpListener.Start();
		return tcpListener;
	}

	private uint AcceptLoop(TcpListener listener)
	{
		uint acceptedConnections = 0u;
		uint connectionsAtLastError = 0u;
		while (true)
		{
			try
			{
				mLog.DebugFormat("port {0,4} - Waiting to accept connection", mBindEndPoint.Port);
				Socket socket = AcceptConnection(listener);
				acceptedConnections++;
				// Errors while configuring a single client are logged, and the loop goes back to
				// accepting; acceptedConnections has already counted this socket.
				try
				{
					if (mSocketSettings != null)
					{
						SocketSettings.ApplyToSocket(socket, mSocketSettings);
					}
					IServerSideSocket serverSideSocket = new ServerSideSocket(socket);
					mLog.DebugFormat("conn {0,4}. port {1, 4}. Connection accepted from [{2}]", serverSideSocket.GetSocketId(), mBindEndPoint.Port, serverSideSocket.GetClientAddress());
					StartProcessMessage(serverSideSocket);
				}
				catch (SocketException ex)
				{
					mLog.ErrorFormat("Unexpected socket exception handling the client connection: {0} ({1})", ex.Message, ex.SocketErrorCode);
					mLog.DebugFormat("StackTrace:{0}{1}", NewLine, ex.StackTrace);
				}
			}
			catch (SocketException ex)
			{
				if (IsServerStopped())
				{
					break;
				}
				mLog.ErrorFormat("Unexpected socket Exception caught in the accept loop. Finishing thread. {0} {1}. Error code: {2}", ex.GetType(), ex.Message, ex.SocketErrorCode);
				mLog.DebugFormat("StackTrace:{0}{1}", NewLine, ex.StackTrace);
				// Ends the loop after two socket errors with no accepted connection between them.
				// Both counters start at 0, so an accept error before any connection ends it at
				// once. An error after 10 connections stores 10, and a second error still at 10
				// ends it.
				if (connectionsAtLastError == acceptedConnections)
				{
					break;
				}
				connectionsAtLastError = acceptedConnections;
			}
			catch (Exception ex)
			{
				if (IsServerStopped())
				{
					break;
				}
				mLog.ErrorFormat("Exception caught in the accept loop. Socket accept thread stopped: {0} {1}", ex.GetType(), ex.Message);
				mLog.DebugFormat("StackTrace:{0}{1}", NewLine, ex.StackTrace);
				break;
			}
		}
		return acceptedConnections;
	}

	private static Socket AcceptConnection(TcpListener listener)
	{
		Socket socket = listener.AcceptSocket();
		try
		{
			// NoDelay turns off Nagle batching; the 3-second linger bounds how long Close waits
			// for unsent data.
			socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.NoDelay, true);
			LingerOption optionValue = new LingerOption(enable: true, 3);
			socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, optionValue);
			return socket;
		}
		catch (Exception ex)
		{
			mLog.ErrorFormat("Error happened during accept connection: {0}", ex.Message);
			// The socket is closed before rethrowing, so AcceptLoop's outer catch sees the error
			// and no client socket stays open.
			socket.Close();
			throw;
		}
	}

	private void StartProcessMessage(IServerSideSocket socket)
	{
		ConnectionFromClient connectionFromClient = ConnectionFromClient.Create(socket, mStubList, mCompressionBufferPool, mCheckNetworkAllowList, mDenyAccessToUser);
		try
		{
			if (mRejectRemoteRequests)
			{
				connectionFromClient.PortIsListeningLocallyOnly();
			}
			// If starting fails, the catch finishes the connection and logs it, so one bad client
			// does not end the accept loop.
			connectionFromClient.BeginProcessMessages(mX509Certificate);
		}
		catch (Exception ex)
		{
			((ConnectionFromClientList.IConnection)connectionFromClient).FinishConn();
			mLog.ErrorFormat("Exception caught in SocketServer. StartProcessMessage: {0} {1}", ex.GetType(), ex.Message);
		}
	}

	private static void TryStopTcpListener(TcpListener listener)
	{
		// Exceptions from Stop are swallowed because callers only use this to discard a listener.
		if (listener == null)
		{
			return;
		}
		try
		{
			listener.Stop();
		}
		catch
		{
		}
	}

	private static Thread StartBackgroundThread(ThreadStart task)
	{
		Thread thread = new Thread(task);
		// A background thread, so the accept loop alone does not keep the process alive.
		thread.IsBackground = true;
		thread.Name = "ServerBasedOnTcpSocket_AcceptLoop";
		thread.Start();
		return thread;
	}

	private bool IsServerStopped()
	{
		lock (mServerStoppedLock)
		{
			return mbIsServerStopped;
		}
	}

	private void StopServer()
	{
		lock (mServerStoppedLock)
		{
			mbIsServerStopped = true;
		}
	}
}
