/*
 * Hooks the add-in into SOLIDWORKS, builds its command group and part/assembly tabs, and sends
 * each command callback to the nesting command or to the settings, license and about dialogs. The
 * static constructor runs first: it sets up identity and registers a resolver that loads dependent
 * DLLs from the add-in folder. ConnectToSW then stores the application and cookie, sets the UI
 * language, registers this object for callbacks and builds the UI. It also starts the version,
 * activation and trial checks without waiting for them. A layout signature in the per-user
 * registry decides whether the stored command group is reused or rebuilt.
 */
using System;
using System.IO;
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swpublished;
using System.Runtime.InteropServices;
using NestingExpert.AddIn.UI;
using NestingExpert.Core.Localization;

namespace NestingExpert.AddIn
{
    /// <summary>
    /// RegisterFunction and UnregisterFunction build their registry key names from this GUID
    /// through t.GUID.
    /// </summary>
    [ComVisible(true)]
    [Guid("436AF05C-1462-473B-BD5F-49F73B717E5A")]
    [ProgId("NestingExpert.AddIn")]
    public class SwAddin : ISwAddin
    {
        public const string AddinGuid = "436AF05C-1462-473B-BD5F-49F73B717E5A";
        /// <summary>
        /// Written as the Title value of the add-in registry key and used as the command group
        /// title.
        /// </summary>
        public const string AddinTitle = "Nesting Expert";
        public const string AddinDescription = "Nesting & Material Cost for SOLIDWORKS(R)";

        // Komut grubu kimliği
        private const int MainCmdGroupId = 6173;

        // Komut kimlikleri (userId)
        private const int CmdIdNest = 0;
        private const int CmdIdSettings = 1;
        private const int CmdIdAbout = 2;
        private const int CmdIdLicense = 3;

        private const string TabName = "Nesting Expert";

        // Menü (1) + araç çubuğu (2)
        private const int MenuAndToolbar = 3;

        /// <summary>
        /// AddCommandItem2 passes MenuAndToolbar directly, so these four values are read only by
        /// LayoutSignature. Changing one changes the signature and forces a rebuild of the group
        /// and tabs.
        /// </summary>
        private const int TypeNest = MenuAndToolbar;
        private const int TypeSettings = MenuAndToolbar;
        private const int TypeAbout = MenuAndToolbar;
        private const int TypeLicense = MenuAndToolbar;

        // Son kurulan arayüz düzeninin imzası (Registry değeri); değişirse
        // komut grubu ve sekme yeniden kurulur.
        private const string LayoutValueName = "UiLayout";

        /// <summary>
        /// Set in ConnectToSW and set back to null in DisconnectFromSW after the COM reference is
        /// released.
        /// </summary>
        private ISldWorks _swApp;
        private int _cookie;
        private ICommandManager _cmdMgr;
        /// <summary>
        /// Stays null if CreateCommandGroup2 fails, and RemoveCommandUi then skips removing the
        /// group.
        /// </summary>
        private ICommandGroup _cmdGroup;

        /// <summary>
        /// Uses the invariant culture so the text does not depend on the system locale. With
        /// language code "tr" the result is "v3;tr;0:3;1:3;3:3;2:3". A change of UI language or of
        /// any id or type therefore gives a different signature.
        /// </summary>
        private static string LayoutSignature()
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            return string.Format(inv, "v3;{0};{1}:{2};{3}:{4};{5}:{6};{7}:{8}",
                Loc.Code,
                CmdIdNest, TypeNest,
                CmdIdSettings, TypeSettings,
                CmdIdLicense, TypeLicense,
                CmdIdAbout, TypeAbout);
        }

        /// <summary>
        /// Returns null when the key or value is missing or cannot be read. Null never equals a
        /// signature, so BuildCommandUi rebuilds.
        /// </summary>
        private static string ReadStoredLayout()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(Product.RegistryPath))
                    return key?.GetValue(LayoutValueName) as string;
            }
            catch { return null; }
        }

        /// <summary>
        /// A failed write is ignored, so the next start sees a mismatch and rebuilds again.
        /// </summary>
        private static void WriteStoredLayout(string layout)
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(Product.RegistryPath))
                    key?.SetValue(LayoutValueName, layout);
            }
            catch { }
        }

        /// <summary>
        /// Runs once, before the first instance exists, so the resolver is in place before
        /// ConnectToSW touches types from other assemblies. A failure in identity setup is only
        /// logged and does not stop the resolver from being registered.
        /// </summary>
        static SwAddin()
        {
            ConnectLog("static-ctor", "assembly yuklendi; cozucu kuruluyor");

            try { Licensing.NestingIdentity.Kur(); }
            catch (Exception ex) { ConnectLog("static-ctor", "kimlik: " + ex.Message); }

            // Eklentinin bağımlı DLL'lerini eklenti klasöründen yükler;
            // SolidWorks interop DLL'leri dışarıda bırakılır.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                try
                {
                    var name = new System.Reflection.AssemblyName(args.Name);
                    var simpleName = name.Name;

                    // Returning null leaves the SOLIDWORKS interop assemblies to the normal
                    // loading rules.
                    if (simpleName.StartsWith("SolidWorks.Interop", StringComparison.OrdinalIgnoreCase))
                        return null;

                    var dir = Path.GetDirectoryName(typeof(SwAddin).Assembly.Location);
                    if (dir == null) return null;

                    // Uydu kaynak derlemeleri kültür alt klasöründe aranır.
                    if (simpleName.EndsWith(".resources", StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrEmpty(name.CultureName))
                    {
                        // A request for "X.resources" with culture "tr" is looked up as <add-in
                        // folder>\tr\X.resources.dll. If that file is missing, resolution fails.
                        var satelliteDll = Path.Combine(dir, name.CultureName, simpleName + ".dll");
                        return File.Exists(satelliteDll) ? System.Reflection.Assembly.LoadFrom(satelliteDll) : null;
                    }

                    // Only the simple name is used, so any file with that name is loaded whatever
                    // version the request asked for.
                    var path = Path.Combine(dir, simpleName + ".dll");
                    return File.Exists(path) ? System.Reflection.Assembly.LoadFrom(path) : null;
                }
                catch
                {
                    // A malformed name or a failed load ends as an unresolved assembly instead of
                    // an exception thrown from the handler.
                    return null;
                }
            };
        }

        // AddCommandItem2'nin döndürdüğü komut dizinleri (sekme kurulumunda kullanılır).
        private int _nestItemIndex = -1;
        /// <summary>
        /// These stay -1 until AddCommandItem2 returns a value. AddCommandTab checks the Nest index
        /// before it uses any of them.
        /// </summary>
        private int _settingsItemIndex = -1;
        private int _aboutItemIndex = -1;
        private int _licenseItemIndex = -1;

        public SwAddin()
        {
            ConnectLog("instance-ctor", "olusturuldu");
        }

        /// <summary>
        /// Returns false only when the cast, callback registration or command manager lookup
        /// throws. Failures while building the UI, checking the version, validating activation or
        /// starting the trial are logged, and the connection still succeeds.
        /// </summary>
        public bool ConnectToSW(object ThisSW, int Cookie)
        {
            ConnectLog("ConnectToSW", "GIRIS cookie=" + Cookie);
            try
            {
                _swApp = (ISldWorks)ThisSW;
                _cookie = Cookie;
                ConnectLog("ConnectToSW", "cast tamam");
                try { ConnectLog("SwVersion", _swApp.RevisionNumber()); }
                catch (Exception ex) { ConnectLog("SwVersion", ex.Message); }

                // Arayüz dili: ayarlardaki dil ve SolidWorks'ün dili
                try
                {
                    // Must run before BuildCommandUi, because command names and hints come from
                    // Loc.T and the language code is part of the layout signature.
                    Loc.Set(NestingExpert.Core.Settings.NestSettings.Load().Language, SwDili());
                    ConnectLog("Loc", "dil=" + Loc.Code);
                }
                catch (Exception ex) { ConnectLog("Loc", ex.Message); }
                // Lets SOLIDWORKS call the callback methods named in AddCommandItem2 ("OnNest",
                // "OnEnableNest" and the rest) on this object. It has to happen before the command
                // group is created.
                _swApp.SetAddinCallbackInfo2(0, this, _cookie);
                _cmdMgr = _swApp.GetCommandManager(_cookie);
                ConnectLog("ConnectToSW", "cmdmgr tamam");
                try
                {
                    BuildCommandUi();
                    ConnectLog("BuildCommandUi", "tamam");
                }
                catch (Exception ex) { ConnectLog("BuildCommandUi", ex.ToString()); }
                try { GunlukSurumDenetimi(); }
                catch (Exception ex) { ConnectLog("SurumDenetimi", ex.ToString()); }
                try
                {
                    // The task is discarded. This catch only covers starting the task, so
                    // exceptions thrown inside it are not seen here.
                    _ = System.Threading.Tasks.Task.Run(() =>
                        Calvedor.Licensing.ActivationClient.DogrulamaGerekiyorsaAsync());
                }
                catch (Exception ex) { ConnectLog("DogrulamaGerekiyorsa", ex.ToString()); }
                // Runs on the thread pool, so a slow trial start does not hold up loading. Its
                // exceptions are caught and logged inside the task.
                _ = System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        Licensing.Trial.Baslat();
                    }
                        catch (Exception ex) { ConnectLog("Trial.Baslat", ex.ToString()); }
                });
                ConnectLog("ConnectToSW", "DONUS true");
                return true;
            }
            catch (Exception ex)
            {
                ConnectLog("ConnectToSW", "OLUMCUL " + ex);
                return false;
            }
        }

        // Günde en çok bir sürüm denetimi; son denetim anı Registry'de tutulur.
        private static void GunlukSurumDenetimi()
        {
            // If the last check was 23.5 hours ago, it returns at once. An unreadable timestamp
            // reads as DateTime.MinValue, so the check runs.
            if ((DateTime.UtcNow - Update.UpdateState.LastCheckUtc).TotalHours < 24) return;
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    // The time is stored before the request, so a failed or timed-out check still
                    // counts. That allows at most one attempt per 24 hours.
                    Update.UpdateState.LastCheckUtc = DateTime.UtcNow;
                    var info = await Update.VersionChecker.CheckAsync().ConfigureAwait(false);
                    // The result is only logged here. A null result means the fetch or parse
                    // failed, or no version was announced.
                    ConnectLog("SurumDenetimi", info == null
                        ? "sonuc yok"
                        : $"sunucu={info.Latest} yeni_mi={info.IsNewerThanCurrent}");
                }
                catch (Exception ex) { ConnectLog("SurumDenetimi", ex.Message); }
            });
        }

        /// <summary>
        /// Tanılama kaydı — geçici klasördeki NestingExpert-connect.log dosyasına eklenir.
        /// </summary>
        private static void ConnectLog(string nerede, string ayrinti)
        {
            try
            {
                // Every call appends one line. A failed write is ignored, so logging can never
                // make its caller fail.
                var dosya = Path.Combine(Path.GetTempPath(), "NestingExpert-connect.log");
                File.AppendAllText(dosya,
                    "[" + DateTime.Now.ToString("u") + "] " + nerede + ": " + ayrinti + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Always returns true. The finally block releases the COM references even when removing
        /// the UI throws.
        /// </summary>
        public bool DisconnectFromSW()
        {
            try
            {
                RemoveCommandUi();
            }
            catch (Exception ex)
            {
                ConnectLog("DisconnectFromSW", "RemoveCommandUi hata: " + ex.Message);
            }
            finally
            {
                try { if (_cmdMgr != null) Marshal.ReleaseComObject(_cmdMgr); }
                catch { }
                _cmdMgr = null;
                try { if (_swApp != null) Marshal.ReleaseComObject(_swApp); }
                catch { }
                _swApp = null;
                // Collecting and waiting for finalizers lets wrappers that still point at
                // SOLIDWORKS objects be finalized before the add-in returns control.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            return true;
        }

        private void BuildCommandUi()
        {
            int cmdGroupErr = 0;
            // These are the user ids compared with the set SOLIDWORKS stored for this group. The
            // order does not matter.
            var uygunUserIDs = new[]
            {
                CmdIdNest,
                CmdIdSettings,
                CmdIdLicense,
                CmdIdAbout
            };

            // Kayıtlı komut kümesi ve düzen imzası aynıysa önceki tanım korunur.
            bool yeniTanim = true;
            try
            {
                object kayitli;
                // If the stored data cannot be read or compared, the catch treats it as a new
                // definition.
                if (_cmdMgr.GetGroupDataFromRegistry(MainCmdGroupId, out kayitli)
                    && AyniKomutKumesi(kayitli as int[], uygunUserIDs))
                    yeniTanim = false;
            }
            catch
            {
                yeniTanim = true;
            }

            var layout = LayoutSignature();
            // If the ids match but the stored signature differs, for example after the language
            // changed from tr to en, the group is rebuilt anyway.
            if (!yeniTanim && !string.Equals(ReadStoredLayout(), layout, StringComparison.Ordinal))
                yeniTanim = true;

            // The signature is written only when rebuilding. When the group is reused, the stored
            // value already matches.
            if (yeniTanim)
                WriteStoredLayout(layout);

            // yeniTanim is passed as the ignore-previous-version flag. True makes SOLIDWORKS drop
            // its stored definition of the group and take the new items.
            _cmdGroup = _cmdMgr.CreateCommandGroup2(
                MainCmdGroupId,
                AddinTitle,
                Loc.T("Group_Tooltip"),
                Loc.T("Group_Hint"),
                -1,
                yeniTanim,
                ref cmdGroupErr);

            // Returning here skips items and tabs, so the index fields stay -1.
            if (_cmdGroup == null)
            {
                ConnectLog("BuildCommandUi",
                    "CreateCommandGroup2 basarisiz (hata=" + cmdGroupErr + ")");
                return;
            }

            var resourceDir = Path.Combine(
                Path.GetDirectoryName(typeof(SwAddin).Assembly.Location) ?? "",
                "Resources");
            var iconList = new[]
            {
                Path.Combine(resourceDir, "icons20.png"),
                Path.Combine(resourceDir, "icons32.png"),
                Path.Combine(resourceDir, "icons40.png"),
                Path.Combine(resourceDir, "icons64.png")
            };
            // Only the 20-pixel file is checked. If it is missing, the group keeps its default
            // icons.
            if (File.Exists(iconList[0]))
            {
                _cmdGroup.IconList = iconList;
                _cmdGroup.MainIconList = iconList;
            }

            // The image index (0 to 3) picks the icon within each strip. The returned index is
            // what get_CommandID needs later when building the tabs.
            _nestItemIndex = _cmdGroup.AddCommandItem2(
                Loc.T("Cmd_Nest"), -1, Loc.T("Cmd_Nest_Hint"),
                Loc.T("Cmd_Nest"), 0, "OnNest", "OnEnableNest", CmdIdNest,
                MenuAndToolbar);
            _settingsItemIndex = _cmdGroup.AddCommandItem2(
                Loc.T("Cmd_Settings"), -1, Loc.T("Cmd_Settings_Hint"),
                Loc.T("Cmd_Settings"), 1, "OnSettings", "OnEnableAlways", CmdIdSettings,
                MenuAndToolbar);
            _licenseItemIndex = _cmdGroup.AddCommandItem2(
                Loc.T("Cmd_License"), -1, Loc.T("Cmd_License_Hint"),
                Loc.T("Cmd_License"), 2, "OnLicense", "OnEnableAlways", CmdIdLicense,
                MenuAndToolbar);
            _aboutItemIndex = _cmdGroup.AddCommandItem2(
                Loc.T("Cmd_About"), -1, Loc.T("Cmd_About_Hint"),
                Loc.T("Cmd_About"), 3, "OnAbout", "OnEnableAlways", CmdIdAbout,
                MenuAndToolbar);

            _cmdGroup.HasToolbar = true;
            _cmdGroup.HasMenu = true;
            _cmdGroup.Activate();

            // Araç sekmesi: parça (1) ve montaj (2) belgeleri
            AddCommandTab(1, yeniTanim);
            AddCommandTab(2, yeniTanim);
        }

        // Kayıtlı kimlik kümesi bilinen kümeyle aynı mı (sıradan bağımsız).
        private static bool AyniKomutKumesi(int[] kayitli, int[] bilinen)
        {
            // Stored [3,0,2,1] matches the known set, while [0,1,2] fails on length. A set with
            // duplicates such as [0,0,1,2] fails because 3 is missing.
            if (kayitli == null || kayitli.Length != bilinen.Length) return false;
            foreach (var id in bilinen)
                if (Array.IndexOf(kayitli, id) < 0) return false;
            return true;
        }

        private void AddCommandTab(int docType, bool yeniden)
        {
            // No Nest item means the group was not built, so there is nothing to place on a tab.
            if (_nestItemIndex < 0) return;

            var oncekiSekme = _cmdMgr.GetCommandTab(docType, TabName);
            // An existing tab is kept when the layout is unchanged. When rebuilding, the old tab
            // is removed and then recreated.
            if (oncekiSekme != null && !yeniden) return;
            if (oncekiSekme != null) _cmdMgr.RemoveCommandTab(oncekiSekme);

            var tab = _cmdMgr.AddCommandTab(docType, TabName);
            if (tab == null) return;
            var box = tab.AddCommandTabBox();
            // Sekme sırası: Nest, Ayarlar, Lisans, Hakkında
            var commandIDs = new[]
            {
                _cmdGroup.get_CommandID(_nestItemIndex),
                _cmdGroup.get_CommandID(_settingsItemIndex),
                _cmdGroup.get_CommandID(_licenseItemIndex),
                _cmdGroup.get_CommandID(_aboutItemIndex)
            };
            // 2 = metin düğmenin altında
            var textOptions = new[] { 2, 2, 2, 2 };
            // The ids and the text options are matched by position, so both arrays must have the
            // same length and order.
            box.AddCommands(commandIDs, textOptions);
        }

        private void RemoveCommandUi()
        {
            if (_cmdMgr == null) return;

            // Uses the same document types (part and assembly) as BuildCommandUi, so both tabs are
            // removed.
            foreach (int docType in new[] { 1, 2 })
            {
                var tab = _cmdMgr.GetCommandTab(docType, TabName);
                if (tab != null) _cmdMgr.RemoveCommandTab(tab);
            }

            if (_cmdGroup != null)
            {
                _cmdMgr.RemoveCommandGroup2(MainCmdGroupId, false);
                _cmdGroup = null;
            }
        }

        // Her callback try/catch içinden geçirilir: hata kaydedilir ve kullanıcıya gösterilir.
        private void SafeInvoke(string ne, Action islem)
        {
            // The callbacks are called by SOLIDWORKS, so no exception is allowed to escape this
            // method.
            try
            {
                islem();
            }
            catch (Exception ex)
            {
                ConnectLog(ne, ex.ToString());
                try
                {
                    // A failure while showing the message box is also swallowed.
                    System.Windows.Forms.MessageBox.Show(
                        Loc.F("Msg_CommandFailed", ex.Message),
                        Product.Caption, System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Error);
                }
                catch { }
            }
        }

        public void OnNest()
        {
            SafeInvoke("OnNest", () => NestingExpert.AddIn.Commands.NestCommand.Run(_swApp));
        }

        public void OnSettings()
        {
            SafeInvoke("OnSettings", () =>
            {
                // Shown modally. The form is disposed once the dialog closes.
                using (var form = new SettingsForm()) form.ShowDialog();
            });
        }

        public void OnLicense()
        {
            SafeInvoke("OnLicense", () =>
            {
                using (var form = new LicenseForm()) form.ShowDialog();
            });
        }

        public void OnAbout()
        {
            SafeInvoke("OnAbout", () =>
            {
                using (var form = new AboutForm()) form.ShowDialog();
            });
        }

        /// <summary>Ayarlar / Hakkında / Lisans — belge açık olmadan da etkin kalsın.</summary>
        public int OnEnableAlways() => 1;

        // Nest komutu yalnız parça (1) veya montaj (2) belgesi etkinken açık; hatada 0.
        public int OnEnableNest()
        {
            try
            {
                // A null application or no open document disables the command.
                var activeDoc = _swApp?.ActiveDoc as IModelDoc2;
                if (activeDoc == null) return 0;
                // IModelDoc2.GetType returns the SOLIDWORKS document type number, not the .NET
                // object type. Here 1 is a part and 2 is an assembly, so drawings and all other
                // types give 0.
                var docType = activeDoc.GetType();
                if (docType != 1
                    && docType != 2)
                    return 0;
                return 1;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// SolidWorks'ün mevcut arayüz dili; okunamazsa null.
        /// </summary>
        private string SwDili()
        {
            // Returns null if there is no application or the call throws. That value is passed to
            // Loc.Set as the SOLIDWORKS language.
            try { return _swApp?.GetCurrentLanguage(); }
            catch { return null; }
        }

        [ComRegisterFunction]
        public static void RegisterFunction(Type t)
        {
            // Gives the form "{XXXXXXXX-...}": braces and upper case, as both registry paths use.
            var guidStr = "{" + t.GUID.ToString().ToUpperInvariant() + "}";

            // LOCAL_MACHINE — Title + Description
            using (var rk = Registry.LocalMachine.CreateSubKey($@"SOFTWARE\SolidWorks\Addins\{guidStr}"))
            {
                // The machine-wide entry tells SOLIDWORKS the add-in exists. Its default DWORD
                // value is 0, and Title and Description are shown in the add-in list.
                rk.SetValue(null, 0, RegistryValueKind.DWord);
                rk.SetValue("Title", AddinTitle);
                rk.SetValue("Description", AddinDescription);
            }

            // CURRENT_USER — otomatik yükleme açık
            using (var rk = Registry.CurrentUser.CreateSubKey($@"Software\SolidWorks\AddInsStartup\{guidStr}"))
            {
                // A default value of 1 under AddInsStartup makes SOLIDWORKS load the add-in at
                // startup for the current user.
                rk.SetValue(null, 1, RegistryValueKind.DWord);
            }
        }

        [ComUnregisterFunction]
        public static void UnregisterFunction(Type t)
        {
            var guidStr = "{" + t.GUID.ToString().ToUpperInvariant() + "}";
            // With the false flag a missing key does not throw. Any other error, such as denied
            // access, is swallowed so unregistration continues.
            try { Registry.LocalMachine.DeleteSubKeyTree($@"SOFTWARE\SolidWorks\Addins\{guidStr}", false); }
            catch { }
            try { Registry.CurrentUser.DeleteSubKeyTree($@"Software\SolidWorks\AddInsStartup\{guidStr}", false); }
            catch { }
        }
    }
}
