/* Stand-in for PowerPoint and its COM interop assembly, which can't run here: only the members that
   Program.cs calls. The presentation open in PowerPoint is the folder that POWERPOINT_SLIDES names:
   each *.png in it, in name order, is one slide; the .txt of the same name beside it holds its notes. */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
    public enum MsoShapeType
    {
        msoPlaceholder
    }
}

namespace Microsoft.Office.Interop.PowerPoint
{
    using Microsoft.Office.Core;

    public enum PpPlaceholderType
    {
        ppPlaceholderBody
    }

    public class Application
    {
        private readonly Presentation presentation;

        /* Attaches to the running PowerPoint */
        public Application()
        {
            string folder = Environment.GetEnvironmentVariable("POWERPOINT_SLIDES");
            if (Directory.Exists(folder))
            {
                presentation = new Presentation(folder);
            }
        }

        public Presentation ActivePresentation => presentation ?? throw new COMException("No presentation is open");

        /* While a slide show runs, no document window is active */
        public DocumentWindow ActiveWindow => ActivePresentation.Running ? throw new COMException("No document window is active") : new DocumentWindow();

        public Collection<SlideShowWindow> SlideShowWindows => new Collection<SlideShowWindow>(ActivePresentation.Running ? new[] { presentation.SlideShowWindow } : new SlideShowWindow[0]);
    }

    /* PowerPoint's collections count from 1 */
    public class Collection<T>
    {
        private readonly T[] items;

        internal Collection(T[] items)
        {
            this.items = items;
        }

        public int Count => items.Length;

        public T this[int index] => index >= 1 && index <= items.Length ? items[index - 1] : throw new COMException("Integer out of range");
    }

    public class Presentation
    {
        private readonly SlideShowWindow show;

        internal Presentation(string folder)
        {
            Slides = new Collection<Slide>(Directory.GetFiles(folder, "*.png").OrderBy(f => f, StringComparer.Ordinal).Select(f => new Slide(f)).ToArray());
            show = new SlideShowWindow { View = new SlideShowView(Slides.Count) };
        }

        internal bool Running => show.View.CurrentShowPosition > 0;

        public Collection<Slide> Slides { get; }

        public SlideShowSettings SlideShowSettings => new SlideShowSettings { View = show.View };

        public SlideShowWindow SlideShowWindow => Running ? show : throw new COMException("No slide show is running");
    }

    public class Slide
    {
        private readonly string image;

        /* The notes page holds one body placeholder with the notes, where there are some */
        internal Slide(string image)
        {
            this.image = image;
            string notes = Path.ChangeExtension(image, ".txt");
            Shape[] shapes = new Shape[0];
            if (File.Exists(notes))
            {
                TextFrame text = new TextFrame { TextRange = new TextRange { Text = File.ReadAllText(notes) } };
                shapes = new[] { new Shape { Type = MsoShapeType.msoPlaceholder, PlaceholderFormat = new PlaceholderFormat { Type = PpPlaceholderType.ppPlaceholderBody }, TextFrame = text } };
            }
            NotesPage = new SlideRange { Shapes = new Collection<Shape>(shapes) };
        }

        public SlideRange NotesPage { get; }

        /* Copies the slide's PNG as it is: the stand-in renders nothing */
        public void Export(string fileName, string filterName, int scaleWidth, int scaleHeight)
        {
            // The size arguments are ignored here, while PowerPoint scales the exported image to
            // scaleWidth by scaleHeight.
            File.Copy(image, fileName, true);
        }
    }

    /* The editing window: its selection is the first slide */
    public class DocumentWindow
    {
        public Selection Selection { get; } = new Selection();
    }

    public class Selection
    {
        public SlideRange SlideRange { get; } = new SlideRange { SlideNumber = 1 };
    }

    public class SlideRange
    {
        public int SlideNumber { get; internal set; }

        public Collection<Shape> Shapes { get; internal set; }
    }

    public class Shape
    {
        public MsoShapeType Type { get; internal set; }

        public PlaceholderFormat PlaceholderFormat { get; internal set; }

        public TextFrame TextFrame { get; internal set; }
    }

    public class PlaceholderFormat
    {
        public PpPlaceholderType Type { get; internal set; }
    }

    public class TextFrame
    {
        public TextRange TextRange { get; internal set; }
    }

    public class TextRange
    {
        public string Text { get; internal set; }
    }

    public class SlideShowSettings
    {
        internal SlideShowView View { get; set; }

        /// <summary>
        /// This returns nothing, while PowerPoint's Run returns the new SlideShowWindow.
        /// </summary>
        public void Run()
        {
            View.Run();
        }
    }

    public class SlideShowWindow
    {
        public SlideShowView View { get; internal set; }
    }

    /* The slide show: the slide it shows, slide count + 1 on its black end screen, 0 while it doesn't run */
    public class SlideShowView
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void Window(byte key);

        /* stubs/user32: window gets keybd_event's keys from now on; null: the keys reach nothing */
        [DllImport("user32.dll")]
        private static extern void RegisterForegroundWindow(Window window);

        private readonly Window window;
        private readonly int slideCount;

        internal SlideShowView(int slideCount)
        {
            this.slideCount = slideCount;
            window = PressKey;
        }

        public int CurrentShowPosition { get; private set; }

        /* Starts at slide 1, as the foreground window */
        internal void Run()
        {
            CurrentShowPosition = 1;
            RegisterForegroundWindow(window);
        }

        public void GotoSlide(int index)
        {
            CurrentShowPosition = index;
        }

        /* Ends the show; once it has ended, its window is gone */
        public void Exit()
        {
            if (CurrentShowPosition == 0)
            {
                throw new COMException("The slide show window is not open");
            }
            CurrentShowPosition = 0;
            RegisterForegroundWindow(null);
        }

        /* Right arrow: the next slide, past the last the end screen, past that the show ends; left arrow: back, not below slide 1 */
        private void PressKey(byte key)
        {
            if (key == 0x27 && CurrentShowPosition > slideCount)
            {
                Exit();
            }
            else if (key == 0x27)
            {
                CurrentShowPosition += 1;
            }
            else if (key == 0x25)
            {
                CurrentShowPosition = Math.Max(CurrentShowPosition - 1, 1);
            }
        }
    }
}
