/*
 * Checks the zip state against the running version before anything is shown. If it passes, the
 * host presents, confirms and completes the committed surface, in that order, and then the flow
 * loops over StartupUpdateFlow results. Each pass either exits, opens the main window and resumes
 * services, or asks the host for a recovery choice. Only a Retry choice after a HeldForUser result
 * starts another pass, and every other unmatched choice throws.
 */
namespace ProxySwitcher.Core;

/// <summary>
/// Выполняет проверенный zip-промежуточный выпуск как основную прокси-поверхность
/// до обработки следующей фоновой публикации.
/// </summary>
public static class CommittedStartupSurfaceFlow
{
    /// <summary>
    /// Throws unless the state's version equals the running one. A pending state needs a committed
    /// floor below the running version, and a non-pending state needs a floor equal to it. Returns
    /// true only when the state is not pending. Example: with running 2.0, pending and floor 1.5,
    /// it returns false, while pending and floor 2.0 throws.
    /// </summary>
    public static bool CanUseSurface(ZipCurrentState state, Version running)
    {
        if (state.Version != running || (state.Pending
            ? state.CommittedFloor >= running
            : state.CommittedFloor != running))
            throw new IOException("Состояние запуска не соответствует проверенному выпуску.");
        return !state.Pending;
    }

    public static async Task<bool> RunAsync(ICommittedStartupSurfaceHost host,
        ZipCurrentState state, Version running, CancellationToken token)
    {
        if (!CanUseSurface(state, running)) return false;
        await host.PresentAsync(token);
        await host.ConfirmCurrentReadyAsync(token);
        await host.CompleteCommittedAsync(token);
        // The first update pass runs with retry disallowed; later passes get true only after a
        // HeldForUser result.
        var retryAllowed = false;
        while (true)
        {
            var result = await StartupUpdateFlow.RunAsync(host, retryAllowed, token);
            // An exit request from the host wins over any result, including NoUpdate.
            if (host.ExitRequested || result == StartupUpdateDisposition.HandoffRequested)
            {
                host.ExitApplication();
                return true;
            }
            if (result == StartupUpdateDisposition.NoUpdate)
            {
                host.ShowMainWindow();
                host.ResumeCurrentServices();
                host.CloseSurface();
                return true;
            }

            retryAllowed = result == StartupUpdateDisposition.HeldForUser;
            // Continuing the current build is offered only when the update was held for the user
            // and the host permits it.
            var continueAllowed = retryAllowed && host.CanContinueCurrent;
            var choice = await host.ChooseRecoveryAsync(continueAllowed, retryAllowed, token);
            if (choice == StartupSurfaceChoice.Cancel)
            {
                host.ExitApplication();
                return true;
            }
            if (choice == StartupSurfaceChoice.ContinueCurrent && continueAllowed)
            {
                host.ShowMainWindow();
                host.ResumeCurrentServices();
                host.CloseSurface();
                return true;
            }
            // Retry with retry allowed falls through and loops again. ContinueCurrent without
            // permission, or Retry when it is not allowed, throws here.
            if (choice != StartupSurfaceChoice.Retry || !retryAllowed)
                throw new IOException("Нельзя повторить неизвестную передачу или возобновить остановленный компонент.");
        }
    }
}
