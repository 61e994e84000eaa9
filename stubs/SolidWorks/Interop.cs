// STAND-IN, not SOLIDWORKS: the SOLIDWORKS interop types that Nesting Expert's code uses, with only
// the members it calls. SOLIDWORKS (a CAD system) is not available here; SldWorks.cs implements
// these types as a plain in-memory SOLIDWORKS that reads its own small text documents.
using System;

namespace SolidWorks.Interop.swpublished
{
    /// <summary>What SOLIDWORKS calls on an add-in when it loads and unloads it.</summary>
    public interface ISwAddin
    {
        bool ConnectToSW(object ThisSW, int Cookie);
        bool DisconnectFromSW();
    }
}

namespace SolidWorks.Interop.swconst
{
    public enum swBodyType_e { swSolidBody = 0, swSheetBody = 1 }

    public enum swExportToDWG_e { swExportToDWG_ExportSheetMetal = 1 }
}

namespace SolidWorks.Interop.sldworks
{
    public interface ISldWorks
    {
        object ActiveDoc { get; }
        bool Visible { get; set; }
        bool UserControl { get; set; }
        bool UserControlBackground { get; set; }
        bool CommandInProgress { get; set; }
        string RevisionNumber();
        string GetCurrentLanguage();
        bool SetAddinCallbackInfo2(int moduleHandle, object addinCallbacks, int cookie);
        ICommandManager GetCommandManager(int cookie);
        IModelDoc2 OpenDoc6(string fileName, int type, int options, string configuration, ref int errors, ref int warnings);
        object GetOpenDocumentByName(string documentName);
        void CloseDoc(string name);
        void ExitApp();
    }

    /// <summary>A document. GetType() is the document type: 1 part, 2 assembly.</summary>
    public interface IModelDoc2
    {
        int GetType();
        string GetPathName();
        string GetTitle();
        object FirstFeature();
        string MaterialIdName { get; }
        ConfigurationManager ConfigurationManager { get; }
        bool ShowConfiguration2(string configurationName);
    }

    public interface IPartDoc
    {
        object GetBodies2(int bodyType, bool visibleOnly);
    }

    public interface IAssemblyDoc
    {
        object GetComponents(bool toplevelOnly);
    }

    public interface IComponent2
    {
        string Name2 { get; }
        string ReferencedConfiguration { get; }
        bool IsSuppressed();
        bool IsEnvelope();
        object GetModelDoc2();
    }

    public interface IFeature
    {
        string GetTypeName2();
        object GetNextFeature();
        object GetSpecificFeature2();
        object Parameter(string name);
    }

    public interface IDimension
    {
        double SystemValue { get; }
    }

    public interface IBody2
    {
        /// <summary>[xmin, ymin, zmin, xmax, ymax, zmax] in metres.</summary>
        object GetBodyBox();
        object GetFaces();
    }

    public interface IFace2
    {
        Surface IGetSurface();
        double GetArea();
        object GetLoops();
    }

    public interface ILoop2
    {
        bool IsOuter();
        object GetEdges();
    }

    public interface IEdge
    {
        /// <summary>Start xyz then end xyz, metres.</summary>
        object GetCurveParams2();
        object GetCurve();
    }

    public interface ICurve
    {
        object GetTessPts(double chordTolerance, double lengthTolerance, object start, object end);
    }

    public interface ICommandManager
    {
        bool GetGroupDataFromRegistry(int userId, out object idList);
        ICommandGroup CreateCommandGroup2(int userId, string title, string toolTip, string hint, int position, bool ignorePreviousVersion, ref int errors);
        bool RemoveCommandGroup2(int userId, bool runtimeOnly);
        CommandTab GetCommandTab(int documentType, string name);
        CommandTab AddCommandTab(int documentType, string name);
        bool RemoveCommandTab(CommandTab tab);
    }

    public interface ICommandGroup
    {
        object IconList { get; set; }
        object MainIconList { get; set; }
        bool HasToolbar { get; set; }
        bool HasMenu { get; set; }
        int AddCommandItem2(string name, int position, string hintString, string toolTip, int imageListIndex,
            string callbackFunction, string enableMethod, int userId, int menuTbOption);
        bool Activate();
        int get_CommandID(int index);
    }
}
