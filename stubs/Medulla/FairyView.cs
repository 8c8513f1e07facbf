// Stand-in for the host's immediate-mode GUI (FairyView), a renderer: nothing is drawn. One UI
// thread calls each open panel's builder about every 50 ms; the controls answer the input typed
// into the host (press, pick, check, drag, close), each input reaching one pass.
namespace FairyView
{
    public enum InputKind { Press, Pick, Check, Drag, Close }
    public sealed record PanelInput(InputKind Kind, string Text, float Value = 0);

    public static class GUI
    {
        static readonly List<Panel> open = new();
        static readonly object gate = new();
        static PanelInput? pending;
        static Thread? ui;
        static int nextId;

        public static Panel PromptPanel(Action<PanelBuilder> builder)
        {
            var panel = new Panel(++nextId, builder);
            lock (gate)
            {
                open.Add(panel);
                if (ui == null) { ui = new Thread(Loop) { IsBackground = true, Name = "FairyView UI" }; ui.Start(); }
            }
            Console.WriteLine($"[GUI] panel #{panel.Id} opened");
            return panel;
        }

        /// <summary>Hands the input to the next pass and waits until that pass has run.</summary>
        public static void Send(PanelInput input)
        {
            lock (gate)
            {
                pending = input;
                while (pending == input) Monitor.Wait(gate, 2000);
            }
        }

        internal static void Remove(Panel panel)
        {
            lock (gate) if (!open.Remove(panel)) return;
            Console.WriteLine($"[GUI] panel #{panel.Id} closed {panel.Title}");
        }

        static void Loop()
        {
            while (true)
            {
                Panel[] panels;
                PanelInput? input;
                lock (gate) { panels = open.ToArray(); input = pending; }
                foreach (var panel in panels)
                {
                    var pb = new PanelBuilder(panel, input);
                    try { panel.Builder(pb); }
                    catch (Exception ex) { Console.WriteLine($"[GUI] panel #{panel.Id}: {ex.GetType().Name}: {ex.Message}"); }
                    if (input?.Kind == InputKind.Close) Remove(panel);
                }
                lock (gate)
                {
                    if (input != null && pending == input) pending = null;
                    Monitor.PulseAll(gate);
                }
                Thread.Sleep(50);
            }
        }
    }

    public sealed class Panel
    {
        internal Panel(int id, Action<PanelBuilder> builder) { Id = id; Builder = builder; }
        internal int Id { get; }
        internal Action<PanelBuilder> Builder { get; }
        internal string Title { get; private set; } = "";
        public Panel ShowTitle(string title) { Title = title; return this; }
        public Panel DockAt(int col, int row, int colSpan, int rowSpan) => this;
        public void BringToFront() => Console.WriteLine($"[GUI] panel #{Id} to front {Title}");
        public void Exit() => GUI.Remove(this);
    }

    /// <summary>The controls of one pass; each answers the pass's input when it is meant for it.</summary>
    public sealed class PanelBuilder
    {
        readonly PanelInput? input;
        internal PanelBuilder(Panel panel, PanelInput? input) { Panel = panel; this.input = input; }
        public Panel Panel { get; }

        public bool Closing() => input?.Kind == InputKind.Close;

        public bool ButtonGroup(string label, string[] names, out int index)
        {
            index = input?.Kind == InputKind.Press ? Array.IndexOf(names, input.Text) : -1;
            return index >= 0;
        }

        public bool SelectFolder(string prompt, out string folder)
        {
            folder = input?.Kind == InputKind.Pick ? input.Text : null;
            return folder != null;
        }

        public bool CheckBox(string label, ref bool value)
        {
            if (input?.Kind != InputKind.Check || input.Text != label) return false;
            value = !value;
            return true;
        }

        public bool DragFloat(string label, ref float value, float speed, float min, float max)
        {
            if (input?.Kind != InputKind.Drag || input.Text != label) return false;
            value = Math.Clamp(input.Value, min, max);
            return true;
        }

        public void Image(string label, ImageStream stream)
        {
            if (stream.Frames == stream.LoggedFrames) return;
            stream.LoggedFrames = stream.Frames;
            Console.WriteLine($"[GUI] image {label} {stream.Name} {stream.Width}x{stream.Height} frame {stream.Frames}");
        }
    }

    /// <summary>Keeps the latest RGBA preview frame of a stream.</summary>
    public sealed class ImageStream
    {
        public enum CodecType { Raw, JPEG }
        public ImageStream(string name, int width, int height) { Name = name; Width = width; Height = height; }
        public string Name { get; }
        public int Width { get; }
        public int Height { get; }
        public CodecType Codec { get; set; }
        public byte[]? Latest { get; private set; }
        public int Frames { get; private set; }
        internal int LoggedFrames;

        public void Update(byte[] rgba)
        {
            if (rgba.Length != Width * Height * 4) throw new ArgumentException($"Expected {Width * Height * 4} RGBA bytes.");
            Latest = rgba;
            Frames++;
        }

        public void Remove() => Latest = null;
    }
}
