using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DesignGrabberDocker
{
    // Drives CorelDRAW's automation object model, late-bound, on the Application object that
    // CorelDRAW hands the docker: the active document, its pages, their text shapes and the
    // document's bitmap export.
    internal static class CorelHost
    {
        const int cdrTextShape = 6;
        const int cdrPNG = 802;
        const int cdrCurrentPage = 1;
        const int cdrRGBColorImage = 4;
        const int cdrNormalAntiAliasing = 1;

        public class TextObject
        {
            public int Id;              // the shape's StaticID
            public int PageIndex;
            public string PageName, Name, Text;
        }

        // The text shapes of every page, or of the active page only.
        public static List<TextObject> ListTextObjects(object app, bool allPages)
        {
            var found = new List<TextObject>();
            Host(() =>
            {
                foreach (var page in Pages(app, allPages))
                    foreach (var shape in TextShapes(page))
                        found.Add(new TextObject
                        {
                            Id = (int)shape.StaticID, PageIndex = (int)page.Index, PageName = (string)page.Name ?? "",
                            Name = (string)shape.Name ?? "", Text = (string)shape.Text.Story.Text ?? ""
                        });
            });
            return found;
        }

        // Writes each text into the text shape with that id among the same pages; gone gets the
        // ids no longer found there.
        public static int SetTexts(object app, Dictionary<int, string> texts, bool allPages, out List<int> gone)
        {
            var left = new HashSet<int>(texts.Keys);
            int written = 0;
            Host(() =>
            {
                foreach (var page in Pages(app, allPages))
                    foreach (var shape in TextShapes(page))
                    {
                        int id = (int)shape.StaticID;
                        if (!left.Remove(id)) continue;
                        shape.Text.Story.Text = texts[id];
                        written++;
                    }
            });
            gone = new List<int>(left);
            return written;
        }

        // The active page as a PNG at dpi; its size in pixels follows from the page's.
        public static void ExportPage(object app, string file, int dpi)
        {
            Host(() => Document(app).ExportBitmap(file, cdrPNG, cdrCurrentPage, cdrRGBColorImage,
                0, 0, dpi, dpi, cdrNormalAntiAliasing).Finish());
        }

        static dynamic Document(object app)
        {
            dynamic doc = ((dynamic)app).ActiveDocument;
            if (doc == null) throw new HostError("No document is open in CorelDRAW. Open or create one, then try again.");
            return doc;
        }

        static List<dynamic> Pages(object app, bool allPages)
        {
            dynamic doc = Document(app);
            var pages = new List<dynamic>();
            if (!allPages) pages.Add(doc.ActivePage);
            else foreach (var page in doc.Pages) pages.Add(page);
            return pages;
        }

        static IEnumerable<dynamic> TextShapes(dynamic page)
        {
            foreach (var shape in page.Shapes)
                if ((int)shape.Type == cdrTextShape) yield return shape;
        }

        // A call that CorelDRAW refuses becomes a HostError the user can act on.
        static void Host(Action call)
        {
            try { call(); }
            catch (COMException e)
            {
                throw new HostError("CorelDRAW refused the call: " + e.Message +
                    " Finish any editing or dialog open in CorelDRAW, then try again.");
            }
        }
    }
}
