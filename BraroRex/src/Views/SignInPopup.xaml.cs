/*
 * Sign-in popup that switches its TransitionControl between a welcome page and an onboarding page,
 * each built once and handed a callback that shows the other. Any visibility change resets it to
 * the welcome page without animation.
 */
using System.Windows;
using System.Windows.Controls;
using BraroRex.Utils;
using BraroRex.Views.Slides;
using Onboarding = BraroRex.Views.Slides.Onboarding;

namespace BraroRex.Views
{
    public partial class SignInPopup : UserControl
    {
        private UserControl _welcome;
        private UserControl _onboarding;        

        public SignInPopup()
        {
            // Both pages are created before InitializeComponent and reused on every switch, so the
            // same instances are shown each time.
            _welcome = new Welcome(ShowOnboarding);
            _onboarding = new Onboarding(ShowWelcome);
            
            InitializeComponent();
        }

        public void ShowOnboarding()
        {
            TransitionControl.TransitionType = WpfPageTransitions.PageTransitionType.SlideAndFade;
            ((Onboarding) _onboarding).TransitionControl.TransitionType = WpfPageTransitions.PageTransitionType.None;
            ((Onboarding) _onboarding).ShowFirstSlide();
            TransitionControl.ShowPage(_onboarding);
        }

        public void ShowWelcome()
        {            
            TransitionControl.TransitionType = WpfPageTransitions.PageTransitionType.SlideLeftAndFade;
            TransitionControl.ShowPage(_welcome);
        }

        private void SignInPopup_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            TransitionControl.TransitionType = WpfPageTransitions.PageTransitionType.None;
            TransitionControl.ShowPage(_welcome);
        }        
    }
}
