/*
 * Push error numbers counted up from 100 in order, so PushClash is 106 and PushInstallAppErr is
 * 111.
 */
namespace Torlalor.UpdateManager.Errors
{
    public enum PushErrors
    {
        PushCheckUpdatesErr = 100,
        PushGeneralErr,
        PushErrorUnableCreDownDir,
        PushDownloadErr,
        PushPrereqException,
        PushErrorInRecursiveSearch,
        PushClash,
        PushCallbackPreInstallErr,
        PushErrorSelfUpdateFailed,
        PushErrorRuntimeClash,
        PushPostInstallErr,
        PushInstallAppErr
    }
}
