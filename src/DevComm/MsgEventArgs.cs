using System;

namespace Norberio.DevComm
{
    /// <summary>
    /// Carries one message of the link to the handlers of a device's events.
    /// </summary>
    public class MsgEventArgs : EventArgs
    {
        private object _message;

        public MsgEventArgs(object message)
        {
            _message = message;
        }

        public object Message
        {
            get { return _message; }
        }
    }
}
