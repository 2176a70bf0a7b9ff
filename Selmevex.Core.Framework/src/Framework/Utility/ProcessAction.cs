namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// What the process controller does with a process tool.
    /// </summary>
    public enum ProcessAction
    {
        StartProcess,
        RemoveFromTheProcessViewer
    }
}
