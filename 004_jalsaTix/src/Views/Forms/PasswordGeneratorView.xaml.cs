/*
 * Builds a password generator control in code inside the grid named Root: a length caption, a
 * numeric readout, a slider bound two-way to the form state's GeneratorLength, and four
 * character-set toggle chips. A change to FormState or to any layout property runs Rebuild, which
 * empties the grid and recreates every control. With no FormState the grid stays empty. Setting
 * FormState also moves the PropertyChanged subscription from the old state to the new one. Later
 * notifications then refresh only the length readout or the chip on/off states, without a rebuild.
 */
using System.ComponentModel;
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.Resources;
using jalsaTix.Services.Accessibility;
using jalsaTix.ViewModels.Forms;

namespace jalsaTix.Views.Forms;

/// <summary>
/// Inline-генератор пароля: длина + переключатели типов символов.
/// <para>
/// Макет состоит из двух независимых осей:
/// <list type="bullet">
///   <item><see cref="LabelKind"/> — формулировка строки длины
///     (<see cref="GeneratorLabelKind.WithPanels"/> коротко / <see cref="GeneratorLabelKind.Count"/> «Count simbols»).</item>
///   <item><see cref="LayoutKind"/> — компоновка (<see cref="GeneratorLayoutKind.Row"/> сетка в одну строку
///     / <see cref="GeneratorLayoutKind.Stacked"/> раздельные строки).</item>
/// </list>
/// </para>
/// </summary>
public partial class PasswordGeneratorView : Border
{
    /// <summary>
    /// The state that supplies the length and the four on/off flags. Assigning it resubscribes and
    /// rebuilds.
    /// </summary>
    public static readonly BindableProperty FormStateProperty =
        BindableProperty.Create(nameof(FormState), typeof(RecordFormState), typeof(PasswordGeneratorView),
            propertyChanged: OnFormStateChanged);

    public static readonly BindableProperty LabelKindProperty =
        BindableProperty.Create(nameof(LabelKind), typeof(GeneratorLabelKind), typeof(PasswordGeneratorView),
            defaultValue: GeneratorLabelKind.WithPanels,
            propertyChanged: OnLayoutPropertyChanged);

    public static readonly BindableProperty LayoutKindProperty =
        BindableProperty.Create(nameof(LayoutKind), typeof(GeneratorLayoutKind), typeof(PasswordGeneratorView),
            defaultValue: GeneratorLayoutKind.Row,
            propertyChanged: OnLayoutPropertyChanged);

    /// <summary>
    /// ChipHeight and HitAreaSize are copied into each chip only when it is created. That is why a
    /// change to either runs a full rebuild rather than updating chips in place.
    /// </summary>
    public static readonly BindableProperty ChipHeightProperty =
        BindableProperty.Create(nameof(ChipHeight), typeof(double), typeof(PasswordGeneratorView),
            defaultValue: 30.0, propertyChanged: OnLayoutPropertyChanged);

    public static readonly BindableProperty HitAreaSizeProperty =
        BindableProperty.Create(nameof(HitAreaSize), typeof(double), typeof(PasswordGeneratorView),
            defaultValue: 32.0, propertyChanged: OnLayoutPropertyChanged);

    /// <summary>
    /// These fields are set to null at the start of every Rebuild and recreated only when FormState
    /// is present. Code that reads them must allow for null.
    /// </summary>
    private Label? _lengthLabel;
    private Label? _lengthValue;
    private Slider? _slider;

    public PasswordGeneratorView()
    {
        InitializeComponent();
    }

    public RecordFormState? FormState
    {
        get => (RecordFormState?)GetValue(FormStateProperty);
        set => SetValue(FormStateProperty, value);
    }

    public GeneratorLabelKind LabelKind
    {
        get => (GeneratorLabelKind)GetValue(LabelKindProperty);
        set => SetValue(LabelKindProperty, value);
    }

    public GeneratorLayoutKind LayoutKind
    {
        get => (GeneratorLayoutKind)GetValue(LayoutKindProperty);
        set => SetValue(LayoutKindProperty, value);
    }

    public double ChipHeight
    {
        get => (double)GetValue(ChipHeightProperty);
        set => SetValue(ChipHeightProperty, value);
    }

    public double HitAreaSize
    {
        get => (double)GetValue(HitAreaSizeProperty);
        set => SetValue(HitAreaSizeProperty, value);
    }

    /// <summary>
    /// Runs on every layout property change, even when FormState is null; in that case Rebuild only
    /// clears the grid.
    /// </summary>
    private static void OnLayoutPropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        ((PasswordGeneratorView)bindable).Rebuild();
    }

    private static void OnFormStateChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var view = (PasswordGeneratorView)bindable;

        // Unsubscribing the replaced state stops its later changes from updating this view.
        if (oldValue is RecordFormState oldState)
        {
            oldState.PropertyChanged -= view.OnFormStatePropertyChanged;
        }

        if (newValue is RecordFormState newState)
        {
            newState.PropertyChanged += view.OnFormStatePropertyChanged;
        }

        view.Rebuild();
    }

    /// <summary>
    /// Reacts to only five property names and ignores all others. The length name updates the
    /// readout, and the four flag names recompute every chip.
    /// </summary>
    private void OnFormStatePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(RecordFormState.GeneratorLength):
                UpdateLengthDisplay();
                break;
            case nameof(RecordFormState.IsLowerOn):
            case nameof(RecordFormState.IsUpperOn):
            case nameof(RecordFormState.IsDigitsOn):
            case nameof(RecordFormState.IsSymbolsOn):
                UpdateChipStates();
                break;
        }
    }

    /// <summary>
    /// Перестраивает макет под текущие <see cref="LabelKind"/> и <see cref="LayoutKind"/>.
    /// </summary>
    private void Rebuild()
    {
        // Row and column definitions are cleared as well as children; otherwise switching
        // LayoutKind would pile up definitions from the previous layout.
        Root.Children.Clear();
        Root.RowDefinitions.Clear();
        Root.ColumnDefinitions.Clear();
        _lengthLabel = null;
        _lengthValue = null;
        _slider = null;

        var state = FormState;
        if (state == null)
        {
            return;
        }

        // Any LabelKind other than WithPanels selects the CountSimbols text.
        string lengthText = LabelKind == GeneratorLabelKind.WithPanels
            ? AppResource.GeneratorLengthShort
            : AppResource.CountSimbols;

        _lengthLabel = new Label
        {
            Text = lengthText,
            Style = (Style)Application.Current?.Resources["FormHintLabelStyle"],
            VerticalOptions = LayoutOptions.Center,
        };

        // The readout has a fixed width of 28 inside an Auto column. The slider column therefore
        // starts at the same spot whether the value has one digit or two.
        _lengthValue = new Label
        {
            Style = (Style)Application.Current?.Resources["FormHintLabelStyle"],
            WidthRequest = 28,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalOptions = LayoutOptions.Center,
        };

        // The slider limits the length to 4–64. In both layouts it sits in the Star column, so it
        // takes whatever width the other columns leave.
        _slider = new Slider
        {
            Minimum = 4,
            Maximum = 64,
            VerticalOptions = LayoutOptions.Center,
        };
        // With the TwoWay binding, dragging writes GeneratorLength into the state. The readout
        // then changes only through that state's PropertyChanged notification for GeneratorLength.
        _slider.SetBinding(Slider.ValueProperty,
            new Binding(nameof(RecordFormState.GeneratorLength), BindingMode.TwoWay, source: state));
        AutomationNameHelper.SetName(_slider, AppResource.GeneratorLengthName);

        var chips = BuildChips(state);

        // Stacked uses two Auto rows over three columns (Auto, Auto, Star); the chips go on the
        // second row.
        if (LayoutKind == GeneratorLayoutKind.Stacked)
        {
            // Строка «Длина» + бегунок на первой, переключатели — на второй, по центру на всю ширину.
            Root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Root.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            Root.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            Root.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

            Root.Add(_lengthLabel, 0, 0);
            Root.Add(_lengthValue, 1, 0);
            Root.Add(_slider, 2, 0);

            var chipsRow = new HorizontalStackLayout
            {
                Spacing = 14,
                HorizontalOptions = LayoutOptions.Center,
            };
            foreach (var chip in chips)
            {
                chipsRow.Children.Add(chip);
            }

            Root.Add(chipsRow, 0, 1);
            // Spanning all three columns lets the chip row's Center alignment center it across the
            // full width, not just under the caption.
            Grid.SetColumnSpan(chipsRow, 3);
        }
        else
        {
            // Компактная сетка в одну строку:
            // подпись длины \ значение \ бегунок \ переключатели «abc» «ABC» «012» «!@#».
            Root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            // Row layout uses four columns (Auto, Auto, Star, Auto), so the chips take their
            // natural width at the right and the slider stretches between.
            Root.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            Root.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            Root.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            Root.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

            Root.Add(_lengthLabel, 0, 0);
            Root.Add(_lengthValue, 1, 0);
            Root.Add(_slider, 2, 0);

            var chips0 = new HorizontalStackLayout
            {
                Spacing = 10,
                VerticalOptions = LayoutOptions.Center,
            };
            foreach (var chip in chips)
            {
                chips0.Children.Add(chip);
            }

            Root.Add(chips0, 3, 0);
        }

        // The change handlers react only to later notifications, so the new controls are synced
        // with the current state here once.
        UpdateLengthDisplay();
        UpdateChipStates();
    }

    /// <summary>
    /// Создаёт четыре переключателя типов символов.
    /// </summary>
    private ChipToggleView[] BuildChips(RecordFormState state)
    {
        // Each chip's CommandParameter is its PasswordCharSets value. UpdateChipStates relies on
        // that to pick which flag a chip shows.
        return new[]
        {
            CreateChip("abc", AppResource.GeneratorLowercase, PasswordCharSets.Lower, state),
            CreateChip("ABC", AppResource.GeneratorUppercase, PasswordCharSets.Upper, state),
            CreateChip("012", AppResource.GeneratorDigits, PasswordCharSets.Digits, state),
            CreateChip("!@#", AppResource.GeneratorSymbols, PasswordCharSets.Symbols, state),
        };
    }

    private ChipToggleView CreateChip(string text, string accessibleName,
        PasswordCharSets set, RecordFormState state)
    {
        // A chip sends state.ToggleSetCommand with its set. Its on/off look changes only when the
        // state then reports the matching flag change.
        return new ChipToggleView
        {
            Text = text,
            AccessibleName = accessibleName,
            ChipHeight = ChipHeight,
            HitAreaSize = HitAreaSize,
            Command = state.ToggleSetCommand,
            CommandParameter = set,
        };
    }

    private void UpdateLengthDisplay()
    {
        // Returns without change when called before a rebuild has created the readout or when no
        // state is attached.
        if (_lengthValue == null || FormState == null)
        {
            return;
        }

        _lengthValue.Text = FormState.GeneratorLength.ToString();
    }

    private void UpdateChipStates()
    {
        if (FormState == null)
        {
            return;
        }

        // Chips are found by scanning HorizontalStackLayout children of Root. This works for both
        // layouts because each puts the chips in such a stack. A chip placed in any other
        // container would never be updated.
        foreach (var child in Root.Children)
        {
            if (child is not HorizontalStackLayout chipsRow)
            {
                continue;
            }

            foreach (var child2 in chipsRow.Children)
            {
                if (child2 is not ChipToggleView chip)
                {
                    continue;
                }

                if (chip.CommandParameter is PasswordCharSets set)
                {
                    // A chip whose parameter is not one of the four known sets shows off. For
                    // example, with IsUpperOn false and IsDigitsOn true, the ABC chip shows off
                    // and the 012 chip shows on.
                    chip.IsOn = set switch
                    {
                        PasswordCharSets.Lower => FormState.IsLowerOn,
                        PasswordCharSets.Upper => FormState.IsUpperOn,
                        PasswordCharSets.Digits => FormState.IsDigitsOn,
                        PasswordCharSets.Symbols => FormState.IsSymbolsOn,
                        _ => false,
                    };
                }
            }
        }
    }
}
