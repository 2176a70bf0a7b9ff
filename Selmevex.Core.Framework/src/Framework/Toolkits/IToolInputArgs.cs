namespace Selmevex.Core.Framework.Toolkits
{
    /// <summary>
    /// What the daemon is asked to start: which helper program, at which path.
    /// </summary>
    public interface IToolInputArgs
    {
        EProcessToExecute ProcessToExecute { get; set; }

        string AutomationProcessPath { get; set; }
    }
}
