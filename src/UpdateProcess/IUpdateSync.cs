/*
 * Contract for taking and releasing a lock over updates.
 */
using System;

namespace Torlalor.UpdateManager.UpdateProcess
{
    public interface IUpdateSync
    {
        Boolean LockUpdates();
        void UnlockUpdates();
    }
}
