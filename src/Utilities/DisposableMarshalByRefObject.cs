/*
 * Remotable disposable base: every Dispose call runs the subclass's Cleanup.
 */
using System;

namespace Torlalor.UpdateManager.Utilities
{
    public abstract class DisposableMarshalByRefObject : MarshalByRefObject, IDisposable
    {
        public void Dispose()
        {
            this.Cleanup();
        }

        protected abstract void Cleanup();
    }
}
