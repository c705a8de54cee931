namespace Toolbox.Mobile.Business.Model
{
    /// <summary>
    /// What the server answers a device's handshake.
    /// </summary>
    public class HandshakeModel
    {
        /// <summary>
        /// The names of what the signed-in user may do on this device.
        /// </summary>
        public List<string> Capabilities { get; set; } = new();
    }
}
