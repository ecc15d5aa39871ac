using System;
using System.Windows;
using System.Windows.Controls;

namespace BraroRex.Views.Slides
{
    /// <summary>
    /// Interaction logic for Welcome.xaml
    /// </summary>
    public partial class Welcome : UserControl
    {
        /// <summary>
        /// Invoked to go on to the onboarding slides.
        /// </summary>
        private readonly Action _showOnboardingAction;

        public Welcome(Action ShowOnboarding)
        {
            _showOnboardingAction = ShowOnboarding;
            InitializeComponent();
        }

        private void HowItWorks_OnClick(object sender, RoutedEventArgs e)
        {
            _showOnboardingAction();
        }
    }
}
