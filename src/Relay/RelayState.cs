/*
 * Names the connection states, from stopped through connected to disconnected.
 */
namespace TallyConnector.Relay;

public enum RelayState
{
    Stopped,
    Connecting,
    Connected,
    Disconnected
}
