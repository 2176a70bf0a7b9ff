/*
 * Turns a PageEnum value into a newly created page for XAML bindings. The constructor maps each
 * enum member to a same-named class beside BasePage. Convert instantiates the mapped type.
 * ProvideValue hands every markup use one shared static instance.
 */
using System;
using System.Collections.Generic;
using System.Windows.Data;
using System.Windows.Markup;
using System.Globalization;

namespace ACSConfig.Pages
{
    public class PageEnumToPageConverter : MarkupExtension, IValueConverter
    {
        /// <summary>
        /// Shared instance returned by ProvideValue, so markup uses bind through one converter and
        /// its map.
        /// </summary>
        static PageEnumToPageConverter mConverter;

        static PageEnumToPageConverter()
        {
            mConverter = new PageEnumToPageConverter();
        }

        public PageEnumToPageConverter()
        {
            foreach (PageEnum pageEnum in Enum.GetValues(typeof(PageEnum)))
            {
                // Swaps the last name segment, so ACSConfig.Pages.BasePage becomes
                // ACSConfig.Pages.Success; members with no such class stay unmapped.
                var pageType = Type.GetType(typeof(BasePage).FullName.Replace("BasePage", pageEnum.ToString()));
                if (pageType != null)
                {
                    mPageEnumToXamlPageTypeMap[pageEnum] = pageType;
                }
            }
        }

        #region IValueConverter members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var pageEnum = (PageEnum)value;

            BasePage page = null;

            Type pageType = null;
            // An unmapped value leaves pageType null, so the binding receives null and no page.
            mPageEnumToXamlPageTypeMap.TryGetValue(pageEnum, out pageType);
            if (pageType != null)
            {
                page = Activator.CreateInstance(pageType) as BasePage;
                page.PageEnum = pageEnum;
            }

            return page;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return mConverter;
        }

        Dictionary<PageEnum, Type> mPageEnumToXamlPageTypeMap = new Dictionary<PageEnum, Type>();

    }
}
