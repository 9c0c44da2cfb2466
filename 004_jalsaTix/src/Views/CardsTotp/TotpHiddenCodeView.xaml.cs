/*
 * A MAUI view whose Text and FontSize bindable properties forward each changed value to the XAML
 * label DotsLabel through their propertyChanged callbacks. The wrapper properties use GetValue and
 * SetValue, so bindings and direct sets take the same path.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;

namespace jalsaTix.Views.CardsTotp
{
    public partial class TotpHiddenCodeView : ContentView
    {
        /// <summary>
        /// The callback runs only when the value changes, so the empty default is never copied into
        /// DotsLabel by this code.
        /// </summary>
        public static readonly BindableProperty TextProperty =
            BindableProperty.Create(
                nameof(Text),
                typeof(string),
                typeof(TotpHiddenCodeView),
                string.Empty,
                BindingMode.OneWay,
                propertyChanged: (bindable, _, value) =>
                    ((TotpHiddenCodeView)bindable).DotsLabel.Text = (string)value);

        /// <summary>
        /// A FontSize of 18.0 is the default and is not pushed to the label either.
        /// </summary>
        public static readonly BindableProperty FontSizeProperty =
            BindableProperty.Create(
                nameof(FontSize),
                typeof(double),
                typeof(TotpHiddenCodeView),
                18.0,
                BindingMode.OneWay,
                propertyChanged: (bindable, _, value) =>
                    ((TotpHiddenCodeView)bindable).DotsLabel.FontSize = (double)value);

        public TotpHiddenCodeView()
        {
            // Creates DotsLabel, which both callbacks dereference.
            InitializeComponent();
        }

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public double FontSize
        {
            get => (double)GetValue(FontSizeProperty);
            set => SetValue(FontSizeProperty, value);
        }
    }
}
