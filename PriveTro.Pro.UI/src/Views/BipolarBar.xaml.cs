/*
 * A user control exposing two double dependency properties, NegW and PosW, each defaulting to 0,
 * for its markup and callers to bind.
 */
using System.Windows;
using System.Windows.Controls;

namespace PriveTro.Pro.UI.Views
{
    public partial class BipolarBar : UserControl
    {
        /// <summary>
        /// Registered as a dependency property so it can be data-bound and styled. The CLR property
        /// only forwards to GetValue and SetValue.
        /// </summary>
        public static readonly DependencyProperty NegWProperty =
            DependencyProperty.Register(nameof(NegW), typeof(double), typeof(BipolarBar), new PropertyMetadata(0d));

        public static readonly DependencyProperty PosWProperty =
            DependencyProperty.Register(nameof(PosW), typeof(double), typeof(BipolarBar), new PropertyMetadata(0d));

        public double NegW
        {
            get => (double)GetValue(NegWProperty);
            set => SetValue(NegWProperty, value);
        }

        public double PosW
        {
            get => (double)GetValue(PosWProperty);
            set => SetValue(PosWProperty, value);
        }

        public BipolarBar()
        {
            InitializeComponent();
        }
    }
}
