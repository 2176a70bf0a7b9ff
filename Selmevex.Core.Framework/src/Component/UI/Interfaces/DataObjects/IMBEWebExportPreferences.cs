using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    /// <summary>
    /// The export preferences of the MBE web format: the server and its login, the published
    /// document's name, description, properties, template and attachments, and the image and
    /// callout settings of the publication.
    /// </summary>
    public interface IMBEWebExportPreferences : Selmevex.Core.Framework.Preferences.ICoreApplicationSettings
    {
        string ServerBaseUrl { get; set; }

        string ServerUsername { get; set; }

        string ServerPassword { get; set; }

        UInt16 ServerTimeout { get; set; }

        bool EnableFullCertificateValidation { get; set; }

        string DocumentName { get; set; }

        string DocumentDescription { get; set; }

        IList<NameValuePair> DocumentProperties { get; }

        string TemplateId { get; set; }

        FileAttachments Attachments { get; set; }

        System.Drawing.Color CrossSectionCapColor { get; set; }

        int MinimumPacketDownloadSizeInKilobytes { get; set; }

        bool UsePartOccurrenceColor { get; set; }

        int ImageQuality { get; set; }

        ReducedPointFont PointFont { get; set; }

        bool AppendWhenRepublishing { get; set; }

        string PopupCalloutAttributes { get; set; }

        bool PopupCalloutAssembly { get; set; }

        string XAxisLabel { get; set; }

        string YAxisLabel { get; set; }

        string ZAxisLabel { get; set; }

        UnitOfMeasurement UnitOfMeasurement { get; set; }

        bool RemoveUndesiredIllustrationLines { get; set; }

        /// <summary>Stores the preferences in the application settings.</summary>
        void Save();
    }
}
