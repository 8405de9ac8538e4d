/*
 * Event arguments carrying one untyped value, Type, which stays null unless it is passed to the
 * constructor.
 */
using System;
namespace Port
{
    public class DataReceivedPortEventArgs: System.EventArgs
    {
        public object Type;
        public DataReceivedPortEventArgs()
        { }
        public DataReceivedPortEventArgs(object Type)
            : this()
        {
            this.Type = Type;
        }
    }
}
