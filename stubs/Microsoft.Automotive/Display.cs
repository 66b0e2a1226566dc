// Stand-in for Microsoft.Automotive.Display: a message written to the unit's display prints "display: <line>" per line.
using System;
using System.Collections.Generic;

namespace Microsoft.Automotive.Display
{
    public enum InformationLayoutType { SingleCentered, InformationMessage, Information, Detail, MultiLine, Map, IBOX, MultiLine1, IBOX1 }

    public class DisplayLine
    {
        public DisplayLine(string text) { Text = text; }
        public string Text { get; set; }
    }

    public class DisplayConfig
    {
        public DisplayConfig(InformationLayoutType layout) { Layout = layout; Lines = new List<DisplayLine>(); }
        public InformationLayoutType Layout { get; set; }
        public List<DisplayLine> Lines { get; private set; }
    }

    public class DisplayMessage
    {
        public DisplayMessage() { Configs = new List<DisplayConfig>(); }
        public List<DisplayConfig> Configs { get; private set; }

        /// <summary>Shows the lines; a line's {0}, {1}... take the arguments.</summary>
        public bool TryWrite(params object[] args)
        {
            foreach (DisplayConfig c in Configs)
                foreach (DisplayLine l in c.Lines) Host.Print("display:", args.Length > 0 ? string.Format(l.Text, args) : l.Text);
            return true;
        }

        public void Write(params object[] args) { TryWrite(args); }

        /// <summary>The text of the message, its lines joined by a space.</summary>
        public string GetText()
        {
            List<string> lines = new List<string>();
            foreach (DisplayConfig c in Configs)
                foreach (DisplayLine l in c.Lines) lines.Add(l.Text);
            return string.Join(" ", lines.ToArray());
        }

        public void Update() { }
    }
}
