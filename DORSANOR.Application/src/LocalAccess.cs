namespace DORSANOR.Application;

public sealed record LocalAccessVerification(bool Succeeded, LocalAccessLockoutStatus Lockout);

public sealed record LocalAccessLockoutStatus(int FailedAttempts, DateTimeOffset? LockedUntil)
{
  public bool IsLocked(DateTimeOffset now) => LockedUntil is { } until && until > now;
  /// <summary>
  /// Duration the next failure would trigger; checked addition throws instead of wrapping at
  /// int.MaxValue.
  /// </summary>
  public TimeSpan? NextFailureLockout => LocalAccessPolicy.LockoutDuration(checked(FailedAttempts + 1));
}

public static class LocalAccessPolicy
{
  /// <summary>
  /// Example: 6 failures give 14 days, 7 give 28; the exponent stops growing after 25 failures,
  /// where the duration is still within TimeSpan (14 days * 2^20 is not).
  /// </summary>
  public static TimeSpan? LockoutDuration(int failures) => failures switch
  {
    < 3 => null,
    3 => TimeSpan.FromMinutes(15),
    4 => TimeSpan.FromHours(12),
    5 => TimeSpan.FromHours(36),
    _ => TimeSpan.FromDays(14 * Math.Pow(2, Math.Min(failures - 6, 19))),
  };
}
