/*
 * Checks two client features: that the settings dialog shows a ClientSettings in its check boxes
 * and gives back one built from them after OK, and that a culture saved through LangUtils becomes
 * the thread's UI culture on the next load, with localized strings and the culture fallback as
 * expected. Both tests sit in the Service collection, so xUnit does not run them in parallel with
 * the service tests.
 */
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Evtelio.Client;
using LoginAccount.EvtelioOnlineSvc;
using Microsoft.Win32;
using Xunit;

namespace Evtelio.Tests
{
    [Collection("Service")]
    public class ClientTests
    {
        [Fact]
        public void SettingsDialogShowsTheSettingsAndReturnsItsCheckBoxes()
        {
            using (ClientSettingsForm form = new ClientSettingsForm()) {
                form.ClientSettings = new ClientSettings() { AutoDownloadMyApps = true, OnRemoveDeleteCarrierExe = false, ConfirmRemove = true };
                bool shown = false;
                // The checks and clicks run in Shown because ShowDialog blocks until the form
                // closes. The assertion below expects btnOK to end the dialog with OK.
                form.Shown += (s, e) => {
                    shown = form.cbAutoDownloadMyApps.Checked && !form.cbOnRemoveDeleteCarrierExe.Checked && form.cbConfirmRemove.Checked;
                    form.cbOnRemoveDeleteCarrierExe.Checked = true;
                    form.cbConfirmRemove.Checked = false;
                    form.btnOK.PerformClick();
                };
                Assert.Equal(DialogResult.OK, form.ShowDialog());
                Assert.True(shown);
                ClientSettings settings = form.ClientSettings;
                Assert.True(settings.AutoDownloadMyApps);
                Assert.True(settings.OnRemoveDeleteCarrierExe);
                Assert.False(settings.ConfirmRemove);
            }
        }

        [Fact]
        public void SavedCultureIsTheOneLoadedAtTheNextStart()
        {
            CultureInfo before = Thread.CurrentThread.CurrentUICulture;
            try {
                LangItem french = LangItem.SupportedLangs().Single(l => l.Culture == "fr");
                LangUtils.SaveCulture(french.Culture);
                // Reset to the invariant culture first, so the "fr" seen afterwards can only have
                // come from LoadCulture.
                Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
                LangUtils.LoadCulture();
                Assert.Equal("fr", Thread.CurrentThread.CurrentUICulture.Name);
                Assert.Equal("Bibliothèque", Evtelio.Client.Lang.ZalveFen.tabLibrary);
                // A regional culture falls back to its language ("fr-CA" gives "fr"), and an
                // unsupported one falls back to "en".
                Assert.Equal("fr", LangItem.FromCulture("fr-CA").Culture);
                Assert.Equal("en", LangItem.FromCulture("xx-YY").Culture);
            }
            finally {
                Thread.CurrentThread.CurrentUICulture = before;
                // Also clears the process-wide default UI culture and the saved Culture value, so
                // later tests start without a saved language.
                CultureInfo.DefaultThreadCurrentUICulture = null;
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Evtelio"))
                    key.DeleteValue("Culture", false);
            }
        }
    }
}
