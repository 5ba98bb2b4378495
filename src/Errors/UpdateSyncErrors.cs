/*
 * Update sync error numbers; the only value is 300.
 */
namespace Torlalor.UpdateManager.Errors
{
    public enum UpdateSyncErrors
    {
        UpdateSyncPushAppReferenceNull = 300
    }
}
