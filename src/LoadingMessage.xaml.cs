using System.Windows;

namespace SSD_Benchmark_WPF
{
    /// <summary>
    /// Interaction logic for LoadingMessage.xaml
    /// </summary>
    public partial class LoadingMessage : Window
    {
        /// <summary>
        /// Holds no logic; the caller shows and closes this borderless window around the work.
        /// </summary>
        public LoadingMessage()
        {
            InitializeComponent();
        }
    }
}
