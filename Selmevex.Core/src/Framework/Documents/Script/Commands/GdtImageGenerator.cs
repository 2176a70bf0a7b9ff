/*
 * Chooses how to render an image for a GDT annotation and returns null when no annotation is
 * given. An annotation goes to GdtImageGeneratorCreo when it is 3D, has any Qip location, arrow,
 * witness, extension-line end or envelope set, or is of type FILLETR or STYLIZED_CURVE. All others
 * go to GdtImageGeneratorDefault, with the same arguments passed through unchanged.
 */
namespace Selmevex.Core.Framework.Documents.Script.Commands
{
    public class GdtImageGenerator : IGdtImageGenerator
    {
        public GdtImage GenerateImage(Utility.ICameraSettings cameraSettings, float textHeightInMeters, GdtImageAnnotation gdtImageAnnotation)
        {
            if (gdtImageAnnotation != null)
            {
                ICadGdtAnnotation annotation = gdtImageAnnotation.Gdt;
                // One matching condition is enough; for example, a 2D annotation with only
                // QipEnvelope set still takes the first branch.
                if (annotation.IsAnnotation3D || 
                    annotation.QipTextLocation != null ||
                    annotation.QipArrow1Location != null || annotation.QipArrow2Location != null ||
                    annotation.QipWitness1Location != null || annotation.QipWitness2Location != null ||
                    annotation.QipZExtLineEnd1 != null || annotation.QipZExtLineEnd2 != null ||
                    annotation.QipEnvelope != null ||
                    annotation.GdtType == Utility.EGdtType.FILLETR || annotation.GdtType == Utility.EGdtType.STYLIZED_CURVE)
                {
                    GdtImageGeneratorCreo gdtImageGeneratorCreo = new GdtImageGeneratorCreo();
                    return gdtImageGeneratorCreo.GenerateImage(cameraSettings, textHeightInMeters, gdtImageAnnotation);
                }
                else
                {
                    GdtImageGeneratorDefault gdtImageGeneratorDefault = new GdtImageGeneratorDefault();
                    return gdtImageGeneratorDefault.GenerateImage(cameraSettings, textHeightInMeters, gdtImageAnnotation);
                }
            }
            return null;
        }
    }
}
