namespace Toolbox.Mobile.Business.Model
{
    /// <summary>
    /// What the device tells the server in a handshake, and what the server answers.
    /// </summary>
    public class HandshakeRequestModel
    {
        public string DeviceId { get; set; }
        public string AppVersion { get; set; }
    }

    public class HandshakeModel
    {
        /// <summary>
        /// The names of what the signed-in user may do on this device.
        /// </summary>
        public List<string> Capabilities { get; set; } = new();
    }
}
