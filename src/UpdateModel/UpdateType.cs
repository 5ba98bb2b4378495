/*
 * Kinds of update, numbered from 0 in order.
 */
namespace Torlalor.UpdateManager.UpdateModel
{
    public enum UpdateType
    {
        Application,
        Content,
        FirmwarePush,
        FirmwarePull,
        WorkflowsPush,
        WorkflowsPull
    }
}
