using System;

namespace Selmevex.Core.Component.UI.Implementation.CommonControls.Annotations
{
    /// <summary>
    /// Marks the method a view model raises PropertyChanged through (a hint for code analysis).
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
    {
        public NotifyPropertyChangedInvocatorAttribute()
        {
        }

        public NotifyPropertyChangedInvocatorAttribute(string parameterName)
        {
            ParameterName = parameterName;
        }

        public string ParameterName { get; }
    }
}
