using System;

namespace AtlasPacker.Forms
{
    /// <summary>
    /// The file filter that a PathEditor's chooser uses for the property it marks.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class PathFilterAttribute : Attribute
    {
        public string filtervalue;

        public PathFilterAttribute(string filter)
        {
            filtervalue = filter;
        }
    }
}
