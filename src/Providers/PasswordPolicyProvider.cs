/*
 * Reads and writes the password policy and the banned-word list as JSON files in the server
 * configuration folder, and checks passwords against them. Loading never throws: a missing file, a
 * bad file, or JSON that is null gives default settings or an empty list. Saving returns false
 * instead of throwing. A policy save is refused when the settings' own Validate reports errors,
 * and the existing file is copied to a backup first. ValidatePassword rereads the policy file on
 * every call, and the banned-word file is reread on every validation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sytaro.ConfigurationManager.Models;
using Sytaro.Core.Helpers;
using Splat;
using Newtonsoft.Json;

namespace Sytaro.ConfigurationManager.Providers
{
    /// <summary>
    /// Provider for managing password policy settings and banned words list
    /// </summary>
    public class PasswordPolicyProvider : IEnableLogger
    {
        /// <summary>
        /// All three paths share one folder and are fixed once per process, when the class is first
        /// used.
        /// </summary>
        private static readonly string PASSWORD_POLICY_SETTINGS_FILE = 
            Path.Combine(FileStorageHelper.QuaviViaServerConfigPath, "PasswordPolicySettings.json");
        
        private static readonly string PASSWORD_BANNED_WORDS_FILE = 
            Path.Combine(FileStorageHelper.QuaviViaServerConfigPath, "PasswordBannedWordsList.json");
        
        /// <summary>
        /// Overwritten with the previous policy file on each save; nothing here reads it back.
        /// </summary>
        private static readonly string PASSWORD_POLICY_BACKUP_FILE = 
            Path.Combine(FileStorageHelper.QuaviViaServerConfigPath, "PasswordPolicySettings.backup.json");

        /// <summary>
        /// Gets the current password policy settings
        /// </summary>
        public PasswordPolicySettings GetPasswordPolicySettings()
        {
            try
            {
                if (File.Exists(PASSWORD_POLICY_SETTINGS_FILE))
                {
                    var jsonData = File.ReadAllText(PASSWORD_POLICY_SETTINGS_FILE);
                    var settings = JsonConvert.DeserializeObject<PasswordPolicySettings>(jsonData);
                    // A file whose content is the JSON literal null deserializes to null, so a new
                    // default object is returned in its place.
                    return settings ?? new PasswordPolicySettings();
                }
            }
            catch (Exception ex)
            {
                // Malformed JSON and I/O errors are handled alike, and both fall through to
                // defaults, so callers cannot tell a broken file from a missing one.
                this.Log().Warn($"Failed to load password policy settings from file: {ex.Message}");
            }
            
            // Return default settings if file doesn't exist or loading fails
            return new PasswordPolicySettings();
        }

        /// <summary>
        /// Gets the current banned words list
        /// </summary>
        public List<string> GetBannedWordsList()
        {
            try
            {
                if (File.Exists(PASSWORD_BANNED_WORDS_FILE))
                {
                    var jsonData = File.ReadAllText(PASSWORD_BANNED_WORDS_FILE);
                    var bannedWords = JsonConvert.DeserializeObject<List<string>>(jsonData);
                    // A null result from deserialization becomes an empty list, just as a missing
                    // or unreadable file does.
                    return bannedWords ?? new List<string>();
                }
            }
            catch (Exception ex)
            {
                this.Log().Warn($"Failed to load banned words list from file: {ex.Message}");
            }
            
            // Return empty list if file doesn't exist or loading fails
            return new List<string>();
        }

        /// <summary>
        /// Saves the password policy settings
        /// </summary>
        public bool SavePasswordPolicySettings(PasswordPolicySettings settings)
        {
            try
            {
                // Validate settings before saving
                var validationErrors = settings.Validate();
                // Any validation error stops the save before the disk is touched; two errors such
                // as "a" and "b" are logged as "a, b". A null settings argument throws on the
                // Validate call and the catch below turns that into false.
                if (validationErrors.Count > 0)
                {
                    this.Log().Error($"Password policy validation failed: {string.Join(", ", validationErrors)}");
                    return false;
                }

                // Convert ConfigurationManager settings to server format
                var serverSettings = ConvertToServerSettings(settings);
                
                // Use direct file save since we have access to the file system
                // The server should automatically check for file changes
                var result = SaveSettingsDirectly(settings);
                if (result)
                {
                    this.Log().Info("Settings saved to file. Server should automatically reload settings.");
                }

                if (result)
                {
                    this.Log().Info("Password policy settings saved successfully");
                }
                else
                {
                    this.Log().Error("Failed to save password policy settings");
                }

                return result;
            }
            catch (Exception ex)
            {
                this.Log().Error($"Failed to save password policy settings: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Directly saves settings to file
        /// </summary>
        private bool SaveSettingsDirectly(PasswordPolicySettings settings)
        {
            try
            {
                // Creates the configuration folder on the first save so that WriteAllText does not
                // fail on a missing directory.
                var directory = Path.GetDirectoryName(PASSWORD_POLICY_SETTINGS_FILE);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Create backup if file exists
                if (File.Exists(PASSWORD_POLICY_SETTINGS_FILE))
                {
                    // The old file is copied over the backup before the write, so the backup
                    // always holds exactly one earlier version. The new JSON uses camelCase names,
                    // which still load because Newtonsoft.Json matches property names
                    // case-insensitively by default.
                    File.Copy(PASSWORD_POLICY_SETTINGS_FILE, PASSWORD_POLICY_BACKUP_FILE, true);
                }

                // Serialize to JSON with indented formatting
                var jsonData = JsonConvert.SerializeObject(settings, new JsonSerializerSettings
                {
                    Formatting = Formatting.Indented,
                    ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(),
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                });
                
                // Write directly to file
                File.WriteAllText(PASSWORD_POLICY_SETTINGS_FILE, jsonData);
                
                // Reached only after the write completes; any failure in creating the folder,
                // copying the backup or writing is logged and returned as false.
                return true;
            }
            catch (Exception ex)
            {
                this.Log().Error($"Failed to save settings directly to file: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Converts ConfigurationManager.Models.PasswordPolicySettings to server format
        /// </summary>
        private object ConvertToServerSettings(PasswordPolicySettings settings)
        {
            // Return the settings object directly since it now has the correct format
            return settings;
        }


        /// <summary>
        /// Saves the banned words list
        /// </summary>
        public bool SaveBannedWordsList(List<string> bannedWords)
        {
            try
            {
                // Each step is logged at Info level, including the full JSON and the file content
                // read back, so large lists produce large log entries.
                this.Log().Info($"SaveBannedWordsList called with {bannedWords?.Count ?? 0} words");
                this.Log().Info($"Target file: {PASSWORD_BANNED_WORDS_FILE}");
                
                var directory = Path.GetDirectoryName(PASSWORD_BANNED_WORDS_FILE);
                this.Log().Info($"Target directory: {directory}");
                
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                    this.Log().Info("Created directory");
                }

                // Ensure bannedWords is not null
                var wordsToSave = bannedWords ?? new List<string>();
                // A null argument is saved as an empty JSON array, so a later load gives an empty
                // list.
                this.Log().Info($"Words to serialize: {wordsToSave.GetType().Name}, Count: {wordsToSave.Count}");

                var jsonData = JsonConvert.SerializeObject(wordsToSave, Formatting.Indented);
                this.Log().Info($"JSON to save: {jsonData}");
                
                // Test roundtrip deserialization
                try
                {
                    // The round-trip parse is only logged; a failure here does not stop the write
                    // below.
                    var testDeserialization = JsonConvert.DeserializeObject<List<string>>(jsonData);
                    this.Log().Info($"Test deserialization successful, got {testDeserialization?.Count ?? 0} words back");
                }
                catch (Exception ex)
                {
                    this.Log().Error($"Test deserialization failed: {ex.Message}");
                }
                
                // Write directly to file
                File.WriteAllText(PASSWORD_BANNED_WORDS_FILE, jsonData);
                
                this.Log().Info($"File written successfully to {PASSWORD_BANNED_WORDS_FILE}");
                
                // Verify the file was actually written
                if (File.Exists(PASSWORD_BANNED_WORDS_FILE))
                {
                    // The read-back is only logged; the method returns true once WriteAllText has
                    // succeeded.
                    var fileInfo = new FileInfo(PASSWORD_BANNED_WORDS_FILE);
                    this.Log().Info($"File exists, size: {fileInfo.Length} bytes");
                    
                    // Read back the file to verify content
                    var fileContent = File.ReadAllText(PASSWORD_BANNED_WORDS_FILE);
                    this.Log().Info($"File content verification: {fileContent}");
                }
                else
                {
                    this.Log().Error("File was not created!");
                }
                
                this.Log().Info("Banned words list saved successfully");
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from folder creation, serialization or writing ends here and gives
                // false.
                this.Log().Error($"Failed to save banned words list: {ex.Message}");
                return false;
            }
        }





        /// <summary>
        /// Validates a new password against the current policy settings
        /// </summary>
        /// <param name="password">The password to validate</param>
        /// <param name="operatorName">The operator's name to check for</param>
        /// <param name="operatorUsername">The operator's username to check for</param>
        /// <returns>List of validation errors, empty if validation passes</returns>
        public List<string> ValidatePassword(string password, string operatorName = null, string operatorUsername = null)
        {
            // Reads the policy file fresh each time; if it is missing or broken, the
            // PasswordPolicySettings defaults apply.
            var settings = GetPasswordPolicySettings();
            return ValidatePasswordAgainstSettings(password, settings, operatorName, operatorUsername);
        }

        /// <summary>
        /// Validates a password against specific settings
        /// </summary>
        public List<string> ValidatePasswordAgainstSettings(string password, PasswordPolicySettings settings, 
            string operatorName = null, string operatorUsername = null)
        {
            var errors = new List<string>();

            // Null or empty input returns at once with this single error, so no other rule is
            // reported with it.
            if (string.IsNullOrEmpty(password))
            {
                errors.Add("Password cannot be empty");
                return errors;
            }

            // Length validation
            if (password.Length < settings.MinimumLength)
            {
                errors.Add($"Password must be at least {settings.MinimumLength} characters long");
            }

            // Errors build up instead of stopping at the first. For example, "abc" with
            // MinimumLength 8 and RequireDigit set gives both the length message and the digit
            // message.
            if (password.Length > settings.MaximumLength)
            {
                errors.Add($"Password must be no more than {settings.MaximumLength} characters long");
            }

            // Character requirements
            if (settings.RequireLowercase && !password.Any(char.IsLower))
            {
                errors.Add("Password must contain at least one lowercase letter");
            }

            // char.IsUpper, IsLower and IsDigit are Unicode-aware, so accented letters and
            // non-ASCII digits also meet these rules.
            if (settings.RequireUppercase && !password.Any(char.IsUpper))
            {
                errors.Add("Password must contain at least one uppercase letter");
            }

            if (settings.RequireDigit && !password.Any(char.IsDigit))
            {
                errors.Add("Password must contain at least one digit");
            }

            // Any character that is not a letter or digit counts as special, including spaces.
            if (settings.RequireNonLetterOrDigit && !password.Any(c => !char.IsLetterOrDigit(c)))
            {
                errors.Add("Password must contain at least one special character");
            }

            // Unique characters requirement
            if (settings.MinimumUniqueCharacters > 0)
            {
                // Distinct is case-sensitive, so "aA" has 2 unique characters, while "aaab" has 2
                // and fails a minimum of 3.
                var uniqueChars = password.Distinct().Count();
                if (uniqueChars < settings.MinimumUniqueCharacters)
                {
                    errors.Add($"Password must contain at least {settings.MinimumUniqueCharacters} unique characters");
                }
            }

            // Banned characters
            if (!string.IsNullOrEmpty(settings.BannedCharacters))
            {
                var bannedChars = settings.BannedCharacters.ToCharArray();
                // Every occurrence is collected and then Distinct trims the message: with banned
                // "#$", the password "a#b#$" reports "#, $".
                var foundBannedChars = password.Where(c => bannedChars.Contains(c)).ToList();
                if (foundBannedChars.Any())
                {
                    errors.Add($"Password contains banned characters: {string.Join(", ", foundBannedChars.Distinct())}");
                }
            }

            // Operator-based restrictions
            if (settings.PreventOperatorNameInPassword && !string.IsNullOrEmpty(operatorName))
            {
                // The name is split on spaces, and only parts of 3 or more characters are checked,
                // ignoring case. For example, "Jo Smith" blocks "xSMITH1" but not "jo". The loop
                // stops at the first match, so the error appears only once.
                var nameParts = operatorName.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var namePart in nameParts)
                {
                    if (namePart.Length >= 3 && password.IndexOf(namePart, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        errors.Add("Password cannot contain operator's name");
                        break;
                    }
                }
            }

            if (settings.PreventOperatorUsernameInPassword && !string.IsNullOrEmpty(operatorUsername))
            {
                // The whole username is matched as one substring, ignoring case; usernames shorter
                // than 3 characters are never checked.
                if (operatorUsername.Length >= 3 && password.IndexOf(operatorUsername, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    errors.Add("Password cannot contain operator's username");
                }
            }

            // Banned words check
            var bannedWords = GetBannedWordsList();
            // The banned words are read from disk here even when the settings were passed in.
            // Empty entries are skipped, and the first match ends the loop, so only one word is
            // named; for example, "pass" matches "MyPassword1".
            if (bannedWords != null && bannedWords.Any())
            {
                foreach (var bannedWord in bannedWords)
                {
                    if (!string.IsNullOrEmpty(bannedWord) && password.IndexOf(bannedWord, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        errors.Add($"Password cannot contain the word '{bannedWord}'");
                        break;
                    }
                }
            }

            // An empty list means the password passed every rule that is enabled.
            return errors;
        }
    }
}
