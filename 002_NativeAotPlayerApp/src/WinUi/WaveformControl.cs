/*
 * Draws a small bar meter whose bars pulse while busy or playing and rest at fixed, slowly rising
 * heights when idle. SetVisualState sets the grid opacity and starts or stops a UI-thread timer.
 * Each tick derives bar heights from a stopwatch rather than counting ticks. The timer runs only
 * while the control is loaded: Loaded resumes an animation requested earlier, and Unloaded stops
 * it. Size changes recompute bar width, rounded ends and bottom gap from the grid's actual size.
 */
using System;
using System.Diagnostics;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace NativeAotPlayer.App.WinUi;

public enum WaveformVisualState
{
    Idle,
    Busy,
    Playing
}

public sealed partial class WaveformControl : UserControl
{
    private const int BarCount = 9;
    /// <summary>
    /// In mono mode only children 0 to 3 animate; the rest keep their static heights.
    /// </summary>
    private const int MonoAnimatedBarCount = 4;
    private const double BarWidthRatio = 0.42;
    private const double BaselineBottomRatio = 0.16;
    private const double MaxAmplitudeRatio = 0.72;
    private const double CycleSeconds = 1.2;
    private const double PhaseStep = 0.82;
    private const double PlayingOpacity = 0.95;
    private const double BusyOpacity = 0.65;
    private const double IdleOpacity = 0.38;
    private const double MinBarHeight = 3;

    private readonly DispatcherQueueTimer _animationTimer;
    private readonly Stopwatch _clock = new();
    private WaveformVisualState _visualState;
    private bool _isMonoMode;
    private bool _isLoaded;

    public WaveformControl()
    {
        InitializeComponent();
        _animationTimer = DispatcherQueue.CreateTimer();
        // 33 ms gives roughly 30 height updates per second.
        _animationTimer.Interval = TimeSpan.FromMilliseconds(33);
        _animationTimer.IsRepeating = true;
        _animationTimer.Tick += OnAnimationTick;
        Loaded += OnControlLoaded;
        Unloaded += OnControlUnloaded;
        SizeChanged += OnControlSizeChanged;
        // Before layout the grid sizes are 0, so bars get the 6-pixel fallback width and the
        // 3-pixel minimum height until SizeChanged reapplies them.
        ApplyBarGeometry();
        ApplyStaticHeights();
    }

    public void SetVisualState(WaveformVisualState state, bool isMonoMode)
    {
        // Comparing before assigning lets a repeated call return early, which avoids restarting
        // the stopwatch and jumping the wave phase.
        var modeChanged = _visualState != state || _isMonoMode != isMonoMode;
        _visualState = state;
        _isMonoMode = isMonoMode;
        if (!modeChanged)
        {
            return;
        }

        BarsGrid.Opacity = state switch
        {
            WaveformVisualState.Busy => BusyOpacity,
            WaveformVisualState.Playing => PlayingOpacity,
            _ => IdleOpacity
        };

        switch (state)
        {
            case WaveformVisualState.Busy or WaveformVisualState.Playing:
                StartAnimation();
                break;
            default:
                StopAnimation();
                // Resetting to static heights keeps the bars from freezing mid-wave after the
                // timer stops.
                ApplyStaticHeights();
                break;
        }
    }

    private void OnControlLoaded(object sender, RoutedEventArgs args)
    {
        _isLoaded = true;
        // A moving state set before load could not start the timer, so it is started here.
        if (_visualState is WaveformVisualState.Busy or WaveformVisualState.Playing)
        {
            StartAnimation();
        }
    }

    private void OnControlUnloaded(object sender, RoutedEventArgs args)
    {
        _isLoaded = false;
        StopAnimation();
    }

    private void OnControlSizeChanged(object sender, SizeChangedEventArgs args)
    {
        ApplyBarGeometry();
        // Animating states get fresh heights on the next tick, so only Idle needs them reapplied
        // now.
        if (_visualState == WaveformVisualState.Idle)
        {
            ApplyStaticHeights();
        }
    }

    private void StartAnimation()
    {
        if (!_isLoaded)
        {
            return;
        }

        // Restart runs even when the timer is already active, so switching between Busy and
        // Playing resets every bar to phase i*PhaseStep.
        _clock.Restart();
        if (!_animationTimer.IsRunning)
        {
            _animationTimer.Start();
        }
    }

    private void StopAnimation()
    {
        if (_animationTimer.IsRunning)
        {
            _animationTimer.Stop();
        }
    }

    private void OnAnimationTick(DispatcherQueueTimer sender, object args)
    {
        // With a grid 50 high, the peak is 36; the floor keeps a zero-height grid at 3.
        var maxAmplitude = Math.Max(MinBarHeight, BarsGrid.ActualHeight * MaxAmplitudeRatio);
        var amplitudeScale = _visualState == WaveformVisualState.Busy ? 0.333333 : 1.0;
        var t = _clock.Elapsed.TotalSeconds;
        for (var i = 0; i < BarsGrid.Children.Count; i++)
        {
            if (BarsGrid.Children[i] is not Border bar)
            {
                continue;
            }

            if (_isMonoMode && i >= MonoAnimatedBarCount)
            {
                bar.Height = GetStaticHeight(i, maxAmplitude);
                continue;
            }

            // |sin| repeats every π, so each bar peaks twice per 1.2 s. At t=0, bar 2 has phase
            // 1.64, giving a level of about 0.999, or about 36 when playing with a peak of 36.
            var phase = (Math.PI * 2 * t / CycleSeconds) + (i * PhaseStep);
            var activeLevel = 0.3 + (0.7 * Math.Abs(Math.Sin(phase)));
            bar.Height = Math.Max(MinBarHeight, maxAmplitude * amplitudeScale * activeLevel);
        }
    }

    private void ApplyStaticHeights()
    {
        var maxAmplitude = Math.Max(MinBarHeight, BarsGrid.ActualHeight * MaxAmplitudeRatio);
        for (var i = 0; i < BarsGrid.Children.Count; i++)
        {
            if (BarsGrid.Children[i] is not Border bar)
            {
                continue;
            }

            bar.Height = GetStaticHeight(i, maxAmplitude);
        }
    }

    private static double GetStaticHeight(int index, double maxAmplitude)
    {
        // Heights grow from 12% by 1.5% per index: with a peak of 36, bar 0 is 4.32 and bar 8 is
        // 8.64.
        return Math.Max(MinBarHeight, maxAmplitude * (0.12 + (index * 0.015)));
    }

    private void ApplyBarGeometry()
    {
        // With a width of 90, slots are 10 wide, bars 4.2 wide, and the 2.1 corner radius rounds
        // the ends fully.
        var slotWidth = BarsGrid.ActualWidth > 0 ? BarsGrid.ActualWidth / BarCount : 0;
        var barWidth = slotWidth > 0 ? slotWidth * BarWidthRatio : 6d;
        var bottomGap = BarsGrid.ActualHeight > 0 ? BarsGrid.ActualHeight * BaselineBottomRatio : 0d;

        foreach (var child in BarsGrid.Children)
        {
            if (child is not Border bar)
            {
                continue;
            }

            bar.Width = barWidth;
            bar.CornerRadius = new CornerRadius(barWidth / 2d);
            // The bottom margin lifts the bars 16% of the grid height, for example by 8 in a grid
            // 50 high.
            bar.Margin = new Thickness(0d, 0d, 0d, bottomGap);
        }
    }
}
