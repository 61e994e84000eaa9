/*
 * Maps an activation result to the localized message shown to the user, picking a resource key
 * from the outcome. Any outcome not listed falls through to the server's own text. If that text is
 * null or empty, it uses a formatted message that carries the HTTP status.
 */
using Calvedor.Licensing;
using NestingExpert.Core.Localization;

namespace NestingExpert.AddIn.Licensing
{
    /// <summary>Etkinlestirme sonucunun kullaniciya gosterilen metni.</summary>
    internal static class LicenseText
    {
        public static string For(ActivationResult r)
        {
            switch (r.Outcome)
            {
                case ActivationOutcome.Ok: return Loc.T("Lic_ActivatedOk");
                case ActivationOutcome.KeyTooShort: return Loc.T("Lic_KeyTooShort");
                case ActivationOutcome.KeyNotFound: return Loc.T("Lic_KeyNotFound");
                case ActivationOutcome.NoSeat: return Loc.T("Lic_NoSeat");
                case ActivationOutcome.Suspended: return Loc.T("Lic_Suspended");
                case ActivationOutcome.TooMany: return Loc.T("Lic_TooMany");
                case ActivationOutcome.ServerDown: return Loc.T("Lic_ServerDown");
                case ActivationOutcome.Timeout: return Loc.T("Lic_Timeout");
                case ActivationOutcome.NoNetwork: return Loc.T("Lic_NoNetwork");
                case ActivationOutcome.BadResponse: return Loc.T("Lic_BadResponse");
                // Example: an unlisted outcome with empty ServerText and HttpStatus 503 yields the
                // "Lic_HttpError" text formatted with 503.
                default: return string.IsNullOrEmpty(r.ServerText)
                         ? Loc.F("Lic_HttpError", r.HttpStatus) : r.ServerText;
            }
        }
    }
}
