using System.Windows;

namespace IxmeRix.Views.Windows
{
    /// <summary>
    /// 主窗口
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public MainWindow()
        {
            // Loads the XAML layout, which holds only the pageContainer frame.
            InitializeComponent();
        }
    }
}
