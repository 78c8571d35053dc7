using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MelriFen.App.Converters;

namespace MelriFen.App.Controls;

/// <summary>
/// The headline numeric gauge: a 270° sweep with the score counted up from zero.
/// Colour comes from the score ramp in the palette.
/// </summary>
public partial class ScoreDial : System.Windows.Controls.UserControl
{
    public static readonly DependencyProperty ScoreProperty =
        DependencyProperty.Register(nameof(Score), typeof(int), typeof(ScoreDial), new PropertyMetadata(0, OnScoreChanged));

    /// <summary>
    /// Private animation target; every frame goes through OnDisplayedChanged to redraw the text and
    /// arc. Score stays the stored value.
    /// </summary>
    private static readonly DependencyProperty DisplayedProperty =
        DependencyProperty.Register("Displayed", typeof(double), typeof(ScoreDial), new PropertyMetadata(0.0, OnDisplayedChanged));

    // 0 degrees points right, and angles run clockwise on the screen, so 135 degrees is
    // lower-left. The sweep therefore runs from that point up over the top to 45 degrees.
    private const double StartAngle = 135;
    private const double FullSweep = 270;
    private const double Center = 90;
    private const double Radius = 80;

    public int Score
    {
        get => (int)GetValue(ScoreProperty);
        set => SetValue(ScoreProperty, value);
    }

    public ScoreDial()
    {
        InitializeComponent();
        TrackPath.Data = BuildArc(FullSweep);
        Loaded += (_, _) => Animate();
    }

    private static void OnScoreChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Before Loaded there is nothing to animate; the Loaded handler counts up to whatever
        // Score is by then.
        if (d is ScoreDial dial && dial.IsLoaded)
        {
            dial.Animate();
        }
    }

    private static void OnDisplayedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((ScoreDial)d).Draw((double)e.NewValue);
    }

    private void Animate()
    {
        // The ramp colour tracks the target straight away; the number and the arc count up.
        ArcPath.Stroke = Palette.ForScore(Score);

        // With client-area animation turned off, any running count-up is cleared first, otherwise
        // its held value would override the direct set.
        if (!SystemParameters.ClientAreaAnimation)
        {
            BeginAnimation(DisplayedProperty, null);
            SetValue(DisplayedProperty, (double)Score);
            return;
        }

        var animation = new DoubleAnimation(0, Score, TimeSpan.FromMilliseconds(900))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        BeginAnimation(DisplayedProperty, animation);
    }

    private void Draw(double value)
    {
        // Clamped so a Score outside 0–100 never overdraws the ring; 50 gives a 135-degree sweep.
        value = Math.Clamp(value, 0, 100);
        ScoreText.Text = Math.Round(value).ToString("0");
        // Below half a point the arc would have coincident start and end points, so no arc is
        // drawn and only the faded track shows.
        ArcPath.Data = value < 0.5 ? Geometry.Empty : BuildArc(FullSweep * value / 100);
    }

    private static Geometry BuildArc(double sweep)
    {
        Point PointAt(double degrees)
        {
            double r = degrees * Math.PI / 180;
            return new Point(Center + Radius * Math.Cos(r), Center + Radius * Math.Sin(r));
        }

        var figure = new PathFigure
        {
            StartPoint = PointAt(StartAngle),
            IsClosed = false,
            IsFilled = false,
        };
        figure.Segments.Add(new ArcSegment(
            PointAt(StartAngle + sweep),
            new Size(Radius, Radius),
            0,
            isLargeArc: sweep > 180,
            SweepDirection.Clockwise,
            isStroked: true));

        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        geometry.Freeze();
        return geometry;
    }
}
