using System;
using System.Collections.Generic;

namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// The workstation's command line: <c>FILE [-export FILE]... [-option NAME=VALUE]... [-exit] [-nosaveprompt]</c>.
    /// The first plain argument is the file to open (a project, or a structure file that is
    /// imported); each -option belongs to the file named last before it.
    /// </summary>
    public class ApplicationCommandLine
    {
        public ApplicationCommandLine() : this(Environment.GetCommandLineArgs())
        {
        }

        /// <param name="args">The program's arguments, the program itself first.</param>
        public ApplicationCommandLine(string[] args)
        {
            Imports = new List<CommandlineImportExport>();
            Exports = new List<CommandlineImportExport>();
            List<KeyValuePair<string, string>> lastOptions = null;
            for (int i = 1; i < args.Length; i++)
            {
                string arg = args[i];
                if (string.Equals(arg, "-exit", StringComparison.OrdinalIgnoreCase))
                {
                    AutoExit = true;
                }
                else if (string.Equals(arg, "-nosaveprompt", StringComparison.OrdinalIgnoreCase))
                {
                    SaveProjectPromptDisabled = true;
                }
                else if (string.Equals(arg, "-export", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    lastOptions = new List<KeyValuePair<string, string>>();
                    Exports.Add(new CommandlineImportExport(args[++i], lastOptions));
                }
                else if (string.Equals(arg, "-option", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    string[] nameAndValue = args[++i].Split(new[] { '=' }, 2);
                    if (lastOptions != null && nameAndValue.Length == 2)
                    {
                        lastOptions.Add(new KeyValuePair<string, string>(nameAndValue[0], nameAndValue[1]));
                    }
                }
                else if (FileToOpen == null && !arg.StartsWith("-", StringComparison.Ordinal))
                {
                    FileToOpen = arg;
                    lastOptions = new List<KeyValuePair<string, string>>();
                    Imports.Add(new CommandlineImportExport(arg, lastOptions));
                }
            }
        }

        /// <summary>The file named first, or null.</summary>
        public string FileToOpen { get; private set; }

        /// <summary>The file to open, as an import.</summary>
        public List<CommandlineImportExport> Imports { get; private set; }

        public List<CommandlineImportExport> Exports { get; private set; }

        /// <summary>Close the program once the command line's work is done.</summary>
        public bool AutoExit { get; private set; }

        /// <summary>Close without asking to save the project.</summary>
        public bool SaveProjectPromptDisabled { get; private set; }
    }
}
