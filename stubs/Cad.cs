// Stand-in for a running CAD program (AutoCAD, ZWCAD, GStarCAD, BricsCAD) as its COM
// application object: not a CAD, only the members the project calls through dynamic.
// What a drawing holds is the lines it was sent; saving writes them as text and opening
// reads them back. The CAD takes the command line input on its own thread: SendCommand
// returns once it has taken in all of the text and waits for more, also when AutoLISP waits
// for the user's answer (getstring), which the next text gives. A line starting with "(" is
// AutoLISP (Lisp.cs); any other non-empty line starts a command that waits for input (the CAD
// is busy) until an empty line or ESC.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace CadStub
{
    public class Application
    {
        private readonly Lisp lisp;
        private readonly Queue<KeyValuePair<Document, string>> input = new Queue<KeyValuePair<Document, string>>();
        private bool waiting;
        private bool running;
        private string command;

        public Application(string name, string version, int hwnd)
        {
            Name = name;
            Version = version;
            HWND = hwnd;
            ThreadId = Thread.CurrentThread.ManagedThreadId;
            Documents = new Documents(this);
            Documents.Add();
            lisp = new Lisp(ReadLine);
            new Thread(Loop) { IsBackground = true }.Start();
        }

        public string Name { get; private set; }
        public string Version { get; private set; }
        public int HWND { get; private set; }
        public bool Visible { get; set; }
        public Documents Documents { get; private set; }
        public Document ActiveDocument { get; internal set; }
        internal int ThreadId { get; private set; }

        private bool IsZwcad
        {
            get { return Name.IndexOf("ZWCAD", StringComparison.OrdinalIgnoreCase) >= 0; }
        }

        // AutoCAD, GStarCAD and BricsCAD answer GetAcadState; ZWCAD answers GetZcadState only.
        public State GetAcadState()
        {
            if (IsZwcad) throw new MissingMethodException(Name, "GetAcadState");
            return new State(command == null && !running);
        }

        public State GetZcadState()
        {
            if (!IsZwcad) throw new MissingMethodException(Name, "GetZcadState");
            return new State(command == null && !running);
        }

        internal void Run(Document document, string text)
        {
            if (text.EndsWith("\n")) text = text.Substring(0, text.Length - 1);
            lock (input)
            {
                foreach (string raw in text.Split('\n'))
                    input.Enqueue(new KeyValuePair<Document, string>(document, raw.TrimEnd('\r')));
                Monitor.PulseAll(input);
                while (input.Count > 0 || !waiting) Monitor.Wait(input);
            }
        }

        // The next line of the command line, waited for; it goes into the drawing it was sent to.
        private string ReadLine()
        {
            lock (input)
            {
                while (input.Count == 0)
                {
                    waiting = true;
                    Monitor.PulseAll(input);
                    Monitor.Wait(input);
                }
                waiting = false;
                var next = input.Dequeue();
                next.Key.Lines.Add(next.Value);
                return next.Value;
            }
        }

        private void Loop()
        {
            while (true)
            {
                string line = ReadLine();
                if (line.StartsWith("("))
                {
                    running = true;
                    // A LISP error only shows on the CAD's command line.
                    try { lisp.Run(line); } catch (Exception) { }
                    running = false;
                }
                else if (line.Length > 0)
                    command = command ?? line;
                else
                    command = null;
            }
        }

        internal void KeyDown(int key)
        {
            if (key == 0x1B) command = null; // VK_ESCAPE cancels the waiting command
        }
    }

    public class State
    {
        public State(bool isQuiescent)
        {
            IsQuiescent = isQuiescent;
        }

        public bool IsQuiescent { get; private set; }
    }

    public class Documents
    {
        private readonly Application application;
        private readonly List<Document> documents = new List<Document>();
        private int drawings;

        public Documents(Application application)
        {
            this.application = application;
        }

        public int Count
        {
            get { return documents.Count; }
        }

        public Document Add()
        {
            return Activate(new Document(application, "Drawing" + ++drawings + ".dwg", "", new List<string>()));
        }

        public Document Open(string path)
        {
            path = Path.GetFullPath(path);
            var lines = new List<string>(File.ReadAllLines(path, Lisp.Ansi));
            return Activate(new Document(application, Path.GetFileName(path), path, lines));
        }

        private Document Activate(Document document)
        {
            documents.Add(document);
            return application.ActiveDocument = document;
        }
    }

    public class Document
    {
        private readonly Application application;

        public Document(Application application, string name, string fullName, List<string> lines)
        {
            this.application = application;
            Name = name;
            FullName = fullName;
            Lines = lines;
        }

        public string Name { get; private set; }
        public string FullName { get; private set; }
        internal List<string> Lines { get; private set; }

        public void Save()
        {
            if (FullName == "") throw new InvalidOperationException(Name + " has never been saved: use SaveAs");
            File.WriteAllLines(FullName, Lines, Lisp.Ansi);
        }

        public void SaveAs(string path)
        {
            path = Path.GetFullPath(path);
            File.WriteAllLines(path, Lines, Lisp.Ansi);
            Name = Path.GetFileName(path);
            FullName = path;
        }

        public void SendCommand(string text)
        {
            application.Run(this, text);
        }
    }
}
