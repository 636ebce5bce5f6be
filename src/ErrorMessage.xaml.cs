/*
 * Shows a window with a title and two message lines supplied by the caller; the user can drag it
 * with the left mouse button and dismiss it with OK.
 */
using System.Windows;
using System.Windows.Input;

namespace SSD_Benchmark_WPF
{
    /// <summary>
    /// Interaction logic for ErrorMessage.xaml
    /// </summary>
    public partial class ErrorMessage : Window
    {
        public ErrorMessage(string szTitle, string szMessage1, string szMessage2)
        {
            // Must run first, because it creates the labels that the following lines fill.
            InitializeComponent();

            label_error_message_title.Content = szTitle;
            label_error_message1.Content = szMessage1;
            label_error_message2.Content = szMessage2;
        }

        /* mouse down on window */
        void Window_ErrorMessage_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                try
                {
                    // DragMove throws if the left button is no longer pressed; such errors are
                    // ignored.
                    DragMove();
                }
                catch
                {

                }
            }
        }

        /* ok button */
        void button_ok_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
