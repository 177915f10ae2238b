// Stand-in for EasyStorage's SaveDeviceEventResponse (what to do after a device event).
namespace EasyStorage
{
    public enum SaveDeviceEventResponse
    {
        Nothing
    }
}
