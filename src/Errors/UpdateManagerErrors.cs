/*
 * Update Manager error numbers; the only value is 400.
 */
namespace Torlalor.UpdateManager.Errors
{
    public enum UpdateManagerErrors
    {
        UMBootStrapperProcessStartError = 400
    }
}
