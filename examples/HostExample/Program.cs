using System;
using System.Windows;
using DesignGrabberDocker;

namespace HostExample
{
    // Does what CorelDRAW does with the add-in: hands its Application object, here the stand-in's
    // with a document of two pages, to a new DockerUI and shows it.
    static class Program
    {
        [STAThread]
        static void Main()
        {
            var app = new CorelDraw.Application { ActiveDocument = new CorelDraw.Document() };
            foreach (var name in new[] { "Front", "Back" })
            {
                var page = app.ActiveDocument.AddPage(name, 8.5, 11);
                page.AddShape(6, "NAME", "NAME");
                page.AddShape(6, "NUMBER", "00");
            }
            new Application().Run(new Window { Title = "Docker", Width = 320, Height = 640, Content = new DockerUI(app) });
        }
    }
}
