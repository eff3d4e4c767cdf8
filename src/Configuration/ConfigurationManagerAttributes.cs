/*
 * Optional ordering and visibility hints for a configuration entry; unset means null.
 */
namespace Weaponbreaker.Breaker.Configuration
{
    internal sealed class ConfigurationManagerAttributes
    {
        public int? Order { get; set; }
        public bool? Browsable { get; set; }
    }
}
