// Stand-in for DarkConfig.ConfigFileInfo: one config document and what is known of its file.
using System;

namespace DarkConfig
{
    public class ConfigFileInfo
    {
        public string Name;
        public int Checksum;
        public int Size;
        public DateTime Modified;
        public DocNode Parsed;
    }
}
