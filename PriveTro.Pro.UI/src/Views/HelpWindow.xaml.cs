using System;
using System.IO;
using System.Windows;
using PriveTro.Pro.Core.Services;
using PriveTro.Pro.UI.Services;

namespace PriveTro.Pro.UI.Views
{
    /// <summary>
    /// Interaction logic for HelpWindow.xaml
    /// </summary>
    public partial class HelpWindow : Window
    {
        private readonly LocalizationService _localizationService;
        
        /// <summary>
        /// The service must be set before LoadHelpContent runs, since the constructor calls it
        /// straight away.
        /// </summary>
        public HelpWindow(LocalizationService localizationService)
        {
            _localizationService = localizationService;
            InitializeComponent();
            
            // Load the help content
            LoadHelpContent();
        }
        
        private void LoadHelpContent()
        {
            // Get the video tutorial URL from the VideoTutorial.txt file
            string videoTutorialUrl = LoadVideoTutorialUrl();
            
            // Load the help content from the localization service with the video tutorial URL
            string helpContent = _localizationService["HelpContent", videoTutorialUrl];
            
            // Set the content to the TextBlock control
            HelpContent.Text = helpContent;
        }
        
        /// <summary>
        /// The URL comes from VideoTutorial.txt in the app folder, trimmed. A missing file or a
        /// read error both give the same fallback text, which is then inserted into the help
        /// content.
        /// </summary>
        private string LoadVideoTutorialUrl()
        {
            try
            {
                string filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VideoTutorial.txt");
                if (File.Exists(filePath))
                {
                    return File.ReadAllText(filePath).Trim();
                }
                return "Video tutorial not available";
            }
            catch
            {
                return "Video tutorial not available";
            }
        }
        
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
