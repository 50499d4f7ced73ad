// Stands in for the maker's library Braroro.Elvovia.TC.Libs.PubSub.
using System;

namespace Braroro.Elvovia.TC.Libs.PubSub
{
    public class MessageEventArgs : EventArgs
    {
        public string Topic { get; set; }

        public object Message { get; set; }
    }
}
