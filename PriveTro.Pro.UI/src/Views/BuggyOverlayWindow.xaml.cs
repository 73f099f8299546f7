/*
 * A draggable overlay window placed at the screen's top-left corner that closes from its button.
 */
using System.Windows;
using PriveTro.Pro.UI.ViewModels;

namespace PriveTro.Pro.UI.Views
{
    public partial class BuggyOverlayWindow : Window
    {
        public BuggyOverlayWindow(BuggyOverlayViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            
            Left = 0; 
            Top = 0;

            // Starting DragMove on any left-button press lets the whole surface drag the window.
            MouseLeftButtonDown += (s, e) => DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
