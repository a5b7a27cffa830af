/*
 * Enforces a free limit of one import per day and stores a license key, keeping its state in the
 * current user's registry and showing an Eto dialog where a key can be entered. Callers check
 * CanCaptureToday before an import and call RecordCapture after a successful one. Each public
 * method rereads the registry through LoadUsageData instead of caching it, and SaveUsageData
 * rewrites all three values together. ValidateLicenseWithServer posts the key to a server and, on
 * success, stores it AES-encrypted together with the time of the check, which
 * ShouldCheckLicenseWithServer compares against a 30-day window.
 */
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;


namespace VallaVel
{
    public class LicenseHandler
    {
        /// <summary>
        /// Subkey under HKEY_CURRENT_USER holding LastImportDate, LicenseKey and LastCheckDate;
        /// SaveUsageData creates it, and LoadUsageData treats its absence as no usage at all.
        /// </summary>
        private const string RegistryBasePath =
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\Settings\PrefCache\{F83C2769-EE93-4B67-93CA-8F99F497AE25}";

        /// <summary>
        /// AES key derived once per process as a SHA-256 digest, so it is 32 bytes and selects
        /// AES-256; changing the input string makes every stored license fail to decrypt, and those
        /// licenses then load as empty.
        /// </summary>
        private static readonly byte[] encryptionKey =
            SHA256.Create().ComputeHash(
                Encoding.UTF8.GetBytes("REPLACE_WITH_LICENSE_ENCRYPTION_SECRET"));

        /// <summary>
        /// Shared by every validation request, so connections are reused instead of creating a
        /// client per call.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();
        /// <summary>
        /// Set only by a successful server validation in this process; RecordCapture falls back to
        /// it when no key is passed.
        /// </summary>
        private static string licenseKey = null;

        #region Public static API

        // Only checks the limit, does not update usage
        public static bool CanCaptureToday()
        {
            // Reads the registry on every call; a missing subkey gives null, which counts as a
            // first capture.
            var usage = LoadUsageData();

            // No usage data, first capture
            if (usage == null)
            {
                return true;
            }

            // Already imported today without a license
            if (usage.LastImportDate != null &&
                usage.LastImportDate.Value.Date == DateTime.Now.Date &&
                string.IsNullOrEmpty(usage.LicenseKey))
            {
                // Reached only when the last import falls on today's local date and no license is
                // stored; a non-empty stored license skips this branch whatever its date.
                return false;
            }

            return true;
        }

        // To be called only after a successful capture
        public static void RecordCapture(string userEnteredLicense = "")
        {
            var usage = LoadUsageData();
            // The import time becomes now, LastCheckDate is carried over, and the license is the
            // passed key or else the key validated in this process. When both are empty,
            // LicenseKey is saved as an empty string. With no prior usage, LastCheckDate is
            // DateTime.MinValue, whose ToBinary is 0, so it reloads as null.
            var newUsage = new UsageData
            {
                LastImportDate = DateTime.Now,
                LicenseKey = !string.IsNullOrEmpty(userEnteredLicense)
                    ? userEnteredLicense
                    : licenseKey,
                LastCheckDate = usage?.LastCheckDate ?? DateTime.MinValue
            };
            SaveUsageData(newUsage);
        }

        // Check if a license is stored
        public static bool IsLicenseValidToday()
        {
            var usage = LoadUsageData();
            // True whenever a non-empty key decrypts from the registry; no date or server check is
            // involved.
            return !string.IsNullOrEmpty(usage?.LicenseKey);
        }

        // Should validate license with server?
        public static bool ShouldCheckLicenseWithServer()
        {
            var usage = LoadUsageData();
            if (usage?.LastCheckDate != null)
            {
                // Example: a last check 31 days ago gives 31 >= 30, so true; 29.5 days gives
                // false. A null date, meaning never checked or stored as 0, also returns true.
                return (DateTime.Now - usage.LastCheckDate.Value).TotalDays >= 30;
            }

            return true;
        }

        public static async Task<bool> ValidateLicenseWithServer(string userEnteredLicense)
        {
            try
            {
                var payload = JsonConvert.SerializeObject(new { token = userEnteredLicense });
                using var content = new StringContent(payload, Encoding.UTF8, "application/json");
                // The base URL comes from the VALLAVEL_LICENSE_SERVER environment variable with
                // any trailing slash trimmed, or else from a built-in default; the validate-token
                // path is appended to it.
                var response = await httpClient
                    .PostAsync((Environment.GetEnvironmentVariable("VALLAVEL_LICENSE_SERVER")?.TrimEnd('/') ?? "https://capture-store.example") + "/api/users/validate-token", content)
                    .ConfigureAwait(false);
                // A non-2xx status counts as invalid without reading the body.
                if (!response.IsSuccessStatusCode) return false;
                var licenseResponse = JsonConvert.DeserializeObject<LicenseResponse>(
                    await response.Content.ReadAsStringAsync().ConfigureAwait(false));

                if (licenseResponse?.success == true)
                {
                    // On success only, the key is remembered for RecordCapture and persisted with
                    // now as the last check time. The usage record is created if none exists, and
                    // any stored import date is kept.
                    licenseKey = userEnteredLicense;
                    var key = LoadUsageData() ?? new UsageData();
                    key.LicenseKey = licenseKey;
                    key.LastCheckDate = DateTime.Now;
                    SaveUsageData(key);
                }

                // A null body yields false. Parse errors, network failures and registry errors all
                // land in the catch and also return false, so callers never see an exception.
                return licenseResponse?.success ?? false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion

        private static void SaveUsageData(UsageData usageData)
        {
            // CreateSubKey opens the key writable or creates it, so saving also works on first
            // run.
            using var key = Registry.CurrentUser.CreateSubKey(RegistryBasePath);
            // Dates are stored as QWord values from DateTime.ToBinary; null is written as 0, which
            // LoadUsageData maps back to null.
            key.SetValue(nameof(usageData.LastImportDate),
                usageData.LastImportDate?.ToBinary() ?? 0L,
                RegistryValueKind.QWord);

            // Save encrypted license key
            if (!string.IsNullOrEmpty(usageData.LicenseKey))
            {
                // Each save encrypts with a fresh IV, so the stored text changes even when the key
                // is the same.
                string encryptedLicense = EncryptLicenseKey(usageData.LicenseKey);
                key.SetValue("LicenseKey", encryptedLicense, RegistryValueKind.String);
            }
            else
            {
                key.SetValue("LicenseKey", "", RegistryValueKind.String);
            }

            key.SetValue(nameof(usageData.LastCheckDate),
                usageData.LastCheckDate?.ToBinary() ?? 0L,
                RegistryValueKind.QWord);
        }

        private static UsageData LoadUsageData()
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryBasePath);

            if (key == null)
                return null;

            // A missing value defaults to 0 and therefore loads as a null date.
            long lastImport = Convert.ToInt64(key.GetValue(nameof(UsageData.LastImportDate), 0L));

            long lastCheck = Convert.ToInt64(key.GetValue(nameof(UsageData.LastCheckDate), 0L));

            string encryptedLicense = key.GetValue("LicenseKey") as string ?? string.Empty;

            // Decrypt license key if it exists
            string licenseKey = string.Empty;
            if (!string.IsNullOrEmpty(encryptedLicense))
            {
                try
                {
                    // Throws on malformed Base64, on a value shorter than the IV, or on bad
                    // padding after the key has changed; the catch below turns any of these into
                    // no license.
                    licenseKey = DecryptLicenseKey(encryptedLicense);
                }
                catch
                {
                    // If decryption fails, treat as empty
                    licenseKey = string.Empty;
                }
            }

            return new UsageData
            {
                LastImportDate = lastImport == 0
                    ? (DateTime?)null
                    : DateTime.FromBinary(lastImport),
                LicenseKey = licenseKey,
                LastCheckDate = lastCheck == 0
                    ? (DateTime?)null
                    : DateTime.FromBinary(lastCheck)
            };
        }

        private static string EncryptLicenseKey(string plainText)
        {
            using var aes = Aes.Create();
            aes.Key = encryptionKey;
            // A random IV per encryption, written in the clear ahead of the ciphertext so that
            // decryption can recover it.
            aes.GenerateIV();

            using var encryptor = aes.CreateEncryptor();
            using var ms = new MemoryStream();
            ms.Write(aes.IV, 0, aes.IV.Length);

            // The inner usings must close before ToArray so the CryptoStream flushes the final
            // padded block. The result is Base64 of 16 IV bytes followed by the ciphertext.
            using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
            using (var sw = new StreamWriter(cs))
                sw.Write(plainText);

            return Convert.ToBase64String(ms.ToArray());
        }

        private static string DecryptLicenseKey(string encryptedText)
        {
            byte[] cipherBytes = Convert.FromBase64String(encryptedText);

            using var aes = Aes.Create();
            aes.Key = encryptionKey;

            // AES BlockSize is 128 bits, so the first 16 bytes are the IV and the ciphertext
            // starts at offset 16.
            byte[] iv = new byte[aes.BlockSize / 8];
            Array.Copy(cipherBytes, iv, iv.Length);
            aes.IV = iv;

            using var decryptor = aes.CreateDecryptor();
            using var ms = new MemoryStream(cipherBytes, iv.Length, cipherBytes.Length - iv.Length);
            using var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);
            using var sr = new StreamReader(cs);

            return sr.ReadToEnd();
        }

        public static string GetStoredLicense()
        {
            var usage = LoadUsageData();
            // Returns null when the registry subkey is absent, and an empty string when the subkey
            // exists without a decryptable license.
            return usage?.LicenseKey;
        }
    }

    /// <summary>
    /// In-memory copy of the three registry values; a null date means the value was never recorded.
    /// </summary>
    public class UsageData
    {
        public DateTime? LastImportDate { get; set; }
        public string LicenseKey { get; set; }
        public DateTime? LastCheckDate { get; set; }
    }

    /// <summary>
    /// Shape of the server reply; only the success flag is read, and a missing field deserializes
    /// as false.
    /// </summary>
    public class LicenseResponse
    {
        [JsonProperty("success")]
        public bool success { get; set; }
    }

    public static class LicenseDialog
    {
        /// <summary>
        /// The returned task completes true only when the server accepts a key. It completes false
        /// on Cancel or when the dialog closes any other way.
        /// </summary>
        public static Task<bool> ShowPromptAndCheckAsync()
        {
            var tcs = new TaskCompletionSource<bool>();

            // Invoke runs the dialog setup on the UI thread, while the method itself returns
            // tcs.Task without waiting for the dialog.
            Application.Instance.Invoke(async () =>
            {
                var dialog = new Eto.Forms.Dialog<bool>
                {
                    Title = "Import Limit Reached",
                    Resizable = true,
                    Padding = 16
                };

                var label = new Label
                {
                    Text =
                        "Free Plan: You can import one capture per day (resets at midnight).\n" +
                        "To continue importing without limits, enter a valid license key\n" +
                        "or visit our website to upgrade your plan.",
                    Wrap = WrapMode.Word
                };

                var licenseBox = new TextBox { PlaceholderText = "Enter license key…" };

                var buyLink = new LinkButton
                {
                    Text = "Buy a license at capture-store.example",
                    ToolTip = "https://capture-store.example"
                };
                // Opens the purchase page through the shell so the default browser handles it.
                buyLink.Click += (s, e) =>
                {
                    Process.Start(new ProcessStartInfo("https://capture-store.example")
                    {
                        UseShellExecute = true
                    });
                };

                var okButton = new Button { Text = "OK" };
                var cancelButton = new Button { Text = "Cancel" };

                var buttonRow = new TableLayout
                {
                    Spacing = new Size(8, 0),
                    Rows =
                    {
                        new TableRow(
                            new TableCell(new Panel(), true), // fills remaining space
                            new TableCell(okButton, false),
                            new TableCell(cancelButton, false)
                        )
                    }
                };

                okButton.Click += async (s, e) =>
                {
                    var text = licenseBox.Text?.Trim();
                    // Blank input is ignored and the dialog stays unchanged.
                    if (string.IsNullOrWhiteSpace(text))
                        return;

                    // disable controls while checking
                    okButton.Enabled = cancelButton.Enabled = licenseBox.Enabled = false;
                    var originalText = okButton.Text;
                    okButton.Text = "Validating…";

                    try
                    {
                        // kick off the real check
                        var validateTask = LicenseHandler.ValidateLicenseWithServer(text);
                        // A ten-second cap on waiting. The validation itself is not cancelled, so
                        // a late success still stores the license even after a timeout has been
                        // reported.
                        var timeout = Task.Delay(TimeSpan.FromSeconds(10));

                        // wait until either validation or timeout finishes
                        var finished = await Task.WhenAny(validateTask, timeout);

                        if (finished != validateTask)
                        {
                            MessageBox.Show("License check timed out. Please try again later.", MessageBoxType.Error);
                            ResetButtons(originalText);
                            return;
                        }

                        // validation completed
                        bool valid = await validateTask;

                        if (valid)
                        {
                            MessageBox.Show("License activated successfully.", MessageBoxType.Information);
                            dialog.Close(true);
                            // Sets the result before the modal returns; the TrySetResult(false)
                            // after ShowModalAsync then has no effect.
                            tcs.TrySetResult(true);
                        }
                        else
                        {
                            MessageBox.Show("Invalid license key. Please try again or visit the website.", MessageBoxType.Error);
                            licenseBox.Text = string.Empty;
                            ResetButtons(originalText);
                            licenseBox.Focus();
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"License check failed: {ex.Message}", MessageBoxType.Error);
                        // leave dialog open so user can retry or cancel
                    }
                    finally
                    {
                        // always restore UI
                        try { ResetButtons(originalText); } catch { }
                    }
                };

                // Local function used by the timeout path, the invalid-key path and the finally
                // block to re-enable the controls and restore the OK caption.
                void ResetButtons(string orig)
                {
                    okButton.Enabled = cancelButton.Enabled = licenseBox.Enabled = true;
                    okButton.Text = orig;
                }

                cancelButton.Click += (s, e) =>
                {
                    dialog.Close(false);
                    tcs.TrySetResult(false);
                };

                var layout = new DynamicLayout
                {
                    Padding = new Padding(0),
                    Spacing = new Size(0, 10)
                };
                layout.Add(label, true);
                layout.Add(licenseBox, true);
                layout.Add(buyLink);
                layout.Add(null);
                layout.Add(buttonRow, true);

                dialog.Content = layout;

                // compute a nice size: 30% of screen width and 20% of height
                var screen = Screen.PrimaryScreen;
                // Example: a 1920x1040 working area gives w = max(480, 576) = 576 and h = max(220,
                // 208) = 220.
                int w = Math.Max(480, (int)(screen.WorkingArea.Width * 0.3));
                int h = Math.Max(220, (int)(screen.WorkingArea.Height * 0.2));
                dialog.MinimumSize = new Size(w, h);
                dialog.ClientSize = new Size(w, h);
                // The dialog is owned by the host's main window. When it closes by any means,
                // false is offered as the result, which only counts if OK or Cancel has not
                // already set one.
                await dialog.ShowModalAsync(Rhino.UI.RhinoEtoApp.MainWindow);
                tcs.TrySetResult(false);
            });

            return tcs.Task;
        }
    }
}
