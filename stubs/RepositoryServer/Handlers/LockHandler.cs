// STAND-IN: the repository server's LockHandler (IServerLockHandler) for the stand-in repository server
// (stubs/RepositoryServer). Members that no job calls yet throw NotSupportedException naming
// the method; an area implements a member in its own partial file and drops it here.
using System;
using System.Collections.Generic;
using Codice.CM.Interfaces;

namespace Stubs.RepositoryServer
{
    partial class LockHandler : IServerLockHandler
    {
        public LockHandler(Store store)
        {
            mStore = store;
        }

        readonly Store mStore;
    }
}
