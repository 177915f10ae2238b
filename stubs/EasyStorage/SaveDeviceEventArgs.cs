// Stand-in for EasyStorage's SaveDeviceEventArgs: the handler's answer to a device event.
using System;

namespace EasyStorage
{
    public class SaveDeviceEventArgs : EventArgs
    {
        public SaveDeviceEventResponse Response { get; set; }
    }
}
