// Stand-in for Microsoft.Automotive.Display: a message written to the unit's display prints "display: <line>" per line.
using System;
using System.Collections.Generic;

namespace Microsoft.Automotive.Display
{
    public enum InformationLayoutType { SingleCentered, InformationMessage, Information, Detail, MultiLine, Map, IBOX }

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

        public bool TryWrite()
        {
            foreach (DisplayConfig c in Configs)
                foreach (DisplayLine l in c.Lines) Host.Print("display:", l.Text);
            return true;
        }
    }
}
