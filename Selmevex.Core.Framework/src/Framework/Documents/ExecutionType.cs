/*
 * Lists execution kinds by name; with no explicit values, each member's number is its position in
 * the list, counting from zero.
 */
using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.Documents
{
    public enum ExecutionType
    {
        AsyncSafe,
        Asynchronous,
        BackgroundWorkerThread,
        CommandArgsNotRequired,
        DisplayErrors,
        Modifier,
        MultiThreaded,
        OffThread,
        Primary,
        Script,
        Sequential,
        TaskBasedAsync,
        Thread
    }
}
