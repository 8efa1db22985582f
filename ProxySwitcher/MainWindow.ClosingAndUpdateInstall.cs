/*
 * Handles closing the main window and installing an update when the user asks for it. OnClosing
 * cancels every close request unless _allowClose or _layoutCheck is set. It then asks the user and
 * confirms leaving the profile. After that it stops the session, disposes the session and broker,
 * unsubscribes events, and queues a second Close with _allowClose set. InstallUpdate_Click
 * downloads a verified package and checks the update state again around the confirmation. It then
 * launches the installer and closes through the explicit-exit path, so the window close choice is
 * skipped.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using ProxySwitcher.Core;
using Window = System.Windows.Window;

namespace ProxySwitcher;

public partial class MainWindow : Window
{
    private sealed record LiveRow(string Process, string Target, string Route, string State, string Started, string Sent, string Received, string Detail);

    protected override async void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // Only the queued final close or a layout check gets past this point. Every other request
        // is cancelled, because the async shutdown below cannot finish inside this synchronous
        // event.
        if (_allowClose || _layoutCheck) return;
        e.Cancel = true;
        // A second close request during shutdown or an open choice stays cancelled and does
        // nothing more.
        if (_closing || _closeChoicePending) return;
        var explicitExit = _explicitExit;
        // The flag is cleared here, so only the current close request treats itself as explicit.
        _explicitExit = false;
        if (!explicitExit && !HandleWindowCloseChoice()) return;
        _explicitExit = false;
        if (!ConfirmLeaveProfile()) return;
        _closing = true;
        _connectionTimer.Stop();
        _geoCancellation.Cancel();
        DisposeTray();
        Diagnostics?.Write("ui.close", "Остановка перед закрытием окна.");
        RefreshControls();
        var stopped = await StopSessionAsync("Остановка перед закрытием…");
        if (_session is not null)
        {
            _session.StatusChanged -= OnSessionStatus;
            _session.ExitIpChanged -= OnExitIpChanged;
            try { await _session.DisposeAsync(); if (_broker is not null) await _broker.DisposeAsync(); }
            catch (Exception exception) { Diagnostics?.Exception("ui.dispose", exception); }
        }
        if (_powerEventsSubscribed)
        {
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            _powerEventsSubscribed = false;
        }
        PasswordInput.Clear();
        if (!stopped)
            Diagnostics?.Write("ui.stop_unconfirmed", "Остановка ядра при закрытии не подтверждена. Требуется проверить сетевые адаптеры Windows перед новым подключением.");
        _disposed = true;
        // This runs after the handler returns, so the window reaches OnClosing again and leaves at
        // the early return.
        Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
        {
            _allowClose = true;
            Close();
        }));
    }

    private async void InstallUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (_installingUpdate || _updates is null || !CanInstallUpdate()) return;
        _updateNotice = null;
        _installingUpdate = true;
        RefreshUpdateControls();
        VerifiedUpdatePackage? package = null;
        try
        {
            // The version is captured before the await. The checks below can then tell whether the
            // update state changed while downloading.
            var version = _updates.Observation.AvailableVersion;
            package = await _updates.DownloadAsync(new UpdatePackageCache(), default);
            if (package is null || !CanInstallUpdate()) return;
            if (_updates.Observation.Status != UpdateStatus.Ready || _updates.Observation.AvailableVersion != version)
            {
                _updateNotice = "Состояние обновлений изменилось. Проверьте новый выпуск перед установкой.";
                return;
            }
            if (!ConfirmLeaveProfile() || !CanInstallUpdate()) return;
            // The same check runs again because the confirmation dialog gives the update state
            // time to change.
            if (_updates.Observation.Status != UpdateStatus.Ready || _updates.Observation.AvailableVersion != version)
            {
                _updateNotice = "Состояние обновлений изменилось. Проверьте новый выпуск перед установкой.";
                return;
            }
            if (!package.LaunchInstallerForCurrentProcess()) throw new InvalidOperationException();
            _installingPackage = package;
            package = null;
            _dirty = false;
            _rulesDirty = false;
            _explicitExit = true;
            Diagnostics?.Write("updates.installer_started", "Проверенный установщик запущен по кнопке пользователя; ожидает закрытия текущего процесса.");
            Close();
        }
        catch
        {
            _updateNotice = "Не удалось запустить проверенный установщик. Приложение оставлено открытым.";
            Diagnostics?.Write("updates.install_failed", "Установка не запущена; приложение оставлено открытым.");
        }
        finally
        {
            package?.Dispose();
            _installingUpdate = false;
            // Once closing has begun, the update controls are not refreshed.
            if (!_closing && !_disposed) RefreshUpdateControls();
        }
    }
}
