using System;

namespace Codice.Client.Common.Threading
{
    public interface IThreadWaiter
    {
        Exception Exception { get; }

        void Execute(Action threadOperationDelegate, Action afterOperationDelegate);

        void Execute(
            Action threadOperationDelegate,
            Action afterOperationDelegate,
            Action uiOperationDelegate);
    }
}
