/*
 * Nullable per-setting display hints; a null field leaves that hint unset.
 */
namespace NorseSense
{
    internal sealed class ConfigurationManagerAttributes
    {
        public int? Order;
        public bool? IsAdvanced;
        public bool? Browsable;
    }
}
