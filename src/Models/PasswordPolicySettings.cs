/*
 * Holds the password and session policy an operator edits, under lower-camel-case JSON names. Each
 * setting raises a change notification so bound views update. Validate checks the settings against
 * each other and against fixed limits, ValidatePassword checks one password against them, and
 * Clone makes an independent copy. Both validators collect a message for every failed rule instead
 * of stopping at the first, except that an empty password returns at once.
 */
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sytaro.ConfigurationManager.Models
{
    /// <summary>
    /// Password policy configuration settings
    /// </summary>
    public class PasswordPolicySettings : ReactiveObject
    {
        private int _minimumUniqueCharacters = 3;
        [JsonProperty("minimumUniqueCharacters")]
        public int MinimumUniqueCharacters
        {
            get => _minimumUniqueCharacters;
            // RaiseAndSetIfChanged stores and notifies only when the value differs; a value of
            // zero or less turns the unique-character check in ValidatePassword off.
            set => this.RaiseAndSetIfChanged(ref _minimumUniqueCharacters, value);
        }

        private int _minimumLength = 8;
        [JsonProperty("minimumLength")]
        public int MinimumLength
        {
            get => _minimumLength;
            set => this.RaiseAndSetIfChanged(ref _minimumLength, value);
        }

        private int _maximumLength = 128;
        [JsonProperty("maximumLength")]
        public int MaximumLength
        {
            get => _maximumLength;
            // Validate rejects any value above 256 or below MinimumLength.
            set => this.RaiseAndSetIfChanged(ref _maximumLength, value);
        }

        private bool _requireLowercase = true;
        [JsonProperty("requireLowercase")]
        public bool RequireLowercase
        {
            get => _requireLowercase;
            set => this.RaiseAndSetIfChanged(ref _requireLowercase, value);
        }

        private bool _requireUppercase = true;
        [JsonProperty("requireUppercase")]
        public bool RequireUppercase
        {
            get => _requireUppercase;
            set => this.RaiseAndSetIfChanged(ref _requireUppercase, value);
        }

        private bool _requireDigit = true;
        [JsonProperty("requireDigit")]
        public bool RequireDigit
        {
            get => _requireDigit;
            set => this.RaiseAndSetIfChanged(ref _requireDigit, value);
        }

        private bool _requireNonLetterOrDigit = true;
        [JsonProperty("requireNonLetterOrDigit")]
        public bool RequireNonLetterOrDigit
        {
            get => _requireNonLetterOrDigit;
            // Each of the four Require flags that is on adds one to the length Validate demands of
            // MinimumLength, and adds one check to ValidatePassword.
            set => this.RaiseAndSetIfChanged(ref _requireNonLetterOrDigit, value);
        }

        /// <summary>
        /// Every character in this string is banned on its own and compared exactly; an empty or
        /// null string turns the check off.
        /// </summary>
        private string _bannedCharacters = "";
        [JsonProperty("bannedCharacters")]
        public string BannedCharacters
        {
            get => _bannedCharacters;
            set => this.RaiseAndSetIfChanged(ref _bannedCharacters, value);
        }

        /// <summary>
        /// Checks each space-separated word of three or more characters in the operator name,
        /// ignoring case.
        /// </summary>
        private bool _preventOperatorNameInPassword = true;
        [JsonProperty("preventOperatorNameInPassword")]
        public bool PreventOperatorNameInPassword
        {
            get => _preventOperatorNameInPassword;
            set => this.RaiseAndSetIfChanged(ref _preventOperatorNameInPassword, value);
        }

        private bool _preventOperatorUsernameInPassword = true;
        [JsonProperty("preventOperatorUsernameInPassword")]
        public bool PreventOperatorUsernameInPassword
        {
            get => _preventOperatorUsernameInPassword;
            // Checks the username as a whole, ignoring case, when it has three or more characters.
            set => this.RaiseAndSetIfChanged(ref _preventOperatorUsernameInPassword, value);
        }

        /// <summary>
        /// Replacing the list raises a change notification, but adding to it or removing from it in
        /// place does not.
        /// </summary>
        private List<string> _passwordBannedWordsList = new List<string>();
        [JsonProperty("passwordBannedWordsList")]
        public List<string> PasswordBannedWordsList
        {
            get => _passwordBannedWordsList;
            set => this.RaiseAndSetIfChanged(ref _passwordBannedWordsList, value);
        }

        /// <summary>
        /// Validate accepts only the exact strings Argon2id or PBKDF2; case matters, so argon2id is
        /// rejected.
        /// </summary>
        private string _hashAlgorithm = "Argon2id";
        [JsonProperty("hashAlgorithm")]
        public string HashAlgorithm
        {
            get => _hashAlgorithm;
            set => this.RaiseAndSetIfChanged(ref _hashAlgorithm, value);
        }

        private bool _autoRehashLegacyPasswords = true;
        [JsonProperty("autoRehashLegacyPasswords")]
        public bool AutoRehashLegacyPasswords
        {
            get => _autoRehashLegacyPasswords;
            set => this.RaiseAndSetIfChanged(ref _autoRehashLegacyPasswords, value);
        }

        private bool _enableSessionExpiration = false;
        [JsonProperty("enableSessionExpiration")]
        public bool EnableSessionExpiration
        {
            get => _enableSessionExpiration;
            set => this.RaiseAndSetIfChanged(ref _enableSessionExpiration, value);
        }

        private int _sessionExpirationMinutes = 180;
        [JsonProperty("sessionExpirationMinutes")]
        public int SessionExpirationMinutes
        {
            get => _sessionExpirationMinutes;
            set => this.RaiseAndSetIfChanged(ref _sessionExpirationMinutes, value);
        }

        public PasswordPolicySettings()
        {
            // Set defaults
            MinimumUniqueCharacters = 3;
            MinimumLength = 8;
            MaximumLength = 128;
            RequireLowercase = true;
            RequireUppercase = true;
            RequireDigit = true;
            RequireNonLetterOrDigit = true;
            BannedCharacters = "";
            PreventOperatorNameInPassword = true;
            PreventOperatorUsernameInPassword = true;
            PasswordBannedWordsList = new List<string>();
            HashAlgorithm = "Argon2id";
            AutoRehashLegacyPasswords = true;
            EnableSessionExpiration = false;
            // This replaces the field's 180, so a new instance starts at 1440 minutes, the highest
            // value Validate allows.
            SessionExpirationMinutes = 1440;
        }

        /// <summary>
        /// Validate the password policy settings
        /// </summary>
        /// <returns>List of validation errors</returns>
        public List<string> Validate()
        {
            var errors = new List<string>();

            // Every rule is checked and each failure adds its own message, so several errors can
            // come back together.
            if (MinimumLength < 1)
                errors.Add("Minimum length must be at least 1");
            
            if (MaximumLength < MinimumLength)
                errors.Add("Maximum length cannot be less than minimum length");
            
            // A value equal to MinimumLength is allowed: 8 unique with length 8 passes, while 9
            // with 8 fails.
            if (MinimumUniqueCharacters > MinimumLength)
                errors.Add("Minimum unique characters cannot exceed minimum length");

            var requirements = 0;
            if (RequireLowercase) requirements++;
            if (RequireUppercase) requirements++;
            if (RequireDigit) requirements++;
            if (RequireNonLetterOrDigit) requirements++;

            // With MinimumLength 2 and all four flags on, requirements is 4 and this error is
            // added, because a password needs at least one character of each required type; with
            // only RequireLowercase and RequireDigit on, 2 passes.
            if (requirements > 0 && MinimumLength < requirements)
                errors.Add($"Minimum length must be at least {requirements} when all character type requirements are enabled");

            if (MaximumLength > 256)
                errors.Add("Maximum length cannot exceed 256");

            // A null BannedCharacters passes, as does any string of up to 256 characters.
            if (!string.IsNullOrEmpty(BannedCharacters) && BannedCharacters.Length > 256)
                errors.Add("Banned characters string cannot exceed 256 characters");

            if (HashAlgorithm != "Argon2id" && HashAlgorithm != "PBKDF2")
                errors.Add("Hash algorithm must be either 'Argon2id' or 'PBKDF2'");

            // Both limits apply whether or not EnableSessionExpiration is on, so 0 or 2000 fails
            // even when expiration is off.
            if (SessionExpirationMinutes < 1)
                errors.Add("Session expiration minutes must be at least 1");

            if (SessionExpirationMinutes > 1440)
                errors.Add("Session expiration minutes cannot exceed 1440 (24 hours)");

            return errors;
        }

        /// <summary>
        /// Create a clone of the settings
        /// </summary>
        /// <returns>Cloned settings</returns>
        public PasswordPolicySettings Clone()
        {
            // The initialiser runs after the constructor, so every default it sets is overwritten
            // with this instance's value. The banned word list is copied into a new list, with a
            // null list becoming empty, so editing the clone's list leaves this one unchanged.
            return new PasswordPolicySettings
            {
                MinimumUniqueCharacters = MinimumUniqueCharacters,
                MinimumLength = MinimumLength,
                MaximumLength = MaximumLength,
                RequireLowercase = RequireLowercase,
                RequireUppercase = RequireUppercase,
                RequireDigit = RequireDigit,
                RequireNonLetterOrDigit = RequireNonLetterOrDigit,
                BannedCharacters = BannedCharacters,
                PreventOperatorNameInPassword = PreventOperatorNameInPassword,
                PreventOperatorUsernameInPassword = PreventOperatorUsernameInPassword,
                PasswordBannedWordsList = new List<string>(PasswordBannedWordsList ?? new List<string>()),
                HashAlgorithm = HashAlgorithm,
                AutoRehashLegacyPasswords = AutoRehashLegacyPasswords,
                EnableSessionExpiration = EnableSessionExpiration,
                SessionExpirationMinutes = SessionExpirationMinutes
            };
        }

        /// <summary>
        /// Validate a password against the policy
        /// </summary>
        /// <param name="password">Password to validate</param>
        /// <param name="operatorName">Operator name to check against (optional)</param>
        /// <param name="operatorUsername">Operator username to check against (optional)</param>
        /// <returns>List of validation errors</returns>
        public List<string> ValidatePassword(string password, string operatorName = null, string operatorUsername = null)
        {
            var errors = new List<string>();

            // Null or empty returns this single message and skips every other check.
            if (string.IsNullOrEmpty(password))
            {
                errors.Add("Password cannot be empty");
                return errors;
            }

            // Length counts UTF-16 code units, so a character outside the Basic Multilingual Plane
            // counts as two.
            if (password.Length < MinimumLength)
                errors.Add($"Password must be at least {MinimumLength} characters long");
            
            if (password.Length > MaximumLength)
                errors.Add($"Password must be no more than {MaximumLength} characters long");

            // char.IsLower, IsUpper and IsDigit follow Unicode categories, so letters such as é
            // and digits from other scripts also count.
            if (RequireLowercase && !password.Any(char.IsLower))
                errors.Add("Password must contain at least one lowercase letter");
            
            if (RequireUppercase && !password.Any(char.IsUpper))
                errors.Add("Password must contain at least one uppercase letter");
            
            if (RequireDigit && !password.Any(char.IsDigit))
                errors.Add("Password must contain at least one digit");
            
            // Any character that is neither a letter nor a digit satisfies this, a space included.
            if (RequireNonLetterOrDigit && !password.Any(c => !char.IsLetterOrDigit(c)))
                errors.Add("Password must contain at least one special character");

            if (MinimumUniqueCharacters > 0)
            {
                // Distinct compares characters exactly, so aA1! has 4 unique characters while aaaA
                // has 2.
                var uniqueCount = password.Distinct().Count();
                if (uniqueCount < MinimumUniqueCharacters)
                    errors.Add($"Password must contain at least {MinimumUniqueCharacters} unique characters");
            }

            if (!string.IsNullOrEmpty(BannedCharacters))
            {
                var bannedChars = BannedCharacters.ToCharArray();
                // Each banned character is named once, in the order it first appears: with banned
                // characters #@ and password a@b@#, the message lists @, #.
                var foundBanned = password.Where(c => bannedChars.Contains(c)).ToList();
                if (foundBanned.Any())
                    errors.Add($"Password contains banned characters: {string.Join(", ", foundBanned.Distinct())}");
            }

            if (PreventOperatorNameInPassword && !string.IsNullOrEmpty(operatorName))
            {
                // Only spaces split the name. For a name Ab Cdef, Ab is too short and is skipped,
                // while Cdef is looked for anywhere in the password, ignoring case. At most one
                // message is added.
                var operatorNameWords = operatorName.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var word in operatorNameWords)
                {
                    if (word.Length >= 3 && password.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        errors.Add("Password cannot contain operator's name");
                        break;
                    }
                }
            }

            if (PreventOperatorUsernameInPassword && !string.IsNullOrEmpty(operatorUsername))
            {
                if (operatorUsername.Length >= 3 && password.IndexOf(operatorUsername, StringComparison.OrdinalIgnoreCase) >= 0)
                    errors.Add("Password cannot contain operator's username");
            }

            if (PasswordBannedWordsList != null && PasswordBannedWordsList.Any())
            {
                // Stops at the first banned word found, so only that word is named even if others
                // also match; null or empty entries are skipped.
                foreach (var bannedWord in PasswordBannedWordsList)
                {
                    if (!string.IsNullOrEmpty(bannedWord) && password.IndexOf(bannedWord, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        errors.Add($"Password cannot contain the word '{bannedWord}'");
                        break;
                    }
                }
            }

            return errors;
        }
    }
}
