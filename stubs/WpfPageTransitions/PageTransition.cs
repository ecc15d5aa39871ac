// Stand-in for the WpfPageTransitions PageTransition control, with only the members the WPF client
// uses. It shows the page it is given; any transition other than None is a short fade-in.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace WpfPageTransitions
{
    public enum PageTransitionType
    {
        None,
        SlideAndFade,
        SlideLeftAndFade
    }

    public class PageTransition : UserControl
    {
        public PageTransitionType TransitionType { get; set; }

        public void ShowPage(UserControl newPage)
        {
            Content = newPage;
            if (TransitionType != PageTransitionType.None)
            {
                newPage.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300)));
            }
        }
    }
}
