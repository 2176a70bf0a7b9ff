using System;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>
    /// The user interface widget an attribute is shown with: one of the built-in widgets or a
    /// custom widget type.
    /// </summary>
    [Serializable]
    public class UiWidgetInfo
    {
        public UiWidgetInfo(CommonUiWidget commonWidget)
        {
            CommonWidget = commonWidget;
        }

        public UiWidgetInfo(Type customWidgetType)
        {
            CommonWidget = CommonUiWidget.None;
            CustomWidgetType = customWidgetType;
        }

        public CommonUiWidget CommonWidget { get; }

        /// <summary>
        /// The custom widget's type, or null for a built-in widget.
        /// </summary>
        public Type CustomWidgetType { get; }
    }
}
