using ElreRo.Desktop.Guard;
using ElreRo.Desktop.Services.Update;
using ElreRo.Desktop.Views;
using Xunit;

namespace ElreRo.Desktop.Tests;

/// <summary>Consent, the update check and the remote-session guard: the start chain below the windows.</summary>
public class StartTests
{
    [Fact]
    public void Consent_is_stored_and_asked_again_for_a_damaged_or_other_version_file()
    {
        var path = Path.Combine(Path.GetTempPath(), "elrero-tests", Guid.NewGuid().ToString("N"), "consent.txt");
        var previous = PrivacyConsent.StorePath;
        PrivacyConsent.StorePath = path;
        try
        {
            Assert.False(PrivacyConsent.IsAccepted());
            Assert.True(PrivacyConsent.Accept(new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.FromHours(2))));
            Assert.True(PrivacyConsent.IsAccepted());
            Assert.Equal("accepted " + PrivacyConsent.PolicyVersion + "\n2026-12-01T08:00:00Z\n", File.ReadAllText(path));

            File.WriteAllText(path, "accepted 2020-01-01\n");
            Assert.False(PrivacyConsent.IsAccepted());
            File.WriteAllText(path, "accepted " + PrivacyConsent.PolicyVersion + "\n" + new string('x', 300));
            Assert.False(PrivacyConsent.IsAccepted());
        }
        finally
        {
            PrivacyConsent.StorePath = previous;
        }
    }

    private sealed class FakeUpdateClient(bool installed, Func<string?> result) : IUpdateClient
    {
        public int Calls;
        public bool IsInstalled => installed;

        public Task<string?> CheckAndDownloadAsync(CancellationToken cancellationToken)
        {
            Calls++;
            return Task.FromResult(result());
        }
    }

    [Fact]
    public async Task Update_check_reports_each_status_once()
    {
        var ready = new FakeUpdateClient(true, () => "1.4.0 (beta)");
        var updater = new AppUpdater(ready);
        var seen = new List<UpdateStatus>();
        updater.StatusChanged += (_, _) => seen.Add(updater.Status);
        await updater.RunOnceAsync();
        await updater.RunOnceAsync();
        Assert.Equal(new[] { UpdateStatus.Checking, UpdateStatus.ReadyOnRestart }, seen);
        Assert.Equal(1, ready.Calls);
        Assert.Equal("Update 1.4.0beta ready: restart the app to apply it.", updater.StatusText);

        var notInstalled = new AppUpdater(new FakeUpdateClient(false, () => "2.0.0"));
        await notInstalled.RunOnceAsync();
        Assert.Equal(UpdateStatus.NotInstalled, notInstalled.Status);

        var current = new AppUpdater(new FakeUpdateClient(true, () => null));
        await current.RunOnceAsync();
        Assert.Equal(UpdateStatus.UpToDate, current.Status);
        Assert.Equal(string.Empty, current.StatusText);

        var failing = new AppUpdater(new FakeUpdateClient(true, () => throw new HttpRequestException()));
        await failing.RunOnceAsync();
        Assert.Equal(UpdateStatus.Failed, failing.Status);
    }

    private sealed class ManualTimer : IGuardTimer
    {
        public Action? Tick;
        public bool Running => Tick is not null;
        public void Start(TimeSpan interval, Action tick) => Tick = tick;
        public void Stop() => Tick = null;
        public void Dispose() => Stop();
    }

    private sealed class QueueProbe(params RemoteSessionFacts[] facts) : IRemoteSessionProbe
    {
        private readonly Queue<RemoteSessionFacts> _facts = new(facts);
        public RemoteSessionFacts Read() => _facts.Count > 1 ? _facts.Dequeue() : _facts.Peek();
    }

    [Fact]
    public void Remote_session_rules_rank_control_then_session_then_anydesk()
    {
        Assert.Equal(RemoteSessionKind.None, RemoteSessionRules.Evaluate(RemoteSessionFacts.Local));
        Assert.Equal(RemoteSessionKind.None, RemoteSessionRules.Evaluate(new(false, RemoteSessionFacts.ProtocolUnknown, false)));
        Assert.Equal(RemoteSessionKind.RemoteSession, RemoteSessionRules.Evaluate(new(false, RemoteSessionFacts.ProtocolRdp, false, true)));
        Assert.Equal(RemoteSessionKind.RemoteControl, RemoteSessionRules.Evaluate(new(true, RemoteSessionFacts.ProtocolRdp, true, true)));
        Assert.Equal(RemoteSessionKind.IncomingAnyDesk, RemoteSessionRules.Evaluate(new(false, 0, false, true)));

        var service = new ProcessEntry(10, 1, 0, "AnyDesk.exe");
        var child = new ProcessEntry(20, 10, 3, "anydesk.EXE");
        Assert.True(IncomingAnyDeskRule.IsOpen(new[] { service, child }, 3));
        Assert.False(IncomingAnyDeskRule.IsOpen(new[] { service, child with { ParentId = 99 } }, 3));
        Assert.False(IncomingAnyDeskRule.IsOpen(new[] { service, child }, 0));
    }

    [Fact]
    public void Watch_blocks_once_and_the_countdown_closes_at_zero()
    {
        var timer = new ManualTimer();
        var watch = new RemoteSessionWatch(
            new QueueProbe(RemoteSessionFacts.Local, new(false, RemoteSessionFacts.ProtocolRdp, false)), timer);
        var blocked = new List<RemoteSessionKind>();
        watch.Blocked += (_, kind) => blocked.Add(kind);

        watch.Start();
        Assert.True(timer.Running);
        Assert.Empty(blocked);
        timer.Tick!();
        Assert.Equal(new[] { RemoteSessionKind.RemoteSession }, blocked);
        Assert.False(timer.Running);
        Assert.True(watch.CheckNow());
        Assert.Single(blocked);
        Assert.Equal("Remote session detected", RemoteBlockTexts.Title);

        var countdownTimer = new ManualTimer();
        var countdown = new CloseCountdown(2, countdownTimer);
        var shown = new List<string>();
        var elapsed = 0;
        countdown.Changed += (_, _) => shown.Add(RemoteBlockTexts.Countdown(countdown.SecondsLeft));
        countdown.Elapsed += (_, _) => elapsed++;
        countdown.Start();
        var tick = countdownTimer.Tick!;
        tick();
        tick();
        tick();
        countdown.CloseNow();
        Assert.Equal(new[] { "The app closes in 1 s.", "Closing..." }, shown);
        Assert.Equal(1, elapsed);
    }
}
