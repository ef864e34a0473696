// Stand-in for the vendor's HP.SupportFramework.UI step displays (HealthScan, DownloadInstall),
// which no registry serves: a list of numbered steps, each marked running, passed or failed as
// the step properties are set.
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace HP.SupportFramework.UI.Controls
{
    public class HealthScan : UserControl
    {
        private readonly StackPanel _steps = new StackPanel();
        private readonly Dictionary<int, TextBlock> _stepTexts = new Dictionary<int, TextBlock>();
        private int _excutingStep;
        private int _successStep;
        private int _failStep;

        public HealthScan()
        {
            Content = _steps;
        }

        protected StackPanel Steps
        {
            get { return _steps; }
        }

        public int ExcutingStep
        {
            get { return _excutingStep; }
            set { _excutingStep = value; MarkStep(value, "running"); }
        }

        public int SuccessStep
        {
            get { return _successStep; }
            set { _successStep = value; MarkStep(value, "passed"); }
        }

        /// <summary>
        /// The last step that failed; 0 while none has.
        /// </summary>
        public int FailStep
        {
            get { return _failStep; }
            set { _failStep = value; MarkStep(value, "failed"); }
        }

        protected virtual bool IsShown(int step)
        {
            return step > 0;
        }

        private void MarkStep(int step, string state)
        {
            if (!IsShown(step))
            {
                return;
            }
            TextBlock text;
            if (!_stepTexts.TryGetValue(step, out text))
            {
                text = new TextBlock();
                _stepTexts.Add(step, text);
                int index = 0;
                foreach (int shown in _stepTexts.Keys)
                {
                    if (shown < step)
                    {
                        index++;
                    }
                }
                _steps.Children.Insert(index, text);
            }
            text.Text = "Step " + step + ": " + state;
        }
    }

    public class DownloadInstall : HealthScan
    {
        private readonly ItemsControl _updates = new ItemsControl();

        public DownloadInstall()
        {
            FrameworkElementFactory row = new FrameworkElementFactory(typeof(StackPanel));
            FrameworkElementFactory title = new FrameworkElementFactory(typeof(TextBlock));
            title.SetBinding(TextBlock.TextProperty, new Binding("Title"));
            row.AppendChild(title);
            FrameworkElementFactory bar = new FrameworkElementFactory(typeof(ProgressBar));
            bar.SetValue(RangeBase.MaximumProperty, 1.0);
            bar.SetValue(FrameworkElement.HeightProperty, 6.0);
            bar.SetBinding(RangeBase.ValueProperty, new Binding("DownloadPercentage"));
            row.AppendChild(bar);
            _updates.ItemTemplate = new DataTemplate { VisualTree = row };
            Steps.Children.Add(_updates);
        }

        /// <summary>
        /// A step that is left out of the display.
        /// </summary>
        public int HideStep { get; set; }

        /// <summary>
        /// The items shown, each with its Title and a bar on its DownloadPercentage from 0 to 1.
        /// </summary>
        public IList UpdateList
        {
            get { return _updates.ItemsSource as IList; }
            set { _updates.ItemsSource = value; }
        }

        protected override bool IsShown(int step)
        {
            return base.IsShown(step) && step != HideStep;
        }
    }
}
