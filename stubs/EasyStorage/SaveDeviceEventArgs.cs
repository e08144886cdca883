// Replacement for EasyStorage (SaveDeviceEventArgs, SaveDeviceEventResponse): the arguments of the
// DeviceSelectorCanceled and DeviceDisconnected events.
using System;

namespace EasyStorage
{
    public enum SaveDeviceEventResponse
    {
        Nothing,
        Prompt,
        Force
    }

    public class SaveDeviceEventArgs : EventArgs
    {
        public SaveDeviceEventResponse Response { get; set; }
    }
}
