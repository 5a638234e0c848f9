using Xunit;

namespace RenriLia.Tests;

/// <summary>
/// Crash tracking across runs. One test, because a crash written by this process stays in force
/// for the rest of it.
/// </summary>
public sealed class CrashStoreTests
{
    [Fact]
    public void AnUnfinishedRunOrACrashPromptsOnceUntilPromptedOrReported()
    {
        // A run that never reached its clean exit is logged as an abnormal exit at the next start.
        FoxDeskCrashStore.MarkStarted();
        FoxDeskCrashStore.MarkStarted();
        Assert.True(FoxDeskCrashStore.ShouldPromptCrashReport());
        Assert.Contains("abnormal-exit", FoxDeskCrashStore.BuildPendingCrashDescription());
        FoxDeskCrashStore.MarkPrompted();
        Assert.False(FoxDeskCrashStore.ShouldPromptCrashReport());

        FoxDeskCrashStore.MarkCleanExit();
        FoxDeskCrashStore.MarkStarted();
        Assert.False(FoxDeskCrashStore.ShouldPromptCrashReport());

        Thread.Sleep(20);
        FoxDeskCrashStore.Write("test-crash", new InvalidOperationException("kaputt"));
        Assert.True(FoxDeskCrashStore.ShouldPromptCrashReport());
        Assert.Contains("kaputt", FoxDeskCrashStore.BuildPendingCrashDescription());
        Thread.Sleep(20);
        FoxDeskCrashStore.MarkReportSent();
        Assert.False(FoxDeskCrashStore.ShouldPromptCrashReport());
    }
}
