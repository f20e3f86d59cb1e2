// Stand-in for DarkConfig.ConfigSource: where the file manager gets its documents.
using System;
using System.Collections.Generic;

namespace DarkConfig
{
    public interface ConfigSource
    {
        /// <summary>Whether Preload can run now.</summary>
        bool CanLoadNow();
        /// <summary>Loads the files and calls callback once they are there.</summary>
        void Preload(Action callback);
        void ReceivePreloaded(List<ConfigFileInfo> files);
        List<ConfigFileInfo> GetFiles();
        bool CanHotload();
        /// <summary>A new info when the file changed since finfo, else null.</summary>
        ConfigFileInfo TryHotload(ConfigFileInfo finfo);
    }
}
