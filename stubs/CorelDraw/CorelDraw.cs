// Stand-in for CorelDRAW, which can't be had here: the few members of its automation object model
// that the add-in's CorelHost calls late-bound (an application with an active document, pages,
// shapes with their story text, and the bitmap export). The export writes a blank PNG of the
// page's size at the asked resolution; the renderer is not rebuilt.
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace CorelDraw
{
    public class Application
    {
        public Document ActiveDocument;     // null when no document is open
    }

    public class Document
    {
        public readonly List<Page> Pages = new List<Page>();
        public Page ActivePage;

        // A new last page, sized in inches; the first one becomes the active page.
        public Page AddPage(string name, double widthInches, double heightInches)
        {
            var page = new Page { Index = Pages.Count + 1, Name = name, SizeWidth = widthInches, SizeHeight = heightInches };
            Pages.Add(page);
            if (ActivePage == null) ActivePage = page;
            return page;
        }

        // Only the current page, as a PNG; a width and height of 0 follow from the resolution.
        public ExportFilter ExportBitmap(string fileName, int filter, int range, int imageType,
            int width, int height, int resolutionX, int resolutionY, int antiAliasType)
        {
            return new ExportFilter
            {
                FileName = fileName,
                Width = width > 0 ? width : (int)(ActivePage.SizeWidth * resolutionX + 0.5),
                Height = height > 0 ? height : (int)(ActivePage.SizeHeight * resolutionY + 0.5)
            };
        }
    }

    public class Page
    {
        static int lastId;

        public int Index;
        public string Name;
        public double SizeWidth, SizeHeight;
        public readonly List<Shape> Shapes = new List<Shape>();

        // type 6 is a text shape; every other shape has no text.
        public Shape AddShape(int type, string name, string text)
        {
            var shape = new Shape { Type = type, StaticID = ++lastId, Name = name };
            if (type == 6) shape.Text = new TextObject { Story = new TextRange { Text = text } };
            Shapes.Add(shape);
            return shape;
        }
    }

    public class Shape
    {
        public int Type, StaticID;
        public string Name;
        public TextObject Text;
    }

    public class TextObject
    {
        public TextRange Story;
    }

    public class TextRange
    {
        public string Text;
    }

    public class ExportFilter
    {
        internal string FileName;
        internal int Width, Height;

        public void Finish()
        {
            using (var bitmap = new Bitmap(Width, Height))
            {
                using (var g = Graphics.FromImage(bitmap)) g.Clear(Color.White);
                bitmap.Save(FileName, ImageFormat.Png);
            }
        }
    }
}
