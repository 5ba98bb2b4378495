/*
 * Where an update is found: the server (0) or a network drive.
 */
namespace Torlalor.UpdateManager.UpdateModel
{
    public enum UpdateLocation
    {
        Server,
        NetworkDrive
    }
}
