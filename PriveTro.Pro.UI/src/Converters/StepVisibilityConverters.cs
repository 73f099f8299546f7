using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using PriveTro.Pro.UI.ViewModels;

namespace PriveTro.Pro.UI.Converters
{
    /// <summary>
    /// Visible while the input wizard is on one of the given steps. A null or non-step value, such
    /// as during binding setup, hides the element.
    /// </summary>
    public abstract class StepSetVisibilityConverter : IValueConverter
    {
        private readonly CalibrationStep[] _steps;

        protected StepSetVisibilityConverter(params CalibrationStep[] steps) => _steps = steps;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is CalibrationStep step && _steps.Contains(step) ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Display-only; a two-way binding would throw here.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>Every steering step, from detecting the axis to testing it.</summary>
    public class SteeringStepVisibilityConverter : StepSetVisibilityConverter
    {
        public SteeringStepVisibilityConverter() : base(CalibrationStep.DetectingSteering, CalibrationStep.CenterSteering,
            CalibrationStep.TurnLeftMax, CalibrationStep.Turn90ForVisual, CalibrationStep.TestingSteering) { }
    }

    /// <summary>The steering steps that read the detected axis live (centre, left end, 90° and test).</summary>
    public class SteeringAxisStepVisibilityConverter : StepSetVisibilityConverter
    {
        public SteeringAxisStepVisibilityConverter() : base(CalibrationStep.CenterSteering, CalibrationStep.TurnLeftMax,
            CalibrationStep.Turn90ForVisual, CalibrationStep.TestingSteering) { }
    }

    /// <summary>The throttle steps: detection, minimum, maximum and test.</summary>
    public class ThrottleStepVisibilityConverter : StepSetVisibilityConverter
    {
        public ThrottleStepVisibilityConverter() : base(CalibrationStep.DetectingThrottle, CalibrationStep.SettingThrottleMin,
            CalibrationStep.SettingThrottleMax, CalibrationStep.TestingThrottle) { }
    }

    /// <summary>The brake steps: detection, minimum, maximum and test.</summary>
    public class BrakeStepVisibilityConverter : StepSetVisibilityConverter
    {
        public BrakeStepVisibilityConverter() : base(CalibrationStep.DetectingBrake, CalibrationStep.SettingBrakeMin,
            CalibrationStep.SettingBrakeMax, CalibrationStep.TestingBrake) { }
    }

    /// <summary>The first and the last page of the wizard, where no axis is read.</summary>
    public class WelcomeCompleteVisibilityConverter : StepSetVisibilityConverter
    {
        public WelcomeCompleteVisibilityConverter() : base(CalibrationStep.Welcome, CalibrationStep.Complete) { }
    }

    /// <summary>The Welcome step only, where the wizard is started.</summary>
    public class StartButtonVisibilityConverter : StepSetVisibilityConverter
    {
        public StartButtonVisibilityConverter() : base(CalibrationStep.Welcome) { }
    }
}
