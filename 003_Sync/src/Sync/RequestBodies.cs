namespace Sync
{
    // Request bodies and result records. Keys the engine also sends through the operation
    // dictionary carry the same table entries (iY action, iy operation id, hr item id, iZ parent
    // id, iz name, JA expected etag); the other names are free.

    /// <summary>Sign-in start: the device's name and the client version.</summary>
    internal sealed class ClientInfoBody<T1, T2>
    {
        public ClientInfoBody(T1 deviceName, T2 clientVersion) { this.deviceName = deviceName; this.clientVersion = clientVersion; }
        public T1 deviceName { get; } public T2 clientVersion { get; }
    }

    internal sealed class DeviceCodeBody<T1> { public DeviceCodeBody(T1 deviceCode) { this.deviceCode = deviceCode; } public T1 deviceCode { get; } }
    internal sealed class RefreshTokenBody<T1> { public RefreshTokenBody(T1 refreshToken) { this.refreshToken = refreshToken; } public T1 refreshToken { get; } }
    internal sealed class DeviceIdBody<T1> { public DeviceIdBody(T1 deviceId) { this.deviceId = deviceId; } public T1 deviceId { get; } }

    /// <summary>Download-cache sidecar: the blob's sha256, read back under "size_bytes", and its length.</summary>
    internal sealed class UploadCommitBody<T1, T2>
    {
        public UploadCommitBody(T1 size_bytes, T2 bytes) { this.size_bytes = size_bytes; this.bytes = bytes; }
        public T1 size_bytes { get; } public T2 bytes { get; }
    }

    /// <summary>Upload metadata from the queue: a new item when hr is null, else a new version guarded by JA.</summary>
    internal sealed class UploadRequest<T1, T2, T3, T4, T5, T6>
    {
        public UploadRequest(T1 iy, T2 hr, T3 iZ, T4 iz, T5 kind, T6 JA) { this.iy = iy; this.hr = hr; this.iZ = iZ; this.iz = iz; this.kind = kind; this.JA = JA; }
        public T1 iy { get; } public T2 hr { get; } public T3 iZ { get; } public T4 iz { get; } public T5 kind { get; } public T6 JA { get; }
    }

    /// <summary>Upload metadata for a new item.</summary>
    internal sealed class OperationInfo<T1, T2, T3, T4>
    {
        public OperationInfo(T1 iy, T2 iz, T3 kind, T4 iZ) { this.iy = iy; this.iz = iz; this.kind = kind; this.iZ = iZ; }
        public T1 iy { get; } public T2 iz { get; } public T3 kind { get; } public T4 iZ { get; }
    }

    /// <summary>Upload metadata for a new version of item hr.</summary>
    internal sealed class RemoteItemRequest<T1, T2, T3, T4, T5, T6>
    {
        public RemoteItemRequest(T1 iy, T2 hr, T3 JA, T4 iz, T5 iZ, T6 kind) { this.iy = iy; this.hr = hr; this.JA = JA; this.iz = iz; this.iZ = iZ; this.kind = kind; }
        public T1 iy { get; } public T2 hr { get; } public T3 JA { get; } public T4 iz { get; } public T5 iZ { get; } public T6 kind { get; }
    }

    /// <summary>Rename action.</summary>
    internal sealed class ActionRequest<T1, T2, T3, T4, T5>
    {
        public ActionRequest(T1 iY, T2 iy, T3 hr, T4 JA, T5 iz) { this.iY = iY; this.iy = iy; this.hr = hr; this.JA = JA; this.iz = iz; }
        public T1 iY { get; } public T2 iy { get; } public T3 hr { get; } public T4 JA { get; } public T5 iz { get; }
    }

    /// <summary>Move action; a null parent is the root.</summary>
    internal sealed class ChildActionRequest<T1, T2, T3, T4, T5>
    {
        public ChildActionRequest(T1 iY, T2 iy, T3 hr, T4 JA, T5 iZ) { this.iY = iY; this.iy = iy; this.hr = hr; this.JA = JA; this.iZ = iZ; }
        public T1 iY { get; } public T2 iy { get; } public T3 hr { get; } public T4 JA { get; } public T5 iZ { get; }
    }

    /// <summary>A command to the test service and the name it applies to.</summary>
    internal sealed class NamedAction<T1, T2> { public NamedAction(T1 command, T2 name) { this.command = command; this.name = name; } public T1 command { get; } public T2 name { get; } }

    // SyncRunner and SyncHelpers results file: SyncSummary on success; FailureRecord on a
    // SyncRunner failure (SyncHelpers' failure record p also lists the log).
    internal sealed class SyncSummary<T1, T2, T3, T4, T5, T6, T7, T8>
    {
        public SyncSummary(T1 ok, T2 checks, T3 fullSync, T4 recovery, T5 paging, T6 placeholders, T7 skipped, T8 failed)
        { this.ok = ok; this.checks = checks; this.fullSync = fullSync; this.recovery = recovery; this.paging = paging; this.placeholders = placeholders; this.skipped = skipped; this.failed = failed; }
        public T1 ok { get; } public T2 checks { get; } public T3 fullSync { get; } public T4 recovery { get; } public T5 paging { get; } public T6 placeholders { get; } public T7 skipped { get; } public T8 failed { get; }
    }
    internal sealed class FailureRecord<T1, T2, T3, T4, T5>
    {
        public FailureRecord(T1 ok, T2 checks, T3 error, T4 skipped, T5 failed) { this.ok = ok; this.checks = checks; this.error = error; this.skipped = skipped; this.failed = failed; }
        public T1 ok { get; } public T2 checks { get; } public T3 error { get; } public T4 skipped { get; } public T5 failed { get; }
    }
}
