/*
 * Tests password policy rules at three levels: the PasswordPolicySettings model,
 * PasswordPolicyProvider's saving and loading of the policy and banned-words files, and
 * PasswordPolicyViewModel. Each test instance moves the policy, backup and banned-words files out
 * of the server's Config folder through ServerConfigFolderBackup. The files are put back on
 * Dispose, so every test starts with those files missing and leaves the machine as it found it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Sytaro.ConfigurationManager.Models;
using Sytaro.ConfigurationManager.Providers;
using Sytaro.ConfigurationManager.ViewModels;
using Sytaro.Core.Helpers;
using Xunit;

namespace Sytaro.ConfigurationManager.Tests
{
    public class PasswordPolicyTests : IDisposable
    {
        /// <summary>
        /// Files in the server's Config folder that the provider reads and writes; the backup
        /// receives the previous policy on save.
        /// </summary>
        private const string PolicyFile = "PasswordPolicySettings.json";
        private const string BackupFile = "PasswordPolicySettings.backup.json";
        private const string WordsFile = "PasswordBannedWordsList.json";

        private readonly ServerConfigFolderBackup _folder = new ServerConfigFolderBackup(PolicyFile, BackupFile, WordsFile);
        private readonly PasswordPolicyProvider _provider = new PasswordPolicyProvider();

        public void Dispose() => _folder.Dispose();

        [Fact]
        public void Provider_ValidatePassword_FollowsSavedPolicyAndBannedWords()
        {
            // With RequireDigit off, 'Abcd#efg' below passes with no digit.
            Assert.True(_provider.SavePasswordPolicySettings(new PasswordPolicySettings { RequireDigit = false }));
            Assert.True(_provider.SaveBannedWordsList(new List<string> { "Quavi", "Via" }));

            Assert.Equal(new[] { "Quavi", "Via" }, _provider.GetBannedWordsList());
            // 'Abcd#efg' has eight characters, both cases and a special character, and contains
            // neither banned word.
            Assert.Empty(_provider.ValidatePassword("Abcd#efg"));
            // Matching ignores case ('quavi' hits 'Quavi'), and only one message comes back even
            // though 'VIA' is also present.
            Assert.Equal(new[] { "Password cannot contain the word 'Quavi'" }, _provider.ValidatePassword("Ab#quaviVIA"));

            // A null list is saved as empty, and each validation rereads the file.
            Assert.True(_provider.SaveBannedWordsList(null));
            Assert.Empty(_provider.ValidatePassword("Ab#quaviVIA"));
        }

        [Fact]
        public void Validate_ReportsEveryBrokenRule()
        {
            // The default settings break no rule.
            Assert.Empty(new PasswordPolicySettings().Validate());

            // A minimum of 0 and a maximum of -1 trip several dependent rules at once; 'argon2id'
            // fails because only the exact spelling 'Argon2id' is accepted.
            var broken = new PasswordPolicySettings
            {
                MinimumLength = 0,
                MaximumLength = -1,
                BannedCharacters = new string('x', 257),
                HashAlgorithm = "argon2id",
                SessionExpirationMinutes = 0
            };
            // The messages are compared as an ordered list, so the order in which the rules are
            // checked is part of what is tested.
            Assert.Equal(new[]
            {
                "Minimum length must be at least 1",
                "Maximum length cannot be less than minimum length",
                "Minimum unique characters cannot exceed minimum length",
                "Minimum length must be at least 4 when all character type requirements are enabled",
                "Banned characters string cannot exceed 256 characters",
                "Hash algorithm must be either 'Argon2id' or 'PBKDF2'",
                "Session expiration minutes must be at least 1"
            }, broken.Validate());

            // The upper bounds: 257 is over the 256 length limit and 1441 is over 1440 minutes;
            // 'PBKDF2' is accepted, so no algorithm message appears.
            var tooHigh = new PasswordPolicySettings { MaximumLength = 257, SessionExpirationMinutes = 1441, HashAlgorithm = "PBKDF2" };
            Assert.Equal(new[]
            {
                "Maximum length cannot exceed 256",
                "Session expiration minutes cannot exceed 1440 (24 hours)"
            }, tooHigh.Validate());
        }

        [Fact]
        public void ValidatePassword_ModelAndProvider_ApplyTheSameRules()
        {
            var settings = new PasswordPolicySettings
            {
                MaximumLength = 12,
                BannedCharacters = "#@",
                PasswordBannedWordsList = new List<string> { "", "secret", "word" }
            };
            // The same list is saved through the provider, so the model and the provider see the
            // same banned words, including the empty entry.
            Assert.True(_provider.SaveBannedWordsList(settings.PasswordBannedWordsList));

            // Asserts that the model and the provider give identical messages in the same order
            // for the same input.
            void Check(string password, string name, string username, params string[] expected)
            {
                Assert.Equal(expected, settings.ValidatePassword(password, name, username));
                Assert.Equal(expected, _provider.ValidatePasswordAgainstSettings(password, settings, name, username));
            }

            // An empty password yields only the empty message, with no other rule reported.
            Check("", "Jo Smith", "josm", "Password cannot be empty");
            // '!!!' has three characters but one unique one, and no letter or digit; it has a
            // special character, and with a null name and username no name check applies.
            Check("!!!", null, null,
                "Password must be at least 8 characters long",
                "Password must contain at least one lowercase letter",
                "Password must contain at least one uppercase letter",
                "Password must contain at least one digit",
                "Password must contain at least 3 unique characters");
            // The password is 27 characters against a maximum of 12, holds both banned characters,
            // holds 'smith' from the name and 'JOSM' for 'josm', and holds 'Secret' for 'secret';
            // the empty banned word adds no message.
            Check("Zz@smith#1@JOSM-Secret-Word", "Jo Smith", "josm",
                "Password must be no more than 12 characters long",
                "Password contains banned characters: @, #",
                "Password cannot contain operator's name",
                "Password cannot contain operator's username",
                "Password cannot contain the word 'secret'");
            // Name parts and usernames under three characters are not looked for.
            Check("Abcdefg1jo", "Jo Ab", "jo", "Password must contain at least one special character");
        }

        [Fact]
        public void SavePasswordPolicySettings_BacksUpPreviousFile_AndRefusesInvalidSettings()
        {
            // The first save finds no earlier file, so no backup is made; the second save copies
            // the length-10 policy into the backup.
            Assert.True(_provider.SavePasswordPolicySettings(new PasswordPolicySettings { MinimumLength = 10 }));
            Assert.False(File.Exists(_folder.PathOf(BackupFile)));
            Assert.True(_provider.SavePasswordPolicySettings(new PasswordPolicySettings { MinimumLength = 12 }));

            // Invalid settings and null settings are both refused and leave the saved file
            // untouched, as the assertions below confirm.
            Assert.False(_provider.SavePasswordPolicySettings(new PasswordPolicySettings { MinimumLength = 0 }));
            Assert.False(_provider.SavePasswordPolicySettings(null));

            Assert.Equal(12, _provider.GetPasswordPolicySettings().MinimumLength);
            var backup = JsonConvert.DeserializeObject<PasswordPolicySettings>(File.ReadAllText(_folder.PathOf(BackupFile)));
            Assert.Equal(10, backup.MinimumLength);
        }

        [Fact]
        public void Loading_GivesDefaultsForMissingBrokenOrNullFiles()
        {
            // Creates the Config folder so that the files below can be written.
            FileStorageHelper.EnsurePathsExist();
            // There are three cases: no files at all, truncated JSON, and the literal null. The
            // banned-words file gets the same text with '{' turned into '['.
            foreach (var content in new[] { null, "{\"minimumLength\": 20,", "null" })
            {
                if (content != null)
                {
                    File.WriteAllText(_folder.PathOf(PolicyFile), content);
                    File.WriteAllText(_folder.PathOf(WordsFile), content.Replace("{", "["));
                }

                var loaded = _provider.GetPasswordPolicySettings();
                // Each case falls back to the defaults: a minimum length of 8, 1440 session
                // minutes and an empty banned list.
                Assert.Equal(8, loaded.MinimumLength);
                Assert.Equal(1440, loaded.SessionExpirationMinutes);
                Assert.Empty(_provider.GetBannedWordsList());
            }
        }

        [Fact]
        public void ViewModel_TestPassword_ShowsPassOrFail_WithBannedSpaceSpelledOut()
        {
            // A space is the only banned character, so the failure message must spell it out as
            // <space>.
            Assert.True(_provider.SavePasswordPolicySettings(new PasswordPolicySettings { BannedCharacters = " " }));
            var vm = new PasswordPolicyViewModel(null, _provider);

            // Assigning TestPassword updates TestPasswordResult at once, with no command being
            // run.
            vm.TestPassword = "Ab1# xyz";
            Assert.Equal("This password would FAIL: Password contains banned characters: <space>", vm.TestPasswordResult);

            vm.TestPassword = "Ab1#xyz!";
            Assert.Equal("This password would PASS all policy requirements", vm.TestPasswordResult);
        }

        [Fact]
        public async Task ViewModel_RemoveBannedWord_SavesRemainingList()
        {
            var vm = new PasswordPolicyViewModel(null, _provider);
            vm.BannedWordsList.Add("alpha");
            vm.BannedWordsList.Add("beta");

            // The remove command is disabled while no word is selected.
            Assert.False(await vm.RemoveBannedWordCommand.CanExecute.FirstAsync());
            vm.SelectedBannedWord = "alpha";
            await vm.RemoveBannedWordCommand.Execute();

            // After removal the selection is cleared to an empty string, and the remaining list
            // has already been written through the provider.
            Assert.Equal("", vm.SelectedBannedWord);
            Assert.Equal(new[] { "beta" }, _provider.GetBannedWordsList());
        }

        [Fact]
        public async Task ViewModel_InvalidSettings_SetValidationErrors_AndBlockSaving()
        {
            var vm = new PasswordPolicyViewModel(null, _provider);

            // Each property change revalidates at once: ValidationErrors, HasValidationErrors,
            // CanSave and the save command's CanExecute all follow it.
            vm.MinimumLength = 0;
            Assert.True(vm.HasValidationErrors);
            Assert.Contains("Minimum length must be at least 1", vm.ValidationErrors);
            Assert.False(vm.CanSave);
            Assert.False(await vm.SaveSettingsCommand.CanExecute.FirstAsync());

            vm.MinimumLength = 9;
            Assert.False(vm.HasValidationErrors);
            Assert.Empty(vm.ValidationErrors);
            Assert.True(vm.CanSave);

            vm.SessionExpirationMinutes = 0;
            // Only the one broken rule is listed, so the errors from the earlier minimum-length
            // change are gone.
            Assert.Equal(new[] { "Session expiration minutes must be at least 1" }, vm.ValidationErrors);
            Assert.False(vm.CanSave);
        }
    }
}
