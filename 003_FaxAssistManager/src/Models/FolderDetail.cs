/*
 * Holds one folder path, empty by default, assigned through the inherited SetProperty under the
 * name "PathName".
 */
using FaxAssistManager.Helpers;

namespace FaxAssistManager.Models
{
    public class FolderDetail : BindableBase
    {
        private string pathName = string.Empty;

        public string PathName
        {
            get { return pathName; }
            set { SetProperty(ref pathName, value, "PathName"); }
        }
    }
}
