/*
 * Holds the state behind an object type's attribute grid: the editor rows, the delete list,
 * selection and editing flags, and the commands and callbacks the view binds to. Every settable
 * state property stores its value and then raises PropertyChanged under its own name. Rows are
 * rebuilt by calling ClearRows and then AddEditorRow once per attribute. When the view reports an
 * edit through OnValueEdited, the matching row is updated and marked modified, and
 * AttributeModified passes the field name and value on to whoever listens.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Linq;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>
    /// The attribute inspector of one object type: its attribute rows, the delete list and the editing state the attributes tab controller drives.
    /// </summary>
    public class AttributeViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields for the notifying properties below; only their setters assign them, so
        /// each change reaches bound views.
        /// </summary>
        private string selectedDeleteAttributesActionType;
        private string addToListText;
        private string allowTypingForFieldName;
        private string selectedFieldName;
        private bool needsUpdate;
        private DisplayedAttribute selectedAttribute;
        private string editableAttributeName;
        private int topDisplayedRowIndex;

        /// <summary>
        /// Only the id and display name are set here; Rows and DeleteList start empty, and the
        /// commands and callbacks stay null until something assigns them.
        /// </summary>
        public AttributeViewModel(Guid objectTypeId, string objectTypeDisplayName)
        {
            ObjectTypeId = objectTypeId;
            ObjectTypeDisplayName = objectTypeDisplayName;
        }

        /// <summary>Raised with the row's field name and the new value when the user edits a value.</summary>
        public event Action<string, object> AttributeModified;

        /// <summary>The id of the object type whose attributes are shown.</summary>
        public Guid ObjectTypeId { get; private set; }

        public string ObjectTypeDisplayName { get; private set; }

        /// <summary>The rows shown, in order.</summary>
        public ObservableCollection<AttributeEditorRow> Rows { get; } = new ObservableCollection<AttributeEditorRow>();

        /// <summary>The attributes listed for deletion (or for keeping).</summary>
        public ObservableCollection<DisplayedAttribute> DeleteList { get; } = new ObservableCollection<DisplayedAttribute>();

        /// <summary>
        /// Nothing in this class adds to this list.
        /// </summary>
        public ObservableCollection<string> DeleteAttributesActionTypes { get; } = new ObservableCollection<string>();

        public System.Windows.Input.ICommand AllowTypingCommand { get; set; }

        /// <summary>Applies the edited values.</summary>
        public System.Windows.Input.ICommand AcceptChangesCommand { get; set; }

        /// <summary>Drops the edited values.</summary>
        public System.Windows.Input.ICommand ClearAllChangesCommand { get; set; }

        /// <summary>
        /// Nothing in this class invokes these callbacks, so a caller must check them for null
        /// before use.
        /// </summary>
        public Action AddToDeleteList { get; set; }

        public Action<DisplayedAttribute> RemoveAttributeFromAttributesList { get; set; }

        /// <summary>Set by the view: keeps the grid's scroll position over a rebuild of the rows.</summary>
        public Action PreserveScrollInfo { get; set; }

        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even when the value is unchanged,
        /// so bound views refresh each time.
        /// </summary>
        public string SelectedDeleteAttributesActionType
        {
            get { return selectedDeleteAttributesActionType; }
            set
            {
                selectedDeleteAttributesActionType = value;
                OnPropertyChanged();
            }
        }

        public string AddToListText
        {
            get { return addToListText; }
            set
            {
                addToListText = value;
                OnPropertyChanged();
            }
        }

        /// <summary>The row whose list editor is replaced by a text editor.</summary>
        public string AllowTypingForFieldName
        {
            get { return allowTypingForFieldName; }
            set
            {
                allowTypingForFieldName = value;
                OnPropertyChanged();
            }
        }

        /// <summary>The field name of the selected row.</summary>
        public string SelectedFieldName
        {
            get { return selectedFieldName; }
            set
            {
                selectedFieldName = value;
                OnPropertyChanged();
            }
        }

        public bool NeedsUpdate
        {
            get { return needsUpdate; }
            set
            {
                needsUpdate = value;
                OnPropertyChanged();
            }
        }

        public DisplayedAttribute SelectedAttribute
        {
            get { return selectedAttribute; }
            set
            {
                selectedAttribute = value;
                OnPropertyChanged();
            }
        }

        public string EditableAttributeName
        {
            get { return editableAttributeName; }
            set
            {
                editableAttributeName = value;
                OnPropertyChanged();
            }
        }

        public int TopDisplayedRowIndex
        {
            get { return topDisplayedRowIndex; }
            set
            {
                topDisplayedRowIndex = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Rows appear in the order AddEditorRow is called after this.
        /// </summary>
        public void ClearRows()
        {
            Rows.Clear();
        }

        public void AddEditorRow(string connectorName, string attributeFieldName, string shortAttributeName, string fieldName,
            SelmevexSpecialEditorType editorType, bool isReadOnly, decimal? minValue, decimal? maxValue, Type dataType,
            bool isModified, IList<object> enumeratedValues, bool isDeleted, object displayedValue, System.Windows.Input.ICommand editCommand)
        {
            // Values are stored as given: nothing checks displayedValue against minValue, maxValue
            // or enumeratedValues, or against dataType.
            Rows.Add(new AttributeEditorRow
            {
                ConnectorName = connectorName,
                AttributeFieldName = attributeFieldName,
                ShortAttributeName = shortAttributeName,
                FieldName = fieldName,
                EditorType = editorType,
                IsReadOnly = isReadOnly,
                MinValue = minValue,
                MaxValue = maxValue,
                DataType = dataType,
                IsModified = isModified,
                EnumeratedValues = enumeratedValues,
                IsDeleted = isDeleted,
                DisplayedValue = displayedValue,
                EditCommand = editCommand,
            });
        }

        /// <summary>The view reports a value the user typed or picked for a row.</summary>
        public void OnValueEdited(string fieldName, object value)
        {
            // Takes the first row whose FieldName is equal by ordinal comparison; if two rows
            // share a field name, later ones never receive edits. A null fieldName matches a row
            // whose FieldName is null.
            var row = Rows.FirstOrDefault(r => r.FieldName == fieldName);
            // An unknown field name or a read-only row drops the edit silently: DisplayedValue and
            // IsModified stay as they were and no event is raised.
            if (row == null || row.IsReadOnly)
            {
                return;
            }

            // The row is updated before the event fires, so handlers already see the new value and
            // IsModified set to true.
            row.DisplayedValue = value;
            row.IsModified = true;
            AttributeModified?.Invoke(fieldName, value);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the name of the calling property, so the setter of NeedsUpdate
        /// raises the event with "NeedsUpdate".
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
