/*
 * Fixed text for log entries. Most constants end either in ": ", which reads as a prefix for a
 * name or value written after it, or in ".", which makes a whole sentence.
 * BITS_ERROR_WITH_APP_DOWNLOAD ends in a bare space and BITS_ERROR_WITH_APP_CONSEQUENCE starts
 * with ". ", so the two fit around one inserted name.
 */
using System;

namespace Torlalor.UpdateManager.Utilities
{
    public static class LogMessages
    {
        public const String APP_DOWNLOADED = "Application downloaded: ";
        public const String BITS_ENTERED_STATE = "BITS job entered the state: ";
        public const String BITS_ERROR_WITH_APP_CONSEQUENCE = ". Nothing will be installed.";
        public const String BITS_ERROR_WITH_APP_DOWNLOAD = "BITS error with the download of the application ";
        public const String BITS_FINISHED_WITH_JOB = "BITS finished with the job.";
        public const String CANNOT_CREATE_BITSMGR = "Cannot create the BITS manager.";
        public const String DELETED_FAILED_JOB = "Deleted a failed job.";
        public const String DESTROY_UPDATE_ADD_LIST = "Update added to the list of destroyed updates: ";
        public const String ERROR_AFTER_HANDLING_PROCESS_XCEPTION = "Error after handling an exception of the push process.";
        public const String ERROR_CALLBACK_POST_INSTALLATION = "Error in the post-installation callback.";
        public const String ERROR_DESC = "Error description: ";
        public const String ERROR_GETTING_PUSH_UPDATE = "Error getting the push updates.";
        public const String ERROR_MARKING_UPDATE_INSTALLING = "Error marking the update as installing.";
        public const String ERROR_NO = "Error number: ";
        public const String EXCEPTION_GETTING_PUSH_UPDATE = "Exception getting the push updates.";
        public const String EXCEPTION_INSTALLING_APP = "Exception installing the application.";
        public const String EXCEPTION_NOTIFY_USER = "Exception notifying the user.";
        public const String FAILED_TO_CONSTRUCT_PM = "Failed to construct the push manager.";
        public const String FILE_DESTROYED = "File destroyed: ";
        public const String FILE_NOT_FOUND_AFTER_DOWNLOAD = "File not found after the download: ";
        public const String FOUND_CORRUPTED_SYSTEME_FILE = "Found a corrupted file: ";
        public const String INITIATE_NETWORK_COPY = "Initiating the network copy.";
        public const String INSTALL_ATTEMPT_MAXIMUM = "Maximum install attempts reached: ";
        public const String IS_DESTROYED_PREREQUISITE_UPDATE = "Prerequisite update is destroyed: ";
        public const String IS_PRERQUISITE_UPDATE = "Prerequisite update could not be downloaded: ";
        public const String JOB_ERROR_EVENT = "BITS job error event.";
        public const String JOB_TRANSFERRED_EVENT = "BITS job transferred event.";
        public const String LOCK_UPDATE_TO_CLASH = "Locking the product for the update clashed.";
        public const String LOGGED_UPDATE_ERROR = "Logged the update error.";
        public const String LOGGED_UPDATE_ERROR_REMINDER = "Logged the update error reminder.";
        public const String NORMALISE_COLL_EX = "Exception normalising the push collection.";
        public const String NORMALIZE_EX_AOOR = "Index out of range normalizing the push collection.";
        public const String REMOVE_JOB_FROM_COLLECTION = "Removing the job from the push collection: ";
        public const String NOTIFY_USER_FALSE = "Product is running and the user is not notified: ";
        public const String NOT_ENOUGH_SPACE_TO_DOWNLOAD = "Not enough space to download.";
        public const String NO_ACTIVE_USER_ON_MACHINE = "No active user on the machine.";
        public const String NO_ERROR_RECORDED_CANCEL_DOWNLOAD = "No error recorded, cancelling the download.";
        public const String NO_SPACE_AVAILABLE_DOWNLOAD = "No space available to download: ";
        public const String NO_UPDATES_AVAILABLE = "No updates available.";
        public const String PA_EXCEPTION_WHEN_STARTED = "The PushApp threw an exception when started.";
        public const String PROD_NOT_DOWNLOAD = "Product not downloaded.";
        public const String PUSH_MANAGER_NOT_INITED = "The push manager is not initialized.";
        public const String PUSH_MANAGER_RUNNING = "The push manager is running.";
        public const String PUSH_MANAGER_STOPPED = "The push manager is stopped.";
        public const String PUSH_STOPPED_APP_DOWNLOAD = "Push stopped after the application download.";
        public const String PUSH_STOPPED_IN_PUSHPROCESS = "Push stopped in the push process.";
        public const String PUSH_STOPPED_USER_NOTIFICATION = "Push stopped after the user notification.";
        public const String SELF_UPDATE_FINISHED_ATTEMPT = "Self update finished its attempt.";
        /// <summary>
        /// Unlike its neighbours, this reads as a thread's name rather than a log sentence.
        /// </summary>
        public const String SERVER_THREAD_NAME = "PushApp heartbeat";
        public const String TERMINATE_PUSH_APP_EXCEPTION = "Exception terminating the PushApp.";
        public const String UM_BEING_UPDATED = "The Update Manager is being updated.";
        public const String UNABLE_START_PA_NA_USER_PRESENT = "Unable to start the PushApp: no active user present.";
        public const String UNABLE_TO_DOWNLOAD_APP = "Unable to download the application.";
        public const String UNABLE_TO_LOCATE_REMOTING_OBJ = "Unable to locate the remoting object.";
        public const String UNABLE_TO_SETUP_PROXY_SETTINGS = "Unable to set up the proxy settings.";
        public const String UNABLE_TO_SETUP_REMOTING = "Unable to set up remoting.";
        public const String UNEXPECTED_ERROR = "Unexpected error.";
        public const String UNEXPECTED_EXCEPTION_ON_VERIFY = "Unexpected exception on verify.";
        public const String UPDATES_AVAILABLE = "Updates available.";
        public const String UPDATE_DESTROYED = "Update destroyed: ";
        public const String VERIFY_FILE_MD5 = "MD5 verification of the file failed: ";
        public const String VERIFY_INTEGRITY = "Verifying the integrity of: ";
        public const String VERIFY_UPDATE = "Verifying the update: ";
        public const String WRITTEN_INSTALLATION_HISTORY = "Written the installation history.";

        /// <summary>
        /// Returns its argument unchanged, with no lookup or formatting, so GetLogMessage(ERROR_NO)
        /// is exactly "Error number: ".
        /// </summary>
        public static String GetLogMessage(String message)
        {
            return message;
        }
    }
}
