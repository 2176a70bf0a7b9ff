using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.Preferences
{
    public interface IGeneralApplicationPreferences
    {
    }
}
