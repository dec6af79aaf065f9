// Stand-in for the MapWindow 6 host's plug-in API: only what the Hydrography plug-in calls.
using System;
using System.Windows.Forms;
using MapWindow.Components;
using MapWindow.Map;

namespace MapWindow.Components
{
    public interface IExtension
    {
        void Activate();
        void Deactivate();
    }
}

namespace MapWindow.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class MapWindowPluginAttribute : Attribute
    {
        public string Name, Author, UniqueName, Version;
        public MapWindowPluginAttribute(string name) { Name = name; }
    }

    public class Extension : IExtension
    {
        public virtual void Activate() { }
        public virtual void Deactivate() { }
    }

    public interface IMapPlugin : IExtension
    {
        void Initialize(IMapPluginArgs args);
    }

    public interface IMapPluginArgs
    {
        MenuStrip MainMenu { get; }
        IMap Map { get; }
    }

    public class MapPluginArgs : IMapPluginArgs
    {
        public MapPluginArgs(MenuStrip mainMenu, IMap map) { MainMenu = mainMenu; Map = map; }
        public MenuStrip MainMenu { get; }
        public IMap Map { get; }
    }
}
