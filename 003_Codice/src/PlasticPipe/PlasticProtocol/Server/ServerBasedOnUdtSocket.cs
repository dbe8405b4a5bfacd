/*
 * Accepts UDT clients on one background thread and hands each accepted socket, wrapped in a
 * UdtServerSocket, to a ConnectionFromClient. Start creates a cancellation token source and the
 * thread; ThreadProc binds and listens once, publishes the listening socket under a lock, and runs
 * AcceptLoop. The loop ends on cancellation or on any exception, and nothing relaunches it. Stop
 * cancels the token, takes and closes the published listening socket to release a blocked Accept,
 * joins the thread and disposes the token source.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Codice.LogWrapper;
using Codice.Utils.Buffers;
using PlasticPipe.Server;
using PlasticPipe.Udt;
using static System.Environment;

namespace PlasticPipe.PlasticProtocol.Server;

public class ServerBasedOnUdtSocket : IPlasticProtocolServer
{
	private readonly ConnectionFromClient.IStubList mStubList;

	/// <summary>
	/// Guards mUdtSocket, which the accept thread sets and clears and Stop reads and clears.
	/// </summary>
	private readonly object mUdtSocketSyncLock = new object();

	private Thread mAcceptThread;

	/// <summary>
	/// Created in Start, handed to ThreadProc as its thread state, and cancelled and disposed by
	/// Stop.
	/// </summary>
	private CancellationTokenSource mCancellationTokenSource;

	private UdtSocket mUdtSocket;

	private SocketSettings mSocketSettings;

	private X509Certificate mX509Certificate;

	private readonly FlexibleBufferPool mCompressionBufferPool;

	private readonly ConnectionFromClient.ICheckNetworkAllowList mCheckNetworkAllowList;

	private readonly ConnectionFromClient.IDenyAccessToUser mDenyAccessToUser;

	private readonly IPEndPoint mBindEndPoint;

	private readonly bool mReuseAddress;

	private static readonly ILog mLog = LogManager.GetLogger("networkserver");

	public ServerBasedOnUdtSocket(ConnectionFromClient.IStubList stubList, FlexibleBufferPool compressionBufferPool, ConnectionFromClient.ICheckNetworkAllowList checkNetworkAllowList, ConnectionFromClient.IDenyAccessToUser denyAccessToUser, IPEndPoint bindEndPoint, SocketSettings socketSettings, bool reuseAddress)
	{
		mStubList = stubList;
		mCompressionBufferPool = compressionBufferPool;
		mCheckNetworkAllowList = checkNetworkAllowList;
		mDenyAccessToUser = denyAccessToUser;
		mBindEndPoint = bindEndPoint;
		mSocketSettings = socketSettings;
		mReuseAddress = reuseAddress;
	}

	void IPlasticProtocolServer.Start()
	{
		// mAcceptThread is never reset, so an instance starts at most once; a later Start, even
		// after Stop, only logs a warning.
		if (mAcceptThread != null)
		{
			mLog.WarnFormat("Attempted to start an already started ServerBasedOnUdtSocket instance");
			return;
		}
		mCancellationTokenSource = new CancellationTokenSource();
		mAcceptThread = new Thread(ThreadProc);
		mAcceptThread.IsBackground = true;
		mAcceptThread.Name = "ServerBasedOnUdtSocket_AcceptLoop";
		mAcceptThread.Start(mCancellationTokenSource.Token);
	}

	void IPlasticProtocolServer.UpdateSocketSettings(SocketSettings socketSettings)
	{
		mSocketSettings = socketSettings;
		mLog.InfoFormat("Port: {0}. Updated socket settings", mBindEndPoint.Port);
	}

	void IPlasticProtocolServer.Stop()
	{
		mLog.InfoFormat("Port: {0}. Stopping", mBindEndPoint.Port);
		if (mAcceptThread == null)
		{
			return;
		}
		// Closing the listening socket is what releases a blocked Accept; after that, the loop
		// sees the cancelled token.
		mCancellationTokenSource.Cancel();
		UdtSocket udtSocket = GetUdtSocket();
		if (udtSocket != null)
		{
			// Clearing the field before closing means the accept thread's own cleanup finds
			// nothing left to close.
			SetUdtSocket(null);
			TryCloseUdtSocket(udtSocket);
		}
		mAcceptThread.Join();
		mCancellationTokenSource.Dispose();
	}

	void IPlasticProtocolServer.SetCertificate(X509Certificate cert)
	{
		mX509Certificate = cert;
	}

	private void ThreadProc(object state)
	{
		CancellationToken ct = (CancellationToken)state;
		try
		{
			UdtSocket udtSocket = StartListening(mBindEndPoint, mReuseAddress);
			SetUdtSocket(udtSocket);
			AcceptLoop(udtSocket, ct);
			// When cancelled, Stop owns closing the socket; otherwise this thread clears and
			// closes it, and the port stays unlistened.
			if (!ct.IsCancellationRequested)
			{
				mLog.ErrorFormat("Port: {0}. AcceptLoop exited unexpectedly", mBindEndPoint.Port);
				SetUdtSocket(null);
				TryCloseUdtSocket(udtSocket);
			}
		}
		catch (Exception ex)
		{
			// A failure to bind or listen lands here and ends the thread without retrying.
			mLog.ErrorFormat("Port: {0}. Something wrong happened and the server will stop listening in this port. {1}", mBindEndPoint.Port, ex.Message);
		}
	}

	private static UdtSocket StartListening(IPEndPoint bindEndPoint, bool reusePort, int maxConnections = 10)
	{
		// IPv4 only, whatever address family bindEndPoint has.
		UdtSocket udtSocket = new UdtSocket(AddressFamily.InterNetwork, SocketType.Stream);
		if (reusePort)
		{
			// Port reuse is enabled before Bind so that it covers the bind.
			udtSocket.EnableSoReusePort();
		}
		udtSocket.Bind(bindEndPoint);
		// maxConnections, 10 unless given, is the backlog passed to Listen.
		udtSocket.Listen(maxConnections);
		return udtSocket;
	}

	private void AcceptLoop(UdtSocket listener, CancellationToken ct)
	{
		// The token is checked only between accepts, so a blocked Accept depends on Stop closing
		// the socket.
		while (!ct.IsCancellationRequested)
		{
			try
			{
				mLog.DebugFormat("port {0, 4} - Waiting to accept connection", mBindEndPoint.Port);
				UdtSocket udtSocket = AcceptConnection(listener);
				if (mSocketSettings != null)
				{
					SocketSettings.ApplyToUdtSocket(udtSocket, mSocketSettings);
				}
				IServerSideSocket serverSideSocket = new UdtServerSocket(udtSocket);
				mLog.DebugFormat("conn {0,4}. port {1, 4}. Connection accepted from [{2}]", serverSideSocket.GetSocketId(), mBindEndPoint.Port, serverSideSocket.GetClientAddress());
				StartProcessMessage(serverSideSocket);
			}
			catch (OperationCanceledException ex)
			{
				// Both branches end the loop; without a cancellation request the exception is
				// logged as an error.
				if (ct.IsCancellationRequested)
				{
					mLog.Info("Cancelation requested, socket accept thread stopped");
					break;
				}
				mLog.Error("OperationCanceledException caught in the accept loop. Socket accept thread stopped.");
				mLog.DebugFormat("StackTrace:{0}{1}", NewLine, ex.StackTrace);
				break;
			}
			catch (SocketException ex)
			{
				// Any socket error ends accepting on this port for good, unlike the TCP server's
				// retries.
				mLog.ErrorFormat("Unexpected SocketException caught in the accept loop. Socket accept thread stopped: '{0}'. Error code: {1}", ex.Message, ex.SocketErrorCode);
				mLog.DebugFormat("StackTrace:{0}{1}", NewLine, ex.StackTrace);
				break;
			}
			catch (Exception ex)
			{
				mLog.ErrorFormat("Unhandled exception ({0}) caught in the accept loop. Socket accept thread stopped: {1}", ex.GetType(), ex.Message);
				mLog.DebugFormat("StackTrace: {0}{1}", NewLine, ex.StackTrace);
				break;
			}
		}
		mLog.Debug("Accept loop thread stopping");
	}

	private static UdtSocket AcceptConnection(UdtSocket listener)
	{
		UdtSocket udtSocket = listener.Accept();
		try
		{
			return udtSocket;
		}
		catch (Exception ex)
		{
			mLog.ErrorFormat("Error happened during accept connection: {0}", ex.Message);
			udtSocket.Close();
			throw;
		}
	}

	private void StartProcessMessage(IServerSideSocket socket)
	{
		ConnectionFromClient connectionFromClient = ConnectionFromClient.Create(socket, mStubList, mCompressionBufferPool, mCheckNetworkAllowList, mDenyAccessToUser);
		try
		{
			// On failure the connection is finished and logged, and the accept loop keeps running.
			connectionFromClient.BeginProcessMessages(mX509Certificate);
		}
		catch (Exception ex)
		{
			((ConnectionFromClientList.IConnection)connectionFromClient).FinishConn();
			mLog.ErrorFormat("Exception caught in SocketServer. StartProcessMessage: {0} {1}", ex.GetType(), ex.Message);
		}
	}

	private UdtSocket GetUdtSocket()
	{
		lock (mUdtSocketSyncLock)
		{
			return mUdtSocket;
		}
	}

	private void SetUdtSocket(UdtSocket udtSocket)
	{
		lock (mUdtSocketSyncLock)
		{
			mUdtSocket = udtSocket;
		}
	}

	private static void TryCloseUdtSocket(UdtSocket udtSocket)
	{
		if (udtSocket == null)
		{
			return;
		}
		try
		{
			udtSocket.Close();
		}
		catch
		{
		}
	}
}
