/*
 * Runs the app as a tray icon with a menu that shows the version, opens an information window and
 * exits. At startup it clears the current day's log file and starts a WebSocket server on port
 * 3000 that serves WebSocketSat at /sat.
 */
using FoodServicesSAT.Properties;
using System;
using System.Configuration;
using System.Deployment.Application;
using System.Windows.Forms;
using WebSocketSharp.Server;

namespace SatBrivaDor
{
    class SatBrivaDorContext : ApplicationContext
    {
        NotifyIcon notifyIcon = new NotifyIcon();
        private Configuration configWindow = new Configuration();

        public SatBrivaDorContext()
        {
            string version = Application.ProductVersion;
            MenuItem menuItemVersao = new MenuItem("Versão: " + version);

            // When the app is installed through ClickOnce, the deployment's four-part version
            // replaces the assembly's product version in the menu label.
            if (ApplicationDeployment.IsNetworkDeployed)
            {
                version = ApplicationDeployment.CurrentDeployment.CurrentVersion.ToString(4);
                menuItemVersao = new MenuItem("Versão: " + version);
            }

            MenuItem configMenu = new MenuItem("Informações", new EventHandler(ShowConfig));
            MenuItem exitMenu = new MenuItem("Sair", new EventHandler(Exit));

            notifyIcon.Icon = Resources.favicon;
            notifyIcon.DoubleClick += new EventHandler(ShowMessage);
            notifyIcon.ContextMenu = new ContextMenu(new MenuItem[] {menuItemVersao, configMenu, exitMenu});
            notifyIcon.Visible = true;

            // Passing true empties the current day's log file before writing.
            Log.Logar("Inicio do Log", true);

            var server = new WebSocketServer(System.Net.IPAddress.Any, 3000);
            server.AddWebSocketService<WebSocketSat>("/sat");
            server.Start();
        }

        void ShowMessage(Object sender, EventArgs e)
        {

        }

        void ShowConfig(Object sender, EventArgs e)
        {
            if (configWindow.Visible)
                configWindow.Focus();
            else
                configWindow.ShowDialog();
        }

        void Exit(Object sender, EventArgs e)
        {
            // Hiding the icon first keeps it from lingering in the tray after the process ends.
            notifyIcon.Visible = false;
            Environment.Exit(0);
            Application.Exit();
        }
    }
}
