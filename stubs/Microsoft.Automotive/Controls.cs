// Stand-in for Microsoft.Automotive.Windows.Controls, .Shell and .Serialization: resource panels, the main menu
// (console "menu <id>" / "menu-voice <id>", printed as "menu:") and the panel XML parser.
// Panel XML, the plainest form:
//   <NonVisualPanel>
//     <DisplayMessage Key="HMI_001"><DisplayConfig Layout="SingleCentered"><DisplayLine>text</DisplayLine></DisplayConfig></DisplayMessage>
//     <String Key="TTS_001">text</String>
//     <Announcer Key="QST_001">question text</Announcer>
//     <Grammar Key="GRM_001"><Rule Id="1">phrase</Rule></Grammar>
//     <MenuItem Key="MNU_SERVICES" Id="89">Services</MenuItem>   (sub-items: nested <MenuItem Id="..">text</MenuItem>)
//   </NonVisualPanel>
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Microsoft.Automotive.Display;
using Microsoft.Automotive.Shell;
using Microsoft.Automotive.Speech;
using Microsoft.Automotive.Windows.Controls;
using Microsoft.Automotive.Windows.Input;

namespace Microsoft.Automotive.Windows
{
    public class UIElement
    {
        public event EventHandler GotFocus;
        public event EventHandler LostFocus;
        public event KeyEventHandler KeyDown;
        public event KeyEventHandler KeyUp;

        /// <summary>KeyDown, then KeyUp at once or, for a key held down, that many ms later on the UI loop.</summary>
        internal void RaiseKey(Key key, int heldMs)
        {
            KeyEventHandler down = KeyDown;
            if (down != null) down(this, new KeyEventArgs(key));
            System.Action up = delegate { KeyEventHandler h = KeyUp; if (h != null) h(this, new KeyEventArgs(key)); };
            if (heldMs <= 0) up();
            else new System.Threading.Thread(delegate () { System.Threading.Thread.Sleep(heldMs); Host.Post(up); }) { IsBackground = true }.Start();
        }
    }

    public class FrameworkElement : UIElement
    {
        public FrameworkElement() { Resources = new ResourceDictionary(); }
        public ResourceDictionary Resources { get; private set; }

        public object FindResource(string key) { return Resources[key]; }
    }
}

namespace Microsoft.Automotive.Windows.Controls
{
    /// <summary>Panel resources by key (a missing key reads as null).</summary>
    public class ResourceDictionary : System.Collections.Hashtable { }

    public class NonVisualPanel : FrameworkElement
    {

        internal static void RegisterCommands()
        {
            Host.Register("key", args =>
            {
                Key key = (Key)Enum.Parse(typeof(Key), args[0], true);
                if (Application.Current != null && Application.Current.RaiseHotkey(key)) return;
                Window w = Window.Active;
                UIElement p = w != null ? w.Content as UIElement : null;
                if (p != null) p.RaiseKey(key, args.Length > 1 ? int.Parse(args[1]) : 0);
            });
        }
    }
}

namespace Microsoft.Automotive.Shell
{
    public class MenuItemEventArgs : EventArgs
    {
        public MenuItemEventArgs(bool voice) { VoiceActivated = voice; }
        public bool VoiceActivated { get; private set; }
    }

    public delegate void MenuItemEventHandler(object sender, MenuItemEventArgs e);

    public class MenuItem
    {
        public MenuItem() { }
        public MenuItem(int id, string text) { Id = id; Text = text; }
        public int Id { get; set; }
        public string Text { get; set; }
        public List<MenuItem> MenuItems { get; private set; } = new List<MenuItem>();
        public event MenuItemEventHandler Click;

        internal void RaiseClick(bool voice)
        {
            MenuItemEventHandler h = Click;
            if (h != null) h(this, new MenuItemEventArgs(voice));
        }
    }

    public class Menu
    {
        public List<MenuItem> MenuItems { get; private set; } = new List<MenuItem>();

        public MenuItem FindItem(int id) { return Find(MenuItems, id); }

        static MenuItem Find(List<MenuItem> items, int id)
        {
            foreach (MenuItem i in items)
            {
                MenuItem found = i.Id == id ? i : Find(i.MenuItems, id);
                if (found != null) return found;
            }
            return null;
        }

        public void Show(bool a, bool b)
        {
            Host.Print("menu:", string.Join(" | ", MenuItems.ConvertAll(i => i.Id + " " + i.Text).ToArray()));
        }
    }

    public class MainMenu : Menu
    {
        static readonly MainMenu _current = new MainMenu();

        /// <summary>The shell's menu of the running program (each program is a process of its own on the unit).</summary>
        public static MainMenu Current { get { Microsoft.Automotive.Windows.Application app = Microsoft.Automotive.Windows.Application.Current; return app != null ? app.Menu : _current; } }

        internal static void RegisterCommands()
        {
            Action<string[], bool> click = (args, voice) =>
            {
                MenuItem item = Current.FindItem(int.Parse(args[0]));
                if (item != null) item.RaiseClick(voice);
            };
            Host.Register("menu", args => click(args, false));
            Host.Register("menu-voice", args => click(args, true));
        }
    }
}

namespace Microsoft.Automotive.Windows.Serialization
{
    public static class Parser
    {
        /// <summary>Reads a panel XML (see the header of this file) into a NonVisualPanel.</summary>
        public static object LoadXml(Stream stream)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(stream);
            NonVisualPanel panel = new NonVisualPanel();
            foreach (XmlNode n in doc.DocumentElement.ChildNodes)
            {
                XmlElement e = n as XmlElement;
                if (e == null) continue;
                string key = e.GetAttribute("Key");
                switch (e.Name)
                {
                    case "String":
                        panel.Resources[key] = e.InnerText;
                        break;
                    case "DisplayMessage":
                        DisplayMessage m = new DisplayMessage();
                        foreach (XmlElement c in e.SelectNodes("DisplayConfig"))
                        {
                            string layout = c.GetAttribute("Layout");
                            DisplayConfig config = new DisplayConfig(layout.Length > 0 ? (InformationLayoutType)Enum.Parse(typeof(InformationLayoutType), layout) : InformationLayoutType.SingleCentered);
                            foreach (XmlElement l in c.SelectNodes("DisplayLine")) config.Lines.Add(new DisplayLine(l.InnerText));
                            m.Configs.Add(config);
                        }
                        panel.Resources[key] = m;
                        break;
                    case "Announcer":
                        panel.Resources[key] = new Announcer(e.InnerText) { Question = true };
                        break;
                    case "Grammar":
                        Grammar g = new Grammar();
                        foreach (XmlElement r in e.SelectNodes("Rule")) g.Rules[int.Parse(r.GetAttribute("Id"))] = r.InnerText;
                        panel.Resources[key] = g;
                        break;
                    case "MenuItem":
                        panel.Resources[key] = ReadMenuItem(e);
                        break;
                }
            }
            return panel;
        }

        /// <summary>A menu item: its own text, and its sub-items as nested MenuItem elements.</summary>
        static MenuItem ReadMenuItem(XmlElement e)
        {
            string text = "";
            foreach (XmlNode t in e.ChildNodes) if (t is XmlText) text += t.Value;
            MenuItem item = new MenuItem(int.Parse(e.GetAttribute("Id")), text.Trim());
            foreach (XmlElement c in e.SelectNodes("MenuItem")) item.MenuItems.Add(ReadMenuItem(c));
            return item;
        }
    }
}
