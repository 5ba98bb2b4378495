/*
 * Serializable disposable base: every Dispose call runs the subclass's Cleanup.
 */
using System;

namespace Torlalor.UpdateManager.Utilities
{
    [Serializable]
    public abstract class DisposableObject : IDisposable
    {
        public void Dispose()
        {
            this.Cleanup();
        }

        protected abstract void Cleanup();
    }
}
