// Example host (Windows only): does the touch client's part for the plug-in's two quads and no
// more. Start: QuadHost.exe [--config], with UPNP_SSDP_ENDPOINT pointing at the UPnP devices.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using hs_client_framework;
using hs_client_framework.UI;
using hs_client_quad_upnp;

namespace QuadHost
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Canvas main = new Canvas { Width = 1280, Height = 800 };
            CQuadEnvironment._item.mainCanvas = main;
            Window window = new Window { Title = "hs_client_quad_upnp", Content = main, SizeToContent = SizeToContent.WidthAndHeight };

            string design = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "design");
            ILocalizableQuadContent[] quads = { new CQuadUPnPMediaRenderer(), new CQuadUPnPMediaServer() };
            string[] designFiles = { "MediaRenderer.xml", "MediaServer.xml" };
            for (int i = 0; i < quads.Length; i++)
            {
                // As in the client, each quad sits at 0,0 in a frame placed at the quad's position;
                // the playlist popup centres on that frame.
                Canvas frame = new Canvas { Width = 640, Height = 800 };
                Canvas.SetLeft(frame, 640.0 * i);
                Canvas.SetTop(frame, 0.0);
                main.Children.Add(frame);
                Canvas quad = new Canvas { Width = 640, Height = 800, ClipToBounds = true };
                Canvas.SetLeft(quad, 0.0);
                Canvas.SetTop(quad, 0.0);
                frame.Children.Add(quad);

                int id = i + 1;
                string userDef = CQuadEnvironment._item.userDefFile(id);
                quads[i].init(id, Path.GetFileNameWithoutExtension(designFiles[i]));
                quads[i].onDesignData(File.ReadAllBytes(Path.Combine(design, designFiles[i])));
                quads[i].onProjectData(Encoding.UTF8.GetBytes("<project><ko id=\"" + id + "\" /></project>"));
                quads[i].onUserDefData(File.Exists(userDef) ? File.ReadAllBytes(userDef) : null);
                quads[i].run(quad);
                quads[i].show(0);
                if (args.Contains("--config"))
                    quads[i].onSetConfigState(true);
            }
            window.Closed += (s, e) =>
            {
                foreach (ILocalizableQuadContent quad in quads)
                    quad.onHaltPlugin();
            };
            new Application().Run(window);
        }
    }
}
