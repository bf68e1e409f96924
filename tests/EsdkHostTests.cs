/*
 * Exercises EsdkHost the way MainWindow drives it: consent, a repeated consent, network refresh
 * and polling, revoke followed by a new consent, and consent without the native DLL. Each test
 * builds a fresh host inside a using block, so Dispose runs even when an assertion fails.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace DrareNo.Tests
{
    /// <summary>
    /// The consent jobs, through EsdkHost as MainWindow calls it, on the SDK stand-in. One class,
    /// so that they never run in parallel with each other.
    /// </summary>
    public class EsdkHostTests
    {
        /// <summary>
        /// Reads the private _sdkHandle field by reflection, so a test can tell whether a start
        /// made a new SDK instance. If that field is renamed, GetField returns null and the call
        /// throws NullReferenceException.
        /// </summary>
        private static IntPtr SdkHandle(EsdkHost host)
        {
            return (IntPtr)typeof(EsdkHost).GetField("_sdkHandle", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host);
        }

        [Fact]
        public void ConsentStartsTheSdkOnce()
        {
            using (var host = new EsdkHost())
            {
                // The failure message joins Reason and LastError, so a failed start shows its
                // cause.
                Assert.True(host.StartWithConsent(), host.Reason + ": " + host.LastError);
                Assert.True(host.IsRunning);
                Assert.Equal("running", host.State);
                Assert.Equal("", host.LastError);

                // If the handle matches after the second consent, that consent returned true
                // without creating the SDK again.
                IntPtr sdk = SdkHandle(host);
                Assert.True(host.StartWithConsent());
                Assert.Equal(sdk, SdkHandle(host));
            }
        }

        [Fact]
        public void NetworkRefreshKeepsTheSdkRunningAndDoesNothingBeforeAStart()
        {
            using (var host = new EsdkHost())
            {
                // Before any consent, refreshing and polling must leave the host stopped, so
                // neither call starts the SDK by itself.
                host.RefreshNetwork();
                host.PollStatus();
                Assert.Equal("stopped", host.State);
                Assert.False(host.IsRunning);

                Assert.True(host.StartWithConsent(), host.Reason + ": " + host.LastError);
                host.RefreshNetwork();
                host.PollStatus();
                Assert.True(host.IsRunning);
                Assert.Equal("running", host.State);
                Assert.NotEqual("BAD_NETWORK", host.Reason);
            }
        }

        [Fact]
        public void RevokeStopsTheSdkAndConsentStartsItAgain()
        {
            using (var host = new EsdkHost())
            {
                Assert.True(host.StartWithConsent(), host.Reason + ": " + host.LastError);
                host.StopAndDestroy();
                Assert.False(host.IsRunning);
                Assert.Equal("stopped", host.State);

                // A second consent after StopAndDestroy must succeed, so a revoke leaves the host
                // able to start again.
                Assert.True(host.StartWithConsent(), host.Reason + ": " + host.LastError);
                Assert.Equal("running", host.State);
            }
        }

        [Fact]
        public void ConsentWithoutTheSdkReportsMissingDll()
        {
            string dll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "esdk_native.dll");
            // The DLL is renamed out of the base directory, and the finally block renames it back
            // even when an assertion fails, so later tests still find it.
            File.Move(dll, dll + ".away");
            try
            {
                using (var host = new EsdkHost())
                {
                    Assert.False(host.StartWithConsent());
                    Assert.Equal("MISSING_DLL", host.Reason);
                    Assert.Equal("esdk_native.dll was not found next to the launcher.", host.LastError);
                }
            }
            finally
            {
                File.Move(dll + ".away", dll);
            }
        }
    }
}
