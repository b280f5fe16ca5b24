/*
 * Defines the constant, versioned named-pipe name used for status communication.
 */
namespace SybeLio.Core.Ipc;

public static class StatusPipeProtocol
{
    public const string PipeName = "SybeLio.BleAgent.Status.v1";
}
