// The start: the host's part only. A window with a main menu and the stand-in map, and the
// plug-in initialised with them, activated, and deactivated when the window closes.
using System;
using System.Windows.Forms;
using HydrographicFeaturesExtract;
using MapWindow.Map;
using MapWindow.Plugins;

static class Program
{
    [STAThread]
    static void Main()
    {
        Form form = new Form { Text = "HydroFeatureExtract", Width = 900, Height = 700 };
        MenuStrip menu = new MenuStrip();
        Map map = new Map { Dock = DockStyle.Fill };
        form.Controls.Add(map);
        form.Controls.Add(menu);
        form.MainMenuStrip = menu;
        IMapPlugin plugin = new Hydrography();
        plugin.Initialize(new MapPluginArgs(menu, map));
        plugin.Activate();
        form.FormClosed += (sender, e) => plugin.Deactivate();
        Application.Run(form);
    }
}
