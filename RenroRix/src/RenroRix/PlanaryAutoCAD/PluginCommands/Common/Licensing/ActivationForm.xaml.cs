/*
 * WPF code-behind for the license activation dialog. It fills an ActivationModel with the plugin
 * name, the current key and whether Continue is allowed, binds it as DataContext, and shows only
 * the help rows that suit the validation result. The Activate and Continue buttons, and Escape for
 * Cancel, set ActionTaken and close the window; the other buttons open web pages in the default
 * browser. Editing the key disables Continue until the text matches the key the dialog opened
 * with.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using RenroRix.PlanaryAutoCAD.Common.Licensing;
using RenroRix.PlanaryAutoCAD.Common.Licensing.Pojo;

namespace RenroRix.PlanaryAutoCAD.PluginCommands.Common.Licensing
{
    /// <summary>
    /// Interaction logic for ActivationForm.xaml
    /// </summary>
    public partial class ActivationForm : Window
    {
        /// <summary>
        /// The text-changed handler reads LicenseKey from this model, not from the text box.
        /// </summary>
        public ActivationModel Model;
        /// <summary>
        /// Keeps its default value if the window is closed any way other than the Activate or
        /// Continue buttons or Escape.
        /// </summary>
        public DialogActionTaken ActionTaken { get; private set; }

        /// <summary>
        /// InitializeComponent must come first because UpdateErrorMessage sets heights on named
        /// grid rows, and the model values are set before UpdateErrorMessage because it reads
        /// Model.ShowContinue to decide on the Continue row.
        /// </summary>
        public ActivationForm(string pluginName, string licenseKey, LicenseValidationResult status, bool allowContinue)
        {
            InitializeComponent();
            Model = new ActivationModel();
            Model.Instructions = pluginName + " License Error";
            Model.InitialLicenseKey = licenseKey;
            Model.LicenseKey = licenseKey;
            Model.AllowContinue = allowContinue;
            PreviewKeyDown += HandleEsc;
            UpdateErrorMessage(status);

            DataContext = Model;

            txtLicenseKey.TextChanged += TxtLicenseKey_TextChanged;
        }

        private void TxtLicenseKey_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Continue stays enabled only while the key equals the one the dialog opened with,
            // because choosing Continue keeps that key unvalidated; typing one character disables
            // it, and deleting it again re-enables it.
            btnContinue.IsEnabled = Model.InitialLicenseKey == Model.LicenseKey;
        }

        private void LinkOnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opens the link target through the shell, so its default handler gets it.
            Process.Start(new ProcessStartInfo(e.Uri.ToString())
            {
                UseShellExecute = true
            });
        }

        private void ActivateClicked(object sender, RoutedEventArgs e)
        {
            ActionTaken = DialogActionTaken.Activate;
            Close();
        }

        /// <summary>
        /// The Purchase, Trial and Update buttons only open a web page through the shell; they
        /// neither set ActionTaken nor close the window.
        /// </summary>
        private void PurchaseClicked(object sender, RoutedEventArgs e)
        {
            string purchaseLink = "https://vendor.example/accounts/?productName=Planary&fromApp=Planary";
            Process.Start(new ProcessStartInfo(purchaseLink)
            {
                UseShellExecute = true
            });
        }

        private void TrialClicked(object sender, RoutedEventArgs e)
        {
            string purchaseLink = "https://vendor.example/accounts/?uIntent=register&productName=Planary&fromApp=Planary";
            Process.Start(new ProcessStartInfo(purchaseLink)
            {
                UseShellExecute = true
            });
        }

        private void UpdateClicked(object sender, RoutedEventArgs e)
        {
            string purchaseLink = "https://vendor.example/products/?fromApp=Planary";
            Process.Start(new ProcessStartInfo(purchaseLink)
            {
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Continue closes the dialog without the edited key being checked, so
        /// LaunchLicenseValidation keeps its previous result.
        /// </summary>
        private void ContinueClicked(object sender, RoutedEventArgs e)
        {
            ActionTaken = DialogActionTaken.Continue;
            Close();
        }

        /// <summary>
        /// Collapses every solution row to height 0, then the switch opens the rows suited to
        /// status and sets Model.KeyError; for example, InvalidLicenseKey opens the enter-key,
        /// purchase and support rows. Unset sets no KeyError and also collapses both error rows,
        /// since there is no error to show.
        /// </summary>
        private void UpdateErrorMessage(LicenseValidationResult status)
        {
            Model.DisplayedStatus = status;
            // Despite its name, HIDDEN is the pixel height given to rows that are shown, while
            // height 0 hides a row.
            var HIDDEN = 125;
            SolutionCloseActiveWindows.Height =
                new GridLength(0);
            SolutionEnterValidLicenseKey.Height =
                new GridLength(0);
            SolutionTrial.Height =
                new GridLength(0);
            SolutionPurchaseLicense.Height =
                new GridLength(0);
            SolutionManageLicense.Height =
                new GridLength(0);
            SolutionContinue.Height =
                new GridLength(0);
            SolutionSupport.Height =
                new GridLength(0);
            SolutionPleaseUpdate.Height =
                new GridLength(0);

            // Statuses without their own case, Valid among them, fall to default and show a
            // generic error.
            switch (status)
            {
                case LicenseValidationResult.Unset:
                    FirstRowError.Height = new GridLength(0);
                    SecondRowError.Height =
                        new GridLength(0);
                    SolutionEnterValidLicenseKey.Height =
                        new GridLength(HIDDEN);
                    SolutionTrial.Height = new GridLength(HIDDEN);
                    SolutionPurchaseLicense.Height =
                        new GridLength(HIDDEN);
                    SolutionSupport.Height = new GridLength(HIDDEN);
                    break;
                case LicenseValidationResult.InvalidLicenseKey:
                    Model.KeyError = "License key is invalid";
                    SolutionEnterValidLicenseKey.Height =
                        new GridLength(HIDDEN);
                    SolutionPurchaseLicense.Height =
                        new GridLength(HIDDEN);
                    SolutionSupport.Height = new GridLength(HIDDEN);
                    break;
                case LicenseValidationResult.LicenseExpired:
                    Model.KeyError = "License key has expired";
                    SolutionEnterValidLicenseKey.Height =
                        new GridLength(HIDDEN);
                    SolutionManageLicense.Height =
                        new GridLength(HIDDEN);
                    SolutionSupport.Height = new GridLength(HIDDEN);
                    // The Continue row can open only for expired and both seat-limit results, the
                    // same results for which LaunchLicenseValidation saves the key.
                    if (Model.ShowContinue == Visibility.Visible)
                    {
                        SolutionContinue.Height = new GridLength(HIDDEN);
                    }

                    break;
                case LicenseValidationResult.TrialSecondUse:
                    Model.KeyError = "Something went wrong";
                    SolutionEnterValidLicenseKey.Height =
                        new GridLength(HIDDEN);
                    SolutionSupport.Height = new GridLength(HIDDEN);
                    break;
                case LicenseValidationResult.MaxSeatsLimitReached:
                    Model.KeyError = "License key usage limit reached";
                    SolutionEnterValidLicenseKey.Height =
                        new GridLength(HIDDEN);
                    SolutionManageLicense.Height =
                        new GridLength(HIDDEN);
                    if (Model.ShowContinue == Visibility.Visible)
                    {
                        SolutionContinue.Height = new GridLength(HIDDEN);
                    }

                    SolutionSupport.Height = new GridLength(HIDDEN);
                    break;
                case LicenseValidationResult.BadLicenseServerResponse:
                    Model.KeyError = "Server error";
                    SolutionEnterValidLicenseKey.Height =
                        new GridLength(HIDDEN);
                    SolutionSupport.Height = new GridLength(HIDDEN);
                    break;
                case LicenseValidationResult.LicenseServerInaccessible:
                    Model.KeyError = "No internet connection or server inaccessible";
                    SolutionEnterValidLicenseKey.Height =
                        new GridLength(HIDDEN);
                    SolutionSupport.Height = new GridLength(HIDDEN);
                    break;
                // Update is the only solution offered here; not even the support row opens.
                case LicenseValidationResult.PleaseUpgrade:
                    Model.KeyError = "Product update is required";
                    SolutionPleaseUpdate.Height =
                        new GridLength(HIDDEN);
                    break;
                // Only the floating-seat case offers closing active windows, alongside managing
                // the license.
                case LicenseValidationResult.MaxFloatingSeatsLimitReached:
                    Model.KeyError = "Floating license key usage limit reached";
                    SolutionCloseActiveWindows.Height =
                        new GridLength(HIDDEN);
                    SolutionEnterValidLicenseKey.Height =
                        new GridLength(HIDDEN);
                    SolutionManageLicense.Height =
                        new GridLength(HIDDEN);
                    if (Model.ShowContinue == Visibility.Visible)
                    {
                        SolutionContinue.Height = new GridLength(HIDDEN);
                    }

                    SolutionSupport.Height = new GridLength(HIDDEN);
                    break;
                default:
                    Model.KeyError = "Generic error occured";
                    SolutionEnterValidLicenseKey.Height =
                        new GridLength(HIDDEN);
                    SolutionSupport.Height = new GridLength(HIDDEN);
                    break;
            }
        }

        /// <summary>
        /// Hooked to PreviewKeyDown, so Escape reaches this handler before the focused control;
        /// Cancel is the choice on which LaunchLicenseValidation leaves its dialog loop.
        /// </summary>
        private void HandleEsc(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                ActionTaken = DialogActionTaken.Cancel;
                Close();
            }
        }
    }
}
