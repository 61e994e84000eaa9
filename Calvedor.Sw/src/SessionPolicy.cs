namespace Calvedor.Sw
{
    /// <summary>How SOLIDWORKS was reached.</summary>
    public enum SwAcquisition
    {
        /// <summary>Joined an instance that was already running.</summary>
        Attached,
        /// <summary>Started SOLIDWORKS ourselves.</summary>
        Launched
    }

    /// <summary>
    /// Ownership, quit and visibility rules, decided in one place.
    ///
    /// attach -> the instance stays open, a document we opened stays open,
    /// visibility is not touched;
    /// launched by us -> quit, our document closed. The decisions hold no
    /// COM object and load no type of the api, so they run without
    /// SOLIDWORKS.
    /// </summary>
    public static class SessionPolicy
    {
        /// <summary>True only for an instance we started - the only one we
        /// may quit.</summary>
        public static bool ShouldExitApp(SwAcquisition how) =>
            how == SwAcquisition.Launched;

        /// <summary>User's visibility is not ours to change on an attached
        /// instance.</summary>
        public static bool MayChangeVisibility(SwAcquisition how) =>
            how == SwAcquisition.Launched;

        /// <summary>Close a document only if we opened it. Everything the
        /// user had open stays open.</summary>
        public static bool ShouldCloseDocument(bool weOpenedIt) => weOpenedIt;

        /// <summary>Save / dirty-state are also undone only for our own
        /// document.</summary>
        public static bool MayChangeDocumentState(bool weOpenedIt) =>
            weOpenedIt;
    }
}
