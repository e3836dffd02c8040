// Stands in for Prism (Prism.Regions): the key by which a view is ordered among the other views of its region.
using System;

namespace Prism.Regions
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class ViewSortHintAttribute : Attribute
    {
        public ViewSortHintAttribute(string hint)
        {
            Hint = hint;
        }

        public string Hint { get; private set; }
    }
}
