namespace Sync
{
    // Serialized bodies and records. Where the code reads a key back, the property carries that
    // key's table entry; the other names are free.

    /// <summary>Deployment settings printed by the CC switch.</summary>
    internal sealed class DeploymentProfile<T1, T2, T3, T4, T5, T6, T7, T8, T9>
    {
        public DeploymentProfile(T1 product, T2 version, T3 scope, T4 channel, T5 filesOnDemand, T6 maxPayloadBytes, T7 maxSessionBytes, T8 provider, T9 recall)
        { this.product = product; this.version = version; this.scope = scope; this.channel = channel; this.filesOnDemand = filesOnDemand; this.maxPayloadBytes = maxPayloadBytes; this.maxSessionBytes = maxSessionBytes; this.provider = provider; this.recall = recall; }
        public T1 product { get; } public T2 version { get; } public T3 scope { get; } public T4 channel { get; } public T5 filesOnDemand { get; }
        public T6 maxPayloadBytes { get; } public T7 maxSessionBytes { get; } public T8 provider { get; } public T9 recall { get; }
    }

    /// <summary>Copy-mode result; the content is read back under hQ.</summary>
    internal sealed class StatusMessage<T1, T2>
    {
        public StatusMessage(T1 ok, T2 hQ) { this.ok = ok; this.hQ = hQ; }
        public T1 ok { get; } public T2 hQ { get; }
    }

    /// <summary>Sync-root marker: version bA, account Bs, root token BT, kind Bz.</summary>
    internal sealed class AccountScope<T1, T2, T3, T4>
    {
        public AccountScope(T1 bA, T2 Bs, T3 BT, T4 Bz) { this.bA = bA; this.Bs = Bs; this.BT = BT; this.Bz = Bz; }
        public T1 bA { get; } public T2 Bs { get; } public T3 BT { get; } public T4 Bz { get; }
    }

    /// <summary>Recovery manifest: version bA, original relative path gq, reason gR.</summary>
    internal sealed class QuarantineRecord<T1, T2, T3, T4>
    {
        public QuarantineRecord(T1 bA, T2 gq, T3 gR, T4 createdUtc) { this.bA = bA; this.gq = gq; this.gR = gR; this.createdUtc = createdUtc; }
        public T1 bA { get; } public T2 gq { get; } public T3 gR { get; } public T4 createdUtc { get; }
    }

    /// <summary>Stored-file manifest: as QuarantineRecord plus remote id gX, length gx, sha256 gY.</summary>
    internal sealed class StoredFileRecord<T1, T2, T3, T4, T5, T6, T7>
    {
        public StoredFileRecord(T1 bA, T2 gq, T3 gR, T4 gX, T5 gx, T6 gY, T7 createdUtc)
        { this.bA = bA; this.gq = gq; this.gR = gR; this.gX = gX; this.gx = gx; this.gY = gY; this.createdUtc = createdUtc; }
        public T1 bA { get; } public T2 gq { get; } public T3 gR { get; } public T4 gX { get; } public T5 gx { get; } public T6 gY { get; } public T7 createdUtc { get; }
    }

    // Bodies that SyncHelpers posts to the test service: a command and its operands.
    internal sealed class ContentEditCommand<T1, T2, T3> { public ContentEditCommand(T1 command, T2 id, T3 content) { this.command = command; this.id = id; this.content = content; } public T1 command { get; } public T2 id { get; } public T3 content { get; } }
    internal sealed class ServiceCommand<T1> { public ServiceCommand(T1 command) { this.command = command; } public T1 command { get; } }
    internal sealed class FaultCommand<T1, T2> { public FaultCommand(T1 command, T2 fault) { this.command = command; this.fault = fault; } public T1 command { get; } public T2 fault { get; } }
    internal sealed class CreateItemCommand<T1, T2, T3, T4> { public CreateItemCommand(T1 command, T2 name, T3 kind, T4 content) { this.command = command; this.name = name; this.kind = kind; this.content = content; } public T1 command { get; } public T2 name { get; } public T3 kind { get; } public T4 content { get; } }
    internal sealed class CreateFileCommand<T1, T2, T3> { public CreateFileCommand(T1 command, T2 name, T3 content) { this.command = command; this.name = name; this.content = content; } public T1 command { get; } public T2 name { get; } public T3 content { get; } }
    internal sealed class ItemCommand<T1, T2> { public ItemCommand(T1 command, T2 id) { this.command = command; this.id = id; } public T1 command { get; } public T2 id { get; } }
    internal sealed class RenameCommand<T1, T2, T3> { public RenameCommand(T1 command, T2 id, T3 name) { this.command = command; this.id = id; this.name = name; } public T1 command { get; } public T2 id { get; } public T3 name { get; } }
    internal sealed class MoveCommand<T1, T2, T3> { public MoveCommand(T1 command, T2 id, T3 parentId) { this.command = command; this.id = id; this.parentId = parentId; } public T1 command { get; } public T2 id { get; } public T3 parentId { get; } }

    // SyncHelpers results file: SyncSummary (RequestBodies.cs) on success, FailureSummary on failure.
    internal sealed class FailureSummary<T1, T2, T3, T4, T5, T6>
    {
        public FailureSummary(T1 ok, T2 checks, T3 error, T4 errors, T5 skipped, T6 failed) { this.ok = ok; this.checks = checks; this.error = error; this.errors = errors; this.skipped = skipped; this.failed = failed; }
        public T1 ok { get; } public T2 checks { get; } public T3 error { get; } public T4 errors { get; } public T5 skipped { get; } public T6 failed { get; }
    }
}
