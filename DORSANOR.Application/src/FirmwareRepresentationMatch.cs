namespace DORSANOR.Application;

using DORSANOR.Domain;

/// <param name="MatchedBytes">Verifizierte exakte Header-/Datenbyte bzw. Segment-Lückenund Koordinatengrößentreffer.</param>
/// <param name="Coverage">0..1 relativ zum Referenz- bzw. (Import-Segmentfootprint).</param>
/// <param name="CalibrationIdMatched">Byte-identische Kalibrierungsversion erkannt — nur dann <c>hinreichend</c>.</param>
public sealed record FirmwareRepresentationMatch(LibraryEntry Original, BinaryObject ReferenceBinary, ConfidenceLevel Confidence, long MatchedBytes, double Coverage, bool CalibrationIdMatched = false);
