/*
 * Implements the client side of the transaction protocol: a fixed 20-byte handshake and a
 * TransactionClient that owns at most one TCP TransactionSession. Public calls only enqueue a
 * command and release a semaphore, and the single ControlThread loop drains the queue in order, so
 * m_Session and the reconnect and idle flags change only inside that loop. Each command carries a
 * TaskCompletionSource that the loop completes or faults. The idle watcher, the reconnect task and
 * session completion report back by enqueueing commands, and stale reports are dropped by
 * comparing their session with the current one.
 */
using System;
using Google.Protobuf;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Threading.Tasks.Dataflow;
using Google.Protobuf.WellKnownTypes;
using Virtualization.Config;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Linq;
using System.Collections.Concurrent;

namespace VcsTray.Vfs.AlnoVex.Shared
{
	public class HandshakeCodes
	{
		public const int kVersion = 1;
		public const string kVirtualHandshakeName = "UNITY_VIRTUAL";
		public const string kAcceleratorHandshakeName = "UNITY_CACHE";
		public const string kFakeVCSHandshakeName = "FAKE_VCS";
		public const string kOKString = "OK";
		public const string kErrString = "ERR VERSION";
		/// <summary>
		/// Right-pads the ASCII bytes with zeros up to size; a longer string is not truncated.
		/// Example: "OK" with size 20 gives 'O', 'K' and 18 zero bytes.
		/// </summary>
		public static byte[] StringToPaddedArray(string s , int size)
		{
			List<byte> bytes = new List<byte>(Encoding.ASCII.GetBytes(s));
			while (bytes.Count < size)
				bytes.Add(0);

			return bytes.ToArray();
		}

		/// <summary>
		/// Layout: a 16-byte zero-padded name followed by the version as a 4-byte little-endian int
		/// from BinaryWriter, 20 bytes in total for names of up to 16 characters.
		/// </summary>
		public static byte[] CreateHandshakeWithVersion(string handshakeName, int version)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				using (BinaryWriter bw = new BinaryWriter(ms))
				{
					bw.Write(StringToPaddedArray(handshakeName, 16));
					bw.Write(version);

					return ms.ToArray();
				}
			}
		}

		public static bool VerifyHandshakeResponse(byte[] response)
		{
			// Only an exact match of "OK" plus 18 zero bytes passes; any other reply, including
			// kErrString, fails.
			return response.SequenceEqual(StringToPaddedArray(kOKString, 20));
		}
	}

	public class HandshakeException : Exception
	{
		public HandshakeException(string message) : base(message)
		{

		}
		public HandshakeException()
        {
		}
	}

	/// <summary>
	/// Times are in milliseconds. A ReconnectCooldown of 0 turns off automatic reconnect, and an
	/// IdleDisconnectTimeout of 0 turns off idle disconnect.
	/// </summary>
	public struct TransactionClientSettings
	{
		public string Host;
		public int Port;
		public int ReconnectCooldown;
		public int IdleDisconnectTimeout;
		public string HandshakeName;
		public static TransactionClientSettings Defaults
		{
			get
			{
				TransactionClientSettings settings = new TransactionClientSettings();
				settings.HandshakeName = string.Empty;
				settings.Host = string.Empty;
				settings.Port = 0;
				settings.IdleDisconnectTimeout = 0;
				settings.ReconnectCooldown = 0;

				return settings;
			}
		}
	}

	public class TransactionClient : ITransactionClient, IDisposable
	{
		#region ClientCommand Types
		/// <summary>
		/// The non-generic base lets the loop fault any command without knowing its result type.
		/// </summary>
		abstract class ClientCommand
        { public abstract void SetException(Exception e); }
		class ClientCommand<T> : ClientCommand
		{
			public override void SetException(Exception e)
			{
				m_ResultSource.SetException(e);
			}
			public TaskCompletionSource<T> m_ResultSource = new TaskCompletionSource<T>();
		}
		class ConnectCommand : ClientCommand<bool>
		{
			public ConnectCommand(string host , int port)
			{
				Host = host;
				Port = port;
			}
			public int Port;
			public string Host;
		}
		class ReconnectSuccessCommand : ClientCommand<bool>
		{
			public TransactionSession Session;
		}
		class ExitCommand : ClientCommand<bool> { }
		class DisconnectCommand : ClientCommand<bool> { }
		class CreateTransactionCommand : ClientCommand<IRPCTransaction> { }
		/// <summary>
		/// Snapshot of the session and its counter at the moment idleness was detected, checked
		/// again when the command runs.
		/// </summary>
		class IdleDisconnectCommand : ClientCommand<bool>
		{
			public int ActivityCounter;
			public TransactionSession Session;
		}
		class SessionDisconnectedCommand : ClientCommand<bool> { public TransactionSession Session; }
        #endregion

        Task m_ControlTask;

		bool m_ShouldExit = false;

		/// <summary>
		/// Passed to every session and cancelled by Dispose and DisposeAsync.
		/// </summary>
		CancellationTokenSource m_SessionCT = new CancellationTokenSource();

		/// <summary>
		/// Incremented in ConnectAsync before the command is queued and decremented once the loop
		/// has handled it, so State reports Connecting in between.
		/// </summary>
		int m_ConnectionsInFlight = 0;

		TransactionClientSettings m_Settings;
		public TransactionClientSettings Settings { get { return m_Settings; } }

		ConcurrentQueue<ClientCommand> m_CommandQueue = new ConcurrentQueue<ClientCommand>();
		/// <summary>
		/// Starts at zero, with one Release per queued command. One wake drains the whole queue, so
		/// later wakes may find it empty.
		/// </summary>
		SemaphoreSlim m_Semaphore = new SemaphoreSlim(0);
		int mPort = 0;
        public int Port
        {
			get { return mPort; }
        }
		public TransactionClient(TransactionClientSettings settings)
		{
            m_Settings = settings;
			// A preset host turns on lazy connecting: the first CreateTransactionAsync opens the
			// session.
			if (!string.IsNullOrEmpty(m_Settings.Host))
				m_IdleDisconnect = true;
			// The control loop runs for the client's whole lifetime, starting here.
			m_ControlTask = ControlThread();

		}
		public ConnectionState State
		{
			get
			{
				if (m_ConnectionsInFlight != 0)
					return ConnectionState.Connecting;
				else
					return m_Session != null ? ConnectionState.Connected : ConnectionState.Disconnected;
			}
		}
        void EnqueueCommand(ClientCommand cmd)
		{
			m_CommandQueue.Enqueue(cmd);
			m_Semaphore.Release();
		}

		public void Disconnect()
		{
			DisconnectCommand cmd = new DisconnectCommand();
			EnqueueCommand(cmd);
			// Blocks the caller until the loop has processed the disconnect.
			cmd.m_ResultSource.Task.Wait();
		}

		public Task ConnectAsync(string host , int port)
		{
			Interlocked.Increment(ref m_ConnectionsInFlight);

			ConnectCommand cmd = new ConnectCommand(host, port);
			EnqueueCommand(cmd);
			return cmd.m_ResultSource.Task;
        }

		/// <summary>
		/// The result faults with ConnectionUnavaialbleException when no session exists and a lazy
		/// connect is not possible or fails.
		/// </summary>
		public Task<IRPCTransaction> CreateTransactionAsync(CancellationToken token)
		{
			CreateTransactionCommand cmd = new CreateTransactionCommand();
			EnqueueCommand(cmd);
			return cmd.m_ResultSource.Task;
		}

		TransactionSession m_Session;
		bool m_IdleDisconnect = false;
		bool m_IsManuallyDisconnected = false;
		Task m_IdleTimeoutTask;
		Task m_ReconnectTask2;
		CancellationTokenSource m_ReconnectCancelSrc;

		/// <summary>
		/// Drops the current session, then either starts background reconnecting or cancels any
		/// reconnect in progress.
		/// </summary>
		private void DisconnectInternal(bool shouldTryReconnect )
        {
			if (m_Session != null)
            {
				m_Session.Dispose();
				m_Session = null;
            }

			if (shouldTryReconnect)
            {
				StartReconnectThread();
            }
            else
            {
				StopReconnectThread();
			}
		}
		/// <summary>
		/// Polls every 100 ms. A changed ActivityCounter or any open transaction restarts the
		/// stopwatch; after idleTimeout quiet milliseconds it queues one IdleDisconnectCommand and
		/// starts timing again. Example: with 5000, the command follows about 5.0 to 5.1 s after
		/// the last activity.
		/// </summary>
		private async Task WatchSessionThread(TransactionSession session , int idleTimeout)
        {
			Stopwatch watch = Stopwatch.StartNew();
			int previousActivityCount = -1;
			while (!session.Completion.IsCompleted)
			{
				await Task.Delay(100).ConfigureAwait(false);

				int curCounter = session.ActivityCounter;
				if (previousActivityCount != curCounter || session.ActiveTransactions != 0)
                {
					watch.Reset();
					watch.Start();
                }
				else if (watch.ElapsedMilliseconds > idleTimeout)
                {
					watch.Reset();
					IdleDisconnectCommand idleCommand = new IdleDisconnectCommand();
					idleCommand.ActivityCounter = curCounter;
					idleCommand.Session = session;
					EnqueueCommand(idleCommand); 
				}
				previousActivityCount = curCounter;
			}
		}
		/// <summary>
		/// Waits the cooldown before each attempt and retries on any failure. A cancelled token
		/// ends the task through the delay. A successful session is handed to the loop, which
		/// decides whether to keep it.
		/// </summary>
		private async Task ReconnectThread(string host , int port, string handshake , int cooldown, CancellationToken token)
        {
			while (!token.IsCancellationRequested)
            {
				await Task.Delay(cooldown , token ).ConfigureAwait(false);
				TransactionSession session = null;
				try
				{
					session = await ConnectAsyncInternal(token).ConfigureAwait(false);

					ReconnectSuccessCommand cmd = new ReconnectSuccessCommand();
					cmd.Session = session;
					EnqueueCommand(cmd);
					break;
				}
				catch
                {
					continue;
                }
			}
		}
		void StartReconnectThread()
        {
			// A new cancellation source is created on each start.
			m_ReconnectCancelSrc = new CancellationTokenSource();

			if (m_Settings.ReconnectCooldown > 0)
				m_ReconnectTask2 = ReconnectThread(m_Settings.Host, m_Settings.Port, m_Settings.HandshakeName, m_Settings.ReconnectCooldown, m_ReconnectCancelSrc.Token);
        }
		void StopReconnectThread()
        {
			if (m_ReconnectCancelSrc != null)
			{
				m_ReconnectCancelSrc.Cancel();
				m_ReconnectCancelSrc = null;
			}
        }
		private async Task ConnectImmediate()
        {
			try
			{
				// Lazy connecting is switched off before the attempt. On failure a background
				// reconnect is scheduled and the exception is rethrown to the caller.
				m_IdleDisconnect = false;
				SetSession(await ConnectAsyncInternal(m_SessionCT.Token).ConfigureAwait(false));
			}
			catch
            {
				DisconnectInternal(true);
				throw;
            }
		}

		private void SetSession(TransactionSession session)
        {
			// Clears any existing session and stops reconnecting before the new session takes
			// over.
			DisconnectInternal(false);

			m_Session = session;

			SessionDisconnectedCommand cmd = new SessionDisconnectedCommand();
			cmd.Session = session;

			// When the session ends, a SessionDisconnectedCommand is queued; it is ignored if
			// another session has become current by then.
			session.Completion.ContinueWith((x) => EnqueueCommand(cmd));

			if (m_Settings.IdleDisconnectTimeout > 0)
				m_IdleTimeoutTask = WatchSessionThread(m_Session, m_Settings.IdleDisconnectTimeout);
		}

		private async Task ExecuteCommands()
        {
			ClientCommand command;
			while (m_CommandQueue.TryDequeue(out command))
			{
				try
				{
					// On success the caller's task gets true; a failure skips SetResult and the
					// outer catch faults it. m_ConnectionsInFlight is decremented either way.
					if (command is ConnectCommand)
					{
						ConnectCommand c = (ConnectCommand)command;
						m_IsManuallyDisconnected = false;

						DisconnectInternal(false);

						m_Settings.Host = c.Host;
						m_Settings.Port = c.Port;

						try
						{
							await ConnectImmediate().ConfigureAwait(false);
							c.m_ResultSource.SetResult(true);
						}
						finally {
							Interlocked.Decrement(ref m_ConnectionsInFlight);
                        }
					}
					else if (command is ReconnectSuccessCommand)
					{
						ReconnectSuccessCommand c = (ReconnectSuccessCommand)command;
						// A reconnect result is discarded if a session already exists or the user
						// disconnected in the meantime.
						if (m_Session != null || m_IsManuallyDisconnected)
                        {
							c.Session.Dispose();
                        }
                        else {
							SetSession(c.Session);
						}
					}
					else if (command is CreateTransactionCommand)
					{
						CreateTransactionCommand c = (CreateTransactionCommand)command;

						// A failed lazy connect is swallowed. With m_Session still null the next
						// call throws, and the caller gets ConnectionUnavaialbleException.
						if (m_Session == null && m_IdleDisconnect)
						{
							try
							{
								await ConnectImmediate().ConfigureAwait(false);
							}
							catch
							{
							}
						}
						try
						{
							c.m_ResultSource.SetResult(m_Session.CreateTransaction());
						}
						catch
						{
							command.SetException(new ConnectionUnavaialbleException());
						}
					}
					else if (command is DisconnectCommand)
					{
						DisconnectCommand c = (DisconnectCommand)command;

						// Marking a manual disconnect makes later reconnect results be discarded.
						m_IsManuallyDisconnected = true;
						DisconnectInternal(false);
						c.m_ResultSource.SetResult(true);
					}
					else if (command is IdleDisconnectCommand)
					{
						IdleDisconnectCommand c = (IdleDisconnectCommand)command;
						// Applies only if the same session is current, with no activity and no
						// open transactions since the snapshot; otherwise the command is dropped
						// and its task left incomplete. Afterwards lazy connecting is on again.
						if (m_Session == c.Session && c.Session.ActivityCounter == c.ActivityCounter && c.Session.ActiveTransactions == 0)
						{
							DisconnectInternal(false);
							m_IdleDisconnect = true;
							c.m_ResultSource.SetResult(true);
						}
					}
					else if (command is SessionDisconnectedCommand)
					{
						SessionDisconnectedCommand c = (SessionDisconnectedCommand)command;
						if (c.Session == m_Session)
							DisconnectInternal(true);
					}
					else if (command is ExitCommand)
					{
						// Makes ControlThread leave after this drain, then waits for a pending
						// reconnect task without rethrowing its cancellation.
						m_ShouldExit = true;
						DisconnectInternal(false);
						m_IsManuallyDisconnected = true;
						m_IdleDisconnect = false;
						if (m_ReconnectTask2 != null)
							await Task.WhenAny(m_ReconnectTask2).ConfigureAwait(false);
					}
				}
				catch (Exception e)
				{
					// Faults the command's task with the error; if the task was already completed,
					// SetException throws and that is ignored.
					try
					{
						command.SetException(e);
					}
					catch
					{
					}
				}
			}
        }
		/// <summary>
		/// Waits for a signal, then drains the queue, until an ExitCommand sets m_ShouldExit; then
		/// it drops any session.
		/// </summary>
		private async Task ControlThread()
        {
			while (!m_ShouldExit)
			{
				await m_Semaphore.WaitAsync().ConfigureAwait(false);
				await ExecuteCommands().ConfigureAwait(false);
			}

			DisconnectInternal(false);
        }
		/// <summary>
		/// Connects over TCP, records the port, runs the handshake, then wraps the stream in a
		/// session tied to m_SessionCT. Transactions the server starts go to NullTarget and are
		/// discarded.
		/// </summary>
		private async Task<TransactionSession> ConnectAsyncInternal(CancellationToken token)
		{
			TcpClient client = new TcpClient();
			await client.ConnectAsync(m_Settings.Host, m_Settings.Port);
			mPort = m_Settings.Port;
			await HandleClientHandshake(client.GetStream(), m_Settings.HandshakeName, token).ConfigureAwait(false);
			return new TransactionSession(client, m_SessionCT.Token, DataflowBlock.NullTarget<NewTransactionRequest>());
		}

		private async Task HandleClientHandshake(Stream stream , string handshakeName , CancellationToken token)
        {
			byte[] sendHandshake = HandshakeCodes.CreateHandshakeWithVersion(handshakeName, HandshakeCodes.kVersion);
			// Write our handshake
			await stream.WriteAsync(sendHandshake, 0, sendHandshake.Length).ConfigureAwait(false);

			CancellationTokenSource cts = new CancellationTokenSource();
			// The response must arrive within 2000 ms; cancellation closes the stream to unblock
			// the pending read.
			cts.CancelAfter(2000);
			string handshakeFailedMessage = string.Empty;

			byte[] response = new byte[20];

			using (CancellationTokenRegistration registerToken = cts.Token.Register(() => stream.Close()))
			{
				try
				{
					await stream.ReadAsync(response, 0, response.Length, cts.Token).ConfigureAwait(false);
				}
				catch
				{
					if (cts.Token.IsCancellationRequested)
						handshakeFailedMessage = "Timed out waiting for handshake response";
				}
			}
			// A read failure without a timeout leaves the message empty, so the buffer content
			// decides.
			if (handshakeFailedMessage == string.Empty && !HandshakeCodes.VerifyHandshakeResponse(response))
				handshakeFailedMessage = "Invalid handshake response";

			if (handshakeFailedMessage != string.Empty)
				throw new HandshakeException(handshakeFailedMessage);
		}
		/// <summary>
		/// Queues exit, cancels sessions and blocks until the loop ends; nulling m_ControlTask
		/// makes later calls return early.
		/// </summary>
		public void Dispose()
		{
			if (m_ControlTask == null)
				return;
			EnqueueCommand(new ExitCommand());
			m_SessionCT.Cancel();
			Task.WaitAny(m_ControlTask);
			m_ControlTask = null;
		}

		public async Task DisposeAsync()
		{
			// Same steps as Dispose, but the caller awaits the loop's end instead of blocking.
			EnqueueCommand(new ExitCommand());
			m_SessionCT.Cancel();
			await Task.WhenAny(m_ControlTask);
			m_ControlTask = null;
		}
	}
}
