/*
 * Update result; the default 0 is Unknown and only Failed is -1.
 */
namespace Torlalor.UpdateManager.UpdateModel
{
    public enum UpdateResult
    {
        Unknown = 0,
        Failed = -1
    }
}
