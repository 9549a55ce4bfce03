/*
 * Backs a password-policy settings tab. It copies the stored policy and banned-word list from
 * PasswordPolicyProvider into bindable ReactiveUI properties, lets the user edit them, and writes
 * them back. Constructor subscriptions drive the data flow: every edited setting sets HasChanges,
 * a subset of settings reruns ValidateSettings into ValidationErrors and HasValidationErrors, and
 * those two flags together decide CanSave, which gates SaveSettingsCommand. Banned words bypass
 * that path and are sent to the provider on each add or remove. Typing in TestPassword asks the
 * provider to validate it, and a confirmation-gated command writes an admin reset flag into the
 * service's appSettings file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using Sytaro.ConfigurationManager.Providers;
using Sytaro.Core.UI;
using ReactiveUI;
using Splat;

namespace Sytaro.ConfigurationManager.ViewModels;

/// <summary>
/// Activation triggers the first load, so a freshly built instance shows the field defaults below
/// until its view activates. HostScreen and UrlPathSegment let a ReactiveUI router navigate to it.
/// </summary>
public class PasswordPolicyViewModel : TabReactiveObject, IRoutableViewModel, IActivatableViewModel
{
    #region Fields
    /// <summary>
    /// Used for every load, full save, test-password validation and banned-word write. When none is
    /// passed, the constructor creates its own instance.
    /// </summary>
    private readonly PasswordPolicyProvider _passwordPolicyProvider;
    /// <summary>
    /// Resolved from the Splat locator when not passed, so it can be null.
    /// TriggerAdminPasswordReset checks for that before reading its ConfigurationFilePath.
    /// </summary>
    private readonly IServiceControllerProvider _serviceControllerProvider;
    /// <summary>
    /// Snapshot returned by the provider in LoadSettings. Edits go to the bound properties, not to
    /// this object, and SaveSettings builds a fresh settings object instead.
    /// </summary>
    private Models.PasswordPolicySettings _settings;
    /// <summary>
    /// Banned words as last returned by the provider, before LoadSettings sorts them into
    /// BannedWordsList.
    /// </summary>
    private List<string> _bannedWords;
    #endregion

    #region Commands
    private readonly ReactiveCommand<Unit, Unit> _loadSettingsCommand;
    /// <summary>
    /// Emits the save result, so a caller observing the command can tell success (true) from a
    /// provider failure or exception (false).
    /// </summary>
    private readonly ReactiveCommand<Unit, bool> _saveSettingsCommand;
    private readonly ReactiveCommand<Unit, Unit> _addBannedWordCommand;
    private readonly ReactiveCommand<Unit, Unit> _removeBannedWordCommand;
    private readonly ReactiveCommand<Unit, Unit> _testPasswordCommand;
    private readonly ReactiveCommand<Unit, Unit> _triggerAdminPasswordResetCommand;
    #endregion

    #region Constructor
    /// <summary>
    /// Both providers are optional so callers can inject them; hostScreen is stored unchanged for
    /// routing.
    /// </summary>
    public PasswordPolicyViewModel(IScreen hostScreen, 
        PasswordPolicyProvider passwordPolicyProvider = null,
        IServiceControllerProvider serviceControllerProvider = null)
    {
        HostScreen = hostScreen;
        _passwordPolicyProvider = passwordPolicyProvider ?? new PasswordPolicyProvider();
        _serviceControllerProvider = serviceControllerProvider ?? Locator.Current.GetService<IServiceControllerProvider>();

        Title = "Password Policy";

        // Initialize hash algorithm options
        HashAlgorithmList.Add(new KeyValuePair<string, string>("Argon2id", "Argon2id "));
        // Each pair's key is what HashAlgorithm holds and what the auto-rehash visibility check
        // compares against; the value is only the dropdown label.
        HashAlgorithmList.Add(new KeyValuePair<string, string>("PBKDF2", "PBKDF2 (Legacy)"));

        // Create commands
        _loadSettingsCommand = ReactiveCommand.Create(LoadSettings);
        // The button stays disabled until the HasChanges/HasValidationErrors subscription further
        // down sets CanSave to true.
        _saveSettingsCommand = ReactiveCommand.Create(SaveSettings, this.WhenAnyValue(x => x.CanSave));

        // CanAddBannedWord is computed from the whole NewBannedWord text, so for comma-separated
        // input the gate judges the full string, and AddBannedWord then filters each parsed word
        // on its own.
        _addBannedWordCommand = ReactiveCommand.Create(AddBannedWord,
            this.WhenAnyValue(x => x.CanAddBannedWord));

        // Enabled only while a word is selected; RemoveBannedWord clears the selection, which
        // disables the command again.
        _removeBannedWordCommand = ReactiveCommand.Create(RemoveBannedWord,
            this.WhenAnyValue(x => x.CanRemoveBannedWord));

        // Has no guard. The TestPassword subscription below already runs the same method on every
        // change, so this command only re-runs it on demand.
        _testPasswordCommand = ReactiveCommand.Create(TestPasswordMethod);

        // Enabled only once the confirmation text reads "reset", as computed by the
        // AdminPasswordResetConfirmation subscription below.
        _triggerAdminPasswordResetCommand = ReactiveCommand.Create(TriggerAdminPasswordReset,
            this.WhenAnyValue(x => x.CanTriggerAdminPasswordReset));

        // Set up computed properties
        this.WhenAnyValue(x => x.BannedWordsList.Count)
            .Select(count => $"{count} banned words")
            .Subscribe(count => BannedWordsCount = count);

        // Example: "ab" enables adding, while "a" or pure whitespace does not. "Admin" is blocked
        // when "admin" is already listed, because the lookup ignores case. The length test uses
        // the untrimmed text, while the duplicate test trims it.
        this.WhenAnyValue(x => x.NewBannedWord)
            .Select(word => !string.IsNullOrWhiteSpace(word) &&
                           word.Length > 1 &&
                           !BannedWordsList.Contains(word.Trim(), StringComparer.OrdinalIgnoreCase))
            .Subscribe(canAdd => CanAddBannedWord = canAdd);

        // An empty or null selection disables removal; RemoveBannedWord sets the selection back to
        // "" after removing.
        this.WhenAnyValue(x => x.SelectedBannedWord)
            .Select(word => !string.IsNullOrEmpty(word))
            .Subscribe(canRemove => CanRemoveBannedWord = canRemove);

        // Surrounding spaces and letter case are ignored, so " RESET " enables the command.
        // TriggerAdminPasswordReset repeats the same test before acting.
        this.WhenAnyValue(x => x.AdminPasswordResetConfirmation)
            .Select(confirmation => !string.IsNullOrWhiteSpace(confirmation) &&
                                  string.Equals(confirmation.Trim(), "reset", StringComparison.OrdinalIgnoreCase))
            .Subscribe(canReset => CanTriggerAdminPasswordReset = canReset);

        // Compute visibility of auto-rehash checkbox based on hash algorithm
        this.WhenAnyValue(x => x.HashAlgorithm)
            .Select(algorithm => algorithm == "Argon2id") // Only show for Argon2id
            .Subscribe(isVisible => IsAutoRehashCheckboxVisible = isVisible);

        // Validate settings when relevant properties change
        this.WhenAnyValue(x => x.MinimumLength, x => x.MaximumLength, x => x.MinimumUniqueCharacters,
                x => x.RequireLowercase, x => x.RequireUppercase, x => x.RequireDigit, x => x.RequireNonLetterOrDigit,
                x => x.BannedCharacters, x => x.HashAlgorithm, x => x.EnableSessionExpiration, x => x.SessionExpirationMinutes,
                (minLength, maxLength, minUnique, reqLower, reqUpper, reqDigit, reqSpecial, bannedChars, hashAlg, enableExpiry, expiryMinutes) => Unit.Default)
            .Subscribe(_ => ValidateSettings());

        // Test the password whenever it changes
        this.WhenAnyValue(x => x.TestPassword)
            .Subscribe(_ => TestPasswordMethod());

        // Track changes to settings
        this.WhenAnyValue(x => x.RequireLowercase).Subscribe(_ => MarkAsChanged());
        // WhenAnyValue emits each property's current value on subscribe, so these subscriptions
        // set HasChanges to true while the constructor runs. Every assignment made in LoadSettings
        // does so again, which is why LoadSettings clears HasChanges last. RaiseAndSetIfChanged
        // skips equal values, so assigning the same value does not fire again. Banned words and
        // TestPassword are not tracked here.
        this.WhenAnyValue(x => x.RequireUppercase).Subscribe(_ => MarkAsChanged());
        this.WhenAnyValue(x => x.RequireDigit).Subscribe(_ => MarkAsChanged());
        this.WhenAnyValue(x => x.RequireNonLetterOrDigit).Subscribe(_ => MarkAsChanged());
        this.WhenAnyValue(x => x.MinimumLength).Subscribe(_ => MarkAsChanged());
        this.WhenAnyValue(x => x.MaximumLength).Subscribe(_ => MarkAsChanged());
        this.WhenAnyValue(x => x.MinimumUniqueCharacters).Subscribe(_ => MarkAsChanged());
        this.WhenAnyValue(x => x.BannedCharacters).Subscribe(_ => MarkAsChanged());
        this.WhenAnyValue(x => x.PreventOperatorNameInPassword).Subscribe(_ => MarkAsChanged());
        this.WhenAnyValue(x => x.PreventOperatorUsernameInPassword).Subscribe(_ => MarkAsChanged());
        this.WhenAnyValue(x => x.HashAlgorithm).Subscribe(_ => MarkAsChanged());
        this.WhenAnyValue(x => x.AutoRehashLegacyPasswords).Subscribe(_ => MarkAsChanged());
        this.WhenAnyValue(x => x.EnableSessionExpiration).Subscribe(_ => MarkAsChanged());
        this.WhenAnyValue(x => x.SessionExpirationMinutes).Subscribe(_ => MarkAsChanged());

        // Update CanSave when HasChanges or validation errors change
        this.WhenAnyValue(x => x.HasChanges, x => x.HasValidationErrors)
            .Subscribe(values =>
            {
                // Both flags arrive together whenever either changes, so CanSave always reflects
                // the latest pair. Example: HasChanges true with HasValidationErrors true gives
                // CanSave false.
                var (hasChanges, hasValidationErrors) = values;
                CanSave = hasChanges && !hasValidationErrors;
                // Logged at Info on every recomputation, including the initial emission during
                // construction.
                LogHost.Log(this).Info($"CanSave updated: HasChanges={hasChanges}, HasValidationErrors={hasValidationErrors}, CanSave={CanSave}");
            });

        // Initialize when activated
        this.WhenActivated((disposables) =>
        {
            // Load settings when the view is activated
            _loadSettingsCommand.Execute().Subscribe().DisposeWith(disposables);
        });
    }
        #endregion

        #region IActivatableViewModel Implementation
    /// <summary>
    /// Set only by the constructor.
    /// </summary>
    public IScreen HostScreen { get; private set; }
    public string UrlPathSegment => "PasswordPolicy";
    /// <summary>
    /// Returns the activator that WhenActivated in the constructor registered against.
    /// </summary>
    public ViewModelActivator Activator => _viewModelActivator;
        #endregion

        #region Public Properties
    /// <summary>
    /// This default, like those of the other policy fields below, applies only until LoadSettings
    /// copies the stored values in.
    /// </summary>
    private bool _requireLowercase = true;
    public bool RequireLowercase
    {
        get => _requireLowercase;
        set => this.RaiseAndSetIfChanged(ref _requireLowercase, value);
    }

    private bool _requireUppercase = true;
    public bool RequireUppercase
    {
        get => _requireUppercase;
        set => this.RaiseAndSetIfChanged(ref _requireUppercase, value);
    }

    private bool _requireDigit = true;
    public bool RequireDigit
    {
        get => _requireDigit;
        set => this.RaiseAndSetIfChanged(ref _requireDigit, value);
    }

    private bool _requireNonLetterOrDigit = true;
    public bool RequireNonLetterOrDigit
    {
        get => _requireNonLetterOrDigit;
        set => this.RaiseAndSetIfChanged(ref _requireNonLetterOrDigit, value);
    }

    private int _minimumLength = 8;
    public int MinimumLength
    {
        get => _minimumLength;
        set => this.RaiseAndSetIfChanged(ref _minimumLength, value);
    }

    private int _maximumLength = 128;
    public int MaximumLength
    {
        get => _maximumLength;
        set => this.RaiseAndSetIfChanged(ref _maximumLength, value);
    }

    private int _minimumUniqueCharacters = 3;
    public int MinimumUniqueCharacters
    {
        get => _minimumUniqueCharacters;
        set => this.RaiseAndSetIfChanged(ref _minimumUniqueCharacters, value);
    }

    /// <summary>
    /// Kept non-null on the paths shown: LoadSettings, SaveSettings and ValidateSettings each
    /// substitute "" for null.
    /// </summary>
    private string _bannedCharacters = "";
    public string BannedCharacters
    {
        get => _bannedCharacters;
        set => this.RaiseAndSetIfChanged(ref _bannedCharacters, value);
    }

    private bool _preventOperatorNameInPassword = true;
    public bool PreventOperatorNameInPassword
    {
        get => _preventOperatorNameInPassword;
        set => this.RaiseAndSetIfChanged(ref _preventOperatorNameInPassword, value);
    }

    private bool _preventOperatorUsernameInPassword = true;
    public bool PreventOperatorUsernameInPassword
    {
        get => _preventOperatorUsernameInPassword;
        set => this.RaiseAndSetIfChanged(ref _preventOperatorUsernameInPassword, value);
    }

    /// <summary>
    /// LoadSettings and AddBannedWord keep this sorted case-insensitively; RemoveBannedWord
    /// preserves the existing order. Both rebuilds clear and refill the same instance rather than
    /// replacing it.
    /// </summary>
    private ObservableCollection<string> _bannedWordsList = [];
    public ObservableCollection<string> BannedWordsList
    {
        get => _bannedWordsList;
        set => this.RaiseAndSetIfChanged(ref _bannedWordsList, value);
    }

    /// <summary>
    /// May hold several words separated by commas, optionally quoted; AddBannedWord clears it after
    /// every attempt, whether or not any word was added.
    /// </summary>
    private string _newBannedWord = "";
    public string NewBannedWord
    {
        get => _newBannedWord;
        set => this.RaiseAndSetIfChanged(ref _newBannedWord, value);
    }

    /// <summary>
    /// An empty string means nothing is selected.
    /// </summary>
    private string _selectedBannedWord = "";
    public string SelectedBannedWord
    {
        get => _selectedBannedWord;
        set => this.RaiseAndSetIfChanged(ref _selectedBannedWord, value);
    }

    /// <summary>
    /// Its value "Argon2id" is what shows the auto-rehash checkbox; LoadSettings also falls back to
    /// that value when the stored algorithm is null.
    /// </summary>
    private string _hashAlgorithm = "Argon2id";
    public string HashAlgorithm
    {
        get => _hashAlgorithm;
        set => this.RaiseAndSetIfChanged(ref _hashAlgorithm, value);
    }

    // Dropdown options for hash algorithms
    private List<KeyValuePair<string, string>> _hashAlgorithmList = [];
    /// <summary>
    /// Filled once in the constructor with key/label pairs for the algorithm dropdown.
    /// </summary>
    public List<KeyValuePair<string, string>> HashAlgorithmList
    {
        get => _hashAlgorithmList;
        set => this.RaiseAndSetIfChanged(ref _hashAlgorithmList, value);
    }

    /// <summary>
    /// Hidden in the view unless HashAlgorithm is "Argon2id", yet still sent to the provider by
    /// SaveSettings whatever its visibility.
    /// </summary>
    private bool _autoRehashLegacyPasswords = true;
    public bool AutoRehashLegacyPasswords
    {
        get => _autoRehashLegacyPasswords;
        set => this.RaiseAndSetIfChanged(ref _autoRehashLegacyPasswords, value);
    }

    private bool _enableSessionExpiration = false;
    public bool EnableSessionExpiration
    {
        get => _enableSessionExpiration;
        set => this.RaiseAndSetIfChanged(ref _enableSessionExpiration, value);
    }

    private int _sessionExpirationMinutes = 1440; // 24 hours default
    public int SessionExpirationMinutes
    {
        get => _sessionExpirationMinutes;
        set => this.RaiseAndSetIfChanged(ref _sessionExpirationMinutes, value);
    }

    /// <summary>
    /// Never saved. Each change reruns TestPasswordMethod, and clearing it clears
    /// TestPasswordResult.
    /// </summary>
    private string _testPassword = "";
    public string TestPassword
    {
        get => _testPassword;
        set => this.RaiseAndSetIfChanged(ref _testPassword, value);
    }

    private string _testPasswordResult = "";
    public string TestPasswordResult
    {
        get => _testPasswordResult;
        set => this.RaiseAndSetIfChanged(ref _testPasswordResult, value);
    }

    /// <summary>
    /// Cleared and refilled in place by ValidateSettings, so a bound list keeps the same collection
    /// instance.
    /// </summary>
    private ObservableCollection<string> _validationErrors = [];
    public ObservableCollection<string> ValidationErrors
    {
        get => _validationErrors;
        set => this.RaiseAndSetIfChanged(ref _validationErrors, value);
    }

    /// <summary>
    /// Also set to true when validation itself throws, which keeps Save disabled.
    /// </summary>
    private bool _hasValidationErrors = false;
    public bool HasValidationErrors
    {
        get => _hasValidationErrors;
        set => this.RaiseAndSetIfChanged(ref _hasValidationErrors, value);
    }

    /// <summary>
    /// Matches the text the count subscription produces for an empty list; that subscription
    /// overwrites it as soon as it is set up.
    /// </summary>
    private string _bannedWordsCount = "0 banned words";
    public string BannedWordsCount
    {
        get => _bannedWordsCount;
        set => this.RaiseAndSetIfChanged(ref _bannedWordsCount, value);
    }

    private bool _canAddBannedWord = false;
    public bool CanAddBannedWord
    {
        get => _canAddBannedWord;
        set => this.RaiseAndSetIfChanged(ref _canAddBannedWord, value);
    }

    private bool _canRemoveBannedWord = false;
    public bool CanRemoveBannedWord
    {
        get => _canRemoveBannedWord;
        set => this.RaiseAndSetIfChanged(ref _canRemoveBannedWord, value);
    }

    private bool _canSave = false;
    public bool CanSave
    {
        get => _canSave;
        set => this.RaiseAndSetIfChanged(ref _canSave, value);
    }

    /// <summary>
    /// Starts true to match the default HashAlgorithm of "Argon2id".
    /// </summary>
    private bool _isAutoRehashCheckboxVisible = true;
    public bool IsAutoRehashCheckboxVisible
    {
        get => _isAutoRehashCheckboxVisible;
        set => this.RaiseAndSetIfChanged(ref _isAutoRehashCheckboxVisible, value);
    }

    /// <summary>
    /// Cleared only by LoadSettings and by a successful SaveSettings; any tracked property change
    /// sets it again.
    /// </summary>
    private bool _hasChanges = false;
    public bool HasChanges
    {
        get => _hasChanges;
        set => this.RaiseAndSetIfChanged(ref _hasChanges, value);
    }

    /// <summary>
    /// Cleared after a successful reset write, which turns the reset command off again.
    /// </summary>
    private string _adminPasswordResetConfirmation = "";
    public string AdminPasswordResetConfirmation
    {
        get => _adminPasswordResetConfirmation;
        set => this.RaiseAndSetIfChanged(ref _adminPasswordResetConfirmation, value);
    }

    private bool _canTriggerAdminPasswordReset = false;
    public bool CanTriggerAdminPasswordReset
    {
        get => _canTriggerAdminPasswordReset;
        set => this.RaiseAndSetIfChanged(ref _canTriggerAdminPasswordReset, value);
    }
        #endregion

        #region Commands Properties
    public ReactiveCommand<Unit, Unit> LoadSettingsCommand => _loadSettingsCommand;
    public ReactiveCommand<Unit, bool> SaveSettingsCommand => _saveSettingsCommand;
    public ReactiveCommand<Unit, Unit> AddBannedWordCommand => _addBannedWordCommand;
    public ReactiveCommand<Unit, Unit> RemoveBannedWordCommand => _removeBannedWordCommand;
    public ReactiveCommand<Unit, Unit> TestPasswordCommand => _testPasswordCommand;
    public ReactiveCommand<Unit, Unit> TriggerAdminPasswordResetCommand => _triggerAdminPasswordResetCommand;
        #endregion

        #region Activator
    /// <summary>
    /// Field initialisers run before the constructor body, so this activator already exists when
    /// WhenActivated registers with it.
    /// </summary>
    private readonly ViewModelActivator _viewModelActivator = new();
        #endregion

        #region Methods
        /// <summary>
        /// Copies the provider's stored policy into the bound properties and refills
        /// BannedWordsList. It runs on every activation, so any unsaved edits are overwritten. Each
        /// assignment fires the change-tracking and validation subscriptions, which is why change
        /// tracking is cleared only at the end. If any step throws, the error is logged and shown,
        /// and properties already assigned keep their new values.
        /// </summary>
        private void LoadSettings()
    {
        try
        {
            _settings = _passwordPolicyProvider.GetPasswordPolicySettings();
            _bannedWords = _passwordPolicyProvider.GetBannedWordsList();

            // Load basic settings
            RequireLowercase = _settings.RequireLowercase;
            RequireUppercase = _settings.RequireUppercase;
            RequireDigit = _settings.RequireDigit;
            RequireNonLetterOrDigit = _settings.RequireNonLetterOrDigit;
            MinimumLength = _settings.MinimumLength;
            MaximumLength = _settings.MaximumLength;
            MinimumUniqueCharacters = _settings.MinimumUniqueCharacters;
            // A null from storage becomes "" so the bound text field and later saves never see
            // null.
            BannedCharacters = _settings.BannedCharacters ?? "";
            PreventOperatorNameInPassword = _settings.PreventOperatorNameInPassword;
            PreventOperatorUsernameInPassword = _settings.PreventOperatorUsernameInPassword;

            // Load banned words
            BannedWordsList.Clear();
            // Sorted with a case-insensitive ordinal comparer, e.g. ["zeta", "Alpha", "beta"]
            // becomes ["Alpha", "beta", "zeta"], the same order AddBannedWord maintains.
            var sortedWords = _bannedWords.OrderBy(w => w, StringComparer.OrdinalIgnoreCase).ToList();
            foreach (var word in sortedWords)
            {
                BannedWordsList.Add(word);
            }

            // Load hash settings
            HashAlgorithm = _settings.HashAlgorithm ?? "Argon2id";
            AutoRehashLegacyPasswords = _settings.AutoRehashLegacyPasswords;

            // Load session expiration settings
            EnableSessionExpiration = _settings.EnableSessionExpiration;
            SessionExpirationMinutes = _settings.SessionExpirationMinutes;

            LogHost.Log(this).Info("Password policy settings loaded successfully");

            // Reset change tracking when loading fresh settings
            HasChanges = false;
            // Also forced off here; the HasChanges/HasValidationErrors subscription would compute
            // the same false value once HasChanges is false.
            CanSave = false;
        }
        catch (Exception ex)
        {
            LogHost.Log(this).Error($"Failed to load password policy settings: {ex.Message}");
            System.Windows.MessageBox.Show($"Failed to load password policy settings: {ex.Message}",
                "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Only ever sets the flag and never compares against the loaded values, so editing a field and
    /// then restoring its original value still leaves HasChanges true until a load or successful
    /// save.
    /// </summary>
    private void MarkAsChanged()
    {
        LogHost.Log(this).Info("MarkAsChanged called - setting HasChanges to true");
        HasChanges = true;
    }

    /// <summary>
    /// Builds a new settings object from the current properties, including the banned-word list,
    /// and hands it to the provider. Only a true result clears change tracking. A false result or
    /// an exception leaves HasChanges set so Save stays available; both paths show a dialog and
    /// return false.
    /// </summary>
    private bool SaveSettings()
    {
        try
        {
            var settings = new Models.PasswordPolicySettings
            {
                RequireLowercase = RequireLowercase,
                RequireUppercase = RequireUppercase,
                RequireDigit = RequireDigit,
                RequireNonLetterOrDigit = RequireNonLetterOrDigit,
                MinimumLength = MinimumLength,
                MaximumLength = MaximumLength,
                MinimumUniqueCharacters = MinimumUniqueCharacters,
                BannedCharacters = BannedCharacters ?? "",
                PreventOperatorNameInPassword = PreventOperatorNameInPassword,
                PreventOperatorUsernameInPassword = PreventOperatorUsernameInPassword,
                PasswordBannedWordsList = BannedWordsList.ToList(),
                HashAlgorithm = HashAlgorithm,
                AutoRehashLegacyPasswords = AutoRehashLegacyPasswords,
                EnableSessionExpiration = EnableSessionExpiration,
                SessionExpirationMinutes = SessionExpirationMinutes
            };

            var success = _passwordPolicyProvider.SavePasswordPolicySettings(settings);

            if (success)
            {
                // Reset change tracking after successful save
                HasChanges = false;
                CanSave = false;

                // The dialog tells the user a service restart is needed; nothing in this class
                // restarts the service.
                System.Windows.MessageBox.Show(
                    "Password policy settings saved successfully. The service will need to be restarted for these changes to take effect.",
                    "Success",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return true;
            }
            else
            {
                // This path writes no log entry; only the exception path below logs the failure.
                System.Windows.MessageBox.Show(
                    "Failed to save password policy settings. Please check the logs for details.",
                    "Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
                return false;
            }
        }
        catch (Exception ex)
        {
            LogHost.Log(this).Error($"Failed to save password policy settings: {ex.Message}");
            System.Windows.MessageBox.Show(
                $"Failed to save password policy settings: {ex.Message}",
                "Error",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// Accepts one word or several separated by commas, optionally quoted. Each entry is trimmed,
    /// entries shorter than two characters and case-insensitive duplicates are skipped, and the
    /// list is then re-sorted and saved immediately. Example: "alpha, a, Alpha, beta" against an
    /// empty list adds "alpha" and "beta", counting "a" as too short and "Alpha" as a duplicate,
    /// and logs "Added 2 banned word(s), skipped 1 duplicate(s), skipped 1 word(s) (too short)".
    /// </summary>
    private void AddBannedWord()
    {
        // The command gate normally prevents reaching this method with blank input; this check
        // covers direct calls.
        if (string.IsNullOrWhiteSpace(NewBannedWord))
            return;

        try
        {
            // Handle CSV input - split by comma and process each word
            var wordsToAdd = ParseCsvInput(NewBannedWord.Trim());
            
            int addedCount = 0;
            int duplicateCount = 0;
            int shortWordCount = 0;

            foreach (var wordInput in wordsToAdd)
            {
                // The parsers already drop empty entries; this skips any that consist only of
                // whitespace.
                if (string.IsNullOrWhiteSpace(wordInput)) continue;

                var word = wordInput.Trim();
                
                // Validate word length
                if (word.Length < 2)
                {
                    shortWordCount++;
                    continue;
                }

                // Check for duplicates
                if (!BannedWordsList.Contains(word, StringComparer.OrdinalIgnoreCase))
                {
                    BannedWordsList.Add(word);
                    addedCount++;
                }
                else
                {
                    duplicateCount++;
                }
            }

            // Auto-sort if any words were added
            if (addedCount > 0)
            {
                // ObservableCollection has no in-place sort, so the sorted copy replaces the
                // contents through Clear and Add on the same instance.
                var sortedWords = BannedWordsList.OrderBy(w => w, StringComparer.OrdinalIgnoreCase).ToList();
                BannedWordsList.Clear();
                foreach (var word in sortedWords)
                {
                    BannedWordsList.Add(word);
                }

                // Runs only when something was added. A failed save is only logged, and the words
                // stay in the visible list.
                AutoSaveBannedWords();
            }

            // Cleared even when nothing was added, so rejected input is discarded.
            NewBannedWord = "";

            // Show appropriate feedback
            if (addedCount > 0)
            {
                // Feedback goes to the log only; no dialog is shown on this path.
                var message = $"Added {addedCount} banned word(s)";
                if (duplicateCount > 0) message += $", skipped {duplicateCount} duplicate(s)";
                if (shortWordCount > 0) message += $", skipped {shortWordCount} word(s) (too short)";
                LogHost.Log(this).Info(message);
            }
            else if (duplicateCount > 0 || shortWordCount > 0)
            {
                // Reached when every entry was a duplicate or too short. Input that parses to no
                // entries at all logs nothing.
                var message = "No words added";
                if (duplicateCount > 0) message += $", {duplicateCount} duplicate(s)";
                if (shortWordCount > 0) message += $", {shortWordCount} word(s) too short (minimum 2 characters)";
                LogHost.Log(this).Info(message);
            }
        }
        catch (Exception ex)
        {
            LogHost.Log(this).Error($"Failed to add banned words: {ex.Message}");
            System.Windows.MessageBox.Show($"Failed to add banned words: {ex.Message}",
                "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Parses CSV input that may contain quoted values
    /// </summary>
    private List<string> ParseCsvInput(string input)
    {
        // Blank input gives an empty list. Any single or double quote anywhere sends the text to
        // ParseQuotedCsv; otherwise it is split on commas and each piece is trimmed, dropping
        // empty ones, e.g. "cat,,dog" gives ["cat", "dog"].
        if (string.IsNullOrWhiteSpace(input))
            return new List<string>();

        var result = new List<string>();
        
        // Check if input contains quotes
        if (input.Contains("\"") || input.Contains("'"))
        {
            // Parse quoted CSV
            result = ParseQuotedCsv(input);
        }
        else
        {
            // Simple split by comma
            result = input.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                         .Select(w => w.Trim())
                         .Where(w => !string.IsNullOrEmpty(w))
                         .ToList();
        }

        return result;
    }

    /// <summary>
    /// Parses CSV with quoted values handling single and double quotes
    /// </summary>
    private List<string> ParseQuotedCsv(string input)
    {
        // Walks the text once. A quote outside a quoted run opens one, and only the same quote
        // character closes it. Commas inside a run are kept as text, commas outside end a value,
        // and the quote marks themselves are never copied. Example: "red, blue", 'x y', z gives
        // ["red, blue", "x y", "z"].
        var result = new List<string>();
        var current = new System.Text.StringBuilder();
        bool inQuotes = false;
        // The null character marks that no quoted run is open.
        char quoteChar = '\0';

        for (int i = 0; i < input.Length; i++)
        {
            char c = input[i];

            // A quote of the other kind inside a run falls through to the append branch and is
            // kept as text, so an apostrophe inside double quotes stays part of the word.
            if (!inQuotes && (c == '"' || c == '\''))
            {
                // Start of quoted string
                inQuotes = true;
                quoteChar = c;
            }
            else if (inQuotes && c == quoteChar)
            {
                // End of quoted string
                inQuotes = false;
                quoteChar = '\0';
            }
            else if (!inQuotes && c == ',')
            {
                // Comma separator outside quotes
                var value = current.ToString().Trim();
                // Empty values, such as those from ",," or an empty pair of quotes, are dropped.
                if (!string.IsNullOrEmpty(value))
                {
                    result.Add(value);
                }
                current.Clear();
            }
            else
            {
                // Regular character
                current.Append(c);
            }
        }

        // Add the last value
        var lastValue = current.ToString().Trim();
        // An unclosed quote never ends its run, so everything after it, commas included, lands in
        // this final value, e.g. a, 'b, c gives ["a", "b, c"].
        if (!string.IsNullOrEmpty(lastValue))
        {
            result.Add(lastValue);
        }

        return result;
    }

    /// <summary>
    /// Removes the selected entry and saves the list at once. Remove compares exact strings, so it
    /// relies on SelectedBannedWord holding an entry exactly as stored; when nothing matches, no
    /// entry is removed, but the selection is still cleared and the list still saved.
    /// </summary>
    private void RemoveBannedWord()
    {
        if (!string.IsNullOrEmpty(SelectedBannedWord))
        {
            BannedWordsList.Remove(SelectedBannedWord);
            SelectedBannedWord = "";
            AutoSaveBannedWords();
        }
    }

    /// <summary>
    /// Automatically saves banned words list when changes are made
    /// </summary>
    private void AutoSaveBannedWords()
    {
        // Writes the whole current list, not just the change. Failures and exceptions are only
        // logged: the user sees no dialog, and the in-memory list stays as it is.
        try
        {
            var success = _passwordPolicyProvider.SaveBannedWordsList(BannedWordsList.ToList());
            if (success)
            {
                LogHost.Log(this).Info("Banned words list auto-saved successfully");
            }
            else
            {
                LogHost.Log(this).Error("Failed to auto-save banned words list");
            }
        }
        catch (Exception ex)
        {
            LogHost.Log(this).Error($"Failed to auto-save banned words list: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs on every TestPassword change and on the command. An empty password clears the result
    /// instead of being validated. Violations are joined with ", " into one line, and any exception
    /// becomes the result text, with no dialog or log.
    /// </summary>
    private void TestPasswordMethod()
    {
        if (string.IsNullOrEmpty(TestPassword))
        {
            TestPasswordResult = "";
            return;
        }

        try
        {
            // An empty list of violations means the password passes; otherwise each message is
            // reformatted below.
            var violations = _passwordPolicyProvider.ValidatePassword(TestPassword, null, null);

            if (violations.Count == 0)
            {
                TestPasswordResult = "This password would PASS all policy requirements";
            }
            else
            {
                // Replace spaces with <space> in match/forbidden text for better UI display
                var processedViolations = new List<string>();
                foreach (var violation in violations)
                {
                    // Only the banned-character message is rewritten: in the text after its
                    // prefix, each space is shown as <space>, so a matched "a b" is displayed as
                    // "a<space>b".
                    if (violation.Contains("Password contains banned characters:"))
                    {
                        var parts = violation.Split(new[] { "Password contains banned characters: " }, StringSplitOptions.None);
                        // Splitting on the full prefix, including its trailing space, gives
                        // exactly two parts only when the prefix occurs once and is followed by a
                        // space; in any other case the message is kept unchanged.
                        if (parts.Length == 2)
                        {
                            var match = parts[1];
                            var replacedMatch = match.Replace(" ", "<space>");
                            processedViolations.Add($"Password contains banned characters: {replacedMatch}");
                        }
                        else
                        {
                            processedViolations.Add(violation);
                        }
                    }
                    else
                    {
                        processedViolations.Add(violation);
                    }
                }
                
                // Example: two violations "A" and "B" produce "This password would FAIL: A, B".
                var violationsText = string.Join(", ", processedViolations);
                TestPasswordResult = $"This password would FAIL: {violationsText}";
            }
        }
        catch (Exception ex)
        {
            TestPasswordResult = $"Error testing password: {ex.Message}";
        }
    }

    /// <summary>
    /// Sets AdminPasswordReset to "true" in the appSettings section of the service's configuration
    /// file, after two checks: the typed confirmation and a Yes/No dialog. Any answer other than
    /// Yes returns with no change and no message. As the dialogs tell the user, the service must be
    /// restarted before the setting takes effect; this class does not restart it.
    /// </summary>
    private void TriggerAdminPasswordReset()
    {
        try
        {
            // Check if the reset confirmation is typed correctly
            if (!string.Equals(AdminPasswordResetConfirmation?.Trim(), "reset", StringComparison.OrdinalIgnoreCase))
            {
                System.Windows.MessageBox.Show(
                    "Please type 'reset' in the confirmation field to enable the reset button.",
                    "Confirmation Required",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }

            // Show confirmation dialog
            var result = System.Windows.MessageBox.Show(
                "WARNING: This will set the AdminPasswordReset configuration setting to 'true'.\n\n" +
                "After clicking OK, you MUST restart the QuaviVia service for the password reset to take effect.\n\n" +
                "On the next service startup, the Administrator account password will be reset to 'sytaro'.\n\n" +
                "Do you want to proceed?",
                "Confirm Administrator Password Reset",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);

            // Only an explicit Yes continues; closing the dialog or choosing No returns without
            // writing anything.
            if (result == System.Windows.MessageBoxResult.Yes)
            {
                // A provider missing from the locator, or one with an empty configuration path,
                // stops here with a dialog and a log entry.
                if (_serviceControllerProvider == null || string.IsNullOrEmpty(_serviceControllerProvider.ConfigurationFilePath))
                {
                    System.Windows.MessageBox.Show(
                        "Unable to access the service configuration file. Please ensure the service is properly configured.",
                        "Error",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Error);
                    LogHost.Log(this).Error("ServiceControllerProvider or ConfigurationFilePath is null");
                    return;
                }

                // Update the configuration file directly
                bool success = ServiceControllerProvider.SetConfigurationValueAppSettingsSection(
                    _serviceControllerProvider.ConfigurationFilePath, 
                    "appSettings", 
                    "AdminPasswordReset", 
                    "true");

                // The write uses a static method on ServiceControllerProvider, with only the path
                // taken from the injected instance. On success the confirmation text is cleared,
                // which disables the command; on failure it is left in place so the user can
                // retry.
                if (success)
                {
                    // Reset confirmation and update UI
                    AdminPasswordResetConfirmation = "";

                    System.Windows.MessageBox.Show(
                        "The AdminPasswordReset setting has been successfully written to the configuration file.\n\n" +
                        "IMPORTANT: You must now restart the QuaviVia service for the password reset to take effect.\n\n" +
                        "The Administrator password will be reset to 'sytaro' on the next service startup.",
                        "Success",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);

                    // Logged at Warn level rather than Info.
                    LogHost.Log(this).Warn("AdminPasswordReset setting has been set to true in configuration file");
                }
                else
                {
                    System.Windows.MessageBox.Show(
                        "Failed to write the AdminPasswordReset setting to the configuration file. Please check the logs for details.",
                        "Error",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Error);
                    LogHost.Log(this).Error("Failed to write AdminPasswordReset setting to configuration file");
                }
            }
        }
        catch (Exception ex)
        {
            LogHost.Log(this).Error($"Failed to trigger admin password reset: {ex.Message}");
            System.Windows.MessageBox.Show(
                $"Failed to trigger admin password reset: {ex.Message}",
                "Error",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Copies the fields that take part in validation into a temporary settings object and lets its
    /// Validate method produce the messages. Banned words, the operator-name flags and the
    /// auto-rehash flag are not copied, and changes to them do not trigger this method.
    /// ValidationErrors is refilled in place so bindings to the same collection see the update.
    /// </summary>
    private void ValidateSettings()
    {
        try
        {
            // Create temporary settings for validation
            var tempSettings = new Models.PasswordPolicySettings
            {
                MinimumLength = MinimumLength,
                MaximumLength = MaximumLength,
                MinimumUniqueCharacters = MinimumUniqueCharacters,
                RequireLowercase = RequireLowercase,
                RequireUppercase = RequireUppercase,
                RequireDigit = RequireDigit,
                RequireNonLetterOrDigit = RequireNonLetterOrDigit,
                BannedCharacters = BannedCharacters ?? "",
                HashAlgorithm = HashAlgorithm,
                EnableSessionExpiration = EnableSessionExpiration,
                SessionExpirationMinutes = SessionExpirationMinutes
            };

            // The settings model produces the list of error messages; this method only mirrors
            // that list into the bound collection and sets the flag.
            var errors = tempSettings.Validate();
            
            ValidationErrors.Clear();
            foreach (var error in errors)
            {
                ValidationErrors.Add(error);
            }

            // Any message at all counts as an error, which turns CanSave off through the combined
            // subscription.
            HasValidationErrors = errors.Count > 0;
        }
        catch (Exception ex)
        {
            LogHost.Log(this).Error($"Error validating settings: {ex.Message}");
            // A failure counts as invalid, which keeps Save disabled. An exception from Validate
            // is thrown before the collection is cleared, so the previous messages stay in
            // ValidationErrors.
            HasValidationErrors = true;
        }
    }
        #endregion
}
