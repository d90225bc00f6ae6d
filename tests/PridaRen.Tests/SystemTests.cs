/*
 * Tests the IIS site helpers, the ping and open-port probes, and the printer settings helpers as
 * run off Windows. The IIS test points PRIDAREN_IIS_SITES at a fresh file and reads site state
 * back through ServerManager.
 */
using System.Drawing.Printing;
using System.Net;
using System.Net.Sockets;
using Microsoft.Web.Administration;
using PridaRen;
using Xunit;

namespace PridaRen.Tests
{
    public class SystemTests
    {
        [Fact]
        public void IisSitesCreateStopStart()
        {
            // A new folder for each run gives the helpers an empty site list, so Extranet does not
            // exist yet.
            Environment.SetEnvironmentVariable("PRIDAREN_IIS_SITES", Path.Combine(Path.GetTempPath(), "pridaren-" + Guid.NewGuid(), "sites.xml"));
            Assert.Equal("OK", IIS.IIS_CreateSite("Extranet", "/srv/extranet", 8081));
            // Creating a site that already exists returns an ERR: prefix, but not the not-found
            // message.
            Assert.StartsWith("ERR:", IIS.IIS_CreateSite("Extranet", "/srv/extranet", 8081));
            Assert.NotEqual("ERR:Site inexistant", IIS.IIS_CreateSite("Extranet", "/srv/extranet", 8081));
            Assert.Equal("ERR:Site inexistant", IIS.IIS_StartSite("Extranet"));
            Assert.Equal("OK", IIS.IIS_StopSite("Extranet"));
            Assert.Equal(ObjectState.Stopped, new ServerManager().Sites["Extranet"].State);
            Assert.Equal("ERR:Site inexistant", IIS.IIS_StopSite("Extranet"));
            Assert.Equal("OK", IIS.IIS_StartSite("Extranet"));
            Assert.Equal(ObjectState.Started, new ServerManager().Sites["Extranet"].State);
            Assert.Equal("ERR:Site inexistant", IIS.IIS_StopSite("Inconnu"));
        }

        [Fact]
        public void NetworkChecksOnLoopback()
        {
            Assert.True(General.Ping("127.0.0.1"));
            Assert.False(General.Ping("hote.invalid"));
            // Port 0 lets the OS pick a free port, which is read back from the bound endpoint.
            // After Stop, that port refuses connections.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Assert.True(General.AdressePortIsOpen("127.0.0.1", port));
            listener.Stop();
            Assert.False(General.AdressePortIsOpen("127.0.0.1", port));
        }

        [Fact]
        public void PrinterSettingsOffWindows()
        {
            // A default PrinterSettings yields no bytes, while a null input still produces a
            // settings object.
            Assert.Null(WindowsPrinter.GetPrinterSettingBytes(new PrinterSettings()));
            Assert.NotNull(WindowsPrinter.GetPrinterSetting(null));
        }
    }
}
