/*
 * Kinds of push notification dialog, numbered from 0 in order, so NotificationNormalType is 6.
 */
namespace Torlalor.UpdateManager.Remoting
{
    public enum PushNotificationFormType
    {
        NotificationNoPostPoneAllowedType,
        NotificationCanPostponeType,
        NotificationPostPoneLimitReachedType,
        NotificationForceDateReachedType,
        NotificationNoDatePostPoneLimitType,
        NotificationNoForceAfterDateSetType,
        NotificationNormalType
    }
}
