/*
 * Builds the XML recipe text for a CAD conversion pipeline in two directions: a SOLIDWORKS model
 * to a 3D PDF, and a 3D PDF back to a SOLIDWORKS model. Each recipe is a fixed XML document with
 * numbered placeholders, filled by string.Format under the invariant culture after path values
 * pass through XmlEncode. For PDF export, BuildAttachedAndEmbeddedFiles walks the section list
 * once, using AppendToFiles to grow two "|?|"-joined lists. The same list is then scanned twice
 * more to set the title-block and bill-of-materials flags. GetFacetAngle and GetColorString turn
 * the quality enum and the background color into option text. No state is shared between calls, so
 * the public methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Xml;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Solidworks.Addin
{
    /// <summary>
    /// Static helpers with no fields. Each public method returns a complete recipe string and
    /// writes no file itself; running the recipe is left to the caller.
    /// </summary>
    public static class RecipeCreator
    {
        /// <summary>
        /// Formatted into the PmiScope, AttributesScope and SupplementalGeometryScope options by
        /// enum name. For example, Scope.TopLevel becomes the text "TopLevel", so renaming a member
        /// changes the recipe text.
        /// </summary>
        public enum Scope { TopLevel, All, None }
        /// <summary>
        /// Never written into a recipe directly: GetFacetAngle turns it into the AngleTolerance
        /// number.
        /// </summary>
        public enum Quality { None, Low, Medium, High }

        #region Export from Solidworks to Pdf

        /// <summary>
        /// Placeholders {0}-{16} are filled by position in the template overload of
        /// CreateExportRecipe; the TemplateSettings value is itself escaped XML inside an
        /// attribute, so its fields need double encoding. Literal braces would need doubling for
        /// string.Format.
        /// </summary>
        private const string ExportRecipe_WithPdfTemplate = @"<?xml version=""1.0""?>
<CaxFileFormat xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">
  <Version>4.5.56.8280</Version>
  <FingerprintCatalog />
  <CommandList>
    <CoreCommand>
      <CommandName>ImportCmd</CommandName>
      <CommandArgsList>
        <ID>{0}</ID>
        <Description>{0}</Description>
        <SpecifiedFormatId>d872e14e-27cb-40df-9ae9-4549dc703cb5 (SolidWorksAdvancedFileFormat)</SpecifiedFormatId>
        <Options>
          <Option Key=""Selmevex.Core.CadAdapter.Import.PmiScope"" Type=""S"">{1}</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Import.AttributesScope"" Type=""S"">{2}</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Import.SupplementalGeometryScope"" Type=""S"">{3}</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Import.GeneratePdfForTitleBlock"" Type=""B"">{13}</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Import.GeneratePdfForBillOfMaterials"" Type=""B"">{14}</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Import.FitViewsToVisibleGDT"" Type=""B"">{15}</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Import.AngleTolerance"" Type=""F"">{4}</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Import.ChordHeight"" Type=""F"">0</Option>
        </Options>
        <SuppressedAttributes />
        <ActionId>502</ActionId>
      </CommandArgsList>
    </CoreCommand>
    <CoreCommand>
      <CommandName>ExportCmd</CommandName>
      <CommandArgsList>
        <ID>{5}</ID>
        <Description>{5}</Description>
        <SpecifiedFormatId>cde4b88c-b23e-4ccf-932c-0856f398ccf8 (PdfFileFormat)</SpecifiedFormatId>
        <Options>
          <Option Key=""Selmevex.Core.CadAdapter.Export.Pdf.TemplateSettings"" Type=""S"">&lt;OptionValue AssemblyQualifiedName=""Selmevex.Core.Component.Cad.Implementation.Formats.PdfTemplateSettings, PdfFormat, Version=4.0.3.6214, Culture=neutral, PublicKeyToken=null""&gt;&lt;TemplateFile&gt;{6}&lt;/TemplateFile&gt;&lt;JavaScriptFile /&gt;&lt;Bindings EmbedXml=""False"" EmbedViewImages=""False"" ViewImageHeight=""0"" ViewImageWidth=""0"" ViewImageBackgroundColor=""-1"" AttachedFiles=""{7}"" EmbeddedFiles=""{8}"" /&gt;&lt;/OptionValue&gt;</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Export.Pdf.ToolbarVisible"" Type=""B"">{9}</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Export.Pdf.CreateAttributeXmlFile"" Type=""B"">False</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Export.Pdf.CreateJsFileForAnimation"" Type=""B"">True</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Export.Pdf.LengthUnit"" Type=""S"">{10}</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Export.Pdf.FpsForAnimation"" Type=""I"">30</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Export.Pdf.IncludeGdtToFaceAssociation"" Type=""B"">True</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Export.Pdf.SceneBackgroundColor"" Type=""C"">{11}</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Export.Pdf.IncludeBrepWithUserDefinedMesh"" Type=""B"">{12}</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Export.Pdf.OptimizeForReader11"" Type=""B"">{16}</Option>
        </Options>
        <SuppressedAttributes />
        <ActionId>503</ActionId>
      </CommandArgsList>
    </CoreCommand>
  </CommandList>
</CaxFileFormat>";

        /// <summary>
        /// Same recipe without a template: TemplateFile is empty and every later placeholder shifts
        /// down by one ({6}-{15}), so argument order differs from the template overload.
        /// </summary>
        private const string ExportRecipe_WithBasicPdf = @"<?xml version=""1.0""?>
<CaxFileFormat xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">
  <Version>4.5.56.8280</Version>
  <FingerprintCatalog />
  <CommandList>
    <CoreCommand>
      <CommandName>ImportCmd</CommandName>
      <CommandArgsList>
        <ID>{0}</ID>
        <Description>{0}</Description>
        <SpecifiedFormatId>d872e14e-27cb-40df-9ae9-4549dc703cb5 (SolidWorksAdvancedFileFormat)</SpecifiedFormatId>
        <Options>
          <Option Key=""Selmevex.Core.CadAdapter.Import.PmiScope"" Type=""S"">{1}</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Import.AttributesScope"" Type=""S"">{2}</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Import.SupplementalGeometryScope"" Type=""S"">{3}</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Import.GeneratePdfForTitleBlock"" Type=""B"">{12}</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Import.GeneratePdfForBillOfMaterials"" Type=""B"">{13}</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Import.FitViewsToVisibleGDT"" Type=""B"">{14}</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Import.AngleTolerance"" Type=""F"">{4}</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Import.ChordHeight"" Type=""F"">0</Option>
        </Options>
        <SuppressedAttributes />
        <ActionId>502</ActionId>
      </CommandArgsList>
    </CoreCommand>
    <CoreCommand>
      <CommandName>ExportCmd</CommandName>
      <CommandArgsList>
        <ID>{5}</ID>
        <Description>{5}</Description>
        <SpecifiedFormatId>cde4b88c-b23e-4ccf-932c-0856f398ccf8 (PdfFileFormat)</SpecifiedFormatId>
        <Options>
          <Option Key=""Selmevex.Core.CadAdapter.Export.Pdf.TemplateSettings"" Type=""S"">&lt;OptionValue AssemblyQualifiedName=""Selmevex.Core.Component.Cad.Implementation.Formats.PdfTemplateSettings, PdfFormat, Version=4.0.3.6214, Culture=neutral, PublicKeyToken=null""&gt;&lt;TemplateFile /&gt;&lt;JavaScriptFile /&gt;&lt;Bindings EmbedXml=""False"" EmbedViewImages=""False"" ViewImageHeight=""0"" ViewImageWidth=""0"" ViewImageBackgroundColor=""-1"" AttachedFiles=""{6}"" EmbeddedFiles=""{7}"" /&gt;&lt;/OptionValue&gt;</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Export.Pdf.ToolbarVisible"" Type=""B"">{8}</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Export.Pdf.CreateAttributeXmlFile"" Type=""B"">False</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Export.Pdf.CreateJsFileForAnimation"" Type=""B"">True</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Export.Pdf.LengthUnit"" Type=""S"">{9}</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Export.Pdf.FpsForAnimation"" Type=""I"">30</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Export.Pdf.IncludeGdtToFaceAssociation"" Type=""B"">True</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Export.Pdf.SceneBackgroundColor"" Type=""C"">{10}</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Export.Pdf.IncludeBrepWithUserDefinedMesh"" Type=""B"">{11}</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Export.Pdf.OptimizeForReader11"" Type=""B"">{15}</Option>
        </Options>
        <SuppressedAttributes />
        <ActionId>503</ActionId>
      </CommandArgsList>
    </CoreCommand>
  </CommandList>
</CaxFileFormat>";

        /// <summary>
        /// Export with a template. Argument order must match ExportRecipe_WithPdfTemplate: the
        /// TitleBlock check fills {13} (GeneratePdfForTitleBlock) and the Bom check fills {14}
        /// (GeneratePdfForBillOfMaterials), exactly as placed here.
        /// </summary>
        public static string CreateExportRecipe(
            string solidworksImportFile, Scope pmiScope, Scope attributesScope, Scope supplementalGeometryScope, bool meshDataOnly, Quality meshQuality,
            string pdfExportFile, PdfLengthUnit lengthUnit, string pdfTemplateFile, string stepFile, bool toolbarVisible, Color sceneBackgroundColor,
            bool fitViewsToVisibleGDT, bool optimizeForReader11, IEnumerable<SectionDetails> pdfSectionOrder)
        {
            // Entries are joined with "|?|"; the STEP file always comes first among attachments.
            string attachedFiles, embeddedFiles;
            // Must run before string.Format, because its out values fill placeholders {7} and {8}.
            // Trace: stepFile "m.step", then a section with Attach and Embed set and files
            // ["d.pdf"], then a special section. This gives attachedFiles "m.step|?|d.pdf" and
            // embeddedFiles "d.pdf|?|" followed by the reserved marker. Both lists are encoded
            // twice because they sit inside the escaped TemplateSettings value.
            BuildAttachedAndEmbeddedFiles(pdfSectionOrder, stepFile, out attachedFiles, out embeddedFiles);
            // Invariant culture keeps booleans as "True"/"False" and the facet angle with a dot
            // decimal separator.
            return string.Format(CultureInfo.InvariantCulture, ExportRecipe_WithPdfTemplate,
                XmlEncode(solidworksImportFile), pmiScope, attributesScope, supplementalGeometryScope, GetFacetAngle(meshQuality), XmlEncode(pdfExportFile), XmlEncode(XmlEncode(pdfTemplateFile)),
                XmlEncode(XmlEncode(attachedFiles)), XmlEncode(XmlEncode(embeddedFiles)), toolbarVisible, lengthUnit, GetColorString(sceneBackgroundColor), !meshDataOnly,
                pdfSectionOrder.Any(s => s.SectionId == PdfSectionId.TitleBlock && s.FileNames != null && s.FileNames.Count > 0),
                pdfSectionOrder.Any(s => s.SectionId == PdfSectionId.Bom && s.FileNames != null && s.FileNames.Count > 0),
                fitViewsToVisibleGDT, optimizeForReader11);
        }

        /// <summary>
        /// Export without a template; pdfSectionOrder is enumerated three times, so it must be
        /// repeatable and non-null.
        /// </summary>
        public static string CreateExportRecipe(
            string solidworksImportFile, Scope pmiScope, Scope attributesScope, Scope supplementalGeometryScope, bool meshDataOnly, Quality meshQuality,
            string pdfExportFile, PdfLengthUnit lengthUnit, string stepFile, bool toolbarVisible, Color sceneBackgroundColor, bool fitViewsToVisibleGDT, bool optimizeForReader11,
            IEnumerable<SectionDetails> pdfSectionOrder)
        {
            // No template path is produced here, because ExportRecipe_WithBasicPdf writes an empty
            // TemplateFile element itself.
            string attachedFiles, embeddedFiles;
            // The lists become placeholders {6} and {7}. The two flag arguments that follow are
            // true only when a section with that id has a non-null, non-empty FileNames list. A
            // section's Attach, Embed and IsSpecial values play no part in those flags, so a title
            // block that is neither attached nor embedded still turns GeneratePdfForTitleBlock on.
            BuildAttachedAndEmbeddedFiles(pdfSectionOrder, stepFile, out attachedFiles, out embeddedFiles);
            // Argument order follows ExportRecipe_WithBasicPdf, one slot shorter than the template
            // recipe.
            return string.Format(CultureInfo.InvariantCulture, ExportRecipe_WithBasicPdf,
                XmlEncode(solidworksImportFile), pmiScope, attributesScope, supplementalGeometryScope, GetFacetAngle(meshQuality), XmlEncode(pdfExportFile),
                XmlEncode(XmlEncode(attachedFiles)), XmlEncode(XmlEncode(embeddedFiles)), toolbarVisible, lengthUnit, GetColorString(sceneBackgroundColor), !meshDataOnly,
                pdfSectionOrder.Any(s => s.SectionId == PdfSectionId.TitleBlock && s.FileNames != null && s.FileNames.Count > 0),
                pdfSectionOrder.Any(s => s.SectionId == PdfSectionId.Bom && s.FileNames != null && s.FileNames.Count > 0),
                fitViewsToVisibleGDT, optimizeForReader11);
        }

        /// <summary>
        /// Walks sections in the given order, so attachment and embedding order follows
        /// pdfSectionOrder.
        /// </summary>
        private static void BuildAttachedAndEmbeddedFiles(IEnumerable<SectionDetails> pdfSectionOrder, string stepFile,
            out string attachedFiles, out string embeddedFiles)
        {
            // attachedFiles starts as stepFile, so a null stepFile would fail at Length in
            // AppendToFiles once a section attaches a file.
            attachedFiles = stepFile;
            // Starts empty rather than null, so the first AppendToFiles call sees Length 0 and
            // adds no leading separator.
            embeddedFiles = "";

            // A section that is neither special nor has file names adds nothing. With an empty
            // section list, attachedFiles stays equal to stepFile and embeddedFiles stays "".
            foreach (SectionDetails section in pdfSectionOrder)
            {
                // A special section contributes only the reserved marker and ignores its own file
                // names and attach/embed flags.
                if (section.IsSpecial)
                {
                    // The marker is appended once per special section, so two special sections put
                    // it in the list twice.
                    AppendToFiles(ref embeddedFiles, ReservedWords.Pdf3DAndTemplateContentFile);
                }
                else if (section.FileNames != null)
                {
                    // Files keep their order within the section. A name repeated within or across
                    // sections is appended again, not merged.
                    foreach (string fileName in section.FileNames)
                    {
                        // A file may be both attached and embedded; the two flags are checked
                        // independently.
                        if (section.Attach) AppendToFiles(ref attachedFiles, fileName);
                        // Embed set without Attach puts the file in embeddedFiles only. Attach set
                        // without Embed puts it in attachedFiles only.
                        if (section.Embed)
                        {
                            // Spreadsheet sections embed only PDF files (case-insensitive); other
                            // spreadsheet files can still be attached.
                            if (section.SectionId != PdfSectionId.Spreadsheet || fileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                            {
                                // Example: a Spreadsheet section with Embed set and files "a.xlsx"
                                // and "b.PDF" embeds only "b.PDF". For any other section id, every
                                // file is embedded.
                                AppendToFiles(ref embeddedFiles, fileName);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Separator goes only between entries: "" + "a" gives "a", then "a|?|b". An empty file
        /// name added first leaves no separator before the next one.
        /// </summary>
        private static void AppendToFiles(ref string files, string fileName)
        {
            // The check looks at the list built so far, not at the new name. So appending an empty
            // fileName to a non-empty list still adds "|?|", which leaves a trailing separator.
            if (files.Length > 0) files += "|?|";
            // Strings are immutable, so the ref parameter is how the caller's variable receives
            // the longer value.
            files += fileName;
        }

        /// <summary>
        /// Alpha is dropped; for example Color.FromArgb(255, 10, 20, 30) gives "10, 20, 30".
        /// </summary>
        private static string GetColorString(Color color)
        {
            // Each channel prints as an integer from 0 to 255 with comma-space separators, which
            // is the text given to the Type "C" SceneBackgroundColor option. Color.White, for
            // example, gives "255, 255, 255".
            return string.Format(CultureInfo.InvariantCulture, "{0}, {1}, {2}", color.R, color.G, color.B);
        }

        #endregion

        #region Import from Cad Pdf to Solidworks

        /// <summary>
        /// Imports a 3D PDF, adds the listed attributes, then exports a SOLIDWORKS model; {0} is
        /// the PDF, {1} the repair flag, {2} the output file.
        /// </summary>
        private const string ImportRecipe = @"<?xml version=""1.0""?>
<CaxFileFormat xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">
  <Version>4.0.4.6393</Version>
  <CommandList>
    <CoreCommand CommandSetName=""Selmevex Cad"">
      <CommandName>ImportCmd</CommandName>
      <CommandArgsList>
        <ID>{0}</ID>
        <Description>{0}</Description>
        <SpecifiedFormatId>cde4b88c-b23e-4ccf-932c-0856f398ccf8 (PdfFileFormat)</SpecifiedFormatId>
        <Options>
          <Option Key=""Selmevex.Core.CadAdapter.Import.PmiScope"" Type=""S"">All</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Import.IgnoreSurfaces"" Type=""B"">False</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Import.IgnoreSuppressedEntities"" Type=""B"">False</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Import.ImportGeometryType"" Type=""S"">BrepDataAsBrep</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Import.AttributesScope"" Type=""S"">All</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Import.SupplementalGeometryScope"" Type=""S"">All</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Import.RepairData"" Type=""B"">{1}</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Import.ExpandAssembliesToTree"" Type=""B"">False</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Import.DefaultPartColor.R"" Type=""F"">0.6</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Import.DefaultPartColor.G"" Type=""F"">0.6</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Import.DefaultPartColor.B"" Type=""F"">0.698039234</Option>
          <Option Key=""Selmevex.Core.CadAdapter.Import.CombineDisjointBodies"" Type=""B"">False</Option>
        </Options>
        <SuppressedAttributes />
        <ActionId>506</ActionId>
      </CommandArgsList>
    </CoreCommand>
    <CoreCommand CommandSetName=""Selmevex Cad"">
      <CommandName>AddAttributesCmd</CommandName>
      <CommandArgsList>
        <DataConnectorId>3ea54a23-d783-423d-84d5-e86348d57bc7 (StandardDataConnector)</DataConnectorId>
        <Attributes>
          <Attribute AttributeId=""b90e70a5-bc1c-451a-9da5-eb707e768352 (PublishedName)"" WorkspaceSelected=""False"" ComponentSelected=""True"" InstanceSelected=""True"" OccurrenceSelected=""False"" PmiSelected=""False"" AllowEdit=""True"" DataType=""S"" />
          <Attribute AttributeId=""d0ef5b6a-c244-437b-a046-3b070e7c7098 (OccurrenceName)"" WorkspaceSelected=""False"" ComponentSelected=""False"" InstanceSelected=""False"" OccurrenceSelected=""True"" PmiSelected=""False"" AllowEdit=""False"" DataType=""S"" />
          <Attribute AttributeId=""171e84fc-951e-4e9f-9873-7e702bdc22cf (OccurrenceDepth)"" WorkspaceSelected=""False"" ComponentSelected=""False"" InstanceSelected=""False"" OccurrenceSelected=""True"" PmiSelected=""False"" AllowEdit=""False"" DataType=""I"" />
          <Attribute AttributeId=""2d4eed95-e208-4040-a12b-287e2e53be5a (Color)"" WorkspaceSelected=""False"" ComponentSelected=""True"" InstanceSelected=""False"" OccurrenceSelected=""False"" PmiSelected=""False"" AllowEdit=""True"" DataType=""System.Drawing.Color, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a"" />
          <Attribute AttributeId=""9676355b-c3bc-41bc-b4bc-f3b15ca348bb (Layer)"" WorkspaceSelected=""False"" ComponentSelected=""True"" InstanceSelected=""False"" OccurrenceSelected=""False"" PmiSelected=""False"" AllowEdit=""True"" DataType=""S"" />
          <Attribute AttributeId=""074b7b8e-ae27-4228-b537-5850ceb8dca4 (UseCount)"" WorkspaceSelected=""False"" ComponentSelected=""True"" InstanceSelected=""False"" OccurrenceSelected=""False"" PmiSelected=""False"" AllowEdit=""False"" DataType=""I"" />
          <Attribute AttributeId=""757675e8-d09f-47f7-a537-e22a2d705b3f (SourceFileName)"" WorkspaceSelected=""False"" ComponentSelected=""True"" InstanceSelected=""True"" OccurrenceSelected=""False"" PmiSelected=""False"" AllowEdit=""False"" DataType=""S"" />
          <Attribute AttributeId=""b7beda57-6873-4ec5-ae0c-afeedac2d35a (CurrentDateTime)"" WorkspaceSelected=""True"" ComponentSelected=""False"" InstanceSelected=""False"" OccurrenceSelected=""False"" PmiSelected=""False"" AllowEdit=""False"" DataType=""T"" />
          <Attribute AttributeId=""3bb6c108-1fc4-43c1-bcf8-0a7926fff754 (ProjectDescription)"" WorkspaceSelected=""True"" ComponentSelected=""False"" InstanceSelected=""False"" OccurrenceSelected=""False"" PmiSelected=""False"" AllowEdit=""True"" DataType=""S"" />
          <Attribute AttributeId=""0a2b44a0-f97f-4046-b329-70f81833ea01 (GdtName)"" WorkspaceSelected=""False"" ComponentSelected=""False"" InstanceSelected=""False"" OccurrenceSelected=""False"" PmiSelected=""True"" AllowEdit=""True"" DataType=""S"" />
          <Attribute AttributeId=""22170464-efe7-4a73-8186-afb2addfe607 (GdtType)"" WorkspaceSelected=""False"" ComponentSelected=""False"" InstanceSelected=""False"" OccurrenceSelected=""False"" PmiSelected=""True"" AllowEdit=""True"" DataType=""S"" />
          <Attribute AttributeId=""a683f053-877d-4741-9409-a4f7b4c884f9 (SupplementalGeometryName)"" WorkspaceSelected=""False"" ComponentSelected=""False"" InstanceSelected=""False"" OccurrenceSelected=""False"" PmiSelected=""False"" AllowEdit=""True"" DataType=""S"" />
          <Attribute AttributeId=""fa07c617-072f-4648-9097-591056470fa9 (ViewName)"" WorkspaceSelected=""False"" ComponentSelected=""False"" InstanceSelected=""False"" OccurrenceSelected=""False"" PmiSelected=""False"" AllowEdit=""True"" DataType=""S"" />
          <Attribute AttributeId=""46748288-41e3-450f-b220-3886b9fb3dd6 (IsNew)"" WorkspaceSelected=""False"" ComponentSelected=""True"" InstanceSelected=""True"" OccurrenceSelected=""False"" PmiSelected=""True"" AllowEdit=""False"" DataType=""B"" />
          <Attribute AttributeId=""5fa1cfdc-f50b-441f-a8dd-1ba4e6c47ef3 (SourceCadId)"" WorkspaceSelected=""False"" ComponentSelected=""False"" InstanceSelected=""True"" OccurrenceSelected=""False"" PmiSelected=""False"" AllowEdit=""False"" DataType=""System.UInt32, mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"" />
        </Attributes>
        <Options />
        <ActionId>501</ActionId>
      </CommandArgsList>
    </CoreCommand>
    <CoreCommand CommandSetName=""Selmevex Cad"">
      <CommandName>ExportCmd</CommandName>
      <CommandArgsList>
        <ID>{2}</ID>
        <Description>{2}</Description>
        <SpecifiedFormatId>d872e14e-27cb-40df-9ae9-4549dc703cb5 (SolidWorksAdvancedFileFormat)</SpecifiedFormatId>
        <Options>
         <Option Key=""Selmevex.Core.CadAdapter.Export.RunImportDiagnostics"" Type=""B"">False</Option>
        </Options>
        <SuppressedAttributes />
        <ActionId>507</ActionId>
      </CommandArgsList>
    </CoreCommand>
  </CommandList>
</CaxFileFormat>";

        /// <summary>
        /// Paths go into element text only once, so they are single-encoded, unlike the nested
        /// template values.
        /// </summary>
        public static string CreateImportRecipe(string pdfImportFile, string parasolidExportFile, bool repairData)
        {
            // Under the invariant culture, repairData formats as "True" or "False" for the Type
            // "B" RepairData option. Every other import option, and the whole attribute list, is
            // fixed in the template and cannot be changed through this method.
            return string.Format(CultureInfo.InvariantCulture, ImportRecipe, XmlEncode(pdfImportFile), repairData, XmlEncode(parasolidExportFile));
        }

        #endregion

        /// <summary>
        /// Maps mesh quality to the AngleTolerance value: Low 1.0, Medium 0.5, High 0.25, and None
        /// or any other value 0.
        /// </summary>
        private static string GetFacetAngle(Quality meshQuality)
        {
            // Assigned on every branch, including default, so it is definitely assigned before
            // formatting.
            double angle;
            // Each step up in quality halves the tolerance, starting from 1.0 at Low.
            switch (meshQuality)
            {
                case Quality.Low:
                    angle = 1.0;
                    break;
                case Quality.Medium:
                    angle = 0.5;
                    break;
                // The highest quality gives the smallest value, 0.25.
                case Quality.High:
                    angle = 0.25;
                    break;
                // Quality.None lands here, as does a cast value outside the enum such as
                // (Quality)7. Both produce the text "0".
                default:
                    angle = 0.0;
                    break;
            }
            // Invariant formatting writes "0.5", never "0,5", whatever the user's locale.
            return angle.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Escapes text for element content by letting XmlDocument serialize it: "a&amp;b&lt;c"
        /// becomes "a&amp;amp;b&amp;lt;c". Applied twice it yields "a&amp;amp;amp;b", which
        /// survives unescaping of the outer attribute and then of the inner XML.
        /// </summary>
        private static string XmlEncode(string data)
        {
            // A fresh document is created on every call; nothing is cached or reused between
            // calls.
            var xmlDocument = new XmlDocument();
            // The wrapper element's name never appears in the result, because only its content is
            // written out.
            var xmlNode = xmlDocument.AppendChild(xmlDocument.CreateElement("xml"));
            // Setting InnerText stores the raw string as a text node. Escaping happens when the
            // node is written, not here.
            xmlNode.InnerText = data;
            using (var stringWriter = new System.IO.StringWriter())
            {
                // The text writer escapes markup characters such as & and < in the text content.
                // Calling XmlEncode a second time escapes the ampersands that the first call
                // produced.
                var xmlTextWriter = new System.Xml.XmlTextWriter(stringWriter);
                // WriteContentTo writes only the element's children, so the result is the escaped
                // text without any surrounding tags. An empty input gives an empty result.
                xmlNode.WriteContentTo(xmlTextWriter);
                // The StringWriter's text is read inside the using block, before the writer is
                // disposed.
                return stringWriter.ToString();
            }
        }
    }
}
