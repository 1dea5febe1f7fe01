/*
 * Names three modes for a crypto worker; this enum attaches no behaviour.
 */
namespace TalviBex.Messenger.Development;

internal enum CryptoWorkerMode
{
    Ephemeral,
    Journal,
    Device
}
