using System;

namespace DarkConfig
{
    /// <summary>
    /// Notes on how a config field is read: processor names the static FromDoc function
    /// ("Class.Method") that reads the field's values.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class CfgAttribute : Attribute
    {
        public string processor;

        public CfgAttribute(string processor = null)
        {
            this.processor = processor;
        }
    }
}
