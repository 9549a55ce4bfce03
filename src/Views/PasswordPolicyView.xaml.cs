/*
 * A WPF user control for editing a password policy, kept in step with a PasswordPolicyViewModel
 * through ReactiveUI bindings. The view model is held in a dependency property and exposed through
 * IViewFor, both typed and untyped. All bindings are created inside WhenActivated, so they exist
 * only while the view is active and are disposed together when it deactivates. Two-way Bind calls
 * send edits from checkboxes, numeric fields, text boxes and the combo box back to the view model.
 * OneWayBind calls push derived state such as validation errors, counts and enabled flags to the
 * controls, and BindCommand connects the buttons to view model commands.
 */
using MahApps.Metro.Controls;
using ReactiveUI;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Sytaro.ConfigurationManager.ViewModels;

namespace Sytaro.ConfigurationManager.Views
{
    /// <summary>
    /// Interaction logic for PasswordPolicyView.xaml
    /// </summary>
    public partial class PasswordPolicyView : UserControl, IViewFor<PasswordPolicyViewModel>
    {
        /// <summary>
        /// Registering ViewModel as a dependency property with a null default lets it be set from
        /// XAML or code, and gives the change notifications that the bindings below react to.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register("ViewModel", typeof(PasswordPolicyViewModel), typeof(PasswordPolicyView), new PropertyMetadata(null));

        public PasswordPolicyView()
        {
            // This must run before the bindings so that the named controls used in the binding
            // expressions already exist.
            InitializeComponent();

            this.WhenActivated(disposables =>
            {
                // Setting DataContext to the view model itself lets any {Binding} expressions in
                // the XAML resolve against the same object as these code bindings.
                this.OneWayBind(ViewModel, vm => vm, v => v.DataContext).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.HasValidationErrors, v => v.ValidationErrorsExpander.IsExpanded).DisposeWith(disposables);
                // A bool is bound to a Visibility here, so this depends on ReactiveUI's registered
                // bool-to-Visibility conversion.
                this.OneWayBind(ViewModel, vm => vm.HasValidationErrors, v => v.ValidationErrorsExpander.Visibility).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.ValidationErrors, v => v.ValidationErrorsListBox.ItemsSource).DisposeWith(disposables);

                this.Bind(ViewModel, vm => vm.RequireLowercase, v => v.cbRequireLowercase.IsChecked).DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.RequireUppercase, v => v.cbRequireUppercase.IsChecked).DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.RequireDigit, v => v.cbRequireDigit.IsChecked).DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.RequireNonLetterOrDigit, v => v.cbRequireSpecial.IsChecked).DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.MinimumLength, v => v.numberMinimumLength.Value).DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.MaximumLength, v => v.numberMaximumLength.Value).DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.MinimumUniqueCharacters, v => v.numberMinimumUniqueCharacters.Value).DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.BannedCharacters, v => v.txtBannedCharacters.Text).DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.PreventOperatorNameInPassword, v => v.cbPreventOperatorName.IsChecked).DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.PreventOperatorUsernameInPassword, v => v.cbPreventOperatorUsername.IsChecked).DisposeWith(disposables);

                this.OneWayBind(ViewModel, vm => vm.BannedWordsList, v => v.listBannedWords.ItemsSource).DisposeWith(disposables);
                // This is two-way, so a selection in the list reaches the view model and a change
                // made by the view model updates the list.
                this.Bind(ViewModel, vm => vm.SelectedBannedWord, v => v.listBannedWords.SelectedItem).DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.NewBannedWord, v => v.txtNewBannedWord.Text).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.BannedWordsCount, v => v.txtBannedWordsCount.Text).DisposeWith(disposables);

                this.Bind(ViewModel, vm => vm.HashAlgorithm, v => v.comboHashAlgorithm.SelectedValue).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.HashAlgorithmList, v => v.comboHashAlgorithm.ItemsSource).DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.AutoRehashLegacyPasswords, v => v.cbAutoRehashLegacyPasswords.IsChecked).DisposeWith(disposables);
                // The rehash checkbox is shown or hidden from a view model flag instead of being
                // removed, so its two-way binding above stays live either way.
                this.OneWayBind(ViewModel, vm => vm.IsAutoRehashCheckboxVisible, v => v.cbAutoRehashLegacyPasswords.Visibility).DisposeWith(disposables);

                this.Bind(ViewModel, vm => vm.EnableSessionExpiration, v => v.cbEnableSessionExpiration.IsChecked).DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.SessionExpirationMinutes, v => v.numberSessionExpirationMinutes.Value).DisposeWith(disposables);

                this.Bind(ViewModel, vm => vm.TestPassword, v => v.TestPasswordTextBox.Text).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.TestPasswordResult, v => v.TestPasswordResultTextBlock.Text).DisposeWith(disposables);

                this.BindCommand(ViewModel, vm => vm.LoadSettingsCommand, v => v.btnLoadSettings).DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.SaveSettingsCommand, v => v.btnSaveSettings).DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.AddBannedWordCommand, v => v.btnAddBannedWord).DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.RemoveBannedWordCommand, v => v.btnRemoveBannedWord).DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.TestPasswordCommand, v => v.btnTestPassword).DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.TriggerAdminPasswordResetCommand, v => v.btnTriggerAdminPasswordReset).DisposeWith(disposables);
                // Besides the command state applied by BindCommand, each button's IsEnabled is
                // also driven directly by a separate view model flag.
                this.OneWayBind(ViewModel, vm => vm.CanSave, v => v.btnSaveSettings.IsEnabled).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.CanAddBannedWord, v => v.btnAddBannedWord.IsEnabled).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.CanRemoveBannedWord, v => v.btnRemoveBannedWord.IsEnabled).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.CanTriggerAdminPasswordReset, v => v.btnTriggerAdminPasswordReset.IsEnabled).DisposeWith(disposables);
                // The confirmation text is two-way, so the view model can read what the user typed
                // and can also clear it.
                this.Bind(ViewModel, vm => vm.AdminPasswordResetConfirmation, v => v.txtAdminPasswordResetConfirmation.Text).DisposeWith(disposables);
            });
        }

        /// <summary>
        /// The explicit implementation is the untyped access ReactiveUI uses. The direct cast lets
        /// null through but throws InvalidCastException for any other type.
        /// </summary>
        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (PasswordPolicyViewModel)value;
        }
        public PasswordPolicyViewModel ViewModel
        {
            // Reading through GetValue keeps the typed property and the dependency property as a
            // single stored value.
            get => (PasswordPolicyViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }
    }
}
