using System;
using System.Globalization;
using System.Windows.Forms;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.UI.Implementation.CommonControls
{
    /// <summary>
    /// Edits a date and time attribute with a date picker.
    /// </summary>
    public class DateEditorControl : UserControl, ISelmevexCustomAttributeEditor
    {
        private readonly DateTimePicker picker = new DateTimePicker();

        public DateEditorControl()
        {
            picker.Format = DateTimePickerFormat.Custom;
            picker.CustomFormat = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + " " + CultureInfo.CurrentCulture.DateTimeFormat.LongTimePattern;
            picker.Dock = DockStyle.Top;
            Controls.Add(picker);
            Size = new System.Drawing.Size(260, 28);
        }

        /// <summary>
        /// A DateTime; text is read as a date in the invariant culture, and a value that is neither
        /// leaves the picker at the present time.
        /// </summary>
        public object AttributeValue
        {
            get { return picker.Value; }
            set
            {
                DateTime date;
                if (value is DateTime)
                {
                    picker.Value = (DateTime)value;
                }
                else if (DateTime.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                {
                    picker.Value = date;
                }
                else
                {
                    picker.Value = DateTime.Now;
                }
            }
        }

        public bool IsReadOnly
        {
            get { return !picker.Enabled; }
            set { picker.Enabled = !value; }
        }
    }
}
