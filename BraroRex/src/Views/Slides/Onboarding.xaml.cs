/*
 * Runs a four-slide onboarding sequence and shows one slide at a time through a transition
 * control. Next and Prev step through a fixed list. Stepping past either end calls the callback
 * given to the constructor. CurrentSlide falls back to the first slide when unset and only starts
 * a transition when it actually changes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using WpfPageTransitions;

namespace BraroRex.Views.Slides
{
    /// <summary>
    /// Interaction logic for Onboarding.xaml
    /// </summary>
    public partial class Onboarding : UserControl
    {        
        private readonly Action _backToStartAction;
        private UserControl _currentSlide;
        private List<UserControl> _slides;

        public UserControl CurrentSlide
        {
            get
            {
                // Falling back to the first slide lets the constructor read CurrentSlide before
                // any slide has been assigned.
                if (_currentSlide == null)
                {
                    _currentSlide = _slides[0];
                }
                return _currentSlide;
            }

            set
            {
                // Setting the slide already shown does nothing, so ShowFirstSlide on slide one
                // starts no transition.
                if (!Equals(_currentSlide, value))
                {
                    _currentSlide = value;
                    TransitionControl.ShowPage(_currentSlide);
                }
            }
        }

        public void ShowFirstSlide()
        {
            CurrentSlide = _slides[0];
        }

        public Onboarding(Action back)
        {
            _backToStartAction = back;
            InitializeComponent();
            // The list must exist before the next line reads CurrentSlide, whose getter indexes
            // _slides[0].
            _slides = new List<UserControl>() { new Slide1(), new Slide2(), new Slide3(), new Slide4() };
            TransitionControl.ShowPage(CurrentSlide);
        }

        private void Next_OnClick(object sender, RoutedEventArgs e)
        {
            TransitionControl.TransitionType = PageTransitionType.SlideAndFade;
            // On the last slide FindIndex returns 3, plus one gives 4, which equals Count, so the
            // exit callback runs.
            var index = _slides.FindIndex(x => Equals(x, CurrentSlide)) + 1;
            if (index < _slides.Count)
            {
                CurrentSlide = _slides[index];
            }
            else
            {
                // exit
                _backToStartAction();
            }
        }

        private void Prev_OnClick(object sender, RoutedEventArgs e)
        {
            TransitionControl.TransitionType = PageTransitionType.SlideLeftAndFade;
            // On the first slide the index is 0, so Prev calls the exit callback instead of moving
            // back.
            var index = _slides.FindIndex(x => Equals(x, CurrentSlide));
            if (index > 0)
            {
                CurrentSlide = _slides[index - 1];
            }
            else
            {
                // exit
                _backToStartAction();
            }
        }
    }
}
