// Stand-in for the vendor editors library's editor parts (DevExpress.XtraEditors.Controls); only
// the members the property grid's designer code sets.
using System.Collections.Generic;

namespace DevExpress.XtraEditors.Controls
{
    public enum ButtonPredefines
    {
        Combo
    }

    public enum BorderStyles
    {
        Default,
        NoBorder
    }

    /// <summary>
    /// A button drawn inside an editor.
    /// </summary>
    public class EditorButton
    {
        public EditorButton(ButtonPredefines kind)
        {
            Kind = kind;
        }

        public ButtonPredefines Kind { get; private set; }
    }

    public class EditorButtonCollection : List<EditorButton>
    {
    }
}
