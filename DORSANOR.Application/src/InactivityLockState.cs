namespace DORSANOR.Application;

/// <summary>Pure idle-timeout state machine for the local PIN gate. The clock is injected so the
/// transition timing can be tested without waiting for real time to pass.</summary>
public sealed class InactivityLockState
{
  private readonly TimeSpan timeout;
  private DateTimeOffset lastActivity;

  public InactivityLockState(TimeSpan timeout, DateTimeOffset now, bool configured)
  {
    this.timeout = timeout;
    this.lastActivity = now;
    // When PIN protection is on we start in the locked state: a freshly opened editor must not be
    // usable before the user has entered the PIN for this session.
    this.IsLocked = configured;
  }

  public bool IsLocked { get; private set; }

  /// <summary>
  /// Activity while locked is ignored, so the idle clock restarts only through Unlock.
  /// </summary>
  public void RecordActivity(DateTimeOffset now)
  {
    if (!IsLocked) this.lastActivity = now;
  }

  public void Unlock(DateTimeOffset now)
  {
    this.IsLocked = false;
    this.lastActivity = now;
  }

  public bool Check(DateTimeOffset now, bool configured)
  {
    // The setting may have been switched off while unlocked; never leave a session locked once the
    // user has turned the gate off.
    if (!configured)
    {
      IsLocked = false;
      lastActivity = now;
      return false;
    }
    // Locks exactly when idle time reaches the timeout; an already locked state stays locked until
    // Unlock.
    if (!IsLocked && now - lastActivity >= timeout) IsLocked = true;
    return IsLocked;
  }
}
