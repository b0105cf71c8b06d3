/*
 * Formats an HRESULT as lowercase hex plus the name HR.NameOf gives, for GDKAPIException messages.
 */
namespace Shipmate.Porting.GameCore
{
    public static class ResultCodeHelper
    {
        public const int Ok = 0;

        public static string GetFailureReason(int hr)
        {
            return string.Format("HResult 0x{0:x} ({1})", hr, Unity.XGamingRuntime.HR.NameOf(hr));
        }
    }
}
