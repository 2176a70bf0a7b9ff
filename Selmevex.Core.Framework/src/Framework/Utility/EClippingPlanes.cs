namespace Selmevex.Core.Framework.Utility
{
    /// <summary>The six planes of the box cross section, as indexes of BoxClippingPlaneInfo's arrays.</summary>
    public enum EClippingPlanes
    {
        XPlus = 0,
        XMinus = 1,
        YPlus = 2,
        YMinus = 3,
        ZPlus = 4,
        ZMinus = 5
    }
}
