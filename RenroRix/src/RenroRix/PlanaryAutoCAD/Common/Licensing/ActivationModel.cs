/*
 * View model for the activation dialog, in which each setter raises PropertyChanged so bound
 * controls refresh. ShowContinue has no field of its own. It is computed from AllowContinue and
 * DisplayedStatus, so the setters of those two also announce a change to it.
 */
using RenroRix.PlanaryAutoCAD.Common.Licensing.Pojo;
using System.ComponentModel;
using System.Windows;

namespace RenroRix.PlanaryAutoCAD.Common.Licensing
{
    public class ActivationModel : INotifyPropertyChanged
    {
        private string _KeyError;
        private string _Instructions;
        private string _LicenseKey;
        private string _InitialLicenseKey;
        private LicenseValidationResult _DisplayedStatus;
        private bool _AllowContinue;
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Strings start empty rather than null, so bound text shows blank. DisplayedStatus keeps
        /// the enum's default value.
        /// </summary>
        public ActivationModel()
        {
            _KeyError = "";
            _Instructions = "";
            _LicenseKey = "";
            _InitialLicenseKey = "";
            _AllowContinue = false;
        }

        public string KeyError {
            get {
                return _KeyError;
            }
            set {
                _KeyError = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(KeyError)));
            }
        }
        public string Instructions {
            get {
                return _Instructions;
            }
            set {
                _Instructions = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Instructions)));
            }
        }
        public string LicenseKey {
            get {
                return _LicenseKey;
            }
            set {
                _LicenseKey = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LicenseKey)));
            }
        }
        public string InitialLicenseKey {
            get {
                return _InitialLicenseKey;
            }
            set {
                _InitialLicenseKey = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(InitialLicenseKey)));
            }
        }
        public LicenseValidationResult  DisplayedStatus {
            get {
                return _DisplayedStatus;
            }
            set {
                _DisplayedStatus = value;
                // ShowContinue depends on this value and has no setter, so its change is raised
                // here. Without that, a bound continue control would keep its old visibility.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowContinue)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayedStatus)));
            }
        }
        public bool AllowContinue {
            get {
                return _AllowContinue;
            }
            set {
                _AllowContinue = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowContinue)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AllowContinue)));
            }
        }

        /// <summary>
        /// Visible only when AllowContinue is true and the helper counts DisplayedStatus as
        /// continuable. For example, AllowContinue true with a status the helper rejects gives
        /// Collapsed.
        /// </summary>
        public Visibility ShowContinue
        {
            get => (AllowContinue && LicenseValidationResultHelper.IsContinuable(DisplayedStatus))
                    ? Visibility.Visible
                    : Visibility.Collapsed;
        }
    }
    
}
