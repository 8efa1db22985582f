/*
 * Tracks a broker process under one lock, keeping whether it runs apart from whether its state is
 * confirmed. Started stores the pid and marks it running, confirmed only while still connected.
 * Disconnected and a nonzero exit drop confirmation. ConfirmStopped or a zero exit set
 * stopConfirmed, after which no call here clears confirmed.
 */
namespace ProxySwitcher.Core;

/// <summary>
/// Отделяет наблюдаемую жизнь процесса от подтверждённого broker-контракта.
/// </summary>
internal sealed class BrokerEngineState
{
    private readonly object sync = new();
    /// <summary>
    /// Starts true, so IsRunning reports true before any exit or stop is observed.
    /// </summary>
    private bool running = true;
    private bool connected = true;
    private bool confirmed;
    private bool stopConfirmed;
    private bool brokerExited;
    private int? pid;

    internal bool IsRunning
    {
        get { lock (sync) { return running; } }
    }

    internal bool IsConfirmed
    {
        get { lock (sync) { return confirmed; } }
    }

    internal int? ProcessId
    {
        get { lock (sync) { return pid; } }
    }

    internal void Started(int value)
    {
        if (value <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(value));
        }

        lock (sync)
        {
            pid = value;
            // A prior stop or exit wins: after ObserveBrokerExit(0), Started(42) stores pid 42 but
            // running stays false.
            if (!stopConfirmed && !brokerExited)
            {
                running = true;
                // Once Disconnected has run, connected never returns to true, so every later
                // Started leaves confirmed false.
                confirmed = connected;
            }
        }
    }

    internal void Disconnected()
    {
        lock (sync)
        {
            connected = false;
            if (!stopConfirmed)
            {
                confirmed = false;
            }
        }
    }

    internal void ConfirmStopped()
    {
        lock (sync)
        {
            running = false;
            confirmed = true;
            stopConfirmed = true;
        }
    }

    /// <summary>
    /// Нулевой выход считается broker-подтверждением остановки, любой другой
    /// сбрасывает подтверждение, если остановка ещё не была подтверждена.
    /// </summary>
    internal void ObserveBrokerExit(int? exitCode)
    {
        lock (sync)
        {
            brokerExited = true;
            if (exitCode == 0)
            {
                running = false;
                confirmed = true;
                stopConfirmed = true;
            }
            else if (!stopConfirmed)
            {
                confirmed = false;
            }
        }
    }
}
