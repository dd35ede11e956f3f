/*
 * Drives a car control back and forth across the view by animating its Canvas.Left, while two tire
 * elements spin forever in a separate storyboard. The first width change creates both storyboards
 * and starts a slow drive to the right. Later widening or narrowing pauses the drive and resumes
 * it faster from the car's current position, mirroring the car when its direction reverses. When a
 * drive completes, StoryBoard_Completed mirrors the car and starts the slow leg back, so the car
 * keeps bouncing between the two ends.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;


namespace wellevia.Views
{
  public partial class AboutView : UserControl
  {
    public AboutView()
    {
      InitializeComponent();

      this.SizeChanged += new SizeChangedEventHandler(AboutView_SizeChanged);
    }

    /// <summary>
    /// Left end of every drive; the car starts and returns to Canvas.Left -96.
    /// </summary>
    private double _defaultLeft = -96;

    private Storyboard _sb = null;
    private Storyboard _tiresSb = null;
    private double _currentWidth;

    private bool _headingRight = true;

    private void AboutView_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      if (e.WidthChanged)
      {
        UpdateAnimation(e.NewSize.Width, (e.NewSize.Width > e.PreviousSize.Width));
      }
    }

    private void UpdateAnimation(double newWidth, bool toRight)
    {
      // Right end of the drive lies 32 past the new width, e.g. width 800 gives 832.
      _currentWidth = newWidth + 32;

      if (_sb == null)
      {
        _sb = new Storyboard();
        _tiresSb = new Storyboard();
        _sb.Completed += new EventHandler(StoryBoard_Completed);
        // First width change only: there is no running animation to pause, so the car starts from
        // the left end at normal speed.
        Animate(_defaultLeft, _currentWidth, 1, 1);
      }
      else
      {
        // Pausing is possible because Animate begins _sb as controllable; the paused Canvas.Left
        // is then read as the new start.
        _sb.Pause(CarButton);

        double fromLeft = Canvas.GetLeft(CarButton);

        if (toRight)
        {
          if (!_headingRight)
          {
            TurnRight(true);
          }
          // Ratio 6 runs the 30000 ms animation in 5000 ms, and the tires spin three times faster.
          Animate(fromLeft, _currentWidth, 6, 3);
        }
        else
        {
          if (_headingRight)
          {
            TurnRight(false);
          }
          Animate(fromLeft, _defaultLeft, 6, 3);
        }
      }
    }

    private void TurnRight(bool value)
    {
      _headingRight = value;

      // ScaleX runs from -1 to 1 when turning right and from 1 to -1 when turning left, mirroring
      // the car over 500 ms.
      double from = value ? -1 : 1;
      double to = value ? 1 : -1;

      ScaleTransform tr = new ScaleTransform();
      // A fresh ScaleTransform replaces the previous one on every turn.
      CarButton.RenderTransform = tr;

      DoubleAnimation flipAnimation = new DoubleAnimation(from, to, new Duration(TimeSpan.FromMilliseconds(500)));

      tr.BeginAnimation(ScaleTransform.ScaleXProperty, flipAnimation);
    }

    private void Animate(double from, double to, double carSpeedRatio, double tiresSpeedRatio)
    {
      // Duration is fixed whatever the distance, so a shorter remaining distance means a slower
      // car.
      DoubleAnimation carAnimation = new DoubleAnimation()
      {
        From = from,
        To = to,
        Duration = TimeSpan.FromMilliseconds(30000),
        SpeedRatio = carSpeedRatio
      };

      Storyboard.SetTargetProperty(carAnimation, new PropertyPath("(Canvas.Left)"));

      _sb.Children.Clear();
      _sb.Children.Add(carAnimation);

      // Controllable begin on CarButton lets UpdateAnimation pause this storyboard later.
      _sb.Begin(CarButton, true);

      DoubleAnimation frontTireAnimation = new DoubleAnimation()
      {
        From = 0,
        To = 360,
        Duration = TimeSpan.FromMilliseconds(1000),
        SpeedRatio = tiresSpeedRatio,
        RepeatBehavior = RepeatBehavior.Forever
      };

      Storyboard.SetTarget(frontTireAnimation, FrontTire);
      Storyboard.SetTargetProperty(frontTireAnimation, new PropertyPath("(UIElement.RenderTransform).(RotateTransform.Angle)"));

      DoubleAnimation backTireAnimation = new DoubleAnimation()
      {
        From = 0,
        To = 360,
        Duration = TimeSpan.FromMilliseconds(1000),
        SpeedRatio = tiresSpeedRatio,
        RepeatBehavior = RepeatBehavior.Forever
      };

      Storyboard.SetTarget(backTireAnimation, BackTire);
      Storyboard.SetTargetProperty(backTireAnimation, new PropertyPath("(UIElement.RenderTransform).(RotateTransform.Angle)"));

      _tiresSb.Children.Clear();
      _tiresSb.Children.Add(frontTireAnimation);
      _tiresSb.Children.Add(backTireAnimation);

      _tiresSb.Begin();
    }

    private void StoryBoard_Completed(Object sender, EventArgs e)
    {
      // A finished leg always reverses direction and continues at ratio 1.
      if (_headingRight)
      {
        TurnRight(false);
        Animate(_currentWidth, _defaultLeft, 1, 1);
      }
      else
      {
        TurnRight(true);
        Animate(_defaultLeft, _currentWidth, 1, 1);
      }
    }
  }
}
