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
	public class TransactionHandler
	{
		public ITargetBlock<NewTransactionRequest> IncomingTransactions
		{
			get { return m_TransactionQueue; }
		}

		public delegate Task HandlerDelegate(IRPCTransaction tx, CancellationToken token);
		Dictionary<string, HandlerDelegate> m_Handlers = new Dictionary<string, HandlerDelegate>();
		BufferBlock<NewTransactionRequest> m_TransactionQueue = new BufferBlock<NewTransactionRequest>();


		/// <summary>
		/// Looks up the handler by the first message's protobuf type name. It completes the
		/// transaction unless the handler already did, or sends an error if it throws.
		/// </summary>
		private async Task HandleTransaction(NewTransactionRequest txRequest , CancellationToken token)
		{

			try
			{

				string messageType = Any.GetTypeName(txRequest.FirstMessage.TypeUrl);
				HandlerDelegate callback;
				if (!m_Handlers.TryGetValue(messageType, out callback))
				{
					throw new Exception("Could not create transaction for message type: " + messageType);
				}

				await callback(txRequest.Tx, token);

				if (!txRequest.Tx.HasCompleted)
					await txRequest.Tx.SendAsync(new Command_TransactionComplete());
			}
			catch (Exception ex)
			{
				if (txRequest.Tx.HasCompleted)
					return;

				Rpc.Error err = new Rpc.Error();
				err.Details = "Unhandled exception: " + ex.Message;
				err.Code = Rpc.Error.Types.ErrorCode.Error;

				try
				{
					await txRequest.Tx.SendAsync(err);
				}
				catch (OperationCanceledException)
				{
				}
				catch (ObjectDisposedException)
				{
				}
			}
		}
		public async Task BeginExecute(CancellationToken token)
		{
			try
			{
				while (!token.IsCancellationRequested)
				{
					NewTransactionRequest txRequest = await m_TransactionQueue.ReceiveAsync(token);
					// Transactions run one at a time; handlers receive CancellationToken.None, so
					// stopping the loop does not cancel a handler that is already running.
					await HandleTransaction(txRequest, CancellationToken.None);
				}
			}
			catch (OperationCanceledException opC)
			{
				if (opC.CancellationToken == token)
					return;
			}
		}

		public void AddHandler<T>(HandlerDelegate handler , bool isBackgroundTask = false) where T : IMessage, new()
		{
			// The key is the CLR full type name, which must match the protobuf type name in the
			// first message for dispatch to work. Adding the same type twice throws;
			// isBackgroundTask is ignored.
			m_Handlers.Add(typeof(T).ToString(), handler);
		}
	}
}
