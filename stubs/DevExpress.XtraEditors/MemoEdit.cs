// Stand-in for the vendor editors library's multi-line editor (DevExpress.XtraEditors.MemoEdit): a
// plain multi-line text box whose Properties carry its settings.
using System.Windows.Forms;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.XtraEditors
{
    /// <summary>
    /// A multi-line text box; Properties.ReadOnly and Properties.ScrollBars apply when set.
    /// </summary>
    public class MemoEdit : TextBox
    {
        public MemoEdit()
        {
            Multiline = true;
            Properties = new MemoEditProperties(this);
        }

        public MemoEditProperties Properties { get; private set; }
    }

    /// <summary>
    /// The memo editor's settings, passed on to its text box.
    /// </summary>
    public class MemoEditProperties : RepositoryItem
    {
        private readonly TextBox owner;

        public MemoEditProperties(TextBox owner)
        {
            this.owner = owner;
        }

        public bool ReadOnly
        {
            get { return owner.ReadOnly; }
            set { owner.ReadOnly = value; }
        }

        public ScrollBars ScrollBars
        {
            get { return owner.ScrollBars; }
            set { owner.ScrollBars = value; }
        }
    }
}
