using System;

namespace DeviceDriver
{
    /// <summary>
    /// Called once per command; result 0 is OK, 2 an error.
    /// </summary>
    public delegate void OnCommandFinished(int hashID, int result, string message);
    public delegate void OnDeviceNotify(string name, string message);

    /// <summary>
    /// The buffer a reply's value is written to.
    /// </summary>
    public class bufdata
    {
        public string Val;
    }

    /// <summary>
    /// The calls a host program drives a device driver through.
    /// </summary>
    public interface IModule
    {
        bool Connect(string connectstr);
        bool Disconnect();
        bool Reconnect();
        bool isConnected();
        void SetNotify(string name, OnDeviceNotify notify);
        void Send(int hashID, string cmdword, string cmdparas, OnCommandFinished callback, bufdata output, params object[] input);
    }
}
