using System.Windows.Controls;

namespace IxmeRix.Views.Pages
{
    /// <summary>
    /// Progress page: shows UpdateViewModel.Description.
    /// </summary>
    public partial class UpdatePage : Page
    {
        public UpdatePage()
        {
            InitializeComponent();
        }
    }
}
