// STAND-IN, not SOLIDWORKS: a plain in-memory SOLIDWORKS implementing the interop types of
// Interop.cs, so that Nesting Expert's own scanning, extraction and add-in commands run here.
// Its documents are its own small text files (lengths in mm, '#' starts a comment):
//   part (.sldprt)      material <name> | thickness <mm> | sheetmetal | outer x,y x,y ... | hole x,y ...
//                       | config <name> (the outer and hole lines after it are that configuration's)
//   assembly (.sldasm)  component <file> [config=<name>] [suppressed] [envelope]   (one line each)
// A part is one solid body: its outer contour, less its holes, extruded along Z by the thickness,
// in metres as SOLIDWORKS reports them. Sheet-metal parts export their flat pattern as a DXF in mm.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks
{
    public class SldWorks : ISldWorks
    {
        private readonly List<ModelDoc> _acik = new List<ModelDoc>();
        private readonly CommandManager _komutlar = new CommandManager();
        private ModelDoc _etkin;

        /// <summary>What GetCurrentLanguage answers, e.g. "english" or "turkish".</summary>
        public string Language { get; set; } = "english";
        /// <summary>The object the add-in registered with SetAddinCallbackInfo2; commands call into it.</summary>
        public object AddinCallbacks { get; private set; }

        public object ActiveDoc => _etkin;
        public bool Visible { get; set; } = true;
        public bool UserControl { get; set; } = true;
        public bool UserControlBackground { get; set; }
        public bool CommandInProgress { get; set; }
        /// <summary>
        /// This stub always returns a fixed revision text, whereas SOLIDWORKS returns the revision
        /// of the installed version.
        /// </summary>
        public string RevisionNumber() => "0.0.0 (stand-in)";
        public string GetCurrentLanguage() => Language;
        /// <summary>
        /// The cookie is ignored here and the same manager is returned on every call, whereas
        /// SOLIDWORKS ties the command manager to the add-in's cookie.
        /// </summary>
        public ICommandManager GetCommandManager(int cookie) => _komutlar;

        /// <summary>
        /// The module handle and cookie are ignored and the call always succeeds; only the callback
        /// object is kept for the host to invoke.
        /// </summary>
        public bool SetAddinCallbackInfo2(int moduleHandle, object addinCallbacks, int cookie)
        {
            AddinCallbacks = addinCallbacks;
            return true;
        }

        /// <summary>Opens a document (or finds it already open) and makes it active; errors gets 2
        /// when the file is missing, 1 when it cannot be read.</summary>
        public IModelDoc2 OpenDoc6(string fileName, int type, int options, string configuration, ref int errors, ref int warnings)
        {
            // This stub ignores type, options, configuration and warnings: the document kind comes
            // from the file extension alone, and the named configuration is never activated,
            // unlike SOLIDWORKS, which opens the document in the given configuration.
            var doc = Ac(fileName, ref errors);
            if (doc != null) _etkin = doc;
            return doc;
        }

        internal ModelDoc Ac(string fileName, ref int errors)
        {
            string tam = Path.GetFullPath(fileName);
            var acik = _acik.FirstOrDefault(d => string.Equals(d.GetPathName(), tam, StringComparison.OrdinalIgnoreCase));
            if (acik != null) return acik;
            if (!File.Exists(tam)) { errors |= 2; return null; }
            try
            {
                ModelDoc doc = string.Equals(Path.GetExtension(tam), ".sldasm", StringComparison.OrdinalIgnoreCase)
                    ? new AssemblyDoc(this, tam) : (ModelDoc)new PartDoc(tam);
                _acik.Add(doc);
                return doc;
            }
            catch (Exception ex) when (ex is FormatException || ex is IOException)
            {
                errors |= 1;
                return null;
            }
        }

        public object GetOpenDocumentByName(string documentName) =>
            _acik.FirstOrDefault(d => string.Equals(d.GetPathName(), documentName, StringComparison.OrdinalIgnoreCase)
                                   || string.Equals(d.GetTitle(), documentName, StringComparison.OrdinalIgnoreCase));

        public void CloseDoc(string name)
        {
            _acik.RemoveAll(d => string.Equals(d.GetTitle(), name, StringComparison.OrdinalIgnoreCase));
            if (_etkin != null && !_acik.Contains(_etkin)) _etkin = null;
        }

        public void ExitApp()
        {
            _acik.Clear();
            _etkin = null;
        }
    }

    // ------------------------------------------------------------------ documents

    public abstract class ModelDoc : IModelDoc2
    {
        private readonly string _yol;
        protected ModelDoc(string yol) { _yol = yol; }
        protected abstract int BelgeTuru { get; }
        int IModelDoc2.GetType() => BelgeTuru;
        public string GetPathName() => _yol;
        public string GetTitle() => Path.GetFileName(_yol);
        public virtual object FirstFeature() => null;
        public virtual string MaterialIdName => "";
        public ConfigurationManager ConfigurationManager { get; } = new ConfigurationManager();
        /// <summary>Makes the named configuration active; false when the document has none of that name.</summary>
        public virtual bool ShowConfiguration2(string configurationName) => false;

        /// <summary>The document's lines, split into words, without comments and blank lines.</summary>
        protected static IEnumerable<string[]> Satirlar(string yol) =>
            File.ReadAllLines(yol)
                .Select(s => (s.IndexOf('#') >= 0 ? s.Substring(0, s.IndexOf('#')) : s).Trim())
                .Where(s => s.Length > 0)
                .Select(s => s.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
    }

    public sealed class ConfigurationManager
    {
        public Configuration ActiveConfiguration { get; } = new Configuration();
    }

    public sealed class Configuration
    {
        public string Name { get; set; } = "Default";
    }

    public class PartDoc : ModelDoc, IPartDoc
    {
        internal readonly string Malzeme = "";
        internal readonly double KalinlikMm;
        internal readonly bool SacMetal;
        /// <summary>Each configuration's outer contour and holes; lines before any "config" line are "Default"'s.</summary>
        private readonly Dictionary<string, Sekil> _konfigurasyonlar = new Dictionary<string, Sekil>(StringComparer.OrdinalIgnoreCase);
        internal List<double[]> Dis => _konfigurasyonlar[ConfigurationManager.ActiveConfiguration.Name].Dis;
        internal List<List<double[]>> Delikler => _konfigurasyonlar[ConfigurationManager.ActiveConfiguration.Name].Delikler;
        private readonly Feature _ilkOzellik;

        private sealed class Sekil
        {
            public List<double[]> Dis = new List<double[]>();
            public readonly List<List<double[]>> Delikler = new List<List<double[]>>();
        }

        internal PartDoc(string yol) : base(yol)
        {
            var sekil = _konfigurasyonlar[ConfigurationManager.ActiveConfiguration.Name] = new Sekil();
            foreach (var s in Satirlar(yol))
            {
                switch (s[0].ToLowerInvariant())
                {
                    case "material": Malzeme = string.Join(" ", s.Skip(1)); break;
                    case "thickness": KalinlikMm = Sayi(s[1]); break;
                    case "sheetmetal": SacMetal = true; break;
                    case "config": sekil = _konfigurasyonlar[s[1]] = new Sekil(); break;
                    case "outer": sekil.Dis = Noktalar(s); break;
                    case "hole": sekil.Delikler.Add(Noktalar(s)); break;
                    default: throw new FormatException("unknown line: " + s[0]);
                }
            }
            if (_konfigurasyonlar.Values.Any(k => k.Dis.Count < 3) || KalinlikMm <= 0) throw new FormatException("a part needs an outer contour and a thickness");
            _ilkOzellik = SacMetal
                ? new Feature("SheetMetal", new SheetMetalFeatureData { Thickness = KalinlikMm / 1000.0 }, new Feature("FlatPattern", null, null))
                : new Feature("Extrusion", null, null);
        }

        protected override int BelgeTuru => 1;
        public override string MaterialIdName => Malzeme;
        public override object FirstFeature() => _ilkOzellik;

        public override bool ShowConfiguration2(string configurationName)
        {
            if (!_konfigurasyonlar.ContainsKey(configurationName)) return false;
            ConfigurationManager.ActiveConfiguration.Name = configurationName;
            return true;
        }

        public object GetBodies2(int bodyType, bool visibleOnly) =>
            bodyType == (int)swBodyType_e.swSolidBody ? new object[] { new Body(this) } : new object[0];

        /// <summary>Writes the flat pattern of a sheet-metal part as a DXF in mm; false for anything else.</summary>
        public bool ExportToDWG2(string filePath, string modelName, int action, bool exportToSingleFile, object alignment,
            bool isXDirFlipped, bool isYDirFlipped, int sheetMetalOptions, object views)
        {
            if (action != (int)swExportToDWG_e.swExportToDWG_ExportSheetMetal || !SacMetal) return false;
            var d = new StringBuilder("0\nSECTION\n2\nHEADER\n9\n$INSUNITS\n70\n4\n0\nENDSEC\n0\nSECTION\n2\nENTITIES\n");
            foreach (var halka in new[] { Dis }.Concat(Delikler))
            {
                d.Append("0\nLWPOLYLINE\n8\n0\n90\n" + halka.Count + "\n70\n1\n");
                foreach (var p in halka) d.Append("10\n" + Yaz(p[0]) + "\n20\n" + Yaz(p[1]) + "\n");
            }
            d.Append("0\nENDSEC\n0\nEOF\n");
            File.WriteAllText(filePath, d.ToString());
            return true;
        }

        private static List<double[]> Noktalar(string[] s) =>
            s.Skip(1).Select(n => n.Split(',')).Select(xy => new[] { Sayi(xy[0]), Sayi(xy[1]) }).ToList();

        private static double Sayi(string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        private static string Yaz(double v) => v.ToString("R", CultureInfo.InvariantCulture);
    }

    public class AssemblyDoc : ModelDoc, IAssemblyDoc
    {
        private readonly List<Component> _bilesenler = new List<Component>();

        internal AssemblyDoc(SldWorks sw, string yol) : base(yol)
        {
            var sayac = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in Satirlar(yol))
            {
                if (s[0].ToLowerInvariant() != "component" || s.Length < 2) throw new FormatException("unknown line: " + s[0]);
                string dosya = Path.Combine(Path.GetDirectoryName(yol), s[1]);
                int hata = 0;
                var doc = sw.Ac(dosya, ref hata);
                if (doc == null) throw new FormatException("component not found: " + s[1]);
                string ad = Path.GetFileNameWithoutExtension(dosya);
                sayac[ad] = sayac.TryGetValue(ad, out int n) ? n + 1 : 1;
                _bilesenler.Add(new Component
                {
                    Name2 = ad + "-" + sayac[ad],
                    Doc = doc,
                    ReferencedConfiguration = s.FirstOrDefault(w => w.StartsWith("config="))?.Substring(7) ?? "Default",
                    Bastirilmis = s.Contains("suppressed"),
                    Zarf = s.Contains("envelope"),
                });
            }
        }

        protected override int BelgeTuru => 2;
        /// <summary>
        /// toplevelOnly is ignored here and only the components listed in this file are returned,
        /// whereas SOLIDWORKS also returns the components of subassemblies when it is false.
        /// </summary>
        public object GetComponents(bool toplevelOnly) => _bilesenler.Cast<object>().ToArray();
    }

    internal sealed class Component : IComponent2
    {
        public string Name2 { get; set; }
        public string ReferencedConfiguration { get; set; }
        internal ModelDoc Doc;
        internal bool Bastirilmis, Zarf;
        public bool IsSuppressed() => Bastirilmis;
        public bool IsEnvelope() => Zarf;
        public object GetModelDoc2() => Bastirilmis ? null : Doc;
    }

    // ------------------------------------------------------------------ features

    public sealed class SheetMetalFeatureData
    {
        /// <summary>Metres.</summary>
        public double Thickness { get; set; }
    }

    internal sealed class Feature : IFeature
    {
        private readonly string _tur;
        private readonly object _veri;
        private readonly Feature _sonraki;
        internal Feature(string tur, object veri, Feature sonraki) { _tur = tur; _veri = veri; _sonraki = sonraki; }
        public string GetTypeName2() => _tur;
        public object GetNextFeature() => _sonraki;
        public object GetSpecificFeature2() => _veri;
        /// <summary>
        /// Every parameter lookup gives null in this stub, so no feature dimension can be read
        /// through it.
        /// </summary>
        public object Parameter(string name) => null;
    }

    // ------------------------------------------------------------------ geometry (metres)

    internal sealed class Body : IBody2
    {
        private readonly double[] _kutu;
        private readonly List<Face> _yuzler = new List<Face>();

        internal Body(PartDoc p)
        {
            double t = p.KalinlikMm / 1000.0;
            var dis = p.Dis.Select(q => new[] { q[0] / 1000.0, q[1] / 1000.0 }).ToList();
            var delikler = p.Delikler.Select(h => h.Select(q => new[] { q[0] / 1000.0, q[1] / 1000.0 }).ToList()).ToList();
            _kutu = new[] { dis.Min(q => q[0]), dis.Min(q => q[1]), 0, dis.Max(q => q[0]), dis.Max(q => q[1]), t };

            double alan = Math.Abs(Alan(dis)) - delikler.Sum(h => Math.Abs(Alan(h)));
            foreach (double z in new[] { t, 0.0 })
            {
                var halkalar = new[] { new Loop(true, dis, z) }.Concat(delikler.Select(h => new Loop(false, h, z))).ToList();
                _yuzler.Add(new Face(new Surface(0, 0, z > 0 ? 1 : -1, z), alan, halkalar));
            }
            // Side faces: one per contour edge, normal in the XY plane, no loops needed by the callers.
            foreach (var halka in new[] { dis }.Concat(delikler))
                for (int i = 0; i < halka.Count; i++)
                {
                    var a = halka[i]; var b = halka[(i + 1) % halka.Count];
                    double dx = b[0] - a[0], dy = b[1] - a[1], l = Math.Sqrt(dx * dx + dy * dy);
                    if (l > 0) _yuzler.Add(new Face(new Surface(dy / l, -dx / l, 0, 0), l * t, new List<Loop>()));
                }
        }

        public object GetBodyBox() => _kutu;
        public object GetFaces() => _yuzler.Cast<object>().ToArray();

        internal static double Alan(List<double[]> q)
        {
            double a = 0;
            for (int i = 0; i < q.Count; i++) a += q[i][0] * q[(i + 1) % q.Count][1] - q[(i + 1) % q.Count][0] * q[i][1];
            return a / 2;
        }
    }

    /// <summary>A plane: PlaneParams gives the normal, then a point on it.</summary>
    public sealed class Surface
    {
        private readonly double[] _param;
        internal Surface(double nx, double ny, double nz, double z) { _param = new[] { nx, ny, nz, 0, 0, z }; }
        public bool IsPlane() => true;
        public object PlaneParams => _param;
    }

    internal sealed class Face : IFace2
    {
        private readonly Surface _yuzey;
        private readonly double _alan;
        private readonly List<Loop> _halkalar;
        internal Face(Surface yuzey, double alan, List<Loop> halkalar) { _yuzey = yuzey; _alan = alan; _halkalar = halkalar; }
        public Surface IGetSurface() => _yuzey;
        public double GetArea() => _alan;
        public object GetLoops() => _halkalar.Cast<object>().ToArray();
    }

    internal sealed class Loop : ILoop2
    {
        private readonly bool _dis;
        private readonly List<Edge> _kenarlar = new List<Edge>();
        internal Loop(bool dis, List<double[]> q, double z)
        {
            _dis = dis;
            for (int i = 0; i < q.Count; i++)
                _kenarlar.Add(new Edge(new[] { q[i][0], q[i][1], z }, new[] { q[(i + 1) % q.Count][0], q[(i + 1) % q.Count][1], z }));
        }
        public bool IsOuter() => _dis;
        public object GetEdges() => _kenarlar.Cast<object>().ToArray();
    }

    internal sealed class Edge : IEdge
    {
        private readonly double[] _bas, _son;
        internal Edge(double[] bas, double[] son) { _bas = bas; _son = son; }
        public object GetCurveParams2() => _bas.Concat(_son).ToArray();
        public object GetCurve() => LineCurve.Tek;
    }

    /// <summary>A straight line: its tessellation between two points is those two points.</summary>
    internal sealed class LineCurve : ICurve
    {
        internal static readonly LineCurve Tek = new LineCurve();
        public object GetTessPts(double chordTolerance, double lengthTolerance, object start, object end) =>
            ((double[])start).Concat((double[])end).ToArray();
    }

    // ------------------------------------------------------------------ commands

    /// <summary>Keeps the add-in's command groups, their items and the command tabs.</summary>
    public sealed class CommandManager : ICommandManager
    {
        private readonly Dictionary<int, int[]> _kayit = new Dictionary<int, int[]>();
        public Dictionary<int, CommandGroup> Groups { get; } = new Dictionary<int, CommandGroup>();
        public List<CommandTab> Tabs { get; } = new List<CommandTab>();

        public bool GetGroupDataFromRegistry(int userId, out object idList)
        {
            // Only groups activated earlier in this process are found here, whereas SOLIDWORKS
            // reads the IDs stored in the registry by earlier sessions.
            idList = _kayit.TryGetValue(userId, out var ids) ? ids : null;
            return idList != null;
        }

        public ICommandGroup CreateCommandGroup2(int userId, string title, string toolTip, string hint, int position,
            bool ignorePreviousVersion, ref int errors)
        {
            var g = new CommandGroup(this, userId, title);
            Groups[userId] = g;
            return g;
        }

        internal void Kaydet(CommandGroup g) => _kayit[g.UserId] = g.Items.Select(i => i.UserId).ToArray();

        /// <summary>
        /// runtimeOnly is ignored and the IDs recorded by Activate stay in place, unlike
        /// SOLIDWORKS, where false also removes the stored group data.
        /// </summary>
        public bool RemoveCommandGroup2(int userId, bool runtimeOnly) => Groups.Remove(userId);

        public CommandTab GetCommandTab(int documentType, string name) =>
            Tabs.FirstOrDefault(t => t.DocumentType == documentType && t.Name == name);

        public CommandTab AddCommandTab(int documentType, string name)
        {
            var t = new CommandTab { DocumentType = documentType, Name = name };
            Tabs.Add(t);
            return t;
        }

        public bool RemoveCommandTab(CommandTab tab) => Tabs.Remove(tab);
    }

    public sealed class CommandGroup : ICommandGroup
    {
        private static int _sonrakiKimlik = 1000;
        private readonly CommandManager _yonetici;
        internal CommandGroup(CommandManager yonetici, int userId, string title) { _yonetici = yonetici; UserId = userId; Title = title; }

        public int UserId { get; }
        public string Title { get; }
        public bool Active { get; private set; }
        public List<CommandItem> Items { get; } = new List<CommandItem>();
        public object IconList { get; set; }
        public object MainIconList { get; set; }
        public bool HasToolbar { get; set; }
        public bool HasMenu { get; set; }

        public int AddCommandItem2(string name, int position, string hintString, string toolTip, int imageListIndex,
            string callbackFunction, string enableMethod, int userId, int menuTbOption)
        {
            Items.Add(new CommandItem { Name = name, Callback = callbackFunction, EnableMethod = enableMethod,
                                        UserId = userId, CommandId = _sonrakiKimlik++ });
            return Items.Count - 1;
        }

        public bool Activate()
        {
            Active = true;
            _yonetici.Kaydet(this);
            return true;
        }

        public int get_CommandID(int index) => Items[index].CommandId;
    }

    public sealed class CommandItem
    {
        public string Name, Callback, EnableMethod;
        public int UserId, CommandId;
    }

    public sealed class CommandTab
    {
        public int DocumentType;
        public string Name;
        public List<CommandTabBox> Boxes { get; } = new List<CommandTabBox>();
        public CommandTabBox AddCommandTabBox() { var b = new CommandTabBox(); Boxes.Add(b); return b; }
    }

    public sealed class CommandTabBox
    {
        public int[] CommandIds = new int[0];
        public bool AddCommands(object commandIds, object textTypes)
        {
            CommandIds = CommandIds.Concat((int[])commandIds).ToArray();
            return true;
        }
    }
}
