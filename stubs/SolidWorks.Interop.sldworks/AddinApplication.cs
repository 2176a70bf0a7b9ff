// Stand-in for the CAD system's application, the part an add-in sees (ISldWorks / SldWorks): its
// callback object and command manager, the file-open items it adds, its property-manager pages,
// messages to the user, the application's events, and the commands the user runs. The stand-in's
// host (a test or the example playing the user) loads the add-in (LoadAddin), calls its commands by
// their callback names (CallAddin); the user takes each message's default answer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SolidWorks.Interop.swpublished;

namespace SolidWorks.Interop.sldworks
{
    public partial interface ISldWorks
    {
        ModelDoc2 IActiveDoc2 { get; }
        bool SetAddinCallbackInfo(int moduleHandle, object addinCallbacks, int cookie);
        ICommandManager GetCommandManager(int cookie);
        bool AddFileOpenItem2(int cookie, string methodName, string description, string extension);
        int SendMsgToUser2(string message, int icon, int buttons);
        object CreatePropertyManagerPage(string title, int options, object handler, ref int errors);
        object GetFirstDocument();
    }

    public partial interface SldWorks
    {
        event DSldWorksEvents_ActiveDocChangeNotifyEventHandler ActiveDocChangeNotify;
        event DSldWorksEvents_ActiveModelDocChangeNotifyEventHandler ActiveModelDocChangeNotify;
        event DSldWorksEvents_DocumentLoadNotify2EventHandler DocumentLoadNotify2;
        event DSldWorksEvents_CommandOpenPreNotifyEventHandler CommandOpenPreNotify;
        event DSldWorksEvents_CommandCloseNotifyEventHandler CommandCloseNotify;
    }

    /// <summary>A message the application showed the user.</summary>
    public class SwUserMessage
    {
        public string Text { get; set; }
    }

    public partial class SldWorksClass
    {
        private readonly Dictionary<int, object> addinCallbacks = new Dictionary<int, object>();
        private readonly Dictionary<int, SwCommandManager> commandManagers = new Dictionary<int, SwCommandManager>();
        private int nextCookie;

        public event DSldWorksEvents_ActiveDocChangeNotifyEventHandler ActiveDocChangeNotify;
        public event DSldWorksEvents_ActiveModelDocChangeNotifyEventHandler ActiveModelDocChangeNotify;
        public event DSldWorksEvents_DocumentLoadNotify2EventHandler DocumentLoadNotify2;
        public event DSldWorksEvents_CommandOpenPreNotifyEventHandler CommandOpenPreNotify;
        public event DSldWorksEvents_CommandCloseNotifyEventHandler CommandCloseNotify;

        /// <summary>The messages shown to the user, in order.</summary>
        public List<SwUserMessage> Messages { get; } = new List<SwUserMessage>();

        /// <summary>The file-open items added: extension to (cookie, method, description).</summary>
        public Dictionary<string, Tuple<int, string, string>> FileOpenItems { get; } = new Dictionary<string, Tuple<int, string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The property-manager pages created.</summary>
        public List<SwPropertyManagerPage> PropertyManagerPages { get; } = new List<SwPropertyManagerPage>();

        public ModelDoc2 IActiveDoc2 => (ModelDoc2)ActiveDoc;

        /// <summary>Loads an add-in: gives it a cookie and calls its ConnectToSW.</summary>
        public int LoadAddin(ISwAddin addin)
        {
            int cookie = ++nextCookie;
            addinCallbacks[cookie] = addin;
            if (!addin.ConnectToSW(this, cookie))
            {
                addinCallbacks.Remove(cookie);
                return 0;
            }
            return cookie;
        }

        /// <summary>Unloads an add-in: calls its DisconnectFromSW.</summary>
        public bool UnloadAddin(int cookie)
        {
            if (!addinCallbacks.TryGetValue(cookie, out object addin))
            {
                return false;
            }
            bool done = ((ISwAddin)addin).DisconnectFromSW();
            addinCallbacks.Remove(cookie);
            commandManagers.Remove(cookie);
            return done;
        }

        public bool SetAddinCallbackInfo(int moduleHandle, object addinCallbacks, int cookie)
        {
            this.addinCallbacks[cookie] = addinCallbacks;
            return true;
        }

        public ICommandManager GetCommandManager(int cookie)
        {
            if (!commandManagers.TryGetValue(cookie, out SwCommandManager manager))
            {
                manager = new SwCommandManager();
                commandManagers.Add(cookie, manager);
            }
            return manager;
        }

        /// <summary>The command manager of an add-in (null when it has none).</summary>
        public SwCommandManager CommandManagerOf(int cookie) => commandManagers.TryGetValue(cookie, out SwCommandManager manager) ? manager : null;

        /// <summary>
        /// Calls a public method of an add-in's callback object by name, as the application calls
        /// a command's callback, its enable method or a file-open item's method.
        /// </summary>
        public object CallAddin(int cookie, string methodName, params object[] arguments)
        {
            if (!addinCallbacks.TryGetValue(cookie, out object callbacks))
            {
                throw new ArgumentException("No add-in has the cookie " + cookie + ".", nameof(cookie));
            }
            var method = callbacks.GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.Instance, null,
                arguments.Select(a => a?.GetType() ?? typeof(object)).ToArray(), null);
            if (method == null)
            {
                throw new MissingMethodException(callbacks.GetType().FullName, methodName);
            }
            try
            {
                return method.Invoke(callbacks, arguments);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                throw e.InnerException;
            }
        }

        /// <summary>Whether a command of an add-in is enabled now: its enable method returns 1 (a command without one is).</summary>
        public bool IsCommandEnabled(int cookie, string callbackFunction)
        {
            var item = CommandManagerOf(cookie)?.Commands.FirstOrDefault(c => c.CallbackFunction == callbackFunction);
            if (item == null)
            {
                return false;
            }
            return string.IsNullOrEmpty(item.EnableMethod) || Convert.ToInt32(CallAddin(cookie, item.EnableMethod)) == 1;
        }

        /// <summary>Opens a file through the add-in's file-open item for its extension; false when none handles it.</summary>
        public bool OpenWithAddin(string fileName)
        {
            string extension = System.IO.Path.GetExtension(fileName).TrimStart('.');
            if (!FileOpenItems.TryGetValue(extension, out var item))
            {
                return false;
            }
            CallAddin(item.Item1, item.Item2, fileName);
            return true;
        }

        public bool AddFileOpenItem2(int cookie, string methodName, string description, string extension)
        {
            FileOpenItems[extension] = Tuple.Create(cookie, methodName, description);
            return true;
        }

        /// <summary>
        /// Shows a message (written to the console) and returns the user's reply (swMessageBoxResult_e):
        /// OK for a message, No for a yes/no or yes/no/cancel question and Cancel for the others.
        /// </summary>
        public int SendMsgToUser2(string message, int icon, int buttons)
        {
            Messages.Add(new SwUserMessage { Text = message });
            Console.WriteLine("[message] " + message);
            return buttons == 2 ? 4 : buttons == 5 || buttons == 6 ? 3 : 7;
        }

        /// <summary>A new page with the add-in's handler; errors is 0 (swPropertyManagerPage_Okay), or 1 without a handler.</summary>
        public object CreatePropertyManagerPage(string title, int options, object handler, ref int errors)
        {
            if (!(handler is PropertyManagerPage2Handler9 pageHandler))
            {
                errors = 1;
                return null;
            }
            errors = 0;
            var page = new SwPropertyManagerPage(title, pageHandler);
            PropertyManagerPages.Add(page);
            return page;
        }

        public object GetFirstDocument() => documents.FirstOrDefault();

        /// <summary>The document after one in the list of open documents.</summary>
        internal object NextDocument(SwDocument document)
        {
            int index = documents.IndexOf(document);
            return index >= 0 && index + 1 < documents.Count ? documents[index + 1] : null;
        }

        /// <summary>
        /// Runs a command of the user interface (by its command id): the add-ins hear
        /// CommandOpenPreNotify first (a non-zero answer cancels the command), then command does
        /// its work and they hear CommandCloseNotify. Returns whether the command ran.
        /// </summary>
        public bool RunCommand(int commandId, string newTitle, Action command)
        {
            if (CommandOpenPreNotify != null)
            {
                foreach (DSldWorksEvents_CommandOpenPreNotifyEventHandler handler in CommandOpenPreNotify.GetInvocationList())
                {
                    if (handler(commandId, 0) != 0)
                    {
                        return false;
                    }
                }
            }
            command?.Invoke();
            CommandCloseNotify?.Invoke(commandId, 0);
            return true;
        }

        /// <summary>Makes a document the active one, telling the add-ins when it changes.</summary>
        internal void SetActiveDocument(SwDocument document)
        {
            if (ReferenceEquals(active, document))
            {
                return;
            }
            active = document;
            if (document == null)
            {
                return;
            }
            ActiveDocChangeNotify?.Invoke();
            ActiveModelDocChangeNotify?.Invoke();
        }

        /// <summary>Tells the add-ins a document was loaded.</summary>
        internal void DocumentLoaded(SwDocument document)
        {
            DocumentLoadNotify2?.Invoke(document.GetTitle(), document.PathName);
        }
    }
}
