/*
 * Drives the add-in against a SldWorks object: each test gets its own LicenseKit, SldWorks and
 * SwAddin, and the constructor prepares the environment, points the version checker at a closed
 * local address and requires ConnectToSW to succeed. The tests then check the command group and
 * tabs that connecting builds, the enable callbacks for open documents, the windows the nest
 * command opens, and the registry keys written by COM registration. Dispose disconnects before
 * disposing the kit, even when a test has already disconnected.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using NestingExpert.AddIn;
using NestingExpert.AddIn.Update;
using NestingExpert.AddIn.UI;
using NestingExpert.Core.Localization;
using SolidWorks.Interop.sldworks;
using Xunit;

namespace NestingExpert.Tests
{
    public class AddinTests : IDisposable
    {
        /// <summary>
        /// Field initializers run in order before the constructor body, so the kit's key and folder
        /// overrides are in place before the add-in connects.
        /// </summary>
        private readonly LicenseKit _kit = new LicenseKit();
        private readonly SldWorks _sw = new SldWorks();
        private readonly SwAddin _eklenti = new SwAddin();

        public AddinTests()
        {
            Ortam.Hazirla();
            Ortam.YeniSayac();
            VersionChecker.TestUrl = YerelSunucu.KapaliAdres();
            Assert.True(_eklenti.ConnectToSW(_sw, 7));
        }

        public void Dispose()
        {
            // TestUrl kapali yerel adreste kalir: baglantinin arka plandaki surum denetimi disari cikmaz.
            _eklenti.DisconnectFromSW();
            // The kit clears its overrides and deletes its folder only after the add-in has
            // disconnected.
            _kit.Dispose();
        }

        [Fact]
        public void ConnectBuildsTheCommandGroupAndTabsAndDisconnectRemovesThem()
        {
            var yonetici = (CommandManager)_sw.GetCommandManager(7);
            var grup = yonetici.Groups.Values.Single();
            Assert.True(grup.Active);
            Assert.Equal(new[] { "OnNest", "OnSettings", "OnLicense", "OnAbout" }, grup.Items.Select(i => i.Callback));
            Assert.Equal(new[] { Loc.T("Cmd_Nest"), Loc.T("Cmd_Settings"), Loc.T("Cmd_License"), Loc.T("Cmd_About") }, grup.Items.Select(i => i.Name));
            Assert.Equal(4, ((string[])grup.IconList).Count(System.IO.File.Exists));   // 20/32/40/64 px simge seritleri
            Assert.Same(_eklenti, _sw.AddinCallbacks);
            Assert.Equal(new[] { 1, 2 }, yonetici.Tabs.Select(t => t.DocumentType));
            // Each tab must hold exactly one box that lists the group's command ids in item order.
            Assert.All(yonetici.Tabs, t => Assert.Equal(grup.Items.Select(i => i.CommandId), t.Boxes.Single().CommandIds));

            _eklenti.DisconnectFromSW();
            Assert.Empty(yonetici.Groups);
            Assert.Empty(yonetici.Tabs);
        }

        [Fact]
        public void NestIsEnabledForPartsAndAssembliesOnly()
        {
            // The result is 0 with no document open and 1 once a part or an assembly is open.
            // After the assembly is closed it is 0 again, although plate.sldprt was opened
            // earlier.
            Assert.Equal(0, _eklenti.OnEnableNest());
            ScanTests.Ac(_sw, "plate.sldprt");
            Assert.Equal(1, _eklenti.OnEnableNest());
            ScanTests.Ac(_sw, "frame.sldasm");
            Assert.Equal(1, _eklenti.OnEnableNest());
            _sw.CloseDoc("frame.sldasm");
            Assert.Equal(0, _eklenti.OnEnableNest());
            Assert.Equal(1, _eklenti.OnEnableAlways());
        }

        [Fact]
        public void NestCommandAsksAboutSkippedPartsThenOpensTheNestWindow()
        {
            int satir = 0; object[] adetler = null;
            ScanTests.Ac(_sw, "frame.sldasm");
            // The callback receives each window. A NestDialog has its parts grid read and is then
            // closed, and any other window is answered Yes. Two windows are expected, with the
            // dialog second.
            var acilan = Ortam.Pencerelerle(_eklenti.OnNest, f =>
            {
                if (f is NestDialog d)
                {
                    // The parts grid is the one grid whose AllowUserToAddRows is off; Single fails
                    // if there is none or more than one.
                    var parcalar = Ortam.Denetimler<DataGridView>(d).Single(g => !g.AllowUserToAddRows);
                    satir = parcalar.Rows.Count;
                    // Column 2 holds the quantities, expected as 3 and 2 for the two rows.
                    adetler = parcalar.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[2].Value).ToArray();
                    d.Close();
                }
                else Ortam.Bas(f, "Yes");
            });
            Assert.Equal(2, acilan.Count);
            Assert.IsType<NestDialog>(acilan[1]);
            Assert.Equal(2, satir);
            Assert.Equal(new object[] { 3, 2 }, adetler);
        }

        [Fact]
        public void NestCommandWithoutAPlateOrADocumentOnlyTells()
        {
            var acilan = Ortam.Pencerelerle(_eklenti.OnNest, f => Ortam.Bas(f, "OK"));
            Assert.Single(acilan);

            ScanTests.Ac(_sw, "block.sldprt");
            // With block.sldprt open, the single window answered No must still not be the nest
            // dialog.
            acilan = Ortam.Pencerelerle(_eklenti.OnNest, f => Ortam.Bas(f, "No"));
            Assert.Single(acilan);
            Assert.IsNotType<NestDialog>(acilan[0]);
        }

        [Fact]
        public void ComRegistrationWritesAndRemovesTheAddinKeys()
        {
            string anahtar = "{" + SwAddin.AddinGuid + "}";
            SwAddin.RegisterFunction(typeof(SwAddin));
            using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SolidWorks\Addins\" + anahtar))
            {
                Assert.Equal("Nesting Expert", k.GetValue("Title"));
                Assert.Equal(SwAddin.AddinDescription, k.GetValue("Description"));
            }
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\SolidWorks\AddInsStartup\" + anahtar))
                Assert.Equal(1, k.GetValue(null));

            SwAddin.UnregisterFunction(typeof(SwAddin));
            // OpenSubKey returns null here, so unregistering deletes the keys themselves, not only
            // their values.
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SolidWorks\Addins\" + anahtar));
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\SolidWorks\AddInsStartup\" + anahtar));
        }
    }
}
