/*
 * Base for dockable window view models that holds a title and two flags, closable and closed, and
 * raises change notification for each. By default a window can close and starts open, and Close
 * marks it closed through the IsClosed setter.
 */
namespace MinoNia.ViewModels
{
    public abstract class DockWindowViewModel : BaseViewModel
    {
        private bool _IsClosed;
        public bool IsClosed
        {
            get { return _IsClosed; }
            set
            {
                // Notifying only on a real change keeps bound views from reacting to repeated
                // assignments of the same value.
                if (_IsClosed != value)
                {
                    _IsClosed = value;
                    OnPropertyChanged("IsClosed");
                }
            }
        }

        private bool _CanClose;
        public bool CanClose
        {
            get { return _CanClose; }
            set
            {
                if (_CanClose != value)
                {
                    _CanClose = value;
                    OnPropertyChanged("CanClose");
                }
            }
        }

        private string _Title;
        public string Title
        {
            get { return _Title; }
            set
            {
                if (_Title != value)
                {
                    _Title = value;
                    OnPropertyChanged("Title");
                }
            }
        }

        public DockWindowViewModel()
        {
            CanClose = true; //window can close normally by default
            IsClosed = false;
        }

        /// <summary>
        /// Going through the setter raises IsClosed notification once; a second call changes
        /// nothing and raises nothing.
        /// </summary>
        public void Close()
        {
            IsClosed = true;
        }
    }
}
