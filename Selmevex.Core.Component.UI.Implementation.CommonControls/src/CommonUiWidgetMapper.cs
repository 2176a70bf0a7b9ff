/*
 * Chooses the control type that displays a value from its widget info. A custom type set on the
 * info takes precedence. Otherwise the common widget value maps to one of four built-in controls,
 * and None gives null.
 */
using System;
using Selmevex.Core.Framework.DynamicObjectModel;
using System.Globalization;

namespace Selmevex.Core.Component.UI.Implementation.CommonControls
{
    public static class CommonUiWidgetMapper
    {
        public static Type GetWidgetType(UiWidgetInfo widgetInfo)
        {
            if (widgetInfo.CustomWidgetType != null)
            {
                return widgetInfo.CustomWidgetType;
            }
            else
            {
                switch (widgetInfo.CommonWidget)
                {
                    case CommonUiWidget.None:
                        return null;
                    case CommonUiWidget.TabularText:
                        return typeof(DataViewControl);
                    case CommonUiWidget.DateTimeEditor:
                        return typeof(DateEditorControl);
                    case CommonUiWidget.XmlViewer:
                        return typeof(XmlViewerControl);
					case CommonUiWidget.SimpleTreeViewer:
						return typeof(SimpleTreeViewerControl);
                    default:
                        // Any other enum value, including one with no case here, throws
                        // ArgumentOutOfRangeException naming that value.
                        throw new ArgumentOutOfRangeException("widgetInfo", string.Format(CultureInfo.CurrentCulture, "The specified common widget '{0}' does not exist.", widgetInfo.CommonWidget));
                }
            }
        }
    }
}
