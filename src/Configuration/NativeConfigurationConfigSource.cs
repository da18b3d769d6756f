/*
 * Loads the native configuration when constructed, turning each section into a
 * NativeConfigurationConfig held by this source.
 */
using System;
using OpenSplash.Utilities;

namespace OpenSplash.Configuration
{
    class NativeConfigurationConfigSource : BaseConfigSource
    {
        public NativeConfigurationConfigSource()
        {
            Load();
        }

        public void Load()
        {
            Configs.Clear();
            // Configs was just cleared, so merging itself adds no configs. It only records this
            // source in the merged list.
            Merge(this);


            // Get All Sections
            var nativeCfgSettings = NativeConfigurationHelper.GetNativeConfiguration(false);
            // Each key is a section name mapped to its key/value pairs. Every pair is set on a new
            // config for that section before the config is added.
            foreach (string cname in nativeCfgSettings.Keys)
            {
                var cfg = new NativeConfigurationConfig(cname, this);
                var cfgsettings = nativeCfgSettings[cname];

                foreach (var kp in cfgsettings)
                {
                    cfg.Set(kp.Key, kp.Value);
                }

                Configs.Add(cfg);
            }
        }

        public override void Save()
        {
            throw new NotImplementedException();
        }

        public override void Reload()
        {
            throw new NotImplementedException();
        }
    }
}
