namespace DORSANOR.Domain;

public enum SourceArtifactKind
{
    /// <summary>
    /// Unknown is the first member, so it is the zero value that uninitialised or default fields
    /// take.
    /// </summary>
    Unknown,
    WinOlsProject,
    CalibrationSource
}

public enum SourceEvidenceStatus
{
    Unknown,
    Possible,
    Verified,
    Conflict,
    Rejected
}

/// <summary>
/// Distinguishes values read automatically from those typed or confirmed by a user.
/// </summary>
public enum EvidenceOrigin
{
    MachineExtracted,
    UserEntered,
    UserConfirmed
}

public enum SourceGenerationReadiness
{
    Blocked,
    Experimental,
    Ready
}

public enum RelationshipKind
{
    ParentOriginal,
    DerivedModified,
    RelatedFirmware
}

public enum FirmwareState
{
    Unknown,
    Original,
    Modified
}

public enum ChecksumStatus
{
    Unknown,
    NotDetermined,
    Valid,
    Invalid,
    CorrectedByCalibrator,
    CorrectedByFlasher
}

public enum ConfidenceLevel
{
    Unknown,
    VerifiedExact,
    Verified,
    HighConfidence,
    Possible,
    Conflict
}

public enum MatchCategory
{
    Unknown,
    ExactFileMatch,
    ExactCanonicalFirmwareMatch,
    SameSoftware,
    RelatedFirmware
}
