/*
 * Holds the localized text objects for the app's windows and pages and switches their culture at
 * runtime, through ChangeCulture or by assigning Language. Both paths set the calling thread's
 * cultures and MainWindowText.Culture, then raise one PropertyChanged so bound listeners re-read
 * everything.
 */
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using MinoNia.Resources;

namespace MinoNia
{
    public class ApplicationResources : INotifyPropertyChanged
    {
        /// <summary>
        /// Points at the most recently constructed instance, because each constructor call replaces
        /// it.
        /// </summary>
        public static ApplicationResources Current { get; private set; }

        public ApplicationResources()
        {
            Current = this;
            MainWindowText = new MainWindowText();
            MainPageText = new MainPageText();
            AboutPageText= new AboutPageText();
            OptionsWindowText = new OptionsWindowText();
        }

        public MainWindowText MainWindowText { get; set; }
        public MainPageText MainPageText { get; set; }
        public AboutPageText AboutPageText { get; set; }
        public OptionsWindowText OptionsWindowText { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public void ChangeCulture(CultureInfo cultureInfo)
        {
            //Control UI
            Thread.CurrentThread.CurrentUICulture = cultureInfo;
            Thread.CurrentThread.CurrentCulture = cultureInfo;
            MainWindowText.Culture = cultureInfo;

            // Raises on Current, which is the last constructed instance and can differ from this
            // one.
            Current?.RaisePropertyChanged();
        }

        public void RaisePropertyChanged()
        {
            // An empty property name tells listeners that all properties changed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(""));
        }

        private string _language;
        public string Language
        {
            get => _language;
            set
            {
                // Assigning the same name again skips the culture switch and the notification.
                if (_language == value)
                    return;
                // A null or unknown culture name makes the CultureInfo constructor throw before
                // _language is stored.
                //Control UI
                CultureInfo culture = new CultureInfo(value);
                _language = value;
                // Only the calling thread's cultures change here.
                Thread.CurrentThread.CurrentUICulture = culture;
                Thread.CurrentThread.CurrentCulture = culture;
                MainWindowText.Culture = culture;

                RaisePropertyChanged();
            }
        }
    }
}
