namespace DORSANOR.Domain;

public enum SourceArtifactKind
{
    /// <summary>
    /// Unknown is the first member, so it is the zero value that uninitialised or default fields
    /// take.
    /// </summary>
    Unknown,
    WinOlsProject,
    CalibrationSource,
    ProjectSource = WinOlsProject,
    Calibration = CalibrationSource
}

/// <summary>
/// Stored as a number (CHECK 0..4); callers sort on it, so Exact stays above Structural.
/// </summary>
public enum SourceEvidenceStatus
{
    None,
    Structural,
    Exact,
    Blocked,
    Rejected,
    /// <summary>No evidence found; never stored, the same value as None.</summary>
    Missing = None
}

/// <summary>
/// Distinguishes values read automatically from those typed or confirmed by a user.
/// </summary>
public enum EvidenceOrigin
{
    MachineExtracted,
    UserEntered,
    UserConfirmed,
    Machine = MachineExtracted,
    StandardProcedure = MachineExtracted,
    UserAssertion = UserEntered
}

public enum SourceGenerationReadiness
{
    Blocked,
    Experimental,
    Verified
}

public enum RelationshipKind
{
    ParentOriginal,
    DerivedModified,
    RelatedFirmware,
    Modification = ParentOriginal,
    /// <summary>Kind 0 is the one kind shown apart from the others (as Replaced / FamilyRelated).</summary>
    Replaces = ParentOriginal,
    DerivedFrom = DerivedModified,
    Duplicate = RelatedFirmware
}

public enum FirmwareState
{
    Unknown,
    Original,
    Modified,
    OriginalReference = Original,
    Solution = Modified,
    ReadyVariant = Modified,
    Developer = Modified
}

public enum ChecksumStatus
{
    Unknown,
    NotDetermined,
    Valid,
    Invalid,
    CorrectedByCalibrator,
    CorrectedByFlasher,
    /// <summary>Checksum verified, calibration verification number not available.</summary>
    ChecksumKnownCvnMissing,
    NotValidated = NotDetermined,
    Unchecked = NotDetermined,
    NotFound = NotDetermined,
    Unconfirmed = NotDetermined,
    Certified = Valid,
    CertificationFailed = Invalid
}

public enum ConfidenceLevel
{
    Unknown,
    VerifiedExact,
    Verified,
    HighConfidence,
    Possible,
    Conflict,
    /// <summary>Likely but not established; counted with Definite and High, unlike Possible.</summary>
    Probable,
    /// <summary>No analysis result could be produced.</summary>
    Failed,
    None = Unknown,
    Definite = VerifiedExact,
    Confirmed = Verified,
    High = HighConfidence
}

public enum MatchCategory
{
    Unknown,
    ExactFileMatch,
    ExactCanonicalFirmwareMatch,
    SameSoftware,
    RelatedFirmware,
    New = Unknown,
    AlreadyStored = ExactFileMatch
}
