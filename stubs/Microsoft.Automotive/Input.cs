// Stand-in for Microsoft.Automotive.Windows.Input: the unit's keys and key events (console "key <Key>").
using System;

namespace Microsoft.Automotive.Windows.Input
{
    public enum Key
    {
        None, Menu, Back, VRButton, MenuSelect, Up, Down, TEL, Escape, ServicePressed, R, C, Touch,
        ChannelUp, ChannelDown, AddressBookRight, AddressBookLeft, Right, Return, InfoRight, Add, Source,
        Power, Pause, PageUp, PageDown, MenuUp, MenuDown, MenuMission, Enter, Edit, AirCondition
    }

    public class KeyEventArgs : EventArgs
    {
        public KeyEventArgs(Key key) { Key = key; }
        public Key Key { get; private set; }
        public int Data { get; set; }
        public bool Handled { get; set; }
    }

    public delegate void KeyEventHandler(object sender, KeyEventArgs e);
}
