using System;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// What an edit does to the recipe's argument ("sticker") for an entity: place it, revert it,
    /// or record it as a model operation or as arguments the user or the program produced.
    /// </summary>
    public enum EStickerType
    {
        None,
        Place,
        Revert,
        ModelOperation,
        SeeThrough,
        UserArgs,
        SyntheticArgs
    }
}
