/*
 * Configuration section that hands its name and source unchanged to BaseConfig.
 */
namespace OpenSplash.Configuration
{
    internal class NativeConfigurationConfig : BaseConfig
    {
        public NativeConfigurationConfig(string name, IConfigSource source) : base(name, source)
        {
        }
    }
}
