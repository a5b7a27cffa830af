/*
 * Checks the licence rules on a fresh registry record. After one RecordCapture, the free plan
 * refuses further captures that day. A key refused by a licence server, LicenseServer.exe started
 * on port 5081 and chosen through VALLAVEL_LICENSE_SERVER, is not stored and lifts nothing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace VallaVel.Tests
{
	public class LicenseTests
	{
		[Fact]
		public void FreePlanAllowsOneCaptureADay()
		{
			Host.NewInstall();
			Assert.True(LicenseHandler.CanCaptureToday());

			LicenseHandler.RecordCapture("");

			Assert.False(LicenseHandler.CanCaptureToday());
			Assert.False(LicenseHandler.IsLicenseValidToday());
		}

		[Fact]
		public async Task KeyThatTheServerRefusesIsNotStored()
		{
			Host.NewInstall();
			LicenseHandler.RecordCapture("");
			string server = Path.Combine(Path.GetDirectoryName(typeof(LicenseTests).Assembly.Location), "LicenseServer.exe");
			using var licenceServer = Process.Start(new ProcessStartInfo(server, "http://localhost:5081/")
			{
				UseShellExecute = false,
				RedirectStandardOutput = true
			});
			try
			{
				// ReadLine blocks until the server prints its listening line, so no request goes
				// out before it is up.
				Assert.Contains("listening", licenceServer.StandardOutput.ReadLine());
				Environment.SetEnvironmentVariable("VALLAVEL_LICENSE_SERVER", "http://localhost:5081/");

				Assert.False(await LicenseHandler.ValidateLicenseWithServer("ABCD-1234"));

				// The server is killed first so that ReadToEnd returns its whole log, which must
				// show the refusal.
				licenceServer.Kill();
				Assert.Contains("POST /api/users/validate-token: refused", licenceServer.StandardOutput.ReadToEnd());
				Assert.Equal("", LicenseHandler.GetStoredLicense());
				// With no key stored and today's capture used, capturing stays blocked.
				Assert.False(LicenseHandler.CanCaptureToday());
			}
			finally
			{
				// Cleared in finally, so later tests do not reach a server that is gone.
				Environment.SetEnvironmentVariable("VALLAVEL_LICENSE_SERVER", null);
				if (!licenceServer.HasExited) licenceServer.Kill();
			}
		}
	}
}
