/*
 * These are state enumerations shared across the app. Each member's numeric value follows its
 * position, so reordering members changes those values.
 */
namespace Fenroria
{
    // Enumerations used in many files.

    public enum InState
    {
        connecting, needsAccept, waitingForSender, queued, receiving, done, stopped, failed, paused
    }

    public enum OutState
    {
        waiting, queued, sending, done, cancelled
    }

    public enum CloudProvider
    {
        google, dropbox, test
    }

    public enum BoxKind
    {
        permanent, project
    }

    public enum SyncRole
    {
        host, guest
    }
}
