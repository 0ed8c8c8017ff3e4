// PLACEHOLDER until the sync issue lands: only the members the callers call.
namespace Alarms;

internal sealed class SyncService
{
    public static SyncService Instance { get; } = new();
    public void Start() => SyncState.Radi = true;
    public void Stop() => SyncState.Radi = false;
    public void WakeUp() { }
    public void NotifyChannelChanged() { }
    public void SignalStatisticsChanged() { }
    public void SignalSettingsChanged() { }
}
