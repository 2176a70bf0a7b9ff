/*
 * Shows an annotation's semantic data as name and value rows inside a SolidWorks PropertyManager
 * page. The constructor creates the page once, with an OK button, locked and closable by Escape,
 * and gives it one group holding one control that embeds a window handle. Show can then be called
 * for any annotation id: it closes the page, builds a WPF list bound to the addin's key/value
 * pairs for that id, hosts it in a Windows Forms ElementHost, passes the host's handle to the
 * embedded control and shows the page again.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Forms.Integration;
using Selmevex.Core.Framework.Utility;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using UserControl = System.Windows.Controls.UserControl;

namespace Selmevex.Core.Solidworks.Addin
{
    public class SemanticAnnotationDataPMPage
    {
        private IPropertyManagerPage2 swPropertyPage;
        private SemanticAnnotationDataPMPageHandler handler;
        private ISldWorks iSwApp;
        private QuasaRix userAddin;
        private IPropertyManagerPageGroup swPropertyPageGroup;
        private IPropertyManagerPageWindowFromHandle annotationPropsCtrl;

        #region "Control IDs"

        /// <summary>
        /// The group box and the embedded window control are added to the page under these two ids.
        /// </summary>
        public const int groupID = 0;
        public const int controlID = 1;

        #endregion

        #region "Constructors"

        /// <summary>
        ///     Constructor for the PropertManagerPage.
        /// </summary>
        /// <param name="addin">An instance of the QuasaRix.</param>
        public SemanticAnnotationDataPMPage(QuasaRix addin)
        {
            userAddin = addin;
            iSwApp = addin.SwApp;
            CreatePropertyManagerPage();
        }

        #endregion

        #region "Methods"

        /// <summary>
        ///     Creates the PropertyManagerPage and adds its controls.
        /// </summary>
        protected void CreatePropertyManagerPage()
        {
            // Stays -1 until CreatePropertyManagerPage writes its status. Controls are added only
            // when the page exists and the status is Okay; otherwise the group and control fields
            // stay null, and Show depends on them.
            int errors = -1;
            var options = (int)(swPropertyManagerPageOptions_e.swPropertyManagerOptions_OkayButton |
                              swPropertyManagerPageOptions_e.swPropertyManagerOptions_LockedPage |
                              swPropertyManagerPageOptions_e.swPropertyManagerOptions_CanEscapeCancel);
            handler = new SemanticAnnotationDataPMPageHandler(userAddin);
            swPropertyPage = (IPropertyManagerPage2)iSwApp.CreatePropertyManagerPage("Annotation", options, handler, ref errors);
            if (swPropertyPage != null && errors == (int)swPropertyManagerPageStatus_e.swPropertyManagerPage_Okay)
            {
                try
                {
                    AddControls();
                }
                catch (Exception e)
                {
                    // A failure while adding controls is shown to the user as a message instead of
                    // escaping the constructor.
                    iSwApp.SendMsgToUser2(e.Message, 0, 0);
                }
            }
        }

        /// <summary>
        ///     Adds the controls to the PropertyManagerPage.
        /// </summary>
        protected void AddControls()
        {
            short controlType;
            short align;
            int options = (int)(swGroupBoxOptions_e.swGroupBoxOptions_Visible | swGroupBoxOptions_e.swGroupBoxOptions_Expanded);

            swPropertyPageGroup = (IPropertyManagerPageGroup)swPropertyPage.AddGroupBox(groupID, "Properties", options);

            const int controlIDs = controlID;
            controlType = (int)swPropertyManagerPageControlType_e.swControlType_WindowFromHandle;
            align = (int)swPropertyManagerPageControlLeftAlign_e.swControlAlign_LeftEdge;
            options = (int)(swAddControlOptions_e.swControlOptions_Visible | swAddControlOptions_e.swControlOptions_Enabled);
            annotationPropsCtrl = (IPropertyManagerPageWindowFromHandle)swPropertyPageGroup.AddControl(controlIDs, controlType,
                    "Annotation Properties", align, options, "Annotation semantic data");
            annotationPropsCtrl.Height = 300;
        }

        public void Show(int annotationId)
        {
            // Closing first lets Show be called again for a different annotation while the page is
            // open; the page is refilled and shown afresh.
            swPropertyPage.Close(true);
            IEnumerable<KeyValuePair<string,string>> semanticData = userAddin.GetSemanticData(annotationId);
            SemanticDataControl semanticDataControl = new SemanticDataControl();
            // Each pair becomes one row; the two columns below bind to Key and Value, so a row
            // shows a property name and its value.
            semanticDataControl.listView1.ItemsSource = semanticData;
            GridView gridView = new GridView {ColumnHeaderToolTip = "Annotation Properties"};
            GridViewColumn column;
            column = new GridViewColumn
            {
                DisplayMemberBinding = new Binding("Key"),
                Header = "Name"
            };
            gridView.Columns.Add(column);

            column = new GridViewColumn
            {
                DisplayMemberBinding = new Binding("Value"),
                Header = "Value",
            };
            gridView.Columns.Add(column);
            
            semanticDataControl.listView1.View = gridView;

            // ElementHost wraps the WPF control in a Windows Forms control that has a native
            // window handle the page can embed; reading Handle creates that handle if it does not
            // exist yet.
            ElementHost host = new ElementHost {Child = semanticDataControl};

            // The handle goes through the 32-bit or the 64-bit setter depending on the operating
            // system, matching the width of the handle value passed.
            if (!OperatingSystemSpecific.Is64BitOperatingSystem)
            {
                annotationPropsCtrl.SetWindowHandle(host.Handle.ToInt32());
            }
            else
            {
                annotationPropsCtrl.SetWindowHandlex64(host.Handle.ToInt64());
            }

            swPropertyPage.Show2(0);
        }
    }

    #endregion
}
