using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.Utility
{
    public enum ConfirmationResponse
    {
        CANCEL,
        Cancel,
        Confirm,
        NoAnswer,
        YES,
        Yes
    }
}
