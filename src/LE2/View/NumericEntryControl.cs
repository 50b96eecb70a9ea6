/*
 * A numeric entry box whose decimal Value is always clamped to MinValue..MaxValue and cut to
 * DecimalPlaces. Every input path (typed text, arrow and page keys, the mouse wheel, right-button
 * drag and the held +/- buttons) ends in updateValue, which writes the formatted text and then
 * sets Value. The dependency property's coercion and change callback repeat the clamp, raise
 * ValueChanged and rewrite the text. Typed text is only committed on Enter or on losing focus,
 * while m_isEditing is set. On a commit, a green or red border fades out to show whether the typed
 * value was taken as entered.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace LE2.View {
  /// <summary>
  /// Interaction logic for NumericEntryControl.xaml
  /// </summary>
  public partial class NumericEntryControl : UserControl {
    public delegate void ValueChangedHandler(NumericEntryControl control);
    /// <summary>
    /// Raised from the Value change callback each time the stored value actually changes, whatever
    /// path caused it.
    /// </summary>
    public event ValueChangedHandler ValueChanged;

    /// <summary>
    /// The coerce callback clamps and truncates every assignment, and the change callback then
    /// rewrites the text and raises ValueChanged.
    /// </summary>
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(decimal), typeof(NumericEntryControl), new PropertyMetadata(0M, onValueChanged, coerceValue));
    /// <summary>
    /// MinValue and MaxValue have no change callbacks, so changing them leaves the current Value as
    /// it is until the next update clamps it.
    /// </summary>
    public static readonly DependencyProperty MaxValueProperty = DependencyProperty.Register("MaxValue", typeof(decimal), typeof(NumericEntryControl), new PropertyMetadata(10000M));
    public static readonly DependencyProperty MinValueProperty = DependencyProperty.Register("MinValue", typeof(decimal), typeof(NumericEntryControl), new PropertyMetadata(0M));
    public static readonly DependencyProperty IncrementProperty = DependencyProperty.Register("Increment", typeof(decimal), typeof(NumericEntryControl), new PropertyMetadata(1M));
    public static readonly DependencyProperty LargeIncrementProperty = DependencyProperty.Register("LargeIncrement", typeof(decimal), typeof(NumericEntryControl), new PropertyMetadata(5M));
    public static readonly DependencyProperty DecimalPlacesProperty = DependencyProperty.Register("DecimalPlaces", typeof(int), typeof(NumericEntryControl), new PropertyMetadata(2, onDecimalPlacesChanged));

    /// <summary>
    /// Value captured when the textbox gains focus; a commit falls back to it when the text does
    /// not parse.
    /// </summary>
    private decimal _previousValue;
    /// <summary>
    /// These two defaults must agree with the default of 2 decimal places, because the
    /// DecimalPlaces callback only runs when the property changes.
    /// </summary>
    private string _formatString = "{0:0.00}";
    private decimal _formatDivisor = 100;
    /// <summary>
    /// Set only by accepted typed characters; it gates the commit flash so that programmatic text
    /// updates do not animate.
    /// </summary>
    private bool m_isTextChanged = false;
    private DispatcherTimer _timer = new DispatcherTimer();
    /// <summary>
    /// Direction the repeat timer steps in, chosen by whichever button was pressed last.
    /// </summary>
    private bool _isIncrementing = false;
    private bool m_isDragAndChangeValue = false;
    /// <summary>
    /// Drag offsets are measured from this point and the value below, not step by step, so the
    /// value follows the pointer without drift.
    /// </summary>
    private Point m_dragStartPoint;
    private decimal m_dragStartValue;

    /// <summary>
    /// Windows keyboard delay (0 to 3) and repeat speed (0 to 31), read once when the type loads;
    /// the speed is kept at 1 or more because the tick handler divides by it.
    /// </summary>
    private static int _delayRate = SystemParameters.KeyboardDelay;
    private static int _repeatSpeed = System.Math.Max(1, SystemParameters.KeyboardSpeed);

    public decimal Value {
      get { return (decimal)GetValue(ValueProperty); }
      set { SetValue(ValueProperty, value); }
    }

    public int DecimalPlaces {
      get { return (int)GetValue(DecimalPlacesProperty); }
      set { SetValue(DecimalPlacesProperty, value); }
    }

    public decimal MaxValue {
      get { return (decimal)GetValue(MaxValueProperty); }
      set { SetValue(MaxValueProperty, value); }
    }

    public decimal MinValue {
      get { return (decimal)GetValue(MinValueProperty); }
      set { SetValue(MinValueProperty, value); }
    }

    public decimal Increment {
      get { return (decimal)GetValue(IncrementProperty); }
      set { SetValue(IncrementProperty, value); }
    }

    public decimal LargeIncrement {
      get { return (decimal)GetValue(LargeIncrementProperty); }
      set { SetValue(LargeIncrementProperty, value); }
    }

    /// <summary>
    /// True while the textbox has focus, so text changes are not committed one keystroke at a time.
    /// </summary>
    private bool m_isEditing = false;

    public NumericEntryControl() {
      InitializeComponent();

      // Matches the default Value of 0 at 2 decimal places.
      _textbox.Text = "0.00";

      _textbox.PreviewTextInput += _textbox_PreviewTextInput;
      _textbox.TextChanged += _textbox_TextChanged;
      _textbox.PreviewKeyDown += _textbox_PreviewKeyDown;
      _textbox.GotFocus += _textbox_GotFocus;
      _textbox.LostFocus += _textbox_LostFocus;

      _textbox.PreviewMouseRightButtonDown += _textbox_PreviewMouseRightButtonDown;
      _textbox.PreviewMouseRightButtonUp += _textbox_PreviewMouseRightButtonUp;
      _textbox.PreviewMouseMove += _textbox_PreviewMouseMove;

      buttonIncrement.PreviewMouseLeftButtonDown += buttonIncrement_PreviewMouseLeftButtonDown;
      buttonIncrement.PreviewMouseLeftButtonUp += buttonIncrement_PreviewMouseLeftButtonUp;

      buttonDecrement.PreviewMouseLeftButtonDown += buttonDecrement_PreviewMouseLeftButtonDown;
      buttonDecrement.PreviewMouseLeftButtonUp += buttonDecrement_PreviewMouseLeftButtonUp;

      this.MouseWheel += NumericEntryControl_MouseWheel;

      _timer.Tick += _timer_Tick;
    }

    /// <summary>
    /// The horizontal pixel distance times Increment is added to the start value. For example, from
    /// 10 with Increment 1, moving 12.5 px right gives 22.5, which shows as 22.50 at 2 places.
    /// </summary>
    private void _textbox_PreviewMouseMove(object sender, MouseEventArgs e) {
      if (m_isDragAndChangeValue) {
        Point newPoint = e.GetPosition(_textbox);
        decimal offset = (decimal)(newPoint.X - m_dragStartPoint.X) * Increment;

        updateValue(Math.Max(Math.Min(m_dragStartValue + offset, MaxValue), MinValue));
      }
    }

    private void _textbox_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e) {
      if (m_isDragAndChangeValue) {
        _textbox.ReleaseMouseCapture();
        m_isDragAndChangeValue = false;
        e.Handled = true;
      }
    }

    /// <summary>
    /// The mouse is captured so moves keep arriving after the pointer leaves the textbox; marking
    /// the event handled keeps the textbox from acting on the right click.
    /// </summary>
    private void _textbox_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e) {
      _textbox.CaptureMouse();
      m_dragStartPoint = e.GetPosition(_textbox);
      m_isDragAndChangeValue = true;
      m_dragStartValue = Value;

      e.Handled = true;
    }

    /// <summary>
    /// One Increment per wheel event in the wheel's direction, however large Delta is.
    /// </summary>
    private void NumericEntryControl_MouseWheel(object sender, MouseWheelEventArgs e) {
      if (e.Delta > 0) {
        IncrementValue();
      }
      else {
        DecrementValue();
      }
    }

    #region Value Dependency

    /// <summary>
    /// Returns null when the target is not a NumericEntryControl.
    /// </summary>
    private static object coerceValue(DependencyObject d, object value) {
      NumericEntryControl control = d as NumericEntryControl;
      if (control != null) {
        return control.coerceValue((decimal)value);
      }
      return null;
    }

    private static void onValueChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs args) {
      (depObj as NumericEntryControl).onValueChanged((decimal)args.NewValue);
    }

    /// <summary>
    /// updateValue(Value) brings the text in line when Value was set from outside.
    /// </summary>
    private void onValueChanged(decimal newValue) {
      updateValue(Value);

      if (ValueChanged != null) {
        ValueChanged(this);
      }
    }

    #endregion Value Dependency

    #region Increment Buttons

    /// <summary>
    /// The first repeat waits 250 ms per keyboard-delay unit plus 250 ms (250 to 1000 ms); the
    /// release handler applies one more step.
    /// </summary>
    private void buttonIncrement_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
      buttonIncrement.CaptureMouse();
      _timer.Interval = TimeSpan.FromMilliseconds((_delayRate + 1) * 250);
      _timer.Start();
      _isIncrementing = true;
    }

    /// <summary>
    /// The step on release makes a plain click change the value once, even when the timer never
    /// fired.
    /// </summary>
    private void buttonIncrement_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
      _timer.Stop();
      buttonIncrement.ReleaseMouseCapture();
      IncrementValue();
    }

    private void buttonDecrement_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
      buttonDecrement.CaptureMouse();
      _timer.Interval = TimeSpan.FromMilliseconds((_delayRate + 1) * 250);
      _timer.Start();
      _isIncrementing = false;
    }

    private void buttonDecrement_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
      _timer.Stop();
      buttonDecrement.ReleaseMouseCapture();
      DecrementValue();
    }

    /// <summary>
    /// After the first tick the interval drops to the repeat rate, for example 1000/31 ≈ 32 ms at
    /// the fastest speed.
    /// </summary>
    private void _timer_Tick(object sender, EventArgs e) {
      if (_isIncrementing) {
        IncrementValue();
      }
      else {
        DecrementValue();
      }

      _timer.Interval = TimeSpan.FromMilliseconds(1000d / _repeatSpeed);
    }

    #endregion Increment Buttons

    #region TextBox event handling

    /// <summary>
    /// Outside editing, text written by updateValue is parsed back and clamped.
    /// </summary>
    private void _textbox_TextChanged(object sender, TextChangedEventArgs e) {
      if (!m_isEditing) {
        updateValueFromText();
      }
    }

    public void setFocus() {
      Focus();
      _textbox.Focus();
    }

    /// <summary>
    /// The select-all is queued on the dispatcher so it runs after the focus handling is complete.
    /// </summary>
    private void _textbox_GotFocus(object sender, RoutedEventArgs e) {
      Dispatcher.BeginInvoke(new Action(() => { _textbox.SelectAll(); }));
      _previousValue = Value;
      m_isEditing = true;
      m_isTextChanged = false;
    }

    /// <summary>
    /// Leaving the box commits the typed text, exactly as Enter does.
    /// </summary>
    private void _textbox_LostFocus(object sender, RoutedEventArgs e) {
      m_isEditing = false;
      updateValueFromText();
    }

    /// <summary>
    /// Parses invariant-culture text (a dot decimal separator, with group separators allowed),
    /// clamps it to the range and flags any clamp as a warning.
    /// </summary>
    private void updateValueFromText() {
      decimal newValue = 0;
      bool outOfBounds = false;

      if (decimal.TryParse(_textbox.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out newValue)) {
        if (newValue > MaxValue) {
          newValue = MaxValue;
          outOfBounds = true;
        }
        else if (newValue < MinValue) {
          newValue = MinValue;
          outOfBounds = true;
        }
      }
      else {
        // Unparseable text, such as "1.2.3" built from separate keystrokes, reverts to the value
        // held on focus and shows the warning.
        outOfBounds = true;
        newValue = _previousValue;
      }

      // Flashes only for typed changes on a visible control.
      if (IsVisible && m_isTextChanged) {
        if (outOfBounds) {
          commitWarningBorder.BeginStoryboard(Resources["CommitWarningAnim"] as Storyboard);
        }
        else {
          commitSuccessBorder.BeginStoryboard(Resources["CommitSuccessAnim"] as Storyboard);
        }
      }

      m_isTextChanged = false;
      updateValue(newValue);
    }

    /// <summary>
    /// Writes the text before Value; the change callback then rewrites the same text.
    /// </summary>
    private void updateValue(decimal newValue) {
      newValue = coerceValue(newValue);
      _textbox.Text = string.Format(CultureInfo.InvariantCulture, _formatString, newValue);
      Value = newValue;
    }

    #endregion TextBox event handling

    private decimal coerceValue(decimal value) {
      if (value > MaxValue) {
        value = MaxValue;
      }
      else if (value < MinValue) {
        value = MinValue;
      }

      // Truncates toward zero rather than rounding. At 2 places, 3.149 → Truncate(314.9) = 314 →
      // 3.14, and -1.239 → -1.23.
      value = System.Math.Truncate((value) * _formatDivisor) / _formatDivisor;

      return value;
    }

    /// <summary>
    /// Negative counts are treated as 0. For 3 places the divisor is 1000 and the format
    /// "{0:0.000}"; for 0 places it is 1 and "{0}". The current value is then cut and rewritten
    /// under the new format.
    /// </summary>
    private static void onDecimalPlacesChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs args) {
      NumericEntryControl entryControl = depObj as NumericEntryControl;
      int decimalPlaces = (int)args.NewValue;

      if (decimalPlaces < 0) {
        decimalPlaces = 0;
      }

      decimal formatDivisor = (decimal)System.Math.Pow(10.0, decimalPlaces);

      if (decimalPlaces == 0) {
        formatDivisor = 1;
      }

      entryControl._formatDivisor = formatDivisor;

      var formatString = "{0:0.";

      if (decimalPlaces == 0) {
        formatString = "{0";
      }

      for (int i = 0; i < decimalPlaces; i++) {
        formatString += "0";
      }

      formatString += "}";
      entryControl._formatString = formatString;

      entryControl.updateValue(entryControl.Value);
    }

    private void _textbox_PreviewTextInput(object sender, TextCompositionEventArgs e) {
      // A carriage return is let through without marking a change, since Enter commits in the key
      // handler.
      if (e.Text == "\r") {
        return;
      }

      // Rejected input is blocked and flashes the warning border.
      if (!IsNumericInput(e.Text)) {
        commitWarningBorder.BeginStoryboard(Resources["CommitWarningAnim"] as Storyboard);
        e.Handled = true;
      }
      else {
        m_isTextChanged = true;
      }
    }

    /// <summary>
    /// Checks only the newly typed text: digits and at most one dot are allowed, and no dot when
    /// DecimalPlaces is 0. A '-' makes the whole input acceptable at once, but only when MinValue
    /// is negative.
    /// </summary>
    private bool IsNumericInput(string text) {
      int decimalCounter = 0;
      foreach (char c in text) {
        if (MinValue < 0 && c == '-') {
              return true;
        }
        if (!char.IsDigit(c) && c != '.') {
          return false;
        }
        if (c == '.') {
          decimalCounter++;
        }
      }

      if (decimalCounter > 1 || (decimalCounter > 0 && DecimalPlaces == 0)) {
        return false;
      }

      return true;
    }

    /// <summary>
    /// Up/Down step by Increment and PageUp/PageDown by LargeIncrement, each capped at the bounds.
    /// Enter commits the text and selects it all for retyping.
    /// </summary>
    private void _textbox_PreviewKeyDown(object sender, KeyEventArgs e) {
      switch (e.Key) {
        case Key.Up:
          IncrementValue();
          break;

        case Key.Down:
          DecrementValue();
          break;

        case Key.PageUp:
          updateValue(Math.Min(Value + LargeIncrement, MaxValue));
          break;

        case Key.PageDown:
          updateValue(Math.Max(Value - LargeIncrement, MinValue));
          break;

        case Key.Enter:
          updateValueFromText();
          _textbox.SelectAll();
          break;

        case Key.Space:
          // Handled here so the space never reaches the textbox.
          e.Handled = true;
          break;

        case Key.End:
          break;

        case Key.Home:
          break;

        case Key.Left:
          break;

        case Key.Right:
          break;
      }

      // Check for Ctrl+Z (undo) or Ctrl+Y (redo) and handle them
      if ((e.KeyboardDevice.Modifiers & ModifierKeys.Control) > 0) {
        // Undo and redo are routed to the main window's command bindings and marked handled, so
        // the textbox's own undo does not run.
        switch (e.Key) {
          case Key.Z:
            ApplicationCommands.Undo.Execute(null, Application.Current.MainWindow);
            e.Handled = true;
            break;

          case Key.Y:
            ApplicationCommands.Redo.Execute(null, Application.Current.MainWindow);
            e.Handled = true;
            break;
        }
      }
    }

    /// <summary>
    /// Capped at MaxValue here and clamped again by updateValue, so the bounds cannot be overrun by
    /// a large Increment.
    /// </summary>
    private void IncrementValue() {
      updateValue(Math.Min(Value + Increment, MaxValue));
    }

    private void DecrementValue() {
      updateValue(Math.Max(Value - Increment, MinValue));
    }
  }
}
