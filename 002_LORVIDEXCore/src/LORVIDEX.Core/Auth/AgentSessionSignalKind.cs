/*
 * Names the three kinds of signal an agent session can carry; PairingHandoff is the zero default.
 */
namespace LORVIDEX.Core.Auth
{
    public enum AgentSessionSignalKind
    {
        PairingHandoff,
        LogoutRequest,
        UpdateCheckRequest
    }
}
