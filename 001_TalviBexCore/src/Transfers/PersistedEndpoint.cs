/*
 * Enums for saved transfer jobs: endpoint origin, job status, and the action for an existing
 * target.
 */
namespace TalviBex.Core.Transfers;

public enum PersistedEndpointKind { Local, SavedConnection }
public enum PersistedJobStatus { Paused, Completed, Failed, Cancelled }
public enum TransferConflictAction { Overwrite, Resume, Skip }
