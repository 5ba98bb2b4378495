/*
 * Tells an ordinary application from a self update; Application is 0.
 */
namespace Torlalor.UpdateManager.UpdateModel
{
    public enum ProductTypes
    {
        Application,
        SelfUpdate
    }
}
