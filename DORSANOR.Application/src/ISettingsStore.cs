/*
 * Defines loading and saving of user settings, plus a default load, modify and save helper.
 */
namespace DORSANOR.Application;

public interface ISettingsStore
{
  Task<UserSettings> LoadAsync();
  Task SaveAsync(UserSettings settings);

  async Task<UserSettings> UpdateAsync(Func<UserSettings, UserSettings> update)
  {
    var current = await LoadAsync();
    // The delegate's result, not the loaded value, is what gets saved and returned.
    var settings = update(current);
    await SaveAsync(settings);
    return settings;
  }
}
