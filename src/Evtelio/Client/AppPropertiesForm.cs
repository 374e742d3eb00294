using System;
using System.Windows.Forms;
using Evtelio.Client.AppsView;

namespace Evtelio.Client
{
    /// <summary>
    /// An app's properties, read only.
    /// </summary>
    public class AppPropertiesForm : Form
    {
        public AppPropertiesForm(AppItem appItem)
        {
            string text = "Name: " + appItem.AppID
                + "\r\nVersion: " + appItem.Version
                + "\r\nCategory: " + appItem.Category
                + "\r\nPackage: " + appItem.CloudPkgId
                + "\r\nBuild: " + appItem.BuildUid;
            DeployedAppItem deployed = appItem as DeployedAppItem;
            if (deployed != null)
                text += "\r\nProgram: " + deployed.CarrierExeName
                    + "\r\nEngine version: " + deployed.EngineVersion
                    + "\r\nIntegration: " + appItem.IntegrationMode
                    + "\r\nRunning: " + (appItem.IsRunning ? "yes" : "no");
            LibraryAppItem library = appItem as LibraryAppItem;
            if (library != null)
                text += "\r\nDownload: " + library.PkgUrl;
            TextBox tb = new TextBox() { Multiline = true, ReadOnly = true, Width = 420, Height = 160, Text = text, ScrollBars = ScrollBars.Vertical };
            FormLayout.Lay(this, appItem.AppID + " properties", new Control[] { tb },
                new Button() { Text = "OK", DialogResult = DialogResult.OK });
        }
    }
}
