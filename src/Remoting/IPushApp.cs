/*
 * Contract for the remoted PushApp, reached through RemotingProvider under the name IPushApp: it
 * answers queries about available updates, proxy settings and products, locks and unlocks
 * products, shows dialogs whose DialogResult answers come back, takes progress notices for each
 * installation, answers Ping to show it is alive and closes its UI on ExitPushUI.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using Torlalor.UpdateManager.UpdateModel;
using Torlalor.UpdateManager.UpdateProcess;

namespace Torlalor.UpdateManager.Remoting
{
    public interface IPushApp
    {
        Boolean CanCheckForUpdates();
        List<Update> GetAvailablePushUpdates(out TimeSpan pushFrequency);
        void GetProxySettings(out ProxyInfo proxy, out ProxyMode proxyMode);
        Boolean PushUpdateApplies(Update update);
        void CopyFromNetwork(String source, String destination);
        String GetProductName(String productId);
        Boolean IsShowHistoryEnabled(String productId);
        Boolean LockProduct(String productId);
        void UnlockProduct(String productId);
        Boolean CheckProductIsRunning(String productId);
        DialogResult ShowNotificationDialog(PushNotificationFormType formType, Update update, Int32 postponeCount);
        void ShowInstallDialog();
        void ShowProductRunningDialog(String productName);
        DialogResult ProductRunningFormCancelled();
        void CloseProductRunningDialog();
        void ShowErrorDialog(Int32 errorNumber);
        void ShowErrorReminderDialog(Int32 errorNumber);
        void OnUpdateInstalling(Update update);
        void OnUpdateInstalled(Update update);
        void OnUpdateInstallationFailed(Update update);
        void OnAllUpdatesInstalled(Boolean errorsOccurred);
        void Ping();
        void ExitPushUI();
    }
}
