/*
 * Holds a document path in a plain property that raises no change notification.
 */
namespace MinoNia.ViewModels
{
    public class DocumentViewModel
    {
        private string documentPath;

        public string DocumentPath
        {
            get { return documentPath; }
            set { documentPath = value; }
        }
        public DocumentViewModel()
        {
        }
    }
}
