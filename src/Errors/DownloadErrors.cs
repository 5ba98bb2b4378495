/*
 * Download error numbers, counting up by one from 200.
 */
namespace Torlalor.UpdateManager.Errors
{
    public enum DownloadErrors
    {
        DownloadErrorNotEnoughSpace = 200,
        DownloadEnvironmentError,
        DownloadErrFileDoesNotExist,
        DownloadErrHashMissmatch,
        DownloadErrAssociatedFile
    }
}
