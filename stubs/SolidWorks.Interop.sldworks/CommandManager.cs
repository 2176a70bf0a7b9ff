// Stand-in for the CAD system's command manager (ICommandManager, ICommandGroup, ICommandTab,
// ICommandTabBox): an add-in's command groups with their items (the add-in's callback and enable
// method names) and the tabs that show them. The application calls the add-in's methods by those
// names (SldWorksClass.CallAddin).
using System.Collections.Generic;
using System.Linq;

namespace SolidWorks.Interop.sldworks
{
    /// <summary>The command manager of an add-in.</summary>
    public interface ICommandManager
    {
        CommandGroup CreateCommandGroup2(int userId, string title, string toolTip, string hint, int position, bool ignorePreviousVersion, ref int errors);
        bool RemoveCommandGroup(int userId);
        CommandTab GetCommandTab(int documentType, string name);
        CommandTab AddCommandTab(int documentType, string name);
        bool RemoveCommandTab(CommandTab tab);
    }

    /// <summary>The command manager (the class interface).</summary>
    public interface CommandManager : ICommandManager
    {
    }

    /// <summary>A group of commands (a menu and a toolbar).</summary>
    public interface ICommandGroup
    {
        string LargeIconList { get; set; }
        string SmallIconList { get; set; }
        string LargeMainIcon { get; set; }
        string SmallMainIcon { get; set; }
        bool HasToolbar { get; set; }
        bool HasMenu { get; set; }
        int ToolbarId { get; }
        int AddCommandItem2(string name, int position, string hintString, string toolTip, int imageListIndex, string callbackFunction, string enableMethod, int userId, int menuTBOption);
        bool Activate();
        int get_CommandID(int index);
    }

    /// <summary>A group of commands (the class interface).</summary>
    public interface CommandGroup : ICommandGroup
    {
    }

    /// <summary>A tab of the command bar for one document type.</summary>
    public interface ICommandTab
    {
        string Name { get; }
        object AddCommandTabBox();
    }

    /// <summary>A tab (the class interface).</summary>
    public interface CommandTab : ICommandTab
    {
    }

    /// <summary>A box of command buttons on a tab.</summary>
    public interface ICommandTabBox
    {
        bool AddCommands(object commandIds, object textType);
    }

    /// <summary>One command of a group.</summary>
    public class SwCommandItem
    {
        public string Name { get; set; }
        public string CallbackFunction { get; set; }
        public string EnableMethod { get; set; }
        public int UserId { get; set; }
        public int CommandId { get; set; }
    }

    /// <summary>The command manager of the stand-in.</summary>
    public class SwCommandManager : CommandManager
    {
        private int nextCommandId = 1000;

        public List<SwCommandGroup> Groups { get; } = new List<SwCommandGroup>();

        public List<SwCommandTab> Tabs { get; } = new List<SwCommandTab>();

        /// <summary>All commands of the active groups.</summary>
        public IEnumerable<SwCommandItem> Commands => Groups.Where(g => g.Active).SelectMany(g => g.Items);

        /// <summary>A new group; errors is 0, or swCreateCommandGroupError_Unknown (1) when the id is taken.</summary>
        public CommandGroup CreateCommandGroup2(int userId, string title, string toolTip, string hint, int position, bool ignorePreviousVersion, ref int errors)
        {
            var existing = Groups.FirstOrDefault(g => g.UserId == userId);
            if (existing != null && !ignorePreviousVersion)
            {
                errors = 1;
                return existing;
            }
            Groups.Remove(existing);
            errors = 0;
            var group = new SwCommandGroup(userId, title, () => nextCommandId++);
            Groups.Add(group);
            return group;
        }

        public bool RemoveCommandGroup(int userId) => Groups.RemoveAll(g => g.UserId == userId) > 0;

        public CommandTab GetCommandTab(int documentType, string name) => Tabs.FirstOrDefault(t => t.DocumentType == documentType && t.Name == name);

        public CommandTab AddCommandTab(int documentType, string name)
        {
            var tab = new SwCommandTab(documentType, name);
            Tabs.Add(tab);
            return tab;
        }

        public bool RemoveCommandTab(CommandTab tab) => tab != null && Tabs.Remove((SwCommandTab)tab);
    }

    /// <summary>A command group of the stand-in.</summary>
    public class SwCommandGroup : CommandGroup
    {
        private readonly System.Func<int> newCommandId;

        public SwCommandGroup(int userId, string title, System.Func<int> newCommandId)
        {
            UserId = userId;
            Title = title;
            this.newCommandId = newCommandId;
        }

        public int UserId { get; }
        public string Title { get; }
        public bool Active { get; private set; }
        public List<SwCommandItem> Items { get; } = new List<SwCommandItem>();
        public string LargeIconList { get; set; }
        public string SmallIconList { get; set; }
        public string LargeMainIcon { get; set; }
        public string SmallMainIcon { get; set; }
        public bool HasToolbar { get; set; }
        public bool HasMenu { get; set; }

        /// <summary>The toolbar's id once the group is active (its user id), else 0.</summary>
        public int ToolbarId => Active ? UserId : 0;

        /// <summary>Adds an item (at the end when position is -1) and returns its index.</summary>
        public int AddCommandItem2(string name, int position, string hintString, string toolTip, int imageListIndex, string callbackFunction, string enableMethod, int userId, int menuTBOption)
        {
            var item = new SwCommandItem { Name = name, CallbackFunction = callbackFunction, EnableMethod = enableMethod, UserId = userId };
            if (position < 0 || position > Items.Count)
            {
                Items.Add(item);
            }
            else
            {
                Items.Insert(position, item);
            }
            return Items.IndexOf(item);
        }

        /// <summary>Makes the group's commands available; each item gets its command id.</summary>
        public bool Activate()
        {
            foreach (var item in Items.Where(i => i.CommandId == 0))
            {
                item.CommandId = newCommandId();
            }
            Active = true;
            return true;
        }

        /// <summary>The command id of an item; 0 before the group is active.</summary>
        public int get_CommandID(int index) => index >= 0 && index < Items.Count ? Items[index].CommandId : 0;
    }

    /// <summary>A tab of the stand-in.</summary>
    public class SwCommandTab : CommandTab, ICommandTabBox
    {
        public SwCommandTab(int documentType, string name)
        {
            DocumentType = documentType;
            Name = name;
        }

        public int DocumentType { get; }
        public string Name { get; }

        /// <summary>The command ids shown on the tab.</summary>
        public List<int> CommandIds { get; } = new List<int>();

        public object AddCommandTabBox() => this;

        public bool AddCommands(object commandIds, object textType)
        {
            CommandIds.AddRange((int[])commandIds);
            return true;
        }
    }
}
