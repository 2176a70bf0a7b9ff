// Stand-in for the CAD system's add-in helper library (SolidWorksTools.SwAddinAttribute): the
// attribute an add-in class carries with its title, description and whether it loads at start-up;
// the add-in reads it back to register itself and to title its command group.
using System;

namespace SolidWorksTools
{
    /// <summary>Registration data of an add-in class.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class SwAddinAttribute : Attribute
    {
        public string Description { get; set; }

        public string Title { get; set; }

        public bool LoadAtStartup { get; set; }
    }
}
