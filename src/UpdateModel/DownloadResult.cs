/*
 * Download outcome; the default value 0 is Unknown.
 */
namespace Torlalor.UpdateManager.UpdateModel
{
    public enum DownloadResult
    {
        Unknown,
        DownloadComplete,
        NoSpaceAvailableForDownload
    }
}
